/*
 * A serializable node entry with a Transform, a dot value held between 0 and 1 by the inspector,
 * and a camera focus.
 */
using System;
using UnityEngine;

[Serializable]
internal struct SewerWaterStreamToMainNode
{
    public Transform node;

    [Range( 0.0f, 1f )]
    public float /*0..1*/ dot;

    public CameraFocusLookAt cameraFocus;
}
