/*
 * Shared audio base for vehicles: creates FMOD event instances placed on the vehicle and keeps
 * their occlusion and tunnel parameters current. NetworkStart finds sibling components and
 * subscribes to occlusion, tunnel, vehicle-enabled, optimization and water enter/exit events.
 * Events from CreateAudioEvent are kept in two lists so later occlusion or tunnel changes reach
 * them. They must be passed to a DestroyAudioEvent method to be released and dropped from those
 * lists, while one-shots are started and released at once. Splashes are muted for half a second
 * after registration or an optimization change.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using FMODUnity;
using FMOD.Studio;

[DisallowMultipleComponent]
[RequireComponent(typeof(OcclusionComponent))]
public abstract class PlayerVehicleSound : HawkNetworkSubBehaviour
{
	private VehicleWaterEnterExitSound playWaterImpactOn = VehicleWaterEnterExitSound.Both;

	protected PlayerVehicle playerVehicle;
	protected PlayerVehicleMovement playerVehicleMovement;
	protected TunnelComponent tunnelComponent;
	protected OcclusionComponent occlusionComponent;
	protected Rigidbody rigidbody;
	protected WorldDynamicObject worldDynamicObject;
	private bool bIsBoat = false;

	/// <summary>
	/// Filled only by CreateAudioEvent and emptied only by DestroyAudioEvent; occlusion and tunnel
	/// callbacks write to every entry.
	/// </summary>
	List<EventInstance> occlusionEvents = new List<EventInstance>();
	List<EventInstance> tunnelEvents = new List<EventInstance>();

	/// <summary>
	/// Splashes within 0.5 s of this time are skipped: reset at 10.0 s, hitting water at 10.3 s
	/// plays nothing, while 10.5 s plays.
	/// </summary>
	private float timeSinceInit_Splashing;

	private const string Parameter_Occlusion = "Occlusion";
	private const string Parameter_InTunnel = "InTunnel";

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		timeSinceInit_Splashing = Time.time;
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		rigidbody = GetComponent<Rigidbody>();
		playerVehicle = GetComponent<PlayerVehicle>();
		playerVehicleMovement = GetComponent<PlayerVehicleMovement>();
		worldDynamicObject = GetComponent<WorldDynamicObject>();

		if (!tunnelComponent)
		{
			tunnelComponent = GetComponentInChildren<TunnelComponent>();
		}
		if (!occlusionComponent)
		{
			occlusionComponent = GetComponent<OcclusionComponent>();
		}

		if (tunnelComponent)
		{
			tunnelComponent.onEnterTunnel.AddCallback(OnEnteredTunnel);
			tunnelComponent.onExitTunnel.AddCallback(OnExitedTunnel);
		}

		occlusionComponent.onOcclusionUpdated += OnOcclusionUpdated;

		if (playerVehicle)
		{
			playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
			playerVehicle.onOptimizationChanged += OnOptimizationChanged;
			// Applied once now so occlusion matches the current state, not only later changes.
			OnVehicleEnabledChanged(playerVehicle.IsVehicleEnabled());
		}

		if (playerVehicleMovement)
		{
			playerVehicleMovement.onEnteredWater += OnEnteredWater;
			playerVehicleMovement.onExitedWater += OnExitedWater;
		}
	}

	private void OnOptimizationChanged(bool bOptimized)
	{
		timeSinceInit_Splashing = Time.time;
	}

	private void OnVehicleEnabledChanged(bool bVehicleEnabled)
	{
		occlusionComponent.enabled = bVehicleEnabled;
	}

	public void PlayOneShotPointAttached(string eventName, bool bOcclusion, bool bTunnel, Vector3 point, Action<EventInstance> onCreated = null)
	{
		// No sound is created for scene network objects whose world object reports
		// IsMoveSceneOnChunkChanged.
		if ((networkObject != null) && networkObject.IsSceneNetworkObject() && worldDynamicObject && worldDynamicObject.IsMoveSceneOnChunkChanged())
		{
			return;
		}

		EventInstance eventInstance = RuntimeManager.CreateInstance(eventName);

		if (eventInstance.isValid())
		{
			if (bOcclusion)
			{
				if (occlusionComponent)
				{
					eventInstance.setParameterByName(Parameter_Occlusion, (byte)occlusionComponent.GetOcclusionType());
				}
			}

			if (bTunnel)
			{
				// InTunnel is written only when reverb is in use; otherwise the event keeps its
				// own default.
				if (tunnelComponent && tunnelComponent.IsUseReverb())
				{
					eventInstance.setParameterByName(Parameter_InTunnel, Convert.ToInt32(tunnelComponent.IsInTunnel()));
				}
			}

			// Inactive objects cannot start coroutines, so they get a fixed position; active ones
			// track the crash point through NetworkCoroutine's instance.
			if (gameObject.activeInHierarchy)
			{
				//Handle Crash Point
				NetworkCoroutine.Instance.StartCoroutine(CreateUpdatePoint(point, eventInstance));
			}
			else
			{
				eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
			}

			onCreated?.Invoke(eventInstance);

			eventInstance.start();
			// Releasing right after start lets FMOD free the instance once playback ends;
			// CreateUpdatePoint can still poll it until then.
			eventInstance.release();
		}
	}

	public void PlayOneShot(string eventName, bool bOcclusion, bool bTunnel, bool bAttached, Action<EventInstance> onCreated = null)
	{
		if ((networkObject != null) && networkObject.IsSceneNetworkObject() && worldDynamicObject && worldDynamicObject.IsMoveSceneOnChunkChanged())
		{
			return;
		}

		EventInstance eventInstance = RuntimeManager.CreateInstance(eventName);

		if (eventInstance.isValid())
		{
			if (bOcclusion)
			{
				if (occlusionComponent)
				{
					eventInstance.setParameterByName(Parameter_Occlusion, (byte)occlusionComponent.GetOcclusionType());
				}
			}

			if (bTunnel)
			{
				if (tunnelComponent && tunnelComponent.IsUseReverb())
				{
					eventInstance.setParameterByName(Parameter_InTunnel, Convert.ToInt32(tunnelComponent.IsInTunnel()));
				}
			}

			if (bAttached)
			{
				// Attached events follow the transform and rigidbody; otherwise the position is
				// fixed at creation.
				RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, rigidbody);
			}
			else
			{
				eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
			}

			onCreated?.Invoke(eventInstance);

			eventInstance.start();
			eventInstance.release();
		}
	}

	public EventInstance CreateAudioEvent(string eventName, bool bAttached, bool bOcclusion, bool bTunnel)
	{
		return CreateAudioEvent(RuntimeManager.PathToGUID(eventName), bAttached, bOcclusion, bTunnel);
	}

	public EventInstance CreateAudioEvent(FMOD.GUID eventGUID, bool bAttached, bool bOcclusion, bool bTunnel)
	{
		if ((networkObject != null) && networkObject.IsSceneNetworkObject() && worldDynamicObject && worldDynamicObject.IsMoveSceneOnChunkChanged())
		{
			// Returns a default, invalid handle; the Destroy methods return early on it.
			return new EventInstance();
		}

		EventInstance eventInstance = RuntimeManager.CreateInstance(eventGUID);

		if (eventInstance.isValid())
		{
			// Looked up here too, since this can run before NetworkStart has cached them.
			if (!tunnelComponent)
			{
				tunnelComponent = GetComponentInChildren<TunnelComponent>();
			}
			if (!occlusionComponent)
			{
				occlusionComponent = GetComponent<OcclusionComponent>();
			}

			if (bOcclusion)
			{
				if (occlusionComponent)
				{
					occlusionEvents.Add(eventInstance);

					eventInstance.setParameterByName(Parameter_Occlusion, (byte)occlusionComponent.GetOcclusionType());
				}
			}

			if (bTunnel)
			{
				if (tunnelComponent)
				{
					// Set to 1 only when inside a tunnel that uses reverb, else 0.
					eventInstance.setParameterByName(Parameter_InTunnel, Convert.ToInt32(tunnelComponent.IsInTunnel() && tunnelComponent.IsUseReverb()));

					tunnelEvents.Add(eventInstance);
				}
			}

			if (bAttached)
			{
				RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, rigidbody);
			}
		}

		return eventInstance;
	}

	public void DestroyAudioEvent_Stop(EventInstance eventInstance, FMOD.Studio.STOP_MODE stopMode)
	{
		if (!eventInstance.isValid())
		{
			return;
		}

		// Stopped with the given mode first; release alone would let a playing event continue.
		eventInstance.stop(stopMode);

		DestroyAudioEvent(eventInstance);
	}

	public void DestroyAudioEvent_TriggerCue(EventInstance eventInstance)
	{
		if (!eventInstance.isValid())
		{
			return;
		}

		// Triggering the cue lets the event move past its sustain point and end on its own after
		// release.
		EventInstanceExtensions.triggerCue(eventInstance);

		DestroyAudioEvent(eventInstance);
	}

	public void DestroyAudioEvent(EventInstance eventInstance)
	{
		if (!eventInstance.isValid())
		{
			return;
		}

		eventInstance.release();

		// Dropped from both lists so later parameter updates skip the released handle.
		occlusionEvents.Remove(eventInstance);
		tunnelEvents.Remove(eventInstance);
	}

	private IEnumerator CreateUpdatePoint(Vector3 point, EventInstance eventInstance)
	{
		FMOD.Studio.PLAYBACK_STATE playback_STATE = 0;
		// A child GameObject marks the hit point so it moves with the vehicle; the event's
		// position follows it each frame.
		Transform crashPoint = (new GameObject("Crash Point")).transform;

		//Keep crashPoint alive until crash audio event stops
		crashPoint.parent = gameObject.transform;
		crashPoint.position = point;

		// Ends when playback stops, this component is destroyed, or the crash point is gone; the
		// point is then destroyed.
		while (this && playback_STATE != FMOD.Studio.PLAYBACK_STATE.STOPPED)
		{
			yield return null;

			eventInstance.getPlaybackState(out playback_STATE);

			if (crashPoint)
			{
				eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(crashPoint.position));
			}
			else break;
		}

		if (crashPoint)
		{
			Destroy(crashPoint.gameObject);
		}
	}

	protected virtual void OnEnteredWater(Water water)
	{
		if ( (Time.time - timeSinceInit_Splashing) >= 0.5f)
		{
			if ((playWaterImpactOn == VehicleWaterEnterExitSound.Both) || (playWaterImpactOn == VehicleWaterEnterExitSound.Enter))
			{
				water.PlaySplash(transform.position, rigidbody.velocity.magnitude, bIsBoat);
			}
		}
	}

	protected virtual void OnExitedWater(Water water)
	{
		if ((Time.time - timeSinceInit_Splashing) >= 0.5f)
		{
			if ((playWaterImpactOn == VehicleWaterEnterExitSound.Both) || (playWaterImpactOn == VehicleWaterEnterExitSound.Exit))
			{
				water.PlaySplash(transform.position, rigidbody.velocity.magnitude, bIsBoat);
			}
		}
	}

	protected virtual void OnEnteredTunnel()
	{
		for (int i = 0; i < tunnelEvents.Count; ++i)
		{
			// Reverb use becomes 1 or 0, matching what CreateAudioEvent sets for an event inside a
			// tunnel.
			tunnelEvents[i].setParameterByName(Parameter_InTunnel, Convert.ToSingle(tunnelComponent.IsUseReverb()));
		}
	}

	protected virtual void OnExitedTunnel()
	{
		for (int i = 0; i < tunnelEvents.Count; ++i)
		{
			tunnelEvents[i].setParameterByName(Parameter_InTunnel, 0);
		}
	}

	protected virtual void OnOcclusionUpdated(OcclusionType occlusion)
	{
		foreach (EventInstance eventInstance in occlusionEvents)
		{
			// The occlusion type is sent as its byte value, the same form used at creation.
			eventInstance.setParameterByName(Parameter_Occlusion, (byte)occlusion);
		}
	}

	public void SetIsBoat(bool bIsBoat)
	{
		this.bIsBoat = bIsBoat;
	}

	/// <summary>
	/// Chooses whether entering water, exiting it or both play a splash; the default is both.
	/// </summary>
	public void SetVehicleWaterImpactOn(VehicleWaterEnterExitSound playWaterImpactOn)
	{
		this.playWaterImpactOn = playWaterImpactOn;
	}
}
