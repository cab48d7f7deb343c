/*
 * Four colors, Green, Red, Blue and Yellow, valued 0 to 3.
 */
using UnityEngine;

public enum ObservatoryColor
{
	Green,
	Red,
	Blue,
	Yellow
}
