/*
 * Byte-sized occlusion level: None, Half or Full.
 */
using System;
using UnityEngine;

public enum OcclusionType : byte
{
	None,
	Half,
	Full
}
