/*
 * A platform waypoint transform with a wait time in seconds.
 */
using System;
using UnityEngine;

[Serializable]
public struct MovingPlatformPoint
{
	public Transform point;

	public float waitForSeconds;
}
