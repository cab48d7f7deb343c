/*
 * Maps an ore type to its full and half cart transforms.
 */
using System;
using UnityEngine;

[Serializable]
public struct MineCartOreFullHalf
{
	public MineOreType oreType;

	public Transform fullTransform;

	public Transform halfTransform;
}
