/*
 * Holds one axle's two wheel colliders and its drive, steering, inverted-steering and handbrake
 * flags. The NonSerialized fields carry per-wheel runtime state (rotation, steer angle, surface,
 * skid trail) that Unity does not save with the object.
 */
using System;
using UnityEngine;

[Serializable]
public class AxleInfo
{
    public WheelCollider leftWheel;

    public WheelCollider rightWheel;

    public bool bMotor;

    public bool bSteering;

    public bool bInvertSteering;

    public bool bHandbrake;

    [NonSerialized]
    public float leftWheelRot;

    [NonSerialized]
    public float rightWheelRot;

    [NonSerialized]
    public float leftWheelSteer;

    [NonSerialized]
    public float rightWheelSteer;

    [NonSerialized]
    public WobblySurface leftWheelSurface;

    [NonSerialized]
    public WobblySurface rightWheelSurface;

    [NonSerialized]
    public TrailRenderer leftSkidInstance;

    [NonSerialized]
    public TrailRenderer rightSkidInstance;
}
