/*
 * Plays a networked mission cutscene locally for a set of player controllers once every
 * requirement is met. In Normal mode, a local player entering `triggerEvent` runs the check. If
 * `bTriggerOnlyLocalPlayers` is false, the server also broadcasts an RPC so every client runs it.
 * In ScriptActivated mode, `ServerTriggerCutscene` sends an RPC that runs the check for the local
 * players overlapping the trigger. Requirement variable changes also rerun the check.
 * `cutsceneCoroutine` prevents overlapping runs. `Cutscene` drives the sequence: it sets the start
 * variable, plays the animation, camera focus and dialog lines, plays the end animation and sets
 * the completion variable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class MissionCommonComponentCutscene : HawkNetworkSubBehaviour
{
	public enum MissionCommonComponentCutsceneMode
	{
		Normal,
		ScriptActivated
	}

	[Header("Settings")]
	[SerializeField]
	private MissionCommonComponentCutsceneMode mode;

	[Tooltip("Whether when a player enters the triggerEvent should everyone within the cutsceneRadius get the cutscene or not")]
	[SerializeField]
	private bool bTriggerOnlyLocalPlayers = true;

	[SerializeField]
	private PlayerControllersRadius cutsceneRadius;

	[SerializeField]
	private WobblyPlayerCharacterTrigger triggerEvent;

	[SerializeField]
	private float initialDelay;

	[SerializeField]
	private MissionCommonVarSetter startDialogVar;

	[SerializeField]
	private MissionCommonComponentRequirement[] requirements;

	[SerializeField]
	private MissionDialogScriptableObject missionDialog;

	[SerializeField]
	private CameraFocusTransition cameraFocus;

	[SerializeField]
	private MissionCommonComponentAnimation componentAnimation;

	[SerializeField]
	private MissionCommonComponentMissionDialogLineData[] lines;

	[SerializeField]
	private float cutsceneWaitTimeEnd;

	[SerializeField]
	private MissionCommonComponentAnimation componentAnimationEnd;

	[SerializeField]
	private MissionCommonVarSetter completedDialogVar;

	[SerializeField]
	private ClothingScriptableObject requiredClothesData;

	[SerializeField]
	private bool bPlayAnimationAlongSideDialog = true;

	[SerializeField]
	private bool bWaitForAnimationAfterDialog = true;

	[SerializeField]
	private bool bWaitForAnimationAfterDialog_EndAnimation = true;

	[Header("Events (Note: Can cause mission softlock if not used correctly)")]
	[SerializeField]
	[Tooltip("Called when there is a valid Controller playing this cutscene and the cutscene has started")]
	private UnityEvent onStartedCutscene;

	[SerializeField]
	[Tooltip("Called when there is a valid Controller playing this cutscene and the cutscene has finished")]
	private UnityEvent onFinishedCutscene;

	private Coroutine cutsceneCoroutine;

	private WorldMissionCommon.OnMissionCommonVariableChanged variableChangedCallback;

	byte RPC_CLIENT_TRIGGER_GLOBAL;

	byte RPC_CLIENT_SCRIPT_TRIGGER;

	public event Action<List<PlayerController>> onFinishedPlaying;

	public event Action<int, List<PlayerController>> onDialogIndexPlayed;

	/// <summary>
	/// The delegate is created once, so `OnEnable` and `OnDisable` hand the same delegate instance
	/// to the requirements.
	/// </summary>
	public MissionCommonComponentCutscene()
	{
		variableChangedCallback = OnVariableChangedCallback;
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		// The returned RPC ids are kept so `SendRPC` can address these handlers later.
		RPC_CLIENT_TRIGGER_GLOBAL = networkObject.RegisterRPC(ClientTriggerGlobal);
		RPC_CLIENT_SCRIPT_TRIGGER = networkObject.RegisterRPC(ClientScriptTrigger);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// Players already inside the trigger when the network starts are handled immediately,
		// before subscribing to later enter events.
		if (mode == MissionCommonComponentCutsceneMode.Normal)
		{
			List<PlayerCharacter> overlappingLocalPlayers = triggerEvent.GetOverlappingLocalPlayers();
			if (overlappingLocalPlayers != null)
			{
				foreach (PlayerCharacter playerCharacter in overlappingLocalPlayers)
				{
					if (playerCharacter)
					{
						OnLocalPlayerEnter(playerCharacter);
					}
				}
			}
			if (networkObject.IsServer())
			{
				List<PlayerCharacter> overlappingPlayers = triggerEvent.GetOverlappingPlayers();
				if (overlappingPlayers != null)
				{
					foreach (PlayerCharacter playerCharacter in overlappingPlayers)
					{
						if (playerCharacter)
						{
							OnServerPlayerEnter(playerCharacter);
						}
					}
				}
			}
			triggerEvent.onLocalPlayerEnter += OnLocalPlayerEnter;
			triggerEvent.onServerPlayerEnter += OnServerPlayerEnter;
		}
	}

	private void OnServerPlayerEnter(PlayerCharacter character)
	{
		// With `bTriggerOnlyLocalPlayers` off, any player entering on the server makes every
		// client check the cutscene for the players in its own radius.
		if (mode == MissionCommonComponentCutsceneMode.Normal && !bTriggerOnlyLocalPlayers && networkObject != null)
		{
			networkObject.SendRPC(RPC_CLIENT_TRIGGER_GLOBAL, RPCRecievers.All);
		}
	}

	private void OnEnable()
	{
		try
		{
			if (requirements != null)
			{
				for (int i = 0; i < requirements.Length; i++)
				{
					// Changes to requirement variables rerun `CheckCutscene`, so the cutscene can
					// start when the last requirement becomes true while players are already in
					// range.
					requirements[i].SetupVariableChangeCallback(variableChangedCallback, false);
				}
			}
		}
		catch
		{
			Debug.LogError(string.Concat("Something went wrong with ", GetType().Name, " gameobject: ", gameObject.name), gameObject);
		}
	}

	private void OnDisable()
	{
		try
		{
			if (requirements != null)
			{
				for (int i = 0; i < requirements.Length; i++)
				{
					requirements[i].UnsetupVariableChangeCallback(variableChangedCallback);
				}
			}
		}
		catch
		{
			Debug.LogError(string.Concat("Something went wrong with ", GetType().Name, " gameobject: ", gameObject.name), gameObject);
		}
	}

	public void ServerTriggerCutscene()
	{
		if (networkObject != null && networkObject.IsServer() && mode == MissionCommonComponentCutsceneMode.ScriptActivated)
		{
			networkObject.SendRPC(RPC_CLIENT_SCRIPT_TRIGGER, RPCRecievers.All);
		}
	}

	private void OnVariableChangedCallback(WorldMissionCommon mission, string variableGUID, int variableValue)
	{
		CheckCutscene();
	}

	private void CheckCutscene()
	{
		// The coroutine reference blocks a second start while a run is in progress.
		if (cutsceneCoroutine == null && IsRequirementsMet())
		{
			List<PlayerController> localControllers;
			if (mode == MissionCommonComponentCutsceneMode.Normal)
			{
				localControllers = cutsceneRadius.GetPlayerControllers(true);
			}
			else
			{
				// ScriptActivated mode builds the list from overlapping local characters. The
				// `Contains` check keeps each controller once even if several characters return
				// the same controller.
				localControllers = new List<PlayerController>();
				foreach (PlayerCharacter overlappingLocalPlayer in triggerEvent.GetOverlappingLocalPlayers())
				{
					if (overlappingLocalPlayer && overlappingLocalPlayer.GetPlayerController() && !localControllers.Contains(overlappingLocalPlayer.GetPlayerController()))
					{
						localControllers.Add(overlappingLocalPlayer.GetPlayerController());
					}
				}
			}
			// When a clothing item is required, at least one of the gathered controllers must be
			// wearing it.
			if (requiredClothesData != null && !ClothingManager.IsAtleastOneIsWearing(requiredClothesData, localControllers))
			{
				return;
			}
			// An empty list starts nothing.
			if (localControllers.Count > 0)
			{
				cutsceneCoroutine = StartCoroutine(Cutscene(localControllers));
			}
		}
	}

	/// <summary>
	/// This coroutine is public and is also called directly by sequences, which skip
	/// `CheckCutscene` and its requirement and clothing checks. `onComplete` runs after the
	/// cutscene is cleaned up.
	/// </summary>
	public IEnumerator Cutscene(List<PlayerController> localControllers, Action onComplete = null)
	{
		// Start and end are reported to the manager even when the list is empty, but none of the
		// content between them plays in that case.
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers, false, false);
		if (localControllers.Count > 0)
		{
			if (onStartedCutscene != null)
			{
				onStartedCutscene.Invoke();
			}
			// Saving of the start, completion and line variables is paused for the duration and
			// resumed after the content finishes.
			startDialogVar.AddStopSavingVar(this);
			completedDialogVar.AddStopSavingVar(this);
			for (int i = 0; i < lines.Length; i++)
			{
				lines[i].StopVariableSaving(this);
			}
			if (initialDelay > 0f)
			{
				yield return new WaitForSeconds(initialDelay);
			}
			// The start variable is applied after the initial delay, and the animation is started
			// before the camera focus.
			startDialogVar.Apply(false);
			if (componentAnimation)
			{
				componentAnimation.PlayState();
			}
			if (cameraFocus)
			{
				yield return cameraFocus.SetToCamera(localControllers, true);
			}
			// Alongside mode lets the dialog play while the animation runs, then optionally waits
			// for the animation. Otherwise the whole animation finishes before the dialog begins.
			if (bPlayAnimationAlongSideDialog)
			{
				if (missionDialog)
				{
					yield return missionDialog.PlayDialogLocally(localControllers, OnPlayedDialogIndex);
				}
				if (componentAnimation && bWaitForAnimationAfterDialog)
				{
					yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());
				}
			}
			else
			{
				if (componentAnimation)
				{
					yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());
				}
				if (missionDialog)
				{
					yield return missionDialog.PlayDialogLocally(localControllers, OnPlayedDialogIndex);
				}
			}
			if (cutsceneWaitTimeEnd > 0f)
			{
				yield return new WaitForSeconds(cutsceneWaitTimeEnd);
			}
			// The end animation is started after the optional end wait. It is only awaited when
			// `bWaitForAnimationAfterDialog_EndAnimation` is set.
			if (componentAnimationEnd)
			{
				componentAnimationEnd.PlayState();
				if (bWaitForAnimationAfterDialog_EndAnimation)
				{
					yield return new WaitUntil(() => !componentAnimationEnd.IsAnimationPlaying());
				}
			}
			startDialogVar.RemoveStopSavingVar(this);
			completedDialogVar.RemoveStopSavingVar(this);
			for (int i2 = 0; i2 < lines.Length; i2++)
			{
				lines[i2].StartVariableSaving(this);
				lines[i2].HideObjectVisibility(localControllers);
			}
		}
		// The coroutine reference is cleared before the completion variable is applied and the
		// callbacks run, so a new run can start from this point on.
		UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);
		cutsceneCoroutine = null;
		if (localControllers.Count > 0)
		{
			completedDialogVar.Apply(true);
			if (onFinishedCutscene != null)
			{
				onFinishedCutscene.Invoke();
			}
		}
		// `onComplete` and `onFinishedPlaying` run even for an empty controller list.
		// `onFinishedCutscene` does not.
		if (onComplete != null)
		{
			onComplete();
		}
		if (this.onFinishedPlaying != null)
		{
			this.onFinishedPlaying(localControllers);
		}
	}

	/// <summary>
	/// Passed to the dialog as its per-index callback. It raises `onDialogIndexPlayed` and then
	/// plays, one after another, every line whose dialog index matches.
	/// </summary>
	private IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> controllers)
	{
		if (this.onDialogIndexPlayed != null)
		{
			this.onDialogIndexPlayed(dialogIndex, controllers);
		}
		for (int i = 0; i < lines.Length; i++)
		{
			if (lines[i].GetDialogIndex() == dialogIndex)
			{
				yield return lines[i].PlayLine(controllers);
			}
		}
	}

	protected override void OnValidate()
	{
		base.OnValidate();
		// Logs an error in the editor if neither this object nor a parent has a
		// `HawkNetworkBehaviour`, but only for objects in a valid scene.
		if (!gameObject.GetComponentElseParent<HawkNetworkBehaviour>())
		{
			if (gameObject.scene.IsValid())
			{
				Debug.LogError(gameObject.name + " needs a " + typeof(HawkNetworkBehaviour)?.ToString() + " to function properly", gameObject);
			}
		}
	}

	private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		if (mode == MissionCommonComponentCutsceneMode.Normal)
		{
			CheckCutscene();
		}
	}

	/// <summary>
	/// Each client rechecks the mode itself, so a mismatched RPC does nothing.
	/// </summary>
	private void ClientScriptTrigger(HawkNetReader reader, HawkRPCInfo info)
	{
		if (mode == MissionCommonComponentCutsceneMode.ScriptActivated)
		{
			CheckCutscene();
		}
	}

	private void ClientTriggerGlobal(HawkNetReader reader, HawkRPCInfo info)
	{
		if (mode == MissionCommonComponentCutsceneMode.Normal && !bTriggerOnlyLocalPlayers)
		{
			CheckCutscene();
		}
	}

	/// <summary>
	/// A null or empty requirements array counts as met.
	/// </summary>
	private bool IsRequirementsMet()
	{
		if (requirements != null)
		{
			for (int i = 0; i < requirements.Length; i++)
			{
				if (!requirements[i].IsRequirementsMet())
				{
					return false;
				}
			}
		}
		return true;
	}

	public MissionCommonComponentCutsceneMode GetCutsceneMode()
	{
		return mode;
	}
}
