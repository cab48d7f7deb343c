/*
 * Serializable set of five sprites, one per button visual state from normal to disabled.
 */
using System;
using UnityEngine;

[Serializable]
public struct ButtonPlatformSpriteStateData
{
	public Sprite normalSprite;

	public Sprite highlightedSprite;

	public Sprite pressedSprite;

	public Sprite selectedSprite;

	public Sprite disabledSprite;
}
