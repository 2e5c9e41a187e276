/*
 * Gives each derived component type one shared instance, found in the scene or created on first
 * access.
 */
using UnityEngine;

/// <summary>
/// シングルトンの MonoBehaviour（シーンに無ければ最初の参照で作る）
/// </summary>
public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
	private static T instance;

	public static T Instance
	{
		get
		{
			if (instance == null)
			{
				instance = (T)FindObjectOfType(typeof(T));

				if (instance == null)
				{
					instance = new GameObject(typeof(T).Name).AddComponent<T>();
				}
			}

			return instance;
		}
	}

	protected virtual void Awake()
	{
		if (this != Instance)
		{
			// Destroy(this) removes only the duplicate component, not its GameObject.
			Destroy(this);
			return;
		}
	}
}
