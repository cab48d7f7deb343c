/*
 * Interaction that grants clothing rewards. It hooks into a HawkNetworkBehaviour on the same
 * object to register its RPC and capture the network object. A local player's interaction sends
 * their network id to the server, which checks that the sender owns that player and then grants
 * each reward. The prompt is offered only while at least one reward is still locked for that
 * player.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class UnlockClothesActionInteract : ActionInteract
{
    private byte RPC_SERVER_INTERACT;
    [SerializeField]
    private RewardClothesData[] rewards;

    private HawkNetworkBehaviour networkBehaviour;
    private HawkNetworkObject networkObject;

    protected virtual void Awake()
    {
        // Without a network behaviour on this object the RPC is never registered and networkObject
        // stays null, so interacting sends nothing.
        networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }
    }

    /// <summary>
    /// When no network behaviour exists on this object or its parents, a StaticObject is added.
    /// </summary>
    private void Reset()
    {
        var nb = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (!nb)
        {
            gameObject.AddComponent<StaticObject>();
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_INTERACT = networkObject.RegisterRPC(ServerInteract);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected override void OnInteract(PlayerController playerController)
    {
        // Only the peer where the player is local sends, so each interaction makes one request.
        if (playerController.IsLocal() && networkObject != null)
        {
            networkObject.SendRPC(RPC_SERVER_INTERACT, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (rewards != null)
        {
            foreach (var reward in rewards)
            {
                // A null or empty reward array, or one that is fully unlocked, makes this false.
                if (!reward.IsRewardAlreadyUnlocked(playerController))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void ServerInteract(HawkNetReader reader, HawkRPCInfo info)
    {
        var client = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // A peer can claim rewards only for a player controller it owns.
        if (client && client.networkObject.GetOwner() == info.sender)
        {
            if (rewards != null)
            {
                foreach (var reward in rewards)
                {
                    // Null reward entries are skipped.
                    if (reward)
                    {
                        reward.Reward(new[] { client });
                    }
                }
            }
        }
    }

}
