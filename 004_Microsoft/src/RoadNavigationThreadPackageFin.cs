/*
 * Result bundle that carries the caller, its callback and the path list.
 */
using System.Collections.Generic;
using UnityEngine;

public struct RoadNavigationThreadPackageFin
{
	public object caller;

	public RoadNavigationCalculate callback;

	public List<Vector3> pathCache;
}
