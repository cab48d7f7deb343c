/*
 * Lets a held golf club knock golf balls and plays a strike sound. On each collision with a ball,
 * the club applies an impulse on whichever peer sees the collision. At most once every 0.5
 * seconds, the server also plays the sound locally and tells the other peers to play it with the
 * same impact value.
 */
using UnityEngine;
using HawkNetworking;
using FMODUnity;

[DisallowMultipleComponent]
public class GolfClub : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float forceMultipler = 1f;
    
    [SerializeField, EventRef]
    private string strikeSound = "event:/Objects/Golf/Objects_Golf_StrikeBall";

    private byte RPC_CLIENT_PLAY_STRIKE;

    /// <summary>
    /// Starts at 0, so collisions in the first 0.5 seconds of game time push the ball but make no
    /// sound.
    /// </summary>
    private float timeSinceStrike = 0f;
    
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_STRIKE = networkObject.RegisterRPC(ClientPlayStrike);
    }

    private void OnCollisionEnter(Collision collision)
    {
        var golfBall = collision.collider.GetComponentElseParent<GolfBall>();
        if (!golfBall)
        {
            return;
        }

        // Only push when the club itself is being held
        var dynamicObject = GetComponent<DynamicObject>();
        // A club that has a DynamicObject but no grabbers does nothing. A club without a
        // DynamicObject is always treated as held.
        if (dynamicObject && !dynamicObject.HasGrabbers())
        {
            return;
        }

        var dynObj = golfBall.GetComponent<DynamicObject>();
        if (!dynObj)
        {
            return;
        }

        var rb = dynObj.GetRigidbody();
        if (!rb)
        {
            return;
        }
        
        if (collision.contactCount > 0)
        {
            var contact = collision.GetContact(0);
            // The offset from the contact point to the ball centre is not normalised, so the
            // impulse grows with that distance. A contact 0.2 units from the centre with
            // forceMultipler at 1 gives an impulse of 0.2.
            var dir = (rb.position - contact.point);
            rb.AddForce(dir * forceMultipler, ForceMode.Impulse);
        }
        
        // The push above has already happened; this throttle limits only the sound.
        if (Time.time - timeSinceStrike <= 0.5f)
        {
            return;
        }
                
        timeSinceStrike = Time.time;
        Strike(collision.relativeVelocity.magnitude);
    }

    private void Strike(float impact)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        // Sent to Others rather than All, because the server plays its own copy on the next line.
        networkObject.SendRPC(RPC_CLIENT_PLAY_STRIKE, RPCRecievers.Others, impact);
        
        Strike_Internal(impact);
    }
    
    private void Strike_Internal(float impact)
    {
        if (!string.IsNullOrEmpty(strikeSound))
        {
            var eventInstance = RuntimeManager.CreateInstance(strikeSound);
            // The relative speed of the collision drives this sound parameter.
            eventInstance.setParameterByName("ImpactVelocity", impact);
            RuntimeManager.AttachInstanceToGameObject(eventInstance, transform);
            eventInstance.start();
            // Released right after starting, so FMOD frees the instance once it finishes playing.
            eventInstance.release();
        }
    }

    private void ClientPlayStrike(HawkNetReader reader, HawkRPCInfo info)
    {
        var impact = reader.ReadSingle();
        Strike_Internal(impact);
    }
}
