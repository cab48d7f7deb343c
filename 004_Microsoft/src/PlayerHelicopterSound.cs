using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Controller PlayerHelicopter handling all of the logic audio related
/// </summary>
public class PlayerHelicopterSound : PlayerVehicleSound
{
	#region Events

	[Header("Events")]

	[EventRef]
	[SerializeField]
	private string vehicleEngineEvent = "event:/Vehicles/Engine_SmallHelicopter";

	#endregion
	#region Private Fields

	private EventInstance e_VehicleEngine;
	private PARAMETER_ID p_VehicleEngine_VehicleSpeed;
	private PARAMETER_ID p_VehicleEngine_Acceleration;

	#endregion

	#region Initialization

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// Cache event IDs
		PARAMETER_DESCRIPTION paramDesc;
		// Parameter IDs are looked up once here so per-step audio updates avoid name lookups.
		EventDescription vehicleEngineDesc = RuntimeManager.GetEventDescription(vehicleEngineEvent);

		vehicleEngineDesc.getParameterDescriptionByName("VehicleSpeed", out paramDesc);
		p_VehicleEngine_VehicleSpeed = paramDesc.id;

		vehicleEngineDesc.getParameterDescriptionByName("Acceleration", out paramDesc);
		p_VehicleEngine_Acceleration = paramDesc.id;
	}

	#endregion

	#region Main Methods

	/// <summary>
	/// Called when the engine gets turned on
	/// </summary>
	public void TurnEngineOn()
	{
		// Can't turn on something already on
		if (e_VehicleEngine.isValid())
		{
			return;
		}

		// Play engine sound
		e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);
		if (e_VehicleEngine.isValid())
		{
			// Speed starts at zero so a newly started engine does not carry a previous value.
			e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0);
			e_VehicleEngine.start();
		}
	}

	/// <summary>
	/// Called when the engine gets turned off
	/// </summary>
	public void TurnEngineOff()
	{
		// Can't turn off something already off
		if (!e_VehicleEngine.isValid())
		{
			return;
		}

		// Stop any engine sound
		DestroyAudioEvent_TriggerCue(e_VehicleEngine);
		// The handle is cleared so isValid turns false and the engine can be started again.
		e_VehicleEngine.clearHandle();
	}

	/// <summary>
	/// Called to notify the acceleration value the helicopter is currently using
	/// </summary>
	/// <param name="acceleration"></param>
	public void SetCurrentAcceleration(float acceleration)
	{
		if (!e_VehicleEngine.isValid())
		{
			return;
		}

		e_VehicleEngine.setParameterByID(p_VehicleEngine_Acceleration, acceleration);
	}

	/// <summary>
	/// Called to notify the speed that the helicopter is currently using
	/// </summary>
	/// <param name="currentSpeed"></param>
	public void SetCurrentSpeed(float currentSpeed)
	{
		if (!e_VehicleEngine.isValid())
		{
			return;
		}

		e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, currentSpeed);
	}

	#endregion

	#region Stopping Methods

	public void Cleanup()
	{
        // Stops immediately, unlike TurnEngineOff which lets the event's cue play out.
        DestroyAudioEvent_Stop(e_VehicleEngine, STOP_MODE.IMMEDIATE);
        e_VehicleEngine.clearHandle();
    }

	private void OnDisable()
	{
		Cleanup();
	}

	#endregion
}
