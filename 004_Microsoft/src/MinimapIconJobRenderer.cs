/*
 * Inputs for minimap icon rendering: thread data, local player id, player position, camera
 * view-projection matrix and its inverse, a clamping flag, and a list of area hash codes.
 */
using System.Collections.Generic;
using UnityEngine;

internal struct MinimapIconJobRenderer
{
	public MinimapThreadData threadData;

	public int localplayerid;

	public Vector3 playerPos;

	public Vector3 cameraEulers;

	public Matrix4x4 matrixVP;

	public Matrix4x4 inverseMatrixVP;

	public bool bUseClampingMinimap;

	public List<int> areaHashcodes;
}
