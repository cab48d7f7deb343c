/*
 * Turns a grabbable handle into stepped rotation of a separate mirror rigidbody. While the handle
 * is grabbed it is non-kinematic, and a coroutine checks its yaw every physics step. Each time it
 * has turned more than yRotateIncrements plus one degree, mirrorRB turns by one increment in that
 * direction and all receivers play the move sound. On release the handle goes kinematic again. One
 * physics step plus one second later, the server sends mirrorRB's rotation to everyone so all
 * clients finish on the same orientation.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GrabStat))]
[RequireComponent(typeof(Rigidbody))]
public class PuzzleMirror : HawkNetworkBehaviour
{
    [SerializeField]
    [EventRef]
    private string playOnMoveOneshot = "event:/Objects/Temple/Objects_MirrorStatue_Spin";
    
    [SerializeField]
    private ReflectionProbe reflectionProbe;
    
    [SerializeField]
    private Rigidbody mirrorRB;

    /// <summary>
    /// Degrees per mirror step; the handle must turn one degree more than this before a step is
    /// made.
    /// </summary>
    [SerializeField]
    private float yRotateIncrements = 15f;

    [SerializeField]
    private SoundRoomData soundRoom;

    GrabStat grabStat;
    new Rigidbody rigidbody;
    Coroutine serverUpdateMovementCoroutine;
    Coroutine serverSyncRotationCoroutine;
    byte RPC_CLIENT_MOVED;
    byte RPC_CLIENT_SYNC_ROTATION;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_MOVED = networkObject.RegisterRPC(ClientMoved, RPCValidateMask.Server);
        RPC_CLIENT_SYNC_ROTATION = networkObject.RegisterRPC(ClientSyncRotation, RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(reflectionProbe)
        {
            // Unparented so the probe stops following this object's transform. OnDestroy removes
            // it separately because it is no longer a child.
            reflectionProbe.transform.parent = null;
        }

        grabStat = GetComponent<GrabStat>();

        grabStat.onFirstGrab += OnFirstGrab;
        grabStat.onLastRelease += OnLastRelease;

        rigidbody = GetComponent<Rigidbody>();
        // Kinematic until grabbed, so the handle moves only while a player holds it.
        rigidbody.isKinematic = true;
    }

    IEnumerator ServerUpdateMovement()
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
        Vector3 currentForward = rigidbody.transform.forward;

        while (true)
        {
            yield return waitForFixedUpdate;

            // Yaw about world up, measured from the forward stored at the last step. With the
            // default 15, a 17-degree turn exceeds 16 and yields a +15 step.
            float signedDeltaAngle = Vector3.SignedAngle(currentForward, rigidbody.transform.forward, Vector3.up);

            if(Mathf.Abs(signedDeltaAngle) > yRotateIncrements + 1f)
            {
                // Resetting the reference means the next step needs another 16 degrees of handle
                // turn measured from here.
                currentForward = rigidbody.transform.forward;

                networkObject.SendRPC(RPC_CLIENT_MOVED, RPCRecievers.All);

                mirrorRB.MoveRotation(mirrorRB.rotation * Quaternion.AngleAxis(yRotateIncrements * Mathf.Sign(signedDeltaAngle), Vector3.up));
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if(reflectionProbe)
        {
            Destroy(reflectionProbe.gameObject);
        }
    }

    void OnLastRelease(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        if(rigidbody)
        {
            rigidbody.isKinematic = true;
        }

        if(serverUpdateMovementCoroutine != null)
        {
            StopCoroutine(serverUpdateMovementCoroutine);

            serverUpdateMovementCoroutine = null;
        }

        if (serverSyncRotationCoroutine != null)
        {
            StopCoroutine(serverSyncRotationCoroutine);

            serverSyncRotationCoroutine = null;
        }

        // Restarted on every release, so only the latest release's sync is sent.
        serverSyncRotationCoroutine = StartCoroutine(ServerSyncRotation());
    }

    void OnFirstGrab(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        // Detaching from any parent lets the now non-kinematic body move on its own.
        transform.parent = null;

        if(rigidbody)
        {
            rigidbody.isKinematic = false;
        }

        // Guarded so repeated grabs never start a second watcher.
        if(serverUpdateMovementCoroutine == null)
        {
            serverUpdateMovementCoroutine = StartCoroutine(ServerUpdateMovement());
        }

        // A grab cancels a pending sync, so a stale rotation is not sent while the mirror is still
        // turning.
        if(serverSyncRotationCoroutine != null)
        {
            StopCoroutine(serverSyncRotationCoroutine);

            serverSyncRotationCoroutine = null;
        }
    }

    IEnumerator ServerSyncRotation()
    {
        yield return new WaitForFixedUpdate();
        yield return new WaitForSeconds(1f);

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SYNC_ROTATION, true, RPCRecievers.All, mirrorRB.transform.rotation);
        }
    }

    void ClientSyncRotation(HawkNetReader reader, HawkRPCInfo info)
    {
        // Overwrites the local mirror rotation with the server's value.
        mirrorRB.transform.rotation = reader.ReadQuaternion();
    }

    void ClientMoved(HawkNetReader reader, HawkRPCInfo info)
    {
        if(!string.IsNullOrEmpty(playOnMoveOneshot))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, playOnMoveOneshot, transform.position);
        }
    }
}
