/*
 * Wanders an animal across a RandomNavigationArea. At random intervals the server picks a walk
 * distance, asks the area for a NavMesh point at that range and makes it the agent's destination.
 * Clients turn off their agents and follow the replicated movement, so only the server steers.
 */
using UnityEngine;
using HawkNetworking;

public class AnimalNavigationRandomAi : AnimalAi
{
    [SerializeField]
    private float nextNodeIntervalMin = 8f;
    [SerializeField]
    private float nextNodeIntervalMax = 20f;
    [SerializeField]
    private float walkRangeMin = 10;
    [SerializeField]
    private float walkRangeMax = 20;

    private float timeSinceNextNode;
    private float nextNodeInterval;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        nextNodeInterval = UnityEngine.Random.Range(nextNodeIntervalMin, nextNodeIntervalMax);

        if (!networkObject.IsServer() && agent)
        {
            agent.enabled = false;
        }
    }

    protected override void Update()
    {
        base.Update();

        if (networkObject == null) return;

        // The interval rolled in NetworkStart is reused and never rolled again, e.g. an interval
        // of 12 s gives a new destination every 12 s.
        if (networkObject.IsServer() && Time.time - timeSinceNextNode >= nextNodeInterval)
        {
            timeSinceNextNode = Time.time;

            var randomNavigationArea = navigationArea as RandomNavigationArea;
            if (randomNavigationArea)
            {
                var randomWalkRange = UnityEngine.Random.Range(walkRangeMin, walkRangeMax);
                var nextLocation = randomNavigationArea.RandomNavmeshLocation(animal, randomWalkRange);
                if (agent && agent.isOnNavMesh)
                {
                    agent.destination = nextLocation;
                }
            }
        }
    }
}
