/*
 * Plays a road vehicle's FMOD sounds: a looping engine event, plus horn, reverse-beep, skidding
 * and thick-surface events that are created on demand and stopped with fade-out when switched off.
 * Each ongoing event lives in an EventInstance field, and isValid on that field decides whether to
 * create a new event or keep the running one. clearHandle after each stop marks the field empty
 * again. Parameter IDs and the skidding GUID are looked up once in LoadParameters, which
 * TurnEngineOn runs before the engine is created. Speed and damage setters store their value and
 * push it into whichever events are live. On the server, thick-surface changes are broadcast to
 * clients through a registered RPC.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerVehicleRoadSound : PlayerVehicleSound
{
	[Header("Events")]
	[EventRef]
	[SerializeField]
	private string vehicleEngineEvent = "event:/Vehicles/Engine_Car";

	[EventRef]
	[SerializeField]
	private string vehicleHornEvent = "event:/Vehicles/Horns/CarHorn_1";

	[EventRef]
	[SerializeField]
	private string vehicleCrashEvent = "event:/Impacts/Impacts_CarCrash";

	[EventRef]
	[SerializeField]
	private string vehicleReverseBeepEvent = "event:/Vehicles/Vehicle_Reversing_Beeps";

	[EventRef]
	[SerializeField]
	private string vehicleSkiddingEvent = "event:/Vehicles/Vehicle_Skidding";

	[EventRef]
	[SerializeField]
	private string vehicleSkidGroundEvent = "event:/Vehicles/Vehicle_Skid_Ground";

	[EventRef]
	[SerializeField]
	private string vehicleThickSnowEvent = "event:/Vehicles/Vehicle_ThickSnow";

	[Header("Settings")]
	[SerializeField]
	private bool bAllowHorn = true;

	[SerializeField]
	private bool bAllowCrashEvent = true;

	[SerializeField]
	private bool bAllowReverseBeep;

	/// <summary>
	/// Name of the damage parameter shared by the engine, horn and reverse-beep events; the engine
	/// sets it through a cached ID, the other two by name.
	/// </summary>
	private static string FMOD_DAMAGE_PARAMETER = "VehicleDamage";

	private EventInstance e_VehicleEngine;

	private PARAMETER_ID p_VehicleEngine_VehicleSpeed;

	private PARAMETER_ID p_VehicleEngine_IsEngineOn;

	private PARAMETER_ID p_VehicleEngine_EngineLoad;

	private PARAMETER_ID p_VehicleEngine_VehicleDamage;

	private EventInstance e_VehicleHorn;

	private EventInstance e_VehicleReverseBeep;

	private EventInstance e_VehicleSkidding;

	private EventInstance e_VehicleThickSurface;

	private PARAMETER_ID p_VehicleSkidding_VehicleSpeed;

	private WobblySurface previousThickSurface;

	private FMOD.GUID vehicleSkiddingEvent_GUID;

	/// <summary>
	/// Set on the first LoadParameters call, so the FMOD lookups and the random pitch offset happen
	/// once per component.
	/// </summary>
	private bool bLoadedParameters;

	/// <summary>
	/// Last speed passed to SetCurrentSpeedMPH; PlayVehicleSkidGround reads it because it takes no
	/// speed argument.
	/// </summary>
	private float previousMPH;

	/// <summary>
	/// RPC index returned by RegisterRPCs and used when the server broadcasts thick-surface
	/// changes.
	/// </summary>
	private byte RPC_CLIENT_UPDATE_THICK_SURFACE;

	/// <summary>
	/// Starts at short.MaxValue (32767) and is copied as a float into every new engine, horn and
	/// reverse-beep event, so that value applies until SetDamage is called.
	/// </summary>
	private short damage = short.MaxValue;

	/// <summary>
	/// Invoked with true after the horn starts, and with false only when a live horn is actually
	/// stopped.
	/// </summary>
	public Action<bool> onHornChanged;

	public Action<PlayerVehicleRoadSound> onEngineOn;

	/// <summary>
	/// Added to the engine event's pitch; a base pitch of 1.0 ends up somewhere between 0.92 and
	/// 1.08.
	/// </summary>
	private float randomPitchOffset;

	/// <summary>
	/// Caches the FMOD parameter IDs for the engine and skidding events and the skidding GUID.
	/// SetSkidding and the ID-based setters depend on these values, so this has to run (through
	/// TurnEngineOn) before they are used.
	/// </summary>
	private void LoadParameters()
	{
		if (this.bLoadedParameters)
		{
			return;
		}
		this.bLoadedParameters = true;
		this.vehicleSkiddingEvent_GUID = RuntimeManager.PathToGUID(this.vehicleSkiddingEvent);
		// One out struct is reused for every lookup, so each id is copied out right after its
		// call, before the next lookup overwrites it.
		PARAMETER_DESCRIPTION parameter_DESCRIPTION;
		EventDescription engineDescription = RuntimeManager.GetEventDescription(this.vehicleEngineEvent);
		engineDescription.getParameterDescriptionByName("VehicleSpeed", out parameter_DESCRIPTION);
		this.p_VehicleEngine_VehicleSpeed = parameter_DESCRIPTION.id;
		engineDescription.getParameterDescriptionByName("IsEngineOn", out parameter_DESCRIPTION);
		this.p_VehicleEngine_IsEngineOn = parameter_DESCRIPTION.id;
		engineDescription.getParameterDescriptionByName("EngineLoad", out parameter_DESCRIPTION);
		this.p_VehicleEngine_EngineLoad = parameter_DESCRIPTION.id;
		engineDescription.getParameterDescriptionByName(PlayerVehicleRoadSound.FMOD_DAMAGE_PARAMETER, out parameter_DESCRIPTION);
		this.p_VehicleEngine_VehicleDamage = parameter_DESCRIPTION.id;
		RuntimeManager.GetEventDescription(this.vehicleSkiddingEvent).getParameterDescriptionByName("VehicleSpeed", out parameter_DESCRIPTION);
		this.p_VehicleSkidding_VehicleSpeed = parameter_DESCRIPTION.id;
		this.randomPitchOffset = UnityEngine.Random.Range(-0.08f, 0.08f);
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		// The base registration runs first, then this class adds its own thick-surface RPC.
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_UPDATE_THICK_SURFACE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientUpdateThickSurface));
	}

	/// <summary>
	/// Starts the engine with IsEngineOn set to 1 and drives it at 50 mph under load.
	/// </summary>
	public void Start_Cutscene()
	{
		this.TurnEngineOn(true);
		this.SetCurrentSpeedMPH(50f, true);
	}

	/// <summary>
	/// The engine is turned off before speed is reset, so only the skidding and thick-surface
	/// events and previousMPH receive the 0.
	/// </summary>
	public void End_Cutscene()
	{
		this.TurnEngineOff();
		this.SetCurrentSpeedMPH(0f, true);
	}

	/// <summary>
	/// Starts or stops the horn event and reports the change through onHornChanged; it does nothing
	/// at all when bAllowHorn is false.
	/// </summary>
	public void Horn(bool bHornOn)
	{
		if (!this.bAllowHorn)
		{
			return;
		}
		if (!bHornOn)
		{
			if (this.e_VehicleHorn.isValid())
			{
				this.DestroyAudioEvent_Stop(this.e_VehicleHorn, STOP_MODE.ALLOWFADEOUT);
				this.e_VehicleHorn.clearHandle();
				this.onHornChanged?.Invoke(false);
			}
			return;
		}
		// Pressing again while the horn is live, or having an empty event path, leaves things as
		// they are.
		if (this.e_VehicleHorn.isValid() || string.IsNullOrEmpty(this.vehicleHornEvent))
		{
			return;
		}
		this.e_VehicleHorn = this.CreateAudioEvent(this.vehicleHornEvent, true, true, true);
		if (!this.e_VehicleHorn.isValid())
		{
			return;
		}
		// The stored damage is applied before start, so the first audible frame already reflects
		// it.
		this.e_VehicleHorn.setParameterByName(PlayerVehicleRoadSound.FMOD_DAMAGE_PARAMETER, (float)this.damage, false);
		this.e_VehicleHorn.start();
		this.onHornChanged?.Invoke(true);
	}

	/// <summary>
	/// Stops, starts or swaps the looping thick-surface event, but only when a network object
	/// exists. Only Snow maps to an event, so any other surface stops the current event and leaves
	/// none running. The server broadcasts each real change; clients replay it through
	/// ClientUpdateThickSurface.
	/// </summary>
	public void SetDrivingThroughThickSurface(bool bDrivingThrough, WobblySurface wobblySurface)
	{
		if (this.networkObject == null)
		{
			return;
		}
		bool bChanged = false;
		if (!bDrivingThrough)
		{
			if (this.e_VehicleThickSurface.isValid())
			{
				this.DestroyAudioEvent_Stop(this.e_VehicleThickSurface, STOP_MODE.ALLOWFADEOUT);
				this.e_VehicleThickSurface.clearHandle();
				bChanged = true;
			}
		}
		else if (!this.e_VehicleThickSurface.isValid() || this.previousThickSurface != wobblySurface)
		{
			// The surface is remembered even when no event is created for it, such as a non-Snow
			// surface.
			this.previousThickSurface = wobblySurface;
			string surfaceEvent = null;
			if (this.e_VehicleThickSurface.isValid())
			{
				this.DestroyAudioEvent_Stop(this.e_VehicleThickSurface, STOP_MODE.ALLOWFADEOUT);
				this.e_VehicleThickSurface.clearHandle();
				bChanged = true;
			}
			if (wobblySurface == WobblySurface.Snow)
			{
				surfaceEvent = this.vehicleThickSnowEvent;
			}
			if (surfaceEvent != null)
			{
				this.e_VehicleThickSurface = this.CreateAudioEvent(surfaceEvent, true, true, false);
				this.e_VehicleThickSurface.start();
				bChanged = true;
			}
		}
		// The server sends only when an event was actually stopped or started, so repeated calls
		// with the same state send nothing.
		if (bChanged && this.networkObject.IsServer())
		{
			// The payload order (bool, then surface as a byte) must match the read order in
			// ClientUpdateThickSurface.
			this.networkObject.SendRPC(this.RPC_CLIENT_UPDATE_THICK_SURFACE, RPCRecievers.All, new object[] { bDrivingThrough, (byte)wobblySurface });
		}
	}

	/// <summary>
	/// While skidding, the surface parameter is rewritten on every call, so the surface can change
	/// without restarting the event. The value is the enum's byte value cast to a float.
	/// </summary>
	public void SetSkidding(bool bSkidding, WobblySurface wobblySurface)
	{
		if (bSkidding)
		{
			if (!this.e_VehicleSkidding.isValid())
			{
				// Uses the GUID cached by LoadParameters rather than the path.
				this.e_VehicleSkidding = this.CreateAudioEvent(this.vehicleSkiddingEvent_GUID, true, true, true);
				if (this.e_VehicleSkidding.isValid())
				{
					this.e_VehicleSkidding.start();
				}
			}
			if (this.e_VehicleSkidding.isValid())
			{
				this.e_VehicleSkidding.setParameterByName("SkidSurface", (float)((byte)wobblySurface), false);
				return;
			}
		}
		else if (this.e_VehicleSkidding.isValid())
		{
			this.DestroyAudioEvent_Stop(this.e_VehicleSkidding, STOP_MODE.ALLOWFADEOUT);
			this.e_VehicleSkidding.clearHandle();
		}
	}

	/// <summary>
	/// Plays a separate skid-ground event on each call, using previousMPH for its speed parameter.
	/// </summary>
	public void PlayVehicleSkidGround(WobblySurface wobblySurface)
	{
		EventInstance eventInstance = this.CreateAudioEvent(this.vehicleSkidGroundEvent, true, true, true);
		if (eventInstance.isValid())
		{
			eventInstance.setParameterByName("SkidSurface", (float)((byte)wobblySurface), false);
			eventInstance.setParameterByName("VehicleSpeed", this.previousMPH, false);
			eventInstance.start();
			// No field keeps this instance; it is passed to DestroyAudioEvent right after start.
			this.DestroyAudioEvent(eventInstance);
		}
	}

	/// <summary>
	/// Works the same way as the horn, but has no change callback and no check for an empty event
	/// path.
	/// </summary>
	public void SetReverseBeeping(bool bReverseBeeping)
	{
		if (!this.bAllowReverseBeep)
		{
			return;
		}
		if (!bReverseBeeping)
		{
			if (this.e_VehicleReverseBeep.isValid())
			{
				this.DestroyAudioEvent_Stop(this.e_VehicleReverseBeep, STOP_MODE.ALLOWFADEOUT);
				this.e_VehicleReverseBeep.clearHandle();
			}
			return;
		}
		if (this.e_VehicleReverseBeep.isValid())
		{
			return;
		}
		this.e_VehicleReverseBeep = this.CreateAudioEvent(this.vehicleReverseBeepEvent, true, true, true);
		if (!this.e_VehicleReverseBeep.isValid())
		{
			return;
		}
		this.e_VehicleReverseBeep.setParameterByName(PlayerVehicleRoadSound.FMOD_DAMAGE_PARAMETER, (float)this.damage, false);
		this.e_VehicleReverseBeep.start();
	}

	/// <summary>
	/// Does nothing if an engine event is already live. It refreshes occlusion, then creates the
	/// engine event and sets speed 0, ignition, damage and pitch before starting it.
	/// </summary>
	public void TurnEngineOn(bool bBypassEngineIgnition)
	{
		if (this.e_VehicleEngine.isValid())
		{
			return;
		}
		this.LoadParameters();
		// Fetched lazily and cached on the field, so later calls skip GetComponent.
		if (!this.occlusionComponent)
		{
			this.occlusionComponent = GetComponent<OcclusionComponent>();
		}
		if (this.occlusionComponent)
		{
			this.occlusionComponent.CalculateOcclusion(true);
		}
		this.e_VehicleEngine = this.CreateAudioEvent(this.vehicleEngineEvent, true, true, true);
		if (this.e_VehicleEngine.isValid())
		{
			this.OnEngineTurnedOn(this.e_VehicleEngine);
			this.e_VehicleEngine.setParameterByID(this.p_VehicleEngine_VehicleSpeed, 0f, false);
			// Convert.ToInt32 maps the bool to 0 or 1 for the FMOD parameter.
			this.e_VehicleEngine.setParameterByID(this.p_VehicleEngine_IsEngineOn, (float)Convert.ToInt32(bBypassEngineIgnition), false);
			this.e_VehicleEngine.setParameterByID(this.p_VehicleEngine_VehicleDamage, (float)this.damage, false);
			float pitch;
			this.e_VehicleEngine.getPitch(out pitch);
			this.e_VehicleEngine.setPitch(pitch + this.randomPitchOffset);
			// Listeners run before start(), so they receive an instance that has not started yet.
			this.onEngineOn?.Invoke(this);
			this.e_VehicleEngine.start();
		}
	}

	/// <summary>
	/// Empty hooks that subclasses can override to act on the engine instance right after creation
	/// or just before teardown.
	/// </summary>
	protected virtual void OnEngineTurnedOn(EventInstance engineInstance)
	{
	}

	protected virtual void OnEngineTurnedOff(EventInstance engineInstance)
	{
	}

	/// <summary>
	/// Stores the value for events created later and updates every live event that takes the damage
	/// parameter.
	/// </summary>
	public void SetDamage(short damage)
	{
		this.damage = damage;
		if (this.e_VehicleEngine.isValid())
		{
			this.e_VehicleEngine.setParameterByID(this.p_VehicleEngine_VehicleDamage, (float)damage, false);
		}
		if (this.e_VehicleHorn.isValid())
		{
			this.e_VehicleHorn.setParameterByName(PlayerVehicleRoadSound.FMOD_DAMAGE_PARAMETER, (float)damage, false);
		}
		if (this.e_VehicleReverseBeep.isValid())
		{
			this.e_VehicleReverseBeep.setParameterByName(PlayerVehicleRoadSound.FMOD_DAMAGE_PARAMETER, (float)damage, false);
		}
	}

	public void TurnEngineOff()
	{
		if (!this.e_VehicleEngine.isValid())
		{
			return;
		}
		// The subclass hook sees the instance while it is still valid; afterward the engine is
		// released through a cue trigger rather than a stop, and its handle is cleared.
		this.OnEngineTurnedOff(this.e_VehicleEngine);
		this.DestroyAudioEvent_TriggerCue(this.e_VehicleEngine);
		this.e_VehicleEngine.clearHandle();
	}

	/// <summary>
	/// Plays a crash event placed at the vehicle's current position. It uses the speed argument
	/// rather than previousMPH.
	/// </summary>
	public void Crash(float vehicleSpeed)
	{
		if (!this.bAllowCrashEvent)
		{
			return;
		}
		EventInstance eventInstance = this.CreateAudioEvent(this.vehicleCrashEvent, false, true, true);
		if (eventInstance.isValid())
		{
			eventInstance.setParameterByName("VehicleSpeed", vehicleSpeed, false);
			eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
			eventInstance.start();
			this.DestroyAudioEvent(eventInstance);
		}
	}

	/// <summary>
	/// Records the speed and forwards it to the live engine, skidding and thick-surface events.
	/// Engine load goes to the engine as 0 or 1.
	/// </summary>
	public void SetCurrentSpeedMPH(float mph, bool bEngineLoad)
	{
		this.previousMPH = mph;
		if (this.e_VehicleEngine.isValid())
		{
			this.e_VehicleEngine.setParameterByID(this.p_VehicleEngine_VehicleSpeed, mph, false);
			this.e_VehicleEngine.setParameterByID(this.p_VehicleEngine_EngineLoad, (float)Convert.ToInt32(bEngineLoad), false);
		}
		if (this.e_VehicleSkidding.isValid())
		{
			this.e_VehicleSkidding.setParameterByID(this.p_VehicleSkidding_VehicleSpeed, mph, false);
		}
		if (this.e_VehicleThickSurface.isValid())
		{
			this.e_VehicleThickSurface.setParameterByName("VehicleSpeed", mph, false);
		}
	}

	/// <summary>
	/// Stops all five persistent events immediately, with no fade, and clears their handles so
	/// later calls start fresh.
	/// </summary>
	private void Cleanup()
	{
		this.DestroyAudioEvent_Stop(this.e_VehicleEngine, STOP_MODE.IMMEDIATE);
		this.e_VehicleEngine.clearHandle();
		this.DestroyAudioEvent_Stop(this.e_VehicleHorn, STOP_MODE.IMMEDIATE);
		this.e_VehicleHorn.clearHandle();
		this.DestroyAudioEvent_Stop(this.e_VehicleReverseBeep, STOP_MODE.IMMEDIATE);
		this.e_VehicleReverseBeep.clearHandle();
		this.DestroyAudioEvent_Stop(this.e_VehicleSkidding, STOP_MODE.IMMEDIATE);
		this.e_VehicleSkidding.clearHandle();
		this.DestroyAudioEvent_Stop(this.e_VehicleThickSurface, STOP_MODE.IMMEDIATE);
		this.e_VehicleThickSurface.clearHandle();
	}

	private void OnDisable()
	{
		this.Cleanup();
	}

	/// <summary>
	/// Client-side receiver for the server's thick-surface broadcast. The server returns early
	/// because it has already applied the change.
	/// </summary>
	private void ClientUpdateThickSurface(HawkNetReader reader, HawkRPCInfo info)
	{
		if (this.networkObject.IsServer())
		{
			return;
		}
		bool bDrivingThrough = reader.ReadBoolean();
		// The byte is cast back to WobblySurface, reversing the cast made when sending.
		WobblySurface wobblySurface = (WobblySurface)reader.ReadByte();
		this.SetDrivingThroughThickSurface(bDrivingThrough, wobblySurface);
	}

	/// <summary>
	/// Returns the current handle, which is invalid while the engine is off.
	/// </summary>
	public EventInstance GetEngineInstance()
	{
		return this.e_VehicleEngine;
	}
}
