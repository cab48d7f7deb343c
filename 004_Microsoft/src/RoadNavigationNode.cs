/*
 * Stores a serializable node's position, two integer costs summed as fCost, a parent link and
 * connected indexes.
 */
using System;
using UnityEngine;

[Serializable]
public class RoadNavigationNode
{
    public Vector3 pos;

    public int gCost;

    public int hCost;

    public int fCost => gCost + hCost;

    public RoadNavigationNode parent;

    public RoadNodeBase roadNode;

    /// <summary>
    /// Starts as an empty array, so it is non-null by default.
    /// </summary>
    public int[] connectedIndexes = new int[] { };
}
