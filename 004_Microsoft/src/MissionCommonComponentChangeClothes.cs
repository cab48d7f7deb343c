/*
 * Swaps clothing on configured characters between two sets depending on whether all requirements
 * are met. The first Check waits for persistent content to load, and changes that arrive before
 * loading are ignored. After that, clothing is only applied when the met or not-met result
 * changes.
 */
using UnityEngine;

public class MissionCommonComponentChangeClothes : MonoBehaviour
{
    [SerializeField]
    private MissionCommonComponentChangeClothesData[] requirementsNotMetClothing;
    [SerializeField]
    private MissionCommonComponentChangeClothesData[] requirementsMetClothing;
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    /// <summary>
    /// Last applied result; it is only meaningful after bFirstSet is set.
    /// </summary>
    private bool bPreviousMet;
    private bool bFirstSet;

    void OnEnable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(OnChanged, false);
            }
        }
    }

    void OnDisable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(OnChanged);
            }
        }
    }

    void Start()
    {
        // Check runs once persistent content has loaded.
        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(Check);
    }

    void OnChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        // Changes before loading are ignored, because the awaited Check will read the current
        // values anyway.
        if (UnitySingleton<PersistentContentManager>.Instance.IsLoaded())
        {
            Check();
        }
    }

    void Check()
    {
        // Null or empty requirements count as met.
        bool bMet = true;
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (requirements[i].IsRequirementsMet() == false)
                {
                    bMet = false;
                    break;
                }
            }
        }

        // bFirstSet makes the first call always apply. For example, a first result of false
        // applies the not-met set, a later false returns here, and a switch to true applies the
        // met set.
        if (bFirstSet && bMet == bPreviousMet)
        {
            // no changes
            return;
        }

        bFirstSet = true;
        bPreviousMet = bMet;

        if (bMet)
        {
            if (requirementsMetClothing != null)
            {
                for (int i = 0; i < requirementsMetClothing.Length; i++)
                {
                    requirementsMetClothing[i].Apply();
                }
            }
        }
        else
        {
            if (requirementsNotMetClothing != null)
            {
                for (int i = 0; i < requirementsNotMetClothing.Length; i++)
                {
                    requirementsNotMetClothing[i].Apply();
                }
            }
        }
    }
}
