/*
 * Breaks an object apart on a hard hit. Awake hooks RegisterRPCs and NetworkStart into the
 * required HawkNetworkBehaviour's callbacks, and the object is captured there. When the relative
 * collision speed reaches the threshold, the server breaks the object once. It tells the other
 * peers, schedules a destroy after one second, hides the object and spawns the particle.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent, RequireComponent(typeof(HawkNetworkBehaviour))]
public class ImpactBreak : MonoBehaviour
{
    /// <summary>
    /// Compared with the relative velocity magnitude. For example, a hit at 12.9 leaves the object
    /// intact, and a hit at 13 breaks it.
    /// </summary>
    private const float Impact = 13f;

    private byte RPC_CLIENT_BREAK;

    [SerializeField]
    private BaseParticle particlePrefab;
    [SerializeField]
    private Transform particleSpawn;

    private HawkNetworkObject networkObject;
    private bool bBreaked;

    private void Awake()
    {
        HawkNetworkBehaviour networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
            networkBehaviour.networkStart.AddCallback(NetworkStart);
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_BREAK = networkObject.RegisterRPC(ClientBreak);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void Break()
    {
        // Clients and repeat hits stop here, so only the server decides, and only once.
        if (networkObject == null || !networkObject.IsServer() || bBreaked)
        {
            return;
        }
        bBreaked = true;
        networkObject.SendRPC(RPC_CLIENT_BREAK, RPCRecievers.Others);
        networkObject.Destroy(1f);
        Break_Internal();
    }

    private void Break_Internal()
    {
        // Deactivating the object also stops further OnCollisionEnter calls on this peer.
        gameObject.SetActive(false);
        if (particlePrefab)
        {
            if (!particleSpawn)
            {
                // Falls back to this transform and keeps it for later breaks.
                particleSpawn = transform;
            }
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(particlePrefab, particleSpawn.position, particleSpawn.rotation, 1f, SoundRoom.None);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.relativeVelocity.magnitude >= Impact)
        {
            Break();
        }
    }

    private void ClientBreak(HawkNetReader reader, HawkRPCInfo info)
    {
        // Keeps the server from playing the effect twice in case it also receives the RPC.
        if (networkObject.IsServer())
        {
            return;
        }
        Break_Internal();
    }
}
