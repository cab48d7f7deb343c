/*
 * Handles a wrecking ball's hits. Entering a trigger on an intact destructable destroys it using
 * the ball's velocity and broadcasts a particle effect. Solid collisions broadcast an impact sound
 * scaled by relative speed and knock other vehicles away from the ball's center. Both broadcasts
 * are unreliable and throttled by time so rapid contacts send few RPCs, and the receiving methods
 * only play effects.
 */
using HawkNetworking;
using UnityEngine;

public class WreckingBall : HawkNetworkSubBehaviour
{
    [SerializeField, FMODUnity.EventRef]
    private string impactSound = "event:/Impacts/Impacts_WreckingBall";
    [SerializeField]
    private BaseParticle[] hitParticles;
    [SerializeField]
    private Transform wreckingBallCenter;

    private byte RPC_CLIENT_DESTRUCTABLE_HIT;
    private byte RPC_CLIENT_HIT;

    private float lastDestructableHitTime;
    private float lastHitTime;

    private PlayerVehicle playerVehicle;
    private new Rigidbody rigidbody;

    private float timeSinceCollideVehicle;
    private PlayerVehicle previousVehicle;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // The owning vehicle, found on this object or a parent, is excluded from the knock-back
        // below.
        playerVehicle = gameObject.GetComponentElseParent<PlayerVehicle>();
        rigidbody = GetComponent<Rigidbody>();
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_DESTRUCTABLE_HIT = networkObject.RegisterRPC(ClientDestructableHit);
        RPC_CLIENT_HIT = networkObject.RegisterRPC(ClientHit);
    }

    void OnTriggerEnter(Collider other)
    {
        if (networkObject != null)
        {
            var destructable = other.GetComponentElseParent<ConstructionDestructable>();
            if (destructable && destructable.IsDestructable() && !destructable.IsDestructed())
            {
                var hitRigidbody = gameObject.GetComponentElseParent<Rigidbody>();
                destructable.Destruct(hitRigidbody.velocity);

                // Destruction happens on every hit, but the effect RPC is sent at most once per
                // 0.2 seconds.
                if (Time.time - lastDestructableHitTime >= 0.2f)
                {
                    lastDestructableHitTime = Time.time;
                    networkObject.SendRPCUnreliable(RPC_CLIENT_DESTRUCTABLE_HIT, RPCRecievers.All, destructable.networkObject.GetNetworkID());
                }
            }
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        if (networkObject != null)
        {
            // Skips contacts with the body that carries this ball.
            if (collision.collider.attachedRigidbody && collision.collider.attachedRigidbody.GetComponentInChildren<WreckingBall>() == this)
            {
                return;
            }

            // Destructables are handled by the trigger path, so solid contacts with them are
            // ignored here.
            if (collision.collider.GetComponentElseParent<ConstructionDestructable>()) 
            {
                return;
            }

            if (collision.contactCount > 0)
            {
                if (Time.time - lastHitTime >= 0.25f)
                {
                    lastHitTime = Time.time;
                    networkObject.SendRPCUnreliable(RPC_CLIENT_HIT, RPCRecievers.All, collision.relativeVelocity.magnitude);
                }

                var otherPlayerVehicle = collision.collider.GetComponentElseParent<PlayerVehicle>();
                if (otherPlayerVehicle && otherPlayerVehicle != playerVehicle && wreckingBallCenter)
                {
                    // The same vehicle is knocked again only after 0.5 seconds, while a different
                    // vehicle is knocked at once.
                    if (previousVehicle != otherPlayerVehicle || Time.time - timeSinceCollideVehicle >= 0.5f)
                    {
                        //Apply some vehicle force...

                        timeSinceCollideVehicle = Time.time;
                        previousVehicle = otherPlayerVehicle;

                        var otherRigidBody = otherPlayerVehicle.GetComponent<Rigidbody>();
                        if (otherRigidBody && rigidbody)
                        {
                            // Points from the ball's center to the first contact, scales by
                            // relative speed, then drops the vertical part; a direction of (0.6,
                            // 0.8, 0) at speed 10 gives (6, 8, 0), then (6, 0, 0). The result
                            // replaces the other vehicle's velocity rather than adding to it.
                            var velocity = (collision.GetContact(0).point - wreckingBallCenter.position).normalized * collision.relativeVelocity.magnitude;
                            velocity.y = 0;
                            otherRigidBody.velocity = velocity;
                        }
                    }
                }
            }
        }
    }

    private void ClientDestructableHit(HawkNetReader reader, HawkRPCInfo info)
    {
        if (hitParticles.Length > 0)
        {
            var networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
            if (networkBehaviour)
            {
                // Random.Range with ints excludes the upper bound, so the index covers every
                // particle in the array.
                var index = Random.Range(0, hitParticles.Length);
                UnitySingleton<ParticleManager>.Instance.PopPlayPush(hitParticles[index], networkBehaviour.transform.position, networkBehaviour.transform.rotation, 1.0f, SoundRoom.None);
            }
        }
    }

    private void ClientHit(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(impactSound))
        {
            // The speed is read only when a sound is set.
            var velocity = reader.ReadSingle();

            var soundInstance = FMODUnity.RuntimeManager.CreateInstance(impactSound);
            soundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(wreckingBallCenter.position));
            soundInstance.setParameterByName("ImpactVelocity", velocity);
            soundInstance.start();
            // Releasing right after start lets FMOD free the instance once it finishes playing.
            soundInstance.release();
        }
    }
}
