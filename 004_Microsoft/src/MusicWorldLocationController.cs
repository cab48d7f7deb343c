/*
 * Resolves a serialized location GUID to an FMOD world-location index through a parameter asset.
 * It returns 0 when the asset or string is missing, the string is not a GUID, or no entry matches.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;

[Serializable]
public class MusicWorldLocationController
{
    [SerializeField]
    private MusicControllerParametersData parametersData;

    [SerializeField]
    private string locationGUIDStr;

    public bool IsValid()
    {
        return parametersData && !string.IsNullOrEmpty(locationGUIDStr);
    }

    public int GetLocationIndex()
    {
        if (!IsValid())
        {
            return 0;
        }

        if (Guid.TryParse(locationGUIDStr, out Guid locationGUID))
        {
            MusicControllerParamData musicControllerParamData = parametersData.GetWorldLocationParamData(locationGUID);
            if (musicControllerParamData != null)
            {
                return musicControllerParamData.index;
            }
        }
        return 0;
    }
}
