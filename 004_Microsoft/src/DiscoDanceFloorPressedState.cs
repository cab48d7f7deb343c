/*
 * Press result grades: Perfect at 0, Good at 1 and TooEarly at 2.
 */
using FMODUnity;
using UnityEngine;

public enum DiscoDanceFloorPressedState
{
	Perfect,
	Good,
	TooEarly
}
