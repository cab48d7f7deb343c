/*
 * Pushes a tennis ball away from a held racket on contact and plays a strike sound scaled by the
 * impact speed. The push is applied on whichever peer detects the collision. The sound starts only
 * on the server, which plays it locally and sends the impact value to the other peers so they play
 * the same.
 */
using HawkNetworking;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

[DisallowMultipleComponent]
public class TennisRacket : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_PLAY_STRIKE;

    [SerializeField]
    private float forceMultipler = 5f;

    [SerializeField, EventRef]
    private string strikeSound;

    /// <summary>
    /// Time of the last strike sound, used to keep sounds at least half a second apart.
    /// </summary>
    private float timeSinceStrike = 0f;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_STRIKE = networkObject.RegisterRPC(ClientPlayStrike);
    }

    private void OnCollisionEnter(Collision collision)
    {
        TennisBall tennisBall = collision.collider.GetComponent<TennisBall>();
        if (tennisBall)
        {
            var dynamicObject = GetComponent<DynamicObject>();
            // A racket with no DynamicObject is not stopped by this check.
            if (dynamicObject && !dynamicObject.HasGrabbers())
            {
                // Do not allow ball effect while not held
                return;
            }

            var ballDynamicObject = tennisBall.GetComponent<DynamicObject>();
            if (ballDynamicObject)
            {
                var ballRigidbody = ballDynamicObject.GetRigidbody();
                if (ballRigidbody)
                {
                    if (collision.contactCount > 0)
                    {
                        var contactPoint = collision.GetContact(0);

                        // Points from the first contact to the ball's centre. For example, a ball
                        // centre 0.03 units away with a multiplier of 5 gives an impulse of 0.15
                        // along that line, so the push depends on that distance rather than on
                        // swing speed.
                        Vector3 bounceForce = ballRigidbody.position - contactPoint.point;

                        ballRigidbody.AddForce(bounceForce * forceMultipler, ForceMode.Impulse);
                    }

                    var time = Time.time;
                    // Hits within 0.5 seconds of the last sound play no sound, although the push
                    // above still applies.
                    if (time - timeSinceStrike > 0.5f)
                    {
                        timeSinceStrike = time;
                        Strike(collision.relativeVelocity.magnitude);
                    }
                }
            }
        }
    }

    private void Strike(float impact)
    {
        // Only the server plays the sound and relays it.
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_PLAY_STRIKE, RPCRecievers.Others, impact);

        Strike_Internal(impact);
    }

    private void Strike_Internal(float impact)
    {
        if (!string.IsNullOrEmpty(strikeSound))
        {
            var instance = RuntimeManager.CreateInstance(strikeSound);
            instance.setParameterByName("ImpactVelocity", impact);
            RuntimeManager.AttachInstanceToGameObject(instance, transform);
            instance.start();
            // Releasing right after start lets the one-shot play to its end and then free itself.
            instance.release();
        }
    }

    private void ClientPlayStrike(HawkNetReader reader, HawkRPCInfo info)
    {
        Strike_Internal(reader.ReadSingle());
    }
}
