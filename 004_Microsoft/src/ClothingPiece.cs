/*
 * Base component for a wearable piece. It re-skins the piece's SkinnedMeshRenderer onto a
 * character skeleton by bone name, keeps a primary colour and an eight-bit custom mask, and writes
 * the colour into a MaterialPropertyBlock for the skinned, external and baked renderers.
 * SetupBones must run before colour reaches any renderer, because propertyBlock stays null until
 * then and SetPrimaryColor only stores the value. AttachBones and DeattachBones bracket the
 * onClothesReady and onClothesDestroy events, which must alternate. Subclasses supply the slot
 * through GetClothingSelectionType.
 */
using ModWobblyLife;
using System;
using System.Collections.Generic;
using TinfoilWar;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using HawkNetworking;

[Serializable]
public class ClothingPieceColorEvent : UnityEvent<Color>
{
}

[RequireComponent(typeof(GUIDComponent))]
[ExecuteInEditMode]
[DisallowMultipleComponent]
public abstract partial class ClothingPiece : MonoBehaviour, ISerializationCallbackReceiver
{
    public delegate void OnClothingCustomMaskUpdated(byte customMask);
    public delegate void OnClothingState(ClothingPiece clothingPiece, CharacterCustomize characterCustomize);
    public delegate void OnClothingAllowedCustomChanged(bool bAllowedCustom);

    public const string COLOR_PROPERTY = "_ReplaceColor";
    public const string CUTOFF_PROPERTY = "_Cutoff";
    /// <summary>
    /// Property IDs are resolved once, so per-colour and per-cutoff writes avoid string lookups.
    /// </summary>
    private static readonly int COLOR_PROPERTY_ID = Shader.PropertyToID(COLOR_PROPERTY);
    private static readonly int CUTOFF_PROPERTY_ID = Shader.PropertyToID(CUTOFF_PROPERTY);

    public ClothingPieceColorEvent onColorChanged;
    public OnClothingCustomMaskUpdated onCustomMaskUpdated;
    public OnClothingState onClothesReady;
    public OnClothingState onClothesDestroy;
    public OnClothingAllowedCustomChanged onClothingAllowedCustomChanged;

    /// <summary>
    /// Receives the current mask and the proposed mask. Its result is returned only after the
    /// virtual ServerValidateCustomMask has accepted.
    /// </summary>
    public HawkFuncBool<byte, byte> onServerValidateClothingCustomMask = new HawkFuncBool<byte, byte>();
    /// <summary>
    /// Raised on every SetPrimaryColor, including Start and OnValidate calls, with this piece as
    /// the argument.
    /// </summary>
    public HawkAction<ClothingPiece> onClothesModified = new HawkAction<ClothingPiece>();

    [SerializeField]
    protected bool bIsAllowedToChangePrimaryColor = true;
    [SerializeField]
    protected Color defaultPrimaryColor = Color.white;
    /// <summary>
    /// Flag set that selects which material slots, 0 to 3, receive the block; for example,
    /// Material_0 together with Material_2 writes slots 0 and 2 only.
    /// </summary>
    [SerializeField]
    protected ClothingMaterialIndex materialPropertyIndex = ClothingMaterialIndex.Material_0;
    [SerializeField]
    protected SkinnedMeshRenderer skinnedMeshRenderer = null;
    [SerializeField]
    protected Sprite iconSprite = null;
    /// <summary>
    /// Shown and hidden with the skinned mesh. They receive the whole block without any slot
    /// filtering.
    /// </summary>
    [SerializeField]
    protected Renderer[] externalRenderers = null;

    /// <summary>
    /// When set, Awake skips SetupBones and child collection, so propertyBlock stays null and
    /// allChildren stays empty unless SetupBones is called later.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    private bool bEditorBaked = false;

    protected MaterialPropertyBlock propertyBlock;
    protected Color primaryColor;
    protected GUIDComponent guidComponent;
    protected CharacterCustomize characterCustomize;


    /// <summary>
    /// One bit per custom flag, bits 0 to 7, changed through SetCustomBit or SetCustomMask.
    /// </summary>
    private byte customMask = 0;
    private bool bAllowedCustom;

    /// <summary>
    /// Set in play-mode OnDestroy and in OnApplicationQuit. Once set, DeattachBones and the
    /// per-renderer ApplyProperty do nothing.
    /// </summary>
    private bool bHasUnityDestoryed;
    private bool bClothingReady = false;
    private bool bHasSkinnedMesh = false;
    /// <summary>
    /// Makes SetupBones run at most once, whether it is reached from Awake, AttachBones or
    /// Mod_ConvertPrefab.
    /// </summary>
    private bool bBonesSetup = false;

    /// <summary>
    /// Every Transform under this object, the root and inactive ones included, captured in Awake.
    /// SetLayer walks it and OnDestroy destroys it.
    /// </summary>
    private List<Transform> allChildren = new List<Transform>();

    private List<Transform> orignalBones = new List<Transform>();
    /// <summary>
    /// Built from orignalBones by name. Dictionary.Add throws on a repeated name, so bone names in
    /// the renderer must be unique.
    /// </summary>
    private Dictionary<string, Transform> orignalBonesLookUp = new Dictionary<string, Transform>();
    /// <summary>
    /// Original bones currently re-parented under character bones, kept so DeattachBones can return
    /// them.
    /// </summary>
    private List<Transform> attachedBones = new List<Transform>();
    private List<Renderer> bakedRenderers = new List<Renderer>();

    protected virtual void Awake()
    {
        if (!bEditorBaked)
        {
            SetupBones();

            // get the ones that aren't on the skinned renderer
            gameObject.GetComponentsInChildren<Transform>(true, allChildren);
        }
        else
        {
            if (skinnedMeshRenderer)
            {
                bHasSkinnedMesh = true;
            }
        }
    }

    /// <summary>
    /// Copies the renderer's bone array and reads its existing block, so values already on the
    /// renderer carry into propertyBlock.
    /// </summary>
    void SetupBones()
    {
        if (bBonesSetup)
            return;

        bBonesSetup = true;
        propertyBlock = new MaterialPropertyBlock();
        if (skinnedMeshRenderer)
        {
            skinnedMeshRenderer.GetPropertyBlock(propertyBlock);
            orignalBones.AddRange(skinnedMeshRenderer.bones);
            bHasSkinnedMesh = true;
            for (int i = 0; i < orignalBones.Count; i++)
            {
                Transform obj = orignalBones[i];
                orignalBonesLookUp.Add(obj.name, obj);
            }
        }
    }

    /// <summary>
    /// By Start, Awake has normally created the block, so the stored colour now reaches the
    /// renderers and listeners.
    /// </summary>
    protected virtual void Start()
    {
        SetPrimaryColor(primaryColor);
    }

    /// <summary>
    /// Runs when the inspector changes a value and resets the colour to the default.
    /// </summary>
    protected virtual void OnValidate()
    {
        SetPrimaryColor(defaultPrimaryColor);
    }

    public virtual void Default()
    {
        SetPrimaryColor(defaultPrimaryColor);
    }

    /// <summary>
    /// Default hook accepts every change; subclasses can override it to refuse.
    /// </summary>
    protected virtual bool ServerValidateCustomMask(byte currentMask, byte newMask)
    {
        return true;
    }

    public bool ServerValidateCustomMask(byte newMask)
    {
        // The virtual check runs first, and the event is not invoked when it refuses.
        if (!ServerValidateCustomMask(customMask, newMask))
        {
            return false;
        }

        return onServerValidateClothingCustomMask.Invoke(customMask, newMask);
    }

    /// <summary>
    /// Raises onClothesReady once. A second call without OnClothingDestroy in between only logs a
    /// warning.
    /// </summary>
    void OnClothingReady(CharacterCustomize characterCustomize)
    {
        if (!bClothingReady)
        {
            bClothingReady = true;
            onClothesReady?.Invoke(this, characterCustomize);
        }
        else
        {
            Debug.LogWarning("You must call clothing destroy before using clothing ready again");
        }
    }

    void OnClothingDestroy(CharacterCustomize characterCustomize)
    {
        if (bClothingReady)
        {
            bClothingReady = false;
            onClothesDestroy?.Invoke(this, characterCustomize);
        }
        else
        {
            Debug.LogWarning("You must call clothing ready before using clothing destroy again");
        }
    }

    /// <summary>
    /// Returns without storing the customize or raising ready when bonesMap is null or there is no
    /// skinned renderer. For each original bone whose name appears in bonesMap, the character's
    /// bone replaces it at the same array index, and the original is re-parented under that bone
    /// with zeroed local transform so its own children follow the rig. Bones missing from the map
    /// keep their originals. Example: bones Hips, Spine, Cape with a map holding Hips and Spine
    /// give the array charHips, charSpine, Cape, and attachedBones holds two entries.
    /// </summary>
    public void AttachBones(CharacterCustomize characterCustomize, int layer, Transform rootBone, Dictionary<string, Transform> bonesMap, bool bEditorProcess = false)
    {
        if (bonesMap == null || !skinnedMeshRenderer)
            return;

        SetupBones();

        this.characterCustomize = characterCustomize;
        SetLayer(layer);

        Transform[] transforms = orignalBones.ToArray();

        try
        {
            for (int i = 0; i < transforms.Length; i++)
            {
                string boneName = transforms[i].name;
                if (orignalBonesLookUp.TryGetValue(boneName, out Transform orignalBone))
                {
                    if (bonesMap.TryGetValue(boneName, out Transform newBone))
                    {
                        attachedBones.Add(transforms[i]);
                        transforms[i] = newBone;
                        orignalBone.parent = transforms[i];
                        orignalBone.localPosition = Vector3.zero;
                        orignalBone.localRotation = Quaternion.identity;
                        orignalBone.localScale = Vector3.one;
                    }
                    continue;
                }
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(gameObject.name + " Something went wrong " + e.ToString(), gameObject);
        }

        skinnedMeshRenderer.gameObject.layer = layer;
        skinnedMeshRenderer.rootBone = rootBone;
        skinnedMeshRenderer.bones = transforms;

        // The editor pass and a call without a customize only rewire the bones and raise no event.
        if (!bEditorProcess && characterCustomize)
        {
            OnClothingReady(characterCustomize);
        }
    }

    /// <summary>
    /// Returned bones are parented to this piece's root transform. The stored customize is kept, so
    /// destroy is raised against it.
    /// </summary>
    public void DeattachBones()
    {
        if (bHasUnityDestoryed)
            return;

        int count = attachedBones.Count;
        for (int i = 0; i < count; i++)
        {
            attachedBones[i].parent = transform;
        }

        attachedBones.Clear();

        if (characterCustomize != null)
        {
            OnClothingDestroy(characterCustomize);
        }
    }

    public void Show()
    {
        try
        {
            if (skinnedMeshRenderer)
            {
                skinnedMeshRenderer.enabled = true;
            }

            // An exception from any renderer is caught and logged, and the renderers after it keep
            // their old enabled state.
            for (int i = 0; i < externalRenderers.Length; i++)
            {
                externalRenderers[i].enabled = true;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }

    public void Hide()
    {
        try
        {
            if (skinnedMeshRenderer)
            {
                skinnedMeshRenderer.enabled = false;
            }

            for (int i = 0; i < externalRenderers.Length; i++)
            {
                externalRenderers[i].enabled = false;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }

    /// <summary>
    /// The skinned and baked renderers get the slot-filtered block. External renderers get one
    /// whole-renderer SetPropertyBlock call.
    /// </summary>
    public void ApplyProperty()
    {
        try
        {
            if (bHasSkinnedMesh)
            {
                ApplyProperty(skinnedMeshRenderer);
            }
            if (externalRenderers != null)
            {
                for (int i = 0; i < externalRenderers.Length; i++)
                {
                    externalRenderers[i].SetPropertyBlock(propertyBlock);
                }
            }
            if (bakedRenderers != null)
            {
                for (int i = 0; i < bakedRenderers.Count; i++)
                {
                    ApplyProperty(bakedRenderers[i]);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString(), gameObject);
        }
    }

    void ApplyProperty(Renderer renderer)
    {
        // Unity's overloaded null check skips destroyed renderers, and nothing is written once the
        // piece is flagged destroyed.
        if (renderer != null && !IsDestroyed())
        {
            if ((materialPropertyIndex & ClothingMaterialIndex.Material_0) != 0)
            {
                renderer.SetPropertyBlock(propertyBlock, 0);
            }
            if ((materialPropertyIndex & ClothingMaterialIndex.Material_1) != 0)
            {
                renderer.SetPropertyBlock(propertyBlock, 1);
            }

            if ((materialPropertyIndex & ClothingMaterialIndex.Material_2) != 0)
            {
                renderer.SetPropertyBlock(propertyBlock, 2);
            }

            if ((materialPropertyIndex & ClothingMaterialIndex.Material_3) != 0)
            {
                renderer.SetPropertyBlock(propertyBlock, 3);
            }
        }
    }

    /// <summary>
    /// Try to convert the <see cref="ModClothingPiece"/> to a <see cref="ClothingPiece"/>
    /// </summary>
    /// <param name="modClothing">The mod that you wish to convert</param>
    /// <returns>The converted prefab</returns>
    public static ClothingPiece Mod_ConvertPrefab(ModClothingPiece modClothing)
    {
        if (modClothing)
        {
            ClothingPiece clothingPiece = modClothing.GetComponent<ClothingPiece>();
            // if the clothing piece hasn't been setup yet
            if (!clothingPiece)
            {
                switch (modClothing.GetClothingSelectionType())
                {
                    case ModClothingSelectionType.Hat:
                        clothingPiece = modClothing.gameObject.AddComponent<ClothingHat>();
                        break;
                    case ModClothingSelectionType.Top:
                        clothingPiece = modClothing.gameObject.AddComponent<ClothingTop>();
                        break;
                    case ModClothingSelectionType.Bottom:
                        clothingPiece = modClothing.gameObject.AddComponent<ClothingBottom>();
                        break;
                    default:
                        break;
                }

                ModGUIDComponent modGUIDComponent = modClothing.GetComponent<ModGUIDComponent>();
                // GUIDComponent is required by ClothingPiece, so adding the subclass also adds
                // one, and the mod's GUID is copied into it.
                GUIDComponent guidComponent = clothingPiece.GetComponent<GUIDComponent>();
                if (modGUIDComponent && guidComponent)
                {
                    guidComponent.SetGUID(modGUIDComponent.GetGUID());
                }
                clothingPiece.skinnedMeshRenderer = modClothing.GetSkinnedMeshRenderer();
                // Runs before SetPrimaryColor so propertyBlock exists and the default colour
                // actually reaches the renderer.
                clothingPiece.SetupBones();
                clothingPiece.iconSprite = modClothing.GetIconSprite();
                clothingPiece.materialPropertyIndex = modClothing.GetMaterialPropertyIndex();
                clothingPiece.bIsAllowedToChangePrimaryColor = modClothing.IsAllowedToChangePrimaryColor();
                clothingPiece.defaultPrimaryColor = modClothing.GetDefaultPrimaryColor();
                clothingPiece.primaryColor = modClothing.GetDefaultPrimaryColor();
                clothingPiece.externalRenderers = modClothing.GetExternalRenderers();
                clothingPiece.SetPrimaryColor(modClothing.GetDefaultPrimaryColor());
            }

            return clothingPiece;
        }
        else
        {
            Debug.LogError("ModClothing is either null or being destroyed");
        }
        return null;
    }

    public void OnBeforeSerialize()
    {

    }

    public void OnAfterDeserialize()
    {
        // Every deserialization resets the runtime colour to the default.
        primaryColor = defaultPrimaryColor;
    }

    void OnDestroy()
    {
        // In play mode every captured transform is destroyed. This includes original bones that
        // AttachBones parented onto the character rig, which would otherwise stay on the character
        // after the piece is gone.
        if (  Application.isPlaying)
        {
            // Destroy all the children so there's no duplicates
            foreach (Transform t in allChildren)
            {
                if (t)
                {
                    Destroy(t.gameObject);
                }
            }
        }
        else
        {
            Transform[] allChildrenCopy = allChildren.ToArray();
            // In edit mode only list roots are kept. A transform is dropped if it sits under this
            // object, which is destroyed with it, or if another listed transform is its ancestor.
            // Example: root, A and A/B are dropped, while a bone moved under a character bone is
            // kept and destroyed.
            allChildren.RemoveAll(x =>
            {
                // if the child is a child of the root or is the root
                if (x.IsChildOf(transform) || x == transform)
                {
                    return true;
                }
                else
                {
                    // check for any parents that also satisfy the conditions above
                    foreach(Transform t in allChildrenCopy)
                    {
                        if (t != x && x.IsChildOf(t))
                        {
                            return true;
                        }
                    }
                }

                return false;
            });

            // destroy only the root objects, unity will destory the children
            foreach (Transform t in allChildren)
            {
                if (t)
                {
                    DestroyImmediate(t.gameObject);
                }
            }
        }

        // Everything below runs only in play mode: the destroyed flag is set, destroy is raised if
        // the piece was ready, and the addressable instance is released.
        if (!Application.isPlaying)
            return;

        bHasUnityDestoryed = true;
        if (characterCustomize && bClothingReady)
        {
            OnClothingDestroy(characterCustomize);
        }

        UnityEngine.AddressableAssets.Addressables.ReleaseInstance(gameObject);
    }

    void OnApplicationQuit()
    {
       // Marking the piece destroyed during quit makes later DeattachBones calls return without
       // touching transforms.
       bHasUnityDestoryed = true; 
    }

    protected virtual void OnCustomizeMaskChanged(byte customizeMask)
    {
        onCustomMaskUpdated?.Invoke(customizeMask);
    }

    /// <summary>
    /// This pure function allows us to send just the information we need when going into a multiplayer game
    /// </summary>
    /// <returns>The most miminal unique info to identify this clothing and the information about it</returns>
    public ClothingPieceData ExportClothingPieceData()
    {
        ClothingPieceData clothingPieceData = new ClothingPieceData();
        // GetGuid yields Guid.Empty when no GUIDComponent is found.
        clothingPieceData.clothingPrefabGUID = GetGuid();
        // if a post process modified the primary color it will be offset by whatever the prefab value is so we need to re apply that here
        if (!gameObject.scene.IsValid())
        {
            clothingPieceData.clothingPrimaryColor = defaultPrimaryColor;
        }
        else
        {
            clothingPieceData.clothingPrimaryColor = primaryColor;
        }
        return clothingPieceData;
    }


    /// <summary>
    /// This pure function allows us to send just the information we need when going into a multiplayer game
    /// </summary>
    public void ImportClothingPieceData(ClothingPieceData message)
    {
        // Only the colour is read from the message; its GUID is not used here.
        SetPrimaryColor(message.clothingPrimaryColor);
    }

    public void SetCustomBit(int bit, bool bOn)
    {
        // Returns silently unless there is a customize whose network object is owned by, or
        // running on, this machine.
        if (!characterCustomize || characterCustomize.GetNetworkObject() == null || (!characterCustomize.GetNetworkObject().IsOwner() && !characterCustomize.GetNetworkObject().IsServer()))
            return;

        if (bit < 0 || bit >= 8)
        {
            Debug.LogError("Customize Bit should be no smaller than 0 to 7");
            return;
        }

        // Setting a bit to its current value is a no-op, so no event or network call follows.
        if (GetCustomBit(bit) == bOn)
            return;

        // Example: mask 0b0101 with bit 1 on gives bits 0b0010 and mask 0b0111; turning bit 2 off
        // then ANDs with ~0b0100 and gives 0b0011.
        byte bits = (byte)(1 << bit);
        if (bOn)
        {
            customMask |= bits;
        }
        else
        {
            customMask &= (byte)(~bits);
        }

        OnCustomizeMaskChanged(customMask);
        // The local event fires before the customize is told to propagate the new mask for this
        // slot.
        characterCustomize.ClientSetCustomMask(GetClothingSelectionType(), customMask);
    }

    public bool GetCustomBit(byte customMask, int bit)
    {
        // An out-of-range bit is logged and reads as false.
        if (bit < 0 || bit >= 8)
        {
            Debug.LogError("Customize Bit should be no smaller than 0 to 31");
            return false;
        }

        byte bits = (byte)(1 << bit);
        return (customMask & bits) != 0;
    }


    public bool GetCustomBit(int bit)
    {
        return GetCustomBit(customMask, bit);
    }



    /// <summary>
    /// Has no ownership check and makes no ClientSetCustomMask call; it stores the mask and raises
    /// the event only when the value differs.
    /// </summary>
    public void SetCustomMask(byte customMask)
    {
        if (this.customMask == customMask)
            return;

        this.customMask = customMask;
        OnCustomizeMaskChanged(customMask);
    }

    public void SetLayer(int layer)
    {
        if (skinnedMeshRenderer)
        {
            skinnedMeshRenderer.gameObject.layer = layer;
        }
       


        // Includes the root and every captured descendant, and skips destroyed entries. A baked
        // piece has an empty list, so only the renderer's object changes.
        for (int i = 0; i < allChildren.Count; i++)
        {
            if (allChildren[i])
            {
                allChildren[i].gameObject.layer = layer;
            }
        }

    }

    public byte GetCustomMask()
    {
        return customMask;
    }

    public SkinnedMeshRenderer GetSkinnedMeshRenderer()
    {
        return skinnedMeshRenderer;
    }

    public bool IsDestroyed()
    {
        return bHasUnityDestoryed;
    }

    public CharacterCustomize GetCharacterCustomize()
    {
        return characterCustomize;
    }

    public void ClearBakedRenderers()
    {
        for (int i = 0; i < bakedRenderers.Count; i++)
        {
            if (bakedRenderers[i])
            {
                // Destroys the whole game object of each baked renderer, not just the renderer
                // component.
                Destroy(bakedRenderers[i].gameObject);
            }
        }
        bakedRenderers.Clear();
    }

    public void AddBakedRenderers(Renderer renderer)
    {
        bakedRenderers.Add(renderer);
    }

    public bool HasBakedRenderers()
    {
        return bakedRenderers.Count > 0;
    }

    public void RndPrimaryColor()
    {
        // Hue is anywhere from 0 to 1 at full saturation, and brightness falls between 0.7 and the
        // default colour's alpha value.
        SetPrimaryColor(UnityEngine.Random.ColorHSV(
            0.0f, 1.0f, 
            1.0f, 1.0f, 
            0.7f, defaultPrimaryColor.a));
    }

    /// <summary>
    /// Needs both a skinned mesh and an existing block. It re-reads the renderer's block, writes
    /// the cutoff and current colour, and then pushes the block to every renderer group.
    /// </summary>
    public void UpdatePropertyBlock(float cutoff)
    {
        if (bHasSkinnedMesh && propertyBlock != null)
        {
            skinnedMeshRenderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetFloat(CUTOFF_PROPERTY_ID, cutoff);
            propertyBlock.SetColor(COLOR_PROPERTY_ID, primaryColor);
            ApplyProperty();
        }
    }

    public Color GetPrimaryColor()
    {
        return primaryColor;
    }

    /// <summary>
    /// The setter does not consult bIsAllowedToChangePrimaryColor; that flag is only reported by
    /// IsAllowedToChangePrimaryColor.
    /// </summary>
    public void SetPrimaryColor(Color color)
    {
        primaryColor = color;

        // The block exists only after Awake; in edit mode (OnValidate) only the value is kept.
        if (propertyBlock != null)
        {
            propertyBlock.SetColor(COLOR_PROPERTY_ID, primaryColor);
            ApplyProperty();
        }

        // Listeners are notified even when there is no block to write into.
        onColorChanged?.Invoke(primaryColor);
        onClothesModified.Invoke(this);
    }

    public void SetAllowedCustom(bool bAllowedCustom)
    {
        this.bAllowedCustom = bAllowedCustom;
        onClothingAllowedCustomChanged?.Invoke(bAllowedCustom);
    }


    public bool IsAllowedToChangePrimaryColor()
    {
        return bIsAllowedToChangePrimaryColor;
    }

    public MaterialPropertyBlock GetPropertyBlock()
    {
        return propertyBlock;
    }

    public Renderer[] GetExternalRenderers()
    {
        return externalRenderers;
    }

    public Guid GetGuid()
    {
        // The component is looked up lazily and cached after the first success.
        if (!guidComponent)
            guidComponent = GetComponent<GUIDComponent>();
        
        if (guidComponent)
        {
            return guidComponent.GetGUID();
        }

        return Guid.Empty;
    }

    public string GetGUIDString()
    {
        if (!guidComponent)
            guidComponent = GetComponent<GUIDComponent>();

        if (guidComponent)
        {
            return guidComponent.GetGUIDString();
        }
        return null;
    }

    /// <summary>
    /// The base type reports None; each concrete piece overrides it with its slot.
    /// </summary>
    public virtual ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.None;
    }

    public Sprite GetIconSprite()
    {
        return iconSprite;
    }

    public bool IsEditorBaked()
    {
        return bEditorBaked;
    }
}
