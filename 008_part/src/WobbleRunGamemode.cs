/*
 * Runs a race gamemode on the server as a state machine. Prepare waits for content and the intro
 * camera. Intro, Countdown, Game and Outro then each run as a coroutine, and every switch also
 * updates the music controller and every player controller. Finishers are recorded with their
 * stopwatch time and turned into spectators. The first finisher starts a shared countdown that
 * ends early once all have finished. Respawns use each player's furthest checkpoint, or else the
 * default spawn points in turn. After the winners stage is done and a fixed delay, the session
 * plays again or returns to the lobby.
 */
using HawkNetworking;
using ModWobblyLife;
using ModWobblyLife.Network;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Wraps the intro camera's animator and focus target; with no animator HasFinished returns false,
/// and IsReady needs the focus to have a network object.
/// </summary>
[System.Serializable]
class WobbleRunCamera
{
    [SerializeField] private Animator animator;
    [SerializeField] private ModCameraFocus cameraFocus;

    public void Play()
    {
        if(animator)
        {
            animator.enabled = true;
            animator.Play("Play");
            // Update(0f) evaluates the Play state at once, so the pose and the state info reflect
            // it before the next frame.
            animator.Update(0f);
        }
    }

    public void Assign(ModPlayerController playerController)
    {
        if(cameraFocus)
        {
            playerController.SetOwnerCameraFocus(cameraFocus);
        }
    }

    public void Stop()
    {        
        if (animator)
        {
            animator.enabled = false;
        }
    }

    public bool HasFinished()
    {
        if(!animator)
        {
            return false;
        }
        AnimatorStateInfo animatorState = animator.GetCurrentAnimatorStateInfo(0);
        // normalizedTime counts passes through the clip: 1.0 is the end of the first pass, so a
        // clip that has played through once reports finished.
        return animatorState.normalizedTime >= 1f;
    }

    public bool IsReady()
    {
        if(!cameraFocus)
        {
            return false;
        }
        // Prepare waits on this, so the intro starts only after the focus has its network object.
        return cameraFocus.modNetworkObject != null;
    }
}

public class WobbleRunGamemode : ModGamemode
{
    /// <summary>
    /// Declaration order matters: OnServerPlayerDied compares with &lt;= Game, so players respawn
    /// in None through Game but not in Outro.
    /// </summary>
    private enum WobbleRunGamemodeState
    {
        None,
        Intro,
        Countdown,
        Game,
        Outro
    }

    private const float ReturnToLobbySeconds = 4f;

    [SerializeField] private WobbleRunCamera introCamera;
    [SerializeField] private ModPlayerCharacterSpawnPoint[] defaultSpawnPoints;
    [SerializeField] private WobbleRunWinningStage winningStagePrefab;
    [SerializeField] private Transform winningStageSpawn;

    private WobbleRunGamemodeState gamemodeState;
    private Coroutine gamemodeCoroutine;
    /// <summary>
    /// Finish durations by controller; a key's presence also marks that player as finished for
    /// ServerPlayerWin and IsSomeoneStillPlaying.
    /// </summary>
    private Dictionary<WobbleRunPlayerController, ulong> winningTimersDic = new Dictionary<WobbleRunPlayerController, ulong>();
    /// <summary>
    /// Network timestep at which Game began, shared by every stopwatch.
    /// </summary>
    private ulong stopwatchTimerStart;
    private Coroutine winnerCountdownCoroutine;

    private List<ModPlayerController> controllersCache = new List<ModPlayerController>();
    /// <summary>
    /// Round-robin cursor into defaultSpawnPoints; it grows on each use and the modulo wraps it.
    /// </summary>
    int defaultSpawnPointIndex = 0;

    private void Start()
    {
        // Only the server runs the state machine; on clients Start does nothing.
        if (ModNetworkManager.Instance.IsServer())
        {
            StartCoroutine(Prepare());
        }
    }

    protected override void OnServerPlayerDied(ModPlayerController playerController, ModPlayerCharacter playerCharacter)
    {
        base.OnServerPlayerDied(playerController, playerCharacter);
        if(gamemodeState <= WobbleRunGamemodeState.Game)
        {
            // The final argument is true only during Game.
            RespawnPlayerCharacter(playerController, GetPlayerSpawnPoint(playerController), gamemodeState == WobbleRunGamemodeState.Game);
        }
    }

    protected override void OnSpawnedPlayerController(ModPlayerController playerController)
    {
        base.OnSpawnedPlayerController(playerController);
        // A controller that joins mid-session gets the current state applied straight away, with
        // bAlreadyStarted true.
        SetGamemodeState(gamemodeState, playerController, true);
    }

    protected override void OnSpawnedPlayerCharacter(ModPlayerController playerController, ModPlayerCharacter playerCharacter)
    {
        base.OnSpawnedPlayerCharacter(playerController, playerCharacter);
        // The respawn sound plays only in Game, so the spawns made during Intro are silent.
        if(gamemodeState == WobbleRunGamemodeState.Game)
        {
            WobbleRunPlayerController wobbleRunPlayerController = playerController as WobbleRunPlayerController;
            if (wobbleRunPlayerController)
            {
                wobbleRunPlayerController.ServerPlayRespawnSound();
            }
        }
    }

    public void ServerPlayerWin(ModPlayerController controller)
    {
        WobbleRunPlayerController wobbleRunPlayerController = controller as WobbleRunPlayerController;
        // The key check turns repeat finish triggers from the same player into no-ops, so the
        // first recorded time stands.
        if (wobbleRunPlayerController && !winningTimersDic.ContainsKey(wobbleRunPlayerController))
        {
            wobbleRunPlayerController.ServerOnCompletedRace();
            WobbleRunPlayerControllerStopWatch controllerStopWatch = wobbleRunPlayerController.GetControllerStopWatch();
            if (controllerStopWatch)
            {
                controllerStopWatch.ServerStopStopWatch();
                // The duration is read after stopping, so it is the final time.
                winningTimersDic.Add(wobbleRunPlayerController, controllerStopWatch.GetDuration());
                DestroyPlayerCharacter(wobbleRunPlayerController, false, false);
                wobbleRunPlayerController.SetAllowedToRespawn(false);
                ModPlayerControllerSpectate modPlayerControllerSpectate = controller.GetModPlayerControllerSpectate();
                if (modPlayerControllerSpectate)
                {
                    modPlayerControllerSpectate.ServerSetSpectating(true);
                }

            }
            // The finish sound plays only while someone else is still racing.
            if (IsSomeoneStillPlaying())
            {
                wobbleRunPlayerController.ServerPlayFinishSound();
            }

            // Only the first finisher starts WinCountdown; later finishers are recorded under the
            // same countdown.
            if (winnerCountdownCoroutine == null)
            {
                winnerCountdownCoroutine = StartCoroutine(WinCountdown());
            }
        }
    }

    private IEnumerator WinCountdown()
    {
        // Defaults to 30 s as 30000; a "finishtimer" setting in seconds overrides it, e.g. 45.5
        // becomes 45500. Timesteps are thus handled here in thousandths of a second.
        ulong countdownTimestep = 30 * 1000;
        if (UnitySingleton<ArcadeGamemodeSettingsManager>.Instance.GetSetting("finishtimer", out float seconds))
        {
            countdownTimestep = (ulong)(seconds * 1000);
        }
        ulong finishTimestep = HawkNetworkManager.DefaultInstance.GetTimestep() + countdownTimestep;
        // The end-countdown UI is shown only if others are still racing; a lone finisher ends the
        // loop below after one frame.
        if (IsSomeoneStillPlaying())
        {
            ModInstance.Instance.IterateModPlayerControllers(x =>
            {
                WobbleRunPlayerController wobbleRunPlayerController = x as WobbleRunPlayerController;
                if (wobbleRunPlayerController)
                {
                    wobbleRunPlayerController.ServerShowEndCountdownTimer(finishTimestep);
                }
            });
        }
        // Polled once per frame after each yield: stops when the deadline passes or when everyone
        // has finished.
        while (HawkNetworkManager.DefaultInstance.GetTimestep() <= finishTimestep)
        {
            yield return null;
            if (!IsSomeoneStillPlaying())
            {
                break;
            }
        }

        SetGamemodeState(WobbleRunGamemodeState.Outro);
        WobbleRunWinningStage winningStage = null;
        // Without a spawn transform no stage is made, and the WaitUntil below passes at once.
        if (winningStageSpawn)
        {
            // winningStage is set inside the instantiation callback, so the WaitUntil keeps
            // polling until it is assigned and reports done.
            ModNetworkManager.Instance.InstantiateNetworkPrefab(winningStagePrefab.gameObject, (x) =>
            {
                if (x)
                {
                    winningStage = x as WobbleRunWinningStage;
                    if (winningStage)
                    {
                        winningStage.ServerShowWinners(this, "Winners", winningTimersDic);
                    }
                }
            }, winningStageSpawn.position, winningStageSpawn.rotation);
        }
        yield return new WaitUntil(() => !winningStageSpawn || (winningStage && winningStage.IsWinningStageDone()));
        yield return new WaitForSeconds(ReturnToLobbySeconds);
        ModInstance.Instance.ServerPlayAgainOrReturnToLobby();
    }

    IEnumerator Prepare()
    {
        // The IsLoaded method group is bound to the manager instance found when this line runs.
        yield return new WaitUntil(UnitySingleton<PersistentContentManager>.Instance.IsLoaded);
        yield return new WaitUntil(() => introCamera.IsReady());
        SetGamemodeState(WobbleRunGamemodeState.Intro);
    }

    IEnumerator Intro()
    {
        introCamera.Play();
        ModInstance.Instance.IterateModPlayerControllers(x =>
        {
            // Every controller is spawned with a null spawn point and false as the last argument.
            SpawnPlayerCharacter(x, null, false);
        });
        yield return new WaitUntil(() => introCamera.HasFinished());
        SetGamemodeState(WobbleRunGamemodeState.Countdown);
    }

    IEnumerator Countdown()
    {
        // One start timestep goes to every client countdown; the server opens the race once 4000
        // timestep units have passed, checked with a strict greater-than.
        ulong startCountdown = HawkNetworkManager.DefaultInstance.GetTimestep();
        ModInstance.Instance.IterateModPlayerControllers(x =>
        {
            WobbleRunPlayerController wobbleRunPlayerController = x as WobbleRunPlayerController;
            if (wobbleRunPlayerController)
            {
                WobbleRunPlayerControllerCountdown controllerCountdown = wobbleRunPlayerController.GetControllerCountdown();
                if (controllerCountdown)
                {
                    controllerCountdown.ServerStartCountdown(startCountdown);
                }
            }
        });
        ulong endCountdown = startCountdown + 4000;
        yield return new WaitUntil(() => HawkNetworkManager.DefaultInstance.GetTimestep() > endCountdown);
        ModInstance.Instance.IterateModPlayerControllers(x =>
        {
            WobbleRunPlayerController wobbleRunPlayerController = x as WobbleRunPlayerController;
            if (wobbleRunPlayerController)
            {
                WobbleRunPlayerControllerCountdown controllerCountdown = wobbleRunPlayerController.GetControllerCountdown();
                if (controllerCountdown)
                {
                    controllerCountdown.ServerStopCountdown();
                }
            }
        });
        SetGamemodeState(WobbleRunGamemodeState.Game);
    }

    IEnumerator Game()
    {
        stopwatchTimerStart = HawkNetworkManager.DefaultInstance.GetTimestep();
        yield return null;
    }

    IEnumerator Outro()
    {
        yield return null;
    }

    private void SetGamemodeState(WobbleRunGamemodeState gamemodeState)
    {
        // The field is set before anything else, so code run by the switch and by the per-player
        // loop sees the new state.
        this.gamemodeState = gamemodeState;
        if (gamemodeCoroutine != null)
        {
            // Each state coroutine calls this as its last step, so the coroutine stopped here is
            // usually the caller, with nothing left to run.
            StopCoroutine(gamemodeCoroutine);
        }
        // None starts no coroutine and changes no music.
        switch (gamemodeState)
        {
            case WobbleRunGamemodeState.Intro:
                gamemodeCoroutine = StartCoroutine(Intro());
                WobbleRunMusicController wobbleRunMusicControllerIntro = FindObjectOfType<WobbleRunMusicController>();
                if(wobbleRunMusicControllerIntro)
                {
                    wobbleRunMusicControllerIntro.ServerModeComplete(WobbleRunMusicController.WobbleRunMusicMode.Intro);
                }
                break;
            case WobbleRunGamemodeState.Countdown:
                gamemodeCoroutine = StartCoroutine(Countdown());
                break;
            case WobbleRunGamemodeState.Game:
                WobbleRunMusicController wobbleRunMusicControllerGame = FindObjectOfType<WobbleRunMusicController>();
                if (wobbleRunMusicControllerGame)
                {
                    wobbleRunMusicControllerGame.ServerModeComplete(WobbleRunMusicController.WobbleRunMusicMode.Game);
                }
                // Game() starts before the per-player loop below because StartCoroutine runs it up
                // to its first yield at once; this sets stopwatchTimerStart before
                // ServerStartStopWatch reads it.
                gamemodeCoroutine = StartCoroutine(Game());
                break;
            case WobbleRunGamemodeState.Outro:
                WobbleRunMusicController wobbleRunMusicControllerOutro = FindObjectOfType<WobbleRunMusicController>();
                if (wobbleRunMusicControllerOutro)
                {
                    wobbleRunMusicControllerOutro.ServerModeComplete(WobbleRunMusicController.WobbleRunMusicMode.Complete);
                }
                gamemodeCoroutine = StartCoroutine(Outro());
                break;
        }
        ModInstance.Instance.IterateModPlayerControllers(x =>
        {
            SetGamemodeState(gamemodeState, x, false);
        });
    }

    private void SetGamemodeState(WobbleRunGamemodeState gamemodeState, ModPlayerController playerController, bool bAlreadyStarted)
    {
        WobbleRunPlayerController wobbleRunPlayerController = playerController as WobbleRunPlayerController;
        // Controllers that are not WobbleRunPlayerController are skipped.
        if (!wobbleRunPlayerController)
        {
            return;
        }
        switch (gamemodeState)
        {
            case WobbleRunGamemodeState.Intro:
                if(introCamera != null)
                {
                    introCamera.Assign(playerController);
                }
                ModPlayerControllerInputManager intro = playerController.GetModPlayerControllerInputManager();
                if(intro)
                {
                    intro.DisablePlayerTransformInput(this);
                }
                playerController.SetAllowedToRespawn(false);
                wobbleRunPlayerController.ServerSetGameplayUIVisible(true);
                break;
            case WobbleRunGamemodeState.Countdown:
                // Countdown shows the start countdown UI and hands each camera back to its player.
                wobbleRunPlayerController.ServerSetGameplayUIMode(WobbleRunPlayerController.WobbleRunGameplayUIMode.StartCountdown);
                playerController.SetOwnerCameraFocusPlayer();
                break;
            case WobbleRunGamemodeState.Game:
                ModPlayerControllerInputManager modPlayerControllerInputManager = playerController.GetModPlayerControllerInputManager();
                if (modPlayerControllerInputManager)
                {
                    modPlayerControllerInputManager.EnablePlayerTransformInput(this);
                }
                if(wobbleRunPlayerController)
                {
                    wobbleRunPlayerController.ServerSetGameplayUIVisible(true);
                }
                wobbleRunPlayerController.ServerSetGameplayUIMode(WobbleRunPlayerController.WobbleRunGameplayUIMode.Game);
                playerController.SetAllowedToRespawn(false);
                WobbleRunPlayerControllerStopWatch controllerStopWatch = wobbleRunPlayerController.GetControllerStopWatch();
                if(controllerStopWatch)
                {
                    // Every stopwatch starts from the shared stopwatchTimerStart, so a player who
                    // joins late is timed from the race start, not from joining.
                    controllerStopWatch.ServerStartStopWatch(stopwatchTimerStart);
                }
                break;
            case WobbleRunGamemodeState.Outro:
                // Outro clears the UI, disables movement input and stops each stopwatch.
                wobbleRunPlayerController.ServerSetGameplayUIMode(WobbleRunPlayerController.WobbleRunGameplayUIMode.None);
                if(wobbleRunPlayerController)
                {
                    wobbleRunPlayerController.ServerSetGameplayUIVisible(false);
                }
                ModPlayerControllerInputManager modPlayerControllerInputManagerOutro = playerController.GetModPlayerControllerInputManager();
                if (modPlayerControllerInputManagerOutro)
                {
                    modPlayerControllerInputManagerOutro.DisablePlayerTransformInput(this);
                }
                WobbleRunPlayerControllerStopWatch controllerStopWatchOutro = wobbleRunPlayerController.GetControllerStopWatch();
                if (controllerStopWatchOutro)
                {
                    controllerStopWatchOutro.ServerStopStopWatch();
                }
                break;
        }
    }

    public override ModPlayerCharacterSpawnPoint GetPlayerSpawnPoint(ModPlayerController playerController)
    {
        WobbleRunCheckpoint wobbleRunCheckpoint = UnitySingleton<WobbleRunCheckpointSystem>.Instance.GetCheckpoint(playerController);
        if(wobbleRunCheckpoint)
        {
            // A stored checkpoint always takes priority; if it has no spawn points this returns
            // null and does not try the defaults.
            return wobbleRunCheckpoint.GetRandomSpawnPoint();
        }
        else if(defaultSpawnPoints != null && defaultSpawnPoints.Length > 0)
        {
            // The post-increment cycles through the points: with 3, successive calls use 0, 1, 2,
            // 0, and so on.
            return defaultSpawnPoints[defaultSpawnPointIndex++ % defaultSpawnPoints.Length];
        }
        return base.GetPlayerSpawnPoint(playerController);
    }

    public bool IsSomeoneStillPlaying()
    {
        // Refills the shared controllersCache; returns true at the first controller with no finish
        // entry, and false when there are none.
        ModInstance.Instance.GetModPlayerControllers(controllersCache);
        bool bSomeoneStillPlaying = false;
        foreach (WobbleRunPlayerController controller in controllersCache)
        {
            if (!winningTimersDic.ContainsKey(controller))
            {
                bSomeoneStillPlaying = true;
                break;
            }
        }
        return bSomeoneStillPlaying;
    }
}
