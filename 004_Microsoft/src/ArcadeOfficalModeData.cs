/*
 * Describes one official arcade mode: a localized title and description plus an array of playable
 * maps. Maps are picked by their index in that array, and ServerPlay forwards to the chosen map's
 * own scene load only when running as server. IsSceneAddress reports whether any of its maps uses
 * a given scene address.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;

/// <summary>
/// Contains all of the data about a game mode.
/// </summary>
[CreateAssetMenu(fileName = "ArcadeOfficalModeData", menuName = "ScriptableObjects/Arcade/ArcadeOfficalModeData", order = 1)]
public class ArcadeOfficalModeData : ScriptableObject
{
    [SerializeField]
    private LocalizedString titleLoc = null;

    [SerializeField]
    private LocalizedString description = null;

    [SerializeField]
    private ArcadeOfficalModeSceneData[]? sceneDatas = null;

    public string GetTitle()
    {
        return titleLoc.GetLocalizedString();
    }
    public string GetDescription()
    {
        return description.GetLocalizedString();
    }

    public int GetIndexOfMap(ArcadeOfficalModeSceneData? sceneData)
    {
        // Returns -1 when the map is not in the array; Array.IndexOf throws if the array itself is
        // null.
        return Array.IndexOf(sceneDatas, sceneData);
    }

    public ArcadeOfficalModeSceneData? GetMap(int mapIndex)
    {
        // Valid indices run from 0 to Length - 1; with three maps, both 3 and -1 return null.
        if (mapIndex < 0 || mapIndex >= sceneDatas!.Length)
        {
            return null;
        }


        return sceneDatas[mapIndex];
    }

    public void ServerPlay(int mapIndex)
    {
        if (mapIndex < 0 || mapIndex >= sceneDatas!.Length)
        {
            return;
        }

        // Out-of-range indices and non-server callers do nothing; the map checks the server role
        // again before loading.
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            sceneDatas[mapIndex].ServerPlay();
        }
    }

    public ArcadeOfficalModeSceneData?[]? GetSceneDatas()
    {
        return sceneDatas;
    }

    public bool IsSceneAddress(string? sceneAddress)
    {
        if (sceneDatas != null)
        {
            // Entries are used without a null check, so every element of the array must be
            // assigned.
            foreach (ArcadeOfficalModeSceneData x in sceneDatas)
            {
                if (x.IsSceneAddress(sceneAddress))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
