/*
 * An FMOD event instance with a fade time and two occlusion flags.
 */
using FMOD.Studio;
using UnityEngine;

public struct RoomEventInstance
{
	public EventInstance eventInstance;

	public float fadeTime;

	public bool bOcclusion;

	public bool bCurrentOcclusion;
}
