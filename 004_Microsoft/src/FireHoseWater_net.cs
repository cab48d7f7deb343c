/*
 * A fire that water puts out, with its health owned by the server. Water damage comes from
 * particle collisions, or from explosions whose object carries IWaterDamage. The server clamps the
 * result and stores it in flameUpdate as a fraction of the starting health. It syncs that fraction
 * to other peers at most every 0.1 seconds and sends the latest value straight to each newly
 * connected player. Every peer eases its visual health toward the target, scaling the particle
 * parent and playing the fizzle effect while the fire shrinks. Once health is about zero the fire
 * stops, its colliders switch off and onTakenOut fires.
 */
using System;
using System.Collections;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

/// <summary>
/// Network message carrying health as a fraction of the starting health, written in the compressed
/// input format.
/// </summary>
public struct BurningFlameUpdate : IHawkMessage
{
    public float healthInput;

    public void Deserialize(HawkNetReader reader)
    {
        healthInput = reader.ReadCompressedSingleInput();
    }
    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(healthInput);
    }
}

public class BurningFlame : HawkNetworkBehaviour, IExplode, IModExplode
{
    private const float Smooth = 10;
    private const float ServerSyncUpdateInterval = 0.1f;
    
    private byte RPC_CLIENT_SET_HEALTH;
    public Action<BurningFlame> onTakenOut;
    [SerializeField]
    private float health = 100;
    [SerializeField]
    private bool bPlayOnAwake = true;
    [SerializeField]
    private BaseParticle fireParticle;
    [SerializeField]
    private BaseParticle fizzleParticle;
    [SerializeField]
    private Transform particlesParent;
    /// <summary>
    /// Starting health captured in Awake; the denominator for both the synced fraction and the
    /// visual scale.
    /// </summary>
    private float initalHealth;
    private float currentVisualHealth;
    private Vector3 initalScale;
    private Coroutine healthSmoothCoroutine;
    private BurningFlameUpdate flameUpdate;
    private bool bFlameUpdateDirty;
    /// <summary>
    /// A player who joins before any change gets no RPC, because the fire is still in its starting
    /// state.
    /// </summary>
    private bool bServerHasBeenDirtyOnce;
    private Coroutine serverSyncUpdateCoroutine;
    private Collider[] colliders;

    protected override void Awake()
    {
        base.Awake();
        initalHealth = currentVisualHealth = health;
        if (particlesParent)
        {
            initalScale = particlesParent.localScale;
        }
    }
    
    private void OnEnable()
    {
        WobblyNetworkManager.onServerPlayerConnected += OnServerPlayerConnected;
        // OnEnable runs on every re-enable, so the fire restarts then if health is left.
        if (bPlayOnAwake && health > 0 && fireParticle)
        {
            fireParticle.Play();
        }
    }
    private void OnDisable()
    {
        WobblyNetworkManager.onServerPlayerConnected -= OnServerPlayerConnected;
    }
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_HEALTH = networkObject.RegisterRPC(ClientSetHealth, RPCValidateMask.Server);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        colliders = GetComponentsInChildren<Collider>();
        // A fire that isn't burning at start has its colliders off until StartFire turns them on.
        if (!fireParticle.IsPlaying())
        {
            SetCollidersEnabled(false);
        }
    }
    private void OnParticleCollision(GameObject other)
    {
        if (networkObject == null || !networkObject.IsServer()) return;
        IWaterDamage waterDamage = other.GetComponentElseParent<IWaterDamage>();
        if (waterDamage != null)
        {
            if (fireParticle && fireParticle.IsPlaying())
            {
                // Damage counts only while the fire is playing.
                SetHealth(health - waterDamage.GetBurningDamage());
            }
        }
    }
    private void SetCollidersEnabled(bool bEnabled)
    {
        for (int i = 0; i < colliders.Length; ++i)
        {
            colliders[i].enabled = bEnabled;
        }
    }
    private void OnServerPlayerConnected(HawkConnection connection)
    {
        if (networkObject != null && bServerHasBeenDirtyOnce)
        {
            // Sent only to the new connection.
            networkObject.SendRPC(RPC_CLIENT_SET_HEALTH, connection, flameUpdate.SerializeNonAlloc());
        }
    }
    public void StartFire()
    {
        SetCollidersEnabled(true);
        // Turns the colliders on first so the relit fire can be hit again.
        SetHealth(initalHealth);
    }
    public void StopFire()
    {
        SetHealth(0);
    }
    private void SetHealth(float health)
    {
        if (networkObject == null || !networkObject.IsServer()) return;
        // A negative result is clamped to zero, so a hit larger than the remaining health puts
        // the fire out.
        if (health < 0)
        {
            health = 0;
        }
        // For example, health 60 against a starting 100 gives 0.6, and ClientSetHealth turns that
        // back into 60.
        flameUpdate.healthInput = health / initalHealth;
        bServerHasBeenDirtyOnce = true;
        bFlameUpdateDirty = true;
        // Only one sync coroutine runs at a time; it ends itself after an idle interval and is
        // restarted here.
        if (serverSyncUpdateCoroutine == null)
        {
            serverSyncUpdateCoroutine = StartCoroutine(ServerSyncHealth());
        }
        SetHealth_Internal(health);
    }
    private void SetHealth_Internal(float health)
    {
        this.health = health;
        if (healthSmoothCoroutine != null)
        {
            StopCoroutine(healthSmoothCoroutine);
            healthSmoothCoroutine = null;
        }
        if (healthSmoothCoroutine == null)
        {
            healthSmoothCoroutine = StartCoroutine(HealthSmooth());
        }
    }
    private IEnumerator ServerSyncHealth()
    {
        // Starting at 0 makes the first send happen on the first frame once Time.time is at least
        // 0.1.
        float time = 0;
        while (true)
        {
            yield return null;
            if (Time.time - time >= ServerSyncUpdateInterval)
            {
                // An interval with no change ends the loop.
                if (!bFlameUpdateDirty)
                {
                    break;
                }
                else
                {
                    time = Time.time;
                    bFlameUpdateDirty = false;
                    networkObject.SendRPCUnreliable(RPC_CLIENT_SET_HEALTH, RPCRecievers.Others, flameUpdate.SerializeNonAlloc());
                }
            }
        }
        serverSyncUpdateCoroutine = null;
    }
    private IEnumerator HealthSmooth()
    {
        // Playing at the start of every smoothing pass is what relights the fire after StartFire.
        if (fireParticle)
        {
            fireParticle.Play();
        }
        // Eases until the visual value is within 0.1 of the target. The factor deltaTime*10 closes
        // about a sixth of the gap per frame at 60 fps, so going from 100 to 60 the first frame
        // reaches about 93.3.
        while (Mathf.Abs(currentVisualHealth - health) > ServerSyncUpdateInterval)
        {
            yield return null;
            if (fizzleParticle)
            {
                // Fizzle plays while the visual value shrinks toward the target and stops while it
                // grows.
                if (currentVisualHealth >= health)
                {
                    if (!fizzleParticle.IsPlaying())
                    {
                        fizzleParticle.Play();
                    }
                }
                else
                {
                    if (fizzleParticle.IsPlaying())
                    {
                        fizzleParticle.Stop();
                    }
                }
            }
            currentVisualHealth = Mathf.Lerp(currentVisualHealth, health, Time.deltaTime * Smooth);
            if (particlesParent)
            {
                // For example, visual health 50 of 100 gives half the starting scale.
                Vector3 scale = initalScale * (currentVisualHealth / initalHealth);
                particlesParent.transform.localScale = scale;
            }
        }
        if (fizzleParticle)
        {
            fizzleParticle.Stop();
        }
        healthSmoothCoroutine = null;
        // The same 0.1 tolerance decides that the fire is out.
        if (health <= ServerSyncUpdateInterval)
        {
            health = 0;
            if (fireParticle)
            {
                fireParticle.Stop();
            }
            SetCollidersEnabled(false);
            onTakenOut?.Invoke(this);
            if (networkObject != null && networkObject.IsServer())
            {
                // The server keeps the coroutine running until either particle is no longer alive.
                // healthSmoothCoroutine is already cleared, so a new SetHealth starts a fresh one.
                while (fireParticle && fireParticle.IsAlive() && fizzleParticle && fizzleParticle.IsAlive())
                {
                    yield return null;
                }
            }
        }
    }
    private void ClientSetHealth(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer()) return;
        // Deserializes into the shared flameUpdate field, so a client keeps the last fraction it
        // received.
        reader.ReadBytesAndSize().Deserialize(ref flameUpdate);
        SetHealth_Internal(flameUpdate.healthInput * initalHealth);
    }
    public void Explode(ExplodeData data)
    {
        if (data.explodeGameObject)
        {
            // Looks only at the exploding object itself, while OnParticleCollision uses
            // GetComponentElseParent. On a client, SetHealth ignores the result.
            IWaterDamage waterDamage = data.explodeGameObject.GetComponent<IWaterDamage>();
            if (waterDamage != null)
            {
                if (fireParticle && fireParticle.IsPlaying())
                {
                    SetHealth(health - waterDamage.GetBurningDamage());
                }
            }
        }
    }
}
