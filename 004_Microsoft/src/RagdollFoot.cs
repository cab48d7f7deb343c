/*
 * Tracks which surface type lies under this foot and raises onFootStep when FootStep is called, so
 * listeners can ask GetCurrentWobblySurfaceMaterial what ground was stepped on. The surface is
 * refreshed by a downward raycast at most every 0.3 s rather than every frame.
 */
using UnityEngine;
using Utils;

[DisallowMultipleComponent]
public class RagdollFoot : MonoBehaviour
{
    const float SurfaceUpdateInterval = 0.3f;

    public System.Action<RagdollFoot> onFootStep;

    WobblySurface currentStandSurface;
    float lastSurfaceUpdateTime = 0f;

    void Update()
    {
        UpdateStandingSurface();
    }

    void UpdateStandingSurface()
    {
        // Example: after a probe at 1.0, frames up to 1.29 skip, and the first frame at or after
        // 1.3 probes again.
        if(Time.time - lastSurfaceUpdateTime >= SurfaceUpdateInterval)
        {
            lastSurfaceUpdateTime = Time.time;

            // A 5-unit probe against all layers that ignores triggers; a miss keeps the previous
            // surface.
            if(Physics.Raycast(transform.position, Vector3.down, out RaycastHit hitInfo, 5f, int.MaxValue, QueryTriggerInteraction.Ignore))
            {
                if(hitInfo.collider.TryGetComponent(out Terrain terrain))
                {
                    // For terrain, the layer at the foot's position picks the surface.
                    TerrainLayer terrainLayer = WobblyTerrainSurfaceMaterial.GetTerrainLayer(terrain, transform.position);
                    currentStandSurface = TerrainLayerSurfaceManager.Instance.GetWobblySurface(terrainLayer);
                } else
                {
                    // Searches the hit object and then its parents, so a material on a parent
                    // covers child colliders.
                    WobblySurfaceMaterial wobblySurfaceMaterial = hitInfo.collider.gameObject.GetComponentElseParent<WobblySurfaceMaterial>();
                    if(wobblySurfaceMaterial)
                    {
                        currentStandSurface = wobblySurfaceMaterial.GetWobblySurface();
                    } else
                    {
                        // Any hit without a material falls back to General.
                        currentStandSurface = WobblySurface.General;
                    }
                }
            }
        }
    }

    public void FootStep()
    {
        onFootStep?.Invoke(this);
    }

    public WobblySurface GetCurrentWobblySurfaceMaterial()
    {
        return currentStandSurface;
    }
}
