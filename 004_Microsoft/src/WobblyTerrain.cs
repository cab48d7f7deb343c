/*
 * Swaps one terrain chunk between a live Unity Terrain, streamed through Addressables, and baked
 * mesh LODs with combined tree meshes. In play mode, Start registers the chunk with
 * WobblyTerrainManager, which then calls SetActiveLOD and SetTerrainLoad from player distances. An
 * LOD with baked terrain renderers shows them and disables the Terrain component; an LOD without
 * them falls back to the live Terrain. Each swap turns off only the renderer set last turned on.
 * bTerrainDirty makes the next SetActiveLOD reapply even an unchanged LOD after a load, unload or
 * tree toggle, and graphics settings set the detail distance once a terrain exists.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

using VisualDesignCafe.Rendering.Nature;

[DisallowMultipleComponent, ExecuteAlways, ExecuteInEditMode]
public class WobblyTerrain: MonoBehaviour
{
    /// <summary>
    /// Instantiated as a child when loading is requested; an instance without a Terrain component
    /// is released again.
    /// </summary>
    [SerializeField] private AssetReference terrainPrefab;
    /// <summary>
    /// When set, this terrain is used directly from Start, and SetTerrainLoad never streams
    /// anything in or out.
    /// </summary>
    [SerializeField] private Terrain keepTerrainLoaded;
    /// <summary>
    /// Their child renderers are collected in Start and shown only while no combined tree LOD is
    /// active.
    /// </summary>
    [SerializeField] private List<GameObject> treeInstancesGameObjects;
    /// <summary>
    /// Turned into LOD-keyed dictionaries in Start; two entries with the same lod make
    /// Dictionary.Add throw.
    /// </summary>
    [SerializeField, HideInInspector] private BakedWobblyTerrain[] bakedTerrainLODs;
    [SerializeField, HideInInspector] private BakedWobblyTerrain[] bakedTreesLODs;
    [SerializeField, HideInInspector] private GameObject bakedCombinedFolder;
    [SerializeField, HideInInspector] private Vector3 bakedTerrainSize;

    private Renderer[] treeInstancesRenderers;

    private Terrain terrain;

    public event System.Action<WobblyTerrain> onTerrainLoaded;
    public event System.Action<WobblyTerrain> onTerrainUnloaded;

    private Vector3 cachedPosition;

    /// <summary>
    /// Length of the baked XZ diagonal, e.g. a 500 by 500 size gives about 707.1.
    /// </summary>
    private float distanceToCenter;

    private Dictionary<int, Renderer[]> terrainMeshRenderersLOD;
    private Dictionary<int, Renderer[]> combinedTreesLOD;

    /// <summary>
    /// The renderer set currently turned on, so a swap only turns off this set instead of every
    /// LOD.
    /// </summary>
    private Renderer[] lastActiveCombinedTrees;
    private Renderer[] lastTerrainMeshRenderers;

    /// <summary>
    /// Starts at -1, which matches no requested LOD, so the first SetActiveLOD always applies.
    /// </summary>
    private int activeLOD;
    private bool bTerrainLoad;
    /// <summary>
    /// True while an InstantiateAsync is outstanding; HasFinishedLoading reports its inverse.
    /// </summary>
    private bool bTerrainPendingLoad;
    private bool bTerrainDirty;

    private bool bTreesEnabled = true;
    private float detailDistance;

    void Start()
    {
        if (Application.isPlaying)
        {
            // Drops any reference kept from edit mode, where the branch below assigns
            // keepTerrainLoaded; the launch-terrain case reassigns it further down.
            if (terrain)
            {
                terrain = null;
            }

            //Upload the mesh data on the CPU to upload the mesh onto the GPU
            {
                MeshFilter[] meshFilters = GetComponentsInChildren<MeshFilter>();

                for (int meshFilterIndex = 0; meshFilterIndex < meshFilters.Length; meshFilterIndex++)
                {

                    // Passing true also frees the CPU-side copy, so scripts can no longer read
                    // these meshes afterwards.
                    if (meshFilters[meshFilterIndex].sharedMesh)
                    {
                        //Upload to the GPU as much as we can
                        meshFilters[meshFilterIndex].sharedMesh.UploadMeshData(true);
                    }
                }
            }

            distanceToCenter = new Vector2(bakedTerrainSize.x, bakedTerrainSize.z).magnitude;
            // Center used by the manager's distance tests. For example, a size of (1000, 200,
            // 1000) on an unrotated, unscaled transform gives position + (500, 100, 500); the
            // manager then ignores y.
            cachedPosition = transform.position + transform.InverseTransformVector(bakedTerrainSize * 0.5f);

            //Load tree previews
            {
                // Includes inactive children, so previews disabled in the scene are switched on
                // here.
                WobblyBakedTerrain[] wobblyBakedTerrains = GetComponentsInChildren<WobblyBakedTerrain>(true);

                for (int bakedTerrainIndex = 0; bakedTerrainIndex < wobblyBakedTerrains.Length; bakedTerrainIndex++)
                {
                    wobblyBakedTerrains[bakedTerrainIndex].gameObject.SetActive(true);
                }
            }

            // Registering before the keepTerrainLoaded branch below means the manager's
            // onTerrainLoaded handler also receives that terrain.
            if (UnitySingleton<WobblyTerrainManager>.Instance)
            {
                UnitySingleton<WobblyTerrainManager>.Instance.Assign(this);
            }

            //Find tree renderers
            {
                List<Renderer> renderers = new List<Renderer>();

                for (int x = 0; x < treeInstancesGameObjects.Count; x++)
                {
                    // Null entries in the inspector list are skipped; the list itself must exist.
                    if (treeInstancesGameObjects[x])
                    {
                        Renderer[] rendererArray = treeInstancesGameObjects[x].GetComponentsInChildren<Renderer>();

                        renderers.AddRange(rendererArray);
                    }
                }

                treeInstancesRenderers = renderers.ToArray();
            }

            //Setup tree LOD dic
            if (bakedTreesLODs != null)
            {
                combinedTreesLOD = new Dictionary<int, Renderer[]>();

                for (int treesIndex = 0; treesIndex < bakedTreesLODs.Length; treesIndex++)
                {
                    combinedTreesLOD.Add(bakedTreesLODs[treesIndex].lod, bakedTreesLODs[treesIndex].renderers);
                }
            }

            if (bakedTerrainLODs != null)
            {
                terrainMeshRenderersLOD = new Dictionary<int, Renderer[]>();

                for (int terrainsIndex = 0; terrainsIndex < bakedTerrainLODs.Length; terrainsIndex++)
                {
                    terrainMeshRenderersLOD.Add(bakedTerrainLODs[terrainsIndex].lod, bakedTerrainLODs[terrainsIndex].renderers);
                }
            }

            activeLOD = -1;

            OnApplySettings();

            //If we are a launch terrain, we should always keep the terrain loaded
            if (keepTerrainLoaded)
            {
                // The terrain field is still null here, so SetActiveLOD falls back to LOD 1;
                // TerrainLoaded then marks the chunk dirty, so the next SetActiveLOD call
                // reapplies with the terrain present.
                SetActiveLOD(0);

                terrain = keepTerrainLoaded;
                TerrainLoaded(terrain);
            }
        }
        else
        {
            if (keepTerrainLoaded)
            {
                terrain = keepTerrainLoaded;
            }
        }
    }

    private void OnValidate()
    {
    }

    private void OnEnable()
    {
        if (Application.isPlaying)
        {
            SaveGameManager.onApplySettings += OnApplySettings;

            OnApplySettings();
        }
    }

    private void OnDisable()
    {
        if (Application.isPlaying)
        {
            SaveGameManager.onApplySettings -= OnApplySettings;
        }
    }

    /// <summary>
    /// Does nothing without graphics data or a loaded terrain, so detailDistance keeps its last
    /// value. The render-distance setting scales detail distance between 0 and 250, e.g. 0.4 gives
    /// 100, and Lerp clamps values outside 0–1.
    /// </summary>
    private void OnApplySettings()
    {
        SaveGraphicsData saveGraphicsData = SaveGameManager.Instance.GetGraphicsData();

        if (saveGraphicsData == null)
        {
            return;
        }

        if (terrain)
        {
            float renderDistanceToHigherSampling = 250f;

            detailDistance = terrain.detailObjectDistance = Mathf.Lerp(0, renderDistanceToHigherSampling, saveGraphicsData.renderDistance);

            if (bTreesEnabled)
            {
                terrain.treeDistance = 100000;
                terrain.treeBillboardDistance = terrain.treeDistance;
            }
            else
            {
                terrain.treeDistance = 0;
                terrain.treeBillboardDistance = terrain.treeDistance;
            }

            // The NatureRenderer is added to the terrain's object in TerrainLoaded, so it is found
            // among this object's children.
            NatureRenderer natureRenderer = GetComponentInChildren<NatureRenderer>();
            if (natureRenderer)
            {
                natureRenderer.DetailDistance = detailDistance;
            }
        }
    }

    void OnDestroy()
    {
        if (Application.isPlaying && (UnitySingleton<WobblyTerrainManager>.InstanceExists))
        {
            UnitySingleton<WobblyTerrainManager>.GetRawInstance().Unassign(this);
        }

        // Releases a streamed terrain instance; with keepTerrainLoaded set, nothing is released.
        SetTerrainLoad(false);
    }

    /// <summary>
    /// With a baked set for lod, swaps it in and disables the Terrain component; the same set as
    /// last time returns without changes. Without a set, hides the previous one and enables the
    /// live Terrain. The terrain is touched only when bTerrainExists says it is loaded.
    /// </summary>
    private void SetTerrainLODActive(int lod, bool bTerrainExists)
    {
        Renderer[] meshRenderers = null;

        if (terrainMeshRenderersLOD != null)
        {
            terrainMeshRenderersLOD.TryGetValue(lod, out meshRenderers);
        }

        if (meshRenderers != null)
        {
            if (lastTerrainMeshRenderers != meshRenderers)
            {
                if (lastTerrainMeshRenderers != null)
                {
                    for (int i = 0; i < lastTerrainMeshRenderers.Length; i++)
                    {
                        lastTerrainMeshRenderers[i].gameObject.SetActive(false);
                    }
                }

                for (int i = 0; i < meshRenderers.Length; i++)
                {
                    meshRenderers[i].gameObject.SetActive(true);
                }

                lastTerrainMeshRenderers = meshRenderers;

                if (bTerrainExists)
                {
                    terrain.enabled = false;
                }
            }
            else
            {
                // A newly loaded terrain is already disabled by TerrainLoaded, so an unchanged set
                // needs no work.
                return;
            }
        }
        else
        {
            if (lastTerrainMeshRenderers != null)
            {
                for (int i = 0; i < lastTerrainMeshRenderers.Length; i++)
                {
                    lastTerrainMeshRenderers[i].gameObject.SetActive(false);
                }

                lastTerrainMeshRenderers = null;
            }

            if (bTerrainExists)
            {
                terrain.enabled = true;
            }
        }
    }

    /// <summary>
    /// Uses the combined trees baked for lod when they exist and trees are enabled, hiding
    /// individual tree instances. Otherwise it hides the combined set and shows the individual
    /// instance renderers gathered in Start.
    /// </summary>
    private void SetTreesLODActive(int lod)
    {
        Renderer[] meshRenderers = null;

        if (combinedTreesLOD != null && bTreesEnabled)
        {
            combinedTreesLOD.TryGetValue(lod, out meshRenderers);
        }

        if (meshRenderers != null)
        {
            if (lastActiveCombinedTrees != meshRenderers)
            {
                if (lastActiveCombinedTrees != null)
                {
                    for (int i = 0; i < lastActiveCombinedTrees.Length; i++)
                    {
                        lastActiveCombinedTrees[i].gameObject.SetActive(false);
                    }
                }

                for (int i = 0; i < meshRenderers.Length; i++)
                {
                    meshRenderers[i].gameObject.SetActive(true);
                }

                lastActiveCombinedTrees = meshRenderers;
            }

            // Runs even when the combined set did not change, so instances enabled elsewhere are
            // hidden again.
            for (int x = 0; x < treeInstancesRenderers.Length; x++)
            {
                treeInstancesRenderers[x].gameObject.SetActive(false);
            }
        }
        else
        {
            if (lastActiveCombinedTrees != null)
            {
                for (int i = 0; i < lastActiveCombinedTrees.Length; i++)
                {
                    lastActiveCombinedTrees[i].gameObject.SetActive(false);
                }
            }

            lastActiveCombinedTrees = null;

            for (int x = 0; x < treeInstancesRenderers.Length; x++)
            {
                treeInstancesRenderers[x].gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Returns false when LOD 0 is requested without a loaded terrain; LOD 1 is applied instead.
    /// For example, repeated requests for 0 keep re-running this method, because activeLOD stays 1,
    /// until the terrain arrives.
    /// </summary>
    public bool SetActiveLOD(int lod)
    {
        if (activeLOD == lod && (!bTerrainDirty))
        {
            return true;
        }

        bTerrainDirty = false;

        bool bLODValid = true;

        // Unity's bool conversion, so a destroyed terrain counts as missing.
        bool bTerrainExists = terrain;

        if (lod == 0 && !bTerrainExists)
        {
            lod = 1;
            bLODValid = false;
        }

        activeLOD = lod;

        SetTerrainLODActive(lod, bTerrainExists);

        SetTreesLODActive(lod);

        return bLODValid;
    }

    /// <summary>
    /// Acts only on a change of request. The request is recorded even for launch terrains, which
    /// then return without streaming. A load starts only when none is pending, the key is valid and
    /// no terrain exists. An unload releases the instance and moves LOD 0 down to 1.
    /// </summary>
    public void SetTerrainLoad(bool bTerrainLoad)
    {
        if (this.bTerrainLoad == bTerrainLoad)
        {
            return;
        }

        this.bTerrainLoad = bTerrainLoad;

        if (keepTerrainLoaded)
        {
            return;
        }

        if (bTerrainLoad)
        {
            // An outstanding load already covers the request; if the request went false in the
            // meantime, OnTerrainLoaded sees that at completion.
            if (bTerrainPendingLoad)
            {
                return;
            }

            if ((terrainPrefab != null) && terrainPrefab.RuntimeKeyIsValid() && (terrain == false))
            {
                bTerrainPendingLoad = true;
                // Instantiated in world space under this transform; trackHandle true lets
                // ReleaseInstance take the instance GameObject later.
                Addressables.InstantiateAsync(terrainPrefab, transform, true, true).Completed += OnTerrainLoaded;
            }
        }
        else
        {
            // An unload during a pending load finds no terrain here, and the completion handler
            // releases the late instance instead.
            if (terrain)
            {
                Addressables.ReleaseInstance(terrain.gameObject);
                terrain = null;

                bTerrainDirty = true;

                // LOD 0 cannot show without the terrain; bTerrainDirty was just set, so this call
                // reapplies LOD 1 even if it is already active.
                if (activeLOD == 0)
                {
                    SetActiveLOD(1);
                }

                onTerrainUnloaded?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Clears the pending flag whatever the outcome. A successful instance is kept only if loading
    /// is still requested and it carries a Terrain, and the chunk is marked dirty either way.
    /// </summary>
    private void OnTerrainLoaded(AsyncOperationHandle<GameObject> handle)
    {
        bTerrainPendingLoad = false;

        if (handle.Status == AsyncOperationStatus.Succeeded)
        {
            if (bTerrainLoad)
            {
                terrain = handle.Result.GetComponent<Terrain>();

                if (!terrain)
                {
                    Addressables.ReleaseInstance(handle.Result);
                }
                else
                {
                    TerrainLoaded(terrain);
                }
            }
            else
            {
                Addressables.ReleaseInstance(handle.Result);
            }
        }

        bTerrainDirty = true;
    }

    /// <summary>
    /// Shared by streamed and launch terrains. The Terrain component starts disabled until an LOD
    /// without baked meshes enables it, and the terrain is snapped to this object's origin before
    /// settings, nature mode and the loaded event are applied.
    /// </summary>
    private void TerrainLoaded(Terrain terrain)
    {
        terrain.enabled = false;
        terrain.gameObject.AddComponent<NatureRenderer>();
        terrain.transform.localPosition = Vector3.zero;
        terrain.transform.localRotation = Quaternion.identity;

        OnApplySettings();
        UnitySingleton<WobblyTerrainManager>.Instance.ApplyNatureMode(this);

        bTerrainDirty = true;

        onTerrainLoaded?.Invoke(this);
    }
    
    /// <summary>
    /// Marks the chunk dirty so the current LOD is reapplied with the new tree setting, then
    /// refreshes the terrain's tree distances.
    /// </summary>
    public void SetTreeEnabled(bool bTreesEnabled)
    {
        this.bTreesEnabled = bTreesEnabled;

        bTerrainDirty = true;

        SetActiveLOD(activeLOD);

        OnApplySettings();
    }

    public float GetDetailDistance()
    {
        return detailDistance;
    }

    public Vector3 GetPosition()
    {
        return cachedPosition;
    }

    /// <summary>
    /// Also true when nothing was ever requested.
    /// </summary>
    public bool HasFinishedLoading()
    {
        return !bTerrainPendingLoad;
    }

    public float GetDistanceToCenter()
    {
        return distanceToCenter;
    }

    public Terrain GetTerrain()
    {
        return terrain;
    }
}
