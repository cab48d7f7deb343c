/*
 * Turns a static prop into a physics-driven copy when the server sees a heavy enough hit, three
 * hand-tool hits or an explosion. Break spawns the dynamic prefab and gives it the incoming
 * velocity. It plays the break effects, hides the prop, lets the copy vanish after ten seconds and
 * sends the copy's network ID to all peers. Unless SetDontDestroy(true) was called, the prop's
 * network object is also destroyed two seconds later. Peers wait for the copy to exist, then play
 * the same effects and hide the prop. Hand-tool hits that don't break the prop send a random hit
 * effect to the other peers.
 */
using System;
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

[RequireComponent(typeof(StaticObject))]
[DisallowMultipleComponent]
public class DestructibleStaticProp : HawkNetworkSubBehaviour, IExplode, IModExplode, IFenceBatchable, IVehicleDamageOverride
    , IDestructable
{
    private const int TimesHitWithToolForBreak = 3;
    /// <summary>
    /// Compared with relative speed times the hitting body's mass, not with speed alone.
    /// </summary>
    private const float BreakForce = 50.0f;
    private const float DynamicPropDestroyTime = 10.0f;

    [SerializeField] private GameObject dynamicVersionPrefab;
    [SerializeField] private FenceBatcher fenceBatcher;
    [SerializeField] private BaseParticleInstance[] breakParticlesOneShots;
    [SerializeField] private BaseParticle[] handToolHitFXPrefabs;
    [SerializeField] private bool bIsFenceBatchable = true;
    [SerializeField, EventRef] private string breakOneshot;

    private byte RPC_CLIENT_PROP_BREAK;
    private byte RPC_CLIENT_HIT_HANDTOOL;
    /// <summary>
    /// When set, a break hides the prop but keeps its network object alive.
    /// </summary>
    private bool bDontDestroy;
    /// <summary>
    /// Counts successful hand-tool hits on the server; reaching TimesHitWithToolForBreak breaks the
    /// prop.
    /// </summary>
    private int hitTimes;
    public HawkAction<DestructibleStaticProp> onDisable = new HawkAction<DestructibleStaticProp>();

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PROP_BREAK = networkObject.RegisterRPC(ClientPropBreak, RPCValidateMask.None);
        RPC_CLIENT_HIT_HANDTOOL = networkObject.RegisterRPC(ClientHitHandTool, RPCValidateMask.None);
    }

    public void SetDontDestroy(bool bDontDestroy)
    {
        this.bDontDestroy = bDontDestroy;
    }

    private void Break(Vector3 velocity, bool bOffsetPositionBasedOnVelocity, Action<HawkNetworkBehaviour> onSpawnedInstance)
    {
        // Only the server breaks props; refused calls still invoke the callback with null.
        if (networkObject == null ||
            !networkObject.IsServer() ||
            !gameObject.activeSelf)
        {
            onSpawnedInstance?.Invoke(null);
            return;
        }

        if (dynamicVersionPrefab)
        {
            Vector3 spawnPos;
            // Moves the spawn point one physics step along the velocity: a velocity of (10, 0, 0)
            // with a 0.02 s fixed step starts the copy 0.2 m ahead.
            if (bOffsetPositionBasedOnVelocity)
                spawnPos = transform.position + velocity * Time.fixedDeltaTime;
            else
                spawnPos = transform.position;

            NetworkPrefab.SpawnNetworkPrefab(dynamicVersionPrefab, (networkLampDynamic) =>
            {
                if (networkLampDynamic != null)
                {
                    Rigidbody rigid = networkLampDynamic.GetComponent<Rigidbody>();
                    if (rigid)
                    {
                        rigid.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                        rigid.transform.position = rigid.position = spawnPos;
                        rigid.velocity = velocity;
                    }

                    OnBrake();

                    // The server plays the effects and hides the prop at once; peers do the same
                    // in ClientPropBreak once the copy exists.
                    gameObject.SetActive(false);
                    VanishComponent.VanishAndDestroy(networkLampDynamic.gameObject, DynamicPropDestroyTime);

                    // Both branches send the copy's network ID; only the default branch also
                    // destroys this prop's network object after two seconds.
                    if (bDontDestroy)
                        networkObject.SendRPC(RPC_CLIENT_PROP_BREAK, true, RPCRecievers.All, networkLampDynamic.networkObject.GetNetworkID());
                    else
                    {
                        networkObject.SendRPC(RPC_CLIENT_PROP_BREAK, RPCRecievers.All, networkLampDynamic.networkObject.GetNetworkID());
                        networkObject.Destroy(2.0f);
                    }
                }

                onSpawnedInstance?.Invoke(networkLampDynamic);
            }, spawnPos, transform.rotation, null, true, true, false, true);
        }
        else
        {
            // Without a dynamic prefab there is nothing to spawn, so the callback gets null.
            onSpawnedInstance?.Invoke(null);
        }
    }

    public void Explode(ExplodeData data)
    {
        // The velocity is not normalised, so it grows with distance: a prop 2 m from the blast
        // with force 3 gets 6 m/s directed away from it.
        Break((transform.position - data.position) * data.force, false, (dynamicObject) =>
        {
            if (dynamicObject)
            {
                IExplode explode = dynamicObject.GetComponent<IExplode>();
                explode?.Explode(data);
            }
        });
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (!collision.rigidbody)
            return;

        // A 10 kg body at 5 m/s relative speed gives 50 and breaks the prop; at 2 m/s it gives 20
        // and falls through to the hand-tool check.
        float force = collision.relativeVelocity.magnitude * collision.rigidbody.mass;

        // This is a bit of a weird hack to set the previous velocity to be as it was before, to prevent the prop from jittering for the client player.
        PlayerVehicleMovement vehicleMovement = collision.gameObject.GetComponentInChildren<PlayerVehicleMovement>();
        if (vehicleMovement)
            vehicleMovement.ApplyPreviousVelocity();

        if (force >= BreakForce)
        {
            Break(collision.rigidbody.velocity, true, null);
            return;
        }

        if (handToolHitFXPrefabs == null || handToolHitFXPrefabs.Length <= 0)
            return;

        HandTool handTool = collision.gameObject.GetComponentInParent<HandTool>();
        if (handTool && handTool.TryHit())
        {
            // A hit without contact points is not counted, since the effect needs a contact
            // position.
            if (collision.contactCount <= 0)
                return;

            ++hitTimes;
            // Only the index is sent; peers look it up in their own handToolHitFXPrefabs.
            byte hitFXIndex = (byte)UnityEngine.Random.Range(0, handToolHitFXPrefabs.Length);
            ContactPoint contactPoint = collision.GetContact(0);
            networkObject.SendRPCUnreliable(RPC_CLIENT_HIT_HANDTOOL, RPCRecievers.Others, contactPoint.point, hitFXIndex);

            // Break once the prop has been registered enough hits
            if (hitTimes >= TimesHitWithToolForBreak)
                Break(collision.rigidbody.velocity, false, null);
        }
    }

    private void OnBrake()
    {
        if (breakParticlesOneShots != null)
        {
            for (int i = 0; i < breakParticlesOneShots.Length; i++)
                breakParticlesOneShots[i].PopPlayPush(SoundRoom.None);
        }

        if (!string.IsNullOrEmpty(breakOneshot))
            RuntimeManager.PlayOneShot(breakOneshot, transform.position);
    }

    private void ClientHitHandTool(HawkNetReader reader, HawkRPCInfo info)
    {
        Vector3 position = reader.ReadVector3();
        byte hitFXIndex = reader.ReadByte();
        // Out-of-range indices are dropped, so a peer whose array is shorter plays nothing instead
        // of throwing.
        if (handToolHitFXPrefabs == null || handToolHitFXPrefabs.Length <= 0 || handToolHitFXPrefabs.Length <= hitFXIndex)
            return;

        var particles = UnitySingleton<ParticleManager>.Instance;
        particles.PopPlayPush(handToolHitFXPrefabs[hitFXIndex], position, Quaternion.identity, 1.0f, SoundRoom.None);
    }

    private void ClientPropBreak(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        // Waits until the dynamic copy exists locally before showing the break, so the effects and
        // hiding line up with the copy appearing.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, (x) =>
        {
            OnBrake();
            gameObject.SetActive(false);
        }));
    }

    public FenceBatcher GetFenceBatcher()
    {
        return fenceBatcher;
    }

    public void SetFenceBatcher(FenceBatcher fenceBatcher)
    {
        this.fenceBatcher = fenceBatcher;
    }

    public bool IsFenceBatchable()
    {
        return bIsFenceBatchable;
    }

    public short GetVehicleDamageOverride()
    {
        return 0;
    }
}
