using UnityEngine;

/// <summary>
/// This class is used to override footsteps and other sounds for objects whilst having them still able to collide with eachother properly, it takes priority over ground check layer logic
/// </summary>
[DisallowMultipleComponent]
public class WobblySurfaceMaterial : MonoBehaviour
{
    [SerializeField]
    private WobblySurface surface;

    /// <summary>
    /// Sets the wobbly surface enum
    /// </summary>
    public void SetWobblySurface(WobblySurface surface)
    {
        this.surface = surface;
    }

    /// <summary>
    /// gets the surface enum
    /// </summary>
    public WobblySurface GetWobblySurface()
    {
        return surface;
    }

    /// <summary>
    /// Handles collision event
    /// </summary>
    public static bool HandleCollisionEvent(Collision collision, out WobblySurface surface)
    {
        // General is the fallback when neither terrain nor a WobblySurfaceMaterial is found. The
        // result is false only when the chosen surface is None.
        surface = WobblySurface.General;
        
        Terrain terrain = collision.collider.GetComponent<Terrain>();
        // Terrain takes precedence. Only the first contact point decides the layer.
        if (terrain && collision.contactCount > 0)
        {
            ContactPoint contactPoint = collision.GetContact(0);
            TerrainLayer terrainLayer = WobblyTerrainSurfaceMaterial.GetTerrainLayer(terrain, contactPoint.point);
            // A null layer is passed to the manager when no layer could be resolved.
            surface = UnitySingleton<TerrainLayerSurfaceManager>.Instance.GetWobblySurface(terrainLayer);
        }
        else
        {
            // Looks on this collider first, then on its parents, so one material on a root can
            // cover its child colliders.
            WobblySurfaceMaterial floorSurface = collision.collider.GetComponentElseParent<WobblySurfaceMaterial>();
            if (floorSurface != null)
            {
                surface = floorSurface.GetWobblySurface();
            }
        }
        
        return surface != WobblySurface.None;
    }
}
