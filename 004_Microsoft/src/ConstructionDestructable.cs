/*
 * Makes a networked wall piece breakable and keeps every peer's copy in step. Only the server
 * decides to break it, from an explosion, a hard enough impact or a set number of hand tool hits.
 * Destruct sets bDestructed at once but defers the work to a later PerFrameManager callback. The
 * coroutine started there spawns the broken prefabs, waits for every spawn callback, hides the
 * piece through OnDestructed and sends one RPC with the spawned IDs. Clients wait for those IDs to
 * appear before hiding their copy, and ServerResetDestructed undoes everything on all peers.
 */
using System;
using System.Linq;
using HawkNetworking;
using System.Collections;
using UnityEngine;
using ModWobblyLife;

[DisallowMultipleComponent]
[RequireComponent(typeof(ConstructionDestructableStability))]
public class ConstructionDestructable : HawkNetworkBehaviour, IExplode, IModExplode
{
    /// <summary>
    /// Compared with relative speed times the other body's mass: a 1000 kg body at 0.1 m/s gives
    /// 100 and breaks the piece, while a 1 kg body at 10 m/s gives 10 and does not.
    /// </summary>
    private const float BreakForce = 80f;
    /// <summary>
    /// Bounds, in seconds, for the random vanish delay given to each spawned broken piece.
    /// </summary>
    private const float VanishPartsMin = 1f;
    private const float VanishPartsMax = 3f;
    
    /// <summary>
    /// Ids come from RegisterRPCs and must be set before any SendRPC that uses them.
    /// </summary>
    private byte RPC_CLIENT_SET_DESTRUCTED;
    private byte RPC_CLIENT_ON_HANDTOOL_HIT;
    
    /// <summary>
    /// Raised on the server after a break, with the spawned piece IDs, or with null when no pieces
    /// were spawned; the stability component uses it to recheck its neighbours.
    /// </summary>
    public Action<ConstructionDestructableData> onServerDestructedSpawnedData;
    public Action<ConstructionDestructable> onDestructed;
    public Action<ConstructionDestructable> onReset;

    /// <summary>
    /// Consulted only when bIsDestructable is false; see IsDestructable.
    /// </summary>
    public HawkFuncBool isNotDestructableOverride = new HawkFuncBool();
    
    [SerializeField] private GameObject[] brokenPrefabs;
    [SerializeField] private Transform[] spawnTransforms;
    [SerializeField] private BaseParticle handToolHitParticlePrefab;

    [SerializeField] private BaseParticleInstance[] breakParticles;
    
    [SerializeField] private bool bIsDestructable;
    
    /// <summary>
    /// Number of accepted hand tool hits that breaks the piece; it is copied into handToolHitsLeft
    /// at network start and on reset.
    /// </summary>
    [SerializeField] private byte handToolHitsLeftDefault = 2;

    [SerializeField, FMODUnity.EventRef] private string wallCollapseSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_WallCollapse_Bricks";
    
    private bool bDestructed;
    private byte handToolHitsLeft;
    
    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_DESTRUCTED = networkObject.RegisterRPC(ClientSetDestructed);
        RPC_CLIENT_ON_HANDTOOL_HIT = networkObject.RegisterRPC(ClientOnHandToolHit);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        handToolHitsLeft = handToolHitsLeftDefault;
    }

    /// <summary>
    /// Server only and at most once until reset: the flag is set before the deferred callback runs,
    /// so more calls in the same frame, such as an impact and a final tool hit from one collision,
    /// return early. The callback checks again that the piece is active and destructable before it
    /// starts spawning.
    /// </summary>
    public void Destruct(Vector3 force)
    {
        if (networkObject == null || bDestructed) return;
        if (!networkObject.IsServer()) return;
        if (!IsDestructable()) return;
        
        bDestructed = true;
        PerFrameManager.Run(() =>
        {
            if (gameObject.activeInHierarchy && IsDestructable())
            {
                StartCoroutine(ServerHandleDestruct(force));
            }
        });
    }

    public void Explode(ModWobblyLife.ExplodeData data)
    {
        // Pushes away from the blast centre with magnitude data.force: a piece at (0,0,0) and a
        // blast at (0,0,-2) with force 10 gives (0,0,10).
        var force = this.transform.position - data.position;
        force = force.normalized * data.force;
        Destruct(force);
    }

    private IEnumerator ServerHandleDestruct(Vector3 force)
    {
        if (brokenPrefabs.Length > 0 && spawnTransforms.Length > 0)
        {
            var destructableData = new ConstructionDestructableData();

            // Counts down once per spawn callback or per skipped null transform, and the wait
            // below ends at zero.
            int waitingFor = brokenPrefabs.Length;
            
            OnPreServerDestruct();
            for (var i = 0; i < brokenPrefabs.Length; i++)
            {
                // The modulo reuses transforms when there are fewer of them than prefabs: three
                // prefabs and two transforms use indices 0, 1, 0.
                var spawnTransform = spawnTransforms[i % spawnTransforms.Length];
                if (spawnTransform)
                {
                    NetworkPrefab.SpawnNetworkPrefab(brokenPrefabs[i], (x) =>
                    {
                        var rigidbody = x.GetComponent<Rigidbody>();
                        if (rigidbody)
                        {
                            // VelocityChange ignores mass, so every piece gets the same change in
                            // speed whatever its weight.
                            rigidbody.AddForce(force, ForceMode.VelocityChange);
                        }

                        --waitingFor;
                        
                        destructableData.spawnedObjectIds.Add(x.networkObject.GetNetworkID());
                        // If a reset cleared the flag while spawning was still in progress, the
                        // late piece is removed straight away and not left in the scene.
                        if (!bDestructed)
                        {
                            x.networkObject.Destroy();
                        }
                        else
                        {
                            // When destructed we add a vanish destroy effect to the spawned object to
                            //  make it disappear after a few seconds
                            var vanishDuration = UnityEngine.Random.Range(VanishPartsMin, VanishPartsMax);
                            VanishComponent.VanishAndDestroy(x.gameObject, vanishDuration);
                        }
                    }, spawnTransform.position, spawnTransform.rotation);
                }
                else
                {
                    --waitingFor;
                }
            }

            // Wait for all objects to be spawned first
            yield return new WaitUntil(() =>
            {
                return waitingFor <= 0;
            });

            // Checked again because ServerResetDestructed may have run during the wait.
            if (bDestructed)
            {
                OnDestructed();
            }
            
            // Send one rpc to trigger the deactivation client-side and recieve the spawned data objects
            if (bDestructed)
            {
                // The payload carries the spawned IDs so that clients can wait for those pieces
                // before they hide their own copy.
                networkObject.SendRPC(RPC_CLIENT_SET_DESTRUCTED, true, RPCRecievers.All, true, true, destructableData.SerializeNonAlloc());
            }

            onServerDestructedSpawnedData?.Invoke(destructableData);
        }
        else
        {
            // Send a destruct rpc with no spawned data attached and deactivate the object
            networkObject.SendRPC(RPC_CLIENT_SET_DESTRUCTED, true, RPCRecievers.All, true, false);
            OnDestructed();

            // A null payload tells subscribers that no pieces were spawned.
            onServerDestructedSpawnedData?.Invoke(null);
        }
    }

    /// <summary>
    /// Turns off every child collider so the intact piece stops colliding while its broken pieces
    /// spawn in its place.
    /// </summary>
    private void OnPreServerDestruct()
    {
        var colliders = GetComponentsInChildren<Collider>();
        foreach (var collider in colliders)
        {
            collider.enabled = false;
        }
    }
    
    /// <summary>
    /// Shared by the server and client paths; the flag is set here too because clients arrive
    /// through the RPC and not through Destruct.
    /// </summary>
    private void OnDestructed()
    {
        bDestructed = true;
        
        gameObject.SetActive(false);

        // Play destruct sound
        if (!string.IsNullOrEmpty(wallCollapseSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(wallCollapseSound, transform.position);
        }
        
        foreach (var particle in breakParticles)
        {
            particle.PopPlayPush();
        }
        
        onDestructed?.Invoke(this);
    }

    /// <summary>
    /// Server only, and only if already destructed. It restores the hit counter and colliders and
    /// resets locally. Reset goes only to the other peers, and any buffered destruct RPCs are
    /// cleared.
    /// </summary>
    public void ServerResetDestructed()
    {
        if (networkObject == null || !bDestructed) return;
        if (!networkObject.IsServer()) return;
        
        bDestructed = false;
        handToolHitsLeft = handToolHitsLeftDefault;

        // Reset colliders
        var colliders = GetComponentsInChildren<Collider>();
        foreach (var collider in colliders)
        {
            collider.enabled = true;
        }
        
        OnResetDestructed();
        networkObject.SendRPC(RPC_CLIENT_SET_DESTRUCTED, RPCRecievers.Others, false);
        networkObject.ClearBuffered(RPC_CLIENT_SET_DESTRUCTED);
    }

    /// <summary>
    /// Server side, and only while active and destructable. One collision may both exceed the
    /// impact threshold and count as a tool hit; any second Destruct call is ignored.
    /// </summary>
    public void HandleCollisionEnter(Collision collision)
    {
        if (networkObject == null || !networkObject.IsServer() || !gameObject.activeInHierarchy) return;
        if (!IsDestructable()) return;
        
        var otherRigidbody = collision.rigidbody;
        if (otherRigidbody)
        {
            if (collision.relativeVelocity.magnitude * otherRigidbody.mass >= BreakForce)
            {
                var vehicleBody = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();
                if (vehicleBody)
                {
                    vehicleBody.ApplyPreviousVelocity();
                }
                
                Destruct(collision.relativeVelocity);   
            }

            // Tool hits count only when a hit particle prefab is assigned.
            if (handToolHitParticlePrefab)
            {
                var handTool = collision.collider.gameObject.GetComponentElseParent<HandTool>();
                if (handTool && handTool.TryHit())
                {
                    --handToolHitsLeft;
                    
                    if (collision.contactCount > 0)
                    {
                        var contact = collision.GetContact(0);
                        HandToolHit(contact.point);
                    }
                    
                    // With the default of 2, the first accepted hit leaves 1 and the second leaves
                    // 0 and breaks the piece.
                    if (handToolHitsLeft == 0)
                    {
                        Destruct(collision.relativeVelocity);
                    }
                }
            }
        }
    }
    
    private void OnCollisionEnter(Collision collision)
    {
        HandleCollisionEnter(collision);
    }

    private void HandToolHit(Vector3 point)
    {
        networkObject.SendRPC(RPC_CLIENT_ON_HANDTOOL_HIT, RPCRecievers.All, point);
    }

    private void OnResetDestructed()
    {
        bDestructed = false;
        
        gameObject.SetActive(true);
        
        onReset?.Invoke(this);
    }
    
    /// <summary>
    /// Reads a destructed flag, then a flag saying whether spawned data follows, then the data
    /// bytes; this matches the argument order of the server's two SendRPC calls. A false first
    /// value means a reset.
    /// </summary>
    private void ClientSetDestructed(HawkNetReader reader, HawkRPCInfo info)
    {
        // server does this serverside
        if (networkObject.IsServer()) return;
        
        bool bDestructed = reader.ReadBoolean();
        this.bDestructed = bDestructed;
        if (bDestructed)
        {
            bool bSpawnedObjects = reader.ReadBoolean();
            if (bSpawnedObjects)
            {
                var data = reader.ReadBytesAndSize().Deserialize<ConstructionDestructableData>();
                // With no IDs, or with an inactive object that cannot run coroutines, it hides at
                // once.
                if (data.spawnedObjectIds.Count > 0 && gameObject.activeInHierarchy)
                {
                    StartCoroutine(SyncSpawnedObjects());
                    // The 3 second limit is measured once from the start, so it covers all IDs
                    // together. After the wait the piece is hidden only if no reset arrived in the
                    // meantime.
                    IEnumerator SyncSpawnedObjects()
                    {
                        // okay if we enter with already spawned objects we must wait until we are registered
                        // and then we follow the destruction again
                        var timeout = Time.time;
                        const float MaxSyncTime = 3f;

                        for (int i = 0; i < data.spawnedObjectIds.Count; i++)
                        {
                            while (Time.time - timeout < MaxSyncTime &&
                                   !HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(data.spawnedObjectIds[i]))
                            {
                                // wait one frame
                                yield return null;
                            }
                        }
                        
                        if (this.bDestructed)
                        {
                            OnDestructed();    
                        }
                    }
                }
                else
                {
                    OnDestructed();    
                }
            }
            else
            {
                OnDestructed();
            }
        }
        else
        {
            OnResetDestructed();
        }
    }

    private void ClientOnHandToolHit(HawkNetReader reader, HawkRPCInfo info)
    {
        var point = reader.ReadVector3();
        // Sent to all receivers, so the server plays the hit particle too.
        UnitySingleton<ParticleManager>.Instance.PopPlayPush(handToolHitParticlePrefab, point, Quaternion.identity);
    }

    public bool IsDestructable()
    {
        // When bIsDestructable is false, the piece can break only while the override's Invoke
        // returns false.
        return bIsDestructable || !isNotDestructableOverride.Invoke();
    }

    public bool IsDestructed()
    {
        return bDestructed;
    }
}
