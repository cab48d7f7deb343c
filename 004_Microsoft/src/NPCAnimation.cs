/*
 * Carries an NPC's animation state as a network message: eight flags plus a full-body index. Set
 * fills the seat-related flags from a seat, and Serialize and Deserialize move the whole state as
 * one packed flag mask followed by a byte.
 */
using HawkNetworking;
using System;
using UnityEngine;

[System.Serializable]
public struct NPCAnimation : IHawkMessage
{
	public bool bSitdown;

	public bool bDrive;

	public bool bWalking;

	public bool bSaddle;

	public bool bWave;

	public bool bLookAround;

	public bool bHoldArmOut;

	public bool bHoldObjectUp;

	public byte fullBodyIndex;

	public void Set(PlayerSeat seat)
	{
		// Set only writes the sit, saddle and drive flags, so the other five flags and
		// fullBodyIndex keep whatever values they had.
		this.bSitdown = (seat.GetSeatPose() == SeatPose.Sit);
		this.bSaddle = (seat.GetSeatPose() == SeatPose.Saddle);
		this.bDrive = seat.IsDriveMode();
	}

	public void Deserialize(HawkNetReader reader)
	{
		// The flag order here must match WriteMask in Serialize exactly, or each flag lands in the
		// wrong field on the reading side.
		reader.ReadMask(out this.bSitdown, out this.bDrive, out this.bWalking, out this.bSaddle, out this.bWave, out this.bLookAround, out this.bHoldArmOut, out this.bHoldObjectUp);
		this.fullBodyIndex = reader.ReadByte();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteMask(this.bSitdown, this.bDrive, this.bWalking, this.bSaddle, this.bWave, this.bLookAround, this.bHoldArmOut, this.bHoldObjectUp);
		// The index is sent as a single byte after the mask, limiting it to 0–255.
		writer.Write(this.fullBodyIndex);
	}

	public override bool Equals(object obj)
	{
		return base.Equals(obj);
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}

	public override string ToString()
	{
		return base.ToString();
	}

	public static bool operator ==(NPCAnimation thisAnimation, NPCAnimation animation)
	{
		// True only when all eight flags and fullBodyIndex match.
		return thisAnimation.bSitdown == animation.bSitdown && thisAnimation.bDrive == animation.bDrive && thisAnimation.bWalking == animation.bWalking && thisAnimation.bSaddle == animation.bSaddle && thisAnimation.bWave == animation.bWave && thisAnimation.bLookAround == animation.bLookAround && thisAnimation.bHoldArmOut == animation.bHoldArmOut && thisAnimation.bHoldObjectUp == animation.bHoldObjectUp && thisAnimation.fullBodyIndex == animation.fullBodyIndex;
	}

	public static bool operator !=(NPCAnimation thisAnimation, NPCAnimation animation)
	{
		return !(thisAnimation == animation);
	}
}
