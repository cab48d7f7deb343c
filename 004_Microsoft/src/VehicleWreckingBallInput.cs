/*
 * Defines the wrecking ball vehicle's input message: the full road-vehicle input followed by a
 * compressed camera yaw. A reset clears only the road part.
 */
using System;
using HawkNetworking;
using UnityEngine;

[Serializable]
public struct VehicleWreckingBallInput : IInput, IHawkMessage
{
	public VehicleRoadInput roadInput;
	public float cameraY;

	public void ResetInput()
	{
        roadInput.ResetInput();
	}

	public void Deserialize(HawkNetReader reader)
	{
        roadInput.Deserialize(reader);
		cameraY = reader.ReadCompressedAngle();
	}

	public void Serialize(HawkNetWriter writer)
	{
        roadInput.Serialize(writer);
        writer.WriteCompressedAngle(cameraY);
	}
}
