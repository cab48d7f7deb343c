/*
 * Snaps a grabbed water can into the hand at a fixed pose and runs its water particle while it is
 * held. The first grab is dropped and handed to a coroutine. After a physics step, that coroutine
 * aligns the rigidbody so snapTransform sits on the hand anchor, then forces a new grab there. A
 * grab event that arrives while the coroutine is pending marks the can as held and broadcasts on;
 * the last release broadcasts off.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(GrabStat))]
public class WaterCan : HawkNetworkSubBehaviour
{
	private byte RPC_CLIENT_SET_ON;

	[SerializeField]
	private BaseParticle waterParticle;

	[SerializeField]
	private Transform snapTransform;

	private float timeSinceSnap;

	private Coroutine snapCoroutine;

	private bool bHolding;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn, RPCValidateMask.Owner);
    }

	public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        GrabStat grabStat = GetComponent<GrabStat>();
		grabStat.onFirstGrab += OnFirstGrab;
		grabStat.onLastRelease += OnLastRelease;
	}

	private IEnumerator Snap(RagdollHandJoint handJoint)
	{				
		handJoint.ForceUngrab();
		if(!snapTransform)
		{
			snapTransform = transform;
		}
		// The pose is set only after the next physics step that follows the forced ungrab.
		yield return new WaitForFixedUpdate();
		Rigidbody rigidbody = GetComponent<Rigidbody>();
		if(snapTransform && handJoint && rigidbody)
		{
			Vector3 position = handJoint.GetAnchorTransform().position;
			rigidbody.transform.forward = handJoint.GetAnchorTransform().forward + Vector3.up * 0.2f;
			rigidbody.rotation = rigidbody.transform.rotation;
			// b is measured after the rotation is set, so it is the snap point's offset in the new
			// orientation. Example: with the anchor at (0,1,0) and b = (0.2,0,0), the root goes to
			// (-0.2,1,0) and snapTransform lands on the anchor.
			Vector3 b = snapTransform.position - transform.position;
			rigidbody.transform.position = rigidbody.position = position - b;
			rigidbody.velocity = Vector3.zero;
			rigidbody.angularVelocity = Vector3.zero;
			handJoint.ForceGrab(snapTransform.gameObject, snapTransform.transform.localPosition);
		}
		snapCoroutine = null;
	}

	private void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
	{
		if (Time.time - timeSinceSnap < 0.1f)
		{
			return;
		}
		if (snapCoroutine == null)
		{
			snapCoroutine = StartCoroutine(Snap(handJoint));
			return;
		}
		bHolding = true;
		Collider[] colliders = GetComponentsInChildren<Collider>();
		handJoint.SetIgnoreUpperArmColliders(true, colliders);
		// Buffered for all peers, so clients that join later also see the water running.
		networkObject.SendRPC(RPC_CLIENT_SET_ON, bClearBuffered: true, RPCRecievers.AllBuffered, true);
	}

	private void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
	{
		if (snapCoroutine != null || bHolding)
		{
			Collider[] colliders = GetComponentsInChildren<Collider>();
			handJoint.SetIgnoreUpperArmColliders(false, colliders);
			bHolding = false;
			// The buffered on state is cleared and off is sent unbuffered, so clients joining
			// later receive nothing for this can.
			networkObject.ClearBuffered(RPC_CLIENT_SET_ON);
			networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.All, false);
		}
	}

	private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bOn = reader.ReadBoolean();
		if (waterParticle)
		{
			waterParticle.SetPlaying(bOn);
		}
	}
}
