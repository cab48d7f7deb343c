/*
 * A serialized bone name, curve and scale vector; bone and orignalScale are NonSerialized, so they
 * hold default values after loading.
 */
using System;
using UnityEngine;

[Serializable]
public struct WizardEffectCharacterBodyAdjustment_BodyScale
{
    public string boneName;

    public AnimationCurve animation;

    public Vector3 scaleVector;

    [NonSerialized]
    public Transform bone;

    [NonSerialized]
    public Vector3 orignalScale;
}
