/*
 * A dig spot that gives treasure once the observatory codes are found, at most once per 60
 * seconds. Time is the network timestep in milliseconds. Interacting sends a dig request to all
 * peers, and only the server acts on it. The server checks the cooldown, stamps the dig time, and
 * sends that time to the other peers. It then spawns a TreasureDug network prefab holding a single
 * reward for the dynamic prefab.
 */
using HawkNetworking;
using UnityEngine;

public class ObservatoryMoonBootsDig : ActionInteract, IHawkNetworkSubBehaviour
{
    const float NextDigTime = 60.0f;

    byte RPC_SERVER_DIG;
    byte RPC_CLIENT_DIG;

    [SerializeField]
    GameObject dynamicPrefab;
    [SerializeField]
    TreasureDug treasureDugPrefab;

    [SerializeField]
    Transform treasureSpawnPoint;

    HawkNetworkObject networkObject;
    /// <summary>
    /// Network timestep of the last dig, in milliseconds.
    /// </summary>
    ulong timeSinceLastDug;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_DIG = networkObject.RegisterRPC(ServerDig);
        RPC_CLIENT_DIG = networkObject.RegisterRPC(ClientDig);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        // Back-dates the last dig by 60,000 ms so the cooldown is already nearly over at start.
        timeSinceLastDug = HawkNetworkManager.DefaultInstance.GetTimestep() - (ulong)NextDigTime * 1000;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    protected override void OnInteract(PlayerController playerController)
    {
        if(networkObject == null)
        {
            return;
        }

        if(!networkObject.IsServer())
        {
            // A client stamps its own time so the spot stops offering itself at once; the server's
            // ClientDig value later replaces it.
            timeSinceLastDug = HawkNetworkManager.DefaultInstance.GetTimestep();
        }

        // Non-server peers return early from ServerDig.
        networkObject.SendRPC(RPC_SERVER_DIG, RPCRecievers.All);
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }

        // Elapsed time uses whole-second integer division: 60,999 ms gives 60, which is still
        // blocked, while 61,000 ms gives 61 and allows digging.
        if((float)((HawkNetworkManager.DefaultInstance.GetTimestep() - timeSinceLastDug) / 1000ul) <= NextDigTime)
        {
            return false;
        }

        var mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
        if(mission && mission.HasDoneCorrectCodes())
        {
            return true;
        }

        return false;
    }

    void ServerDig(HawkNetReader reader, HawkRPCInfo info)
    {
        if ((float)((HawkNetworkManager.DefaultInstance.GetTimestep() - timeSinceLastDug) / 1000ul) <= NextDigTime)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        timeSinceLastDug = HawkNetworkManager.DefaultInstance.GetTimestep();
        // Other peers take the server's timestamp, so their cooldowns match the server's.
        networkObject.SendRPC(RPC_CLIENT_DIG, true, RPCRecievers.Others, timeSinceLastDug);

        if (!treasureSpawnPoint)
        {
            // With no spawn point set, the treasure appears at this object's position.
            treasureSpawnPoint = transform;
        }

        if (treasureSpawnPoint && dynamicPrefab && treasureDugPrefab)
        {
            var dynamicObjectPrefab = dynamicPrefab.GetComponent<DynamicObject>();
            if(dynamicObjectPrefab)
            {
                // The callback gives the spawned instance its one reward, the dynamic prefab's
                // DynamicObject.
                NetworkPrefab.SpawnNetworkPrefab(treasureDugPrefab.gameObject, (x) =>
                {
                    if (x is TreasureDug treasureDug)
                    {
                        var reward = new TreasureDugReward();
                        reward.dynamicObjectPrefab = dynamicObjectPrefab;
                        treasureDug.SetRewards(new TreasureDugReward[] { reward });
                    }
                }, treasureSpawnPoint.position, treasureSpawnPoint.rotation);
            }
        }
    }

    void ClientDig(HawkNetReader reader, HawkRPCInfo info)
    {
        timeSinceLastDug = reader.ReadUInt64();
    }
}
