/*
 * Runs a multi-position switch whose settings are GameObjects, with one shown at a time. Any
 * peer's interaction asks the server to step it. The server moves the setting back and forth
 * between the ends and broadcasts the active flag and setting, which every peer applies with a
 * sound. The switchboard reads GetCurrentSetting and can lock the switch through
 * ServerSetSwitchActive.
 */
using HawkNetworking;
using UnityEngine;

public class SewerFurnaceSwitch : HawkNetworkSubBehaviour
{
	[SerializeField] private GameObject[] settings;
	[SerializeField] private byte currentSetting;

	[SerializeField, FMODUnity.EventRef] private string settingOneshot;
	
	[SerializeField] private ActionInteractBasic actionInteract;

	byte RPC_CLIENT_SET_TO_SETTING;
	byte RPC_SERVER_TOGGLE_SWITCH;

	private bool bIsActive = true;
	private bool bSwitchForward = true;
	
	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_TO_SETTING = networkObject.RegisterRPC(ClientSetToSetting, RPCValidateMask.Server);
		RPC_SERVER_TOGGLE_SWITCH = networkObject.RegisterRPC(ServerToggleSwitch);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		UpdateCurrentSetting(false);
		
		actionInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);
		actionInteract.onInteract += OnInteract;

		// Starting at the last setting, the first step goes backwards.
		if (currentSetting >= settings.Length - 1)
			bSwitchForward = false;
	}

	private void UpdateCurrentSetting(bool bPlaySound)
	{
		if (settings != null)
		{
			for (int i = 0; i < settings.Length; i++)
			{
				settings[i].SetActive(i == currentSetting);
			}
		}
		if(bPlaySound && !string.IsNullOrEmpty(settingOneshot))
			FMODUnity.RuntimeManager.PlayOneShot(settingOneshot, transform.position);
	}

	private bool IsAllowedToInteract(PlayerController controller)
	{
		// Blocks interaction once the switchboard has locked the switch.
		return bIsActive;
	}

	private void OnInteract(PlayerController controller)
	{
		if (networkObject != null)
		{
			networkObject.SendRPC(RPC_SERVER_TOGGLE_SWITCH, RPCRecievers.Server);
		}
	}

	public void ServerSetSwitchActive(bool bIsActive)
	{
		if (this.bIsActive == bIsActive)
			return;
		
		if (networkObject == null || !networkObject.IsServer())
			return;
		
		// Sends the current setting unchanged, so clients only update the lock state and redraw.
		networkObject.SendRPC(RPC_CLIENT_SET_TO_SETTING, true, RPCRecievers.All, bIsActive, currentSetting);
	}
	
	private void ClientSetToSetting(HawkNetReader reader, HawkRPCInfo info)
	{
		bIsActive = reader.ReadBoolean();
		currentSetting = reader.ReadByte();
		UpdateCurrentSetting(true);
	}
	
	private void ServerToggleSwitch(HawkNetReader reader, HawkRPCInfo info)
	{
		if(!bIsActive)
			return;
		
		// Steps ping-pong between the ends: with four settings the value goes 0, 1, 2, 3, turns at
		// 3, goes 2, 1, 0 and turns again at 0.
		if (bSwitchForward)
		{
			currentSetting++;
			if (currentSetting >= settings.Length - 1)
				bSwitchForward = false;
		}
		else
		{
			currentSetting--;
			if (currentSetting < 1)
				bSwitchForward = true;
		}
		currentSetting = (byte)Mathf.Clamp(currentSetting, 0, settings.Length);
		
		networkObject.SendRPC(RPC_CLIENT_SET_TO_SETTING, true, RPCRecievers.All, true, currentSetting);
	}

	public byte GetCurrentSetting()
	{
		return currentSetting;
	}
}
