/*
 * Maps a ScienceVegitable value to its mesh.
 */
using System;
using UnityEngine;

[Serializable]
public struct ScienceVegitableMeshData
{
	public ScienceVegitable science;

	public Mesh mesh;
}
