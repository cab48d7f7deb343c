/*
 * Server-side destructible snowman. A hard enough collision, or particles from anything with
 * IWaterDamage, tries to destroy it. Destruction needs a credited player, found through a vehicle
 * driver, the object's last grabber or the first grabber in its GrabStat. It then spawns a
 * networked head prefab, and once that spawn reports an instance, the server marks it destroyed,
 * plays the particle, hides the body and sends an RPC. Clients use that RPC to add one to the
 * destroyer's SnowmanDestroyed stat and to hide their copy once the head exists.
 */
using HawkNetworking;
using UnityEngine;

public class Snowman : StaticObject, IVehicleDamageOverride
{
    /// <summary>
    /// Used both as the collision-impact threshold and as the argument to networkObject.Destroy.
    /// </summary>
    private const float DestroyImpact = 1f;

    [SerializeField]
    private GameObject snowManHeadPrefab;
    [SerializeField]
    private Transform snowManHead;
    [SerializeField]
    private BaseParticle snowManParticle;

    /// <summary>
    /// Set only inside the spawn callback, so an earlier collision that finds no destroyer does not
    /// lock out later attempts.
    /// </summary>
    private bool bDestroyed = false;

    private byte RPC_CLIENT_ON_SNOW_MAN_DESTROYED;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_SNOW_MAN_DESTROYED = networkObject.RegisterRPC(ClientOnSnowManDestoryed);
    }

    private void OnCollisionEnter(Collision collision)
    {
        // This is just a server thing
        if (networkObject == null || !networkObject.IsServer() || !gameObject.activeInHierarchy)
        {
            return;
        }

        if (collision.rigidbody)
        {
            // Relative speed times the other body's mass. For example, a 0.5 kg object at 3 m/s
            // gives 1.5 and destroys it, while at 1.5 m/s it gives 0.75 and does not.
            float impact = collision.relativeVelocity.magnitude * collision.rigidbody.mass;
            if (impact >= DestroyImpact)
            {
                PlayerVehicleMovement movement = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();

                if (movement)
                {
                    // When a vehicle is the cause, its previous velocity is restored before the
                    // snowman is removed.
                    movement.ApplyPreviousVelocity();
                }

                DestroySnowman(collision);
            }
        }
    }

    private void OnParticleCollision(GameObject other)
    {
        // This is just a server thing
        if (networkObject == null || !networkObject.IsServer() || !gameObject.activeInHierarchy)
        {
            return;
        }

        // Cheach for collision
        IWaterDamage waterDamage = other.GetComponentElseParent<IWaterDamage>();
        if (waterDamage != null)
        {
            DestroySnowman_Internal(other);
        }
    }

    private void DestroySnowman(Collision collision)
    {
        DestroySnowman_Internal(collision.gameObject);
    }

    private void DestroySnowman_Internal(GameObject collisionGameObject)
    {
        // Destory
        if (bDestroyed)
        {
            return;
        }

        // Attempt to grab the destoryer
        PlayerController destroyer = null;

        // Check vehicle destory
        PlayerVehicle playerVehicle = collisionGameObject.GetComponentElseParent<PlayerVehicle>();

        if (playerVehicle)
        {
            destroyer = playerVehicle.GetDriverPlayerController();
        }

        // Check dynamic object grab
        if (!destroyer)
        {
            DynamicObject dynamicObject = collisionGameObject.GetComponentElseParent<DynamicObject>();

            if (dynamicObject)
            {
                destroyer = dynamicObject.GetLastGrabber();
            }
        }

        // Check grab stat
        if (!destroyer)
        {
            GrabStat grabStat = collisionGameObject.GetComponentElseParent<GrabStat>();

            if (grabStat)
            {
                PlayerCharacter character = grabStat.GetFirstGrabber();

                if (character)
                {
                    destroyer = character.GetPlayerController();
                }
            }
        }

        // With no credited player, or no head prefab or anchor, nothing happens and the snowman
        // stays.
        if (destroyer && snowManHeadPrefab && snowManHead)
        {
            NetworkPrefab.SpawnNetworkPrefab(snowManHeadPrefab, (HawkNetworkBehaviour snowManHeadInstance) =>
            {
                if (snowManHeadInstance)
                {
                    bDestroyed = true;

                    // All server-side state changes wait for the spawned head, so the RPC can
                    // carry the head's network ID.
                    networkObject.Destroy(DestroyImpact);

                    if (snowManParticle)
                    {
                        snowManParticle.PlayAndDestroy();
                    }

                    gameObject.SetActive(false);

                    // Payload order is destroyer ID, then head ID; the client handler reads them
                    // in the same order.
                    networkObject.SendRPC(RPC_CLIENT_ON_SNOW_MAN_DESTROYED, RPCRecievers.All, destroyer.networkObject.GetNetworkID(), snowManHeadInstance.networkObject.GetNetworkID());
                }
            }, snowManHead.position, snowManHead.rotation, null, true, true);
        }
    }

    private void ClientOnSnowManDestoryed(HawkNetReader reader, HawkRPCInfo info)
    {
        uint destroyerNetId = reader.ReadUInt32();

        PlayerController destroyer = GameInstance.Instance.GetPlayerControllerByNetworkID(destroyerNetId);
        // Only the destroyer's own machine updates the stat, which is a ushort incremented by one.
        if (destroyer && destroyer.IsLocal())
        {
            PlayerControllerUnlocker unlocker = destroyer.GetPlayerControllerUnlocker();
            if (unlocker)
            {
                // +1 to snowmen destroyed
                ushort statValue = unlocker.GetWobblyStat(WobblyPlayerStat.SnowmanDestroyed);
                statValue++;

                unlocker.SetWobblyStat(WobblyPlayerStat.SnowmanDestroyed, statValue);
            }
        }

        // Destory Client
        if (!networkObject.IsServer())
        {
            uint headNetworkId = reader.ReadUInt32();

            // Clients wait until the head object exists before hiding the snowman, so the body and
            // head don't both vanish at once.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(headNetworkId, (HawkNetworkBehaviour object_) =>
            {
                if (snowManParticle)
                {
                    snowManParticle.PlayAndDestroy();
                }
                gameObject.SetActive(false);
            }));
        }
    }

    /// <summary>
    /// Returns zero as this object's vehicle damage override.
    /// </summary>
    public short GetVehicleDamageOverride()
    {
        return 0;
    }
}
