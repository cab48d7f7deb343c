/*
 * Byte-sized pipe light state: Off, Green or Red.
 */
using UnityEngine;

public enum ScienceMachinePipeLight : byte
{
	Off,
	Green,
	Red
}
