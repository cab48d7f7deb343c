/*
 * Pairs an ore type with a sprite.
 */
using System;
using UnityEngine;

[Serializable]
internal struct MineOreSprite
{
	public MineOreType oreType;

	public Sprite sprite;
}
