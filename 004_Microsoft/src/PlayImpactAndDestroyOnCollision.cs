/*
 * Makes a networked object burst on its first collision once it has existed for half a second. The
 * server broadcasts a splat that plays a particle and hides the object on every peer, then
 * destroys the network object a second later.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayImpactAndDestroyOnCollision : HawkNetworkSubBehaviour
{
    [SerializeField]
    private BaseParticle baseParticlePrefab;
    [SerializeField]
    private Transform overrideParticleTransform;
    private float time;
    private byte RPC_CLIENT_SPLAT;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SPLAT = networkObject.RegisterRPC(ClientSplat);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Network start time; collisions in the first 0.5 s after it are ignored.
        time = Time.time;
    }

    private void Splat()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SPLAT, RPCRecievers.All);
            networkObject.Destroy(1.0f);
        }
    }

    private void ClientSplat(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!overrideParticleTransform)
        {
            // Falls back to this object's own transform for the particle position and rotation.
            overrideParticleTransform = transform;
        }
        if (baseParticlePrefab)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(baseParticlePrefab, overrideParticleTransform.position, overrideParticleTransform.rotation, 1.0f);
        }
        // Hidden at once, while the server's networked destroy removes the object one second
        // later.
        gameObject.SetActive(false);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (Time.time - time >= 0.5f)
        {
            Splat();
        }
    }
}
