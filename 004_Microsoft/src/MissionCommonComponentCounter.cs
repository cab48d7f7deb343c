/*
 * Listens to a mission variable and, when its value changes, shows a counter prompt on the UI of
 * every local player controller. The prompt passes the new value together with `outof` and
 * `counterDisplay`. The callback is registered in `OnEnable` and removed in `OnDisable`.
 */
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentCounter : MonoBehaviour
{
	[SerializeField]
	private MissionCommonVar variable;

	[SerializeField]
	private GameplayCounterPromptDisplayData counterDisplay;

	[SerializeField]
	private int outof = -1;

	private int variableValue;

	private bool bVariableSetOnce;

	private void OnEnable()
	{
		variable.AddVariableChangeCallback(OnVariableChanged, false);
	}

	private void OnDisable()
	{
		variable.RemoveVariableChangeCallback(OnVariableChanged);
	}

	private void OnVariableChanged(WorldMissionCommon mission, string variableGUID, int variableValue)
	{
		bool bChanged = this.variableValue != variableValue;
		// The first notification after the component starts only sets the flag. Its value is not
		// stored and no prompt is shown.
		if (!bVariableSetOnce)
		{
			bVariableSetOnce = true;
			return;
		}
		this.variableValue = variableValue;
		// A repeat of the stored value shows no prompt.
		if (!bChanged)
		{
			return;
		}
		List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
		for (int i = 0; i < playerControllers.Count; i++)
		{
			PlayerController playerController = playerControllers[i];
			// Only local controllers with a UI get the prompt.
			if (playerController && playerController.IsLocal())
			{
				PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
				if (playerControllerUI)
				{
					playerControllerUI.PromptCounter(counterDisplay, variableValue, outof);
				}
			}
		}
	}
}
