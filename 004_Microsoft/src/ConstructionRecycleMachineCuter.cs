/*
 * Runs a wood-cutting station: while the machine is on, the server moves one wood object along a
 * conveyor so that each plank segment in turn stops at the cut point. It waits there until the
 * blade reports a correct cut, and at the end it carries the last segment to the end marker and
 * turns the machine off. The server sends the wood index and the ready-to-cut state as buffered
 * RPCs, and every peer uses them to pick segment meshes, update the progress bar and show or hide
 * the cut prompt. Every peer also hides segments outside the visible window, and the local
 * driver's Jump press asks the blade to cut. OnTurnOn and OnTurnOff start and stop these
 * coroutines, the idle sound and the blade together.
 */
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;

public class ConstructionRecycleMachineCuter : ConstructionRecycleMachineType
{
	private const string Rewired_CutButton = "Jump";

	/// <summary>
	/// RPC ids assigned in RegisterRPCs; the Server* senders use them to reach the Client* handlers
	/// on every peer.
	/// </summary>
	private byte RPC_CLIENT_SET_CURRENT_WOOD_INDEX;

	private byte RPC_CLIENT_SET_IS_READY_TO_CUT;

	[SerializeField]
	private Mesh woodMesh;

	[SerializeField]
	private Mesh woodReadyToCutMesh;

	[SerializeField]
	private Mesh woodCutMesh;

	[SerializeField]
	private Transform startWoodTransform;

	[SerializeField]
	private Transform cutWoodTransform;

	[SerializeField]
	private Transform endWoodTransform;

	[SerializeField]
	private ConveyorBeltPlatform conveyorBeltPlatform;

	[SerializeField]
	private MeshRenderer[] woodRenderers;

	[SerializeField]
	private Transform woodVisibleIn;

	[SerializeField]
	private Transform woodVisibleOut;

	[SerializeField]
	private GameObject woodGameObject;

	[SerializeField]
	private Transform bladeTransform;

	[SerializeField]
	private ConstructionRecycleMachineCuterBlade blade;

	[SerializeField]
	private SoundRoomData soundRoom;

	private UIConstructionRecycleMachine uiConstruction;

	private Coroutine runningCoroutine;

	private Coroutine woodVisiblityCoroutine;

	private Coroutine playerInputCoroutine;

	/// <summary>
	/// Set on the server by the blade's successful-cut event and reset by ServerRunningCoroutine
	/// after it advances to the next segment.
	/// </summary>
	private bool bCorrectCut;

	/// <summary>
	/// Local mirror of the ready flag, written only by ClientSetIsReadyToCut; it gates both the
	/// prompt and the cut input.
	/// </summary>
	private bool bReadyToCut;

	[SerializeField]
	[EventRef]
	private string machineIdleSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_WoodCutter_Idle";

	private EventInstance machineSoundInstance;

	/// <summary>
	/// Index of the segment currently at the cutter, as last received from the host.
	/// </summary>
	private byte currentCutWoodIndex;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_CURRENT_WOOD_INDEX = networkObject.RegisterRPC(ClientSetCurrentWoodIndex);
		RPC_CLIENT_SET_IS_READY_TO_CUT = networkObject.RegisterRPC(ClientSetIsReadyToCut);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		blade.onServerCutSuccessfully += OnBladeCutSuccessfully;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (machineSoundInstance.isValid())
		{
			machineSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, machineSoundInstance);
		}
	}

	protected override void OnTurnOn()
	{
		base.OnTurnOn();
		if (woodGameObject)
		{
			woodGameObject.SetActive(true);
		}
		// Reset comes before the coroutines start, so the server run and the visibility pass begin
		// with the first segment at the start position.
		ResetWood();
		// Only the server drives plank movement; visibility and input run on every peer.
		if (runningCoroutine == null && networkObject.IsServer())
		{
			runningCoroutine = StartCoroutine(ServerRunningCoroutine());
		}
		if (woodVisiblityCoroutine == null)
		{
			woodVisiblityCoroutine = StartCoroutine(UpdateWoodVisibility());
		}
		if (playerInputCoroutine == null)
		{
			playerInputCoroutine = StartCoroutine(UpdatePlayerInput());
		}
		if (blade)
		{
			blade.TurnOn();
		}
		// The sound is created once per run; OnTurnOff clears the handle so the next turn-on makes
		// a fresh instance.
		if (!string.IsNullOrEmpty(machineIdleSound) && !machineSoundInstance.isValid())
		{
			machineSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, machineIdleSound, 1f);
			machineSoundInstance.set3DAttributes(transform.position.To3DAttributes());
			machineSoundInstance.start();
		}
	}

	protected override void OnTurnOff()
	{
		base.OnTurnOff();
		if (woodGameObject)
		{
			woodGameObject.SetActive(false);
		}
		if (machineSoundInstance.isValid())
		{
			machineSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, machineSoundInstance);
			machineSoundInstance.clearHandle();
		}
		ResetWood();
		bCorrectCut = false;
		if (runningCoroutine != null)
		{
			StopCoroutine(runningCoroutine);
			runningCoroutine = null;
		}
		if (woodVisiblityCoroutine != null)
		{
			StopCoroutine(woodVisiblityCoroutine);
			woodVisiblityCoroutine = null;
		}
		if (playerInputCoroutine != null)
		{
			StopCoroutine(playerInputCoroutine);
			playerInputCoroutine = null;
		}
		if (blade)
		{
			blade.TurnOff();
		}
	}

	private void OnBladeCutSuccessfully()
	{
		bCorrectCut = true;
	}

	private void ResetWood()
	{
		ServerSetCurrentWoodIndex(0);
		ServerSetReadyToCut(bReadyToCut: false);
		// Segments are hidden here and re-enabled by UpdateWoodVisibility once they lie between
		// the in and out markers.
		for (int i = 0; i < woodRenderers.Length; i++)
		{
			if (woodRenderers[i])
			{
				woodRenderers[i].enabled = false;
			}
		}
		if (woodRenderers.Length != 0)
		{
			// Shifts the whole wood object so the first renderer lands exactly on
			// startWoodTransform while the other segments keep their offsets.
			Vector3 b = startWoodTransform.position - woodRenderers[0].transform.position;
			woodGameObject.transform.position += b;
		}
	}

	private IEnumerator UpdatePlayerInput()
	{
		while (true)
		{
			yield return null;
			// A cut is offered only while a segment is in place and the blade is neither animating
			// a cut nor in its one-second cooldown.
			bool bCanCut = !blade.IsPendingCut() && bReadyToCut;
			if (bCanCut)
			{
				PlayerController driverController = GetDriverController();
				// Only the local driver's own press starts a cut; other peers just update the
				// prompt.
				if (driverController && driverController.IsLocal())
				{
					PlayerControllerInputManager playerControllerInputManager = driverController.GetPlayerControllerInputManager();
					if (playerControllerInputManager)
					{
						Player rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
						if (rewiredPlayer != null && rewiredPlayer.GetButtonDown("Jump"))
						{
							blade.Cut();
						}
					}
				}
			}
			if (uiConstruction)
			{
				if (bCanCut)
				{
					uiConstruction.ShowButtonPrompt("Jump");
				}
				else
				{
					uiConstruction.HideButtonPrompt();
				}
			}
		}
	}

	/// <summary>
	/// Every segment except the last is brought to the cut point and held until a correct cut. For
	/// example, with 4 renderers the indices 0, 1 and 2 are cut, then segment 3 rides to the end
	/// marker and the machine turns itself off.
	/// </summary>
	private IEnumerator ServerRunningCoroutine()
	{
		int woodIndex = 0;
		while (woodIndex < woodRenderers.Length - 1)
		{
			yield return MovePlankToTransformUsingConveyorBelt(woodIndex, cutWoodTransform);
			while (!bCorrectCut)
			{
				yield return null;
			}
			bCorrectCut = false;
			ServerSetCurrentWoodIndex((byte)(woodIndex + 1));
			woodIndex++;
		}
		if (woodRenderers.Length != 0)
		{
			yield return MovePlankToTransformUsingConveyorBelt(woodRenderers.Length - 1, endWoodTransform);
		}
		TurnOff();
		runningCoroutine = null;
	}

	/// <summary>
	/// Moves the whole wood object so all segments travel together. The chosen segment counts as
	/// arrived within about 0.07 units (squared distance 0.005), then it is snapped exactly onto
	/// the target.
	/// </summary>
	private IEnumerator MovePlankToTransformUsingConveyorBelt(int woodIndex, Transform target)
	{
		// Cutting is blocked while the wood is moving and allowed again only after the snap.
		ServerSetReadyToCut(bReadyToCut: false);
		conveyorBeltPlatform.SetIsOn(isOn: true);
		MeshRenderer meshRenderer = woodRenderers[woodIndex];
		while (true)
		{
			yield return null;
			Vector3 direction = target.position - meshRenderer.transform.position;
			if (!((direction).sqrMagnitude > 0.005f))
			{
				break;
			}
			// Step size comes from the belt's current speed, so the wood keeps pace with the belt.
			woodGameObject.transform.position += direction.normalized * conveyorBeltPlatform.GetCurrentSpeed() * Time.deltaTime;
		}
		Vector3 b = meshRenderer.transform.position - woodGameObject.transform.position;
		woodGameObject.transform.position = target.position - b;
		ServerSetReadyToCut(bReadyToCut: true);
		conveyorBeltPlatform.SetIsOn(isOn: false);
	}

	private IEnumerator UpdateWoodVisibility()
	{
		while (true)
		{
			yield return null;
			Vector3 inPosition = woodVisibleIn.position;
			Vector3 outPosition = woodVisibleOut.position;
			Vector3 inForward = woodVisibleIn.forward;
			Vector3 outForward = woodVisibleOut.forward;
			// A segment is shown only when it is on the forward side of woodVisibleIn and on the
			// back side of woodVisibleOut, so wood appears and disappears at those two planes.
			for (int i = 0; i < woodRenderers.Length; i++)
			{
				MeshRenderer meshRenderer = woodRenderers[i];
				Vector3 woodPosition = meshRenderer.transform.position;
				Vector3 fromIn = woodPosition - inPosition;
				Vector3 fromOut = woodPosition - outPosition;
				bool bHidden = false;
				bHidden = bHidden || !(Vector3.Dot(fromIn, inForward) > 0f);
				bHidden = bHidden || !(Vector3.Dot(fromOut, -outForward) > 0f);
				meshRenderer.enabled = !bHidden;
			}
		}
	}

	protected override void OnUIReady(UIElement ui)
	{
		base.OnUIReady(ui);
		ui.Show();
		uiConstruction = ui as UIConstructionRecycleMachine;
		UpdateUI();
	}

	private void UpdateUI()
	{
		if (uiConstruction)
		{
			// Progress is segments cut over segments that can be cut; for example, 4 renderers at
			// index 2 give 2/3.
			uiConstruction.SetProgressValue((float)(int)currentCutWoodIndex / (float)(woodRenderers.Length - 1));
		}
	}

	private void ServerSetCurrentWoodIndex(byte index)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		// Only the server sends; clearing the buffer keeps just the latest value for peers that
		// join later.
		networkObject.SendRPC(RPC_CLIENT_SET_CURRENT_WOOD_INDEX, bClearBuffered: true, RPCRecievers.All, index);
	}

	private void ServerSetReadyToCut(bool bReadyToCut)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		// Skips a redundant send when the mirrored value already matches.
		if (this.bReadyToCut == bReadyToCut)
		{
			return;
		}
		networkObject.SendRPC(RPC_CLIENT_SET_IS_READY_TO_CUT, bClearBuffered: true, RPCRecievers.All, bReadyToCut);
	}

	private void ClientSetIsReadyToCut(HawkNetReader reader, HawkRPCInfo info)
	{
		// Values from anyone but the host are ignored.
		if (!info.sender.IsHost)
		{
			return;
		}
		this.bReadyToCut = reader.ReadBoolean();
	}

	private void ClientSetCurrentWoodIndex(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			return;
		}
		currentCutWoodIndex = reader.ReadByte();
		for (int i = 0; i < woodRenderers.Length; i++)
		{
			MeshFilter meshFilter = woodRenderers[i].GetComponent<MeshFilter>();
			if (meshFilter)
			{
				// Segments before the index and the last segment get the cut mesh, the current one
				// gets the ready mesh and later ones the whole mesh. For example, 4 renderers at
				// index 1 give cut, ready, whole, cut.
				if ((int)currentCutWoodIndex > i || i == woodRenderers.Length - 1)
				{
					meshFilter.sharedMesh = woodCutMesh;
				}
				else if ((int)currentCutWoodIndex == i)
				{
					meshFilter.sharedMesh = woodReadyToCutMesh;
				}
				else
				{
					meshFilter.sharedMesh = woodMesh;
				}
			}
		}
		UpdateUI();
	}
}
