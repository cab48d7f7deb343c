/*
 * Maps a ScienceOre value to its mesh.
 */
using System;
using UnityEngine;

[Serializable]
public struct ScienceOreMeshData
{
	public ScienceOre science;

	public Mesh mesh;
}
