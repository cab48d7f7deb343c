/*
 * Two FMOD event reference strings, one for impacts and one for movement.
 */
using System;
using FMODUnity;
using UnityEngine;

[Serializable]
public struct ImpactMovementSoundData
{
	[SerializeField]
	[EventRef]
	public string impactSound;

	[SerializeField]
	[EventRef]
	public string moveSound;
}
