/*
 * Three-way choice between None, Everything and Specific, valued 0 to 2.
 */
using UnityEngine;

public enum MeshGroundAllowed
{
	None,
	Everything,
	Specific
}
