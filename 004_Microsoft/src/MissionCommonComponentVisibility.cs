/*
 * Shows one set of objects and hides another, depending on whether all listed requirements are
 * met, either by toggling active state or through the vanish system. On enable the work is
 * deferred through PerFrameManager. The deferred call subscribes to each requirement's variable
 * changes and runs CheckComplete. CheckComplete acts only on the first check or when the result
 * flips. bChecked and bPreviousComplete carry that state between calls, and bDestroyed stops a
 * deferred call from running after destruction.
 */
using UnityEngine;

public class MissionCommonComponentVisibility : MonoBehaviour, IProcessSceneChunkObjects
{
	[SerializeField]
	private MissionCommonComponentRequirement[] requirements = null;
	[SerializeField]
	private GameObject[] showWhenComplete = null;
	[SerializeField]
	private GameObject[] showWhenNotComplete = null;
	[SerializeField]
	private bool bUseVanishSystem = false;

	private WorldMissionCommon.OnMissionCommonVariableChanged callback = null;
	private bool bChecked = false;
	private bool bPreviousComplete = false;
	private bool bDestroyed = false;

	void Awake()
	{
		callback = OnRequirementVariableChanged;
	}

	private void OnEnable()
	{
		PerFrameManager.Run(OnEnable_PerFrame);
	}

	private void OnDisable()
	{
		if (requirements != null)
		{
			for (int i = 0; i < requirements.Length; i++)
			{
				requirements[i].UnsetupVariableChangeCallback(callback);
			}
		}
	}

	private void OnDestroy()
	{
		bDestroyed = true;
	}

	private void OnEnable_PerFrame()
	{
		if (bDestroyed)
		{
			return;
		}

		// The object may have been deactivated or destroyed between OnEnable and the deferred
		// call. `this != null` uses Unity's overloaded check for destroyed objects.
		if (this != null && gameObject != null && gameObject.activeInHierarchy && requirements != null)
		{
			for (int i = 0; i < requirements.Length; i++)
			{
				requirements[i].SetupVariableChangeCallback(callback, false);
			}

			CheckComplete();
		}
	}

	private void OnRequirementVariableChanged(WorldMissionCommon mission, string variableGUID, int variableValue)
	{
		// Any change to any requirement's variables re-evaluates the whole set.
		CheckComplete();
	}

	private void CheckComplete()
	{
		bool bIsComplete = true;

		for (int i = 0; i < requirements.Length; i++)
		{
			if (!requirements[i].IsRequirementsMet())
			{
				bIsComplete = false;
				break;
			}
		}

		// If changed
		if (!bChecked || bIsComplete != bPreviousComplete)
		{
			bPreviousComplete = bIsComplete;

			// The first pass always uses SetActive even when the vanish system is on, so the
			// initial state is set directly. Only later changes go through VanishLocal and
			// ReappearLocal.
			if (bUseVanishSystem && bChecked)  // Always set first pass
			{
				if (bIsComplete)
				{
					for (int i = 0; i < showWhenComplete.Length; i++)
					{
						VanishComponent.ReappearLocal(showWhenComplete[i]);
					}

					for (int i = 0; i < showWhenNotComplete.Length; i++)
					{
						VanishComponent.VanishLocal(showWhenNotComplete[i]);
					}
				}
				else
				{
					for (int i = 0; i < showWhenComplete.Length; i++)
					{
						VanishComponent.VanishLocal(showWhenComplete[i]);
					}

					for (int i = 0; i < showWhenNotComplete.Length; i++)
					{
						VanishComponent.ReappearLocal(showWhenNotComplete[i]);
					}
				}
			}
			else
			{
				for (int i = 0;  i < showWhenComplete.Length; i++)
				{
					showWhenComplete[i].gameObject.SetActive(bIsComplete);
                }

				for (int i = 0; i < showWhenNotComplete.Length; i++)
				{
					showWhenNotComplete[i].gameObject.SetActive(!bIsComplete);
				}
			}

			// Set after the first pass so later calls act only when bIsComplete differs from
			// bPreviousComplete.
			bChecked = true;
		}
	}

	public bool IsProcessSceneChunkObjectAllowed()
	{
		return false;
	}
}
