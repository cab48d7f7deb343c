/*
 * Serializable lightning settings: minimum and maximum frequencies for strikes and for sky
 * flashes, a 0–1 hit chance, and ground particles.
 */
using UnityEngine;

[System.Serializable]
public class ThunderData
{
    public float minLightingStrikeFrequency;
    public float maxLightingStrikeFrequency;

    public float minLightingSkyFrequency;
    public float maxLightingSkyFrequency;
    [Range(0, 1)]
    public float chanceToGetHit;

    public BaseParticle[] groundLightingParticles;
}
