/*
 * Runs a traffic junction on the server so that only one road at a time is open, moving to the
 * next road in turn. Awake turns every road red and closed, picks a random current index and
 * staggers the first change. Update starts a coroutine once per interval. The coroutine shows
 * yellow on the current road, closes it (red), moves the index, shows yellow on the next road,
 * then opens it (green). The component is enabled only while its world chunk is loaded, so Update
 * stops in unloaded chunks.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class Junction : MonoBehaviour
{
    /// <summary>
    /// Seconds between the starts of two road changes; each change then takes about four more
    /// seconds to finish.
    /// </summary>
    private const float ChangeRoadInterval = 15.0f;
    
    /// <summary>
    /// The roads of this junction; the current index always points into this array.
    /// </summary>
    [SerializeField] private JunctionRoad[] junctionRoadsStart;

    private int activeRoadIndex;
    private float roadTime;
    
    /// <summary>
    /// Non-null while a change is running; Update starts no new change until it is cleared.
    /// </summary>
    private Coroutine coroutine;

    /// <summary>
    /// Chunk this junction sits in; OnDestroy uses it as the key to remove the callbacks.
    /// </summary>
    private Vector2Int chunkPos;
    
    private void Awake()
    {
        HawkNetworkManager networkManager = HawkNetworkManager.DefaultInstance;
        
        foreach (JunctionRoad road in this.junctionRoadsStart)
        {
            // Every road begins red and closed, including the one the random index picks, so no
            // road opens until the first change.
            road.ShowLight(TrafficLight.TrafficLightState.Red);
            // Subscribes each road to its lights' enable and disable events, so this must run
            // before lights fire those events.
            road.Start();
            road.DisableRoads();
        }

        // The int overload excludes the upper bound, so the index is 0 to Length - 1.
        this.activeRoadIndex = Random.Range(0, this.junctionRoadsStart.Length);
        if (networkManager)
        {
            // On clients the component is switched off, so Update never runs there and the chunk
            // callbacks below are never added.
            this.enabled = networkManager.IsServer();
        }
        
        // The first change happens once Time.time reaches roadTime + 15, so between 15 and 30
        // seconds after Awake. For example, a roll of 6 gives a first change at about 21 seconds.
        this.roadTime = Time.time + Random.Range(0.0f, ChangeRoadInterval);

        if (this.enabled && UnitySingleton<WorldManager>.Instance)
        {
            this.chunkPos = WorldManager.WorldToChunkSpace(this.transform.position);
            // Sets the starting enabled state from the chunk's current load state, because the
            // callbacks below only report later changes.
            if (UnitySingleton<WorldManager>.GetRawInstance().IsChunkLoaded(this.chunkPos))
            {
                OnSceneChunkLoaded(this.chunkPos);
            }
            else
            {
                OnSceneChunkUnloaded(this.chunkPos);
            }
           
            // Later chunk loads and unloads toggle the component on and off.
            UnitySingleton<WorldManager>.GetRawInstance().AddOnSceneChunkLoadedCallback(this.chunkPos, OnSceneChunkLoaded);
            UnitySingleton<WorldManager>.GetRawInstance().AddOnSceneChunkUnloadedCallback(this.chunkPos, OnSceneChunkUnloaded);
        }
    }

    private void OnSceneChunkLoaded(Vector2Int chunkPos)
    {
        this.enabled = true;
    }

    private void OnSceneChunkUnloaded(Vector2Int chunkPos)
    {
        this.enabled = false;
    }
    
    /// <summary>
    /// One WaitForSeconds shared by every junction, so the two waits in each change allocate
    /// nothing.
    /// </summary>
    private static WaitForSeconds TwoSeconds = new WaitForSeconds(2.0f);

    /// <summary>
    /// Update Loop
    /// Changes roads every 15 seconds
    /// Server only
    /// </summary>
    private void Update()
    {
        // The timer is reset when a change starts, so the next change comes 15 seconds after this
        // one began, not after it ends.
        if (Time.time - this.roadTime >= ChangeRoadInterval && this.coroutine == null)
        {
            this.roadTime = Time.time;
            // Wraps to the first road. With 3 roads, index 2 goes to 0.
            int index = this.activeRoadIndex + 1;
            if (index >= this.junctionRoadsStart.Length)
            {
                index = 0;
            }

            this.coroutine = StartCoroutine(ChangeActiveRoad(index));
        }
    }

    /// <summary>
    /// Both the outgoing and incoming roads show yellow for two seconds each. The index moves
    /// between the two waits, so the second yellow is on the new road.
    /// </summary>
    private IEnumerator ChangeActiveRoad(int activeRoadIndex)
    {
        if (activeRoadIndex < 0 || activeRoadIndex >= this.junctionRoadsStart.Length)
        {
            yield break;
        }
        
        SetActiveRoadLights(TrafficLight.TrafficLightState.Yellow);
        yield return TwoSeconds;
        
        // Closes the old road and sets it to red before the index moves.
        DisableActiveRoad();
        this.activeRoadIndex = activeRoadIndex;
        SetActiveRoadLights(TrafficLight.TrafficLightState.Yellow);
        yield return TwoSeconds;
        
        EnableActiveRoad();
        // Clears the flag only after the new road is green, which lets Update start the next
        // change.
        this.coroutine = null;
    }
    
    /// <summary>
    /// Changes the active road instantly
    /// </summary>
    /// <param name="activeRoadIndex"></param>
    private void SetActiveRoad(int activeRoadIndex)
    {
        // Changes the road at once with no yellow phase; an index out of range is ignored.
        if (activeRoadIndex < 0 || activeRoadIndex >= this.junctionRoadsStart.Length)
        {
            return;
        }
        
        DisableActiveRoad();
        this.activeRoadIndex = activeRoadIndex;
        EnableActiveRoad();
    }

    private void SetActiveRoadLights(TrafficLight.TrafficLightState trafficLightState)
    {
        // Does nothing when the array is empty, so an empty junction changes no lights.
        if (this.activeRoadIndex < 0 || this.activeRoadIndex >= this.junctionRoadsStart.Length)
        {
            return;
        }
        
        this.junctionRoadsStart[this.activeRoadIndex].ShowLight(trafficLightState);
    }
    
    /// <summary>
    /// Enables active road
    /// </summary>
    private void EnableActiveRoad()
    {
        if (this.activeRoadIndex < 0 || this.activeRoadIndex >= this.junctionRoadsStart.Length)
        {
            return;
        }
        
        JunctionRoad road = this.junctionRoadsStart[this.activeRoadIndex];
        // The road is opened before its lights turn green.
        road.EnableRoads();
        road.ShowLight(TrafficLight.TrafficLightState.Green);
    }

    /// <summary>
    /// Disables active road
    /// </summary>
    private void DisableActiveRoad()
    {
        if (this.activeRoadIndex < 0 || this.activeRoadIndex >= this.junctionRoadsStart.Length)
        {
            return;
        }
        
        JunctionRoad road = this.junctionRoadsStart[this.activeRoadIndex];
        // The road is closed and its lights set to red.
        road.DisableRoads();
        road.ShowLight(TrafficLight.TrafficLightState.Red);
    }
    
    private void OnDestroy()
    {
        // Removes the same two callbacks added in Awake, using the stored chunk position; it is
        // skipped when no WorldManager exists.
        if (UnitySingleton<WorldManager>.GetRawInstance())
        {
            UnitySingleton<WorldManager>.GetRawInstance().RemoveOnSceneChunkLoadedCallback(this.chunkPos, OnSceneChunkLoaded);
            UnitySingleton<WorldManager>.GetRawInstance().RemoveOnSceneChunkUnloadedCallback(this.chunkPos, OnSceneChunkUnloaded);
        }
    }
}
