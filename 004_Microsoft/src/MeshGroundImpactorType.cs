/*
 * Bit values 1, 2, 4 and 8, with Wheel implicitly taking 2 after None.
 */
using UnityEngine;

public enum MeshGroundImpactorType
{
	None = 1,
	Wheel,
	Plow = 4,
	Seed = 8
}
