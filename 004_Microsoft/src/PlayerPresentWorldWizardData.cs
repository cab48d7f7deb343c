/*
 * Stores, for one scene, a list of present GUID strings without duplicates, which can be added,
 * removed, cleared or read back as an array copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PlayerPresentWorldWizardData
{
    [SerializeField]
    private LoadScene scene = default;

    [SerializeField]
    private List<string> presentsToShow = new List<string>();

    public PlayerPresentWorldWizardData(LoadScene scene)
    {
        this.scene = scene;
    }

    public void AddPresent(string presentGuid)
    {
        // Duplicate GUIDs are ignored so each present appears once.
        if (presentsToShow.Contains(presentGuid))
        {
            return;
        }

        presentsToShow.Add(presentGuid);
    }

    public void RemovePresent(string presentGuid)
    {
        presentsToShow.Remove(presentGuid);
    }

    public void ClearAll()
    {
        presentsToShow.Clear();
    }

    public string[] GetPresentToShowGuids()
    {
        // Returns a copy, so changes to the array do not affect the stored list.
        return presentsToShow.ToArray();
    }

    public LoadScene GetScene()
    {
        return scene;
    }
}
