/*
 * Stores arbitrary per-player data keyed by GUID. Each entry is kept as a JSON string for saving
 * and turned into a typed object the first time it is asked for. GetData finds or creates an
 * entry, parses its JSON (or builds a new T) and caches the object. PreSave writes every cached
 * object back to JSON, so changes made through a returned reference-type object are saved. The
 * serialized list is the persisted form, and the dictionary is rebuilt from it after Unity
 * deserializes the object.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using HawkNetworking;

[System.Serializable]
public class PlayerActiveExternalData
{
    public Guid guid;
    public string data;
    /// <summary>
    /// Cached typed object. It is not serialized, so after a load it stays null until GetData
    /// parses data again.
    /// </summary>
    [NonSerialized]
    public object dataObject;

    public void Save()
    {
        if (dataObject != null)
        {
            try
            {
                data = JsonUtility.ToJson(dataObject, false);
            }
            catch (Exception e)
            {
                // On failure the error is logged through MainThreadManager in LateUpdate, and data
                // keeps its previous JSON.
                MainThreadManager.Run(() =>
                {
                    Debug.LogError(e.ToString());
                }, UpdateMode.LateUpdate, true);
            }
        }
    }
}

[System.Serializable]
public class PlayerExternalData : ISerializationCallbackReceiver, ISaveGame
{
    [SerializeField]
    private List<PlayerActiveExternalData> datas = new List<PlayerActiveExternalData>();
    private Dictionary<Guid, PlayerActiveExternalData> datasDic = new Dictionary<Guid, PlayerActiveExternalData>();

    public T GetData<T>(string guid) where T : new()
    {
        // A string that is not a GUID returns default(T) and creates no entry.
        if (Guid.TryParse(guid, out var guid2))
        {
            return GetData<T>(guid2);
        }

        return default;
    }

    public T GetData<T>(Guid guid) where T : new()
    {
        if (datasDic.TryGetValue(guid, out var data))
        {
            // The cached object is cast to T. Asking for the same GUID with a different type than
            // the first caller used throws InvalidCastException.
            if(data.dataObject == null)
            {
                if (!string.IsNullOrEmpty(data.data))
                {
                    data.dataObject = JsonUtility.FromJson<T>(data.data);
                    return (T)data.dataObject;
                }
                else
                {
                    data.dataObject = new T();
                    return (T)data.dataObject;
                }
            }
            else
            {
                return (T)data.dataObject;
            }
        }
        else
        {
            // For an unknown GUID, an empty entry is registered in both the list and the
            // dictionary. The method then calls itself, takes the empty-data branch and returns a
            // new T.
            var newExternalData = new PlayerActiveExternalData();
            newExternalData.guid = guid;
            newExternalData.data = null;
            datas.Add(newExternalData);
            datasDic.Add(guid, newExternalData);
            return GetData<T>(guid);
        }
    }

    public void OnAfterDeserialize()
    {
        datasDic.Clear();
        foreach (var data in datas)
        {
            // If the saved list holds duplicate GUIDs, the first entry wins and later ones are not
            // reachable through GetData.
            if (!datasDic.ContainsKey(data.guid))
            {
                datasDic.Add(data.guid, data);
            }
        }
    }

    public void OnBeforeSerialize()
    {
    }

    public void Default()
    {
    }

    public void PostLoad()
    {
    }

    public void PreSave()
    {
        if (datas != null)
        {
            foreach (var data in datas)
            {
                if (data != null)
                {
                    data.Save();
                }
            }
        }
    }

    public bool IsValid()
    {
        return true;
    }
}
