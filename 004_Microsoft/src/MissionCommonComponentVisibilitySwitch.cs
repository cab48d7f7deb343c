/*
 * Picks which of several object groups to show from ordered requirement sets, falling back to
 * default objects when none match. Each data entry subscribes its requirements to a shared
 * callback in Start. Check walks the entries in order, and once one entry shows, every later entry
 * is forced hidden. The default objects show only when no entry matched. bUseCallbacks decides
 * whether variable changes re-run Check or the state from Start is kept.
 */
using System;
using UnityEngine;

[Serializable]
public class MissionCommonComponentVisibilitySwitchData
{
	[SerializeField]
	private GameObject[] showGameObjects = null;
	[SerializeField]
	private MissionCommonComponentRequirement[] requirements = null;

	/// <summary>
	/// Returns whether this group is shown. Null or empty requirements count as met, and
	/// bForceDisabled hides the group without testing them.
	/// </summary>
	public bool Check(bool bForceDisabled = false)
	{
		if (!bForceDisabled)
		{
			bool bShow = true;

			if (requirements != null)
			{
				for (int i = 0; i < requirements.Length; i++)
				{
					if (!requirements[i].IsRequirementsMet())
					{
						bShow = false;
						break;
					}
				}
			}

			if (showGameObjects != null)
			{
				for (int i = 0; i < showGameObjects.Length; i++)
				{
					showGameObjects[i].SetActive(bShow);
				}
			}

			return bShow;
		}
		else
		{
			if (showGameObjects != null)
			{
				for (int i = 0; i < showGameObjects.Length; i++)
				{
					showGameObjects[i].SetActive(false);
				}
			}

			return false;
		}
	}

	public void Setup(WorldMissionCommon.OnMissionCommonVariableChanged changedCallback)
	{
		if (requirements != null)
		{
			for (int i = 0; i < requirements.Length; i++)
			{
				requirements[i].SetupVariableChangeCallback(changedCallback);
			}
		}
	}

	public void Unsetup(WorldMissionCommon.OnMissionCommonVariableChanged changedCallback)
	{
		if (requirements != null)
		{
			for (int i = 0; i < requirements.Length; i++)
			{
				requirements[i].UnsetupVariableChangeCallback(changedCallback);
			}
		}
	}
}

public class MissionCommonComponentVisibilitySwitch : MonoBehaviour, IProcessSceneChunkObjects
{
	[SerializeField]
	private MissionCommonComponentVisibilitySwitchData[] datas = null;
	[SerializeField]
	private GameObject[] defaultShowGameObjects = null;
	[SerializeField]
	private bool bUseCallbacks = true;

	private WorldMissionCommon.OnMissionCommonVariableChanged changedCallback = null;

	private void Start()
	{
		changedCallback = OnVariableChanged;

		if (datas != null)
		{
			for (int i = 0; i < datas.Length; i++)
			{
				datas[i].Setup(changedCallback);
			}
		}

		Check();
	}

	/// <summary>
	/// Example: with three entries where only the second and third match, the first hides, the
	/// second shows and sets bForceDisabled, the third is forced hidden, and the defaults hide.
	/// </summary>
	private void Check()
	{
		bool bForceDisabled = false;

		if (datas != null)
		{
			for (int i = 0; i < datas.Length; i++)
			{
				if (datas[i].Check(bForceDisabled))
				{
					// Stays true once set, so a single matching entry suppresses all later entries
					// and the defaults.
					bForceDisabled = true;
				}
			}
		}

		if (defaultShowGameObjects != null)
		{
			for (int i = 0; i < defaultShowGameObjects.Length; i++)
			{
				defaultShowGameObjects[i].SetActive(!bForceDisabled);
			}
		}
	}

	/// <summary>
	/// Unsubscribes with the delegate stored in Start.
	/// </summary>
	private void OnDestroy()
	{
		if (datas != null)
		{
			for (int i = 0; i < datas.Length; i++)
			{
				datas[i].Unsetup(changedCallback);
			}
		}
	}

	private void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
	{
		if (bUseCallbacks)
		{
			Check();
		}
	}

	public bool IsProcessSceneChunkObjectAllowed()
	{
		return false;
	}
}
