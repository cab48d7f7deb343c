/*
 * Renders a slowly spinning preview of a pet into its own 300×200 render texture for a slot.
 * SetPet instantiates the pet prefab by GUID as a non-networked object and parents it here. Each
 * frame the camera is pushed back by the size of the pet's skinned-mesh bounds. The pet's
 * renderers sit on the "Invisible" layer and move to "Visible", the only layer this camera culls,
 * just between the camera's pre-cull and post-render events. As a result only this camera draws
 * the pet, and the light is on only during that render.
 */
using HawkNetworking;
using UnityEngine;

public class PetSlotDisplay : MonoBehaviour
{
    private const int RenderTexture_Width = 300;
    private const int RenderTexture_Height = 200;
    private const int RenderTexture_Depth = 24;
    private const float RotateSpeed = 25.0f;
    [SerializeField]
    private WobblyCamera wobblyCamera;
    [SerializeField]
    private Light light;
    private Camera camera;
    private RenderTexture renderTexture;
    private Pet petInstance;
    private Renderer[] renderers;
    private LayerMask visibleMask;
    /// <summary>
    /// These hold layer indices from NameToLayer, not bit masks.
    /// </summary>
    private LayerMask invisibleMask;

    private void Awake()
    {
        visibleMask = LayerMask.NameToLayer("Visible");
        invisibleMask = LayerMask.NameToLayer("Invisible");
        if (wobblyCamera)
        {
            camera = wobblyCamera.GetCamera();
            // Shifting the index turns it into a culling mask that selects one layer.
            camera.cullingMask = 1 << visibleMask;
            wobblyCamera.onPreCull += OnWobblyCameraPreCull;
            wobblyCamera.onPostRender += OnWobblyCameraPostCull;
        }
        if (camera)
        {
            renderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, RenderTexture_Depth);
            camera.targetTexture = renderTexture;
        }
    }

    private void Update()
    {
        if (petInstance)
        {
            // Turns 25 degrees per second about world up, in the negative direction.
            petInstance.transform.rotation *= Quaternion.AngleAxis(-RotateSpeed * Time.deltaTime, Vector3.up);
        }
        UpdateCamera(false);
    }

    private void UpdateCamera(bool bLookAt)
    {
        if (camera && petInstance)
        {
            // A default Bounds is centred on the origin with zero size, so the result always
            // includes the origin.
            Bounds bounds = new Bounds();
            Vector3 originalPosition = petInstance.transform.position;
            // Measured with the pet at the origin, so bounds.center becomes an offset from the
            // pet's position; the original position is then restored.
            petInstance.transform.position = Vector3.zero;
            if (renderers != null)
            {
                foreach (Renderer renderer in renderers)
                {
                    if (renderer is SkinnedMeshRenderer)
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }
            }
            petInstance.transform.position = originalPosition;
            Vector3 size = bounds.size;
            Vector3 localPosition = camera.transform.localPosition;
            // The distance equals the bounds diagonal. For example, a size of (1, 2, 2) places the
            // camera 3 units out along local z.
            localPosition.z = size.magnitude;
            camera.transform.localPosition = localPosition;
            if (bLookAt)
            {
                // Aiming happens only when a pet is set; the per-frame update changes only the
                // distance.
                camera.transform.LookAt(petInstance.transform.position + bounds.center);
            }
        }
    }

    public void SetPet(PetAssetReference petPrefab, PetData? petData)
    {
        if (petInstance)
        {
            // The old pet is destroyed before loading, so the slot shows nothing until the
            // instantiate callback runs.
            Destroy(petInstance.gameObject);
        }
        // Needs a valid runtime key and an asset GUID that parses; otherwise nothing is
        // instantiated.
        if (petPrefab != null && petPrefab.prefab.RuntimeKeyIsValid() && System.Guid.TryParse(petPrefab.prefab.AssetGUID, out System.Guid guid))
        {
            HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab
            (
                guid,
                (x) =>
                {
                    Pet pet = x as Pet;
                    if (pet)
                    {
                        petInstance = pet;
                        if (petData != null)
                        {
                            pet.SetPetData((PetData)petData);
                        }
                        pet.transform.parent = transform;
                        pet.transform.localPosition = Vector3.zero;
                        pet.transform.localRotation = Quaternion.identity;
                        pet.SetPetNameVisible(false);
                        PetMovement petMovement = pet.GetPetMovement();
                        if (petMovement)
                        {
                            petMovement.SetHeightAnchor(Vector3.zero);
                        }
                    }
                    renderers = pet.GetComponentsInChildren<Renderer>();
                    UpdateCamera(true);
                    // Starts hidden; the camera's pre-cull handler shows it for this camera's own
                    // render.
                    SetRenderersVisible(false);
                }
            );
        }
    }

    private void OnDestroy()
    {
        if (renderTexture)
        {
            renderTexture.Release();
            Destroy(renderTexture);
        }
    }

    private void OnWobblyCameraPreCull(WobblyCamera wobblyCamera)
    {
        SetRenderersVisible(true);
    }

    private void OnWobblyCameraPostCull(WobblyCamera wobblyCamera)
    {
        SetRenderersVisible(false);
    }

    private void SetRenderersVisible(bool bVisible)
    {
        if (renderers == null)
        {
            return;
        }
        foreach (Renderer renderer in renderers)
        {
            if (renderer)
            {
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
        if (!petInstance)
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

    public Texture GetRenderTexture()
    {
        return renderTexture;
    }
}
