/*
 * Wraps ES3 save and load calls in a singleton kept across scene loads, where each SaveKay value's
 * name becomes the key and a SaveFile value picks the file. Single values, lists and arbitrary
 * objects are stored under those keys. The list helpers read a key as List<T>, so the element type
 * must match what was saved. Every load and delete is guarded by KeyExists, and loads return an
 * empty list or default when the key is absent.
 */
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// インスペクターから利用できるシリアライズ対応のデータ管理クラスです。
/// 再利用性を考慮したObjectを使用したデータ管理を可能とします。
/// </summary>
public class SHA_UserData : OdinSingletonMonoBehaviour<SHA_UserData>
{
    protected override void Awake()
    {
        base.Awake();
        DontDestroyOnLoad(this.gameObject);
    }

    public enum SaveFile
    {
        Default,
        PlayingScenario,
    }

    public enum SaveKay
    {
        MyCharacterDatas,
        MyPartyDatas,
        Language,
        GenerateDungeonProgress,
        GeneratingDungeonData,
        GeneratedDungeonData,
        GeneratedCharacterData,
        MeshyPendingJobs,
        MeshyLastPaths,
        MeshyCreatedCharacters,
        MeshyOneClickCheckpoint,
        MeshyPendingCreatedCharacter,
        MeshyVoiceProfiles,
        MeshyStreamingPresetStates,
        MeshyGeneratedBackgroundPresets,
        MeshyStreamingPositionHistory,
        MeshyStreamingLastPresetSelections,
        HomeDesignerProjectState,
        MeshyGeneratedCharacterInput,
        MeshyChromaKeySettings,
        MeshyGeneratedCharacterInputs,
    }

    /// <summary>
    /// Default maps to SaveFile.es3 and ignores addUniqueId; other values become
    /// SaveFile_&lt;name&gt;_&lt;id&gt;.es3, so PlayingScenario with id "7" gives
    /// SaveFile_PlayingScenario_7.es3, and a null id gives SaveFile_PlayingScenario_.es3.
    /// </summary>
    private string GetSaveFilePath(SaveFile saveFile, string addUniqueId = null)
    {
        switch (saveFile)
        {
            case SaveFile.Default:
                return "SaveFile.es3";


            default:
                {
                    return "SaveFile_" + saveFile.ToString() + "_" + addUniqueId + ".es3";
                }
        }
    }

    public void SaveSingleToList<FromSingleClass>(
        SaveKay saveKay,
        FromSingleClass from,
        SaveFile saveFile = SaveFile.Default,
        string addUniqueId = null
    )
    {
        // Wraps the single value in a one-element list and overwrites the key, so earlier entries
        // are replaced rather than appended; this is the shape LoadSingle reads back.
        List<FromSingleClass> saveDataAsList = new List<FromSingleClass>
        {
            from
        };
        ES3.Save(saveKay.ToString(), saveDataAsList, GetSaveFilePath(saveFile, addUniqueId));
    }

    public List<FromSingleClass> LoadList<FromSingleClass>(
        SaveKay saveKay,
        SaveFile saveFile = SaveFile.Default,
        string addUniqueId = null
    )
    {
        List<FromSingleClass> original = new List<FromSingleClass>();

        // A missing key leaves the result as a new empty list.
        if (ES3.KeyExists(saveKay.ToString(), GetSaveFilePath(saveFile, addUniqueId)))
        {
            original = ES3.Load<List<FromSingleClass>>(saveKay.ToString(), GetSaveFilePath(saveFile, addUniqueId));
        }


        return original;
    }

    public FromSingleClass LoadSingle<FromSingleClass>(
        SaveKay saveKay,
        SaveFile saveFile = SaveFile.Default,
        string addUniqueId = null
    )
    {
        List<FromSingleClass> original = new List<FromSingleClass>();

        if (ES3.KeyExists(saveKay.ToString(), GetSaveFilePath(saveFile, addUniqueId)))
        {
            original = ES3.Load<List<FromSingleClass>>(saveKay.ToString(), GetSaveFilePath(saveFile, addUniqueId));
        }

        // Returns the first element of the stored list, or default when the key is missing or the
        // list is empty.
        if (original.Count > 0)
        {
            return original[0];
        }
        return default;
    }

    /// <summary>
    /// Saves the value as given under the key; LoadList and LoadSingle read it back only if it is a
    /// List of the matching element type.
    /// </summary>
    public void SaveList<FromSingleClass>(
        SaveKay saveKay,
        FromSingleClass saveList,
        SaveFile saveFile = SaveFile.Default,
        string addUniqueId = null
    )
    {
        ES3.Save(saveKay.ToString(), saveList, GetSaveFilePath(saveFile, addUniqueId));
    }

    public void RemoveAtList<RemoveClass>(
        SaveKay saveKay,
        RemoveClass data,
        SaveFile saveFile = SaveFile.Default,
        string addUniqueId = null
    )
    {
        if (ES3.KeyExists(saveKay.ToString(), GetSaveFilePath(saveFile, addUniqueId)))
        {
            List<RemoveClass> original = ES3.Load<List<RemoveClass>>(
                saveKay.ToString(),
                GetSaveFilePath(saveFile, addUniqueId)
            );
            // List.Remove drops only the first element equal to data by Equals, and the list is
            // then written back; nothing happens when the key is absent.
            original.Remove(data);
            ES3.Save(saveKay.ToString(), original, GetSaveFilePath(saveFile, addUniqueId));
        }
    }

    /// <summary>
    /// Deletes only this key from the file; DeleteSaveFile below removes the whole file with every
    /// key in it.
    /// </summary>
    public void DeleteSaveData(
        SaveKay saveKay,
        SaveFile saveFile = SaveFile.Default,
        string addUniqueId = null
    )
    {
        if (ES3.KeyExists(saveKay.ToString(), GetSaveFilePath(saveFile, addUniqueId)))
        {
            ES3.DeleteKey(saveKay.ToString(), GetSaveFilePath(saveFile, addUniqueId));
        }
    }

    public void DeleteSaveFile(SaveFile saveFile, string addUniqueId = null)
    {
        ES3.DeleteFile(GetSaveFilePath(saveFile, addUniqueId));
    }

    public void SaveObject<T>(
        SaveKay saveKay,
        T obj,
        SaveFile saveFile = SaveFile.Default,
        string addUniqueId = null)
    {
        ES3.Save(saveKay.ToString(), obj, GetSaveFilePath(saveFile, addUniqueId));
    }
    /// <summary>
    /// Unlike LoadList, a missing key returns default(T), which is null for reference types.
    /// </summary>
    public T LoadObject<T>(
        SaveKay saveKay,
        SaveFile saveFile = SaveFile.Default,
        string addUniqueId = null)
    {
        if (ES3.KeyExists(saveKay.ToString(), GetSaveFilePath(saveFile, addUniqueId)))
        {
            return ES3.Load<T>(saveKay.ToString(), GetSaveFilePath(saveFile, addUniqueId));
        }
        return default;
    }
}
