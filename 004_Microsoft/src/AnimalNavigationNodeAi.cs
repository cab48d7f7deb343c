/*
 * Moves an animal between nodes of a NodeNavigationArea on a random timer and makes it eat when it
 * stops at a node that has Food. Only the server picks nodes. With server-only movement it steers
 * its own agent and clients' agents are turned off. Otherwise it sends the node index unreliably
 * to every peer, itself included, and each peer runs GoToNode locally. Eating is checked every
 * frame from the agent's remaining distance and speed, with EatFood(null) clearing the eat
 * animation otherwise.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using HawkNetworking;

public class AnimalNavigationNodeAi : AnimalAi
{
    /// <summary>
    /// An agent speed at or below this many units per second counts as stopped for eating.
    /// </summary>
    private const float AgentSpeedLimitForEating = 0.5f;

    [SerializeField]
    private bool bServerMovementOnly = false;
    [SerializeField]
    private float nextNodeIntervalMin = 2f;
    [SerializeField]
    private float nextNodeIntervalMax = 5f;

    private float timeSinceNextNode;
    private float nextNodeInterval;
    private Food foodNode;
    private byte RPC_CLIENT_SET_NODE;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_NODE = networkObject.RegisterRPC(ClientSetNode);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        nextNodeInterval = UnityEngine.Random.Range(nextNodeIntervalMin, nextNodeIntervalMax);    

        if (!networkObject.IsServer() && agent)
        {
            // With server-only movement, client agents stay off and the animal follows the
            // replicated transform.
            agent.enabled = !bServerMovementOnly;
        }
    }

    protected override void Update()
    {
        base.Update();

        if (networkObject == null) return;

        if (networkObject.IsServer() && Time.time - timeSinceNextNode >= nextNodeInterval)
        {
            timeSinceNextNode = Time.time;
            NextNode();
        }

        // Example: with an eat radius of 1 and remaining distance 0.8, a speed of 0.3 eats, while
        // a speed of 0.6 calls EatFood(null).
        if (foodNode && agent.remainingDistance <= foodNode.GetEatRadius() &&
            agent.velocity.magnitude <= AgentSpeedLimitForEating)
        {
            EatFood(foodNode);
        }
        else
        {
            EatFood(null);
        }
    }

    private void NextNode()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        var nodeNavigationArea = navigationArea as NodeNavigationArea;
        if (nodeNavigationArea)
        {
            // A new interval is rolled for every node, so the pauses between moves vary.
            nextNodeInterval = UnityEngine.Random.Range(nextNodeIntervalMin, nextNodeIntervalMax);

            int targetNodeIndex = nodeNavigationArea.GetRandomNodeIndex(gameObject);
            if (!bServerMovementOnly)
            {
                // RPCRecievers.All includes the server, which then moves through ClientSetNode
                // like the clients do, hence the return. The index travels as a ushort.
                networkObject.SendRPCUnreliable(RPC_CLIENT_SET_NODE, RPCRecievers.All, (ushort)targetNodeIndex);
                return;
            }

            GoToNode(targetNodeIndex);
        }
    }

    private void GoToNode(int nodeIndex)
    {
        var nodeNavigationArea = navigationArea as NodeNavigationArea;
        if (nodeNavigationArea)
        {
            // Cleared first so that a node without Food, or an animal that may not eat, leaves no
            // old food target behind.
            foodNode = null;

            var transform = nodeNavigationArea.GetNodeByIndex(gameObject, nodeIndex);
            if (transform)
            {
                // Errors from setting the destination are logged instead of thrown, so the node's
                // Food is still picked up below.
                try
                {
                    if (agent && agent.isOnNavMesh)
                    {
                        agent.destination = transform.position;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString(), gameObject);
                }
                

                if (animal.IsAllowedToEat())
                {
                    foodNode = transform.GetComponent<Food>();
                }
            }
        }
    }

    private void ClientSetNode(HawkNetReader reader, HawkRPCInfo info)
    {
        int nodeIndex = reader.ReadUInt16();

        GoToNode(nodeIndex);
    }
}
