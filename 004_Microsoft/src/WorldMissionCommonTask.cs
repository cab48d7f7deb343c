/*
 * Builds the task entry a mission displays, or returns null when taskVisibleRequirement is not
 * met. Each listed variable's current value becomes a format argument in array order, completion
 * comes from taskCompletionRequirement, and a valid prefab reference takes precedence over the
 * localized text.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using Object = UnityEngine.Object;

[Serializable]
public class WorldMissionCommonTask
{
    [SerializeField] private LocalizedString taskText;
    [SerializeField] private AssetReference prefab;
    [SerializeField] private MissionCommonVar[] variables;
    [SerializeField] private bool bTaskHeading;
    [SerializeField] private MissionCommonComponentRequirement taskVisibleRequirement;
    [SerializeField] private MissionCommonComponentRequirement taskCompletionRequirement;
    public WorldMissionTask GetMissionTask()
    {
        if (taskVisibleRequirement.IsRequirementsMet())
        {
            object[] arguments = null;
            if (variables != null)
            {
                // arguments stays null when no variables array is set.
                arguments = new object[variables.Length];
                for (int i = 0; i < variables.Length; i++)
                {
                    arguments[i] = variables[i].GetVariable();
                }
            }

            // An unassigned completion requirement means the task reads as incomplete.
            bool bTaskComplete = taskCompletionRequirement && taskCompletionRequirement.IsRequirementsMet();
            // The prefab form drops the text, heading flag and arguments.
            if (prefab != null && prefab.RuntimeKeyIsValid())
            {
                return new WorldMissionTask(prefab, bTaskComplete); 
            }
            return new WorldMissionTask(taskText, bTaskHeading, bTaskComplete, arguments);
        }
        return null;
    }
}
