/*
 * Network message carrying a road vehicle's driving state: input flags packed into one mask, speed
 * and steering inputs, and a local position and skid flag for each wheel. The constructor sizes
 * the wheel arrays from the movement component's axles, and Deserialize reads as many wheels as
 * those arrays hold. Sender and receiver must therefore build the message from vehicles with the
 * same axle count.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class VehicleUpdate : IHawkMessage
{
    public Vector3[] wheelPositions;

    public bool[] wheelSkidding;

    public float currentSteer;

    public bool bAccelerate;

    public bool bBrakeLight;

    public bool bReverse;

    public bool bHandBrake;

    public float currentSpeedInput;

    public bool bIsGrounded;

    public bool bBoosting;

    public bool bShowBoostHint;

    public VehicleUpdate(PlayerVehicleRoadMovement roadMovement)
    {
        List<AxleInfo> axleInfos = roadMovement.GetAxleInfos();
        // Two slots per axle, left at i*2 and right at i*2+1, so two axles give four entries.
        // Positions come from each wheel's first child, and skid flags start false.
        wheelPositions = new Vector3[axleInfos.Count * 2];
        wheelSkidding = new bool[axleInfos.Count * 2];
        for (int i = 0; i < axleInfos.Count; i++)
        {
            Transform leftVisualWheel = axleInfos[i].leftWheel.transform.GetChild(0);
            Transform rightVisualWheel = axleInfos[i].rightWheel.transform.GetChild(0);
            int wheelIndex = i * 2;
            wheelPositions[wheelIndex] = leftVisualWheel.localPosition;
            wheelPositions[wheelIndex + 1] = rightVisualWheel.localPosition;
        }
    }

    public void Deserialize(HawkNetReader reader)
    {
        bool bExtra;
        // The flags are read in the order Serialize writes them; the eighth bit is always written
        // as false and read into a discarded local.
        reader.ReadMask(out bAccelerate, out bBrakeLight, out bReverse, out bIsGrounded, out bHandBrake, out bBoosting, out bShowBoostHint, out bExtra);
        currentSpeedInput = reader.ReadCompressedSingleInput();
        currentSteer = reader.ReadCompressedSingleInput();
        for (int i = 0; i < wheelPositions.Length; i++)
        {
            wheelPositions[i] = reader.ReadCompressedPosition(true);
            wheelSkidding[i] = reader.ReadBoolean();
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteMask(bAccelerate, bBrakeLight, bReverse, bIsGrounded, bHandBrake, bBoosting, bShowBoostHint, false);
        writer.WriteCompressedInput(currentSpeedInput);
        writer.WriteCompressedInput(currentSteer);
        for (int i = 0; i < wheelPositions.Length; i++)
        {
            writer.WriteCompressedPosition(wheelPositions[i], true);
            writer.Write(wheelSkidding[i]);
        }
    }
}
