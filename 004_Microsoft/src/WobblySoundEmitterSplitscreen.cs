/*
 * Plays one of two ambience events for local split-screen players. The first plays while as many
 * characters are inside this trigger as there are local controllers, the second while fewer but
 * some are inside, and nothing plays while none are. CheckLocalSound recounts on each local enter
 * or exit and whenever a local controller is assigned or unassigned. PlayAmbience acts only when
 * the mode changes. A switch between the two events carries the timeline position over, so the new
 * event continues from the old one's point.
 */
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class WobblySoundEmitterSplitscreen : WobblyPlayerCharacterTrigger
{
    private enum EmitterSpliscreenMode
    {
        None,
        All,
        Partial
    }

    [SerializeField][EventRef] private string allPlayersSound;
    [SerializeField][EventRef] private string partialPlayersSound;

    [SerializeField] private bool bTriggerCueOnSwitch = true;
    [SerializeField] private bool bAllowFadeOut = true;

    /// <summary>
    /// Reused buffer that GetLocalPlayerControllersNonAlloc fills on each check.
    /// </summary>
    private List<PlayerController> localControllers = new List<PlayerController>();

    private FMOD.Studio.EventInstance soundInstance;

    private EmitterSpliscreenMode activeMode = EmitterSpliscreenMode.None;

    private void OnEnable()
    {
        GameInstance.onAssignedPlayerController += OnAssignedPlayerController;
        GameInstance.onUnassignedPlayerController += OnUnassignedPlayerController;
    }

    private void OnDisable()
    {
        GameInstance.onAssignedPlayerController -= OnAssignedPlayerController;
        GameInstance.onUnassignedPlayerController -= OnUnassignedPlayerController;
    }

    private void PlayAmbience(EmitterSpliscreenMode mode)
    {
        // Repeated checks with an unchanged result leave the playing sound untouched.
        if (activeMode == mode)
            return;

        activeMode = mode;

        switch (mode)
        {
            case EmitterSpliscreenMode.All:
                Play(allPlayersSound);
                break;
            case EmitterSpliscreenMode.Partial:
                Play(partialPlayersSound);
                break;
            case EmitterSpliscreenMode.None:
                if (soundInstance.isValid())
                {
                    if (bAllowFadeOut)
                        soundInstance.stop(STOP_MODE.ALLOWFADEOUT);
                    else
                        soundInstance.stop(STOP_MODE.IMMEDIATE);
                    
                    soundInstance.release();
                    soundInstance.clearHandle();
                }

                break;
        }
    }

    private void Play(string sound)
    {
        // Stays 0 when nothing was playing, so a first Play starts from the beginning.
        int timePos = 0;

        if (soundInstance.isValid())
        {
            soundInstance.getTimelinePosition(out timePos);
            
            // The old instance either receives its cue or fades out, and is released so FMOD frees
            // it once it ends.
            if (bTriggerCueOnSwitch)
                soundInstance.triggerCue();
            else
                soundInstance.stop(STOP_MODE.ALLOWFADEOUT);
            
            soundInstance.release();
        }

        soundInstance = RuntimeManager.CreateInstance(sound);
        // FMOD timeline positions are in milliseconds, so the new event resumes where the old one
        // was.
        soundInstance.setTimelinePosition(timePos);
        soundInstance.start();
    }

    private void CheckLocalSound()
    {
        List<PlayerCharacter> players = GetOverlappingLocalPlayers();
        GameInstance.Instance.GetLocalPlayerControllersNonAlloc(localControllers);

        if (players.Count == 0)
        {
            PlayAmbience(EmitterSpliscreenMode.None);
        }
        else if (localControllers.Count != players.Count)
        {
            // Only counts are compared: with two local controllers and one character inside, 1 !=
            // 2 selects Partial.
            PlayAmbience(EmitterSpliscreenMode.Partial);
        }
        else
        {
            PlayAmbience(EmitterSpliscreenMode.All);
        }
    }
    
    protected override void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerEnter(playerCharacter);

        CheckLocalSound();
    }

    protected override void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerExit(playerCharacter);
        
        CheckLocalSound();
    }

    protected override void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLastLocalPlayerExit(playerCharacter);
        PlayAmbience(EmitterSpliscreenMode.None);
    }

    private void OnUnassignedPlayerController(PlayerController playerController)
    {
        if (playerController.IsLocal())
            CheckLocalSound();
    }

    private void OnAssignedPlayerController(PlayerController playerController)
    {
        if (playerController.IsLocal())
            CheckLocalSound();
    }

    /// <summary>
    /// Stops immediately so the ambience does not outlive this object.
    /// </summary>
    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }
}
