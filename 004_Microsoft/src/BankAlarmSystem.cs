/*
 * Drives a bank alarm from a server-side on/off call. The state travels as a buffered RPC. Each
 * client toggles two sets of objects and manages a 2D alarm sound that plays only while the alarm
 * is on and a local player is inside the trigger. The sound starts on the first local enter or on
 * switch-on with a player already inside. It stops with a fade on the last exit or on switch-off,
 * and stops at once on destroy.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class BankAlarmSystem : HawkNetworkBehaviour
{
	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_SET_ALARM_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetAlarmOn), RPCValidateMask.Server);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		this.characterTrigger.onFirstLocalPlayerEnter += this.OnFirstLocalPlayerEnter;
		this.characterTrigger.onLastLocalPlayerExit += this.OnLastLocalPlayerExit;
	}

	private void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		if (!this.bOn)
		{
			return;
		}
		if (this.soundInstance2d.isValid())
		{
			// A valid instance is already playing, so no second one is created.
			return;
		}
		if (string.IsNullOrEmpty(this.sound2D))
		{
			return;
		}
		this.soundInstance2d = RuntimeManager.CreateInstance(this.sound2D);
		this.soundInstance2d.start();
	}

	private void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
	{
		if (!this.soundInstance2d.isValid())
		{
			return;
		}
		this.soundInstance2d.stop(STOP_MODE.ALLOWFADEOUT);
		this.soundInstance2d.release();
		// Clearing the handle makes isValid false, so a later enter or switch-on can create a new
		// instance.
		this.soundInstance2d.clearHandle();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (!this.soundInstance2d.isValid())
		{
			return;
		}
		this.soundInstance2d.stop(STOP_MODE.IMMEDIATE);
		this.soundInstance2d.release();
	}

	public void ServerSetAlarmOn(bool bOn)
	{
		if (this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}
		// Sent to AllBuffered, so the state is delivered again to clients that receive buffered
		// RPCs later.
		this.networkObject.SendRPC(this.RPC_CLIENT_SET_ALARM_ON, true, RPCRecievers.AllBuffered, new object[]
		{
			bOn
		});
	}

	private void ClientSetAlarmOn(HawkNetReader reader, HawkRPCInfo info)
	{
		this.bOn = reader.ReadBoolean();
		if (this.showWhenNotActive != null)
		{
			foreach (GameObject showObject in this.showWhenNotActive)
			{
				showObject.SetActive(!this.bOn);
			}
		}
		if (this.showWhenActive != null)
		{
			foreach (GameObject showObject in this.showWhenActive)
			{
				showObject.SetActive(this.bOn);
			}
		}
		if (this.bOn)
		{
			// The enter event has already fired for players inside the trigger, so switching on
			// starts the sound here.
			if (this.characterTrigger.GetOverlappingLocalPlayers().Count > 0 && !this.soundInstance2d.isValid() && !string.IsNullOrEmpty(this.sound2D))
			{
				this.soundInstance2d = RuntimeManager.CreateInstance(this.sound2D);
				this.soundInstance2d.start();
				return;
			}
		}
		else if (this.soundInstance2d.isValid())
		{
			this.soundInstance2d.stop(STOP_MODE.ALLOWFADEOUT);
			this.soundInstance2d.release();
			this.soundInstance2d.clearHandle();
		}
	}

	private byte RPC_CLIENT_SET_ALARM_ON;

	[SerializeField]
	private GameObject[] showWhenNotActive;

	[SerializeField]
	private GameObject[] showWhenActive;

	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;

	[EventRef]
	[SerializeField]
	private string sound2D = "event:/Objects/BankUnRobbery/Objects_2D_BankUnRobbery_Alarm";

	private bool bOn;

	private EventInstance soundInstance2d;
}
