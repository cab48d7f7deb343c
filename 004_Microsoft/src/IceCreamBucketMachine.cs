/*
 * Spawns bucket prefabs at a spawn point through the required DynamicObjectLimitSpawner, then has
 * every receiver play a spawn sound. Use acts only on the server and only when both prefab and
 * spawn point are assigned. limitSpawner is fetched in NetworkStart, so Use depends on network
 * start having run first.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(DynamicObjectLimitSpawner))]
public class IceCreamBucketMachine : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_ON_BUCKET_SPAWNED;

    [SerializeField]
    private GameObject bucketPrefab;
    [SerializeField]
    private Transform spawnTransform;
    [SerializeField]
    [EventRef]
    private string bucketSpawnedSound = "event:/Objects/IceCreamJob/Objects_IceCreamJob_ConeOMatic";
    [SerializeField]
    private SoundRoomData soundRoom;

    private DynamicObjectLimitSpawner limitSpawner;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_BUCKET_SPAWNED = networkObject.RegisterRPC(ClientOnBucketSpawned);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        limitSpawner = GetComponent<DynamicObjectLimitSpawner>();
    }

    public void Use()
    {
        if (networkObject is null || !networkObject.IsServer())
            return;

        if (!spawnTransform || !bucketPrefab)
            return;

        // The RPC goes out only when the callback receives a live object, so a spawn the limit
        // spawner does not complete plays no sound.
        limitSpawner.ServerSpawn(bucketPrefab, x=> {
            if (x)
            {
                networkObject.SendRPC(RPC_CLIENT_ON_BUCKET_SPAWNED, RPCRecievers.All);
            }
        }, spawnTransform.position, spawnTransform.rotation);
    }

    private void ClientOnBucketSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        // An empty event path turns the sound off without removing the RPC.
        if (!string.IsNullOrEmpty(bucketSpawnedSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, bucketSpawnedSound, transform.position);
        }
    }
}
