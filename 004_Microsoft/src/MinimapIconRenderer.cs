/*
 * Collects per-icon data from registered minimap icons, bakes it into one batched icon mesh per
 * local player, and draws that mesh when a minimap camera is about to cull or when a caller asks.
 * Every third frame, Update snapshots each icon's data into a list shared under a lock. BakeIcons
 * then either runs the bake on the calling thread or queues a job that a worker picks up through
 * ThreadManager. The bake filters icons by category, visibility and loaded area, projects them
 * into clip space, clamps them to the minimap circle and writes four vertices per icon. The result
 * is then handed to the player's mesh on the main thread, and the work object is pooled for the
 * next bake. Per-player category masks have their own lock because the bake reads them from the
 * worker too.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using Rewired;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

[UnitySingleton(UnitySingletonAttribute.Type.Persistent, true, "", false, true)]
public class MinimapIconRenderer : UnitySingleton<MinimapIconRenderer>
{
    /// <summary>
    /// Compared against the squared length of an icon's clip-space XY; an icon beyond it counts as
    /// outside the minimap circle and, when clamped, is pulled back to this length along its
    /// direction.
    /// </summary>
    [SerializeField]
    private float minimapRadiusClamp = 0.81f;
    /// <summary>
    /// Base edge length of an icon quad before iconScale and the player's scale offset are applied.
    /// </summary>
    public const float ICON_SIZE = 30f;

    /// <summary>
    /// Category mask every local player starts with in Awake and returns to through
    /// DefaultCategory.
    /// </summary>
    [SerializeField]
    [EnumFlag]
    private MinimapCategory defaultCategory;
    [SerializeField]
    private Material defaultMaterial;

    /// <summary>
    /// Pool of bake work objects: BakeIcons takes one or creates a new one, and
    /// PostBakeIcons_MainThread puts it back once its mesh data has been consumed.
    /// </summary>
    private Queue<MinimapThreadData> threadDatas = new Queue<MinimapThreadData>();
    /// <summary>
    /// Registered icons; only Update, AssignIcon, UnassignIcon and GetClosestMinimapIcon touch this
    /// list, never the worker bake.
    /// </summary>
    private List<MinimapIcon> icons = new List<MinimapIcon>();

    private object playerActiveCategoriesLock = new object();
    private object iconDataLock = new object();

    /// <summary>
    /// Update fills iconDatas_MainThread without a lock, iconDatas is the shared copy guarded by
    /// iconDataLock, and iconDatas_Thread is the worker's own copy that it sorts and reads; the
    /// main-thread bake uses iconDatas directly.
    /// </summary>
    private List<MinimapIconData> iconDatas_MainThread = new List<MinimapIconData>();
    private List<MinimapIconData> iconDatas = new List<MinimapIconData>();
    private List<MinimapIconData> iconDatas_Thread = new List<MinimapIconData>();

    /// <summary>
    /// Pending worker bakes, locked on itself because RunJob enqueues on the caller's thread and
    /// RunJob_Thread dequeues on a worker.
    /// </summary>
    private Queue<MinimapIconJobRenderer> jobQueue = new Queue<MinimapIconJobRenderer>();
    /// <summary>
    /// Supplies the list that carries each job's area hashes, so the worker reads its own copy
    /// rather than the list GetLoadedAreas returned.
    /// </summary>
    private Queue<List<int>> cachedIntLists = new Queue<List<int>>();
    /// <summary>
    /// Vertical distance between the player and an icon at or beyond which the icon gets
    /// HeightTint.
    /// </summary>
    private const float HEIGHT_BANDS = 15f;

    private static Color DefaultTint = Color.white;
    /// <summary>
    /// Half of white in every channel including alpha: (0.5, 0.5, 0.5, 0.5).
    /// </summary>
    private static Color HeightTint = Color.white * 0.5f;

    /// <summary>
    /// One batched mesh per local player, indexed by local player id like playerActiveCategories.
    /// </summary>
    private MinimapPlayerMeshes[] batchedIconsMesh;

    private Action runJobAction;

    private MinimapCategory[] playerActiveCategories;

    private Comparison<MinimapIconData> sortFunction;

    private WobblyMap wobblyMap;

    private int layer;

    /// <summary>
    /// Sizes the per-player arrays from the Rewired player count, so every local player id used
    /// later must be below that count; the meshes themselves are created in Start.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        this.layer = LayerMask.NameToLayer("Minimap");
        this.sortFunction = SortOrderid;
        this.runJobAction = RunJob_Thread;
        this.playerActiveCategories = new MinimapCategory[ReInput.players.playerCount];
        this.batchedIconsMesh = new MinimapPlayerMeshes[ReInput.players.playerCount];
        for (int i = 0; i < this.playerActiveCategories.Length; i++)
        {
            this.playerActiveCategories[i] = this.defaultCategory;
        }
        this.wobblyMap = WobblyMap.Instance;
    }

    private void Start()
    {
        for (int i = 0; i < this.batchedIconsMesh.Length; i++)
        {
            this.batchedIconsMesh[i] = new MinimapPlayerMeshes(this.defaultMaterial);
        }
    }

    private void OnEnable()
    {
        if (MinimapCameraManager.Instance)
        {
            MinimapCameraManager.GetRawInstance().onMinimapCameraAssigned += OnMinimapCameraAssigned;
            MinimapCameraManager.GetRawInstance().onMinimapCameraUnassigned += OnMinimapCameraUnassigned;
        }
    }

    private void OnDisable()
    {
        if (MinimapCameraManager.InstanceExists)
        {
            MinimapCameraManager.GetRawInstance().onMinimapCameraAssigned -= OnMinimapCameraAssigned;
            MinimapCameraManager.GetRawInstance().onMinimapCameraUnassigned -= OnMinimapCameraUnassigned;
        }
    }

    void OnDestroy()
    {
        if (this.batchedIconsMesh != null)
        {
            for (int i = 0; i < this.batchedIconsMesh.Length; i++)
            {
                this.batchedIconsMesh[i].Cleanup();
            }
        }
    }

    private void Update()
    {
        // The snapshot runs only on every third frame, so a bake can see icon data up to two
        // frames old.
        if (Time.frameCount % 3 == 0)
        {
            this.iconDatas_MainThread.Clear();
            int count = this.icons.Count;
            for (int i = 0; i < count; i++)
            {
                MinimapIcon item = this.icons[i];
                // The object cast tests the managed reference only, bypassing Unity's overloaded
                // null check.
                if ((object)item != null)
                {
                    this.iconDatas_MainThread.Add(item.GetMinimapIconData());
                }
            }
            // The data was gathered outside the lock, so the lock covers only this list copy and
            // not each icon's GetMinimapIconData call.
            lock (this.iconDataLock)
            {
                this.iconDatas.Clear();
                this.iconDatas.AddRange((IEnumerable<MinimapIconData>)this.iconDatas_MainThread);
            }
        }
    }

    private void OnMinimapCameraAssigned(MinimapCamera minimapCamera)
    {
        if (minimapCamera)
        {
            minimapCamera.onPreCull += OnPreCullMinimapCamera;
        }
    }

    private void OnMinimapCameraUnassigned(MinimapCamera minimapCamera)
    {
        if (minimapCamera)
        {
            minimapCamera.onPreCull -= OnPreCullMinimapCamera;
        }
    }

    /// <summary>
    /// Cameras without a player controller draw no icons; this path always bakes in
    /// clamping-minimap mode.
    /// </summary>
    private void OnPreCullMinimapCamera(MinimapCamera minimapCamera)
    {
        if ((object)minimapCamera.GetPlayerController() != null)
        {
            this.RenderIcons(minimapCamera.GetPlayerController(), minimapCamera.GetCamera(), bUseClampingMinimap: true);
        }
    }

    /// <summary>
    /// An icon already registered is ignored; Contains is a linear scan.
    /// </summary>
    public void AssignIcon(MinimapIcon icon)
    {
        if (!this.icons.Contains(icon))
        {
            this.icons.Add(icon);
        }
    }

    public void UnassignIcon(MinimapIcon icon)
    {
        this.icons.RemoveSwapBack(icon);
    }

    /// <summary>
    /// Bakes, then records the player's mesh into the command buffer at this object's position and
    /// rotation. With threads the new bake reaches the mesh only when PostBakeIcons_MainThread
    /// runs, so what is drawn here can be an earlier bake.
    /// </summary>
    public void RenderIcons(PlayerController playerController, CommandBuffer buffer, Camera camera, bool bUseClampingMinimap, bool bUseThreads = true)
    {
        if (buffer != null)
        {
            int localPlayerid = playerController.GetLocalPlayerid();
            BakeIcons(playerController, camera, bUseClampingMinimap, bUseThreads);
            this.batchedIconsMesh[localPlayerid].Render(buffer, Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one));
        }
    }

    /// <summary>
    /// Same as the command-buffer overload but draws straight through the camera on the Minimap
    /// layer; a missing camera means no bake and no draw.
    /// </summary>
    public void RenderIcons(PlayerController playerController, Camera camera, bool bUseClampingMinimap, bool bUseThreads = true)
    {
        if (camera)
        {
            int localPlayerid = playerController.GetLocalPlayerid();
            BakeIcons(playerController, camera, bUseClampingMinimap, bUseThreads);
            this.batchedIconsMesh[localPlayerid].Render(camera, Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one), layer);
        }
    }

    /// <summary>
    /// Runs the bake on this thread, so the player's mesh is updated before this returns, without
    /// drawing it.
    /// </summary>
    public void ForceBakeIcons(PlayerController playerController, Camera camera, bool bUseClampingMinimap)
    {
        BakeIcons(playerController, camera, bUseClampingMinimap, bUseThreads: false);
    }

    private void BakeIcons(PlayerController playerController, Camera camera, bool bUseClampingMinimap, bool bUseThreads = true)
    {
        // A player without a transform gets no bake, and its mesh stays as it was.
        if (!playerController.GetPlayerTransform())
        {
            return;
        }

        Vector3 eulerAngles = camera.transform.eulerAngles;
        Vector3 position = playerController.GetPlayerTransform().transform.position;
        // The view-projection matrix and its inverse let the bake move each icon into clip space,
        // clamp it there and map it back to world space.
        Matrix4x4 value = camera.projectionMatrix * camera.worldToCameraMatrix;
        Matrix4x4 inverseMatrixVP = value.inverse;

        int localPlayerid = playerController.GetLocalPlayerid();

        MinimapThreadData threadData = null;
        if (threadDatas.Count > 0)
        {
            threadData = threadDatas.Dequeue();
        }
        else
        {
            threadData = new MinimapThreadData();
        }

        // Both paths pass the player's position as the bake's cameraPos argument; only the
        // threaded one copies the area list and runs on a worker.
        if (bUseThreads)
        {
            RunJob(threadData, localPlayerid, position, eulerAngles, value, inverseMatrixVP, bUseClampingMinimap, this.wobblyMap.GetLoadedAreas(playerController));
        }
        else
        {
            BakeIcons_Thread(threadData, localPlayerid, position, eulerAngles, value, inverseMatrixVP, bUseClampingMinimap, bOnMainThread: true, this.wobblyMap.GetLoadedAreas(playerController));
        }
    }

    private void RunJob(MinimapThreadData threadData, int localplayerid, Vector3 playerPos, Vector3 cameraEulers, Matrix4x4 matrixVP, Matrix4x4 inverseMatrixVP, bool bUseClampingMinimap, List<int> insideAreas)
    {
        MinimapIconJobRenderer job = new MinimapIconJobRenderer();
        job.threadData = threadData;
        job.localplayerid = localplayerid;
        job.playerPos = playerPos;
        job.cameraEulers = cameraEulers;
        job.matrixVP = matrixVP;
        job.inverseMatrixVP = inverseMatrixVP;
        job.bUseClampingMinimap = bUseClampingMinimap;

        if (cachedIntLists.Count == 0)
        {
            cachedIntLists.Enqueue(new List<int>());
        }

        List<int> value = cachedIntLists.Dequeue();
        value.Clear();
        if (insideAreas != null)
        {
            value.AddRange(insideAreas);
        }
        job.areaHashcodes = value;

        lock (this.jobQueue)
        {
            this.jobQueue.Enqueue(job);
        }
        // Each RunJob enqueues one job and schedules one run, and each run dequeues at most one
        // job.
        ThreadManager.Run(this.runJobAction);
    }

    private void RunJob_Thread()
    {
        MinimapIconJobRenderer result = default(MinimapIconJobRenderer);
        bool bResult = false;
        lock (jobQueue)
        {
            if (this.jobQueue.Count > 0)
            {
                result = this.jobQueue.Dequeue();
                bResult = true;
            }
        }

        // The queue was empty when this run took the lock.
        if (!bResult)
        {
            return;
        }

        BakeIcons_Thread(result.threadData, result.localplayerid, result.playerPos, result.cameraEulers, result.matrixVP, result.inverseMatrixVP, result.bUseClampingMinimap, bOnMainThread: false, result.areaHashcodes);
    }

    private void BakeIcons_Thread(MinimapThreadData threadData, int localplayerid, Vector3 cameraPos, Vector3 cameraEulers, Matrix4x4 matrixVP, Matrix4x4 inverseMatrixVP, bool bUseClampingMinimap, bool bOnMainThread, List<int> insideAreas)
    {
        float iconHeight = 0f;
        threadData.Clear();
        List<MinimapIconData> list = null;
        if (bOnMainThread)
        {
            // On the main thread the bake uses the shared list directly; a worker copies it under
            // iconDataLock and works on its copy.
            list = this.iconDatas;
        }
        else
        {
            this.iconDatas_Thread.Clear();
            lock (this.iconDataLock)
            {
                this.iconDatas_Thread.AddRange((IEnumerable<MinimapIconData>)this.iconDatas);
            }
            list = this.iconDatas_Thread;
        }
        int count = list.Count;
        // Sort order decides stacking height: every accepted icon is placed 0.01 above the one
        // before it, so later entries end up higher.
        list.Sort(this.sortFunction);
        for (int i = 0; i < count; i++)
        {
            MinimapIconData minimapIconData = list[i];
            // Icons without a texture get no quad and no mesh data lookup.
            if ((object)minimapIconData.texture == null)
            {
                continue;
            }
            MinimapThreadDataMeshData meshData = threadData.GetMeshData(minimapIconData.texture, minimapIconData.overrideMaterial, minimapIconData.overrideMaterialID);
            // A hidden category is skipped unless the icon overrides category visibility.
            if (!this.IsShowingCategory(localplayerid, minimapIconData.category) && !minimapIconData.bOverrideCategoryVisiblity)
            {
                continue;
            }
            PlayerVisibility playerMask = PlayerVisibilityRenderer.GetPlayerMask(localplayerid);
            // The icon must be globally visible, and its playerVisibility must share a bit with
            // this player's mask.
            if (!minimapIconData.bGlobalVisible || (minimapIconData.playerVisibility & playerMask) == 0)
            {
                continue;
            }
            // A null list means no area filter, an empty list keeps only icons with area hash 0,
            // otherwise the icon's area hash must be in the list.
            if (insideAreas != null)
            {
                if (insideAreas.Count > 0)
                {
                    if (!insideAreas.Contains(minimapIconData.areaHashCode))
                    {
                        continue;
                    }
                }
                else if (minimapIconData.areaHashCode != 0)
                {
                    continue;
                }
            }
            Vector3 position = minimapIconData.position;
            // Flattened to y = 0 before projection so the icon's height does not shift its minimap
            // position.
            position.y = 0f;
            float playerScaleOffset = minimapIconData.playerScaleOffsets[localplayerid];
            // Example: iconScale 1 with a player scale offset of 1 gives a 30-unit quad; iconScale
            // 2 gives 60.
            float iconSize = minimapIconData.iconScale * ICON_SIZE * playerScaleOffset;
            Vector4 clipPosition = matrixVP.MultiplyPoint(position);
            bool bOnScreen = false;
            // Only icons with iconScale at most 1 are tested against the [-1, 1] clip square;
            // larger icons always count as on screen.
            if (minimapIconData.iconScale <= 1f)
            {
                bOnScreen |= clipPosition.w >= 0f && clipPosition.x >= -1f && clipPosition.x <= 1f && clipPosition.y >= -1f && clipPosition.y <= 1f;
            }
            else
            {
                bOnScreen = true;
            }
            bool bClamped = (minimapIconData.clampedMinimap & playerMask) != 0;
            // In clamping mode an icon is dropped when it is off screen and not clamped for this
            // player; outside clamping mode off-screen icons are kept.
            if (!(bClamped || bOnScreen) && bUseClampingMinimap)
            {
                continue;
            }
            bool bInsideMinimapRadius = true;
            // Clamped icons are pulled onto the radius; others only record whether they lie inside
            // it, which later gates the height tint.
            if (bClamped && bUseClampingMinimap)
            {
                clipPosition = GetClampedClipPosition(clipPosition, out bInsideMinimapRadius);
            }
            else
            {
                bInsideMinimapRadius = !(((Vector2)clipPosition).sqrMagnitude > this.minimapRadiusClamp);
            }
            // Back to world space; y is then replaced by the running iconHeight, which starts at
            // 0.
            position = inverseMatrixVP.MultiplyPoint(clipPosition);
            position.y = iconHeight;
            iconHeight += 0.01f;
            // Icons either turn with the camera's yaw or keep their own yRotation about world up.
            Quaternion iconRotation = minimapIconData.bUsingCameraRotation ? Quaternion.AngleAxis(cameraEulers.y, Vector3.up) : Quaternion.AngleAxis(minimapIconData.yRotation, Vector3.up);
            // For a 30-unit icon the corners run from -15 to 15 in x and z around the icon centre;
            // the corner height is the player scale offset.
            Vector3 bottomLeft = new Vector3(-1f, 0f, -1f) * (iconSize * 0.5f);
            bottomLeft.y = playerScaleOffset;
            Vector3 topLeft = bottomLeft + Vector3.forward * iconSize;
            Vector3 topRight = bottomLeft + (Vector3.forward + Vector3.right) * iconSize;
            Vector3 bottomRight = bottomLeft + Vector3.right * iconSize;
            // Vertex order bottom-left, top-left, top-right, bottom-right matches the UV order
            // below.
            meshData.vertices.Add(iconRotation * bottomLeft + position);
            meshData.vertices.Add(iconRotation * topLeft + position);
            meshData.vertices.Add(iconRotation * topRight + position);
            meshData.vertices.Add(iconRotation * bottomRight + position);
            // spriteUV holds the UV origin in x and y and the sprite's width and height in z and
            // w.
            Vector4 spriteUV = minimapIconData.spriteUV;
            meshData.uvs.Add(new Vector2(spriteUV.x, spriteUV.y));
            meshData.uvs.Add(new Vector2(spriteUV.x, spriteUV.y + spriteUV.w));
            meshData.uvs.Add(new Vector2(spriteUV.x + spriteUV.z, spriteUV.y + spriteUV.w));
            meshData.uvs.Add(new Vector2(spriteUV.x + spriteUV.z, spriteUV.y));
            Color value = MinimapIconRenderer.DefaultTint;
            // Example: player y 10 and icon y 30 differ by 20, which is at least HEIGHT_BANDS, so
            // the icon gets HeightTint if the other conditions hold.
            if (bUseClampingMinimap && bInsideMinimapRadius && !minimapIconData.bDisableHeightBand && Mathf.Abs(cameraPos.y - minimapIconData.position.y) >= HEIGHT_BANDS)
            {
                value = MinimapIconRenderer.HeightTint;
            }
            meshData.vertexColors.Add(value);
            meshData.vertexColors.Add(value);
            meshData.vertexColors.Add(value);
            meshData.vertexColors.Add(value);
        }
        threadData.GenerateIndices();
        if (bOnMainThread)
        {
            PostBakeIcons_MainThread(threadData, localplayerid);
        }
        else
        {
            // Worker results go back to the main thread, where the mesh is built and the work
            // object is returned to the pool.
            MainThreadManager.Run(delegate
            {
                PostBakeIcons_MainThread(threadData, localplayerid);
            }, UpdateMode.Update, true);
        }
    }

    /// <summary>
    /// Sorts by orderid, highest first; on equal orderid a Mission icon goes after a non-Mission
    /// one. Example: orderids 5 and 2 put 5 first; two icons at 3 where only one is Mission put the
    /// other first. When orderids differ, the category checks return only what order already gives.
    /// </summary>
    private int SortOrderid(MinimapIconData lhs, MinimapIconData rhs)
    {
        int order = rhs.orderid.CompareTo(lhs.orderid);
        if (order <= 0 && rhs.category == MinimapCategory.Mission && lhs.category != MinimapCategory.Mission)
        {
            return -1;
        }
        if (order >= 0 && lhs.category == MinimapCategory.Mission && rhs.category != MinimapCategory.Mission)
        {
            return 1;
        }
        return order;
    }

    /// <summary>
    /// Updates the player's batched mesh and returns the work object to the pool for the next
    /// BakeIcons.
    /// </summary>
    private void PostBakeIcons_MainThread(MinimapThreadData threadData, int localplayerid)
    {
        this.batchedIconsMesh[localplayerid].GenerateMeshData(threadData);
        this.threadDatas.Enqueue(threadData);
    }

    /// <summary>
    /// Example with minimapRadiusClamp 0.81: (1, 0) has squared length 1 &gt; 0.81, so it becomes
    /// (0.81, 0) with bInsideMinimapRadius false; (0.5, 0.5) has 0.5 and is returned unchanged. z
    /// is kept.
    /// </summary>
    private Vector3 GetClampedClipPosition(Vector3 positionViewport, out bool bInsideMinimapRadius)
    {
        Vector2 positionXY = positionViewport;
        float sqrMagnitude = positionXY.sqrMagnitude;
        bInsideMinimapRadius = true;
        if (sqrMagnitude > this.minimapRadiusClamp)
        {
            bInsideMinimapRadius = false;
            float z = positionViewport.z;
            positionViewport = positionXY.normalized * this.minimapRadiusClamp;
            positionViewport.z = z;
        }
        return positionViewport;
    }

    /// <summary>
    /// Finds the nearest globally visible, still existing icon in the XZ plane that passes
    /// condition. closestDist is the squared distance (float.MaxValue if none), and the bool comes
    /// from Unity's implicit conversion of the found icon, false when none was found.
    /// </summary>
    public  bool GetClosestMinimapIcon(Vector2 worldPositionXZ, out MinimapIcon minimapIcon, out float closestDist, Func<MinimapIcon, bool> condition = null)
    {
        closestDist = float.MaxValue;
        minimapIcon = null;
        for (int i = 0; i < this.icons.Count; i++)
        {
            MinimapIconData minimapIconData = this.icons[i].GetMinimapIconData();
            if (minimapIconData.bGlobalVisible && this.icons[i])
            {
                float sqrMagnitude = (new Vector2(minimapIconData.position.x, minimapIconData.position.z) - worldPositionXZ).sqrMagnitude;
                if (sqrMagnitude < closestDist && (condition == null || condition(this.icons[i])))
                {
                    closestDist = sqrMagnitude;
                    minimapIcon = this.icons[i];
                }
            }
        }
        return minimapIcon;
    }

    /// <summary>
    /// Clears the given bits from this player's mask; for example, mask 0b0110 with 0b0010 hidden
    /// leaves 0b0100.
    /// </summary>
    public void HideCatergory(PlayerController playerController, int minimapCategory)
    {
        lock (this.playerActiveCategoriesLock)
        {
            int categories = (int)this.playerActiveCategories[playerController.GetLocalPlayerid()];
            categories &= ~minimapCategory;
            this.playerActiveCategories[playerController.GetLocalPlayerid()] = (MinimapCategory)categories;
        }
    }

    public void HideCategory(PlayerController playerController, MinimapCategory minimapCategory)
    {
        lock (this.playerActiveCategoriesLock)
        {
            ref MinimapCategory reference = ref this.playerActiveCategories[playerController.GetLocalPlayerid()];
            reference = reference & ~minimapCategory;
        }
    }

    public void ShowCategory(PlayerController playerController, MinimapCategory minimapCategory)
    {
        lock (this.playerActiveCategoriesLock)
        {
            ref MinimapCategory reference = ref this.playerActiveCategories[playerController.GetLocalPlayerid()];
            // Sets the given bits in this player's mask, leaving the others as they are.
            reference |= minimapCategory;
        }
    }

    public void ShowCategory(PlayerController playerController, int minimapCategory)
    {
        lock (this.playerActiveCategoriesLock)
        {
            int categories = (int)this.playerActiveCategories[playerController.GetLocalPlayerid()];
            categories |= minimapCategory;
            this.playerActiveCategories[playerController.GetLocalPlayerid()] = (MinimapCategory)categories;
        }
    }

    public void DefaultCategory(PlayerController playerController)
    {
        lock (this.playerActiveCategoriesLock)
        {
            this.playerActiveCategories[playerController.GetLocalPlayerid()] = this.defaultCategory;
        }
    }

    public bool IsShowingCategory(PlayerController playerController, MinimapCategory minimapCategory)
    {
        lock (this.playerActiveCategoriesLock)
        {
            // The nested lock in the overload below is re-entrant on the same thread.
            return this.IsShowingCategory(playerController.GetLocalPlayerid(), minimapCategory);
        }
    }

    public bool IsShowingCategory(int localPlayerid, MinimapCategory minimapCategory)
    {
        lock (this.playerActiveCategoriesLock)
        {
            // True when the player's mask shares any bit with the given categories; the lock
            // matters because the worker bake calls this.
            return (this.playerActiveCategories[localPlayerid] & minimapCategory) != 0;
        }
    }
}
