using UnityEngine;
using FMODUnity;
using HawkNetworking;

/// <summary>
/// Main controller for the Crazy Golf part of the map.
/// Used to control the sounds for each hole when a ball passes through
/// </summary>
public class CrazyGolf : HawkNetworkBehaviour
{
    [SerializeField, EventRef]
    private string holeSound = "event:/Objects/Golf/Objects_Golf_BallInHole";

    [SerializeField]
    private ColliderTriggerEvent holeTrigger;
    
    private byte RPC_CLIENT_PLAY_HOLE_SOUND;

    /// <summary>
    /// Starting at -1 makes Time.time minus it at least 1, so the first ball always passes the 0.5
    /// s cooldown.
    /// </summary>
    private float timeSinceHoleSound = -1f;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_PLAY_HOLE_SOUND = networkObject.RegisterRPC(ClientPlayHoleSound);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (holeTrigger)
        {
            holeTrigger.onTriggerEnter.AddListener(OnHoleTriggerEnter);
        }
    }
    
    private void OnHoleTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        // If we've played the hole sound recently, don't play it again. This shouldn't happen, but just to be safe...
        if (Time.time - timeSinceHoleSound < 0.5f)
        {
            return;
        }
        
        // Get the golf ball, try parent too, just to be safe
        GolfBall golfBall = collider.GetComponentElseParent<GolfBall>();
        if (!golfBall)
        {
            return;
        }

        // The cooldown is stamped only for a real golf ball, so other colliders entering the
        // trigger don't restart it.
        timeSinceHoleSound = Time.time;

        // Before the network object exists the sound is skipped, but the 0.5 s cooldown has
        // already started.
        networkObject?.SendRPC(RPC_CLIENT_PLAY_HOLE_SOUND, RPCRecievers.All);
    }

    private void ClientPlayHoleSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (holeTrigger && !string.IsNullOrEmpty(holeSound))
        {
            RuntimeManager.PlayOneShot(holeSound, holeTrigger.transform.position);
        }
    }
}
