/*
 * Carries one tick of ball-control input across the network: two movement axes, a camera yaw angle
 * and a jump flag. Serialize and Deserialize must keep the same field order. ResetInput clears
 * every field except yCamera.
 */
using HawkNetworking;
using UnityEngine;

public struct BallInput : IInput
{
    public float horizontal;
    public float vertical;
    public float yCamera;
    public bool bJump;


    public void Deserialize(HawkNetReader reader)
    {
        horizontal = reader.ReadCompressedSingleInput();
        vertical = reader.ReadCompressedSingleInput();
        yCamera = reader.ReadCompressedAngle();
        bJump = reader.ReadBoolean();
    }

    public void ResetInput()
    {
        horizontal = 0;
        vertical = 0;
        bJump = false;
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(horizontal);
        writer.WriteCompressedInput(vertical);
        writer.WriteCompressedAngle(yCamera);
        writer.Write(bJump);
    }
}
