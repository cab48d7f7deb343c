/*
 * Plays several cutscenes back to back for one set of controllers. It then applies every setter in
 * `postCutsceneVarSet` and raises `onCutsceneComplete`. In Normal mode, a local player entering
 * `characterTrigger` starts the chain for the controllers from `controllersRadius`, as long as the
 * requirements are met and no chain is running. In ScriptActivated mode, a caller must yield
 * `CutsceneManual` itself. `cutsceneCoroutine` only guards the trigger path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class MissionCommonComponentCutsceneSequence : HawkNetworkSubBehaviour
{
	public Action<MissionCommonComponentCutsceneSequence, List<PlayerController>> onCutsceneComplete;

	[SerializeField]
	private MissionCommonComponentCutscene.MissionCommonComponentCutsceneMode mode;

	[SerializeField]
	private MissionCommonComponentCutscene[] cutscenes;

	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;

	[SerializeField]
	private PlayerControllersRadius controllersRadius;

	[SerializeField]
	private MissionCommonComponentRequirements requirements;

	[SerializeField]
	private MissionCommonVarSetter[] postCutsceneVarSet;

	private Coroutine cutsceneCoroutine;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (mode == MissionCommonComponentCutscene.MissionCommonComponentCutsceneMode.Normal)
		{
			characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
		}
	}

	private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		// The mode is checked again here, then the requirements, then whether a chain is already
		// running.
		if (mode == MissionCommonComponentCutscene.MissionCommonComponentCutsceneMode.Normal && requirements.IsRequirementsMet() && cutsceneCoroutine == null)
		{
			List<PlayerController> playerControllers = controllersRadius.GetPlayerControllers(true);
			// If no controllers are in the radius, nothing starts.
			if (playerControllers.Count > 0)
			{
				cutsceneCoroutine = StartCoroutine(CutsceneLocal(playerControllers));
			}
		}
	}

	public IEnumerator CutsceneManual(List<PlayerController> controllers)
	{
		// In the wrong mode this logs an error and ends without playing anything or raising
		// `onCutsceneComplete`.
		if (mode != MissionCommonComponentCutscene.MissionCommonComponentCutsceneMode.ScriptActivated)
		{
			Debug.LogError("Cutscene " + name + " is not mode " + MissionCommonComponentCutscene.MissionCommonComponentCutsceneMode.ScriptActivated);
		}
		else
		{
			yield return Cutscene_Invoke(controllers);
		}
	}

	private IEnumerator Cutscene_Invoke(List<PlayerController> controllers)
	{
		foreach (MissionCommonComponentCutscene missionCommonComponentCutscene in cutscenes)
		{
			// Each cutscene's `Cutscene` coroutine is awaited in array order, so one finishes
			// before the next starts. Their own requirements and triggers are not consulted.
			yield return missionCommonComponentCutscene.Cutscene(controllers);
		}
		for (int i = 0; i < postCutsceneVarSet.Length; i++)
		{
			postCutsceneVarSet[i].Apply(true);
		}
		if (onCutsceneComplete != null)
		{
			onCutsceneComplete(this, controllers);
		}
	}

	private IEnumerator CutsceneLocal(List<PlayerController> controllers)
	{
		yield return Cutscene_Invoke(controllers);
		// Cleared only after the whole chain and the post-cutscene setters have finished, so a new
		// enter cannot restart it midway.
		cutsceneCoroutine = null;
	}

	public MissionCommonComponentCutscene.MissionCommonComponentCutsceneMode GetCutsceneMode()
	{
		return mode;
	}
}
