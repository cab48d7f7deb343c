/*
 * Handles drip particle collisions on the server only. For each collision event, it casts a ray
 * 0.3 m down from the intersection onto the world layers. Where ground is found, it spawns a
 * networked splodge turned to the surface normal and colored with this particle system's start
 * color.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class ArtStudioPaintBrushDrip : MonoBehaviour
{
    [SerializeField]
    private AssetReference splodgePrefab;
    [SerializeField]
    private ParticleSystem ps;

    /// <summary>
    /// Shared by all drip instances and cleared before each use, so collision events are collected
    /// without allocating a list each time.
    /// </summary>
    static List<ParticleCollisionEvent> CollisionEvents = new List<ParticleCollisionEvent>();

    void OnParticleCollision(GameObject other)
    {
        if (HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
        {
            CollisionEvents.Clear();

            int numCollisionEvents = ps.GetCollisionEvents(other, CollisionEvents);

            if (splodgePrefab.RuntimeKeyIsValid())
            {
                int mask = LayerMask.GetMask("World", "WorldLarge", "Terrain", "Building", "Default");
                for (int i = 0; i < numCollisionEvents; i++)
                {
                    ParticleCollisionEvent ev = CollisionEvents[i];
                    RaycastHit hitInfo;
                    if (Physics.Raycast(ev.intersection, Vector3.down, out hitInfo, 0.3f, mask, QueryTriggerInteraction.Ignore))
                    {
                        // The splodge is colored in the spawn callback, which receives the spawned
                        // object; a null object or one without ArtStudioPaintSplodge is skipped.
                        NetworkPrefab.SpawnNetworkPrefab(splodgePrefab, (x) =>
                        {
                            if (x)
                            {
                                ArtStudioPaintSplodge artStudioPaintSplodge = x.GetComponent<ArtStudioPaintSplodge>();
                                if (artStudioPaintSplodge)
                                {
                                    artStudioPaintSplodge.ServerSetColor(ps.main.startColor.color);
                                }
                            }
                        }, hitInfo.point, Quaternion.FromToRotation(Vector3.up, hitInfo.normal), null, false, true, false, true);
                    }
                }
            }
        }
    }
}
