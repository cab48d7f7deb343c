/*
 * Request bundle: the caller, a traffic manager, start and end points, a callback and a path list.
 */
using System.Collections.Generic;
using UnityEngine;

public struct RoadNavigationThreadPackage
{
	public object caller;

	public TrafficManager trafficManager;

	public Vector3 from;

	public Vector3 to;

	public RoadNavigationCalculate callback;

	public List<Vector3> pathCache;
}
