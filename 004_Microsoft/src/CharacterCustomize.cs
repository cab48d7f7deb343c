/*
 * Dresses a networked, skinned character in up to four clothing slots (hat, top, bottom, outfit),
 * tints its body and fades it out near the camera. Pieces are taken from a pool, bound to the
 * body's bones by name, and every change goes through DirtyClothes, which batches edits into one
 * coroutine pass. That pass toggles slot visibility, has the server broadcast the serialized
 * outfit, and rebakes LOD 0 so clothing renderers follow the body's LOD switching. The server
 * holds color, clothes, custom masks and the allow-customs flag and pushes them to clients over
 * the registered RPCs, and clients apply what the host sends. A camera pre-cull callback turns
 * distance into a cutoff value that is written to the body's and each piece's property blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Debug = UnityEngine.Debug;


[DisallowMultipleComponent]
[ExecuteAlways]
[ExecuteInEditMode]
public class CharacterCustomize : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Rate at which the tint blend factor advances per second; at 1 a smooth color change takes
    /// about one second.
    /// </summary>
    private const float SmoothCharacterColor = 1f;
    // The square distance from the camera before the character is faded
    private const float FadeEndSqr = 2.5f * 2.5f;

    /// <summary>
    /// Squared distance at which fading begins; between this and FadeEndSqr the cutoff ramps from 0
    /// up to 1 (see OnCameraPreCull).
    /// </summary>
    private const float FadeStartSqr = 3.5f * 3.5f;


    /// <summary>
    /// When false, the server does not send clothes RPCs and clients do not apply them.
    /// </summary>
    [SerializeField]
    private bool bIsNetworked = true;
    /// <summary>
    /// RPC ids returned by RegisterRPC; they hold meaningful values only after RegisterRPCs has run
    /// and are passed as the first argument of SendRPC.
    /// </summary>
    private byte RPC_CLIENT_CHANGED_COLOR;

    private byte RPC_CLIENT_CHANGED_CLOTHES;
        
    // Can set its own custom mask but cant send it to other players
    private byte RPC_CLIENT_SET_CUSTOM_MASK;

    // Can set its own custom mask and send it to other players
    private byte RPC_SERVER_SET_CUSTOM_MASK;    

    private byte RPC_CLIENT_SET_ALLOW_CUSTOMS;

    [SerializeField]
    private SkinnedMeshRenderer skinnedMesh;

    /// <summary>
    /// Only when set does OnEnable subscribe to the camera pre-cull callback that drives distance
    /// fading.
    /// </summary>
    [SerializeField]
    private bool bAllowUseCharacterCutoff = false;

    [SerializeField]
    private int lod0Index;
    
    /// <summary>
    /// Shader property ids are looked up once for all instances rather than by string on every
    /// write.
    /// </summary>
    public static int _CutoffID = Shader.PropertyToID("_Cutoff");

    public static int _TintID = Shader.PropertyToID("_Tint");
    /// <summary>
    /// Tint read from the body's shared material in Awake; UpdateCharacterColor returns to it after
    /// a timed color change.
    /// </summary>
    private Color defaultCharacterColor;
    /// <summary>
    /// previousCharacterColor and currentCharacterColor are the two ends of the tint blend, and
    /// lerpCharacterColor is its position between them, from 0 to 1.
    /// </summary>
    private Color previousCharacterColor;
    private Color currentCharacterColor;
    private bool bLerpCharacterColor;
    private float lerpCharacterColor;
    /// <summary>
    /// Seconds UpdateCharacterColor waits after the blend before resetting to the default tint;
    /// zero means no reset.
    /// </summary>
    private float timeTillDefaultColor;

    /// <summary>
    /// One reference per slot; a filled outfit slot hides the other three (see OnClothesChanged).
    /// </summary>
    private ClothingPiece clothingOutfit;
    private ClothingPiece clothingHat;
    private ClothingPiece clothingTop;
    private ClothingPiece clothingBottom;

    /// <summary>
    /// Set by DirtyClothes and cleared by DirtyClothesUpdate; if the object was inactive when
    /// dirtied, OnEnable sees the flag and restarts the update.
    /// </summary>
    private bool bClothesDirty = false;
    /// <summary>
    /// Set during network destruction so a pending clothes update neither waits for the network
    /// object nor broadcasts.
    /// </summary>
    private bool bDontSyncClothes = false;
    /// <summary>
    /// Set in OnDestroy so a later network pre-destroy callback does not strip clothing or destroy
    /// the object again.
    /// </summary>
    private bool bDestroyed = false;

    /// <summary>
    /// Pieces currently worn; entries can be baked into the prefab, in which case Awake sorts each
    /// one into its slot.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    private List<ClothingPiece> attachedClothing = new List<ClothingPiece>(4);

    /// <summary>
    /// Bone name to transform, built lazily from the skinned mesh; pieces bind to the body by
    /// matching these names.
    /// </summary>
    private Dictionary<string, Transform> bonesMap = new Dictionary<string, Transform>();

    private LODGroup lodGroup;
    /// <summary>
    /// defaultLODs holds the LOD group's original levels and is not written to; currentLODs is a
    /// copy whose LOD 0 renderer list gets the clothing appended.
    /// </summary>
    private LOD[] defaultLODs;
    private LOD[] currentLODs;

    /// <summary>
    /// Last custom mask per slot, indexed by the slot enum's byte value; the server replays these
    /// to players who join later.
    /// </summary>
    private byte[] customMasks = new byte[4];

    /// <summary>
    /// Cached result of Enum.GetValues for the slot enum, shared by all instances.
    /// </summary>
    private static System.Array ClothingSelectionTypeArray;
    private MaterialPropertyBlock materialProperty;
    private Action<ClothingPiece> onClothesModifiedAction;
    private OnThreadSerialized serializedClothesNetworkCallback;
    private Renderer characterLOD1;
    
    /// <summary>
    /// Scratch lists shared by every instance to avoid allocating during bakes; their contents only
    /// mean something within a single bake call.
    /// </summary>
    private static List<Renderer> StaticRendererCacheLocal = new List<Renderer>();
    private static List<Renderer> StaticRendererCache = new List<Renderer>();
    private Coroutine dirtyClothesCoroutine;

    private Coroutine updateLODAndBoundsCoroutine;
    private Coroutine updateCharacterColorCoroutine;

    /// <summary>
    /// Singletons cached statically the first time any instance is enabled.
    /// </summary>
    private static GameplayCameraManager CameraManager;
    private static ClothingManager ClothingManager;

    
    /// <summary>
    /// Whether attached pieces may show custom masks; on the server it stays false while any handle
    /// remains in notAllowedCustomsHandles.
    /// </summary>
    private bool bAllowedCustoms = true;
    private List<object> notAllowedCustomsHandles = new List<object>();

    /// <summary>
    /// The body's original shared material, restored by ApplyDefaultMaterial.
    /// </summary>
    private Material defaultMaterial;
    private Action<HawkConnection> onServerPlayerConnected;
       
    /// <summary>
    /// Caches the method-group delegates once, so the same instances are passed when subscribing
    /// and unsubscribing and no new delegate is allocated per call.
    /// </summary>
    public CharacterCustomize()
    {
        onClothesModifiedAction = OnClothesModified;
        onServerPlayerConnected = OnServerPlayerConnected;
    }

    /// <summary>
    /// Captures the default tint and material and sorts baked clothing into slots, where a later
    /// entry for a slot replaces an earlier one. In play mode it also ties this component's enable
    /// logic to the enable state of the skinned mesh's SkinnedMeshEnableDisable component.
    /// </summary>
    private void Awake()
    {
        materialProperty = new MaterialPropertyBlock();
        
        if (skinnedMesh && skinnedMesh.sharedMaterial)
        {
            defaultCharacterColor = skinnedMesh.sharedMaterial.GetColor(_TintID);
            defaultMaterial = skinnedMesh.sharedMaterial;
        }
        
        currentCharacterColor = defaultCharacterColor;
        previousCharacterColor = defaultCharacterColor;

        if (ClothingSelectionTypeArray == null)
        {
            ClothingSelectionTypeArray = Enum.GetValues(typeof(ClothingSelectionType));
        }

        if(attachedClothing != null)
        {
            foreach (ClothingPiece clothingPiece in attachedClothing)
            {
                if (clothingPiece)
                {
                    switch (clothingPiece.GetClothingSelectionType())
                    {
                        case ClothingSelectionType.Hat:
                            clothingHat = clothingPiece;
                            break;
                        case ClothingSelectionType.Top:
                            clothingTop = clothingPiece;
                            break;
                        case ClothingSelectionType.Bottom:
                            clothingBottom = clothingPiece;
                            break;
                        case ClothingSelectionType.Outfit:
                            clothingOutfit = clothingPiece;
                            break;
                    }
                }
                else
                {
                    Debug.LogError("Baked clothing is null");
                }
            }
        }

        if (Application.isPlaying && skinnedMesh)
        {
            SkinnedMeshEnableDisable skinnedMeshEnableDisable = skinnedMesh.gameObject.GetComponent<SkinnedMeshEnableDisable>();

            if (skinnedMeshEnableDisable)
            {
                skinnedMeshEnableDisable.onEnable += OnCharacterEnable;
                skinnedMeshEnableDisable.onDisable += OnCharacterDisable;

                // Runs the matching handler once for the current state, since the events only fire
                // on later changes.
                if (skinnedMeshEnableDisable.enabled)
                {
                    OnCharacterEnable();
                }
                else
                {
                    OnCharacterDisable();
                }
            }
        }

        // Unsubscribed in OnDestroy; the handler replays masks and clothes to each newly connected
        // non-host player.
        WobblyNetworkManager.onServerPlayerConnected += onServerPlayerConnected;
    }

    /// <summary>
    /// Hooks the network object's destroy so clothing is released before the object goes, and
    /// prepares the callback that the clothes serializer reports to.
    /// </summary>
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        networkObject.onDestroy.AddCallback(OnPreDestroy);
        
        serializedClothesNetworkCallback = SerializedClothesNetworkCallback;
    }


    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_CHANGED_COLOR = networkObject.RegisterRPC(ClientCharacterColorChanged);
        RPC_CLIENT_CHANGED_CLOTHES = networkObject.RegisterRPC(ClientCharacterClothesChanged);
        RPC_CLIENT_SET_CUSTOM_MASK = networkObject.RegisterRPC(ClientSetCustomMask);
        RPC_SERVER_SET_CUSTOM_MASK = networkObject.RegisterRPC(ServerSetCustomMask);
        RPC_CLIENT_SET_ALLOW_CUSTOMS = networkObject.RegisterRPC(ClientSetAllowedCustoms);
    }

    /// <summary>
    /// Forward the skinned mesh's enable state to the same logic Unity runs for this component.
    /// </summary>
    void OnCharacterDisable()
    {
        OnDisable();
    }
    void OnCharacterEnable()
    {
        OnEnable();
    }

    /// <summary>
    /// Empties every slot through UnattachClothing without going through DirtyClothes; with
    /// bServerSync set on the server, it broadcasts the now empty outfit immediately.
    /// </summary>
    public void RemoveAllClothes(bool bServerSync = false)
    {
        // Unity's overloaded bool check returns early once this component has been destroyed.
        if (!this)
        {
            return;
        }
 
        // The list is cleared first; UnattachClothing's own Remove then finds nothing, but it
        // still releases each slot's piece.
        attachedClothing.Clear();
        UnattachClothing(clothingHat);
        UnattachClothing(clothingTop);
        UnattachClothing(clothingBottom);
        UnattachClothing(clothingOutfit);

        clothingHat = null;
        clothingTop = null;
        clothingBottom = null;
        clothingOutfit = null;

        if (bServerSync)
        {
            if (networkObject != null && networkObject.IsServer())
            {
                ServerCharacterClothesChanged();
            }
        }
    }

    /// <summary>
    /// Only in play mode: resumes a pending clothes update, caches the singletons, registers for
    /// camera pre-cull when cutoff is allowed, and shows every live attached piece.
    /// </summary>
    void OnEnable()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        if (updateLODAndBoundsCoroutine != null)
        {
            updateLODAndBoundsCoroutine = StartCoroutine(UpdateCharacterLODsAndBounds());
        }

        if (updateCharacterColorCoroutine != null)
        {
            updateCharacterColorCoroutine = StartCoroutine(UpdateCharacterColor());
        }

        // A coroutine started earlier may have been stopped when the object was deactivated, so
        // the stale handle is dropped and a fresh update is started.
        if (bClothesDirty)
        {
            if(dirtyClothesCoroutine != null)
            {
                StopCoroutine(dirtyClothesCoroutine);
            }
            dirtyClothesCoroutine = null;
            DirtyClothes();
        }

        if (CameraManager == null)
        {
            CameraManager = UnitySingleton<GameplayCameraManager>.Instance;
        }

        if (bAllowUseCharacterCutoff && CameraManager != null)
        {
            CameraManager.onCameraPreCull.AddCallback(OnCameraPreCull);
        }

        for (int i = 0; i < attachedClothing.Count; ++i)
        {
            if (attachedClothing[i] != null && !attachedClothing[i].IsDestroyed())
            {
                attachedClothing[i].Show();
            }
        }

        if (ClothingManager == null)
        {
            ClothingManager = UnitySingleton<ClothingManager>.Instance;
        }
    }

    /// <summary>
    /// Mirrors OnEnable by stopping distance fading and hiding the attached pieces, so they
    /// disappear together with the body.
    /// </summary>
    void OnDisable()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        if (bAllowUseCharacterCutoff && CameraManager != null)
        {
            CameraManager.onCameraPreCull.RemoveCallback(OnCameraPreCull);
        }

        for (int i = 0; i < attachedClothing.Count; ++i)
        {
            if (attachedClothing[i] != null && !attachedClothing[i].IsDestroyed())
            {
                attachedClothing[i].Hide();
            }
        }
    }

    /// <summary>
    /// Releases every attached piece through the addressable helper rather than returning it to the
    /// pool, and unsubscribes from player-connect events.
    /// </summary>
    void OnDestroy()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        skinnedMesh = null;
        bDestroyed = true;

        if (attachedClothing != null)
        {
            foreach (ClothingPiece clothingPiece in attachedClothing)
            {
                if (clothingPiece)
                {
                    AddressablesHelper.DestroyRelease(clothingPiece.gameObject);
                }
            }
        }

        WobblyNetworkManager.onServerPlayerConnected -= onServerPlayerConnected;
    }

    /// <summary>
    /// Fills the map only when it is empty, so later calls cost little; the keys are the bone
    /// objects' names.
    /// </summary>
    void PopulateBonesMap()
    {
        if (!skinnedMesh)
        {
            return;
        }

        if (bonesMap.Count == 0)
        {
            for (int i = 0; i < skinnedMesh.bones.Length; ++i)
            {
                bonesMap.Add(skinnedMesh.bones[i].gameObject.name, skinnedMesh.bones[i]);
            }
        }
    }

    /// <summary>
    /// Called by the network object before it is destroyed. Unless Unity has already destroyed this
    /// component, it clears clothing with syncing suppressed and destroys the character GameObject.
    /// </summary>
    private void OnPreDestroy(HawkNetworkObject networkObject)
    {
        if(!bDestroyed)
        {
            bDontSyncClothes = true;
            RemoveAllClothes();
            Destroy(this.gameObject);
        }
    }

    /// <summary>
    /// On first use, reads the LOD group on the root bone and copies its levels; each call then
    /// rebuilds LOD 0 with the current clothing and writes the levels back. Without a LOD group it
    /// logs and stops, leaving the LODs untouched.
    /// </summary>
    void BakeLODs()
    {
        if (defaultLODs == null)
        {
            Transform root = skinnedMesh.rootBone;
            lodGroup = root.gameObject.GetComponent<LODGroup>();
            if (!lodGroup)
            {
                Debug.LogError(root.gameObject.name + " has no lodgroup", this.gameObject);
                return;
            }
            
            defaultLODs = lodGroup.GetLODs();
        }

        if (currentLODs == null)
        {
            // At least one element, so the LOD 0 entry exists even if the group had no levels.
            currentLODs = new LOD[Mathf.Max(1, defaultLODs.Length)];
            for (int i = 0; i < this.defaultLODs.Length; i++)
            {
                this.currentLODs[i] = this.defaultLODs[i];
            }
        }

        BakeLOD0_Internal();

        lodGroup.SetLODs(currentLODs);
    }

    /// <summary>
    /// Builds LOD 0's renderer list from the group's original LOD 0 renderers, followed by the hat,
    /// top and bottom renderers (external ones, then the skinned one); the outfit is not included.
    /// For example, 2 body renderers plus a hat with 1 external renderer give an array of 4: body,
    /// body, hat external, hat skinned.
    /// </summary>
    void BakeLOD0_Internal()
    {
        StaticRendererCache.Clear();
        if (clothingHat)
        {
            StaticRendererCache.AddRange(clothingHat.GetExternalRenderers());
            StaticRendererCache.Add(clothingHat.GetSkinnedMeshRenderer());
        }
        
        if (clothingTop)
        {
            StaticRendererCache.AddRange(clothingTop.GetExternalRenderers());
            StaticRendererCache.Add(clothingTop.GetSkinnedMeshRenderer());
        }
        
        if (clothingBottom)
        {
            StaticRendererCache.AddRange(clothingBottom.GetExternalRenderers());
            StaticRendererCache.Add(clothingBottom.GetSkinnedMeshRenderer());
        }

        // Sized exactly, so the two copy loops fill every element without a list-to-array
        // conversion.
        var lodRendererCache = new Renderer[StaticRendererCache.Count + defaultLODs[0].renderers.Length];
        int lodRendererCacheCounter =0;
        for (int i = 0; i < defaultLODs[0].renderers.Length; i++)
        {
           lodRendererCache[lodRendererCacheCounter++] = defaultLODs[0].renderers[i];
            
        }

        for (int i = 0; i < StaticRendererCache.Count; ++i)
        {
            lodRendererCache[lodRendererCacheCounter++] = StaticRendererCache[i];
        }

        currentLODs[0].renderers = lodRendererCache;
    }

    void BakeLOD1_Internal()
    {
        StaticRendererCache.Clear();
        if (clothingHat)
        {
            BakeMeshRendersInClothingPiece(clothingHat, StaticRendererCache);
            clothingHat.ApplyProperty();
        }
        
        if (clothingTop)
        {
            BakeMeshRendersInClothingPiece(clothingTop, StaticRendererCache);
            clothingTop.ApplyProperty();
        }

        if (clothingBottom)
        {
            BakeMeshRendersInClothingPiece(clothingBottom, StaticRendererCache);
            clothingBottom.ApplyProperty();
        }

        if (!characterLOD1)
        {
            characterLOD1 = UnitySingleton<SkinnedMeshBakerManager>.Instance.CreateBakedSkinnedMesh(skinnedMesh, skinnedMesh.rootBone, true);
        }

        StaticRendererCache.Add(characterLOD1);

        int lodSize = StaticRendererCache.Count;
        if (defaultLODs.Length > 1)
        {
            lodSize += defaultLODs[1].renderers.Length;
        }

        // Its possible to use list.toarray but then you have to deconstruct 
        // the array to set it back into the defaultLODs
        var lod1RendererCache = new Renderer[lodSize];
        int lod1RendererCacheCounter = 0;



        if(defaultLODs.Length > 1)
        {
            for (int i = 0; i < defaultLODs[1].renderers.Length; i++)
            {
                lod1RendererCache[lod1RendererCacheCounter++] = defaultLODs[1].renderers[i];
            
            }
        }

        for (int i = 0; i < StaticRendererCache.Count; ++i)
        {
            lod1RendererCache[lod1RendererCacheCounter++] = StaticRendererCache[i];
        }

        currentLODs[1].renderers = lod1RendererCache;                    
    }

    /// <summary>
    /// Restores the material captured in Awake; does nothing if none was captured.
    /// </summary>
    public void ApplyDefaultMaterial()
    {
        if (skinnedMesh && defaultMaterial)
        {
            skinnedMesh.sharedMaterial = defaultMaterial;
        }
    }
    
    /// <summary>
    /// Swaps the body's shared material; a null material is ignored.
    /// </summary>
    public void ApplyMaterial(Material material)
    {
        if (skinnedMesh && material)
        {
            skinnedMesh.sharedMaterial = material;
        }
    }

    void BakeMeshRendersInClothingPiece(ClothingPiece clothingPiece, List<Renderer> baked)
    {
        clothingPiece.ClearBakedRenderers();

        StaticRendererCacheLocal.Clear();
        clothingPiece.GetComponentsInChildren(StaticRendererCacheLocal);

        SkinnedMeshBakerManager skinnedMeshBakerManager = UnitySingleton<SkinnedMeshBakerManager>.Instance;
        for (int i = 0; i < StaticRendererCacheLocal.Count; ++i)
        {
            if (StaticRendererCacheLocal[i] is SkinnedMeshRenderer mr && mr)
            {
                Renderer renderer = skinnedMeshBakerManager.CreateBakedSkinnedMesh(mr, skinnedMesh.rootBone, true);

                baked.Add(renderer);
                clothingPiece.AddBakedRenderers(renderer);
            }
        }
    }

    /// <summary>
    /// Registers a pooled piece as worn: records it, raises onAttachedClothing, and binds it to
    /// this body's bones and layer. It also listens for the piece's modifications so its edits mark
    /// clothes dirty, applies the current customs permission, and resets its cutoff to 0.
    /// </summary>
    private ClothingPiece AttachClothing(ClothingPiece clothingPieceInstance)
    {
        if (!clothingPieceInstance)
        {
            return null;
        }

        attachedClothing.Add(clothingPieceInstance);
        onAttachedClothing?.Invoke(this, clothingPieceInstance);

        if (bonesMap.Count == 0)
        {
            PopulateBonesMap();
        }

        if (clothingPieceInstance)
        {
            clothingPieceInstance.AttachBones(this, skinnedMesh.gameObject.layer, skinnedMesh.rootBone, bonesMap, false);
            clothingPieceInstance.onClothesModified.AddCallback(onClothesModifiedAction);
            
            clothingPieceInstance.SetAllowedCustom(bAllowedCustoms);
            // The piece starts with a cutoff of 0 until SetCurrentRenderCutOff next runs.
            clothingPieceInstance.UpdatePropertyBlock(0f);
            
            // Visibility follows this component, so a piece attached while the character is hidden
            // stays hidden until OnEnable shows it.
            if (enabled && gameObject.activeInHierarchy)
            {
                clothingPieceInstance.Show();
            }
            else
            {
                clothingPieceInstance.Hide();
            }
        }

        return clothingPieceInstance;
    }

    /// <summary>
    /// Reverses AttachClothing. Once ClothingManager has been cached by any instance's OnEnable,
    /// the piece is detached and returned to the pool for reuse; otherwise its GameObject is
    /// destroyed.
    /// </summary>
    private void UnattachClothing(ClothingPiece clothingPieceInstance)
    {
        if (!clothingPieceInstance)
        {
            return;
        }

        clothingPieceInstance.ClearBakedRenderers();

        attachedClothing.Remove(clothingPieceInstance);
        onDeattachedClothing?.Invoke(this, clothingPieceInstance);

        if(ClothingManager != null)
        {
            clothingPieceInstance.DeattachBones();
            clothingPieceInstance.onClothesModified.RemoveCallback(onClothesModifiedAction);
            UnitySingleton<ClothingPoolingManager>.Instance.MakeAvaliable(clothingPieceInstance);
        }
        else
        {
            Destroy(clothingPieceInstance.gameObject);
        }
    }

    /// <summary>
    /// Moves the body and every attached piece to a render layer; pieces attached later get the
    /// body's layer through AttachBones.
    /// </summary>
    public void SetLayer(int layer)
    {
        if (skinnedMesh)
        {
            skinnedMesh.gameObject.layer = layer;
        }

        for (int i = 0; i < attachedClothing.Count; ++i)
        {
            if (attachedClothing[i])
            {
                attachedClothing[i].SetLayer(layer);
            }
        }
    }

    /// <summary>
    /// With smoothing, advances the blend once per frame, writing the blended tint to the property
    /// block and raising onTintUpdated until the factor passes 1. Color.Lerp clamps its factor, so
    /// the last frame shows exactly the target. After that, on the server, a positive
    /// timeTillDefaultColor reverts to the default tint smoothly once the delay has passed.
    /// </summary>
    IEnumerator UpdateCharacterColor()
    {
        if (bLerpCharacterColor)
        {
            while (lerpCharacterColor <= 1.0f)
            {
                yield return null;
                
                lerpCharacterColor += Time.deltaTime * SmoothCharacterColor;
                
                if (materialProperty != null)
                {
                    Color newColor = Color.Lerp(previousCharacterColor, currentCharacterColor, lerpCharacterColor);
                    materialProperty.SetColor(_TintID, newColor);
                    onTintUpdated?.Invoke(this, newColor);
                }
                
                ApplyPropertyBlock();                
            }
        }

        yield return new WaitForSeconds(timeTillDefaultColor);
        updateCharacterColorCoroutine = null;

        // The revert passes no delay, so it schedules no further revert; clients receive only
        // color and smoothing, so they never revert on their own and wait for the server's RPC.
        if (timeTillDefaultColor > 0.0f && networkObject.IsServer())
        {
            SetCharacterColor(defaultCharacterColor, true);
        }
    }

    /// <summary>
    /// Batches every DirtyClothes call made before the next frame into one pass. While there is no
    /// network object yet but the manager is connected and syncing is allowed, it keeps waiting so
    /// the server broadcast is not skipped; otherwise it proceeds after one frame.
    /// </summary>
    IEnumerator DirtyClothesUpdate()
    {
        do
        {
            yield return null;
        }
        while (networkObject == null && (HawkNetworkManager.DefaultInstance.IsConnected() && bDontSyncClothes == false));

        bClothesDirty = false;
        OnClothesChanged();

        if (!bDontSyncClothes)
        {
            if (networkObject != null && networkObject.IsServer())
            {
                ServerCharacterClothesChanged();
            }
        }

        // Any bake still scheduled is restarted, so it uses the new clothing.
        if (updateLODAndBoundsCoroutine != null)
        {
            StopCoroutine(updateLODAndBoundsCoroutine);
        }

        updateLODAndBoundsCoroutine = StartCoroutine(UpdateCharacterLODsAndBounds());
        // Cleared last, so the next DirtyClothes call starts a new pass.
        dirtyClothesCoroutine = null;
    }

    /// <summary>
    /// Waits a frame and rebakes LOD 0 with the current clothing, then waits two more frames before
    /// recalculating the LOD group's bounds.
    /// </summary>
    IEnumerator UpdateCharacterLODsAndBounds()
    {
        yield return null;
        
        BakeLODs();
        
        yield return null;
        yield return null;

        if (lodGroup)
        {
            lodGroup.RecalculateBounds();
        }
    }

    /// <summary>
    /// Pushes the shared property block (tint and cutoff) to the body renderer; callers change the
    /// block first and then call this.
    /// </summary>
    public void ApplyPropertyBlock()
    {
        if (skinnedMesh != null)
        {
            skinnedMesh.SetPropertyBlock(materialProperty);
        }
    }

    /// <summary>
    /// Sets a random clothing to the character (Will unequip old clothing)
    /// </summary>
    /// <param name="selectionType"></param>
    /// <param name="overrideClothesData"> if this is not null, it will pick a random which is only in this override clothes data</param>
    public void RndClothing(ClothingSelectionType selectionType, ClothingAssetReferenceScriptableObject overrideClothesData)
    {
        // Without an override, the random pick comes from the manager's full list for that slot;
        // both branches load through an asset-reference overload.
        if (!overrideClothesData)
        {
            SetClothingPiece(ClothingManager.GetRandomClothingReference(selectionType), selectionType);
        }
        else
        {
            SetClothingPiece(overrideClothesData.GetRandomClothing(selectionType), selectionType);
        }

    }

    /// <summary>
    /// Sets a random clothing to the character (Will unequip old clothing)
    /// </summary>
    /// <param name="selectionType"></param>
    /// <param name="overrideClothesData"> if this is not null, it will pick a random which is only in this override clothes data</param>
    public void RndClothing(ClothingSelectionType selectionType, ClothingScriptableObject overrideClothesData = null)
    {
        // With a scriptable override, the manager picks a piece prefab that is attached
        // synchronously; without one, it falls back to the asset-reference load.
        if (!overrideClothesData)
        {
            SetClothingPiece(ClothingManager.GetRandomClothingReference(selectionType), selectionType);
        }
        else
        {
            SetClothingPiece(selectionType, ClothingManager.GetRandomClothing(selectionType, overrideClothesData));
        }
    }

    /// <summary>
    /// Empties a slot by passing a null prefab to the synchronous overload, which releases the old
    /// piece.
    /// </summary>
    public void RemoveClothing(ClothingSelectionType selectionType)
    {
        SetClothingPiece(selectionType, null);
    }

    /// <summary>
    /// Converts a ModClothingPiece to its prefab and equips it in the prefab's own slot; nothing
    /// happens if the conversion yields no prefab.
    /// </summary>
    public void SetClothingPiece(ModWobblyLife.ModClothingPiece modClothingPiece, ClothingPieceData? data = null)
    {
        ClothingPiece clothingPiecePrefab = ClothingPiece.Mod_ConvertPrefab(modClothingPiece);
        if (clothingPiecePrefab)
        {
            SetClothingPiece(clothingPiecePrefab.GetClothingSelectionType(), clothingPiecePrefab, data);
        }
    }

    /// <summary>
    /// Sets the given clothing to the character (Will unequip old clothing)
    /// </summary>
    /// <param name="clothingPiecePrefab"></param>
    /// <param name="data">The applied stats from the serialization. Whatever mask, tattoo, scar, etc</param>
     public void SetClothingPiece(ClothingPiece clothingPiecePrefab, ClothingPieceData? data = null)
    {
        // The slot comes from the prefab's own selection type.
        SetClothingPiece(clothingPiecePrefab.GetClothingSelectionType(), clothingPiecePrefab, data);
    }    
    
    /// <summary>
    /// Resolves a plain addressable reference to the manager's clothing reference and defers to the
    /// asynchronous overload.
    /// </summary>
    public void SetClothingPiece(AssetReference clothingPiecePrefab, ClothingSelectionType clothingSelection, Action<CharacterCustomize, ClothingPiece> onComplete = null, ClothingPieceData? data = null)
    {
        
        ClothingAssetReference clothingRef = UnitySingleton<ClothingManager>.Instance.GetClothingReference(clothingPiecePrefab);
        
        SetClothingPiece(clothingRef, clothingSelection, onComplete, data);
        
    }
    /// <summary>
    /// Loads or reuses a pooled piece asynchronously. The callback may run frames later, so it
    /// swaps the slot only if this component still exists; otherwise it returns the piece to the
    /// pool and reports null to onComplete.
    /// </summary>
    public void SetClothingPiece(ClothingAssetReference clothingPiecePrefab, ClothingSelectionType clothingSelection, Action<CharacterCustomize, ClothingPiece> onComplete = null, ClothingPieceData? data = null)
    {
        UnitySingleton<ClothingPoolingManager>.Instance.PopOrAllocClothing(clothingPiecePrefab, new Action<ClothingPiece>((x) => {
            if (this)
            {
                // The loaded piece's own type takes precedence over the requested slot, so the
                // piece lands in the slot it belongs to.
                if(x)
                    clothingSelection = x.GetClothingSelectionType();
                
                var currentClothing = GetCurrentClothing(clothingSelection);
               
    
                // The old piece is released only once the new one has arrived, so the slot keeps
                // its previous piece while loading.
                if (currentClothing != null)
                {
                    UnattachClothing(currentClothing);
                    SetCurrentClothing(clothingSelection, null);
                }

                currentClothing = x;
                if (currentClothing)
                {
                    SetCurrentClothing(clothingSelection, currentClothing);
                    // Startup attached
                    AttachClothing(currentClothing);

                    if (currentClothing && data != null)
                    {
                        currentClothing.ImportClothingPieceData(data.Value);
                    }
                }
                // Runs even when the load produced nothing, since the slot may have just been
                // emptied.
                DirtyClothes();
                
                onComplete?.Invoke(this, x);
            } else
            {
                if(x)
                    UnitySingleton<ClothingPoolingManager>.Instance.MakeAvaliable(x);

                onComplete?.Invoke(this, null);
            }
        }));
    }

    /// <summary>
    /// Synchronous swap: releases the slot's current piece, takes a pooled instance of the prefab,
    /// attaches it, applies saved data, then marks clothes dirty.
    /// </summary>
    public void SetClothingPiece(ClothingSelectionType clothingSelection, ClothingPiece clothingPiecePrefab, ClothingPieceData? data = null)
    {
        var currentClothing = GetCurrentClothing(clothingSelection);

        if (currentClothing != null)
        {
            UnattachClothing(currentClothing);
            SetCurrentClothing(clothingSelection, null);
        }

        currentClothing = UnitySingleton<ClothingPoolingManager>.Instance.PopOrAllocClothing(clothingPiecePrefab);
        SetCurrentClothing(clothingSelection, currentClothing);

        // Startup attached
        AttachClothing(currentClothing);

        // Data is imported only after attaching, onto the pooled instance that is now worn.
        if (currentClothing && data != null)
        {
            currentClothing.ImportClothingPieceData(data.Value);
        }

        DirtyClothes();
    }
    
    /// <summary>
    /// Requires a network object. Without smoothing, the target is written at once and the blend is
    /// set to 1. The server relays the change to clients, and the color coroutine is restarted.
    /// </summary>
    public void SetCharacterColor(Color color, bool bSmoothTransition, float timeTillDefault = 0.0f)
    {
        if (networkObject == null)
        {
            return;
        }
        
        timeTillDefaultColor = timeTillDefault;

        // Starts the next blend from what is on screen: if previous is red, current is blue and
        // the blend is at 0.5, the new start is the halfway mix of red and blue, so the transition
        // has no jump.
        previousCharacterColor = Color.Lerp(previousCharacterColor, currentCharacterColor, lerpCharacterColor);
        currentCharacterColor = color;
        lerpCharacterColor = 0.0f;

        if (!bSmoothTransition)
        {
            if (materialProperty != null)
            {
                materialProperty.SetColor(_TintID, color);
                onTintUpdated?.Invoke(this, color);
            }
            
            lerpCharacterColor = 1.0f;
            ApplyPropertyBlock();
        }
        
        if (networkObject.IsServer())
        {
            // Buffered so that players who join later also get the latest color; the delay is not
            // sent, so only the server times the revert.
            networkObject.SendRPC(RPC_CLIENT_CHANGED_COLOR, true, RPCRecievers.AllBuffered, new object[] { color, bSmoothTransition });
        }

        bLerpCharacterColor = bSmoothTransition;
        // Restarted in both modes so the default-color timer runs; any running blend is replaced.
        if (updateCharacterColorCoroutine != null)
        {
            StopCoroutine(updateCharacterColorCoroutine);
        }
        updateCharacterColorCoroutine = StartCoroutine(UpdateCharacterColor());

        

    }

    public Color GetCharacterColor()
    {
        return currentCharacterColor;
    }

    /// <summary>
    /// Writes a slot field; slot types outside the four cases are ignored.
    /// </summary>
    private void SetCurrentClothing(ClothingSelectionType selectionType, ClothingPiece clothingPiece)
    {
        switch (selectionType)
        {
            case ClothingSelectionType.Hat:
                clothingHat = clothingPiece;
                break;
            case ClothingSelectionType.Top:
                clothingTop = clothingPiece;
                break;
            case ClothingSelectionType.Bottom:
                clothingBottom = clothingPiece;
                break;
            case ClothingSelectionType.Outfit:
                clothingOutfit = clothingPiece;
                break;
        }
    }

    /// <summary>
    /// Same mapping as GetClothingPiece; any other slot type gives null.
    /// </summary>
    private ClothingPiece GetCurrentClothing(ClothingSelectionType selectionType)
    {
        switch (selectionType)
        {
            case ClothingSelectionType.Hat: return clothingHat;
            case ClothingSelectionType.Top: return clothingTop;
            case ClothingSelectionType.Bottom: return clothingBottom;
            case ClothingSelectionType.Outfit: return clothingOutfit;
        }

        return null;
    }

    public ClothingPiece GetClothingTop()
    {
        return clothingTop;
    }

    public ClothingPiece GetClothingBottom()
    {
        return clothingBottom;
    }

    public ClothingPiece GetClothingHat()
    {
        return clothingHat;
    }

    public ClothingPiece GetClothingOutfit()
    {
        return clothingOutfit;
    }

    /// <summary>
    /// Returns the live list, not a copy; callers that change it skip the attach and detach steps.
    /// </summary>
    public List<ClothingPiece> GetAttachedClothing()
    {
        return attachedClothing;
    }

    /// <summary>
    /// True if the manager reports a match for any worn piece.
    /// </summary>
    public bool IsWearing(AssetReference clothingPieces)
    {
        List<ClothingPiece> wornClothingPieces = GetAttachedClothing();
        for (int x = 0; x < wornClothingPieces.Count; x++)
        {
            if (ClothingManager.IsWearing(clothingPieces, wornClothingPieces[x]))
            {
                return true;
            }
        }

        return false;
    }
    public bool IsWearing(ClothingScriptableObject clothingScriptable)
    {
        return ClothingManager.IsWearing(this, clothingScriptable);
    }    
        
    /// <summary>
    /// True when the manager reports a match for every worn piece, which includes wearing nothing.
    /// </summary>
    public bool IsWearing(AssetReference[] clothingPieces)
    {
        List<ClothingPiece> wornClothingPieces = GetAttachedClothing();
        for (int x = 0; x < wornClothingPieces.Count; x++)
        {
            if (!ClothingManager.IsWearing(clothingPieces, wornClothingPieces[x]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks by guid that every worn piece appears in the given array; extra entries in the array
    /// do not matter. Wearing a hat and top while passing hat, top and bottom gives true, but
    /// wearing a bottom that is not in the array gives false.
    /// </summary>
    public bool IsWearing(ClothingPiece[] clothingPieces)
    {
        List<ClothingPiece> wornClothingPieces = GetAttachedClothing();
        for (int i = 0; i < wornClothingPieces.Count; ++i)
        {
            bool bEqual = false;

            for (int j = 0; j < clothingPieces.Length; ++j)
            {
                ClothingPiece cache = clothingPieces[j];
                if (cache && cache.GetGuid() == wornClothingPieces[i].GetGuid())
                {
                    bEqual = true;
                }
            }

            if (!bEqual)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Linear search of the worn list by prefab guid; null when nothing matches.
    /// </summary>
    public ClothingPiece GetWearingClothingPiece(Guid guid)
    {
        for (int i = 0; i < attachedClothing.Count; i++)
        {
            if (guid == attachedClothing[i].GetGuid())
            {
                return attachedClothing[i];
            }
        }
        return null;
    }

    public bool IsWearing(Guid guid)
    {
        for (int i = 0; i < attachedClothing.Count; i++)
        {
            if (guid == attachedClothing[i].GetGuid())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Compares the guid of the piece in the prefab's slot with the prefab's guid; it returns false
    /// only when that slot holds a different piece, and true when the conversion fails or the slot
    /// is empty.
    /// </summary>
    public bool IsWearing(ModWobblyLife.ModClothingPiece modClothingPiece)
    {
        var prefab = ClothingPiece.Mod_ConvertPrefab(modClothingPiece);        
        if (prefab)
        {
            var clothingPiece = GetClothingPiece(prefab.GetClothingSelectionType());

            if (clothingPiece && !!prefab)
            {
                return clothingPiece.GetGuid() == prefab.GetGuid();
            }
        }
        return true;
    }

    /// <summary>
    /// Same rule for a prefab: true when its slot is empty or the guids match.
    /// </summary>
    public bool IsWearing(ClothingPiece clothingPiece)
    {
        ClothingPiece clothing = GetClothingPiece(clothingPiece.GetClothingSelectionType());

        return !clothing || !clothingPiece || clothing.GetGuid() == clothingPiece.GetGuid();
    }

    /// <summary>
    /// Builds the bone map on first use; returns null for unknown names.
    /// </summary>
    public Transform GetBone(string boneName)
    {
        PopulateBonesMap();
        if (bonesMap != null && bonesMap.TryGetValue(boneName, out var output))
        {
            return output;
        }

        return null;
    }
    
    /// <summary>
    /// Unity's implicit object-to-bool conversion: true while an outfit piece exists.
    /// </summary>
    public bool IsWearingOutfit()
    {
        return clothingOutfit;
    }

    public ClothingPiece GetClothingPiece(ClothingSelectionType selectionType)
    {
        switch (selectionType)
        {
            case ClothingSelectionType.Hat: return clothingHat;
            case ClothingSelectionType.Top: return clothingTop;
            case ClothingSelectionType.Bottom: return clothingBottom;
            case ClothingSelectionType.Outfit: return clothingOutfit;
        }

        return null;
    }

    /// <summary>
    /// Snapshot of each filled slot's exported data; fields for empty slots keep their default
    /// value.
    /// </summary>
    public PlayerClothesData GetClothesData()
    {
        PlayerClothesData playerClothesData = new PlayerClothesData();

        if (clothingHat)
        {
            playerClothesData.ClothingHat = clothingHat.ExportClothingPieceData();
        }

        if (clothingTop)
        {
            playerClothesData.ClothingTop = clothingTop.ExportClothingPieceData();
        }

        if (clothingBottom)
        {
            playerClothesData.ClothingBottom = clothingBottom.ExportClothingPieceData();
        }

        if (clothingOutfit)
        {
            playerClothesData.ClothingOutfit = clothingOutfit.ExportClothingPieceData();
        }


        return playerClothesData;
    }

    /// <summary>
    /// Starts four independent asynchronous loads, one per slot, each looked up by the prefab guid
    /// stored in the data; they may finish in any order.
    /// </summary>
    public void SetClothesData(PlayerClothesData clothesData)
    {
        SetClothingPiece(ClothingManager.GetClothingReference(clothesData.ClothingHat.clothingPrefabGUID), ClothingSelectionType.Hat, null, clothesData.ClothingHat);
        SetClothingPiece(ClothingManager.GetClothingReference(clothesData.ClothingTop.clothingPrefabGUID), ClothingSelectionType.Top, null, clothesData.ClothingTop);
        
        SetClothingPiece(ClothingManager.GetClothingReference(clothesData.ClothingBottom.clothingPrefabGUID), ClothingSelectionType.Bottom, null, clothesData.ClothingBottom);
        
        SetClothingPiece(ClothingManager.GetClothingReference(clothesData.ClothingOutfit.clothingPrefabGUID), ClothingSelectionType.Outfit, null, clothesData.ClothingOutfit);
    }

    /// <summary>
    /// Applies one slot from a full snapshot and leaves the other slots untouched.
    /// </summary>
    public void SetClothesData(ClothingSelectionType selectionType, PlayerClothesData clothesData)
    {
        switch (selectionType)
        {
            case ClothingSelectionType.Hat:
                SetClothesData(clothesData.ClothingHat, selectionType);
                break;
            case ClothingSelectionType.Top:
                SetClothesData(clothesData.ClothingTop, selectionType);
                break;
            case ClothingSelectionType.Bottom:
                SetClothesData(clothesData.ClothingBottom, selectionType);
                break;
            case ClothingSelectionType.Outfit:
                SetClothesData(clothesData.ClothingOutfit, selectionType);
                break;
        }
    }

    public void SetClothesData(ClothingPieceData clothingPieceData, ClothingSelectionType clothingSelectionType)
    {
        SetClothingPiece(ClothingManager.GetClothingReference(clothingPieceData.clothingPrefabGUID), clothingSelectionType, null, clothingPieceData);
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    /// <summary>
    /// Server only. Each caller disables customs with its own handle and re-enables with the same
    /// handle, and customs come back only when no handles are left. With handles A and B both
    /// disabling, re-enabling A keeps customs off and re-enabling B turns them on. Adding one
    /// handle twice needs two re-enables. An actual change is applied locally and sent buffered to
    /// all clients.
    /// </summary>
    public void ServerSetAllowCustoms(object handle, bool bAllowedCustoms)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        if (!bAllowedCustoms)
        {
            notAllowedCustomsHandles.Add(handle);
        }
        else
        {
            // Null handles are dropped before the count is checked.
            notAllowedCustomsHandles.RemoveAll(x => x == null);
            notAllowedCustomsHandles.Remove(handle);
            if (notAllowedCustomsHandles.Count != 0)
            {
                return;
            }
        }
        
        // A redundant change sends no RPC.
        if (this.bAllowedCustoms == bAllowedCustoms)
        {
            return;
        }

        SetAllowCustoms_Internal(bAllowedCustoms);
        networkObject.SendRPC(RPC_CLIENT_SET_ALLOW_CUSTOMS, true, RPCRecievers.AllBuffered, bAllowedCustoms);
    }

    /// <summary>
    /// Applies the flag to every attached piece; pieces attached later get it in AttachClothing.
    /// </summary>
    void SetAllowCustoms_Internal(bool bAllowedCustoms)
    {
        if (this.bAllowedCustoms == bAllowedCustoms)
        {
            return;
        }
        
        this.bAllowedCustoms = bAllowedCustoms;
        foreach (var clothing in attachedClothing)
        {
            if (clothing)
            {
                clothing.SetAllowedCustom(bAllowedCustoms);
            }
        }
    }

    public bool IsAllowedCustoms()
    {
        return bAllowedCustoms;
    }

    /// <summary>
    /// Brings a newly connected remote player up to date with this character: first the mask of
    /// each of the four slots, then the full outfit sent directly to that connection. The host is
    /// skipped.
    /// </summary>
    void OnServerPlayerConnected(HawkConnection connection)
    {
        if (connection.IsHost || networkObject == null)
        {
            return;
        }

        for (int i = 0; i < customMasks.Length; ++i)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_CUSTOM_MASK, connection, (byte)i, customMasks[i]);
        }

        ServerCharacterClothesChanged(connection);
    }

    /// <summary>
    /// Turns the camera's distance to the root bone into a cutoff: 1 within 2.5 units, 0 beyond
    /// 3.5, and linear in squared distance in between. At 3 units the squared distance is 9, giving
    /// 1 - (9 - 6.25) / (12.25 - 6.25) ≈ 0.54. Results under 0.1 snap to 0, as at 3.45 units
    /// (≈0.06). Cameras that do not use character cutoff get 0.
    /// </summary>
    void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        if (skinnedMesh == null || skinnedMesh.rootBone == null)
        {
            return;
        }

        var bIsUsingCutoff = gameplayCamera.IsUsingCharacterCutoff();

        float cutoff = 0.0f;
        if (bIsUsingCutoff)
        {
            Vector3 delta = skinnedMesh.rootBone.position - gameplayCamera.transform.position;
            float sq = delta.sqrMagnitude;
            if (sq <= FadeStartSqr)
            {
                cutoff = 1 - ((sq - FadeEndSqr) / (FadeStartSqr - FadeEndSqr));
                cutoff = Mathf.Clamp01(cutoff);

                if (cutoff < 0.1f)
                {
                    cutoff = 0f;
                }
            }
        }
        
        SetCurrentRenderCutOff(cutoff);
    }

    /// <summary>
    /// An outfit replaces the separate pieces: while one is worn, the hat, top and bottom are
    /// hidden, otherwise they are shown; listeners are then notified.
    /// </summary>
    void OnClothesChanged()
    {
        if (clothingOutfit)
        {
            clothingHat?.Hide();
            clothingTop?.Hide();
            clothingBottom?.Hide();
        }
        else
        {
            clothingHat?.Show();
            clothingTop?.Show();
            clothingBottom?.Show();
        }

        onClothesChanged?.Invoke(this);
    }

    /// <summary>
    /// Raised by attached pieces when they change, so their edits go through the same batched
    /// update.
    /// </summary>
    void OnClothesModified(ClothingPiece clothingPiece)
    {
        DirtyClothes();
    }

    /// <summary>
    /// Only marks and schedules. If the object is inactive, the flag waits for OnEnable, and a pass
    /// already running absorbs further calls.
    /// </summary>
    void DirtyClothes()
    {
        bClothesDirty = true;
        if (dirtyClothesCoroutine == null && gameObject.activeInHierarchy)
        {
            dirtyClothesCoroutine = StartCoroutine(DirtyClothesUpdate());
        }
    }

    #region Customs

    /// <summary>
    /// The owner or the server asks the server to set a slot's custom mask; the server validates it
    /// before storing and broadcasting it.
    /// </summary>
    public void ClientSetCustomMask(ClothingSelectionType clothingSelectionType, byte customMask)
    {
        if (networkObject == null || (!networkObject.IsOwner() && !networkObject.IsServer()))
        {
            return;
        }

        networkObject.SendRPC(RPC_SERVER_SET_CUSTOM_MASK, RPCRecievers.Server, (byte)clothingSelectionType, customMask);
    }

    /// <summary>
    /// Stores the mask for late joiners and sends it to all; the slot's byte value indexes
    /// customMasks.
    /// </summary>
    void ServerSetCustomMask(ClothingSelectionType clothingSelectionType, byte customMask)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        customMasks[(byte)clothingSelectionType] = customMask;
        networkObject.SendRPC(RPC_CLIENT_SET_CUSTOM_MASK, RPCRecievers.All, (byte)clothingSelectionType, customMask);
    }
   
    #endregion// Customs

    #region Networking

    /// <summary>
    /// Sends the current outfit directly to one connection, serialized in place; used when a player
    /// joins.
    /// </summary>
    void ServerCharacterClothesChanged(HawkConnection target)
    {
        if (!networkObject.IsServer() || !bIsNetworked)
        {
            return;
        }

        ulong time = HawkNetworkManager.DefaultInstance.GetTimestep();

        if (target != null)
        {
            networkObject.SendRPC(RPC_CLIENT_CHANGED_CLOTHES, target, time, GetClothesData().SerializeNonAlloc());
        }
    }

    /// <summary>
    /// Broadcast path: hands the snapshot to SerializeThread, whose callback
    /// SerializedClothesNetworkCallback sends the bytes to the other peers.
    /// </summary>
    void ServerCharacterClothesChanged()
    {
        if (!networkObject.IsServer() || !bIsNetworked)
        {
            return;
        }

        ulong time = HawkNetworkManager.DefaultInstance.GetTimestep();
        GetClothesData().SerializeThread(serializedClothesNetworkCallback, true);            
    }

    /// <summary>
    /// Stamps the payload with the current timestep at send time, which clients use to drop stale
    /// updates; empty data is logged and dropped.
    /// </summary>
    private void SerializedClothesNetworkCallback(ArraySegment<byte> data)
    {
        if (data.Count == 0)
        {
            Debug.LogError("Something has gone wrong loading clothes for " + gameObject.name);
            return;
        }

        ulong time = HawkNetworkManager.DefaultInstance.GetTimestep();
        networkObject.SendRPC(RPC_CLIENT_CHANGED_CLOTHES, RPCRecievers.Others, time, data);
    }

    /// <summary>
    /// The server has already applied the color, so only clients act; on a client SetCharacterColor
    /// does not send it again.
    /// </summary>
    void ClientCharacterColorChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        Color color = reader.ReadColor();
        bool bSmoothTransition = reader.ReadBoolean();

        SetCharacterColor(color, bSmoothTransition);
    }

    /// <summary>
    /// Timestep of the newest clothes update applied; equal or older stamps are ignored.
    /// </summary>
    private ulong previousStamp = 0;

    /// <summary>
    /// Accepts outfits only from the host, and only with a strictly newer stamp: after applying
    /// 120, a late packet stamped 118 or a repeat of 120 is dropped. The payload is then
    /// deserialized and every slot is reloaded.
    /// </summary>
    void ClientCharacterClothesChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        if (info.sender.IsHost == false)
        {
            return;
        }

        if (!bIsNetworked)
        {
            return;
        }

        ulong timestamp = reader.ReadUInt64();
        if (previousStamp >= timestamp)
        {
            return;
        }

        previousStamp = timestamp;
        ArraySegment<byte> data = reader.ReadBytesAndSize();
        if (data.Count == 0)
        {
            Debug.LogError("Something went wrong loading clothes for " + gameObject.name);
            return;
        }

        PlayerClothesData clothesData = data.Deserialize<PlayerClothesData>();

        SetClothesData(clothesData);        
    }

    /// <summary>
    /// Client side of a mask change: range-checks the slot index, stores the mask and applies it to
    /// the piece in that slot, if there is one.
    /// </summary>
    void ClientSetCustomMask(HawkNetReader reader, HawkRPCInfo info)
    {
        ClothingSelectionType clothingSelectionType = (ClothingSelectionType)reader.ReadByte();
        byte customMask = reader.ReadByte();
        int index = (byte)clothingSelectionType;

        if (index < 0 || index >= customMasks.Length)
        {
            return;
        }

        customMasks[index] = customMask;
        var clothingPiece = GetClothingPiece(clothingSelectionType);
        if (clothingPiece)
        {
            clothingPiece.SetCustomMask(customMask);
        }
    }

    /// <summary>
    /// Accepts requests only from the object's owner or the host, and only for masks that the
    /// slot's piece validates; an empty slot rejects the request.
    /// </summary>
    void ServerSetCustomMask(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer() || (info.sender != networkObject.GetOwner() && !info.sender.IsHost))
        {
            return;
        }

        ClothingSelectionType clothingSelectionType = (ClothingSelectionType)reader.ReadByte();
        byte customMask = reader.ReadByte();


        var clothingPiece = GetClothingPiece(clothingSelectionType);
        if (clothingPiece && clothingPiece.ServerValidateCustomMask(customMask))
        {
            ServerSetCustomMask(clothingSelectionType, customMask);
        }
    }

    /// <summary>
    /// Applies the server's allow-customs flag; late joiners also receive it because it was sent
    /// buffered.
    /// </summary>
    void ClientSetAllowedCustoms(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bAllowedCustoms = reader.ReadBoolean();
        SetAllowCustoms_Internal(bAllowedCustoms);
    }

    #endregion
    public Material GetDefaultMaterial()
    {
        return defaultMaterial;
    }

    /// <summary>
    /// Writes the cutoff to the body's property block and to each filled slot's piece, then raises
    /// onCutOffValueUpdated so other renderers can follow.
    /// </summary>
    public void SetCurrentRenderCutOff(float cutoff)
    {
        if (materialProperty != null)
        {
            materialProperty.SetFloat(_CutoffID, cutoff);
            ApplyPropertyBlock();
        }

        if (clothingHat != null)
        {
            clothingHat.UpdatePropertyBlock(cutoff);
        }

        if (clothingTop != null)
        {
            clothingTop.UpdatePropertyBlock(cutoff);
        }

        if (clothingBottom != null)
        {
            clothingBottom.UpdatePropertyBlock(cutoff);
        }

        if (clothingOutfit != null)
        {
            clothingOutfit.UpdatePropertyBlock(cutoff);
        }

        onCutOffValueUpdated?.Invoke(cutoff);
    }

    /// <summary>
    /// Bounds of the body's skinned renderer only, without clothing.
    /// </summary>
    public Bounds GetSkinnedBounds()
    {
        return skinnedMesh.bounds;
    }

    public bool IsNetworked()
    {
        return bIsNetworked;
    }

    /// <summary>
    /// Changes only the local flag; it affects clothes sync from the next send or receive onward.
    /// </summary>
    public void SetIsNetworked(bool bIsNetworked)
    {
        this.bIsNetworked = bIsNetworked;
    }

    #region Event Functions

    /// <summary>
    /// Signature for onCutOffValueUpdated, which carries the 0 to 1 cutoff set by
    /// SetCurrentRenderCutOff.
    /// </summary>
    public delegate void CharacterCustomizeCutOffCallback(float cutoff);
    public event Action<CharacterCustomize, ClothingPiece> onAttachedClothing;
    public event Action<CharacterCustomize, ClothingPiece> onDeattachedClothing;
    public event Action<CharacterCustomize> onClothesChanged;
    public event Action<CharacterCustomize, Color> onTintUpdated;
    public event CharacterCustomizeCutOffCallback onCutOffValueUpdated;

    #endregion

    public SkinnedMeshRenderer GetSkinnedMeshRenderer()
    {
        return skinnedMesh;
    }

    /// <summary>
    /// Returns the shared block itself; changes show up once ApplyPropertyBlock runs.
    /// </summary>
    public MaterialPropertyBlock GetMaterialPropertyBlock()
    {
        return materialProperty;
    }
}
