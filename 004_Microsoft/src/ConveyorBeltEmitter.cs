/*
 * Drives the conveyor belt's FMOD sound from its state: plays when the belt turns on, triggers the
 * cue when it turns off, and keeps the "Speed" parameter matched to the belt's current speed.
 */
using FMOD.Studio;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(ConveyorBeltPlatform))]
public class ConveyorBeltEmitter : MonoBehaviour
{
	[SerializeField]
	private WobblySoundEmitter soundEmitter;

	private ConveyorBeltPlatform conveyorBeltPlatform;

	// Start is called before the first frame update
	private void Start()
	{
		conveyorBeltPlatform = GetComponent<ConveyorBeltPlatform>();
		OnConveyorBeltOnChanged(conveyorBeltPlatform.IsOn());
		conveyorBeltPlatform.onConveyorBeltOnChanged += OnConveyorBeltOnChanged;
		conveyorBeltPlatform.onConveyorBeltCurrentSpeedChanged += OnConveyorBeltCurrentSpeedChanged;
	}

	private void OnConveyorBeltCurrentSpeedChanged(float currentSpeed)
	{
		EventInstance eventInstance = soundEmitter.GetEventInstance();
		if (eventInstance.isValid())
		{
			eventInstance.setParameterByName("Speed", conveyorBeltPlatform.GetCurrentSpeed());
		}
	}

	private void OnConveyorBeltOnChanged(bool bOn)
	{
		if (bOn)
		{
			soundEmitter.Play();
			// Pushes the speed right after Play so the sound starts at the belt's current rate.
			OnConveyorBeltCurrentSpeedChanged(conveyorBeltPlatform.GetCurrentSpeed());
		}
		else
		{
			soundEmitter.TriggerCue();
		}
	}
}
