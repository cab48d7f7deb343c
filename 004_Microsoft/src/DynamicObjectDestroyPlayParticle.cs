/*
 * When a DynamicObject is destroyed, plays the particle prefab at the anchor's position and
 * rotation, falling back to this transform when no anchor is set.
 */
using UnityEngine;

public class DynamicObjectDestroyPlayParticle : DynamicObjectDestroy
{
    [SerializeField] private BaseParticle baseParticlePrefab;
    [SerializeField] private Transform particleAnchor;

    public override void OnDynamicObjectDestroy(DynamicObject dynamicObject)
    {
        if (baseParticlePrefab)
        {
            if (!particleAnchor)
            {
                particleAnchor = transform;
            }
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(baseParticlePrefab, particleAnchor.position, particleAnchor.rotation, 1f);
        }
    }
}
