using System;
using UnityEngine;

[CreateAssetMenu(fileName = "AllArcadeOfficalModeData", menuName = "ScriptableObjects/Arcade/AllArcadeOfficalModeData", order = 1)]
public class AllArcadeOfficalModesData : ScriptableObject
{
    [SerializeField]
    private ArcadeOfficalModeData?[] modeDatas = null;

    public int GetIndexOfArcadeMode(ArcadeOfficalModeData? modeData)
    {
        // Matches by reference and returns -1 for a mode not in the list, or for a null argument.
        return Array.IndexOf(modeDatas, modeData);
    }

    /// <summary>
    /// Get an arcade data for an given index
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public ArcadeOfficalModeData? GetArcadeModeAtIndex(int index)
    {
        // Any out-of-range or negative index gives null instead of throwing, so indices received
        // over the network can be passed straight in.
        if (modeDatas == null || modeDatas.Length == 0 || modeDatas.Length <= index)
        {
            return null;
        }

        if (index < 0)
        {
            return null;
        }

        return modeDatas[index];
    }

    /// <summary>
    /// Get if a scene is an arcade data scene, this is used when connecting to a server to see if the map
    /// you are connecting to is one of the arcade modes so the client can be prepared
    /// </summary>
    public bool IsSceneAMode(string? sceneAddress)
    {
        if (modeDatas == null)
        {
            return false;
        }

        for (int i = 0; i < modeDatas.Length; i++)
        {
            if (modeDatas[i] != null)
            {
                if (modeDatas[i]!.IsSceneAddress(sceneAddress))
                    return true;
            }
        }

        return false;
    }
}
