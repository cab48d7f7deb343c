/*
 * Floating arrow sprite that bobs above a target transform and can be shown per player.
 * AttachCreateInstance clones a prefab, parents it to the target and hides it from every player,
 * so callers must Show it to the players who should see it. LateUpdate moves it each frame. Before
 * each gameplay camera culls, it turns to face that camera and fades with distance, so every
 * split-screen view sees it facing itself.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class PointingArrow : PlayerVisibilityRenderer
{
    private const float PointSpeed = 3.0f;
    private const float DistanceFadeMin = 5.0f;
    private const float DistanceFadeMax = 8.0f;

    [SerializeField] private Transform parent = default;
    private float pointTime;
    private bool bUseFading;
    private SpriteRenderer spriteRenderer;
    private float heightOffset = 1.0f;

    public static PointingArrow AttachCreateInstance(Transform parent, float heightOffset = 1.0f, bool bUseFading = true)
    {
        PointingArrow arrowPrefab = UnitySingleton<PersistentContentManager>.Instance.GetPointingArrowPrefab();
        // If either the target or the prefab is missing, it logs an error and returns null.
        if (parent && arrowPrefab)
        {
            WorldDynamicObject worldDynamicObject = parent.GetComponent<WorldDynamicObject>();
            if (worldDynamicObject)
            {
                // A WorldDynamicObject target is replaced by its world transform, and the arrow
                // follows that transform instead.
                parent = worldDynamicObject.GetWorldTransform();
            }

            PointingArrow arrowInstance = Instantiate(arrowPrefab, parent.position, Quaternion.identity);
            arrowInstance.SetParent(parent);
            arrowInstance.SetHeightOffset(heightOffset);
            arrowInstance.SetUseFading(bUseFading);
            arrowInstance.HideAll();
            return arrowInstance;
        }

        Debug.LogError("You cannot create a pointing arrow from a null transform");
        return null;
    }

    protected override void Awake()
    {
        base.Awake();

        spriteRenderer = GetComponent<SpriteRenderer>();
        // Applies the parent set in the inspector; AttachCreateInstance overrides it after
        // instantiation.
        SetParent(parent);
    }

    protected override void Start()
    {
        base.Start();
    }

    private void LateUpdate()
    {
        UpdatePositionOfArrow();
    }

    protected override void OnCameraPreCull(GameplayCamera camera)
    {
        base.OnCameraPreCull(camera);

        PointTowardsCamera(camera);
        if (parent)
        {
            UpdateFadeDistance(camera);
        }
    }

    private void PointTowardsCamera(GameplayCamera camera)
    {
        if (camera)
        {
            Vector3 euler = camera.transform.eulerAngles;
            // Only the yaw is used: pitch and roll are zeroed, so the arrow stays upright and
            // faces opposite the camera's heading.
            transform.eulerAngles = new Vector3(0.0f, euler.y + 180.0f, 0.0f);
        }
    }

    private void UpdatePositionOfArrow()
    {
        if (parent)
        {
            //update the position
            pointTime += Time.deltaTime * PointSpeed;
            // pointTime advances 3 radians per second, so the arrow bobs 0.2 units above and below
            // heightOffset about every 2.1 seconds.
            transform.position = parent.position + Vector3.up * (heightOffset + Mathf.Sin(pointTime) * 0.2f);
            // Local scale is reset to one every frame.
            transform.localScale = Vector3.one;
        }
    }

    private void UpdateFadeDistance(GameplayCamera camera)
    {
        if (parent && camera && spriteRenderer)
        {
            float fadePercent = 1.0f;
            if (bUseFading)
            {
                Vector3 cameraPosition = camera.transform.position;
                Vector3 parentPosition = transform.position;

                float distance = Vector3.Distance(cameraPosition, parentPosition);
                // Example: a camera 9 units from the arrow gives 9 - 5 = 4 and alpha 4 / 8 = 0.5;
                // at 13 units alpha reaches 1, and farther away it stays 1.
                distance -= DistanceFadeMin;
                if (distance <= DistanceFadeMax)
                {
                    fadePercent = distance / DistanceFadeMax;
                }
            }

            Color color = spriteRenderer.color;
            color.a = fadePercent;
            spriteRenderer.color = color;
        }
    }

    public void SetParent(Transform parent)
    {
        this.parent = parent;
        transform.parent = parent;
    }

    public void SetUseFading(bool bUseFading)
    {
        this.bUseFading = bUseFading;
    }

    public void SetHeightOffset(float heightOffset)
    {
        this.heightOffset = heightOffset;
    }
}
