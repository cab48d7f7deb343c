/*
 * On the server, sends any golf ball that enters this trigger to one of randomPoints, chosen at
 * random. The chosen index is broadcast as a byte. Every peer then plays the in sound at the
 * teleporter and the out sound at that same destination point. lastBall and time together ignore
 * the same ball re-entering within 0.1 seconds.
 */
using UnityEngine;
using FMODUnity;
using HawkNetworking;

public class CrazyGolfTeleporter : HawkNetworkSubBehaviour
{
    [SerializeField]
    private Transform[] randomPoints;

    [SerializeField, EventRef]
    private string inSound = "event:/Objects/Golf/Objects_Golf_BallTunnel_In";
    
    [SerializeField, EventRef]
    private string outSound = "event:/Objects/Golf/Objects_Golf_BallTunnel_Out";

    private byte RPC_CLIENT_POP_IN_OUT;

    private GolfBall lastBall;

    /// <summary>
    /// Game time of the last accepted ball. Used with lastBall for the 0.1-second debounce.
    /// </summary>
    private float time;
        
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_POP_IN_OUT = networkObject.RegisterRPC(ClientPopInOut);
    }
    
    private void OnTriggerEnter(Collider other)
    {
        // Only the server moves the ball and broadcasts, so all receivers agree on one point.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        var golfBall = other.GetComponentElseParent<GolfBall>();
        if (!golfBall)
        {
            return;
        }

        // A different ball is accepted at once; only the same ball within 0.1 seconds is dropped.
        if (golfBall == lastBall && Time.time - time < 0.1f)
        {
            return;
        }

        // If something is grabbing it, ungrab it
        var grabStat = golfBall.GetComponent<GrabStat>();
        if (grabStat)
        {
            grabStat.ForceUngrabAll();
        }
        
        // Recorded before the point checks, so the debounce applies even when no teleport happens.
        time = Time.time;
        lastBall = golfBall;
        
        // With an empty array, the ball is ungrabbed but not moved, and no RPC is sent.
        if (randomPoints.Length == 0)
        {
            return;
        }
        
        // The integer upper bound is exclusive: with three points, the index is 0, 1 or 2.
        int randomIndex = Random.Range(0, randomPoints.Length);
        var randomPoint = randomPoints[randomIndex];
        if (!randomPoint)
        {
            return;
        }

        // Teleport to the random transform
        golfBall.transform.position = randomPoint.position;
        
        networkObject.SendRPC(RPC_CLIENT_POP_IN_OUT, RPCRecievers.All, (byte)randomIndex);
    }
    
    private void ClientPopInOut(HawkNetReader reader, HawkRPCInfo info)
    {
        var randomPointIndex = reader.ReadByte();
        
        // The in sound plays even if the index matches no local point; only the out sound depends
        // on the index.
        if (!string.IsNullOrEmpty(inSound))
        {
            RuntimeManager.PlayOneShot(inSound, transform.position);
        }

        if (randomPointIndex < 0 || randomPointIndex >= randomPoints.Length)
        {
            return;
        }
        
        var randomPoint = randomPoints[randomPointIndex];
        if (!randomPoint || string.IsNullOrEmpty(outSound))
        {
            return;
        }
        
        RuntimeManager.PlayOneShot(outSound, randomPoint.position);
    }
}
