/*
 * Sea plane movement that turns its water objects off while optimized and back on otherwise, and
 * opts out of destruction for staying underwater too long.
 */
using PELLANOR.DWP2.WaterObjects;
using UnityEngine;

public class PlayerSeaPlaneMovement : PlayerPlaneMovement
{
    [SerializeField]
    private WaterObject[] waterObjects = null;

    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        // Important For Boat Movement & Water
        if (!base.OnCheckIsOptimizedUpdated(bIsOptimized))
        {
            return false;
        }

        // Passes the base decision through unchanged.
        return true;
    }

    public override void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        base.OnIsOptimizedUpdated(bIsOptimized);

        if (waterObjects != null)
        {
            for (int i = 0; i < waterObjects.Length; i++)
            {
                // Each water object's enabled flag is the inverse of the optimized state.
                waterObjects[i].enabled = !bIsOptimized;
            }
        }
    }

    public override bool ShouldDestroyWhenUnderWaterTooLong()
    {
        return false;
    }
}
