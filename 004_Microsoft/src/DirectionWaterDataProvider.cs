/*
 * Supplies a uniform water current for the water objects it serves. `GetWaterFlows` first lets the
 * base provider fill its results, then overwrites every flow entry with the same velocity: a
 * world-space direction fixed in `Awake`, times `force`.
 */
using PELLANOR.DWP2.WaterData;
using PELLANOR.DWP2.WaterObjects;
using Unity.Collections;
using UnityEngine;

public class DirectionWaterDataProvider : WobblyWaterDataProvider
{
    [SerializeField] private float force = 10f;
    [SerializeField] private Vector3 localDirection = Vector3.forward;
    
    private Vector3 direction;

    public override void Awake()
    {
        base.Awake();

        // A `Vector3` converts to a `Vector4` with w = 0, so the object's position is ignored
        // while its rotation and scale apply. The result is taken once here, so later turning or
        // scaling of the object does not change the flow.
        direction = transform.localToWorldMatrix * localDirection;
    }

    public override bool SupportsWaterFlowQueries()
    {
        return true;
    }

    public override void GetWaterFlows(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<Vector3> waterFlows)
    {
        base.GetWaterFlows(waterObject, ref points, ref waterFlows);

        // The velocity is not normalized, so object scale also scales the flow speed.
        Vector3 vel = direction * force;
        for (int i = 0; i < waterFlows.Length; i++)
            waterFlows[i] = vel;
    }
}
