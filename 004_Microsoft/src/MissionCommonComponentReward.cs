/*
 * Grants local rewards when mission conditions are met or when the mission completes.
 * MissionCommonComponentReward forwards enable, disable and mission-completion events to each
 * reward group. Each group listens to its requirements' variables and calls Check on every change.
 * Check hands each reward that implements IRewardLocal to every local player controller.
 * bIsUnlockedTriggered, together with bUnlockOnce, limits repeat grants.
 */
using UnityEngine;

[System.Serializable]
public class MissionCommonComponentRewardData
{
    [SerializeField]
    MissionCommonComponentRequirement[] requirements;
    [SerializeField]
    RewardData[] rewards;
    [SerializeField]
    bool bUnlockOnce = false;

    /// <summary>
    /// Runtime flag, set when the group unlocks, or on enable if its requirements already hold or
    /// the mission is already completed. With bUnlockOnce, this stops later variable changes from
    /// granting again.
    /// </summary>
    bool bIsUnlockedTriggered = false;

    public void OnEnable(WorldMission worldMission)
    {
        // && binds tighter than ||, so this reads as: requirements met, or a non-null mission that
        // is already completed.
        if (IsRequirementsMet() || worldMission && worldMission.IsCompleted())
        {
            bIsUnlockedTriggered = true;
        }

        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                requirements[i].SetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    public void OnDisable(WorldMission worldMission)
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                requirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        // Both flags are false, so a variable change grants only when IsRequirementsMet holds.
        Check(false, false);
    }

    public void Check(bool bPreviousComplete, bool bMissionCompleted)
    {
        // With bUnlockOnce, a group that has already unlocked hands out the rewards again only on
        // the mission's first completion, not on a variable change or a repeated completion.
        if (bIsUnlockedTriggered && bUnlockOnce && (bPreviousComplete || !bMissionCompleted))
            return;

        // Example with bUnlockOnce set and the group already unlocked: a variable change (false,
        // false) returns at the guard; the first completion (false, true) passes the guard and
        // grants because bMissionCompleted is true; a later completion (true, true) returns.
        // Without bUnlockOnce, every variable change while the requirements hold grants again.
        if (IsRequirementsMet() || bPreviousComplete || bMissionCompleted)
        {
            bIsUnlockedTriggered = true;

            if (rewards != null)
            {
                for (int i = 0; i < rewards.Length; ++i)
                {
                    // Rewards that do not implement IRewardLocal are skipped here.
                    IRewardLocal localReward = rewards[i] as IRewardLocal;
                    if (localReward != null)
                    {
                        foreach (var playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
                        {
                            if (playerController && playerController.IsLocal())
                            {
                                localReward.RewardLocal(playerController);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Null or empty requirements count as met.
    /// </summary>
    private bool IsRequirementsMet()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }
}

public class MissionCommonComponentReward : WorldMissionComponent
{
    [SerializeField]
    MissionCommonComponentRewardData[] componentRewardDatas;

    protected override void OnEnable()
    {
        base.OnEnable();

        if (componentRewardDatas != null)
        {
            for (int i = 0; i < componentRewardDatas.Length; ++i)
            {
                componentRewardDatas[i].OnEnable(worldMission);
            }
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (componentRewardDatas != null)
        {
            for (int i = 0; i < componentRewardDatas.Length; ++i)
            {
                componentRewardDatas[i].OnDisable(worldMission);
            }
        }
    }

    protected override void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
        base.OnMissionCompleted(worldMission, bPreviousCompleted);

        if (componentRewardDatas != null)
        {
            for (int i = 0; i < componentRewardDatas.Length; ++i)
            {
                // true is always passed for bMissionCompleted, so completion grants unless the
                // once-only guard stops it.
                componentRewardDatas[i].Check(bPreviousCompleted, true);
            }
        }
    }
}
