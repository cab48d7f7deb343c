/*
 * Moves a saw blade back and forth along a start–end path as the cosine of a growing phase while
 * spinning it, and lets the driver cut when the blade is near the middle. The position value is
 * computed by the driver's owner, or by the server when there is no driver, and is streamed
 * unreliably; clients send to the server, which relays to the others. A cut is judged locally,
 * checked by the server and broadcast, so every peer plays the correct or wrong animation. That
 * animation's events clear the pending state and, on the server, signal a successful cut to
 * listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Network message carrying the blade's position value; the phase itself is not sent.
/// </summary>
public struct ConstructionRecycleMachineCuterBladeUpdate : IHawkMessage
{
	public float bladeValue;

	public void Deserialize(HawkNetReader reader)
	{
		bladeValue = reader.ReadCompressedSingleInput();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(bladeValue);
	}
}
public class ConstructionRecycleMachineCuterBlade : HawkNetworkSubBehaviour
{
	/// <summary>
	/// About 1/30 s, so position updates go out at most about thirty times a second.
	/// </summary>
	private const float BladeUpdateInterval = 0.033333335f;

	[SerializeField]
	private Vector3 bladeRotationAxis = Vector3.right;

	[SerializeField]
	private float bladeRotationSpeed = 1f;

	[SerializeField]
	private float bladeSpeed = 1f;

	[SerializeField]
	private float bladeRotationAcceleration = 50f;

	[SerializeField]
	private Transform bladeTranform;

	[SerializeField]
	private Transform bladeTranformStart;

	[SerializeField]
	private Transform bladeTranformEnd;

	[SerializeField]
	private ActionEnterExitInteract actionInteract;

	[SerializeField]
	private Animator bladeHolderAnimator;

	private PlayerController playerController;

	private bool bOn;

	private Coroutine updateBladeCoroutine;

	private ConstructionRecycleMachineCuterBladeUpdate bladeUpdate;

	/// <summary>
	/// Phase fed to Mathf.Cos; bladeValue is its cosine.
	/// </summary>
	private float bladePosInvCos;

	private float clientBladeLastSentTime;

	private float currentBladeRotationSpeed;

	private bool bPendingCut;

	private float timeSinceCut;

	private byte RPC_CLIENT_TURN_SET_ON;

	private byte RPC_SERVER_UPDATE_BLADE;

	private byte RPC_CLIENT_UPDATE_BLADE;

	private byte RPC_SERVER_CUT;

	private byte RPC_CLIENT_CUT;

	/// <summary>
	/// Invoked only on the server, from the correct-cut animation event.
	/// </summary>
	public System.Action onServerCutSuccessfully;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_TURN_SET_ON = networkObject.RegisterRPC(ClientTurnSetOn);
		RPC_SERVER_UPDATE_BLADE = networkObject.RegisterRPC(ServerUpdateBlade);
		RPC_CLIENT_UPDATE_BLADE = networkObject.RegisterRPC(ClientUpdateBlade);
		RPC_SERVER_CUT = networkObject.RegisterRPC(ServerCut);
		RPC_CLIENT_CUT = networkObject.RegisterRPC(ClientCut);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		actionInteract.onDriverChanged += OnDriverChanged;
	}

	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		playerController = currentDriver;
		if (!playerController)
		{
			// When the driver leaves, the phase is rebuilt from the last value, within 0..π, so
			// the server continues from the blade's current position.
			bladePosInvCos = Mathf.Acos(bladeUpdate.bladeValue);
		}
	}

	public void AnimationEvent_CutFinished()
	{
		bPendingCut = false;
		timeSinceCut = Time.time;
	}

	public void AnimationEvent_CutCorrect()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			onServerCutSuccessfully?.Invoke();
		}
	}

	public void AnimationEvent_CutWrong()
	{
	}

	public void Cut()
	{
		if (playerController && playerController.IsLocal() && networkObject != null)
		{
			// The driver's machine judges correctness: the value must be within 0.11 of zero,
			// which UpdateBlade's Lerp maps to the middle of the path (a value of 0.1 gives t
			// 0.55).
			bool bCutCorrect = Mathf.Abs(bladeUpdate.bladeValue) <= 0.11f;
			networkObject.SendRPC(RPC_SERVER_CUT, RPCRecievers.Server, bCutCorrect);
		}
	}

	public void TurnOn()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		if (!bOn)
		{
			// Clearing the buffer lets late joiners get only the latest on/off state; the server
			// applies the state itself because ClientTurnSetOn ignores it there.
			networkObject.SendRPC(RPC_CLIENT_TURN_SET_ON, bClearBuffered: true, RPCRecievers.AllBuffered, true);
			OnTurnOn();
		}
	}

	public void TurnOff()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		if (bOn)
		{
			networkObject.SendRPC(RPC_CLIENT_TURN_SET_ON, bClearBuffered: true, RPCRecievers.AllBuffered, false);
			OnTurnOff();
		}
	}

	private void OnTurnOn()
	{
		bOn = true;
		bladeUpdate.bladeValue = 0f;
		// Acos(0) is π/2, so the blade starts at the midpoint and first moves toward the start
		// side as the cosine turns negative.
		bladePosInvCos = Mathf.Acos(bladeUpdate.bladeValue);
		if (updateBladeCoroutine == null)
		{
			updateBladeCoroutine = StartCoroutine(UpdateBlade());
		}
	}

	private void OnTurnOff()
	{
		bOn = false;
		// Restarts the loop if it has ended, so the wind-down can play.
		if (updateBladeCoroutine == null)
		{
			updateBladeCoroutine = StartCoroutine(UpdateBlade());
		}
	}

	private IEnumerator UpdateBlade()
	{
		while (true)
		{
			yield return null;
			if (bOn)
			{
				// The driver's owner computes movement, or the server when nobody drives; other
				// peers only apply received values.
				if (playerController)
				{
					if (playerController.networkObject.IsOwner())
					{
						UpdateBladeMovement();
					}
				}
				else if (networkObject.IsServer())
				{
					UpdateBladeMovement();
				}
				currentBladeRotationSpeed = Mathf.MoveTowards(currentBladeRotationSpeed, bladeRotationSpeed, Time.deltaTime * bladeRotationAcceleration);
			}
			else
			{
				// When off, the value returns toward 0 at one unit per second and the spin slows;
				// the loop ends once both are near zero.
				bladeUpdate.bladeValue = Mathf.MoveTowards(bladeUpdate.bladeValue, 0f, Time.deltaTime);
				currentBladeRotationSpeed = Mathf.MoveTowards(currentBladeRotationSpeed, 0f, Time.deltaTime * bladeRotationAcceleration);
				if (bladeUpdate.bladeValue <= 0.01f && currentBladeRotationSpeed <= 0.01f)
				{
					break;
				}
			}
			bladeTranform.localRotation *= Quaternion.AngleAxis(currentBladeRotationSpeed * Time.deltaTime, bladeRotationAxis);
			// Maps a value of -1..1 to t 0..1 along start–end.
			bladeTranform.position = Vector3.Lerp(bladeTranformStart.position, bladeTranformEnd.position, (bladeUpdate.bladeValue + 1f) / 2f);
		}
		updateBladeCoroutine = null;
	}

	private void UpdateBladeMovement()
	{
		// The phase freezes while a cut is pending, so the blade holds its position.
		if (!bPendingCut)
		{
			bladePosInvCos += Time.deltaTime * bladeSpeed;
			bladeUpdate.bladeValue = Mathf.Cos(bladePosInvCos);
		}
		ClientUpdateBlade();
	}

	private void ClientUpdateBlade()
	{
		// Throttled, and sent only by the peer that computes movement.
		if (Time.time - clientBladeLastSentTime > BladeUpdateInterval && (!playerController || playerController.networkObject.IsOwner()) && (playerController || networkObject.IsServer()))
		{
			clientBladeLastSentTime = Time.time;
			if (networkObject.IsServer())
			{
				networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_BLADE, RPCRecievers.Others, bladeUpdate.SerializeNonAlloc());
			}
			else
			{
				networkObject.SendRPCUnreliable(RPC_SERVER_UPDATE_BLADE, RPCRecievers.Server, bladeUpdate.SerializeNonAlloc());
			}
		}
	}

	private void ServerUpdateBlade(HawkNetReader reader, HawkRPCInfo info)
	{
		// Accepts updates only from the owner of the current driver.
		if (!networkObject.IsServer() || !playerController || playerController.networkObject.GetOwner() != info.sender)
		{
			return;
		}
		ConstructionRecycleMachineCuterBladeUpdate constructionRecycleMachineCuterBladeUpdate = reader.ReadBytesAndSize().Deserialize<ConstructionRecycleMachineCuterBladeUpdate>();
		// The server adopts the value unless it owns the driver itself, then relays it to everyone
		// else.
		if (!playerController.networkObject.IsOwner())
		{
			bladeUpdate = constructionRecycleMachineCuterBladeUpdate;
		}
		networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_BLADE, RPCRecievers.Others, constructionRecycleMachineCuterBladeUpdate.SerializeNonAlloc());
	}

	private void ClientUpdateBlade(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server and the driver's owner keep their own values instead of taking relayed ones.
		if (!networkObject.IsServer() && (!playerController || !playerController.networkObject.IsOwner()))
		{
			bladeUpdate = SerializerDeserializerExtensions.Deserialize<ConstructionRecycleMachineCuterBladeUpdate>(bladeUpdate, reader.ReadBytesAndSize());
		}
	}

	private void ClientTurnSetOn(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			return;
		}
		bool bTurnedOn = reader.ReadBoolean();
		if (bOn != bTurnedOn)
		{
			if (bTurnedOn)
			{
				OnTurnOn();
			}
			else
			{
				OnTurnOff();
			}
		}
	}

	private void ClientCut(HawkNetReader reader, HawkRPCInfo info)
	{
		if (info.sender.IsHost)
		{
			if (bladeHolderAnimator)
			{
				bool bCorrect = reader.ReadBoolean();
				// Pending blocks further cuts and freezes the blade until
				// AnimationEvent_CutFinished.
				bPendingCut = true;
				if (bCorrect)
				{
					bladeHolderAnimator.SetTrigger("tCutCorrect");
				}
				else
				{
					bladeHolderAnimator.SetTrigger("tCutWrong");
				}
			}
		}
	}

	private void ServerCut(HawkNetReader reader, HawkRPCInfo info)
	{
		// Rejects cuts from anyone but the driver's owner, and any cut while an earlier one is
		// pending or cooling down.
		if (networkObject.IsServer() && playerController && playerController.networkObject.GetOwner() == info.sender && !IsPendingCut())
		{
			bool bCorrect = reader.ReadBoolean();
			networkObject.SendRPC(RPC_CLIENT_CUT, RPCRecievers.All, bCorrect);
		}
	}

	public bool IsPendingCut()
	{
		// True during the cut animation and for one second after it finishes.
		return bPendingCut || Time.time - timeSinceCut <= 1f;
	}
}
