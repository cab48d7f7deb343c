/*
 * Replaces a static fake cow with a networked, physics-driven cow prefab. The swap happens after a
 * hard hit from a rigidbody, a hit from water particles, or an explosion. Only the server spawns
 * the cow: it hides the fake cow, launches the new one with the computed velocity and random spin,
 * plays the moo, and sends an RPC telling the other clients to do the same once the spawned object
 * exists there. It also returns 0 as its vehicle damage override.
 */
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

public class DynamicNPCFakeCow : HawkNetworkSubBehaviour, IExplode, IModExplode, IVehicleDamageOverride
{
    /// <summary>
    /// Momentum threshold, checked against relative speed times the hitting rigidbody's mass; for
    /// example, 50 kg at 2 m/s gives 100 and passes.
    /// </summary>
    const float CowImpact = 100f;

    byte RPC_CLIENT_DYNAMIC_COW_SPAWNED;

    [SerializeField]
    [EventRef]
    string impactCowSound = "event:/Objects/Farm/Objects_Cow_CrazyMoo";

    [SerializeField]
    GameObject dynamicCowPrefab = null;

    /// <summary>
    /// Latch that lets each fake cow be replaced at most once, however many hits, sprays or
    /// explosions arrive.
    /// </summary>
    bool bDynamicSpawned = false;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        //RPC so we can play the sound and hide the fake Cow
        RPC_CLIENT_DYNAMIC_COW_SPAWNED = networkObject.RegisterRPC(ClientDynamicCowSpawned);
    }

    void SpawnDynamicCow(Vector3 velocity)
    {
        // An inactive object has already been hidden by an earlier swap, and clients never spawn;
        // they wait for the RPC instead.
        if (!gameObject.activeInHierarchy || !dynamicCowPrefab || networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bDynamicSpawned)
        {
            return;
        }
        // The flag is set before hiding and spawning, so that any later trigger returns above.
        bDynamicSpawned = true;

        //Hide the fake cow
        gameObject.SetActive(false);

        //Spawn the dynamic cow
        NetworkPrefab.SpawnNetworkPrefab(dynamicCowPrefab, (networkBehaviour) =>
        {
            if (networkBehaviour)
            {
                Rigidbody networkRigidbody = networkBehaviour.GetComponent<Rigidbody>();
                if (networkRigidbody)
                {
                    networkRigidbody.velocity = velocity;
                    // Each axis of the spin gets a random value in [-1, 1] times 50, but the limit
                    // on the next line caps the resulting angular speed at 10.
                    networkRigidbody.angularVelocity = new Vector3(Random.value * 2f - 1f, Random.value * 2f - 1f, Random.value * 2f - 1f) * 50f;
                    networkRigidbody.maxAngularVelocity = 10f;

                    networkRigidbody.useGravity = false;
                }

                // The server plays the moo itself, because the RPC below goes only to the other
                // clients.
                RuntimeManager.PlayOneShotAttached(impactCowSound, networkBehaviour.gameObject);
                // The other clients play the sound and hide their own fake cow, since the server has
                // already done both here.
                networkObject.SendRPC(RPC_CLIENT_DYNAMIC_COW_SPAWNED, RPCRecievers.Others, networkBehaviour.networkObject.GetNetworkID());

                // The spawned cow's destroy call gets 5f, while the fake cow's own object gets 3f
                // below.
                networkBehaviour.networkObject.Destroy(5f);
            }
        },
        transform.position, transform.rotation, null, false, true, false, true);

        networkObject.Destroy(3f);
    }

    void OnCollisionEnter(Collision collision)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Collisions without a rigidbody, such as static level geometry, never trigger the swap.
        if (collision.rigidbody)
        {
            //Spawn the cow if the car was going high enough
            if (collision.relativeVelocity.magnitude * collision.rigidbody.mass >= CowImpact)
            {
                //Spawn the real cow dynamic object
                if (collision.rigidbody.velocity.magnitude >= 1f)
                {
                    // If a player's vehicle caused the hit, ApplyPreviousVelocity is called on it
                    // before the cow is launched.
                    PlayerVehicleMovement playerVehicleMovement = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();
                    if (playerVehicleMovement)
                    {
                        playerVehicleMovement.ApplyPreviousVelocity();
                    }

                    // Example: a relative velocity of 10 m/s forward becomes 30 m/s forward, plus
                    // a random upward speed from 5 to 20.
                    SpawnDynamicCow((collision.relativeVelocity) * 3f //Boost the velocity since the Fake Cow doesn't compute the velocity correctly most of the time
                        + Vector3.up * Random.Range(5f, 20f));
                }
            }
        }
    }

    void OnParticleCollision(GameObject other)
    {
        WaterParticle waterParticle = other.GetComponentElseParent<WaterParticle>();
        if (waterParticle)
        {
            ParticleSystem particleSystem = waterParticle.GetComponent<ParticleSystem>();
            if (particleSystem)
            {
                // The launch direction points from the particle object toward the cow, so the cow
                // is pushed away from the sprayer.
                Vector3 normal = (transform.position - other.transform.position).normalized;

                // Example: a collider force of 500 gives 500 × 0.04 = 20 along that direction,
                // plus the random upward speed.
                SpawnDynamicCow(normal * particleSystem.collision.colliderForce * 0.04f 
                    + Vector3.up * Random.Range(5f, 20f));
            }
        }
    }

    void ClientDynamicCowSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        // ID of the spawned cow, as sent by the server.
        uint networkBehaviourId = reader.ReadUInt32();

        //Wait until the network behaviour is available
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkBehaviourId, (networkBehaviour) =>
        {
            //Play the sound
            if(!string.IsNullOrEmpty(impactCowSound))
            {
                // The spawned object may reach this client after the RPC does, so the sound and
                // the hiding wait in the coroutine until it exists locally.
                RuntimeManager.PlayOneShotAttached(impactCowSound, networkBehaviour.gameObject);
            }

            //Hide the cow
            gameObject.SetActive(false);
        }));
    }

    public void Explode(ExplodeData data)
    {
        // Pushes the cow away from the blast centre with a speed equal to the explosion force.
        SpawnDynamicCow((data.force) * (transform.position - data.position).normalized);
    }

    public short GetVehicleDamageOverride()
    {
        // Returns 0 as this object's vehicle damage override.
        return 0;
    }
}
