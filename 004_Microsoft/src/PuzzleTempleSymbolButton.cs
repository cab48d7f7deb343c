/*
 * A networked floor button. Local trigger contacts decide when it is pressed, the server
 * broadcasts pressed or unpressed states by RPC, and each receiver swaps meshes, plays a sound and
 * raises onButtonPressed or onButtonUnpressed. isAllowedToPress decides which contacts count, and
 * pressedColliders tracks overlapping colliders so that only the first entry and the last exit
 * send a state change. ServerSetDisabled broadcasts a disabled flag that hides both meshes and
 * makes receivers drop pressed-state changes until re-enabled. GetSymbolKey exposes the configured
 * symbol character.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PuzzleTempleSymbolButton : HawkNetworkBehaviour
{
	public HawkFuncBool<PuzzleTempleSymbolButton> isAllowedToPress = new HawkFuncBool<PuzzleTempleSymbolButton>();

	public Action<PuzzleTempleSymbolButton> onButtonPressed;

	public Action<PuzzleTempleSymbolButton> onButtonUnpressed;

	private byte RPC_CLIENT_BUTTON_SET_PRESSED;

	private byte RPC_CLIENT_BUTTON_SET_DISABLED;

	[SerializeField]
	private GameObject pressedMesh;

	[SerializeField]
	private GameObject unpressedMesh;

	[SerializeField]
	private GameObject disabledMesh;

	[SerializeField]
	private char symbolKey;

	[SerializeField]
	[EventRef]
	private string sound = "event:/Objects/Temple/Objects_SimonSays_Floor_Snake";

	[SerializeField]
	private SoundRoom soundRoom = SoundRoom.Temple_SimonSays;

	private bool bDisabled;

	private List<Collider> pressedColliders = new List<Collider>();

	protected override void Awake()
	{
		base.Awake();
		// Forces the unpressed meshes at start; onButtonUnpressed also fires here if it is already
		// assigned.
		OnButtonUnpressed();
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_BUTTON_SET_PRESSED = networkObject.RegisterRPC(ClientButtonSetPressed);
		// Only the server may send the disabled RPC; the pressed RPC is registered without a
		// validation mask.
		RPC_CLIENT_BUTTON_SET_DISABLED = networkObject.RegisterRPC(ClientButtonSetDisabled, RPCValidateMask.Server);
	}

	private void OnButtonPressed_Server()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			// Only sends the state; meshes, sound and callbacks change when receivers run
			// ClientButtonSetPressed.
			networkObject.SendRPC(RPC_CLIENT_BUTTON_SET_PRESSED, true, RPCRecievers.All, true);
		}
	}

	private void OnButtonUnpressed_Server()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_BUTTON_SET_PRESSED, true, RPCRecievers.All, false);
		}
	}

	private void OnButtonPressed()
	{
		if (pressedMesh)
		{
			pressedMesh.SetActive(true);
		}
		if (unpressedMesh)
		{
			unpressedMesh.SetActive(false);
		}
		WobblySoundRoomManager.PlayOneShot(soundRoom, sound, transform.position);
		onButtonPressed?.Invoke(this);
	}

	private void OnButtonUnpressed()
	{
		if (pressedMesh)
		{
			pressedMesh.SetActive(false);
		}
		if (unpressedMesh)
		{
			unpressedMesh.SetActive(true);
		}
		onButtonUnpressed?.Invoke(this);
	}

	private void OnTriggerEnter(Collider other)
	{
		// Colliders rejected by isAllowedToPress are never added, so their later exit removes
		// nothing.
		if (isAllowedToPress.Invoke(this))
		{
			// Only the first accepted collider sends a press; further overlaps just join the list,
			// and while disabled the collider is still recorded.
			if (pressedColliders.Count == 0 && !bDisabled)
			{
				OnButtonPressed_Server();
			}
			pressedColliders.Add(other);
		}
	}

	private void OnTriggerExit(Collider other)
	{
		// The single | makes the RemoveAll pass always run, dropping destroyed colliders that
		// never sent an exit. Unpress is sent only when something was removed and the list is
		// empty: two feet enter (one press), one leaves (count 1, nothing sent), the second leaves
		// (count 0, unpress sent).
		if ((pressedColliders.Remove(other) | pressedColliders.RemoveAll((Collider x) => !x) != 0) && pressedColliders.Count == 0 && !bDisabled)
		{
			OnButtonUnpressed_Server();
		}
	}

	public void ServerSetDisabled(bool bDisabled)
	{
		// Skips the RPC when the local flag already matches, so repeated calls with the same value
		// send nothing.
		if (networkObject != null && networkObject.IsServer() && this.bDisabled != bDisabled)
		{
			networkObject.SendRPC(RPC_CLIENT_BUTTON_SET_DISABLED, true, RPCRecievers.All, bDisabled);
		}
	}

	private void ClientButtonSetDisabled(HawkNetReader reader, HawkRPCInfo info)
	{
		bDisabled = reader.ReadBoolean();
		if (disabledMesh)
		{
			disabledMesh.gameObject.SetActive(bDisabled);
		}
		if (bDisabled)
		{
			// If the button is showing pressed, run the unpress path so onButtonUnpressed fires
			// before the button goes inert.
			if (pressedMesh && pressedMesh.gameObject.activeInHierarchy)
			{
				OnButtonUnpressed();
			}
			if (unpressedMesh)
			{
				unpressedMesh.SetActive(false);
			}
		}
		else if (unpressedMesh)
		{
			unpressedMesh.SetActive(true);
		}
	}

	private void ClientButtonSetPressed(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bPressed = reader.ReadBoolean();
		// While disabled, incoming pressed states are dropped, not queued.
		if (!bDisabled)
		{
			if (bPressed)
			{
				OnButtonPressed();
			}
			else
			{
				OnButtonUnpressed();
			}
		}
	}

	public char GetSymbolKey()
	{
		return symbolKey;
	}
}
