/*
 * Holds one network-serializable snapshot of a player's input: two movement axes, two rotation
 * angles and seven boolean flags. These are written as compressed floats, compressed angles and
 * one packed bitmask.
 */
using HawkNetworking;
using System;
using UnityEngine;

[Serializable]
public struct PlayerInput : IInput, IHawkMessage
{
	public float horizontal;
	public float vertical;
	
	public float xRotationAngle;
	public float yRotationAngle;
	
	public bool bJump;
	public bool bLeftArmGrab;
	public bool bRightArmGrab;
	public bool bRagdoll;
	public bool bGameplayCameraExists;
	public bool bCameraInit;
	public bool bSprint;

	/// <summary>
	/// Leaves xRotationAngle and yRotationAngle unchanged, so a reset keeps the current rotation.
	/// </summary>
	public void ResetInput()
    {
		horizontal = 0.0f;
		vertical = 0.0f;

		bJump = false;
		bLeftArmGrab = false;
		bRightArmGrab = false;
		bRagdoll = false;
		bGameplayCameraExists = false;
		bCameraInit = false;
		bSprint = false;
	}
	
	/// <summary>
	/// Fields must be read in exactly the order Serialize writes them, or every later value is
	/// misread.
	/// </summary>
	public void Deserialize(HawkNetReader reader)
	{
		horizontal = reader.ReadCompressedSingleInput();
		vertical = reader.ReadCompressedSingleInput();
		
		xRotationAngle = reader.ReadCompressedAngle();
		yRotationAngle = reader.ReadCompressedAngle();

		bool unused;
		// The eighth mask bit is padding and is discarded.
		reader.ReadMask(out bJump, out bLeftArmGrab, out bRightArmGrab, out bRagdoll, out bGameplayCameraExists, out bCameraInit, out bSprint, out unused);
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(horizontal);
		writer.WriteCompressedInput(vertical);

		writer.WriteCompressedAngle(xRotationAngle);
		writer.WriteCompressedAngle(yRotationAngle);

		// Seven flags plus a constant false fill the eight slots of the mask.
		writer.WriteMask(bJump, bLeftArmGrab, bRightArmGrab, bRagdoll, bGameplayCameraExists, bCameraInit, bSprint, false);
	}
}
