/*
 * Opens and closes a door through an Animator bool and a blocking collider, with the state decided
 * on the server. SetOpen applies the change on the server and sends a buffered RPC, so current and
 * later clients apply it too. The two public sound methods play FMOD one-shots at the door's
 * position.
 */
using HawkNetworking;
using UnityEngine;
using FMODUnity;

public class IronDoor : HawkNetworkBehaviour
{
	[SerializeField, EventRef]
	private string openSound = "event:/Objects/Mine/Objects_Mine_MainGate_Open";

	[SerializeField, EventRef]
	private string closeSound = "event:/Objects/Mine/Objects_Mine_MainGate_Closed";

    [SerializeField]
    private Collider collider;

    private byte RPC_CLIENT_SET_OPEN;
	//========================================================================================================================
	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
	}

	//========================================================================================================================
	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	//========================================================================================================================
	public void SetOpen(bool bOpen)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		SetOpen_Internal(bOpen);
		// Buffered so that clients joining after the change still receive the latest open state.
		networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, RPCRecievers.AllBuffered, bOpen);
	}

	//========================================================================================================================
	private void SetOpen_Internal(bool bOpen)
	{
		Animator animator = GetComponent<Animator>();
		if (animator)
		{
			animator.SetBool("bOpen", bOpen);
		}

        if (collider)
        {
            // The collider blocks passage only while the door is closed.
            collider.enabled = !bOpen;
        }
	}

	//========================================================================================================================
	public void Animation_Play_OpenSound()
	{
		RuntimeManager.PlayOneShot(openSound, transform.position);
	}

	//========================================================================================================================
	public void Animation_Play_CloseSound()
	{
		RuntimeManager.PlayOneShot(closeSound, transform.position);
	}

	//========================================================================================================================
	private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server has already applied the state in SetOpen, so it ignores its own copy of the
		// RPC.
		if (networkObject.IsServer())
		{
			return;
		}

		bool bOpen = reader.ReadBoolean();
		SetOpen_Internal(bOpen);
	}
}
