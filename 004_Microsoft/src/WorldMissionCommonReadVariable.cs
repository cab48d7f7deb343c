/*
 * Serializable holder for a single variable GUID string, with no mission tied to it.
 */
using System;
using UnityEngine;
[Serializable]
public class WorldMissionCommonReadVariable
{
    [SerializeField] private string variableGUIDStr;

    public string GetVariableGuidStr()
    {
        return variableGUIDStr;
    }
}
