/*
 * Machine that dispenses a scoop copying the ice cream shown on its own renderer. Use on the
 * server sets bInUse and broadcasts so every receiver plays the "tUse" animation. Animation_Spawn
 * on the server spawns the scoop prefab, copies the machine renderer's data onto it, then
 * broadcasts a sound RPC. Animation_End clears bInUse. A Use arriving before the animation ends is
 * ignored.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class IceCreamMachine : HawkNetworkBehaviour
{
    [SerializeField]
    private IceCreamScoopRenderer iceCreamRenderer;    
    [SerializeField]
    private Transform iceCreamSpawnPoint;
    [SerializeField]
    private GameObject iceCreamScoopPrefab;
    [SerializeField]
    private Animator animator;
    [SerializeField]
    [EventRef]
    private string iceCreamSpawnedSound = "event:/Objects/IceCreamJob/Objects_IceCreamJob_ScoopaTron";
    [SerializeField]
    private SoundRoomData soundRoom;

    private byte RPC_CLIENT_ON_ICE_CREAM_SPAWNED;
    private byte RPC_CLIENT_ON_USE;

    private bool bInUse; 

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_ICE_CREAM_SPAWNED = networkObject.RegisterRPC(ClientOnIceCreamSpawned);
        RPC_CLIENT_ON_USE = networkObject.RegisterRPC(ClientOnUse);
    }

    public void Use()
    {
        // The in-use check sits on the server only, so one Use leads to a single animation and
        // spawn on all peers.
        if (networkObject is null || !networkObject.IsServer() || bInUse)
            return;
        bInUse = true;

        networkObject.SendRPC(RPC_CLIENT_ON_USE, RPCRecievers.All);
    }

    private void Animation_Spawn()
    {
        if (networkObject is null || !networkObject.IsServer())
            return;

        // All three references are needed. If one is missing, no scoop spawns and no sound plays,
        // but Animation_End still frees the machine.
        if (iceCreamScoopPrefab && iceCreamSpawnPoint && iceCreamRenderer)
        {
            NetworkPrefab.SpawnNetworkPrefab(iceCreamScoopPrefab, networkBehaviour =>
            {
                if (networkBehaviour)
                {
                    IceCreamScoopRenderer newRenderer = networkBehaviour.GetComponent<IceCreamScoopRenderer>();
                    if (newRenderer)
                    {
                        // Copies the data from the machine's display renderer. The meaning of the
                        // false argument is not shown here.
                        newRenderer.SetIceCreamData(iceCreamRenderer, false);
                    }

                    // Sent only when the spawn callback gets a live object, so a spawn that does
                    // not complete plays no sound.
                    networkObject.SendRPC(RPC_CLIENT_ON_ICE_CREAM_SPAWNED, RPCRecievers.All);
                }
            }, iceCreamSpawnPoint.position, iceCreamSpawnPoint.rotation);
        }
    }

    private void Animation_End()
    {
        bInUse = false;
    }

    private void ClientOnIceCreamSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(iceCreamSpawnedSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, iceCreamSpawnedSound, transform.position);
        }
    }

    private void ClientOnUse(HawkNetReader reader, HawkRPCInfo info)
    {
        if (animator)
        {
            animator.SetTrigger("tUse");
        }
    }
}
