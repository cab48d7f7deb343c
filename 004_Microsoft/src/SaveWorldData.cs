/*
 * Keeps per-scene world state, the time of day and weather index, in a list keyed by LoadScene,
 * with lookup, get-or-add and replace operations.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SaveWorldDataScene
{
    public LoadScene loadScene;
    public float timeOfDay;
    public int weatherIndex;
}

[Serializable]
public class SaveWorldData : ISaveGame
{
    [SerializeField]
    private List<SaveWorldDataScene> dataScenes = new List<SaveWorldDataScene>();

    public void Default()
    {
    }

    public bool IsValid()
    {
        return true;
    }

    public void PostLoad()
    {
    }

    public void PreSave()
    {
    }

    /// <summary>
    /// Returns true when a record already existed; otherwise adds a new one with zero time and
    /// weather and returns false, with the record in saveWorld either way. The scan does not stop
    /// at a match, so the last matching record is the one returned.
    /// </summary>
    public bool GetOrAddWorldData(LoadScene loadScene, out SaveWorldDataScene saveWorld)
    {
        bool retrievedSave = false;
        saveWorld = null;

        for (int i = 0; i < dataScenes.Count; i++)
        {
            if (dataScenes[i].loadScene == loadScene)
            {
                saveWorld = dataScenes[i];
                retrievedSave = true;
            }
        }

        if (!retrievedSave)
        {
            saveWorld = new SaveWorldDataScene();
            saveWorld.loadScene = loadScene;

            dataScenes.Add(saveWorld);
        }

        return retrievedSave;
    }

    public void SetWorldData(LoadScene loadScene, SaveWorldDataScene saveWorld)
    {
        // Forcing the key onto the record keeps it findable by the scene it is stored under.
        saveWorld.loadScene = loadScene;

        for (int i = 0; i < dataScenes.Count; i++)
        {
            if (dataScenes[i].loadScene == loadScene)
            {
                dataScenes[i] = saveWorld;
                return;
            }
        }

        dataScenes.Add(saveWorld);
    }

    /// <summary>
    /// Returns null on a miss and, unlike GetOrAddWorldData, adds nothing.
    /// </summary>
    public SaveWorldDataScene GetWorldData(LoadScene loadScene)
    {
        for (int i = 0; i < dataScenes.Count; i++)
        {
            if (dataScenes[i].loadScene == loadScene)
            {
                return dataScenes[i];
            }
        }

        return null;
    }
}
