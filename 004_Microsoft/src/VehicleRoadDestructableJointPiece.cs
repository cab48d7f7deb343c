/*
 * Simulates a hinged vehicle piece as one angle about axis. Each Update adds an outside push and a
 * pull back toward zero angle, clamps the velocity and the angle, and writes the local rotation.
 * While the piece is visible, it plays a slam sound when the piece reaches either angle limit.
 * Initalize stores the rest rotation that Reset restores.
 */
using UnityEngine;

[System.Serializable]
public class VehicleRoadDestructableJointPiece
{
    private const float VelocityMax = 20f;

    public Transform transform;
    public MeshRenderer renderer;
    public bool bUseGravity = true;
    public bool bSimulate = true;
    public float minAngle;
    public float maxAngle;
    public bool bInverse;
    public Vector3 axis = Vector3.right;
    [FMODUnity.EventRef]
    public string slamSound = "event:/Vehicles/Vehicle_BonnetSlam";

    [System.NonSerialized]
    private float currentAngle;
    [System.NonSerialized]
    private float currentVelocity;
    [System.NonSerialized]
    private float timeSinceSlam;
    [System.NonSerialized]
    private float previousSlam;
    [System.NonSerialized]
    private bool bVisible;

    [System.NonSerialized]
    private Quaternion startRotation;

    public void Initalize() 
    {
        startRotation = transform.localRotation;
    }

    public void Reset()
    {
        transform.localRotation = startRotation;
    }

    public void SetVisible(bool bVisible)
    {
        this.bVisible = bVisible;
        renderer.enabled = bVisible;
    }

    public void Update(float add, float gravity)
    {
        if (!bSimulate)
            return;

        // The pull always points back toward zero angle. For example, an angle of 10 gives a sign
        // of 1, so gravity is subtracted. At exactly 0 the sign stays 0 and there is no pull.
        float gravitySign = 0;
        if (Mathf.Abs(currentAngle) > 0) 
            gravitySign = Mathf.Sign(currentAngle);
        if (bInverse)
        {
            currentVelocity -= add;
        }
        else
        {
            currentVelocity += add;
        }
        if (bUseGravity)
        {
            currentVelocity -= gravitySign * gravity;
        }

        currentVelocity = Mathf.Clamp(currentVelocity, -VelocityMax, VelocityMax);

        // Velocity is scaled by VelocityMax as well as by frame time. With velocity 0.5 and
        // deltaTime 0.02, the angle moves 0.5 × 0.02 × 20 = 0.2 degrees.
        currentAngle += currentVelocity * Time.deltaTime * VelocityMax;
        currentAngle = Mathf.Clamp(currentAngle, minAngle, maxAngle);

        transform.localRotation = Quaternion.AngleAxis(currentAngle, axis);

        if (bVisible)
        {
            // Once the angle has moved 5 or more degrees from the last slam angle, the slam is
            // rearmed so hitting the same stop again can play.
            if(Mathf.Abs(previousSlam - currentAngle) >= 5)
                previousSlam = float.MaxValue;

            if (currentAngle == minAngle || currentAngle == maxAngle)
            {
                if (currentAngle != previousSlam)
                {
                    previousSlam = currentAngle;
                    // Slams are also limited to one every 0.2 s.
                    if (Time.time - timeSinceSlam >= 0.2f)
                    {
                        timeSinceSlam = Time.time;

                        FMODUnity.RuntimeManager.PlayOneShotAttached(slamSound, transform.gameObject);
                    }
                }
            }
        }
    }

    public float GetCurrentAngle()
    {
        return currentAngle;
    }
}
