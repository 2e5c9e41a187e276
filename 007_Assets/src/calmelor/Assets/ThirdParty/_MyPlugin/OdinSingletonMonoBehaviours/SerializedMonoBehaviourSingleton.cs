/*
 * Gives T a static Instance found with FindObjectOfType on first use and then cached, null while
 * none exists; Awake destroys any extra component that is not the cached one.
 */
using Sirenix.OdinInspector;
using UnityEngine;

/// <summary>
/// オブジェクト配置の必要なデザイナー向けシングルトンクラス
/// </summary>

public class OdinSingletonMonoBehaviour<T> : SerializedMonoBehaviour where T : SerializedMonoBehaviour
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
					return null;
				}
			}

			return instance;
		}
	}

	protected virtual void Awake()
	{
		if (this != Instance)
		{
			Destroy(this);
			return;
		}
	}
}
