/*
 * Extends the trampoline's bounce hook to also fire the animator's "tBounce" trigger and pop a
 * splash particle at a set transform, each only when its references are assigned.
 */
using FMODUnity;
using UnityEngine;

public class SpongeTrampoline : Trampoline
{
    [SerializeField] private Animator animator;
    [SerializeField] private BaseParticle splashParticlePrefab;
    [SerializeField] private Transform splashParticleTransform;

    protected override void PlayBounceSound_Internal()
    {
        // The base bounce behaviour runs first, before the animation and particle.
        base.PlayBounceSound_Internal();

        if (animator)
        {
            animator.SetTrigger("tBounce");
        }
        
        if (splashParticleTransform && splashParticlePrefab)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(splashParticlePrefab, 
                splashParticleTransform.position, splashParticleTransform.rotation, 1.0f, SoundRoom.None);
        }
    }
}
