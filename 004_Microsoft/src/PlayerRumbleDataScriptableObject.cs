/*
 * Base for rumble data, where subclasses build per-player instances; PlayOneShot plays one and
 * releases it at once, so it detaches itself when playback ends.
 */
using UnityEngine;

public abstract class PlayerRumbleDataScriptableObject : ScriptableObject
{
    public abstract PlayerRumbleInstance CreateInstance(PlayerRumbleMode rumbleMode, PlayerController playerController);

    public void PlayOneShot(PlayerController playerController)
    {
        PlayerRumbleInstance instance = CreateInstance(PlayerRumbleMode.Oneshot, playerController);
        instance.Play();
        instance.Release();
    }
}
