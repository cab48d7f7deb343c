/*
 * Spawns a configured list of prefabs once the base class reports all required artifacts found. It
 * destroys them again when that state is lost or the museum mission is cleared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MuseumGameObjectSpawn
{
    public GameObject prefab;
    public Transform spawnTransform;
}

public class MissionMuseumSpawnOnFound : MissionMuseumRequiredBase
{
    [SerializeField]
    private  MuseumGameObjectSpawn[] objectSpawns;

    /// <summary>
    /// Instances created here; the list also records whether the spawn has already happened.
    /// </summary>
    private List<GameObject> spawnedInstances = new List<GameObject>();

    protected override void OnComplete(bool bComplete, bool bPreviouslyCompleted)
    {
        if (bComplete)
        {
            // Spawning only when the list is empty keeps repeated complete reports, such as one
            // per found change, from creating duplicates.
            if (spawnedInstances.Count == 0)
            {
                for (int i = 0; i < objectSpawns.Length; ++i)
                {
                    if (objectSpawns[i].prefab)
                    {
                        // Each instance is parented under its spawn transform; entries without a
                        // prefab are skipped.
                        GameObject spawned = Instantiate(objectSpawns[i].prefab, objectSpawns[i].spawnTransform);
                        spawnedInstances.Add(spawned);
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < spawnedInstances.Count; ++i)
            {
                if (spawnedInstances[i])
                {
                    Destroy(spawnedInstances[i]);
                }
            }
            spawnedInstances.Clear();
        }
    }

    protected override void MuseumMissionClearUp()
    {
        // The base unsubscribes first; clearing the spawned objects afterwards means a newly
        // started museum mission begins with nothing spawned until its own check runs.
        base.MuseumMissionClearUp();

        for (int i = 0; i < spawnedInstances.Count; ++i)
        {
            if (spawnedInstances[i])
            {
                Destroy(spawnedInstances[i]);
            }
        }
        spawnedInstances.Clear();

        museumMission = null;
    }
}
