/*
 * Sends a player who lies in a bed into a dream scene. Each linked enter/exit interact point,
 * gated by a tutorial-completed check, marks the character as in bed and sleeping on the server
 * and starts a per-player coroutine. That coroutine loads the dream special scene and keeps the
 * matching scene unloaders waiting through the sleep delay. It then respawns the player at the
 * spawn point found by GUID. Leaving the bed resets the flags and stops that player's pending
 * coroutine; the dictionary at the bottom holds at most one transition per controller.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DreamBed : HawkNetworkBehaviour
{
    [SerializeField]
    private ActionEnterExitInteract[] actionInteracts;
    [SerializeField]
    private string dreamSpecialScene;
    [SerializeField]
    private string dreamSpawnPointGUID;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // The same handlers are attached to every interact point, so several points share one
        // transition map keyed by controller.
        foreach (var item in this.actionInteracts)
        {
            item.onPlayerEntered += OnPlayerEntered;
            item.onPlayerExited += OnPlayerExited;
            item.isAllowedToInteract.AddCallback(IsAllowedToInteract);
        }
    }

    private void OnPlayerEntered(PlayerController controller)
    {
        var pChar = controller.GetPlayerCharacter();
        // Only the server changes bed and sleep state and starts transitions; on clients entering
        // does nothing here.
        if (pChar && networkObject.IsServer())
        {
            pChar.SetIsInBed(true, CharacterBedMode.None);
            pChar.SetIsSleeping(true);
            // Entering again before the previous transition finished restarts it: the old
            // coroutine is stopped and removed first, because Dictionary.Add throws on a duplicate
            // key.
            if (transitionPlayerCoroutines.TryGetValue(controller, out var cor))
            {
                StopCoroutine(cor);
                transitionPlayerCoroutines.Remove(controller);
            }
            transitionPlayerCoroutines.Add(controller, StartCoroutine(TransitionPlayer(controller)));
        }
    }

    private void OnPlayerExited(PlayerController controller)
    {
        var pChar = controller.GetPlayerCharacter();
        if (pChar && networkObject.IsServer())
        {
            pChar.SetIsInBed(false, CharacterBedMode.None);
            pChar.SetIsSleeping(false);
        }
        // This cleanup sits outside the server check, but entries are only ever added on the
        // server, so on clients the lookup finds nothing.
        if (transitionPlayerCoroutines.TryGetValue(controller, out var cor))
        {
            StopCoroutine(cor);
            transitionPlayerCoroutines.Remove(controller);
        }
    }

    /// <summary>
    /// Started only by OnPlayerEntered on the server; if there is no WorldManager it ends at once
    /// and the player stays asleep in the bed.
    /// </summary>
    private IEnumerator TransitionPlayer(PlayerController playerController)
    {
        if (UnitySingleton<WorldManager>.Instance)
        {
            UnitySingleton<WorldManager>.Instance.LoadSpecialScene(dreamSpecialScene);
            

            List<UnloadSceneWhenNoPlayerAreInIt> playerAreInIts = new List<UnloadSceneWhenNoPlayerAreInIt>();

            // Every unloader whose scene list includes the dream scene is collected and told to
            // Wait now, and again on each frame of the delay below.
            var unloadSceneWhenNoPlayerAreOutIts = FindObjectsOfType<UnloadSceneWhenNoPlayerAreInIt>();
            for (int i = 0; i < unloadSceneWhenNoPlayerAreOutIts.Length; i++)
            {
                if (unloadSceneWhenNoPlayerAreOutIts[i].ContainsSceneName(dreamSpecialScene))
                {
                    playerAreInIts.Add(unloadSceneWhenNoPlayerAreOutIts[i]);
                    unloadSceneWhenNoPlayerAreOutIts[i].Wait();
                }
            }
            var startTime = Time.time;
            // The delay is the sleep effect's WaitTime plus 0.3 seconds; for example, a WaitTime
            // of 2 gives about 2.3 seconds of frames before the respawn.
            while (Time.time - startTime < UIPlayerBasedEffectsSleep.WaitTime + 0.3f)
            {
                yield return null;
                foreach (var item in playerAreInIts)
                {
                    // Skips unloaders destroyed during the delay.
                    if (item)
                    {
                        item.Wait();
                    }
                }
            }
            
            // An unparsable GUID, or a missing spawn point, gamemode or controller, skips the
            // respawn silently and leaves the character in bed and sleeping.
            if (Guid.TryParse(dreamSpawnPointGUID, out var guid))
            {
                var guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
                if (guidComponent)
                {
                    var spawnPoint = guidComponent.GetComponent<PlayerCharacterSpawnPoint>();
                    if (spawnPoint)
                    {
                        var gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
                        if (gamemode && playerController)
                        {
                            var player = playerController.GetPlayerCharacter();
                            if (player)
                            {
                                // Bed and sleep flags are cleared before RespawnPlayerCharacter is
                                // called.
                                player.SetIsInBed(false, CharacterBedMode.None);
                                player.SetIsSleeping(false);
                            }
                            gamemode.RespawnPlayerCharacter(playerController, spawnPoint, true, null);
                        }
                    }
                }
            }
        }
    }

    private bool IsAllowedToInteract(PlayerController controller)
    {
        return UnitySingleton<GameInstance>.Instance.IsTutorialCompleted();
    }

    /// <summary>
    /// Server-side map from player to transition coroutine. Entries are removed on exit or re-entry
    /// but not when a coroutine finishes, so a finished one stays until that player enters or exits
    /// again.
    /// </summary>
    private Dictionary<PlayerController, Coroutine> transitionPlayerCoroutines = new Dictionary<PlayerController, Coroutine>();
}
