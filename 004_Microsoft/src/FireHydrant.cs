/*
 * Breakable hydrant that the server breaks when something hits it hard enough or it is exploded.
 * The server then tells every peer to hide the top half and runs a 15 second water fountain.
 * Breaking and the fountain are applied only through RPCs from the host: ClientDestroyed sets
 * bDestroyed on every peer, and ClientStartStopParticle creates or tears down the particle. The
 * fountain start is buffered so peers joining during those 15 seconds also see it, and the buffer
 * is cleared once it stops.
 */
using HawkNetworking;
using ModWobblyLife;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class FireHydrant : HawkNetworkBehaviour, IExplode, IModExplode, IFenceBatchable, IVehicleDamageOverride, IDestructable
{
    #region RPCS

    private byte RPC_CLIENT_DESTROYED;
    private byte RPC_CLIENT_START_STOP_PARTICLE;

    #endregion

    private const float BrakeForce = 100.0f;
    private const float WaterFountainLife = 15.0f;

    [SerializeField]
    private BaseParticle waterFountainParticlePrefab;

    [SerializeField]
    private GameObject topHalfHydrant;

    [SerializeField]
    private Transform particleTransform;

    [SerializeField]
    private FenceBatcher fenceBatcher;

    /// <summary>
    /// Set only in ClientDestroyed. The server receives that RPC as well, so later hits and
    /// explosions are ignored there too.
    /// </summary>
    private bool bDestroyed;

    private BaseParticle particleInstance;

    #region Init

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_DESTROYED = networkObject.RegisterRPC(ClientDestroyed);
        RPC_CLIENT_START_STOP_PARTICLE = networkObject.RegisterRPC(ClientStartStopParticle);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }
    
    #endregion

    private void BrakeFireHydrant()
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer() || bDestroyed)
            return;

        networkObject.SendRPC(RPC_CLIENT_DESTROYED, true, RPCRecievers.All);
        StartCoroutine(WaterFountainLifeEnumerator());
    }

    private IEnumerator WaterFountainLifeEnumerator()
    {
        // AllBuffered replays the start to peers who connect while the fountain is running.
        networkObject.SendRPC(RPC_CLIENT_START_STOP_PARTICLE, true, RPCRecievers.AllBuffered, true);

        yield return new WaitForSeconds(WaterFountainLife);

        networkObject.SendRPC(RPC_CLIENT_START_STOP_PARTICLE, RPCRecievers.All, false);
        // Clearing the buffer keeps later joiners from starting a fountain that has already ended.
        networkObject.ClearBuffered(RPC_CLIENT_START_STOP_PARTICLE);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (bDestroyed)
            return;

        if (collision.rigidbody)
        {
            // Breaks when the relative speed times the other body's mass reaches 100. A 1000 kg
            // car at 0.1 m/s reaches it; a 50 kg body at 1.5 m/s gives 75 and does not.
            if (collision.relativeVelocity.magnitude * collision.rigidbody.mass >= BrakeForce)
            {
                PlayerVehicleMovement playerVehicle = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();
                if (playerVehicle)
                {
                    playerVehicle.ApplyPreviousVelocity();
                }
                BrakeFireHydrant();
            }
        }
    }

    public void Explode(ExplodeData data)
    {
        BrakeFireHydrant();
    }
    
    #region RPCS

    private void ClientStartStopParticle(HawkNetReader reader, HawkRPCInfo info)
    {
        // Messages from anyone but the host are ignored.
        if (!info.sender.IsHost)
            return;

        if (reader.ReadBoolean())
        {
            // The null check makes a repeated start message harmless: only one fountain instance
            // exists.
            if (!particleInstance)
            {
                particleInstance = Instantiate(waterFountainParticlePrefab, particleTransform, true);
                particleInstance.transform.localPosition = Vector3.zero;
                particleInstance.transform.localRotation = Quaternion.identity;
                particleInstance.Play();
            }
        }
        else
        {
            if (particleInstance)
            {
                particleInstance.Stop();
                // The particle is stopped first and destroyed after its longest duration, so
                // particles already emitted can finish.
                Destroy(particleInstance.gameObject, particleInstance.GetLongestDuration());
                particleInstance = null;
            }
        }
    }

    private void ClientDestroyed(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        if (topHalfHydrant)
        {
            topHalfHydrant.SetActive(false);
        }

        if (fenceBatcher)
        {
            fenceBatcher.Recombine();
        }

        bDestroyed = true;
    }
    
    #endregion

    /// <summary>
    /// The fence batcher is exposed through IFenceBatchable, and ClientDestroyed calls Recombine on
    /// it after hiding the top half.
    /// </summary>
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
        return true;
    }

    public GameObject GetGameObject()
    {
        return this.gameObject;
    }

    public short GetVehicleDamageOverride()
    {
        // Reports 0 through IVehicleDamageOverride for every vehicle hit.
        return 0;
    }
}
