/*
 * Runs server-side road traffic: it spawns AI vehicles on random road nodes in loaded world
 * chunks, keeps idle ones in a pool and ticks one vehicle's sensors and simulation each frame.
 * Awake groups every road node by chunk into bakedChunkNodes. Chunk load and unload events then
 * add or drop those same lists in loadedNodes, which is where spawn nodes are drawn from. On the
 * server, Update clears stale pooled vehicles and tries a spawn at most once per second while
 * under maxVehicles, reusing a pooled vehicle with the same prefab asset id before spawning a new
 * one. Assign and Unassign fill the active list, while MakeAvaliable and MakeUnavaliable move
 * vehicles into and out of the pool, hiding or showing them.
 */
using HawkNetworking;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// A pool entry that pairs a parked AI vehicle with the Time.time at which it was pooled.
/// </summary>
public struct TrafficManagerVehicle
{
    public PlayerVehicleRoadAI instance;

    public float timeSinceLastActive;
}

[UnitySingleton(UnitySingletonAttribute.Type.Scene, true, "")]
public class TrafficManager : UnitySingleton<TrafficManager>
{
    private const float NodeValidDistanceFromPlayer = 40.0f;

    private const float TrafficRadius = 20.0f;

    /// <summary>
    /// Used both as the minimum distance from any active AI vehicle and as the radius of the
    /// physics overlap check for a spawn node.
    /// </summary>
    private const float SpawnRadius = 20.0f;

    /// <summary>
    /// Minimum distance between a spawn node and any player.
    /// </summary>
    private const float SpawnRadiusFromPlayers = 20.0f;

    /// <summary>
    /// Seconds between spawn attempts, and also between pool sweeps.
    /// </summary>
    private const float UpdateTrafficInterval = 1.0f;

    /// <summary>
    /// Pooled vehicles idle for longer than this are destroyed at the next sweep. For example, one
    /// pooled at t=10 goes at the first sweep after t=15.
    /// </summary>
    private const float DeletePooledVehicleAfterInActiveSeconds = 5.0f;

    [SerializeField]
    private VehiclesScriptableObject genericVehiclesData;

    [SerializeField]
    private VehiclesScriptableObject trailersVehiclesData;

    [SerializeField]
    private uint minVehicles = 3;

    /// <summary>
    /// Only vehicles in the active list count against this cap; pooled ones do not.
    /// </summary>
    [SerializeField]
    private uint maxVehicles = 5;

    /// <summary>
    /// Layers whose colliders within SpawnRadius stop a node from being used.
    /// </summary>
    private LayerMask vehiclePlayerMask;

    private Road[] allRoads;

    /// <summary>
    /// bakedChunkNodes holds every node by chunk. loadedNodes points at the same list objects, but
    /// only for chunks that are loaded.
    /// </summary>
    private Dictionary<Vector2Int, List<RoadNodeBase>> bakedChunkNodes = new Dictionary<Vector2Int, List<RoadNodeBase>>();
    private Dictionary<Vector2Int, List<RoadNodeBase>> loadedNodes = new Dictionary<Vector2Int, List<RoadNodeBase>>();

    /// <summary>
    /// Taken around the dictionaries by baking, the chunk callbacks and the closest-node queries.
    /// </summary>
    private object threadLock = new object();

    private List<TrafficManagerVehicle> avaliable_aiVehicles = new List<TrafficManagerVehicle>();

    private List<PlayerVehicleRoadAI> active_aiVehicles = new List<PlayerVehicleRoadAI>();

    /// <summary>
    /// Set at the start of every spawn attempt, so an attempt that finds no node still waits a full
    /// interval.
    /// </summary>
    private float trafficUpdateTime = 0;

    private bool bTrafficEnabled = true;

    private float timeSinceClearedPooling = 0;

    protected override void Awake()
    {
        base.Awake();

        vehiclePlayerMask = LayerMask.GetMask("Ragdoll", "DynamicObject", "Wheel", "Vehicle");

        // Roads are gathered once, from this object's children only.
        allRoads = GetComponentsInChildren<Road>();

        BakeTrafficNodesIntoChunks();

        // Without a world manager, every baked chunk counts as loaded.
        if (WorldManager.Instance)
        {
            foreach (var loadedChunk in WorldManager.Instance.GetAllLoadedChunks())
            {
                OnChunkLoaded(loadedChunk);
            }
        }
        else
        {
            lock (threadLock)
            {
                foreach (var node in bakedChunkNodes)
                {
                    // loadedNodes has only just been created at this point, so Add meets no
                    // existing key.
                    loadedNodes.Add(node.Key, node.Value);
                }
            }
        }
    }

    private void OnEnable()
    {
        if (WorldManager.Instance)
        {
            // The handlers are removed in OnDisable, so a disabled manager stops tracking chunks.
            WorldManager.Instance.onSceneChunkLoaded += OnChunkLoaded;
            WorldManager.Instance.onSceneChunkUnloaded += OnChunkUnloaded;
        }
    }

    private void OnDisable()
    {
        if (WorldManager.InstanceExists)
        {
            WorldManager.Instance.onSceneChunkLoaded -= OnChunkLoaded;
            WorldManager.Instance.onSceneChunkUnloaded -= OnChunkUnloaded;
        }
    }

    private void OnChunkLoaded(Vector2Int chunk)
    {
        lock (threadLock)
        {
            if (bakedChunkNodes.TryGetValue(chunk, out var nodes))
            {
                // A repeated load of the same chunk is ignored, and chunks without road nodes
                // never enter loadedNodes.
                if (!loadedNodes.ContainsKey(chunk))
                {
                    loadedNodes.Add(chunk, nodes);
                }
            }
        }
    }

    private void OnChunkUnloaded(Vector2Int chunk)
    {
        lock (threadLock)
        {
            loadedNodes.Remove(chunk);
        }
    }

    private void BakeTrafficNodesIntoChunks()
    {
        if (allRoads == null) return;

        lock (threadLock)
        {
            // Rebuilds the whole map, so calling it again does not duplicate nodes.
            bakedChunkNodes.Clear();

            foreach (var road in allRoads)
            {
                if (road)
                {
                    var nodes = road.GetComponentsInChildren<RoadNodeBase>();

                    foreach (var node in nodes)
                    {
                        // Nodes are keyed by the chunk their position falls in, so two nodes in
                        // the same chunk share one list.
                        var chunk = WorldManager.WorldToChunkSpace(node.transform.position);

                        if (bakedChunkNodes.TryGetValue(chunk, out var chunkNodes))
                        {
                            chunkNodes.Add(node);
                        }
                        else
                        {
                            List<RoadNodeBase> chunkNode = new List<RoadNodeBase>();
                            chunkNode.Add(node);
                            bakedChunkNodes.Add(chunk, chunkNode);
                        }
                    }
                }
            }
        }
    }

    private void UpdateClearUpPooling()
    {
        // Sweeps at most once per UpdateTrafficInterval.
        if (Time.time - timeSinceClearedPooling < UpdateTrafficInterval)
        {
            return;
        }

        timeSinceClearedPooling = Time.time;

        // Walks backwards so that RemoveAt does not shift the next unvisited entry.
        for (int i = avaliable_aiVehicles.Count - 1; i >= 0; i--)
        {
            if (timeSinceClearedPooling - avaliable_aiVehicles[i].timeSinceLastActive > DeletePooledVehicleAfterInActiveSeconds)
            {
                // An entry whose vehicle is already gone is just dropped.
                if (avaliable_aiVehicles[i].instance)
                {
                    avaliable_aiVehicles[i].instance.GetPlayerVehicle().networkObject.Destroy();
                }

                avaliable_aiVehicles.RemoveAt(i);
            }
        }
    }

    private void Update()
    {
        // Nothing in Update runs on clients.
        if (!HawkNetworkManager.DefaultInstance.IsServer()) return;

        UpdateClearUpPooling();

        UpdateTraffic();

        SimulateSensors();
    }

    private void LateUpdate()
    {
        SimulateTraffic();
    }

    /// <summary>
    /// Shared round-robin cursor. SimulateSensors reads it without moving it, and SimulateTraffic
    /// in LateUpdate moves it, so a frame normally starts sensors and simulates the same vehicle.
    /// With three vehicles the order runs 0, 1, 2, 0 and so on.
    /// </summary>
    private int simulateAiIndex = 0;
    private const int SimulateAIPerFrame = 1;
    private void SimulateSensors()
    {
        if (active_aiVehicles.Count == 0) return;

        for (int i = 0; i < SimulateAIPerFrame; i++)
        {
            int index = simulateAiIndex + i;
            // The modulo keeps the index in range if the list has shrunk since the cursor last
            // moved.
            index %= active_aiVehicles.Count;
            active_aiVehicles[index].StartCheckingSensors();
        }
    }

    private void SimulateTraffic()
    {
        if (active_aiVehicles.Count == 0) return;

        for (int i = 0; i < SimulateAIPerFrame; i++)
        {
            // Wraps back to the first vehicle.
            if (simulateAiIndex >= active_aiVehicles.Count)
            {
                simulateAiIndex = 0;
            }

            active_aiVehicles[simulateAiIndex++].SimulateVehicle();
        }
    }

    /// <summary>
    /// Pools a vehicle: it stamps the time, destroys any trailer attached behind it and hides the
    /// vehicle through ServerSetGameObjectActive. Taking it off the active list is done by
    /// Unassign, not here.
    /// </summary>
    public void MakeAvaliable(PlayerVehicleRoadAI vehicleRoadAI)
    {
        if (vehicleRoadAI)
        {
            TrafficManagerVehicle trafficManagerVehicle;
            trafficManagerVehicle.instance = vehicleRoadAI;
            trafficManagerVehicle.timeSinceLastActive = Time.time;

            avaliable_aiVehicles.Add(trafficManagerVehicle);

            var playerVehicle = vehicleRoadAI.GetPlayerVehicle();

            if (playerVehicle)
            {
                var trailerBehind = vehicleRoadAI.GetComponentInChildren<PlayerVehicleTrailerConnector>();

                if (trailerBehind)
                {
                    PlayerVehicle trailerBehindPlayerVehicle = trailerBehind.GetConnectedVehicle();

                    if (trailerBehindPlayerVehicle)
                    {
                        if (trailerBehindPlayerVehicle.networkObject != null)
                        {
                            trailerBehindPlayerVehicle.networkObject.Destroy();
                        }
                    }
                }

                playerVehicle.ServerSetGameObjectActive(false);
            }
        }
    }

    public void MakeUnavaliable(PlayerVehicleRoadAI vehicleRoadAI)
    {
        // Removes every pool entry for this vehicle, duplicates included.
        avaliable_aiVehicles.RemoveAll(x => x.instance == vehicleRoadAI);

        var playerVehicle = vehicleRoadAI.GetPlayerVehicle();

        if (playerVehicle)
        {
            playerVehicle.ServerSetGameObjectActive(true);
        }
    }

    private void UpdateTraffic()
    {
        // A spawn needs all three checks to pass: under the cap, traffic enabled, and a full
        // interval since the last attempt.
        if (active_aiVehicles.Count >= maxVehicles) return;
        if (!bTrafficEnabled) return;

        if (Time.time - trafficUpdateTime < UpdateTrafficInterval) return;

        if (active_aiVehicles.Count >= maxVehicles) return;

        SpawnAI();
    }

    private void SpawnAI()
    {
        trafficUpdateTime = Time.time;

        RoadNodeBase spawnNode = GetVehicleSpawn();

        if (spawnNode)
        {
            var vehiclePrefab = spawnNode.GetSpawnableVehiclePrefab(genericVehiclesData);

            if (vehiclePrefab == null) return;

            // The pool matches vehicles by the asset GUID parsed here; an unparsable GUID ends the
            // attempt.
            if (!System.Guid.TryParse(vehiclePrefab.AssetGUID, out var prefabGUID)) return;

            var aiVehicle = GetAvaliableVehicleAI(prefabGUID);

            if (aiVehicle)
            {
                // A reused vehicle is taken out of the pool and shown before it is moved onto the
                // node.
                MakeUnavaliable(aiVehicle);

                SetupAIVehicle(aiVehicle, spawnNode);
            }
            else
            {
                SpawnAIVehicle(vehiclePrefab, spawnNode);
            }
        }
    }

    private void SpawnAIVehicle(AssetReference vehiclePrefab, RoadNodeBase spawnNode)
    {
        // The cap is checked again before a new prefab is requested.
        if (active_aiVehicles.Count >= maxVehicles) return;

        if (!vehiclePrefab.RuntimeKeyIsValid() || !spawnNode) return;

        NetworkPrefab.SpawnNetworkPrefab(vehiclePrefab, (networkBehaviour) =>
        {
            if (networkBehaviour != null)
            {
                // A new vehicle gets a freshly added road AI component; a pooled vehicle already
                // carries one.
                var aiVehicle = networkBehaviour.gameObject.AddComponent<PlayerVehicleRoadAI>();

                SetupAIVehicle(aiVehicle, spawnNode);
            }
        }, spawnNode.transform.position, spawnNode.transform.rotation);
    }

    private void SetupAIVehicle(PlayerVehicleRoadAI aiVehicle, RoadNodeBase spawnNode)
    {
        if (!aiVehicle || !spawnNode) return;

        PlayerVehicle playerVehicle = aiVehicle.GetPlayerVehicle();

        if (playerVehicle)
        {
            var vehicleDontCustomize = playerVehicle.GetComponent<VehicleAIDontCustomize>();

            // Vehicles marked with VehicleAIDontCustomize keep their look. Others with a colour
            // customizer get a random primary colour.
            if (vehicleDontCustomize == null)
            {
                var vehicleCustomize = playerVehicle.GetComponent<PlayerVehicleCustomizeBase>();

                if (vehicleCustomize)
                {
                    var vehicleCustomizeColour = vehicleCustomize as PlayerVehicleCustomizeColour;

                    if (vehicleCustomizeColour)
                    {
                        vehicleCustomizeColour.RndPrimaryColour();
                    }
                }
            }

            playerVehicle.transform.SetPositionAndRotation(spawnNode.transform.position, spawnNode.transform.rotation);
        }

        // See if a trailer is connected then build it.
        if (trailersVehiclesData)
        {
            var connector = aiVehicle.GetComponentInChildren<PlayerVehicleTrailerConnector>();

            // A vehicle with a connector gets a trailer on about half of its setups.
            if (connector && UnityEngine.Random.value > 0.5f)
            {
                var assetRef = trailersVehiclesData.GetRandom();

                if (assetRef != null)
                {
                    NetworkPrefab.SpawnNetworkPrefab(assetRef, (trailerBehaviour) =>
                    {
                        if (trailerBehaviour && playerVehicle)
                        {
                            var trailerConnector = trailerBehaviour.GetComponentInChildren<PlayerVehicleTrailerConnectorPart>();

                            if (trailerConnector)
                            {
                                trailerBehaviour.transform.rotation = playerVehicle.transform.rotation;
                                trailerBehaviour.transform.position = playerVehicle.transform.position;

                                // The trailer is first placed at the vehicle's pose, then moved
                                // back by the gap between its connector part and the vehicle's
                                // connector, so the two meet. For example, if the part is 3 units
                                // ahead of the connector, the trailer moves 3 units back.
                                Vector3 dir = trailerConnector.transform.position - connector.transform.position;
                                trailerBehaviour.transform.position = playerVehicle.transform.position - dir;

                                connector.AttachTrailer(trailerConnector);
                            }
                            else
                            {
                                // A spawned object without a trailer part is destroyed.
                                Debug.LogError("This " + trailerBehaviour.gameObject.name + " is not a trailer or vehicle has been destroyed... Destroying it");
                                trailerBehaviour.networkObject.Destroy();
                            }
                        }
                    });
                }
            }
        }

        // Set the target node
        aiVehicle.SetTargetNode(spawnNode.GetNextNode());
    }

    public void Assign(PlayerVehicleRoadAI aiVehicle)
    {
        if (aiVehicle)
        {
            // Added without a duplicate check.
            active_aiVehicles.Add(aiVehicle);
        }
    }

    public void Unassign(PlayerVehicleRoadAI aiVehicle)
    {
        if (aiVehicle)
        {
            active_aiVehicles.RemoveSwapBack(aiVehicle);
        }
    }

    /// <summary>
    /// Picks one random loaded chunk and then one random node in it. When that node fails any
    /// check, the method returns null instead of trying another, so this attempt spawns nothing.
    /// </summary>
    public RoadNodeBase GetVehicleSpawn()
    {
        if (loadedNodes.Count > 0)
        {
            int rndKey = UnityEngine.Random.Range(0, loadedNodes.Count);
            var nodes = loadedNodes.Values.ElementAt(rndKey);

            if (nodes.Count > 0)
            {
                RoadNodeBase randomNode = nodes[UnityEngine.Random.Range(0, nodes.Count)];
                if (!randomNode) return null;

                for (int i = 0; i < active_aiVehicles.Count; i++)
                {
                    if ((randomNode.transform.position - active_aiVehicles[i].transform.position).magnitude < SpawnRadius)
                    {
                        return null;
                    }
                }

                // The node must allow spawning and lie inside the loaded world, with no ragdoll,
                // dynamic object, wheel or vehicle collider within SpawnRadius (triggers ignored).
                if (randomNode.CanSpawnOnNode() && randomNode.IsInsideLoadedWorld() && !Physics.CheckSphere(randomNode.transform.position, SpawnRadius, vehiclePlayerMask, QueryTriggerInteraction.Ignore))
                {
                    bool bHasPlayerBlocking = false;

                    // Ensure nobody is front and center on the node... or really close to it.
                    var playerControllers = GameInstance.Instance.GetPlayerControllers();
                    for (int i = 0; i < playerControllers.Count; i++)
                    {
                        var pt = playerControllers[i].GetPlayerTransform();

                        if (pt)
                        {
                            var playerToNodeVector = randomNode.transform.position - pt.position;
                            // A dot of 0.3 or more means the node lies within about 72 degrees of
                            // where the player faces, at any distance. A node straight ahead gives
                            // 1 and is rejected; one straight behind gives -1 and moves on to the
                            // distance check.
                            bHasPlayerBlocking = Vector3.Dot(playerToNodeVector.normalized, pt.forward) >= 0.3f;

                            if (bHasPlayerBlocking) return null;

                            // Nodes outside a player's view must still be at least
                            // SpawnRadiusFromPlayers away.
                            bHasPlayerBlocking = playerToNodeVector.magnitude < SpawnRadiusFromPlayers;

                            if (bHasPlayerBlocking) return null;
                        }
                    }

                    // Only reached when no player blocked the node, since both blocking cases
                    // return early.
                    if (!bHasPlayerBlocking)
                    {
                        return randomNode;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Scans a 4 by 4 block of baked chunks, from two below to one above the position's chunk on
    /// each axis, and compares squared horizontal distance. For example, chunk (5,5) scans x and z
    /// from 3 to 6. Returns null when none of those chunks has nodes.
    /// </summary>
    public RoadNodeBase GetClosestNode(Vector3 position)
    {
        lock (threadLock)
        {
            Vector2Int chunk = WorldManager.WorldToChunkSpace(position);

            float closestDistance = float.MaxValue;
            RoadNodeBase closestNode = null;
            // Height is zeroed so only horizontal distance counts.
            position.y = 0;

            for (int x = chunk.x - 2; x < chunk.x + 2; x++)
            {
                for (int z = chunk.y - 2; z < chunk.y + 2; z++)
                {
                    Vector2Int c = new Vector2Int(x, z);

                    if (bakedChunkNodes.TryGetValue(c, out var nodes))
                    {
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            Vector3 np = nodes[i].GetPosition();
                            np.y = 0;

                            float dist = (np - position).sqrMagnitude;

                            if (dist < closestDistance)
                            {
                                closestNode = nodes[i];
                                closestDistance = dist;
                            }
                        }
                    }
                }
            }

            return closestNode;
        }
    }

    /// <summary>
    /// Uses the same chunk scan, but keeps only nodes whose forward has a dot of -0.9 or less with
    /// the direction. For unit vectors, that means within about 26 degrees of the opposite way.
    /// </summary>
    public RoadNodeBase GetClosestOppisiteNode(Vector3 position, Vector3 direction)
    {
        lock (threadLock)
        {
            Vector2Int chunk = WorldManager.WorldToChunkSpace(position);

            float closestDistance = float.MaxValue;
            RoadNodeBase closestNode = null;
            position.y = 0;

            for (int x = chunk.x - 2; x < chunk.x + 2; x++)
            {
                for (int z = chunk.y - 2; z < chunk.y + 2; z++)
                {
                    Vector2Int c = new Vector2Int(x, z);

                    if (bakedChunkNodes.TryGetValue(c, out var nodes))
                    {
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            Vector3 np = nodes[i].GetPosition();
                            np.y = 0;

                            float dist = (np - position).magnitude;

                            if (dist < closestDistance)
                            {
                                if (Vector3.Dot(nodes[i].GetForward(), direction) <= -0.9f)
                                {
                                    closestNode = nodes[i];
                                    closestDistance = dist;
                                }
                            }
                        }
                    }
                }
            }

            return closestNode;
        }
    }

    private PlayerVehicleRoadAI GetAvaliableVehicleAI(System.Guid prefabGuid)
    {
        for (int i = 0; i < avaliable_aiVehicles.Count; i++)
        {
            // Returns the first pooled vehicle whose asset id matches, or null.
            var prefabAssetId = avaliable_aiVehicles[i].instance.GetPlayerVehicle().GetAssetId();
            if (prefabAssetId == prefabGuid)
            {
                return avaliable_aiVehicles[i].instance;
            }
        }

        return null;
    }

    public int GetTrafficCount()
    {
        return active_aiVehicles.Count;
    }

    public void SetTrafficEnabled(bool bTrafficEnabled)
    {
        this.bTrafficEnabled = bTrafficEnabled;

        // Disabling destroys the network object of every active vehicle, walking the list
        // backwards. Spawning stays off until traffic is enabled again, and pooled vehicles are
        // left to the sweep.
        if (!bTrafficEnabled)
        {
            for (int i = active_aiVehicles.Count - 1; i >= 0; i--)
            {
                active_aiVehicles[i].GetPlayerVehicle().networkObject.Destroy();
            }
        }
    }
}
