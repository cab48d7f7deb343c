/*
 * A serializable entry that maps a string key to a Transform, used for sound transform overrides.
 */
using System;
using UnityEngine;

[Serializable]
public struct SoundTransformOverrideReferenceData
{
    public string key;
    public Transform transform;
}
