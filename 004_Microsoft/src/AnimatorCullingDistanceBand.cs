/*
 * Seven distance bands, from None at 0 up to ExtremelyLarge at 6.
 */
using UnityEngine;

internal enum AnimatorCullingDistanceBand
{
	None,
	VerySmall,
	Small,
	Med,
	Large,
	VeryLarge,
	ExtremelyLarge
}
