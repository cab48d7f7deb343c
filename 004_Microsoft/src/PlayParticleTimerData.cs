/*
 * Settings for playing a particle repeatedly on a timer: a play chance, a minimum and a main
 * delay, and a random offset option, plus the last play time.
 */
using UnityEngine;
using System;

[Serializable]
public class PlayParticleTimerData
{
	/// <summary>
	/// Runtime state only; not saved with the settings.
	/// </summary>
	[NonSerialized]
	public float playedTime = 0.0f;

	[Tooltip("Is Playing")]
	public bool bIsPlaying = true;
	[Tooltip("The chance the the particle will play")]
	[Range(0.0f, 1.0f)]
	public float probability = 1.0f;

	[Tooltip("Min time till particle is played again")]
	public float minSeconds = 0.0f;
	[Tooltip("Amount of time till the particle is played again")]
	public float seconds = 0.0f;
	[Tooltip("Whether the particle should have a random offset based upon the seconds played")]
	public bool bRandom = false;
}
