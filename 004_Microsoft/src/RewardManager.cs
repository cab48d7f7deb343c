/*
 * Hands out rewards on the server and forwards item rewards to the owning client over two RPCs.
 * ServerReward dispatches on RewardType. Money goes straight to the player's employment component,
 * and money bags are spawned as network prefabs. Clothes, pets and vehicles travel as a reward
 * GUID, which ClientRewardLocal looks up in the reward database and applies on the player's own
 * machine. A client asks for a reward through ClientRequestReward, and the server accepts only
 * requests for a player controller the sender owns. Item rewards are sent only when their data is
 * registered in the database.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class RewardManagerInstance : UnitySingleton<RewardManager>
{

}

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Assets, true, null, true, true)]
public class RewardManager : StaticObject, IProcessSceneChunkObjects
{
    /// <summary>
    /// RPC ids returned by RegisterRPC, stored here so SendRPC can name the handler.
    /// </summary>
    byte RPC_CLIENT_REWARD_LOCAL;
    byte RPC_SERVER_REQUEST_REWARD;

    [SerializeField]
    private AssetReference overrideMoneyBagPrefab;

    private RewardManagerDatabase managerDatabase;

    public RewardManager()
    {
        // The database is fetched in the constructor, so every later lookup goes through this one
        // instance.
        managerDatabase = RewardManagerDatabase.Instance;
    }

    protected override void Awake()
    {
        base.Awake();

        // The first RewardManager to wake becomes the singleton; later ones leave it in place.
        if (!UnitySingleton<RewardManager>.InstanceExists)
        {
            UnitySingleton<RewardManager>.Instance = this;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Registered with no validation mask, unlike the server request below, which uses
        // RegisterRPC's default.
        RPC_CLIENT_REWARD_LOCAL = networkObject.RegisterRPC(ClientRewardLocal, RPCValidateMask.None);
        RPC_SERVER_REQUEST_REWARD = networkObject.RegisterRPC(ServerRequestReward);
    }

    public bool IsRegistered(RewardData rewardData)
    {
        return managerDatabase.IsRegistered(rewardData);
    }

    public RewardData GetRewardData(Guid guid)
    {
        return managerDatabase.GetRewardData(guid);
    }

    public void ServerReward(IList<PlayerController> playerControllers, RewardType rewardType, params object[] args)
    {
        // Calls the single-player overload once per controller with the same arguments.
        foreach (PlayerController playerController in playerControllers)
        {
            ServerReward(playerController, rewardType, args);
        }
    }

    public void ClientRequestReward(PlayerController playerController, RewardData rewardData)
    {
        if (!IsRegistered(rewardData))
        {
            Debug.LogError("Reward is not registered: " + rewardData.name, rewardData);
            return;
        }

        // Writes the controller network id and then the asset GUID, the order ServerRequestReward
        // reads them back in.
        networkObject.SendRPC(RPC_SERVER_REQUEST_REWARD, RPCRecievers.Server, playerController.networkObject.GetNetworkID(), rewardData.GetAssetid());
    }

    public void ServerReward(PlayerController playerController, RewardType rewardType, params object[] args)
    {
        // Returns silently before the network object exists; once it exists, a client caller gets
        // an error log instead.
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            // Reward types without a case here are ignored.
            switch (rewardType)
            {
                case RewardType.Money:
                    ServerRewardMoney(playerController, args);
                    break;
                case RewardType.Clothes:
                    ServerRewardClothes(playerController, args);
                    break;
                case RewardType.MoneyBag:
                    ServerRewardMoneyBag(playerController, args);
                    break;
                case RewardType.Vehicle:
                    ServerRewardVehicle(playerController, args);
                    break;
                case RewardType.Pet:
                    ServerRewardPet(playerController, args);
                    break;
            }
        }
        else
        {
            Debug.LogError("Only server can handle out rewards!");
        }
    }

    private void ServerRewardMoney(PlayerController playerController, params object[] args)
    {
        if (!playerController)
        {
            return;
        }

        // Only an argument list holding exactly one int is used; any other shape is dropped
        // without a message.
        if (args.Length == 1 && args[0] is int)
        {
            int money = (int)args[0];

            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                playerControllerEmployment.UpdateMoney(money);
            }
        }
    }

    private void ServerRewardLocal(PlayerController playerController, RewardData rewardData)
    {
        if (!IsRegistered(rewardData))
        {
            Debug.LogError("Reward is not registered: " + rewardData.name, rewardData);
            return;
        }

        Guid guid = rewardData.GetAssetid();

        // Sent only to the connection that owns the player controller, carrying its network id and
        // the reward GUID that ClientRewardLocal reads.
        networkObject.SendRPC(RPC_CLIENT_REWARD_LOCAL, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), guid);
    }

    private void ServerRewardClothes(PlayerController playerController, params object[] args)
    {
        if (!playerController)
        {
            return;
        }

        if (args.Length == 0)
        {
            return;
        }

        // The type test picks only clothes data; the bool check then uses Unity's object test,
        // which is also false for a destroyed asset. Further arguments are ignored.
        if (args[0] is RewardClothesData)
        {
            RewardClothesData rewardClothesData = args[0] as RewardClothesData;
            if (rewardClothesData)
            {
                ServerRewardLocal(playerController, rewardClothesData);
            }
        }
    }
    
    private void ServerRewardPet(PlayerController playerController, params object[] args)
    {
        if (!playerController)
        {
            return;
        }

        if (args.Length == 0)
        {
            return;
        }

        if (args[0] is RewardPetData)
        {
            RewardPetData rewardPetData = args[0] as RewardPetData;
            if (rewardPetData)
            {
                ServerRewardLocal(playerController, rewardPetData);
            }
        }
    }
    
    private void ServerRewardVehicle(PlayerController playerController, params object[] args)
    {
        if (!playerController)
        {
            return;
        }

        if (args.Length == 0)
        {
            return;
        }

        if (args[0] is RewardVehicleData)
        {
            RewardVehicleData rewardVehicleData = args[0] as RewardVehicleData;
            if (rewardVehicleData)
            {
                ServerRewardLocal(playerController, rewardVehicleData);
            }
        }
    }

    private void ServerRewardMoneyBag(PlayerController playerController, params object[] args)
    {
        // args[0] must be a boxed int, since unboxing throws on any other type and indexing throws
        // on an empty list.
        int money = (int)args[0];

        Vector3 spawnPosition;

        // An optional second argument gives the exact position; otherwise the bag goes above the
        // player.
        if (args.Length > 1)
        {
            spawnPosition = (Vector3)args[1];
        }
        else
        {
            Transform playerTransform = playerController.GetPlayerTransform();
            if (playerTransform)
            {
                Collider[] colliders = playerTransform.GetComponentsInChildren<Collider>();
                if (colliders.Length > 0)
                {
                    // The union of all collider bounds gives the player's height; with extents.y
                    // of 1 the bag spawns 2.5 + 1 = 3.5 units above the player transform.
                    Bounds bounds = colliders[0].bounds;
                    for (int index = 1; index < colliders.Length; index++)
                    {
                        bounds.Encapsulate(colliders[index].bounds);
                    }

                    spawnPosition = playerTransform.position + (Vector3.up * (2.5f + bounds.extents.y));
                }
                else
                {
                    // Without colliders or a transform there is no position, so nothing is
                    // spawned.
                    return;
                }
            }
            else
            {
                return;
            }
        }

        Quaternion spawnRotation;

        if (args.Length > 2)
        {
            spawnRotation = (Quaternion)args[2];
        }
        else
        {
            spawnRotation = Quaternion.identity;
        }

        // A zero amount spawns nothing, and a negative one is logged and dropped; both checks come
        // after the position is worked out.
        if (money == 0)
        {
            return;
        }

        if (money < 0)
        {
            Debug.LogError("Money Bags cannot contain negative money");
            return;
        }

        // A valid override prefab wins; otherwise the built-in money bag path is spawned.
        if (overrideMoneyBagPrefab != null && overrideMoneyBagPrefab.RuntimeKeyIsValid())
        {
            NetworkPrefab.SpawnNetworkPrefab(overrideMoneyBagPrefab,
            (HawkNetworkBehaviour moneyNetworkBehaviour) =>
            {
                // The amount is set in the spawn callback, once the network prefab exists.
                if (moneyNetworkBehaviour != null)
                {
                    MoneyBag moneyBag = moneyNetworkBehaviour.GetComponent<MoneyBag>();

                    if (moneyBag)
                    {
                        moneyBag.SetMoney(money);
                    }
                }
            }, spawnPosition, spawnRotation);
        }
        else
        {
            NetworkPrefab.SpawnNetworkPrefab(
            "Game/Prefabs/Props/MoneyBag.prefab",
            (HawkNetworkBehaviour moneyNetworkBehaviour) =>
            {
                if (moneyNetworkBehaviour != null)
                {
                    MoneyBag moneyBag = moneyNetworkBehaviour.GetComponent<MoneyBag>();

                    if (moneyBag)
                    {
                        moneyBag.SetMoney(money);
                    }
                }
            }, spawnPosition, spawnRotation);
        }
    }

    #region Network
    private void ServerRequestReward(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the uint network id first, matching the write order in ClientRequestReward.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // Only the owner of the player controller may request a reward for it; requests naming
        // another player's controller are dropped without reading the GUID.
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            RewardData rewardData = GetRewardData(reader.ReadGUID());
            if (rewardData != null)
            {
                // The reward data's own Reward decides what to grant, with a one-player list.
                rewardData.Reward(new List<PlayerController>() { playerController });
            }
        }
    }

    private void ClientRewardLocal(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerControllerNetworkID = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
        // Runs only on the machine where this controller is local; others skip reading the GUID.
        if (playerController && playerController.IsLocal())
        {
            Guid guid = reader.ReadGUID();

            // Only reward data implementing IRewardLocal is applied; other types are ignored.
            if (GetRewardData(guid) is IRewardLocal)
            {
                IRewardLocal rewardLocal = (IRewardLocal)GetRewardData(guid);
                rewardLocal.RewardLocal(playerController);
            }
        }
    }
    #endregion

    public bool IsProcessSceneChunkObjectAllowed()
    {
        // Always returns false.
        return false;
    }
}
