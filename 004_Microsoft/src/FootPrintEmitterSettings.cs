/*
 * Serializable footprint particle settings; oneShotSound holds an FMOD event reference string
 * selected through EventRef.
 */
using System;
using FMODUnity;
using UnityEngine;

[Serializable]
public struct FootPrintEmitterSettings
{
	public ParticleSystem prefab;

	public float duration;

	public Color color;

	public bool bRandomYRotation;

	[EventRef]
	public string oneShotSound;
}
