/*
 * Byte-sized clothing category, from None at 0 through Outfit at 4.
 */
using UnityEngine;

public enum ClothingSelectionType : byte
{
	None,
	Hat,
	Top,
	Bottom,
	Outfit
}
