/*
 * Shows the first N of an ordered list of objects, where N is a mission variable's value, using
 * SetActive or the vanish system. Variable changes arrive through a callback added on enable and
 * removed on disable. When bShowOnMissionComplete is set and the mission GUID parses, Start shows
 * every object if the mission is already complete. It also registers a completion callback that
 * does the same. OnDestroy removes that callback if the manager still exists.
 */
using System;
using UnityEngine;

/// <summary>
/// This component allows you to show/hide a certain count of objects based on a set variable
/// 
/// For example: Bronze Age. Set this up to hide all the wires, and then show based on the number
///   of wires fixed.
/// </summary>
public class MissionCommonComponentVisibilityCount : MonoBehaviour
{
	[SerializeField]
	[WorldMission]
	private string missionGUIDStr = null;
	[SerializeField]
	private MissionCommonVar variable = null;
	[SerializeField]
	private GameObject[] showGameObjects = null;
	[SerializeField]
	private bool bUseVanishSystem;
	[SerializeField]
	private bool bShowOnMissionComplete = false;

	private Guid missionGUID = Guid.Empty;
	private Action<WorldMission> onMissionCompleteCallback = null;

	private void Start()
	{
		if (bShowOnMissionComplete)
		{
			if (!string.IsNullOrEmpty(missionGUIDStr))
			{
				if (Guid.TryParse(missionGUIDStr, out missionGUID))
				{
                    if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
					{
						// int.MaxValue makes every item number pass the <= test, so all objects
						// show.
						ShowCount(int.MaxValue);
                    }

					onMissionCompleteCallback = OnMissionComplete;
					UnitySingleton<WorldMissionManager>.Instance.AddCompleteCallback(missionGUID, onMissionCompleteCallback);
                }
			}
		}
	}

	private void OnMissionComplete(WorldMission mission)
	{
		ShowCount(int.MaxValue);
    }

	private void OnEnable()
	{
		variable.AddVariableChangeCallback(OnVariableChanged);
	}

	private void OnDisable()
	{
		variable.RemoveVariableChangeCallback(OnVariableChanged);
    }

	private void OnDestroy()
	{
		// Checked first so that teardown does nothing when the manager is already gone.
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.GetRawInstance().RemoveCompleteCallback(missionGUID, onMissionCompleteCallback);
		}
	}

	private void OnVariableChanged(WorldMissionCommon mission, string variableGUID, int variableValue)
	{
		ShowCount(variableValue);
	}

	private void ShowCount(int visibleCount)
	{
        if (!bUseVanishSystem)
		{
            for (int i = 0; i < showGameObjects.Length; i++)
            {
                // Item numbers are 1-based. With visibleCount 2 and four objects, items 1 and 2
                // show and items 3 and 4 hide. A value of zero or less hides them all.
                int itemNumber = i + 1;
                bool bShow = itemNumber <= visibleCount;
                showGameObjects[i].SetActive(bShow);
            }
        }
		else
		{
            for (int i = 0; i < showGameObjects.Length; i++)
            {
                int itemNumber = i + 1;
                bool bShow = itemNumber <= visibleCount;
				if (bShow)
				{
					VanishComponent.ReappearLocal(showGameObjects[i]);
				}
				else
				{
					VanishComponent.VanishLocal(showGameObjects[i]);
				}
            }
        }
    }
}
