/*
 * Flags with one bit per UFO part, which can be combined into a mask.
 */
using System;
using UnityEngine;

[Flags]
public enum MissionBuildUFOPart
{
	Keys = 1,
	Battery = 2,
	Fuse = 4,
	Fuel = 8
}
