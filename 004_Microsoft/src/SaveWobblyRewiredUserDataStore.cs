/*
 * Persists Rewired user data for the save system as string key/value pairs. At runtime the values
 * live in a dictionary. PreSave flattens it into the serialized array, and PostLoad rebuilds the
 * dictionary from that array. If the stored version differs from CurrentVersion, PostLoad calls
 * Default, which replaces the dictionary with an empty one and so discards the loaded values.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SaveWobblyRewiredUserDataStore : ISaveGame
{
    public const int CurrentVersion = 3;

    [SerializeField] private int versionNo;
    [SerializeField] private SaveWobblyRewiredUserDataStoreKeyValue[] data;

    public void Default()
    {
        versionNo = CurrentVersion;
        if (data == null)
        {
            data = new SaveWobblyRewiredUserDataStoreKeyValue[0];
        }

        dataDic = new Dictionary<string, string>();
    }

    public void PostLoad()
    {
        if (data == null)
        {
            data = new SaveWobblyRewiredUserDataStoreKeyValue[0];
        }

        dataDic = new Dictionary<string, string>();
        foreach (SaveWobblyRewiredUserDataStoreKeyValue keyvalue in data)
        {
            // A duplicate key keeps its first value and logs an error.
            if (!dataDic.ContainsKey(keyvalue.key))
            {
                dataDic.Add(keyvalue.key, keyvalue.value);
            }
            else
            {
                Debug.LogError("Error loading rewired userdata");
            }
        }

        // The version is checked after the rebuild, so on a mismatch the rebuilt dictionary is
        // thrown away.
        if (versionNo != CurrentVersion)
        {
            Default();
        }
    }

    public void PreSave()
    {
        versionNo = CurrentVersion;

        if (dataDic != null)
        {
            // The array is rebuilt from scratch each save, so keys removed by Clear disappear from
            // the save.
            data = new SaveWobblyRewiredUserDataStoreKeyValue[dataDic.Count];
            int i = 0;
            foreach (KeyValuePair<string, string> keyvalue in dataDic)
            {
                data[i++] = new SaveWobblyRewiredUserDataStoreKeyValue(keyvalue.Key, keyvalue.Value);
            }
        }
    }

    public bool IsValid()
    {
        return true;
    }

    public bool HasKey(string key)
    {
        if (dataDic == null)
            return false;

        return dataDic.ContainsKey(key);
    }

    public void SetKeyValue(string key, string value)
    {
        if (dataDic != null)
        {
            if (dataDic.ContainsKey(key))
            {
                dataDic[key] = value;
            }
            else
            {
                dataDic.Add(key, value);
            }
        }
    }

    public string GetValue(string key)
    {
        if (dataDic == null)
            return null;

        // The indexer throws KeyNotFoundException for an absent key, so check with HasKey first.
        return dataDic[key];
    }

    public void Clear()
    {
        if (dataDic != null)
        {
            dataDic.Clear();
        }
    }

    /// <summary>
    /// Runtime store for the key/value pairs. The data array is only its saved copy, refreshed by
    /// PreSave.
    /// </summary>
    private Dictionary<string, string> dataDic = new Dictionary<string, string>();
}
