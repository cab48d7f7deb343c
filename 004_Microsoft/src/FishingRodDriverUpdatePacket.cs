/*
 * Network message that carries a fishing rod's driver state: one compressed rod angle, four
 * compressed input values and five flags.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public struct FishingRodDriverUpdatePacket : IHawkMessage
{
    public float yRodAngle;
    public float preparingValue;
    public float catchingOffsetXValue;
    public float catchingOffsetZValue;
    public float catchingOffsetYValue;
    public bool bFishPulling;
    public bool bFishCaught;
    public bool bDirectionX;
    public bool bIsReelingIn;
    public bool bSuccessingPullingRod;

    /// <summary>
    /// Fields must be read in exactly the order Serialize writes them, because nothing in the
    /// stream marks where each value starts.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        yRodAngle = reader.ReadCompressedAngle();
        preparingValue = reader.ReadCompressedSingleInput();
        catchingOffsetXValue = reader.ReadCompressedSingleInput();
        catchingOffsetZValue = reader.ReadCompressedSingleInput();
        catchingOffsetYValue = reader.ReadCompressedSingleInput();
        bFishPulling = reader.ReadBoolean();
        bFishCaught = reader.ReadBoolean();
        bDirectionX = reader.ReadBoolean();
        bIsReelingIn = reader.ReadBoolean();
        bSuccessingPullingRod = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        // Any new field has to be written here and read in Deserialize at the same position.
        writer.WriteCompressedAngle(yRodAngle);
        writer.WriteCompressedInput(preparingValue);
        writer.WriteCompressedInput(catchingOffsetXValue);
        writer.WriteCompressedInput(catchingOffsetZValue);
        writer.WriteCompressedInput(catchingOffsetYValue);
        writer.Write(bFishPulling);
        writer.Write(bFishCaught);
        writer.Write(bDirectionX);
        writer.Write(bIsReelingIn);
        writer.Write(bSuccessingPullingRod);
    }
}
