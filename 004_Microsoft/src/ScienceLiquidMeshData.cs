/*
 * Maps a ScienceLiquid value to its mesh.
 */
using System;
using UnityEngine;

[Serializable]
public struct ScienceLiquidMeshData
{
	public ScienceLiquid science;

	public Mesh mesh;
}
