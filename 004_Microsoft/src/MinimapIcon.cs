/*
 * Keeps one minimap icon's sprite, per-player visibility, clamping, scale and area settings, and
 * packs them into a cached MinimapIconData snapshot that the MinimapIconRenderer singleton reads.
 * The component registers with that renderer in OnEnable and unregisters in OnDisable. Most
 * setters raise bDataDirty, so GetMinimapIconData rebuilds the snapshot only after a change, when
 * forced, or when the icon transform has moved. The internal classes below group icon vertices by
 * texture and override-material id into pooled batches. They then copy those batches into reusable
 * Unity meshes, which are drawn through a CommandBuffer or Graphics.DrawMesh.
 */
using HawkNetworking;
using Rewired;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

public class MinimapIcon : MonoBehaviour
{
    [SerializeField] protected Sprite iconSprite;
    [SerializeField] protected Material overrideMaterial;
    [SerializeField] protected MinimapCategory minimapCategory;
    [SerializeField] protected bool bUseCameraRotation = true;
    [SerializeField] protected bool bClampToMinimap = false;
    [SerializeField] protected Transform overrideIconTransform;
    [SerializeField] protected float iconScale = 1f;

    /// <summary>
    /// When set and nothing is dirty, GetMinimapIconData returns the cached snapshot without even
    /// checking whether the transform moved.
    /// </summary>
    [SerializeField, HawkReadOnly] protected bool bBaked = false;
    [SerializeField] protected MinimapIconMapInfoData infoData;
    [SerializeField] protected int orderid = 0;

    /// <summary>
    /// The sprite rect normalised to its texture, computed in SetIcon_Internal: x and y hold the
    /// offset, z and w hold the size.
    /// </summary>
    Vector4 spriteUV;
    /// <summary>
    /// The snapshot returned by GetMinimapIconData; it is refreshed only when the dirty flag,
    /// bAlwaysDirty or transform movement calls for it.
    /// </summary>
    MinimapIconData threadData;

    bool bAlwaysDirty;
    /// <summary>
    /// Taken from the serialized iconScale in Awake, so SetIconScaleToDefault can restore it after
    /// runtime changes.
    /// </summary>
    float defaultIconScale;

    PlayerVisibility visibility = PlayerVisibility.All;
    bool bOverrideCategoryVisiblity = false;
    bool bGlobalVisible = true;
    bool bDataDirty = true;
    /// <summary>
    /// A per-player bitmask; bClampToMinimap only seeds it in Awake, and SetClampToMinimap(bool)
    /// overwrites every bit.
    /// </summary>
    PlayerVisibility clampedMinimap;

    /// <summary>
    /// One multiplier per Rewired player, indexed by local id and starting at 1; the snapshot holds
    /// this same array reference, so later writes show up without marking data dirty.
    /// </summary>
    float[] playerScaleOffsets;

    /// <summary>
    /// Set through SetArea; it stays 0 until SetArea is called.
    /// </summary>
    int areaHashCode;
    bool bDisableHeightBand = false;
    /// <summary>
    /// Takes precedence over infoData in GetInfoData.
    /// </summary>
    MinimapIconMapInfo overrideInfo;

    protected virtual void Awake()
    {
        defaultIconScale = iconScale;
        // Only a true serialized flag sets this here; otherwise clampedMinimap keeps its default
        // value.
        if (bClampToMinimap) clampedMinimap = PlayerVisibility.All;
        if (!overrideIconTransform) overrideIconTransform = transform;

        // The array is sized by Rewired's player count, so a local id outside 0 to count-1 throws
        // in SetPlayerIconScaleOffset.
        playerScaleOffsets = new float[ReInput.players.allPlayerCount];
        for (int a = 0; a < playerScaleOffsets.Length; a++)
        {
            playerScaleOffsets[a] = 1;
        }

        // Computes spriteUV for the serialized sprite and marks data dirty; it passes true, which
        // releases any addressable handle.
        SetIcon(iconSprite, minimapCategory);
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnEnable()
    {
        // Registration is skipped when no renderer is available, and this method does not retry it
        // later.
        if (!UnitySingleton<MinimapIconRenderer>.Instance)
            return;

        UnitySingleton<MinimapIconRenderer>.GetRawInstance().AssignIcon(this);
    }

    protected virtual void OnDisable()
    {
        if (!UnitySingleton<MinimapIconRenderer>.InstanceExists)
            return;

        UnitySingleton<MinimapIconRenderer>.GetRawInstance().UnassignIcon(this);
    }

    /// <summary>
    /// Handle from the AssetReference overload of SetIcon; it is kept while its sprite is in use
    /// and released on destroy or on the next SetIcon.
    /// </summary>
    AsyncOperationHandle<Sprite> handle;
    private void OnDestroy()
    {
        if (handle.IsValid())
        {
            Addressables.Release(handle);
        }
    }

    void OnValidate()
    {
        // Runs in the editor when values change, so an inspector edit to iconScale also raises the
        // dirty flag.
        SetIconScale(iconScale);
    }

    public void SetGlobalVisible(bool bGlobalVisible)
    {
        this.bGlobalVisible = bGlobalVisible;
        bDataDirty = true;
    }

    public void ShowAll()
    {
        visibility = PlayerVisibility.All;
        bDataDirty = true;
    }

    public void HideAll()
    {
        visibility = PlayerVisibility.None;
        bDataDirty = true;
    }

    public void SetPlayerIconScaleOffset(int localid, float scale)
    {
        // There is no bounds check; localid must be below the Rewired player count used in Awake.
        playerScaleOffsets[localid] = scale;
    }

    public void SetPlayerIconScaleOffset(PlayerController playerController, float scale)
    {
        int id = playerController.GetLocalPlayerid();
        SetPlayerIconScaleOffset(id, scale);
    }

    public void ResetPlayerIconScaleOffset(int localid)
    {
        SetPlayerIconScaleOffset(localid, 1);
    }

    public void ResetPlayerIconScaleOffset(PlayerController playerController)
    {
        SetPlayerIconScaleOffset(playerController, 1);
    }

    public void Show(PlayerController playerController)
    {
        PlayerVisibility visibility = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        // The player's bit is ORed in; for example, None plus player one's mask gives just that
        // mask, and other players' bits are untouched.
        this.visibility |= visibility;
        bDataDirty = true;
    }

    public void Hide(PlayerController playerController)
    {
        PlayerVisibility visibility = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        // Clears only this player's bit.
        this.visibility &= ~visibility;
        bDataDirty = true;
    }

    public bool IsGlobalVisible()
    {
        return bGlobalVisible;
    }

    public bool IsVisible(PlayerController playerController)
    {
        PlayerVisibility visibility = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        // True when any bit of the player's mask is also set here.
        return (this.visibility & visibility) != 0;
    }

    public PlayerVisibility GetPlayerVisibility()
    {
        return visibility;
    }

    public Sprite GetIconSprite()
    {
        return iconSprite;
    }

    public Vector4 GetIconSpriteUV()
    {
        return spriteUV;
    }

    public MinimapCategory GetMinimapCategory()
    {
        return minimapCategory;
    }

    public PlayerVisibility GetClampToMinimap()
    {
        return clampedMinimap;
    }

    public Transform GetIconTransform()
    {
        return overrideIconTransform;
    }

    public virtual MinimapIconData GetMinimapIconData()
    {
        // Baked icons skip the transform check entirely, so movement is ignored until something
        // marks data dirty.
        if (bBaked && !bDataDirty) return threadData;

        Transform iconTransform = GetIconTransform();
        if (iconTransform)
        {
            if (bDataDirty || bAlwaysDirty || iconTransform.hasChanged)
            {
                // hasChanged is cleared so the next call rebuilds only if the transform moves
                // again.
                iconTransform.hasChanged = false;
                bDataDirty = false;

                threadData.position = iconTransform.position;
                threadData.yRotation = iconTransform.eulerAngles.y;
                threadData.spriteUV = GetIconSpriteUV();
                threadData.playerVisibility = GetPlayerVisibility();
                threadData.category = GetMinimapCategory();
                threadData.clampedMinimap = GetClampToMinimap();
                threadData.bUsingCameraRotation = IsUsingCameraRotation();
                threadData.iconScale = GetIconScale();
                threadData.bOverrideCategoryVisiblity = IsOverrideCategoryVisibility();
                // This shares the array reference rather than copying values.
                threadData.playerScaleOffsets = playerScaleOffsets;
                threadData.orderid = orderid;
                threadData.bGlobalVisible = bGlobalVisible;
                threadData.areaHashCode = areaHashCode;
                threadData.overrideMaterial = overrideMaterial;
                threadData.bDisableHeightBand = bDisableHeightBand;

                // An id of 0 means no override; together with the texture, this id picks the batch
                // in MinimapThreadData.GetMeshData.
                if (overrideMaterial)
                {
                    threadData.overrideMaterialID = overrideMaterial.GetInstanceID();
                }
                else
                {
                    threadData.overrideMaterialID = 0;
                }

                if (iconSprite)
                {
                    threadData.texture = iconSprite.texture;
                }
                else
                {
                    threadData.texture = null;
                }
            }
        }
        else
        {
            // If the override transform was destroyed, the icon falls back to its own transform;
            // this call still returns the earlier snapshot unchanged.
            overrideIconTransform = transform;
        }

        return threadData;
    }

    public Vector3 GetIconPosition()
    {
        // This reads the position from the last rebuilt snapshot, not from the live transform.
        return threadData.position;
    }

    public void SetAlwaysDirty(bool bAlwaysDirty)
    {
        // When true, every GetMinimapIconData call rebuilds the snapshot, unless the icon is baked
        // and clean.
        this.bAlwaysDirty = bAlwaysDirty;
    }

    public bool IsOverrideCategoryVisibility()
    {
        return bOverrideCategoryVisiblity;
    }

    public void SetOverrideCategoryVisiblity(bool bOverrideCategoryVisiblity)
    {
        this.bOverrideCategoryVisiblity = bOverrideCategoryVisiblity;
        bDataDirty = true;
    }

    public float GetIconScale()
    {
        return iconScale;
    }

    public void SetIconScaleToRadius(float radius)
    {
        // Scale equals diameter divided by 30; for example, radius 15 gives 15 × 2 / 30 = 1.
        SetIconScale((1f / 30f) * radius * 2f);
    }

    public void SetIconScale(float iconScale)
    {
        this.iconScale = iconScale;
        bDataDirty = true;
    }

    public void SetDisableHeightBand(bool bDisableHeightBand)
    {
        // This does not mark data dirty, so the value reaches the snapshot only at the next
        // rebuild.
        this.bDisableHeightBand = bDisableHeightBand;
    }

    public void SetBaked(bool bBaked)
    {
        // Once baked is set, the cached snapshot is returned until another setter raises
        // bDataDirty.
        this.bBaked = bBaked;
    }

    public void SetOrderid(int orderid)
    {
        this.orderid = orderid;
        bDataDirty = true;
    }

    public void SetIconScaleToDefault()
    {
        SetIconScale(defaultIconScale);
    }

    public void SetIconTransform(Transform iconTransform)
    {
        // A null transform here is replaced by the own transform on the next GetMinimapIconData
        // call.
        this.overrideIconTransform = iconTransform;
    }


    public void SetIcon(AssetReferenceT<Sprite> iconSpriteReference, MinimapCategory minimapCategory)
    {
        // Any earlier load is released before a new one starts, so only one handle is held at a
        // time.
        if (this.handle.IsValid())
        {
            Addressables.Release(this.handle);
        } 

        this.handle = Addressables.LoadAssetAsync<Sprite>(iconSpriteReference);    
        // Sprite and category are applied only after a successful load; on failure the icon keeps
        // its previous sprite and category. false keeps the handle alive, because the loaded
        // sprite belongs to it.
        this.handle.Completed += (x) =>
        {
            if (x.Status == AsyncOperationStatus.Succeeded)
            {
                this.SetIcon_Internal(x.Result, minimapCategory, false);
            }
        };      
    }

    public void SetIcon(Sprite iconSprite, MinimapCategory minimapCategory)
    {
        // A directly assigned sprite replaces any addressable one, so the handle is released and
        // reset here.
        SetIcon_Internal(iconSprite, minimapCategory, true);
    }

    private void SetIcon_Internal(Sprite iconSprite, MinimapCategory minimapCategory, bool bReleaseHandle)
    {
        this.iconSprite = iconSprite;
        this.minimapCategory = minimapCategory;

        // For example, a 32×32 rect at (64,0) in a 256×128 texture gives UV (0.25, 0, 0.125,
        // 0.25); a null sprite leaves spriteUV unchanged.
        if (iconSprite)
        {
            Rect iconRect = iconSprite.rect;
            iconRect.x /= iconSprite.texture.width;
            iconRect.width /= iconSprite.texture.width;
            iconRect.y /= iconSprite.texture.height;
            iconRect.height /= iconSprite.texture.height;
            spriteUV.x = iconRect.x;
            spriteUV.y = iconRect.y;
            spriteUV.z = iconRect.width;
            spriteUV.w = iconRect.height;
        }

        if (bReleaseHandle && this.handle.IsValid())
        {
            Addressables.Release(this.handle);
            // Resetting to a default handle makes IsValid false, so OnDestroy and later SetIcon
            // calls do not release it twice.
            this.handle = new AsyncOperationHandle<Sprite>();
        }

        bDataDirty = true;
    }

    public virtual void SetVisibility(PlayerVisibility visibility)
    {
        this.visibility = visibility;
        bDataDirty = true;
    }

    public virtual bool IsVisibleToSomeone()
    {
        return visibility != PlayerVisibility.None;
    }

    public void SetClampToMinimap(bool bClampToMinimap, PlayerController playerController)
    {
        // This changes only the given player's clamp bit, unlike the bool-only overload, which
        // sets every player at once.
        PlayerVisibility visibility = PlayerVisibilityRenderer.GetPlayerMask(playerController);
        if (bClampToMinimap)
        {
            clampedMinimap |= visibility;
        }
        else
        {
            clampedMinimap &= ~visibility;
        }
        bDataDirty = true;
    }

    public void SetOverrideInfoData(MinimapIconMapInfo overrideInfo)
    {
        this.overrideInfo = overrideInfo;
    }

    public void SetInfoData(MinimapIconMapInfoData infoData)
    {
        this.infoData = infoData;
    }

    public MinimapIconMapInfo GetInfoData()
    {
        // The runtime override wins, then the serialized asset; null comes back when neither is
        // set.
        if (this.overrideInfo != null) return this.overrideInfo;

        if (infoData)
        {
            return infoData.GetInfoData();
        }

        return null;
    }

    public void SetClampToMinimap(bool bClampToMinimap)
    {
        this.bClampToMinimap = bClampToMinimap;
        if (bClampToMinimap)
        {
            clampedMinimap = PlayerVisibility.All;
        }
        else
        {
            clampedMinimap = PlayerVisibility.None;
        }
        bDataDirty = true;
    }

    public void SetUseCameraRotation(bool bUseCameraRotation)
    {
        this.bUseCameraRotation = bUseCameraRotation;
        bDataDirty = true;
    }

    public void SetArea(string area)
    {
        // This uses string.GetHashCode, so a null area throws.
        SetArea(area.GetHashCode());
    }

    public void SetArea(int areaHashCode)
    {
        this.areaHashCode = areaHashCode;
        bDataDirty = true;
    }

    public bool IsUsingCameraRotation()
    {
        return bUseCameraRotation;
    }
}

/// <summary>
/// One draw batch holding every icon vertex that shares a texture and override-material id.
/// MAX_VERTICES only sets the initial list capacities, and ushort indices cap a batch at 65536
/// vertices.
/// </summary>
internal class MinimapThreadDataMeshData
{
    public Texture texture;
    public Material overrideMaterial;
    public int overrideMaterialID;

    const int MAX_VERTICES = 5120;

    public List<Vector3> vertices = new List<Vector3>(MAX_VERTICES);
    public List<Vector2> uvs = new List<Vector2>(MAX_VERTICES);
    public List<ushort> indices = new List<ushort>(MAX_VERTICES);
    public List<Color> vertexColors = new List<Color>(MAX_VERTICES);

    public void Clear()
    {
        vertices.Clear();
        uvs.Clear();
        indices.Clear();
        vertexColors.Clear();
    }

    /// <summary>
    /// This appends one sequential index per vertex, expecting indices to be empty; under quad
    /// topology, each four vertices form one icon.
    /// </summary>
    public void GenerateIndices()
    {
        for (int a = 0; a < vertices.Count; a++)
        {
            indices.Add((ushort)a);
        }
    }
} 

/// <summary>
/// Pools draw batches: active ones live in meshData, and cleared ones wait in meshDataUnused for
/// reuse, so their list capacity is kept across frames.
/// </summary>
internal class MinimapThreadData
{
    List<MinimapThreadDataMeshData> meshData = new List<MinimapThreadDataMeshData>();
    List<MinimapThreadDataMeshData> meshDataUnused = new List<MinimapThreadDataMeshData>();
    
    public void GenerateIndices()
    {
        for (int a = 0; a < meshData.Count; a++)
        {
            meshData[a].GenerateIndices();
        }
    }

    public MinimapThreadDataMeshData GetMeshData(Texture texture, Material overrideMaterial, int overrideMaterialID)
    {
        for (int a = 0; a < meshData.Count; a++)
        {
            // Batches match on the texture reference and the material id only; the material object
            // itself is not compared.
            if (meshData[a].texture == texture && meshData[a].overrideMaterialID == overrideMaterialID)
            {
                return meshData[a];
            }
        }

        var mesh = default(MinimapThreadDataMeshData);
        if (meshDataUnused.Count == 0)
        {
            mesh = new MinimapThreadDataMeshData();
        }
        else
        {
            // Reuses the last unused batch and clears it before assigning its new keys.
            mesh = meshDataUnused[meshDataUnused.Count - 1];
            meshDataUnused.RemoveAt(meshDataUnused.Count - 1);
            mesh.Clear();
        }

        mesh.texture = texture;
        mesh.overrideMaterialID = overrideMaterialID;
        mesh.overrideMaterial = overrideMaterial;
        meshData.Add(mesh);
        return mesh;
    }

    public void Clear()
    {
        for (int a = 0; a < meshData.Count; a++)
        {
            meshData[a].Clear();
        }
        // Every active batch moves to the unused pool instead of being discarded.
        meshDataUnused.AddRange(meshData);
        meshData.Clear();
    }

    public List<MinimapThreadDataMeshData> GetAllMeshData()
    {
        return meshData;
    }
}

/// <summary>
/// Holds Unity meshes in lists parallel to materials and property blocks, one entry per batch
/// index. Meshes beyond activeMeshCount are kept for reuse but not drawn.
/// </summary>
internal class MinimapPlayerMeshes
{
    public List<Mesh> meshes = new List<Mesh>();
    public List<MaterialPropertyBlock> materialPropertyBlocks = new List<MaterialPropertyBlock>();
    public List<Material> materials = new List<Material>();

    Material material;

    public MinimapPlayerMeshes(Material material)
    {
        this.material = material;
    }

    int activeMeshCount = 0;

    /// <summary>
    /// The shader property id is looked up once and shared by all instances.
    /// </summary>
    static int Shader_TextureID = Shader.PropertyToID("_MainTexture");

    public void Render(CommandBuffer buffer, Matrix4x4 matrix)
    {
        for (int a = 0; a < activeMeshCount; a++)
        {
            buffer.DrawMesh(meshes[a], matrix, materials[a], submeshIndex: 0, shaderPass: 0, materialPropertyBlocks[a]);
        }
      
    }

    public void Render(Camera camera, Matrix4x4 matrix, int layer)
    {
        for (int a = 0; a < activeMeshCount; a++)
        {
            Graphics.DrawMesh(meshes[a], matrix, materials[a], layer, camera, 0, materialPropertyBlocks[a], false, false, false);
        }
    }

    public void Cleanup()
    {
        for (int a = 0; a < meshes.Count; a++)
        {
            // Only the meshes are destroyed; materials come from batches or the constructor and
            // are just dropped from the list.
            Object.Destroy(meshes[a]);
        }
        meshes.Clear();
        materialPropertyBlocks.Clear();
        activeMeshCount = 0;
        materials.Clear();
    }

    internal void GenerateMeshData(MinimapThreadData threadData)
    {
        var allMeshData = threadData.GetAllMeshData();
        // Batch a always maps to mesh slot a, so slots are reused in order and new ones are
        // appended only when the batch count grows.
        activeMeshCount = allMeshData.Count;
        for (int a = 0; a < activeMeshCount; a++)
        {
                var meshData = allMeshData[a];

            Mesh mesh;
            MaterialPropertyBlock materialPropertyBlock;
     
            // A batch's override material wins; otherwise the material given to the constructor is
            // used.
            Material targetMaterial = meshData.overrideMaterial ? meshData.overrideMaterial : material;
            if (meshes.Count <= a)
            {
                mesh = new Mesh();
                mesh.name = "Minimap Icons";
                // Bounds are fixed and huge because every update below skips bound recalculation,
                // which keeps the icon mesh from being culled.
                mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1000000);
                mesh.MarkDynamic();
                meshes.Add(mesh);
                materials.Add(targetMaterial);
                materialPropertyBlock = new MaterialPropertyBlock();
                materialPropertyBlocks.Add(materialPropertyBlock);
            }
            else
            {
                mesh = meshes[a];
                materials[a] = targetMaterial;
                materialPropertyBlock = materialPropertyBlocks[a];
            }
            // Clearing runs even for empty batches, so an empty slot draws nothing while keeping
            // its place.
            mesh.Clear();

            materialPropertyBlock.SetTexture(Shader_TextureID, meshData.texture);

            if (meshData.vertices.Count > 0)
            {
                mesh.SetVertices(meshData.vertices, 0, meshData.vertices.Count, MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds);
                mesh.SetUVs(0, meshData.uvs);
                // Quad topology needs the index count to be a multiple of four.
                mesh.SetIndices(meshData.indices, MeshTopology.Quads, submesh: 0, calculateBounds: false);
                mesh.SetColors(meshData.vertexColors);
            }
        }
    }
}
