/*
 * Plays an impact sound on every peer at the first contact point of a collision by sending an
 * unreliable RPC, with a 0.1 s cooldown between collisions.
 */
using FMOD;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class WobbleRunObstacleImpact : HawkNetworkSubBehaviour
{
    [SerializeField]
    [EventRef]
    private string impactSound = "event:/Impacts/Impacts_Inflatable";

    private byte RPC_CLIENT_PLAY_IMPACT;

    /// <summary>
    /// Holds Time.time of the last accepted collision, not an elapsed time.
    /// </summary>
    private float timeSinceImpact = 0f;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_IMPACT = networkObject.RegisterRPC(ClientPlayImpact, RPCValidateMask.None);
    }

    private void OnCollisionEnter(Collision collision)
    {
        //Basic cooldown
        if(Time.time - timeSinceImpact < 0.1f) { return; }

        timeSinceImpact = Time.time;

        if (networkObject != null)
        {
            if(collision.contactCount > 0)
            { 
                //Play impact sound to everyone
                var point = collision.GetContact(0);
                networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_IMPACT, RPCRecievers.All, point.point);
            }
        }
    }

    void ClientPlayImpact(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(impactSound))
        {
            var pos = reader.ReadVector3();
            RuntimeManager.PlayOneShot(impactSound, pos);
        }
    }
}
