/*
 * Runs a research balloon that the server pops when the first non-trigger collider enters its pop
 * trigger. Popping spawns one randomly chosen research prefab at the spawn transform and reports
 * it through onServerResearchSpawned. It then tells all peers to play the pop effect and hide the
 * balloon, and destroys the network object after one second. Only the server listens to the
 * trigger.
 */
using HawkNetworking;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WeatherResearchBalloon : HawkNetworkBehaviour
{
    [SerializeField]
    private ColliderTriggerEvent popTrigger;

    [SerializeField]
    private Transform researchSpawnTransform;

    [SerializeField]
    private AssetReference[] researchPrefabs;

    [SerializeField]
    private BaseParticleInstance popParticleInstance;

    /// <summary>
    /// This is set in the pop RPC handler and checked before popping again.
    /// </summary>
    private bool bPopped;

    public Action<WeatherResearchBalloon, WeatherResearchDynamic> onServerResearchSpawned;
    /// <summary>
    /// This value is passed to SpawnNetworkPrefab. Change it through the setter before the pop.
    /// </summary>
    private bool bSpawnResearchUsingChunkSystem = true;
    private byte RPC_CLIENT_POP;


    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_POP = networkObject.RegisterRPC(ClientPop, RPCValidateMask.Server);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            popTrigger.onTriggerEnter.AddListener(OnPopTriggerEnter);
        }
    }

    private void OnPopTriggerEnter(ColliderTriggerEvent arg0, Collider collider)
    {
        if(collider.isTrigger)
        {
            return;
        }

        if(bPopped)
        {
            return;
        }

        ServerPop();
    }

    private void ServerPop()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if(bPopped)
        {
            return;
        }

        // The integer Range excludes its upper bound, e.g. three prefabs give index 0, 1 or 2.
        int sectionIndex = UnityEngine.Random.Range(0, researchPrefabs.Length);
        if (researchSpawnTransform && researchPrefabs[sectionIndex].RuntimeKeyIsValid())
        {
            NetworkPrefab.SpawnNetworkPrefab(researchPrefabs[sectionIndex], (HawkNetworkBehaviour x) =>
            {
                // The spawn result arrives in this callback. A spawned object without
                // WeatherResearchDynamic is destroyed instead of being reported.
                if (x)
                {
                    WeatherResearchDynamic dynamic = x.GetComponent<WeatherResearchDynamic>();
                    if (dynamic)
                    {
                        onServerResearchSpawned?.Invoke(this, dynamic);
                    }
                    else
                    {
                        x.networkObject.Destroy();
                    }
                }
            },
            researchSpawnTransform.position, researchSpawnTransform.rotation, null, bSpawnResearchUsingChunkSystem, true, false, true);
        }

        // The pop message and delayed destroy happen even when no prefab was spawned.
        networkObject.SendRPC(RPC_CLIENT_POP, RPCRecievers.All);
        networkObject.Destroy(1.0f);
    }

    public void SetSpawnResearchUsingChunkSystem(bool bSpawnResearchUsingChunkSystem)
    {
        this.bSpawnResearchUsingChunkSystem = bSpawnResearchUsingChunkSystem;
    }

    private void ClientPop(HawkNetReader reader, HawkRPCInfo info)
    {
        bPopped = true;
        popParticleInstance.PopPlayPush(SoundRoom.None);
        // The balloon is hidden on every peer at once, before the network destroy one second
        // later.
        gameObject.SetActive(false);
    }
}
