/*
 * Seats a golf ball on a tee. On the server, the first ball whose own collider enters this trigger
 * is stored in activeBall. A coroutine then ungrabs it, places it on placementTransform, freezes
 * it as kinematic for one second, and afterwards restores physics and grabbing. Every peer plays
 * the placement sound through an RPC. activeBall blocks further placements until 0.1 seconds after
 * the ball is released.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using HawkNetworking;

public class CrazyGolfTee : HawkNetworkBehaviour
{
    [SerializeField]
    private Transform placementTransform;

    [SerializeField, EventRef]
    private string placementSound = "event:/Objects/Golf/Objects_Golf_BallOnTee";

    private byte RPC_CLIENT_ON_PLACEMENT;

    /// <summary>
    /// Non-null while a placement coroutine runs. It is set before the coroutine starts, so a
    /// second trigger in the same frame is refused.
    /// </summary>
    private GolfBall activeBall;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_ON_PLACEMENT = networkObject.RegisterRPC(ClientOnPlacement);
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    private void OnTriggerEnter(Collider other)
    {
        // If the ball is already in the placement, don't do it again...
        if (activeBall)
        {
            return;
        }
        
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        // Only a GolfBall on the entering collider itself counts; one on a parent is ignored.
        var golfBall = other.GetComponent<GolfBall>();
        if (!golfBall)
        {
            return;
        }

        activeBall = golfBall;
        StartCoroutine(Placement(other, golfBall));
    }

    private IEnumerator Placement(Collider other, GolfBall golfBall)
    {
        var rigidbody = golfBall.GetComponent<Rigidbody>();
        var grabStat = golfBall.GetComponent<GrabStat>();
        if (rigidbody && placementTransform)
        {
            // Make sure nothing is grabbing it
            if (grabStat)
            {
                // The ball is made ungrabbable before ForceUngrabAll, so no hand can take it
                // during the freeze.
                grabStat.SetIsGrabbable(false);
                grabStat.ForceUngrabAll();
            }
            
            // Raises the ball by half its collider height. For example, extents.y of 0.25 puts its
            // centre 0.25 above placementTransform.
            var position = placementTransform.position + Vector3.up * other.bounds.extents.y;
            rigidbody.position = position;
            // Both positions are written, so the transform moves at once rather than waiting for
            // the physics step.
            rigidbody.transform.position = position;
            rigidbody.velocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
            rigidbody.Sleep();
            // Staying kinematic for the one-second wait stops gravity and collisions from moving
            // the ball off the tee.
            rigidbody.isKinematic = true;
        }
        
        // Sent even if the ball could not be seated, so the sound still plays.
        networkObject.SendRPC(RPC_CLIENT_ON_PLACEMENT, RPCRecievers.All);

        yield return new WaitForSeconds(1f);

        if (rigidbody)
        {
            rigidbody.isKinematic = false;
        }

        if (grabStat)
        {
            grabStat.SetIsGrabbable(true);
        }
        
        // Keeps activeBall set briefly after the ball becomes dynamic, so a trigger entry at that
        // moment starts no new placement.
        yield return new WaitForSeconds(0.1f);
        
        activeBall = null;
    }

    private void ClientOnPlacement(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(placementSound))
        {
            RuntimeManager.PlayOneShot(placementSound, transform.position);
        }
    }
}
