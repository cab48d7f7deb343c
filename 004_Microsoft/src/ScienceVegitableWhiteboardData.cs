/*
 * Maps a ScienceVegitable value to a whiteboard mesh.
 */
using System;
using UnityEngine;

[Serializable]
public struct ScienceVegitableWhiteboardData
{
	public ScienceVegitable science;

	public Mesh mesh;
}
