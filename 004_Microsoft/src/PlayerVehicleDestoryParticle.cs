/*
 * Spawns a pooled particle when the vehicle is destroyed. It uses an override transform if one is
 * set, and otherwise the center of the combined bounds of all child mesh renderers.
 */
using UnityEngine;

public class PlayerVehicleDestoryParticle : MonoBehaviour, IOnVehicleDestroy
{
    [SerializeField]
    private BaseParticle destroyParticlePrefab;
    [SerializeField]
    private Transform overrideSpawnTransform;

    public void OnVehicleDestroyed(PlayerVehicle playerVehicle)
    {
        // Nothing spawns without a prefab, and each branch checks the particle manager on its own,
        // so a missing manager also skips the effect.
        if (destroyParticlePrefab)
        {
            if (overrideSpawnTransform)
            {
                if (UnitySingleton<ParticleManager>.InstanceExists)
                {
                    UnitySingleton<ParticleManager>.Instance.PopPlayPush(destroyParticlePrefab, overrideSpawnTransform.position, overrideSpawnTransform.rotation);
                }
            }
            else
            {
                // Bounds start from the first renderer, not from a default Bounds that would pull
                // in the origin. With no renderers, no particle spawns, and the vehicle's own
                // rotation is used.
                MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>();
                if (renderers.Length > 0)
                {
                    Bounds bounds = renderers[0].bounds;
                    for (var index = 1; index < renderers.Length; index++)
                    {
                        bounds.Encapsulate(renderers[index].bounds);
                    }

                    if (UnitySingleton<ParticleManager>.InstanceExists)
                    {
                        UnitySingleton<ParticleManager>.Instance.PopPlayPush(destroyParticlePrefab, bounds.center, transform.rotation);
                    }
                }
            }
        }
    }
}
