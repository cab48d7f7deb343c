/*
 * Shows one shop pet to one player by rendering it with a private camera into a 1280x720 render
 * texture. StartPetDisplay loads the pet prefab asynchronously, parents it at this object's
 * origin, caches its renderers and opens the player's pet adoption canvas; StopPetDisplay closes
 * that canvas. The pet's renderers stay on the Invisible layer except between the camera's
 * pre-cull and post-render callbacks, when they and the light switch to the Visible layer, the
 * only layer this camera draws. Each frame the pet spins and the camera distance is refit to its
 * bounds, while the adoption UI reads cost, colour, name and lock state through the pass-through
 * getters.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using HawkNetworking;

[DisallowMultipleComponent]
public class PetShopDisplay : MonoBehaviour
{
    /// <summary>
    /// Render texture size in pixels and depth buffer bits; RotateSpeed is in degrees per second.
    /// </summary>
    const int RenderTexture_Width = 1280;
    const int RenderTexture_Height = 720;
    const int RenderTexture_Depth = 24;
    const float RotateSpeed = 25.0f;

    [SerializeField] private WobblyCamera wobblyCamera;
    [SerializeField] private Light light;

    Camera camera;
    RenderTexture renderTexture;

    Pet petInstance;

    PlayerController playerController;
    PetShop petShop;

    Renderer[] renderers;

    /// <summary>
    /// These hold layer indices from NameToLayer, not bit masks: the camera mask is built by
    /// shifting 1 by the Visible index, and renderer layers are set to the index directly.
    /// </summary>
    LayerMask visibleMask;
    LayerMask invisibleMask;

    void Awake()
    {
        visibleMask = LayerMask.NameToLayer("Visible");
        invisibleMask = LayerMask.NameToLayer("Invisible");

        if (wobblyCamera)
        {
            camera = wobblyCamera.GetCamera();
            camera.cullingMask = 1 << visibleMask;

            // The pre-cull and post-render hooks bracket this camera's rendering, so the pet and
            // light are switched on only while it draws.
            wobblyCamera.onPreCull += OnWobblyCameraPreCull;
            wobblyCamera.onPostRender += OnWobblyCameraPostCull;
        }

        if (camera)
        {
            renderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, RenderTexture_Depth);
            camera.targetTexture = renderTexture;
        }
    }

    void Update()
    {
        if (petInstance)
        {
            // Turns the pet about world up by -25 degrees per second; at 60 frames per second that
            // is about 0.42 degrees a frame.
            petInstance.transform.rotation *= Quaternion.AngleAxis(-RotateSpeed * Time.deltaTime, Vector3.up);
        }

        // Distance is refit every frame, but the camera only re-aims when StartPetDisplay passes
        // true.
        UpdateCamera(false);
    }

    void UpdateCamera(bool bLookAt)
    {
        if (camera && petInstance)
        {
            // A default Bounds is a zero-size box at the origin, so the encapsulated box always
            // includes the origin as well.
            Bounds bounds = new Bounds();

            // Reset Position for bounds calculation
            Vector3 prevPetPosition = petInstance.transform.position;
            // With the pet moved to world origin, renderer.bounds is measured around the origin,
            // so bounds.center becomes an offset from the pet's position.
            petInstance.transform.position = Vector3.zero;
            {
                if (renderers != null)
                {
                    foreach (Renderer renderer in renderers)
                    {
                        // Only mesh and skinned mesh renderers count; other renderer types are
                        // ignored for framing.
                        if ((renderer is SkinnedMeshRenderer) || (renderer is MeshRenderer))
                        {
                            bounds.Encapsulate(renderer.bounds);
                        }
                    }
                }
            }
            // Restore Position for bounds calculation
            petInstance.transform.position = prevPetPosition;

            Vector3 size = bounds.size;
            Vector3 localPosition = camera.transform.localPosition;
            // The camera sits back along its local z by the box diagonal: a size of (1, 2, 2)
            // gives a distance of 3.
            localPosition.z = size.magnitude;
            camera.transform.localPosition = localPosition;

            if (bLookAt)
            {
                // Aims at the box centre offset from the pet's current position.
                camera.transform.LookAt(petInstance.transform.position + bounds.center);
            }
        }
    }

    public void StartPetDisplay(PlayerController playerController, PetShop petShop, AssetReference petPrefab)
    {
        // Each display holds one pet for one player; a call while a pet or a player is already
        // held is ignored.
        if (petInstance)
        {
            return;
        }

        if (petPrefab == null)
        {
            return;
        }

        if (this.playerController)
        {
            return;
        }

        this.petShop = petShop;
        this.playerController = playerController;

        // Instantiation completes in a callback, so petInstance and renderers stay null until it
        // runs and the getters return their fallbacks meanwhile.
        HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(petPrefab, (x) =>
        {
            petInstance = x as Pet;
            if (petInstance)
            {
                petInstance.transform.parent = this.transform;
                petInstance.transform.localPosition = Vector3.zero;
                petInstance.transform.localRotation = Quaternion.identity;

                petInstance.SetPetNameVisible(false);

                PetMovement petMovement = petInstance.GetPetMovement();
                if (petMovement)
                {
                    petMovement.SetHeightAnchor(Vector3.zero);
                }

                renderers = petInstance.GetComponentsInChildren<Renderer>();
            }

            UpdateCamera(true);
            // The pet starts on the Invisible layer; the camera callbacks switch it only while
            // rendering.
            SetRenderersVisible(false);
            SetPetAdoptionCanvaVisible(playerController, true);
        });
    }

    public void StopPetDisplay(PlayerController playerController)
    {
        // Calls for another player are ignored; the pet itself stays and goes away when PetShop
        // destroys this object.
        if (this.playerController != playerController)
        {
            return;
        }

        this.playerController = null;
        SetPetAdoptionCanvaVisible(playerController, false);
    }

    public void RequestStopShopping(PlayerController playerController)
    {
        if (petShop)
        {
            petShop.RequestStopShopping(playerController);
        }
    }

    public void PurchasePet(PlayerController playerController, PetData petData, int petSlotIndex)
    {
        if (petShop)
        {
            petShop.PurchasePet(playerController, petData, petSlotIndex);
        }
    }

    void SetPetAdoptionCanvaVisible(PlayerController playerController, bool bVisible)
    {
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas uiPlayerBasedGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (uiPlayerBasedGameplayCanvas)
                {
                    UIPlayerBasedGameplayShopCanvas shopCanvas = uiPlayerBasedGameplayCanvas.GetShopCanvas();
                    if (shopCanvas)
                    {
                        if (bVisible)
                        {
                            shopCanvas.ShowPetAdoptionCanvas(this);
                        }
                        else
                        {
                            shopCanvas.HidePetAdoptionCanvas(this);
                        }
                    }
                }
            }
        }
    }

    void OnDestroy()
    {
        if (renderTexture)
        {
            // The texture created in Awake is released and then its object destroyed with this
            // display.
            renderTexture.Release();
            Destroy(renderTexture);
        }
    }

    void OnWobblyCameraPreCull(WobblyCamera wobblyCamera)
    {
        SetRenderersVisible(true);
    }

    void OnWobblyCameraPostCull(WobblyCamera wobblyCamera)
    {
        SetRenderersVisible(false);
    }

    void SetRenderersVisible(bool bVisible)
    {
        if (renderers == null)
        {
            return;
        }

        foreach (Renderer renderer in renderers)
        {
            if (renderer)
            {
                // Renderers destroyed since they were cached are skipped.
                renderer.gameObject.layer = bVisible ? visibleMask : invisibleMask;
            }
        }

        if (light)
        {
            light.enabled = bVisible;
        }
    }

    public void SetPetColour(Color color)
    {
        if (petInstance)
        {
            petInstance.SetColour(color);
        }
    }

    public string GetPetDefaultName()
    {
        if (petInstance == null)
        {
            return "Unknown";
        }

        return petInstance.GetPetDefaultName();
    }

    public Color GetPetColour()
    {
        if (petInstance)
        {
            return petInstance.GetColour();
        }

        return Color.white;
    }

    public int GetPetCost()
    {
        if (petShop)
        {
            return petShop.GetPetCost();
        }

        return 0;
    }

    public string GetPetDescription()
    {
        if (petShop)
        {
            return petShop.GetPetDescription();
        }

        return "Unknown";
    }

    /// <summary>
    /// Returns null both without a loaded pet and when the pet has no PetLocked component.
    /// </summary>
    public PetLocked GetPetLocked()
    {
        if (!petInstance)
        {
            return null;
        }

        return petInstance.GetComponent<PetLocked>();
    }

    public bool CanAfford(PlayerController playerController)
    {
        if (!petShop)
        {
            return false;
        }

        return petShop.CanAfford(playerController);
    }

    public bool IsPetUnlocked(PlayerController playerController)
    {
        // False until the pet has loaded.
        return petInstance && petInstance.IsUnlocked(playerController);
    }

    public Texture GetRenderTexture()
    {
        return renderTexture;
    }
}
