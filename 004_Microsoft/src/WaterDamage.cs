/*
 * Exposes inspector-set water settings through IWaterDamage: whether this is real water, and the
 * burning damage value it reports.
 */
using UMod;
using UnityEngine;

public class WaterDamage : MonoBehaviour, IWaterDamage
{
    [SerializeField]
    private bool bIsActualWater;

    [SerializeField]
    private float burningDamage = 1f;

    public float GetBurningDamage()
    {
        return burningDamage;
    }

    public bool IsActualWater()
    {
        return bIsActualWater;
    }
}
