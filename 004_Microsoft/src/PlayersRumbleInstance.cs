/*
 * Keeps one looping rumble instance per controller, all built from one data asset, and drives them
 * with a single playing flag. Controllers added while playing start at once, and removed ones are
 * stopped and released. Play and Stop act only when the flag changes. After Release, Add and
 * Remove return early.
 */
using System.Collections.Generic;

public class PlayersRumbleInstance
{
    private readonly PlayerRumbleDataScriptableObject data;
    /// <summary>
    /// Created on first Add, so it stays null until a controller is added.
    /// </summary>
    private Dictionary<PlayerController, PlayerRumbleInstance> instances;
    private bool bPlaying = false;
    private bool bReleased = false;

    public PlayersRumbleInstance(PlayerRumbleDataScriptableObject data)
    {
        this.data = data;
    }

    public void Add(PlayerController playerController)
    {
        if (bReleased)
        {
            return;
        }

        if (instances == null)
        {
            instances = new Dictionary<PlayerController, PlayerRumbleInstance>();
        }

        // A controller already present is ignored, so a repeated Add never creates a second
        // instance.
        if (!instances.ContainsKey(playerController))
        {
            PlayerRumbleInstance instance = data.CreateInstance(PlayerRumbleMode.Loop, playerController);
            instances.Add(playerController, instance);
            if (bPlaying)
            {
                instance.Play();
            }
        }
    }

    public void Remove(PlayerController playerController)
    {
        if (bReleased)
        {
            return;
        }

        if (instances != null && instances.ContainsKey(playerController))
        {
            PlayerRumbleInstance instance = instances[playerController];
            instance.Stop();
            instance.Release();
            instances.Remove(playerController);
        }
    }

    public void SetPlaying(bool bPlaying)
    {
        if (this.bPlaying == bPlaying)
        {
            return;
        }

        if (bPlaying)
        {
            Play();
        }
        else
        {
            Stop();
        }
    }

    public void Play()
    {
        if (bPlaying)
        {
            return;
        }

        bPlaying = true;

        if (instances != null)
        {
            foreach (KeyValuePair<PlayerController, PlayerRumbleInstance> kvp in instances)
            {
                kvp.Value.Play();
            }
        }
    }

    public void Stop()
    {
        if (!bPlaying)
        {
            return;
        }

        bPlaying = false;

        if (instances != null)
        {
            foreach (KeyValuePair<PlayerController, PlayerRumbleInstance> kvp in instances)
            {
                kvp.Value.Stop();
            }
        }
    }

    public void PlayOneShot(PlayerController playerController)
    {
        // Goes straight to the data asset, independent of the dictionary and the playing flag.
        data.PlayOneShot(playerController);
    }

    public void Release()
    {
        if (instances != null)
        {
            foreach (KeyValuePair<PlayerController, PlayerRumbleInstance> kvp in instances)
            {
                kvp.Value.Stop();
                kvp.Value.Release();
            }

            // Cleared after the loop so the dictionary is not changed while it is being
            // enumerated.
            instances.Clear();
        }

        // Set last so later Add and Remove return early; Release itself has no guard and can run
        // again on an empty dictionary.
        bReleased = true;
    }
}
