/*
 * Plays and stops particle effects chosen by name. The serialized entries are baked into a name
 * lookup on first use, and after each matched play or stop, subclasses get the OnPlayParticle or
 * OnStopParticle hook.
 */
using System;
using System.Collections.Generic;
using UMod.Interface.Extension;
using UnityEngine;

[Serializable]
public class AnimationParticleData
{
    public string particleName;
    public BaseParticle particleInstance;
    public PredicateComponent predicateComponent;
}

[DisallowMultipleComponent]
public class AnimationParticle : MonoBehaviour
{
    [SerializeField] private AnimationParticleData[] particleDatas;

    private Dictionary<string, AnimationParticleData> packagedData;
    
    private bool bBaked;
    
    private void Bake()
    {
        if (bBaked)
        {
            return;
        }
        // The flag is set before filling, so the dictionary is built at most once per component.
        bBaked = true;
        
        packagedData = new Dictionary<string, AnimationParticleData>();
        if (particleDatas != null)
        {
            for (var i = 0; i < particleDatas.Length; i++)
            {
                // A repeated particleName makes Add throw.
                packagedData.Add(particleDatas[i].particleName, particleDatas[i]);
            }
        }
    }
    
    public void PlayParticle(string particleName)
    {
        if (!enabled)
        {
            return;
        }
        
        Bake();

        if (packagedData.TryGetValue(particleName, out AnimationParticleData particleData))
        {
            // A false predicate skips both the effect and the hook; an entry with no predicate
            // always plays.
            if (particleData.predicateComponent && !particleData.predicateComponent.IsTrue())
                return;
            
            if (particleData.particleInstance)
            {
                particleData.particleInstance.Play();
            }

            // The hook runs even when the entry has no particle instance.
            OnPlayParticle(particleName);
        }
    }

    protected virtual void OnPlayParticle(string particleName)
    {
        
    }
    
    public void StopParticle(string particleName)
    {
        // Unlike PlayParticle, stopping ignores both enabled and the predicate.
        Bake();

        if (packagedData.TryGetValue(particleName, out AnimationParticleData particleData))
        {
            if (particleData.particleInstance)
            {
                particleData.particleInstance.Stop();
            }

            OnStopParticle(particleName);
        }
    }
    
    protected virtual void OnStopParticle(string particleName)
    {
        
    }
}
