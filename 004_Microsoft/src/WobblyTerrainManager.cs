/*
 * Singleton that drives every registered WobblyTerrain. Terrains join through Assign and leave
 * through Unassign. UpdateTerrains, run from LateUpdate, gathers flattened player positions into a
 * persistent NativeList, plus kept chunks on the server, then sets each terrain's LOD from the
 * nearest local player and decides whether to load its full terrain. Loaded terrains receive
 * detail overrides and holiday layer overrides. For terrain bakes and minimap capture, the holiday
 * layers are applied temporarily and restored afterwards from saved copies.
 */
using Unity.Collections;

using UnityEngine;

using HawkNetworking;

using System.Collections;
using System.Collections.Generic;

[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.CreateAutomatically }, true, "", false, true)]
public class WobblyTerrainManager : UnitySingleton<WobblyTerrainManager>, IWobblyTerrainBakeCallback, IMinimapCreatorCallback
{
    // Width of one LOD band in the distance formula in UpdateTerrains.
    public const float TerrainDistance = 850;

    [SerializeField] private WobblyTerrainDetailOverridesData overrideData;

    [SerializeField] private WobblyTerrainDetailOverridesHolidayData[] holidayDetailsDatas;
    [SerializeField] private WobblyTerrainLayerHolidayOverride[] holidayLayersDatas;

    // Only takes part in the load decision through the precedence shown in UpdateTerrains.
    [SerializeField] private bool bLoadAllTerrainIfNoPlayers;

    // Each non-null mesh in this list is cleared and destroyed in OnDestroy.
    private List<Mesh> allMeshes = new List<Mesh>();

    private List<WobblyTerrain> wobblyTerrains = new List<WobblyTerrain>();

    private int renderedTerrains;

    // Allocated only in play mode with a persistent allocator, so OnDestroy disposes it only if it
    // was created.
    private NativeList<(Vector3, bool)> playerPosAndIsLocal;

    private WorldManager worldManager;

    protected override void Awake()
    {
        base.Awake();

        if (Application.isPlaying)
        {
            worldManager = UnitySingleton<WorldManager>.Instance;

            playerPosAndIsLocal = new NativeList<(Vector3, bool)>(Allocator.Persistent);

            if ((holidayDetailsDatas != null) && (holidayDetailsDatas.Length > 0))
            {
                WobblyHoliday currentHoliday = WobblyHolidayScriptableObject.GetCurrentHoliday();

                for (int i = 0; i < holidayDetailsDatas.Length; i++)
                {
                    // There is no break, so when several entries match the current holiday, the
                    // last one wins.
                    if (currentHoliday == holidayDetailsDatas[i].wobblyHoliday)
                    {
                        overrideData = holidayDetailsDatas[i].overrideData;
                    }
                }
            }
        }
    }

    private void OnEnable()
    {
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    private void OnDisable()
    {
        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    private void OnApplySettings()
    {
        // The coroutine waits one frame, so nature mode is applied in the frame after the settings
        // change.
        StartCoroutine(OnApplySettingsEnd());
    }

    private IEnumerator OnApplySettingsEnd()
    {
        yield return null;

        if (overrideData)
        {
            foreach (WobblyTerrain x in wobblyTerrains)
            {
                overrideData.ApplyNatureMode(x);
            }
        }
    }

    private void OnDestroy()
    {
        if (allMeshes != null)
        {
            foreach (Mesh x in allMeshes)
            {
                if (x != null)
                {
                    x.Clear();

                    Destroy(x);
                }
            }
        }

        if (playerPosAndIsLocal.IsCreated)
        {
            playerPosAndIsLocal.Dispose();
        }
    }

    void LateUpdate()
    {
        // Skips every third frame, e.g. frames 3 and 6 are skipped while 4 and 5 update.
        if ((Time.frameCount % 3) == 0)
        {
            return;
        }

        UpdateTerrains();
    }

    public void UpdateTerrains()
    {
        if (SaveGameManager.Instance.GetGraphicsData() == null)
        {
            return;
        }

        renderedTerrains = 0;

        List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();

        int playerControllersCount = playerControllers.Count;

        bool bHasAnyPlayers = false;

        //Get players and their distance to the bake
        playerPosAndIsLocal.Clear();

        for (int i = 0; i < playerControllersCount; i++)
        {
            Transform playerTransform = playerControllers[i].GetPlayerTransform();

            if (playerTransform)
            {
                Vector3 vNewPosition = playerTransform.position;
                // Heights are dropped so every distance below is measured on the horizontal plane.
                vNewPosition.y = 0;

                playerPosAndIsLocal.Add((vNewPosition, playerControllers[i].IsLocal()));

                bHasAnyPlayers = true;
            }
        }

        bool bNetworked = HawkNetworkManager.DefaultInstance.IsServer();

        //Add keep chunks loaded
        if (bNetworked && worldManager)
        {
            List<Vector2Int> keepChunksLoaded = worldManager.GetKeepChunksLoaded();

            if (keepChunksLoaded.Count > 0)
            {
                bHasAnyPlayers = true;

                foreach (Vector2Int x in keepChunksLoaded)
                {
                    // Kept chunks count as non-local positions, so they affect server loading but
                    // never the LOD choice.
                    playerPosAndIsLocal.Add((WorldManager.ChunkSpaceToWorld(x), false));
                }
            }
        }

        for (int i = 0; i < wobblyTerrains.Count; i++)
        {
            WobblyTerrain wobblyTerrain = wobblyTerrains[i];

            Vector3 terrainPosition = wobblyTerrain.GetPosition();
            terrainPosition.y = 0;

            float leastDistance = float.MaxValue;
            float leastDistanceLocal = float.MaxValue;

            for (int j = 0; j < playerPosAndIsLocal.Length; j++)
            {
                // Squared distances are compared, and the square root is taken once after the
                // minimum is found.
                float distance = (terrainPosition - playerPosAndIsLocal[j].Item1).sqrMagnitude;

                if ((playerPosAndIsLocal[j].Item2) && (distance <= leastDistanceLocal))
                {
                    leastDistanceLocal = distance;
                }

                if (distance <= leastDistance)
                {
                    leastDistance = distance;
                }
            }

            // For example, a nearest local player at 500 units gives (500-212.5)/850 ≈ 0.34, which
            // is LOD 0; at 1000 units ≈ 0.93 gives 1; at 1700 units ≈ 1.75 gives 2. LOD 0
            // therefore reaches about 637.5 units. With no local player, the distance stays at
            // MaxValue and the LOD clamps to 2.
            int distanceLOD = Mathf.Clamp(Mathf.RoundToInt((Mathf.Sqrt(leastDistanceLocal) - 212.5f) / TerrainDistance), 0, 2);
            bool bTerrainLODValid = wobblyTerrain.SetActiveLOD(distanceLOD);

            bool bLoadAsServer = false;

            if (bNetworked)
            {
                // The server uses the nearest of all positions, including remote players and kept
                // chunks, with the same LOD 0 threshold.
                bLoadAsServer = Mathf.Clamp(Mathf.RoundToInt((Mathf.Sqrt(leastDistance) - 212.5f) / TerrainDistance), 0, 2) == 0;
            }

            // Reads as ((any players or load-all flag) and LOD 0) or server load, so a server-side
            // need alone loads the terrain.
            wobblyTerrain.SetTerrainLoad((bHasAnyPlayers || bLoadAllTerrainIfNoPlayers) && (distanceLOD == 0) || bLoadAsServer);

            if ((distanceLOD == 0) && bTerrainLODValid)
            {
                // Counts only terrains at LOD 0 whose live terrain actually exists.
                renderedTerrains++;
            }
        }
    }

    public void ApplyNatureMode(WobblyTerrain wobblyTerrain)
    {
        if (overrideData && wobblyTerrain)
        {
            overrideData.ApplyNatureMode(wobblyTerrain);
        }
    }

    public void Assign(WobblyTerrain wobblyTerrain)
    {
        // Also subscribes to onTerrainLoaded, so every later load gets the overrides; a terrain
        // already present gets them immediately.
        wobblyTerrains.Add(wobblyTerrain);

        wobblyTerrain.onTerrainLoaded += OnTerrainLoaded;

        if (wobblyTerrain.GetTerrain())
        {
            OnTerrainLoaded(wobblyTerrain);
        }
    }

    public void Unassign(WobblyTerrain wobblyTerrain)
    {
        wobblyTerrain.onTerrainLoaded -= OnTerrainLoaded;

        // Moves the last terrain into the removed slot, so list order is not kept.
        wobblyTerrains.RemoveSwapBack(wobblyTerrain);
    }

    private void OnTerrainLoaded(WobblyTerrain wobblyTerrain)
    {
        Terrain terrain = wobblyTerrain.GetTerrain();

        if (terrain)
        {
            if (overrideData)
            {
                overrideData.ApplyDetailOverrides(terrain);
            }

            if (holidayLayersDatas != null)
            {
                for (int i = 0; i < holidayLayersDatas.Length; i++)
                {
                    holidayLayersDatas[i].Apply(terrain);
                }
            }
        }
    }

    // Copy of each terrain's layer array taken before a bake, used to restore it afterwards.
    private Dictionary<Terrain, TerrainLayer[]> previousTerrainLayersDic;

    private void OnPreBakeSomething()
    {
        if (previousTerrainLayersDic == null)
        {
            previousTerrainLayersDic = new Dictionary<Terrain, TerrainLayer[]>();
        }

        previousTerrainLayersDic.Clear();

        // Looks terrains up in the scene rather than through the registered list, so it also works
        // outside play mode.
        foreach (WobblyTerrain x in FindObjectsOfType<WobblyTerrain>())
        {
            Terrain terrain = x.GetComponentInChildren<Terrain>();

            if (terrain)
            {
                // The Clone copies the array of layer references, not the layer assets, which is
                // enough to restore the assignment.
                previousTerrainLayersDic.Add(terrain, (TerrainLayer[])terrain.terrainData.terrainLayers.Clone());

                if (holidayLayersDatas != null)
                {
                    for (int i = 0; i < holidayLayersDatas.Length; i++)
                    {
                        holidayLayersDatas[i].Apply(terrain);
                    }
                }
            }
        }
    }

    private void OnPostBakeSomething()
    {
        if (previousTerrainLayersDic == null)
        {
            previousTerrainLayersDic = new Dictionary<Terrain, TerrainLayer[]>();
        }

        foreach (WobblyTerrain x in FindObjectsOfType<WobblyTerrain>())
        {
            Terrain terrain = x.GetComponentInChildren<Terrain>();

            if (terrain)
            {
                // Restores only the terrains recorded by the last pre-bake and flushes each one so
                // the change takes effect.
                if(previousTerrainLayersDic.TryGetValue(terrain, out TerrainLayer[] terrainLayers))
                {
                    terrain.terrainData.terrainLayers = terrainLayers;

                    terrain.Flush();
                }
            }
        }
    }

    // Minimap capture and terrain bakes share the same apply-then-restore pair, so each Pre call
    // must be followed by its Post call.
    public void OnPreMinimapCreate()
    {
        OnPreBakeSomething();
    }

    public void OnPostMinimapCreate()
    {
        OnPostBakeSomething();
    }

    public void OnPreBakeTerrain()
    {
        OnPreBakeSomething();
    }

    public void OnPostBakeTerrain()
    {
        OnPostBakeSomething();
    }

    // True when no registered terrain has a load pending, including when none are registered.
    public bool HasFinishedLoadingTerrain()
    {
        foreach (WobblyTerrain wobblyTerrain in wobblyTerrains)
        {
            if (!wobblyTerrain.HasFinishedLoading())
            {
                return false;
            }
        }

        return true;
    }

    public int GetRendererdTerrains()
    {
        // Value from the last UpdateTerrains run, which happens on two of every three frames.
        return renderedTerrains;
    }
}
