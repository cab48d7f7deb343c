/*
 * Particle that reports a configurable burning damage, and whether it counts as actual water,
 * through the water-damage interface.
 */
using UnityEngine;

public class WaterParticle : BaseParticle, IWaterDamage
{
    [SerializeField]
    private float burningDamage = 1f;

    [SerializeField]
    private bool bIsActualWater;

    public float GetBurningDamage()
    {
        return burningDamage;
    }

    public bool IsActualWater()
    {
        return bIsActualWater;
    }
}
