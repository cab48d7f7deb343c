/*
 * Keeps one present-list record per scene and hands it out by scene, creating and storing a new
 * empty record the first time a scene is asked for.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PlayerWizardData : ISerializationCallbackReceiver
{
    public const string GUID = "b1d1411f-8136-4461-98d9-b6e8ecf955d0";

    [SerializeField]
    private List<PlayerPresentWorldWizardData> presentWorldDatas = new List<PlayerPresentWorldWizardData>();

    public void OnAfterDeserialize()
    {
    }

    public void OnBeforeSerialize()
    {
    }

    /// <summary>
    /// Linear search by scene; a missing record is created and added to the serialized list, so it
    /// is kept with the rest of this data.
    /// </summary>
    public PlayerPresentWorldWizardData GetOrCreatePresentWorldData(LoadScene scene)
    {
        foreach (var world in presentWorldDatas)
        {
            if (world.GetScene() == scene)
            {
                return world;
            }
        }

        PlayerPresentWorldWizardData data = new PlayerPresentWorldWizardData(scene);
        presentWorldDatas.Add(data);
        return data;
    }
}
