/*
 * Keeps a networked health value for a vehicle. Only the server applies damage from collisions and
 * explosions, clamps it at zero and sends each new value to the other peers, which accept health
 * and reset RPCs only from the host. Every health change, local or received, runs OnHealthUpdated,
 * which maps health to a RoadDestructableStage and calls the stage hook only when the stage
 * changes. Subclasses react through empty virtual hooks for reset, crash, enable and replacement.
 * When the world object is swapped for a replacement, health carries over to the replacement's
 * component.
 */
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

public class PlayerVehicleDestructable : HawkNetworkSubBehaviour, IExplode, IModExplode
{
    /// <summary>
    /// Scales every accepted hit in ServerDamage; at 1.0 a hit of 7 still removes 7 health.
    /// </summary>
    private const float DamageMul = 1.0f;
    /// <summary>
    /// Minimum seconds between accepted hits, used separately for crash detection (crashTime) and
    /// for applying damage (damageTime).
    /// </summary>
    private const float CrashInterval = 0.5f;
    /// <summary>
    /// Cap on a single hit when ServerDamage runs with bLimit, as collisions do; explosions pass no
    /// limit.
    /// </summary>
    private const short MaxDamage = 10;

    /// <summary>
    /// Shared by all instances and built on the first Awake: every layer except Ragdoll and
    /// DynamicObject, so hits from those two layers are ignored.
    /// </summary>
    private static int CrashMask = 0;

    [SerializeField]
    private short vehicleInitalHealth = 100;

    private byte RPC_CLIENT_UPDATE_HEALTH;
    private byte RPC_CLIENT_RESET_VEHICLE;
    /// <summary>
    /// Authoritative on the server; on clients it holds the last value received from the host.
    /// </summary>
    private short vehicleHealth;
    private PlayerVehicle vehicle;
    private float damageTime;
    private float crashTime;

    /// <summary>
    /// Mirrors PlayerVehicle.IsIndestructable through the onIndestructableChanged event; while set,
    /// ServerDamage ignores all damage.
    /// </summary>
    private bool bIsIndestructable = false;

    private PlayerVehicleMovement movement;

    /// <summary>
    /// Starts at Fine and is compared with the new stage on every health update, so the stage hook
    /// fires only on transitions.
    /// </summary>
    protected RoadDestructableStage currentDestructableStage = RoadDestructableStage.Fine;

    protected virtual void Awake()
    {
        vehicleHealth = vehicleInitalHealth;

        if (CrashMask == 0)
        {
            CrashMask = ~LayerMask.GetMask("Ragdoll", "DynamicObject");
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // These ids must be registered before ServerResetVehicle or ServerSendHealth sends with
        // them.
        RPC_CLIENT_UPDATE_HEALTH = networkObject.RegisterRPC(ClientUpdateHealth);
        RPC_CLIENT_RESET_VEHICLE = networkObject.RegisterRPC(ClientResetVehicle);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        vehicle = GetComponent<PlayerVehicle>();
        vehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
        vehicle.onIndestructableChanged += OnIndestructableChanged;
        bIsIndestructable = vehicle.IsIndestructable();

        movement = GetComponent<PlayerVehicleMovement>();

        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if(worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
    }
    /// <summary>
    /// Runs on the object being replaced: the subclass hook runs before health is copied, then the
    /// replacement sends the copied value to peers and updates its own stage.
    /// </summary>
    void OnReplacement(HawkNetworkObject replacementObject)
    {
        PlayerVehicleDestructable destructable = replacementObject.GetNetworkBehaviour().GetComponent<PlayerVehicleDestructable>();
        if (destructable)
        {
            OnVehicleReplacement(destructable);

            destructable.vehicleHealth = vehicleHealth;
            destructable.ServerSendHealth();
            destructable.OnHealthUpdated(vehicleHealth);
        }
    }
    protected virtual void OnVehicleReplacement(PlayerVehicleDestructable replacement)
    {
    }
    void OnIndestructableChanged(PlayerVehicle playerVehicle, bool bIsIndestructable)
    {
        this.bIsIndestructable = bIsIndestructable;

        // Turning indestructible on the server also restores full health and resets the vehicle on
        // all peers; turning destructible again leaves health as it is.
        if (bIsIndestructable)
        {
            if (networkObject != null && networkObject.IsServer())
            {
                ServerResetVehicle();
            }
        }
    }
    protected virtual void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {

    }
    protected virtual void OnHealthUpdated(short health)
    {
        UpdateDestructionStage(health);
    }

    /// <summary>
    /// The server resets locally first, then tells the other peers to reset. It sends the restored
    /// health with the buffered receiver option, which the reset RPC does not use, and finally
    /// updates the local stage.
    /// </summary>
    public void ServerResetVehicle()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        vehicleHealth = vehicleInitalHealth;
        ResetVehicle();
        networkObject.SendRPC(RPC_CLIENT_RESET_VEHICLE, RPCRecievers.Others);
        networkObject.SendRPC(RPC_CLIENT_UPDATE_HEALTH, true, RPCRecievers.OthersBuffered, vehicleHealth);
        OnHealthUpdated(vehicleHealth);
    }
    void ResetVehicle()
    {
        OnResetVehicle();
    }
    protected virtual void OnResetVehicle()
    {

    }
    /// <summary>
    /// Above 75 is Fine, 51 to 75 MinorDamaged, 31 to 50 Damaged, 1 to 30 VeryDamaged, and 0 or
    /// below Destroyed. For example, a drop from 80 to 70 moves Fine to MinorDamaged and fires the
    /// hook once, while a further drop to 60 fires nothing.
    /// </summary>
    void UpdateDestructionStage(short health)
    {
        RoadDestructableStage lastDestructableStage = currentDestructableStage;

        if (health > 75)
        {
            currentDestructableStage = RoadDestructableStage.Fine;
        }
        else if (health <= 75 && health > 50)
        {
            currentDestructableStage = RoadDestructableStage.MinorDamaged;
        }
        else if (health <= 50 && health > 30)
        {
            currentDestructableStage = RoadDestructableStage.Damaged;
        }
        else if (health <= 30 && health > 0)
        {
            currentDestructableStage = RoadDestructableStage.VeryDamaged;
        }
        else
        {
            currentDestructableStage = RoadDestructableStage.Destroyed;
        }

        if (lastDestructableStage != currentDestructableStage)
        {
            OnUpdatedDestructionStage(currentDestructableStage);
        }
    }
    protected virtual void OnUpdatedDestructionStage(RoadDestructableStage stage)
    {

    }

    /// <summary>
    /// Explosion damage is the force CalculateForce gives for this transform, truncated to short,
    /// with no cap and no wait for the crash interval.
    /// </summary>
    public void Explode(ExplodeData data)
    {
        float damage = data.CalculateForce(transform);
        ServerDamage((short)damage, false, true);
    }

    /// <summary>
    /// Runs only on the server, and damage of zero or less does nothing. With bLimit the hit is
    /// capped at MaxDamage, and unless bForceSend is set, a hit within CrashInterval of the last
    /// accepted one is dropped. For example, at health 100 a limited hit of 14 becomes 10 and
    /// leaves 90, and a second hit 0.3 s later is discarded.
    /// </summary>
    public void ServerDamage(short damage, bool bLimit = true, bool bForceSend = false)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bIsIndestructable)
        {
            return;
        }

        if (damage > 0)
        {
            if (bLimit)
            {
                damage = (short)Mathf.Clamp(damage, 0, MaxDamage);
            }

            if (bForceSend || Time.time - damageTime >= CrashInterval)
            {
                damageTime = Time.time;
                damage = (short)(damage * DamageMul);
                vehicleHealth -= damage;
                // Health stops at zero, so a hit larger than the remaining health does not go
                // negative and the stage lands on Destroyed.
                vehicleHealth = (short)Mathf.Clamp(vehicleHealth, 0, short.MaxValue);
                OnHealthUpdated(vehicleHealth);
                ServerSendHealth();
            }
        }
    }
    private void ServerSendHealth()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_UPDATE_HEALTH, true, RPCRecievers.OthersBuffered, vehicleHealth);
    }
    protected virtual void OnCrashEvent(float impact)
    {

    }
    /// <summary>
    /// Runs on every peer, but only the server's ServerDamage calls take effect.
    /// </summary>
    protected virtual void OnCollisionEnter(Collision collision)
    {
        // Skips hits from inactive objects, excluded layers, this vehicle's own child colliders
        // and anything under a DynamicObject, and skips all hits when no PlayerVehicleMovement is
        // present.
        if (!collision.collider.gameObject.activeInHierarchy)
        {
            return;
        }

        if ((CrashMask & (1 << collision.gameObject.layer)) == 0)
        {
            return;
        }

        if (collision.contactCount > 0 && !collision.collider.transform.IsChildOf(transform) && movement)
        {
            if(collision.collider.GetComponentInParent<DynamicObject>())
            {
                return;
            }

            // Relative speed serves as the impact force; below 1 the hit is ignored.
            float impactForce = collision.relativeVelocity.magnitude;
            if (impactForce >= 1.0f)
            {
                Vector3 normal = collision.relativeVelocity.normalized;
                ContactPoint contact = collision.GetContact(0);

                // Counts only hits where the relative velocity points within about 60 degrees of
                // the contact normal (dot product at least 0.5), so glancing scrapes deal no
                // damage.
                if (Vector3.Dot(normal, contact.normal) >= 0.5f)
                {
                    // An accepted crash blocks further crash handling for 0.5 s, even if the
                    // damage itself is then dropped by the damage interval.
                    if (Time.time - crashTime >= CrashInterval)
                    {
                        crashTime = Time.time;

                        PlayerVehicleDestructable destructable = contact.otherCollider.GetComponentElseParent<PlayerVehicleDestructable>();
                        // Vehicle against vehicle: the other takes the full impact and this one
                        // takes half, each capped at 10. For example, an impact of 14.6 gives 10
                        // to the other and 7 here.
                        if (destructable)
                        {
                            destructable.ServerDamage((short)impactForce, true);
                            ServerDamage((short)(impactForce * 0.5f), true);
                        }
                        else
                        {
                            IVehicleDamageOverride damageOverride = collision.collider.GetComponentElseParent<IVehicleDamageOverride>();
                            if (damageOverride != null)
                            {
                                // A hit object that implements IVehicleDamageOverride sets a fixed
                                // damage that is not capped at MaxDamage.
                                ServerDamage(damageOverride.GetVehicleDamageOverride(), false);
                            }
                            else
                            {
                                ServerDamage((short)impactForce, true);
                            }
                        }

                        // Fires for every accepted crash, whether or not damage was applied.
                        OnCrashEvent(impactForce);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ignores messages from any sender but the host and runs only the local reset hook; health
    /// arrives in its own RPC.
    /// </summary>
    private void ClientResetVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        ResetVehicle();
    }
    private void ClientUpdateHealth(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        // Reads the Int16 the server writes for health and updates the local stage.
        vehicleHealth = reader.ReadInt16();
        OnHealthUpdated(vehicleHealth);
    }
    public short GetHealth()
    {
        return vehicleHealth;
    }
}
