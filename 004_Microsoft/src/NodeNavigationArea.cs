/*
 * Adds a fixed list of node transforms and one combined index space. Indices below nodes.Count are
 * nodes, the next foods.Count are foods, and the ones after that are players. GetRandomNode picks
 * the closest food, else the closest player, else a random node, and GetNodeByIndex turns the
 * index back into a transform. Because the index points into live lists, reading it later may give
 * a different entry or null.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class NodeNavigationArea : NavigationArea, IProcessSceneChunkObjects
{
    [SerializeField] private List<Transform> nodes = new List<Transform>();
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }
    
    public virtual int GetRandomNodeIndex(GameObject navAgentGameObject)
    {
        // Returns -1 when there is no agent; GetRandomNode then gives no node.
        if (!navAgentGameObject) return -1;
        
        // For example, with 3 nodes and 2 foods where the closest is food 1, this returns 4; with
        // no foods and one player it returns 3.
        int idx = GetNodesCount();
        
        int foodIndex = FindClosestFoodIndex(navAgentGameObject);
        if (foodIndex >= 0)
        {
            return idx + foodIndex;
        }
        else
        {
            var snapShotFoodsCount = foods.Count;
            int playerIndex = FindClosestPlayerIndex(navAgentGameObject);
            if (playerIndex >= 0)
            {
                return idx + snapShotFoodsCount + playerIndex;
            }
        }

        // The upper bound is exclusive, so 3 nodes give 0 to 2.
        return UnityEngine.Random.Range(0, nodes.Count);
    }
    
    /// <summary>
    /// Returns -1 for an empty list; ties keep the earlier index because the comparison is strict.
    /// </summary>
    public int FindClosestFoodIndex(GameObject navAgentGameObject)
    {
        float nearest = float.MaxValue;
        int nearestIndex = -1;
        Vector3 searchPos = navAgentGameObject.transform.position;
        
        for (int i = 0; i < foods.Count; i++)
        {
            var navTransformDist = Vector3.Distance(searchPos, foods[i].transform.position);
            if (navTransformDist < nearest)
            {
                nearest = navTransformDist;
                nearestIndex = i;
            }
        }
        return nearestIndex;
    }
    
    public int FindClosestPlayerIndex(GameObject navAgentGameObject)
    {
        float nearest = float.MaxValue;
        int nearestIndex = -1;
        Vector3 searchPos = navAgentGameObject.transform.position;
        
        for (int i = 0; i < players.Count; i++)
        {
            var navTransformDist = Vector3.Distance(searchPos, players[i].GetPlayerTransform().position);
            if (navTransformDist < nearest)
            {
                nearest = navTransformDist;
                nearestIndex = i;
            }
        }
        return nearestIndex;
    }
    
    public virtual Transform GetNodeByIndex(GameObject navAgentGameObject, int index)
    {
        int idx = GetNodesCount();

        // For example, with 3 nodes and 2 foods, index 5 becomes 2, which is not below 2, so it
        // becomes 0 and gives players[0].
        if (index >= idx)
        {
            index -= idx;
            
            if (index < foods.Count)
            {
                var food = foods[index];
                if (food) return food.transform;
            }
            else
            {
                index -= foods.Count;
                if (index < players.Count)
                {
                    var playerCharacter = players[index];
                    if (playerCharacter)
                    {
                        return playerCharacter.GetPlayerTransform();
                    }
                }
            }
            // Null for destroyed entries or indices beyond the players list.
            return null;
        }
        
        return nodes[index];
    }
    
    public bool IsProcessSceneChunkObjectAllowed()
    {
        return false;
    }
    
    public int GetNodesCount()
    {
        return nodes.Count;
    }
    
    public void GetRandomNode(GameObject navAgentGameObject, out int index, out Transform node)
    {
        index = -1;
        node = null;
        
        if (nodes == null) return;
        
        index = GetRandomNodeIndex(navAgentGameObject);
        if (index < 0) return;
        node = GetNodeByIndex(navAgentGameObject, index);
    }
}
