/*
 * Keeps an R8 splat texture, sized from the renderer bounds, that records which parts of a ground
 * mesh are still raised and which have been pressed flat, and binds it to the material as
 * _SplatMat. Bodies that touch the ground are tracked through collision callbacks. Each
 * FixedUpdate a few of them are raycast down onto the mesh, and the pixels under them are lowered.
 * Every peer runs these impacts locally, but only the server queues them and sends them in batches
 * to clients, who replay them by pixel. Fill resets the whole texture and drops the queued and
 * buffered batches. A throttled pass turns the raised share into percentages.
 */
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using System;
using System.Collections;
using Unity.Collections;

[DisallowMultipleComponent]
[RequireComponent(typeof(MeshRenderer))]
public class MeshGroundDisplacement : HawkNetworkBehaviour
{
    /// <summary>
    /// Receives the raised and flattened percentages, each 0 to 100, after every recount.
    /// </summary>
    public delegate void OnMeshGroundPercentageUpdated(float raisedPercent, float flatternedPercent);
    public OnMeshGroundPercentageUpdated onMeshGroundPercentageUpdated;

    /// <summary>
    /// Base pixel diameter of one impact before scaling. The impactor gizmo uses it too.
    /// </summary>
    public const int ImpactArea = 6;
    private const int ImpactArea_Half = ImpactArea / 2;
    /// <summary>
    /// Most awake colliders or impactors processed in one FixedUpdate. The rest wait for later
    /// frames through the saved round-robin index.
    /// </summary>
    private const int MaxIteration_Colliders = 4;
    private const int MaxIteration_Impactors = 4;
    /// <summary>
    /// Seconds between texture uploads. Pending server impacts are flushed on the same tick.
    /// </summary>
    private const float ApplyUpdate = 0.1f;
    private const float CalculateRaisedPercentage = 1f;
    /// <summary>
    /// Queued impacts that force an immediate server flush instead of waiting for the next upload
    /// tick.
    /// </summary>
    private const int MaxFlush = 100;

    private byte RPC_CLIENT_GROUND_UPDATE;
    private byte RPC_CLIENT_FILL;
    private byte RPC_SERVER_REQUEST_FILL;

    [SerializeField]
    private MeshGroundAllowed allowed = MeshGroundAllowed.Everything;
    [SerializeField, EnumFlag]
    private MeshGroundImpactorType specificAllowed = MeshGroundImpactorType.None;
    [SerializeField]
    private bool bBumpy = false;
    /// <summary>
    /// The upper limit stays below 0.5 so that bumpy pixels always read as flattened. Impact only
    /// lowers pixels at 0.5 or above, and the percentage pass treats byte values under 127 as
    /// flattened.
    /// </summary>
    [SerializeField, Range(0f, 0.49f)]
    private float bumpyNess = 0.49f;
    
    [SerializeField]
    private bool bCalculatePercentages = false;
    /// <summary>
    /// Share of the texture left out of the denominator, so the percentages reach 100 before every
    /// pixel has changed.
    /// </summary>
    [SerializeField]
    private float givePercentage = 20f;
    [SerializeField]
    private TextMesh debugFlatternedText;
    
    [SerializeField]
    private Shader tessellationShader = null;
    [SerializeField]
    private Shader noTessellationShader = null;

    private Texture2D texture = null;
    private MeshRenderer meshRenderer = null;

    private List<Collider> colliders = new List<Collider>();
    private List<MeshGroundDisplacementImpactor> impactors = new List<MeshGroundDisplacementImpactor>();
    private LayerMask meshDisplacement;
    /// <summary>
    /// Set by any texture write and cleared when FixedUpdate uploads the texture. This batches many
    /// SetPixel calls into one Apply.
    /// </summary>
    private bool bApplyTexture = false;
    /// <summary>
    /// Where the next round-robin pass over colliders resumes, carried between FixedUpdates.
    /// </summary>
    private int previousIndex_Colliders = 0;
    private int previousIndex_Impactors = 0;
    private float applyTime = 0f;

    private float percentageTime = 0f;
    private bool bRecalculateRaisedPercentage = false;

    private Vector2Int chunkPosition;
    /// <summary>
    /// Queued copies of full-texture payloads received from the server.
    /// </summary>
    private Queue<ArraySegment<byte>> deserializeableFullTextures = new Queue<ArraySegment<byte>>();

    /// <summary>
    /// On the server, impacts waiting to be broadcast. On a client, the last batch deserialized for
    /// replay.
    /// </summary>
    private MeshGroundUpdatePacket updatePacket = new MeshGroundUpdatePacket();
    /// <summary>
    /// True once any impact has changed the texture after the last Fill. The server uses it to
    /// decide whether a joining client can just copy bLastFilled.
    /// </summary>
    private bool bTouchedSinceFill = false;    
    private bool bLastFilled = false;

    private float raisedPercent, flatternedPercent;

    private static int SplatMatID = Shader.PropertyToID("_SplatMat");

    private static int TouchedID = Shader.PropertyToID("_Touched");
    private static int NotTouchedID = Shader.PropertyToID("_NotTouched");
    private static int TouchedNormalID = Shader.PropertyToID("_TouchedNormal");
    private static int NotTouchedNormalID = Shader.PropertyToID("_NotTouchedNormal");
    private static int MeshHeightID = Shader.PropertyToID("_MeshHeight");

    private Material material;
    private WobblySurfaceMaterial wobblySurfaceMaterial;

    protected override void Start()
    {
        base.Start();
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_GROUND_UPDATE = networkObject.RegisterRPC(ClientGroundUpdate);
        RPC_CLIENT_FILL = networkObject.RegisterRPC(ClientFill);
        RPC_SERVER_REQUEST_FILL = networkObject.RegisterRPC(ServerRequestFill);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        wobblySurfaceMaterial = GetComponent<WobblySurfaceMaterial>();
        meshRenderer = GetComponent<MeshRenderer>();

        // The texture has 15 pixels per unit of half-extent. For example, extents of 10 by 4 give
        // a 150 by 60 texture.
        int textureSize_x = (int)(meshRenderer.bounds.extents.x * 15);
        int textureSize_z = (int)(meshRenderer.bounds.extents.z * 15);

        texture = new Texture2D(textureSize_x, textureSize_z, TextureFormat.R8, false);
        texture.name = gameObject.name;

        material = meshRenderer.material;
        material.SetTexture(SplatMatID, texture);

        // Impact raycasts hit only this layer, so the mesh collider must be on it to receive
        // texture coordinates.
        meshDisplacement = LayerMask.GetMask("MeshDisplacement");

        // Picks the tessellation or plain shader now that the material instance exists.
        OnApplySettings();

        chunkPosition = WorldManager.WorldToChunkSpace(meshRenderer.bounds.center);
        if (WorldManager.Instance)
        {
            WorldManager.Instance.AddOnSceneChunkLoadedCallback(chunkPosition, OnChunkRefresh);
            WorldManager.Instance.AddOnSceneChunkUnloadedCallback(chunkPosition, OnChunkRefresh);
        }

        // A client asks the server for the ground's state. The server starts fully raised.
        if (!networkObject.IsServer())
            networkObject.SendRPC(RPC_SERVER_REQUEST_FILL, RPCRecievers.Server);
        else
            Raise();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (WorldManager.InstanceExists)
        {
            WorldManager.Instance.RemoveOnSceneChunkLoadedCallback(chunkPosition, OnChunkRefresh);
            WorldManager.Instance.RemoveOnSceneChunkUnloadedCallback(chunkPosition, OnChunkRefresh);
        }

        if (texture)
        {
            Destroy(texture);
            texture = null;
        }

        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    private void OnApplySettings()
    {
        SaveGameManager saveGameManager = SaveGameManager.Instance;
        if (saveGameManager)
        {
            SaveGraphicsData graphicsData = saveGameManager.GetGraphicsData();
            if (graphicsData != null)
                if (material)
                    material.shader = graphicsData.bTessellation ? tessellationShader : noTessellationShader;
        }
    }

    /// <summary>
    /// When this ground's chunk loads or unloads, the server restores it to fully raised, but only
    /// if it was dented after the last fill.
    /// </summary>
    private void OnChunkRefresh(Vector2Int chunk)
    {
        if (bTouchedSinceFill && chunk == chunkPosition && networkObject != null && networkObject.IsServer())
            Raise();
    }

    private void FixedUpdate()
    {
        if (allowed != MeshGroundAllowed.None)
        {
            // Loose colliders are sampled only when everything is allowed. The Specific mode can
            // only match impactor types.
            if (allowed == MeshGroundAllowed.Everything)
                UpdateColliders();

            UpdateImpactors();
        }

        // Uploads at most once per ApplyUpdate. The server then sends the impacts queued since the
        // last upload.
        if (bApplyTexture && Time.time - applyTime >= ApplyUpdate)
        {
            applyTime = Time.time;
            if (texture)
                texture.Apply();
            bApplyTexture = false;

            if (networkObject != null && networkObject.IsServer())
                ServerFlushUpdates();
        }

        // The recount runs at most once per second, only when percentages are enabled, and only if
        // something changed.
        if (bRecalculateRaisedPercentage && bCalculatePercentages && Time.time - percentageTime >= CalculateRaisedPercentage && texture)
        {
            percentageTime = Time.time;
            bRecalculateRaisedPercentage = false;

            int raisedPixels = 0;
            NativeArray<Color32> pixels = texture.GetRawTextureData<Color32>();
            int pixelsLength = pixels.Length;
            for (int i = 0; i < pixelsLength; i++)
            {
                // Entries whose red byte is 127 or more count as raised.
                if (pixels[i].r >= 127)
                    raisedPixels++;
            }

            // Example: 1000 entries with givePercentage 20 give giveReal 200 and maxSize 800.
            float giveReal = pixelsLength * (givePercentage / 100f);
            float maxSize = pixelsLength - giveReal;

            // Continuing the example, 600 raised gives 600/800 = 75%. The 400 flattened give 50%.
            // Both values are clamped so they never pass 100.
            float newRaisedPercent = (float)raisedPixels / maxSize;
            newRaisedPercent = Mathf.Clamp01(newRaisedPercent);
            newRaisedPercent *= 100f;

            float flatternedPixels = pixelsLength - raisedPixels;
            float newFlatternedPercent = flatternedPixels / maxSize;
            newFlatternedPercent = Mathf.Clamp01(newFlatternedPercent);
            newFlatternedPercent *= 100f;

            UpdatePercent(newRaisedPercent, newFlatternedPercent);
        }
    }

    private void UpdatePercent(float raisedPercent, float flatternedPercent)
    {
        this.raisedPercent = raisedPercent;
        this.flatternedPercent = flatternedPercent;

        if (debugFlatternedText)
            debugFlatternedText.text = flatternedPercent + "%";

        onMeshGroundPercentageUpdated?.Invoke(raisedPercent, flatternedPercent);
    }

    /// <summary>
    /// Round-robin over the touching colliders. It resumes at the saved index and wraps at the end.
    /// It stops after MaxIteration_Colliders awake bodies or one full lap. Sleeping bodies or
    /// bodies without a rigidbody are skipped without using up the budget.
    /// </summary>
    private void UpdateColliders()
    {
        if (previousIndex_Colliders < 0)
            previousIndex_Colliders = 0;
        // If the list shrank below the saved index, the pass starts from the last element. An
        // empty list gives -1, and the pass is skipped.
        int index = previousIndex_Colliders >= colliders.Count ? colliders.Count - 1 : previousIndex_Colliders;
        int i = index;
        int count = 0;
        bool bFirst = false;
        if (colliders.Count > 0 && i >= 0)
        {
            while (count < MaxIteration_Colliders)
            {
                if (i >= colliders.Count)
                    i = 0;

                // Ends the pass once the index comes back to its starting point after at least one
                // step.
                if ((bFirst && i == index) || (index < 0 || i < 0 || colliders.Count == 0))
                    break;

                bool bAdd = true;
                Collider collider = colliders[i];
                if (collider)
                {
                    // Each awake collider makes a scale-1 impact at its transform position, with
                    // no impactor type.
                    if (collider.attachedRigidbody && !collider.attachedRigidbody.IsSleeping())
                        Impact(collider.gameObject.transform.position, MeshGroundImpactorType.None, 1);
                    else
                        bAdd = false;
                }
                else
                {
                    // A destroyed collider is removed in place. Both i and the lap start index
                    // step back, so the element that moved into this slot is not skipped and the
                    // lap check still lines up.
                    colliders.RemoveAt(i);
                    i--;
                    index--;
                    bAdd = false;
                    if (colliders.Count == 0)
                        return;
                }

                i++;

                if (bAdd)
                    count++;

                bFirst = true;
            }
        }

        // The next FixedUpdate resumes where this pass stopped.
        previousIndex_Colliders = i;
    }

    /// <summary>
    /// The same round-robin as UpdateColliders, applied to impactor components. An impactor must
    /// have an awake rigidbody and be active in the hierarchy. Each of its impact points is tested.
    /// </summary>
    private void UpdateImpactors()
    {
        if (previousIndex_Impactors < 0)
            previousIndex_Impactors = 0;
        int index = previousIndex_Impactors >= impactors.Count ? impactors.Count - 1 : previousIndex_Impactors;
        int i = index;
        int count = 0;
        bool bFirst = false;
        if (impactors.Count > 0 && i >= 0)
        {
            while (count < MaxIteration_Impactors)
            {
                if (i >= impactors.Count)
                    i = 0;

                if ((bFirst && i == index) || (index < 0 || i < 0 || impactors.Count == 0))
                    break;

                bool bAdd = true;
                MeshGroundDisplacementImpactor impactor = impactors[i];
                if (impactor)
                {
                    if (impactor.GetRigidbody() && !impactor.GetRigidbody().IsSleeping() && impactor.gameObject.activeInHierarchy)
                    {
                        bool bResult = false;
                        MeshGroundImpactor[] impactTransforms = impactor.GetImpactors();
                        if (impactTransforms != null)
                        {
                            for (int t = 0; t < impactTransforms.Length; t++)
                            {
                                MeshGroundImpactor impactTransform = impactTransforms[t];
                                if (impactTransform.transform)
                                    bResult |= Impact(impactTransform.transform.position, impactor.GetImpactorType(), impactTransform.impactScale);
                            }
                        }

                        // Tells the impactor whether this ground was dented this frame. The
                        // impactor tracks which grounds it is currently pressing.
                        if (bResult)
                            impactor.StartGroundImpact(this);
                        else
                            impactor.StopGroundImpact(this);
                    }
                    else
                        bAdd = false;
                }
                else
                {
                    impactors.RemoveAt(i);
                    i--;
                    index--;
                    bAdd = false;
                    if (impactors.Count == 0)
                        return;
                }

                i++;

                if (bAdd)
                    count++;

                bFirst = true;
            }
        }

        previousIndex_Impactors = i;
    }

    public void Flatten()
    {
        Fill(false);
    }

    public void Raise()
    {
        Fill(true);
    }

    /// <summary>
    /// Overwrites every texture entry with white (raised) or zero (flattened). A flattened fill on
    /// a bumpy ground gets random low values instead. Runs on both server and clients; only the
    /// server sends ClientFill, and clients reach this through that RPC.
    /// </summary>
    public void Fill(bool bFilled)
    {
        if (networkObject == null)
            return;

        if (!texture)
            return;

        bRecalculateRaisedPercentage = true;

        NativeArray<Color32> pixels = texture.GetRawTextureData<Color32>();

        Color32 white = new Color32(255, 255, 255, 255);
        Color32 clear = new Color32(0, 0, 0, 0);
        if (bBumpy && !bFilled)
        {
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = GetRndBumpyPixel32();
        }
        else
        {
            Color32 color = bFilled ? white : clear;
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = color;
        }

        // Pending and buffered impacts describe the texture before this fill. They are dropped so
        // they are not replayed on top of it.
        networkObject.ClearBuffered(RPC_CLIENT_GROUND_UPDATE);
        updatePacket.impactPixels.Clear();

        bApplyTexture = true;

        if (networkObject.IsServer())
            networkObject.SendRPC(RPC_CLIENT_FILL, RPCRecievers.All, bFilled);

        // Recorded for ServerRequestFill. While nothing has been dented since, a joining client
        // can rebuild the texture from this flag alone.
        bTouchedSinceFill = false;
        bLastFilled = bFilled;
    }

    /// <summary>
    /// Casts a ray down from one unit above the point along the ground's up axis. The ray is impact
    /// * 2 units long, so it reaches impact * 2 - 1 units below the point. On a hit, the hit's
    /// texture coordinate is used to lower pixels. Returns whether any pixel changed.
    /// </summary>
    public bool Impact(Vector3 point, MeshGroundImpactorType impactorType, int impact = 1)
    {
        if (allowed == MeshGroundAllowed.None)
            return false;

        // In Specific mode, the impactor's type flags must overlap the allowed flags.
        if (allowed == MeshGroundAllowed.Specific)
        {
            if ((impactorType & specificAllowed) == 0)
                return false;
        }

        if (Physics.Raycast(new Ray(point + transform.up, -transform.up), out RaycastHit raycastHit, impact * 2, meshDisplacement, QueryTriggerInteraction.Ignore))
            return Impact(raycastHit.textureCoord, impact);

        return false;
    }

    /// <summary>
    /// Converts a 0 to 1 texture coordinate to a pixel. For example, u = 0.5 on a 150-wide texture
    /// gives x = 75.
    /// </summary>
    private bool Impact(Vector2 textureCoord, int impact = 1)
    {
        if (networkObject == null)
            return false;

        if (texture)
        {
            int pixelX = (int)(textureCoord.x * texture.width);
            int pixelY = (int)(textureCoord.y * texture.height);
            return Impact(pixelX, pixelY, impact);
        }

        return false;
    }

    /// <summary>
    /// Lowers every still-raised pixel in a rough disc around the pixel, sized by impact. On the
    /// server, a change is queued for clients, who replay it through this same method with the same
    /// center and scale.
    /// </summary>
    private bool Impact(int pixelX, int pixelY, int impact = 1)
    {
        bool bResult = false;
        // For impact 1: area is 3 and sqrRadius is 9. Offsets run from -3 to 2, and the test below
        // keeps offsets with x² + y² ≤ 12.
        int area = ImpactArea_Half * impact;
        float sqrRadius = area * area;
        for (int x = -area; x < area; x++)
        {
            for (int y = -area; y < area; y++)
            {
                if (((x * x) + (y * y) - sqrRadius) <= area)
                {
                    int realX = pixelX + x;
                    int realY = pixelY + y;
                    // Only raised pixels are changed. Both replacement values are below 0.5, so a
                    // pixel is never lowered twice and bResult reports real changes only.
                    if (texture.GetPixel(realX, realY).r >= 0.5f)
                    {
                        if (bBumpy)
                            texture.SetPixel(realX, realY, GetRndBumpyPixel());
                        else
                            texture.SetPixel(realX, realY, Color.black);
                        bResult = true;
                    }
                }
            }
        }

        if (bResult)
        {
            bApplyTexture = true;
            bRecalculateRaisedPercentage = true;
            if (networkObject.IsServer())
            {
                MeshGroundImpact meshGroundImpact = new MeshGroundImpact();
                meshGroundImpact.impact = impact;
                meshGroundImpact.pixelX = pixelX;
                meshGroundImpact.pixelY = pixelY;
                updatePacket.impactPixels.Add(meshGroundImpact);
                // A full batch is sent at once rather than waiting for the next upload tick.
                if (updatePacket.impactPixels.Count >= MaxFlush)
                    ServerFlushUpdates();
            }

            bTouchedSinceFill = true;
        }

        return bResult;
    }

    private void ServerFlushUpdates()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (updatePacket.impactPixels.Count > 0)
        {
            // Sent as buffered to all. Fill clears that buffer.
            networkObject.SendRPC(RPC_CLIENT_GROUND_UPDATE, RPCRecievers.AllBuffered, updatePacket.SerializeNonAlloc());
            updatePacket.impactPixels.Clear();
        }
    }

    /// <summary>
    /// Registers what touched the ground. If the touching object's network behaviour, on the object
    /// or a parent, has impactor components in its children, they are added once each. Otherwise
    /// the plain collider is tracked.
    /// </summary>
    public void CollisionEnterHit(GameObject gameObject, Collider collider = null)
    {
        HawkNetworkBehaviour networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        bool bValid = false;
        if (networkBehaviour)
        {
            MeshGroundDisplacementImpactor[] impactors_Received = networkBehaviour.GetComponentsInChildren<MeshGroundDisplacementImpactor>();
            if (impactors_Received.Length > 0)
            {
                foreach (MeshGroundDisplacementImpactor impactor_Received in impactors_Received)
                {
                    if (!impactors.Contains(impactor_Received))
                        impactors.Add(impactor_Received);
                }
                bValid = true;
            }
        }

        // The collider fallback is used only when no impactor was found.
        if (!bValid && collider)
            colliders.Add(collider);
    }

    /// <summary>
    /// The reverse of CollisionEnterHit. Each found impactor is also told to stop its ground impact
    /// here before it is dropped.
    /// </summary>
    public void CollisionExitHit(GameObject gameObject, Collider collider = null)
    {
        HawkNetworkBehaviour networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        bool bValid = false;
        if (networkBehaviour)
        {
            MeshGroundDisplacementImpactor[] impactors_Received = networkBehaviour.GetComponentsInChildren<MeshGroundDisplacementImpactor>();
            if (impactors_Received.Length > 0)
            {
                foreach (MeshGroundDisplacementImpactor impactor_Received in impactors_Received)
                {
                    if (impactor_Received)
                        impactor_Received.StopGroundImpact(this);
                    impactors.Remove(impactor_Received);
                }
                bValid = true;
            }
        }

        if (!bValid && collider)
            colliders.Remove(collider);
    }

    private void OnCollisionEnter(Collision collision)
    {
        CollisionEnterHit(collision.gameObject, collision.collider);
    }

    private void OnCollisionExit(Collision collision)
    {
        CollisionExitHit(collision.gameObject, collision.collider);
    }

    /// <summary>
    /// Clients replay the server's batch pixel by pixel. The payload is read before the allowed
    /// check.
    /// </summary>
    private void ClientGroundUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        updatePacket.Deserialize(reader.ReadBytesAndSize());

        if (allowed == MeshGroundAllowed.None)
            return;

        for (int i = 0; i < updatePacket.impactPixels.Count; i++)
        {
            MeshGroundImpact impactPixel = updatePacket.impactPixels[i];
            Impact(impactPixel.pixelX, impactPixel.pixelY, impactPixel.impact);
        }
    }

    private void ClientRecieveFullUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        // The payload is copied before queueing.
        ArraySegment<byte> readBytes = reader.ReadBytesAndSize().Copy();
        deserializeableFullTextures.Enqueue(readBytes);
    }

    private void ClientFill(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        Fill(reader.ReadBoolean());
    }

    /// <summary>
    /// If the ground has been dented after the last fill, no fill is sent. The requester then
    /// depends on the buffered ground updates instead.
    /// </summary>
    private void ServerRequestFill(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!bTouchedSinceFill)
            networkObject.SendRPC(RPC_CLIENT_FILL, info.sender, bLastFilled);
    }

    public void SetTextures(MeshGroundTextureOverride textureOverride)
    {
        if (material)
        {
            material.SetTexture(TouchedID, textureOverride.touched);
            material.SetTexture(NotTouchedID, textureOverride.notTouched);
            material.SetTexture(TouchedNormalID, textureOverride.touchedNormal);
            material.SetTexture(NotTouchedNormalID, textureOverride.notTouchedNormal);
        }
    }

    /// <summary>
    /// Every tracked impactor is told to stop. If it still qualifies, the next FixedUpdate starts
    /// its impact again.
    /// </summary>
    public void SetAllowed(MeshGroundAllowed allowed)
    {
        this.allowed = allowed;
        foreach (MeshGroundDisplacementImpactor impactor in impactors)
        {
            if (impactor)
                impactor.StopGroundImpact(this);
        }
    }

    public void SetSpecificAllowed(MeshGroundImpactorType specificAllowed)
    {
        this.specificAllowed = specificAllowed;
        foreach (MeshGroundDisplacementImpactor impactor in impactors)
        {
            if (impactor)
                impactor.StopGroundImpact(this);
        }
    }

    public void SetMeshHeight(float meshHeight)
    {
        if (material)
        {
            // The shader height is kept between 0 and 5.
            meshHeight = Mathf.Clamp(meshHeight, 0f, 5f);
            material.SetFloat(MeshHeightID, meshHeight);
        }
    }

    /// <summary>
    /// Changes bumpiness. With bApplyToTexture, flattened entries (below 127) are redrawn. When
    /// bumpy, they get new random low values and raised entries are left alone. When not bumpy,
    /// they become zero and raised entries become white.
    /// </summary>
    public void SetBumpy(bool bBumpy, float bumpyNess = 0.49f, bool bApplyToTexture = false)
    {
        this.bBumpy = bBumpy;
        this.bumpyNess = bumpyNess;

        if (bApplyToTexture && texture)
        {
            NativeArray<Color32> pixels = texture.GetRawTextureData<Color32>();
            if (bBumpy)
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    if (pixels[i].r < 127)
                        pixels[i] = GetRndBumpyPixel32();
                }
            }
            else
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    if (pixels[i].r < 127)
                        pixels[i] = new Color32(0, 0, 0, 0);
                    else
                        pixels[i] = Color.white;
                }
            }
            bApplyTexture = true;
        }
    }

    public float GetRaisedPercent()
    {
        return raisedPercent;
    }

    public float GetFlatternedPercent()
    {
        return flatternedPercent;
    }

    /// <summary>
    /// Random.value is clamped to bumpyNess. With 0.49, any draw above 0.49 gives exactly 0.49, so
    /// just over half the pixels share that value.
    /// </summary>
    public Color GetRndBumpyPixel()
    {
        return Mathf.Clamp(UnityEngine.Random.value, 0, bumpyNess) * Color.white;
    }

    public Color32 GetRndBumpyPixel32()
    {
        // Example: a draw of 0.8 clamps to 0.49, and 0.49 × 255 truncates to 124. That is below
        // the raised threshold of 127.
        byte rndValue = (byte)(Mathf.Clamp(UnityEngine.Random.value, 0, bumpyNess) * 255);
        return new Color32(rndValue, rndValue, rndValue, rndValue);
    }

    /// <summary>
    /// Falls back to General when the object has no WobblySurfaceMaterial.
    /// </summary>
    public WobblySurface GetWobblySurface()
    {
        if (!wobblySurfaceMaterial)
            return WobblySurface.General;
        return wobblySurfaceMaterial.GetWobblySurface();
    }
}
