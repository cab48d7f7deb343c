/*
 * Plain value pair of a roof position and a rotation.
 */
using UnityEngine;

public struct ConstructionRoofData
{
	public Vector3 position;

	public Quaternion rotation;
}
