/*
 * Extends the wobbly provider with a horizontal swirling flow around a center point, while water
 * heights still come from the base class.
 */
using PELLANOR.DWP2.WaterData;
using PELLANOR.DWP2.WaterObjects;
using Unity.Collections;
using UnityEngine;

public class WhirlPoolWaterDataProvider : WobblyWaterDataProvider
{
    [SerializeField]
    private float flowSpeed = 5;

    [SerializeField]
    private float offsetAngle = 5;

    [SerializeField]
    private Transform center;

    /// <summary>
    /// Cached once in Awake, so moving the center later does not move the whirlpool.
    /// </summary>
    private Vector3 centerPos;

    private Quaternion offsetRotation;

    public override void Awake()
    {
        base.Awake();

        if (!center)
        {
            center = transform;
        }

        centerPos = center.position;
        // Rotates the flow around the vertical axis by offsetAngle degrees.
        offsetRotation = Quaternion.AngleAxis(offsetAngle, Vector3.up);
    }

    /// <summary>
    /// Example: with a point one unit along +x from the center, the cross product with up gives
    /// (0,0,1), and with a zero offset angle and flowSpeed 5 the flow is (0,0,-5). A point directly
    /// above the center gives zero flow.
    /// </summary>
    public override void GetWaterFlows(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<Vector3> waterFlows)
    {
        for (int i = 0; i < points.Length; i++)
        {
            Vector3 point = points[i];
            point.y = 0;

            Vector3 direction = (point - centerPos).normalized;
            Vector3 up = Vector3.up;
            Vector3 flow = Vector3.Cross(direction, up).normalized;
            flow = offsetRotation * flow;

            waterFlows[i] = flow * -flowSpeed;
        }
    }

    public override bool SupportsWaterFlowQueries()
    {
        return true;
    }

    public override bool SupportsWaterHeightQueries()
    {
        return true;
    }

    public override bool SupportsWaterNormalQueries()
    {
        return false;
    }
}
