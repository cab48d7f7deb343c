/*
 * A cow that turns into a physics-driven copy when hit hard, sprayed by water particles or caught
 * in an explosion. All three paths go through SpawnDynamicCow, which acts only on the server and
 * at most once per cow. It hides the cow, spawns the dynamic prefab with a launch velocity and
 * random spin, plays the impact sound and tells clients through a buffered RPC to hide their copy.
 * The dynamic copy and the original are then destroyed through their network objects.
 */
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

public class Cow : Animal, IExplode, IModExplode, IVehicleDamageOverride
{
    /// <summary>
    /// Threshold on relative speed times the other body's mass, e.g. a 1000 kg body needs 0.1
    /// relative speed and a 10 kg body needs 10.
    /// </summary>
    private const float CowImpact = 100;

    [SerializeField, EventRef]
    private string impactCowSound = "event:/Objects/Farm/Objects_Cow_CrazyMoo";
    [SerializeField]
    private GameObject dynamicCowPrefab;

    private byte RPC_CLIENT_DYNAMIC_COW_SPAWNED;
    private bool bDynamicSpawned;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_DYNAMIC_COW_SPAWNED = networkObject.RegisterRPC(ClientDynamicCowSpawned);
    }

    private void SpawnDynamicCow(Vector3 velocity)
    {
        if (!gameObject.activeInHierarchy || !dynamicCowPrefab || networkObject == null || !networkObject.IsServer()) return;
        // The flag makes a collision, water hit and explosion arriving together produce only one
        // dynamic cow.
        if (bDynamicSpawned) return;
        
        bDynamicSpawned = true;
        // Hidden at once, before the spawn callback runs.
        gameObject.SetActive(false);
        NetworkPrefab.SpawnNetworkPrefab(dynamicCowPrefab, (networkBehaviour) =>
        {
            if (networkBehaviour)
            {
                var rb = networkBehaviour.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.velocity = velocity;
                    // Each axis is random in -1..1 times 50, but maxAngularVelocity 10 caps the
                    // spin actually applied. Gravity is off, so the cow keeps its launch path.
                    rb.angularVelocity = new Vector3(UnityEngine.Random.value * 2 - 1f, UnityEngine.Random.value * 2 - 1, UnityEngine.Random.value * 2 - 1) * 50;
                    rb.maxAngularVelocity = 10;
                    rb.useGravity = false;
                }

                RuntimeManager.PlayOneShotAttached(impactCowSound, networkBehaviour.gameObject);

                networkObject.SendRPC(RPC_CLIENT_DYNAMIC_COW_SPAWNED, RPCRecievers.AllBuffered, networkBehaviour.networkObject.GetNetworkID());
                networkBehaviour.networkObject.Destroy(5);
            }
        }, transform.position, transform.rotation,
        bUseChunkSystem: false, bSendTransform: true, bCheckChunk: false,
        bMarkAsReplaced: true);
        networkObject.Destroy(3);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (networkObject == null || !networkObject.IsServer()) return;
        if (collision.rigidbody)
        {
            if (collision.relativeVelocity.magnitude * collision.rigidbody.mass >= CowImpact)
            {
                // The other body must itself be moving at least 1 unit per second as well as
                // passing the impact threshold.
                if (collision.rigidbody.velocity.magnitude >= 1)
                {
                    var playerVehicleMovement = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();
                    if (playerVehicleMovement)
                    {
                        playerVehicleMovement.ApplyPreviousVelocity();
                    }

                    // Triples the relative velocity and adds a random upward push of 5..20.
                    SpawnDynamicCow(collision.relativeVelocity * 3 + Vector3.up * UnityEngine.Random.Range(5f, 20f));
                }
            }
        }
    }

    private void OnParticleCollision(GameObject other)
    {
        var waterParticle = other.GetComponentElseParent<WaterParticle>();
        if (waterParticle != null)
        {
            var ps = waterParticle.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                var ejectVelocityDir = (transform.position - other.transform.position).normalized;
                // The collider force is scaled by 0.04 along the line from the water source, e.g.
                // a force of 500 gives 20 plus the upward push.
                SpawnDynamicCow(ejectVelocityDir * ps.collision.colliderForce * 0.04f + Vector3.up * UnityEngine.Random.Range(5f, 20f));
            }
        }
    }

    private void ClientDynamicCowSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        var newID = reader.ReadUInt32();
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(newID, (x) =>
        {
            // Clients play the impact sound on the new copy and hide their static cow once it
            // exists.
            RuntimeManager.PlayOneShotAttached(impactCowSound, x.gameObject);
            gameObject.SetActive(false);
        }));
    }

    public void Explode(ExplodeData data)
    {
        // Launches away from the blast centre at the explosion's force. A cow exactly at the
        // centre gets a zero direction.
        SpawnDynamicCow(data.force * (transform.position - data.position).normalized);
    }

    public short GetVehicleDamageOverride()
    {
        return 0;
    }
}
