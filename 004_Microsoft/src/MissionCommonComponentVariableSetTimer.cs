/*
 * Waits a fixed time once every start requirement holds, then applies the completion setters if
 * the requirements still hold. Check starts the timer coroutine when the requirements are met and
 * stops it when they are not. It runs on enable and on every variable change the requirements
 * report. timerCoroutine is the shared guard, so only one timer runs at a time.
 */
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentVariableSetTimer : MonoBehaviour
{
	[SerializeField]
	private float timeInSeconds = 5;
	[SerializeField]
	private MissionCommonComponentRequirement[] startRequirements = null;
	[SerializeField]
	private MissionCommonVarSetter[] completedVarSetters = null;
	
	private Coroutine timerCoroutine;

	private void OnEnable()
	{
		Check();

		if (startRequirements != null)
		{
			for (int i = 0; i < startRequirements.Length; i++)
			{
				startRequirements[i].SetupVariableChangeCallback(OnVariableChanged);
			}
		}
	}

	private void OnDisable()
	{
		// Clearing the handle lets Check start a new timer after the next enable.
		timerCoroutine = null;

		if (startRequirements != null)
		{
			for (int i = 0; i < startRequirements.Length; i++)
			{
				startRequirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
			}
		}
	}

	private void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
	{
		Check();
	}

	private void Check()
	{
		if (IsRequirementsMet())
		{
			if (timerCoroutine == null)
			{
				timerCoroutine = StartCoroutine(Timer());
			}
		}
		else
		{
			if (timerCoroutine != null)
			{
				StopCoroutine(timerCoroutine);
				timerCoroutine = null;
			}
		}
	}

	private System.Collections.IEnumerator Timer()
	{
		yield return new WaitForSeconds(timeInSeconds);

		// Checked again after the wait. With no requirements this is true, so the setters apply.
		if (IsRequirementsMet())
		{
			if (completedVarSetters != null)
			{
				for (int i = 0; i < completedVarSetters.Length; i++)
				{
					completedVarSetters[i].Apply();
				}
			}
		}

		timerCoroutine = null;
	}

	/// <summary>
	/// True when every requirement is met. A null or empty array counts as met.
	/// </summary>
	private bool IsRequirementsMet()
	{
		if (startRequirements != null)
		{
			for (int i = 0; i < startRequirements.Length; i++)
			{
				if (!startRequirements[i].IsRequirementsMet())
				{
					return false;
				}
			}
		}

		return true;
	}
}
