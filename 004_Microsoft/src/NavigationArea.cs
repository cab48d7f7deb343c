/*
 * Tracks which Food and PlayerCharacter objects are inside this trigger area. For each object it
 * counts overlapping colliders, so an object with several colliders enters once and leaves only
 * when its last collider exits. Triggers update the lists on any peer that has a network object,
 * and the server also broadcasts each enter and exit by network id. Clients wait for that id to
 * resolve, then call the same enter and exit methods, whose Contains guards make repeat calls
 * harmless. A client that starts late sends RPC_SERVER_REQUEST, and the server answers with an
 * enter RPC for each current food and player.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class NavigationArea : HawkNetworkBehaviour
{
    /// <summary>
    /// Collider count per food, added and removed together with its entry in foods.
    /// </summary>
    private Dictionary<Food, int> foodColliders = new Dictionary<Food, int>();
    /// <summary>
    /// Kept in order of entry; subclasses use positions in this list as indices.
    /// </summary>
    protected List<Food> foods = new List<Food>();
    
    private Dictionary<PlayerCharacter, int> playerColliders = new Dictionary<PlayerCharacter, int>();
    protected List<PlayerCharacter> players = new List<PlayerCharacter>();
    
    private byte RPC_CLIENT_ON_FOOD_ENTERED;
    private byte RPC_CLIENT_ON_FOOD_EXITED;
    private byte RPC_CLIENT_ON_PLAYER_ENTERED;
    private byte RPC_CLIENT_ON_PLAYER_EXITED;
    private byte RPC_SERVER_REQUEST;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_FOOD_ENTERED = networkObject.RegisterRPC(ClientOnFoodEntered);
        RPC_CLIENT_ON_FOOD_EXITED = networkObject.RegisterRPC(ClientOnFoodExited);
        
        RPC_CLIENT_ON_PLAYER_ENTERED = networkObject.RegisterRPC(ClientOnPlayerEntered);
        RPC_CLIENT_ON_PLAYER_EXITED = networkObject.RegisterRPC(ClientOnPlayerExited);
        
        RPC_SERVER_REQUEST = networkObject.RegisterRPC(ServerRequest);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        // Clients ask for the current contents because enter RPCs sent before they started were
        // never received.
        if (!networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST, RPCRecievers.Server);
        }
    }

    private void OnFoodEnteredArea(Food food)
    {
        // Both local triggers and server RPCs can call this for the same food.
        if (foods.Contains(food)) return;
        
        foodColliders.Add(food, 1);
        // Subscribing makes a destroyed food leave the area, and the server then broadcasts the
        // exit, without any trigger exit.
        food.onFoodDestroyed += OnFoodExitedArea;
        foods.Add(food);

        if (networkObject.IsServer())
        {
            // Sends the network id as the uint that ClientOnFoodEntered reads.
            networkObject.SendRPC(RPC_CLIENT_ON_FOOD_ENTERED, RPCRecievers.All, food.GetNetworkObject().GetNetworkID());  
        }
    }

    private void OnFoodExitedArea(Food food)
    {
        if (!foods.Contains(food)) return;
        
        foodColliders.Remove(food);
        food.onFoodDestroyed -= OnFoodExitedArea;
        foods.Remove(food);
        
        if (networkObject.IsServer())
        { 
            networkObject.SendRPC(RPC_CLIENT_ON_FOOD_EXITED, RPCRecievers.All, food.GetNetworkObject().GetNetworkID());
        }
    }
    
    private void OnPlayerEnteredArea(PlayerCharacter playerCharacter)
    {
        if (players.Contains(playerCharacter)) return;
        
        playerColliders.Add(playerCharacter, 1);
        // Destroyed players leave the same way destroyed food does.
        playerCharacter.onPlayerDestroyed += OnPlayerExitedArea;
        players.Add(playerCharacter);
        
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ON_PLAYER_ENTERED, RPCRecievers.All, playerCharacter.networkObject.GetNetworkID());
        }
    }

    private void OnPlayerExitedArea(PlayerCharacter playerCharacter)
    {
        if (!players.Contains(playerCharacter)) return;
        
        playerColliders.Remove(playerCharacter);
        playerCharacter.onPlayerDestroyed -= OnPlayerExitedArea;
        players.Remove(playerCharacter);
        
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ON_PLAYER_EXITED, RPCRecievers.All, playerCharacter.networkObject.GetNetworkID());
        }
    }

    protected virtual void OnTriggerEnter(Collider other)
    {
        if (networkObject == null) return;
        
        // Food is checked first, so a collider belonging to a food is never treated as a player.
        Food food = other.GetComponentElseParent<Food>();

        if (food && food.GetNetworkObject() != null)
        {
            // For example, a food with two colliders: entering with A stores 1, entering with B
            // raises it to 2, exiting A lowers it to 1, and exiting B reaches 0, which removes the
            // food.
            if (foodColliders.TryGetValue(food, out int value))
            {
                foodColliders[food] = value + 1;
            }
            else
            {
                OnFoodEnteredArea(food);
            }
        }
        else
        {
            PlayerCharacter playerCharacter = other.GetComponentElseParent<PlayerCharacter>();
            if (playerCharacter && playerCharacter.networkObject != null)
            {
                if (playerColliders.TryGetValue(playerCharacter, out int value))
                {
                    playerColliders[playerCharacter] = value + 1;
                }
                else
                {
                    OnPlayerEnteredArea(playerCharacter);
                }
            }
        }
    }

    protected virtual void OnTriggerExit(Collider other)
    {
        if (networkObject == null) return;
        
        Food food = other.GetComponentElseParent<Food>();
        
        if (food && food.GetNetworkObject() != null)
        {
            // An exit for an object that was never counted is ignored.
            if (foodColliders.TryGetValue(food, out int value))
            {
                foodColliders[food] = value - 1;
                if (foodColliders[food] <= 0)
                {
                    OnFoodExitedArea(food);
                }
            }
        }
        else
        {
            PlayerCharacter playerCharacter = other.GetComponentElseParent<PlayerCharacter>();
            if (playerCharacter && playerCharacter.networkObject != null)
            {
                if (playerColliders.TryGetValue(playerCharacter, out int value))
                {
                    playerColliders[playerCharacter] = value - 1;
                    if (playerColliders[playerCharacter] <= 0)
                    {
                        OnPlayerExitedArea(playerCharacter);
                    }
                }
            }
        }
    }
    
    private void ClientOnFoodEntered(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the change through its own triggers.
        if (networkObject.IsServer()) return;
        
        uint foodId = reader.ReadUInt32();
        
        // Waits until the object with this id exists locally before adding it.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(foodId, (x) =>
        {
            Food food = x.GetComponent<Food>();
            if (food)
            {
                OnFoodEnteredArea(food);
            }
        }));
        
        // Prunes destroyed foods right away, without waiting for the callback.
        foods.RemoveAll(x => !x);
    }

    private void ClientOnFoodExited(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer()) return;
        
        uint foodId = reader.ReadUInt32();
        
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(foodId, (x) =>
        {
            if (x)
            {
                Food food = x.GetComponent<Food>();
                if (food)
                {
                    OnFoodExitedArea(food);
                }
            }
        }));
        
        foods.RemoveAll(x => !x);
    }
    
    private void ClientOnPlayerEntered(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer()) return;
        
        uint playerCharacterId = reader.ReadUInt32();
        
        // The generic overload hands the PlayerCharacter over directly.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(playerCharacterId, (x) =>
        {
            OnPlayerEnteredArea(x);
        }));
        
        players.RemoveAll(x => !x);
    }

    private void ClientOnPlayerExited(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer()) return;
        
        uint playerCharacterId = reader.ReadUInt32();
        
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(playerCharacterId, (x) =>
        {
            OnPlayerExitedArea(x);
        }));
        
        players.RemoveAll(x => !x);
    }

    private void ServerRequest(HawkNetReader reader, HawkRPCInfo info)
    {
        // Replies only to the requesting client, with one enter RPC per living entry.
        if (!networkObject.IsServer()) return;
        
        // Iterates a copy, so the loop does not depend on the list staying unchanged while RPCs
        // are sent.
        var foodsSnapShot = foods.ToArray();
        foreach (var food in foodsSnapShot)
        {
            if (food)
            {
                networkObject.SendRPC(RPC_CLIENT_ON_FOOD_ENTERED, info.sender, food.GetNetworkObject().GetNetworkID());
            }
        }
        
        var playersSnapShot = players.ToArray();
        foreach (var playerCharacter in playersSnapShot)
        {
            if (playerCharacter)
            {
                networkObject.SendRPC(RPC_CLIENT_ON_PLAYER_ENTERED, info.sender, playerCharacter.networkObject.GetNetworkID());
            }
        }
    }
}
