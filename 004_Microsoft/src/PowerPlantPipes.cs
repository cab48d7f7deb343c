/*
 * Toggles a shaking animation and a looping positional sound on a machine, and mirrors the state
 * to other peers. Repeat calls with the same value do nothing. Starting creates a sound instance
 * only if none is valid. Stopping triggers the event's cue and then releases the handle. Only the
 * server sends the RPC, and only non-server peers apply it.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class PowerPlantPipes : HawkNetworkBehaviour
{
	[SerializeField]
	private string sound = "event:/Objects/Objects_PowerPlantMachine";

	private Animator animator;

	private bool bShaking;
	private EventInstance soundInstance;
	private byte RPC_CLIENT_SET_SHAKING;

	protected override void Awake()
	{
		base.Awake();
		animator = GetComponent<Animator>();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (soundInstance.isValid())
		{
			soundInstance.release();
			soundInstance.stop(STOP_MODE.IMMEDIATE);
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_SHAKING = networkObject.RegisterRPC(ClientSetShaking);
	}

	/// <summary>
	/// The early return also stops an RPC being re-sent when a client applies the state it just
	/// received.
	/// </summary>
	public void SetShaking(bool bShaking)
	{
		if (this.bShaking == bShaking)
		{
			return;
		}
		this.bShaking = bShaking;
		if (animator)
		{
			animator.SetBool("bShaking", bShaking);
		}
		if (bShaking)
		{
			if (!soundInstance.isValid())
			{
				soundInstance = RuntimeManager.CreateInstance(sound);
				if (soundInstance.isValid())
				{
					soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
					soundInstance.start();
				}
			}
		}
		else if (soundInstance.isValid())
		{
			// triggerCue lets the event move past its sustain point rather than cut off.
			// clearHandle makes isValid false, so the next start creates a fresh instance.
			soundInstance.triggerCue();
			soundInstance.release();
			soundInstance.clearHandle();
		}
		if (networkObject != null && networkObject.IsServer())
		{
			// Sent only to Others, since the server has already applied the state locally.
			networkObject.SendRPC(RPC_CLIENT_SET_SHAKING, true, RPCRecievers.Others, bShaking);
		}
	}

	private void ClientSetShaking(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			SetShaking(reader.ReadBoolean());
		}
	}
}
