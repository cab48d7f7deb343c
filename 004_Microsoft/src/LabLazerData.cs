/*
 * A serializable per-laser entry pairing the renderer, the kill trigger and the FMOD sound event
 * that LabLazer switches between.
 */
using System;
using UnityEngine;
using HawkNetworking;
using FMODUnity;

[Serializable]
public class LabLazerData
{
	public MeshRenderer renderer;
	public WobblyPlayerCharacterTrigger triggerSystem;
	[EventRef]
	public string sound;
}
