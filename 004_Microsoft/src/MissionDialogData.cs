/*
 * A dialog line: localized text, a sprite and an FMOD event reference.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public struct MissionDialogData
{
	public LocalizedString textLocalized;

	public Sprite wobblySprite;

	[EventRef]
	public string sound;
}
