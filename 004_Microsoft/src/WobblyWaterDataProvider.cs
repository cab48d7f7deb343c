/*
 * Supplies flat water whose height follows the y position of an anchor transform, and reports that
 * only height queries are supported.
 */
using PELLANOR.DWP2.WaterData;
using PELLANOR.DWP2.WaterObjects;
using Unity.Collections;
using UnityEngine;

public class WobblyWaterDataProvider : WaterDataProvider
{
    [SerializeField]
    private Transform waterAnchor;

    public override void Awake()
    {
        base.Awake();
        if (!waterAnchor)
        {
            waterAnchor = transform;
        }
    }

    public override bool SupportsWaterFlowQueries()
    {
        return false;
    }

    public override bool SupportsWaterHeightQueries()
    {
        return true;
    }

    public override bool SupportsWaterNormalQueries()
    {
        return false;
    }

    public override void GetWaterHeights(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<float> waterHeights)
    {
        // The height is read on every call, so moving the anchor raises or lowers the water
        // immediately.
        float height = waterAnchor.position.y;

        // The loop runs over the output array and gives every entry the same height; points is not
        // read.
        for (int i = 0; i < waterHeights.Length; i++)
        {
            waterHeights[i] = height;
        }
    }
}
