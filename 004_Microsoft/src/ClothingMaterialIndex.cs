/*
 * Flags over four material slots, one bit each, with None as zero.
 */
using System;
using UnityEngine;

[Flags]
public enum ClothingMaterialIndex
{
	None = 0,
	Material_0 = 1,
	Material_1 = 2,
	Material_2 = 4,
	Material_3 = 8
}
