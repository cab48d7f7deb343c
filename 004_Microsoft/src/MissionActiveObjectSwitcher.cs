/*
 * Shows at most one object from an ordered list of entries and falls back to another object when
 * no entry matches. An entry matches when any of its mission strings parses as a GUID that the
 * world mission manager reports as active. The component registers start and complete callbacks
 * with the manager in OnEnable and removes them in OnDisable. It re-evaluates on enable, on Start
 * and on every mission start or completion.
 */
using System;
using UnityEngine;

[Serializable]
public class MissionActiveObjectSwitcherData
{
    [WorldMission(new Type[] { })]
    [SerializeField]
    private string[] missions;

    [Tooltip("Shows this gameobject any of the missions in the list is active")]
    [SerializeField]
    private GameObject showGameObject;

    public bool IsTrue()
    {
        if (missions != null)
        {
            for (int i = 0; i < missions.Length; i++)
            {
                // Strings that fail to parse are skipped, and the first active mission ends the
                // search.
                if (Guid.TryParse(missions[i], out Guid guid) && UnitySingleton<WorldMissionManager>.GetRawInstance().IsMissionActive(guid))
                    return true;
            }
        }

        return false;
    }

    public void SetShow(bool bShow)
    {
        // With no object assigned, the entry still takes part in matching but shows nothing.
        if (showGameObject)
            showGameObject.SetActive(bShow);
    }
}

//Switches to the showed object based on if a mission is started or not
public class MissionActiveObjectSwitcher : MonoBehaviour
{
    [SerializeField]
    private MissionActiveObjectSwitcherData[] switcherDatas;

    [Tooltip("Shows this gameobject when non of the switcher data is valid")]
    [SerializeField]
    private GameObject showGameObject;

    private void OnEnable()
    {
        // Without a manager, no callbacks are registered here, and Start's check then shows the
        // fallback.
        if(UnitySingleton<WorldMissionManager>.Instance)
        {
            UnitySingleton<WorldMissionManager>.GetRawInstance().AddCompleteCallback(OnMissionCompleted);
            UnitySingleton<WorldMissionManager>.GetRawInstance().AddStartCallback(OnMissionStarted);
            Check();
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.GetRawInstance().RemoveCompleteCallback(OnMissionCompleted);
            UnitySingleton<WorldMissionManager>.GetRawInstance().RemoveStartCallback(OnMissionStarted);
        }
    }

    void OnMissionCompleted(WorldMission mission)
    {
        Check();
    }

    void OnMissionStarted(WorldMission mission)
    {
        Check();
    }

    void Start()
    {
        Check();
    }

    void Check()
    {
        bool bShowed = false;

        // With no entries or no manager, the entries are left untouched and only the fallback is
        // shown.
        if(switcherDatas != null && UnitySingleton<WorldMissionManager>.Instance)
        {
            for(int i = 0; i < switcherDatas.Length; i++)
            {
                // Only the first matching entry is shown. For entries A (no active mission), B
                // (active) and C (active), A is hidden, B is shown, C is hidden and the fallback
                // is hidden.
                if(!bShowed && switcherDatas[i].IsTrue())
                {
                    bShowed = true;
                    switcherDatas[i].SetShow(true);
                }
                else
                {
                    switcherDatas[i].SetShow(false);
                }
            }
        }

        if (showGameObject)
            showGameObject.SetActive(!bShowed);
    }
}
