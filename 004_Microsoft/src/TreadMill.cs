/*
 * Ties a conveyor belt to a player trigger: on the server, the first player entering switches the
 * belt on and the last one leaving switches it off. The belt's own change event then toggles the
 * on and off GameObjects and plays the matching sound, so the visuals follow the belt's state
 * rather than the trigger.
 */
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class TreadMill : MonoBehaviour
{
	[SerializeField]
	private ConveyorBeltPlatform conveyorBelt;

	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;

	[SerializeField]
	private GameObject onGameObject;

	[SerializeField]
	private GameObject offGameObject;

	[SerializeField]
	[EventRef]
	private string onSound;

	[SerializeField]
	[EventRef]
	private string offSound;

	private void Start()
	{
		// The subscriptions are made without null checks, so characterTrigger and conveyorBelt
		// must both be assigned before Start.
		characterTrigger.onServerFirstPlayerEnter += OnServerFirstPlayerEnter;
		characterTrigger.onServerLastPlayerExit += OnServerLastPlayerExit;
		conveyorBelt.onConveyorBeltOnChanged += OnConveyorBeltOnChanged;
	}

	private void OnConveyorBeltOnChanged(bool bIsOn)
	{
		if (onGameObject)
		{
			onGameObject.SetActive(bIsOn);
		}
		if (offGameObject)
		{
			offGameObject.SetActive(!bIsOn);
		}
		// Each sound is skipped when its event path is empty.
		if (bIsOn)
		{
			if (!string.IsNullOrEmpty(onSound))
			{
				RuntimeManager.PlayOneShot(onSound, transform.position);
			}
		}
		else if (!string.IsNullOrEmpty(offSound))
		{
			RuntimeManager.PlayOneShot(offSound, transform.position);
		}
	}

	private void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
	{
		if (conveyorBelt)
		{
			conveyorBelt.SetIsOn(isOn: true);
		}
	}

	private void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
	{
		if (conveyorBelt)
		{
			conveyorBelt.SetIsOn(isOn: false);
		}
	}
}
