/*
 * Keeps a string-keyed object dictionary on a singleton that persists across scene loads, so a
 * value stored in one scene can be read in the next.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SHA_BridgeData : SingletonMonoBehaviour<SHA_BridgeData>
{
    protected override void Awake()
    {
        base.Awake();
        DontDestroyOnLoad(this.gameObject);
    }

    //列挙でkeyを定義
    public enum BridgeDataKey
    {
        SelectMode,
        SelectOpponentPartyInfo,
        SelectPartyData,
        BackButton_GoSceneName,
        SelectScenarioMode_PlayingID,
        IsScenarioPlayMode,
    }



    public Dictionary<string, object> data = new Dictionary<string, object>();

    /// <summary>
    /// Returns null for an absent key, so a stored null and a missing key look the same.
    /// </summary>
    public object GetData(string key)
    {
        if (data.ContainsKey(key))
        {
            return data[key];
        }
        else{
            return null;
        }
    }

    /// <summary>
    /// Adds a new key or overwrites an existing value; there is no error on duplicates.
    /// </summary>
    public void AddData(string key, object value)
    {
        if (data.ContainsKey(key))
        {
            data[key] = value;
        }
        else
        {
            data.Add(key, value);
        }
    }

    public void RemoveData(string key)
    {
        data.Remove(key);
    }
}
