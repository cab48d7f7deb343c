/*
 * Plays an FMOD one-shot event, named by its path, at this object's current position.
 */
using FMODUnity;
using UnityEngine;

public class AnimationPlaySound : MonoBehaviour
{
    public void PlaySound(string path)
    {
        RuntimeManager.PlayOneShot(path, transform.position);
    }
}
