/*
 * Byte-sized bed state, with None at 0 and Sleeping at 1.
 */
using UnityEngine;

public enum CharacterBedMode : byte
{
	None,
	Sleeping
}
