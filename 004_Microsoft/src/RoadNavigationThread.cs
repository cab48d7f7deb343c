/*
 * Callback that receives the requesting caller and the computed path points.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public delegate void RoadNavigationCalculate(object caller, List<Vector3> path);
