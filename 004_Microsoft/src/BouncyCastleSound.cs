/*
 * Plays one of two configured FMOD one-shot events, each attached to a chosen transform so the
 * sound follows it. The two methods are independent, and neither needs a set-up call first.
 */
using FMODUnity;
using UnityEngine;

public class BouncyCastleSound : MonoBehaviour
{

    [SerializeField]
    [EventRef] private string sound = "event:/Objects/Objects_BouncyCastle_Wobble";

    [SerializeField]
    [EventRef] private string sound_2 = "event:/Objects/Objects_BouncyCastle_Wobble";

    [SerializeField]
    private Transform soundTransformOverride;

    [SerializeField]
    private Transform sound2TransformOverride;

    public void Animation_PlaySound()
    {

        Transform soundTransform = soundTransformOverride;
        // A missing or destroyed override counts as false, so the sound falls back to this
        // component's own transform. An empty event path plays nothing.
        if (!soundTransform)
            soundTransform = transform;

        if (!string.IsNullOrEmpty(sound))
            RuntimeManager.PlayOneShotAttached(sound, soundTransform.gameObject);
    }

    public void Animation_PlaySound_2()
    {

        Transform soundTransform = sound2TransformOverride;
        if (!soundTransform)
            soundTransform = transform;
        
        if (!string.IsNullOrEmpty(sound_2))
            RuntimeManager.PlayOneShotAttached(sound_2, soundTransform.gameObject);
    }
}
