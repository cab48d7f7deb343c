/*
 * A serializable FMOD event path, marked with EventRef, together with the delay in seconds before
 * it plays.
 */
using System;
using FMODUnity;

[Serializable]
public struct WizardEffectCharacterBodyAdjustment_Sound
{
    [EventRef]
    public string sound;

    public float delaySeconds;
}
