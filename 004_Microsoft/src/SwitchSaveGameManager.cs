/*
 * Keeps nothing in storage. Load always hands back freshly defaulted data after PostLoad, Save
 * only runs PreSave, and DeleteDirectory does nothing, not even invoking onComplete, so settings
 * and slots come back defaulted on every load.
 */
using System;
using UnityEngine;
using System.Runtime.Serialization.Formatters.Binary;

public class SwitchSaveGameManager : SaveGameManager
{
    /*
     * Saving Code
     */
    public override void DeleteDirectory(string path, Action onComplete)
    {
        //Not supported on switch
    }
    public override void Load<T>(Action<T> onLoadedFile, string fileName, string path, bool bFriendly = true, bool bCreateIfNotAvaliable = true)
    {
        T data = new T();
        data.Default();

        data.PostLoad();
        if(onLoadedFile != null)
        {
            onLoadedFile(data);
        }
    }
    public override void Save<T>(T file, string fileName, string path, bool bFriendly = true)
    {
        file.PreSave();
    }
}
