/*
 * Drives the networked start countdown for the arcade lobby. On the server, every update from a
 * lobby player controller re-checks readiness and broadcasts one RPC carrying the current server
 * timestep and a ready flag. Each machine that gets this RPC from the host stops any countdown
 * already running. It then either runs a three-second countdown timed from that timestep, fading
 * the screens of local players, or fades them back out. The machine emitter's sound parameter
 * follows the same flag, and when the countdown ends the server switches the shared lobby info to
 * Game mode.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class ArcadeLobby : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC id assigned in RegisterRPCs; ServerCheckReady sends with it, so registration must happen
    /// before any readiness check.
    /// </summary>
    private byte RPC_CLIENT_START_COUNTDOWN_PROCESS;

    [SerializeField]
    private UIArcadeLobbyLargeScreen largeScreen;

    [SerializeField]
    private WobblySoundEmitter machineEmitter;

    private ArcadeLobbyInfoInstance lobbyInfoInstance;

    private Coroutine countdownCoroutine;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_START_COUNTDOWN_PROCESS = networkObject.RegisterRPC(ClientStartCountdownProcess);
    }

    protected override void Start()
    {
        base.Start();
        // The shared lobby info comes from ArcadeInstance and is forced into Lobby mode. With a
        // valid mode, the one-argument overload keeps the stored mod ID, official index and map
        // index; otherwise the defaults (null ID, -1 indices) clear the selection.
        lobbyInfoInstance = UnitySingleton<ArcadeInstance>.Instance.GetLobbyInstance();
        if (lobbyInfoInstance)
        {
            if (lobbyInfoInstance.IsValidMode())
            {
                lobbyInfoInstance.ServerSetArcadeMode(ArcadeMode.Lobby);
            }
            else
            {
                lobbyInfoInstance.ServerSetArcadeMode(ArcadeMode.Lobby, null);
            }
        }
    }

    private void OnEnable()
    {
        // Existing controllers are walked first so ones assigned before enabling are also hooked;
        // the events then cover later ones. OnDisable mirrors this by unhooking every controller
        // before removing the event handlers.
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(OnAssignedPlayerController);
        GameInstance.onAssignedPlayerController += new GameInstance.OnAssignedPlayerController(OnAssignedPlayerController);
        GameInstance.onUnassignedPlayerController += new GameInstance.OnUnassignedPlayerController(OnUnassignedPlayerController);
    }

    private void OnDisable()
    {
        // GetRawInstance is used only once InstanceExists confirms the singleton is present.
        if (UnitySingleton<GameInstance>.InstanceExists)
        {
            UnitySingleton<GameInstance>.GetRawInstance().IteratePlayerControllers(OnUnassignedPlayerController);
        }
        GameInstance.onAssignedPlayerController -= new GameInstance.OnAssignedPlayerController(OnAssignedPlayerController);
        GameInstance.onUnassignedPlayerController -= new GameInstance.OnUnassignedPlayerController(OnUnassignedPlayerController);
    }

    private void OnAssignedPlayerController(PlayerController playerController)
    {
        ArcadeLobbyPlayerController arcadeLobbyPlayerController = playerController as ArcadeLobbyPlayerController;
        if (arcadeLobbyPlayerController)
        {
            // The handler runs once right away so readiness is re-evaluated with the controller's
            // current player before later changes are subscribed to.
            OnArcadePlayerUpdated(arcadeLobbyPlayerController, arcadeLobbyPlayerController.GetArcadeLobbyPlayer());
            arcadeLobbyPlayerController.onArcadePlayerUpdated += OnArcadePlayerUpdated;
        }
    }

    private void OnUnassignedPlayerController(PlayerController playerController)
    {
        ArcadeLobbyPlayerController arcadeLobbyPlayerController = playerController as ArcadeLobbyPlayerController;
        if (arcadeLobbyPlayerController)
        {
            arcadeLobbyPlayerController.onArcadePlayerUpdated -= OnArcadePlayerUpdated;
        }
    }

    private void OnArcadePlayerUpdated(ArcadeLobbyPlayerController controller, ArcadeLobbyPlayer arcadePlayer)
    {
        // Only the server decides readiness; clients just react to the RPC it sends.
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            ServerCheckReady();
        }
    }

    private void ServerCheckReady()
    {
        if (networkObject != null)
        {
            if (IsEverythingReadyToPlay())
            {
                // The payload order, timestep then ready flag, must match the reads in
                // ClientStartCountdownProcess.
                networkObject.SendRPC(RPC_CLIENT_START_COUNTDOWN_PROCESS, bClearBuffered: true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), true);
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_START_COUNTDOWN_PROCESS, bClearBuffered: true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), false);
            }
        }
    }

    private void Update()
    {
    }

    /// <summary>
    /// The timestep is the server time the countdown started; elapsed seconds are (now − timestep)
    /// / 1000. Example: 1500 past gives elapsed 1.5, secondsLeft 2 and fade 0.5. Because countdown
    /// starts at 4, the first pass (secondsLeft 3) always beeps. The loop runs until elapsed
    /// exceeds 3 s; at secondsLeft 0 the end sound plays.
    /// </summary>
    private IEnumerator Countdown(ulong timestep)
    {
        float lerp = 0f;
        if (largeScreen)
        {
            largeScreen.SetCountdownVisible(bVisible: true);
            largeScreen.SetCountdownText(3.ToString());
        }
        int countdown = 4;
        while (lerp <= 1f)
        {
            yield return null;
            // Waits until the local network timestep reaches the sent one, so a machine behind the
            // server does not start early.
            while (HawkNetworkManager.DefaultInstance.GetTimestep() < timestep)
            {
                yield return null;
            }
            float elapsedSeconds = (HawkNetworkManager.DefaultInstance.GetTimestep() - timestep) / 1000f;
            if (elapsedSeconds < 0f)
            {
                elapsedSeconds = 0f;
            }
            int secondsLeft = 3 - (int)elapsedSeconds;
            if (secondsLeft != countdown)
            {
                countdown = secondsLeft;
                if (countdown == 0)
                {
                    largeScreen.PlayCountdownEnd();
                }
                else
                {
                    largeScreen.PlayCountdownBeep();
                }
            }
            lerp = elapsedSeconds / 3f;
            largeScreen.SetCountdownText(secondsLeft.ToString());
            SetLocalPlayerFade(lerp);
        }
        yield return new WaitForSeconds(1f);
        // Every machine runs the countdown, but only the server advances the mode, one second
        // after the fade completes.
        if (IsServer() && lobbyInfoInstance)
        {
            lobbyInfoInstance.ServerSetArcadeMode(ArcadeMode.Game);
        }
    }

    /// <summary>
    /// Starts from the fade amount of the first local player's circle effect, or 0 if any link in
    /// that chain is missing, in which case nothing runs. It lowers the fade by 2 per second, so a
    /// full fade of 1.0 clears in about 0.5 s.
    /// </summary>
    private IEnumerator Countdown_Reverse()
    {
        if (largeScreen)
        {
            largeScreen.SetCountdownVisible(bVisible: false);
        }
        float lerp = 0f;
        PlayerController firstLocalPlayerController = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
        if (firstLocalPlayerController)
        {
            PlayerBasedUI playerBasedUI = firstLocalPlayerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedEffectsCanvas uIEffectsCanvas = playerBasedUI.GetUIEffectsCanvas();
                if (uIEffectsCanvas)
                {
                    UIPlayerBasedEffectsFade uIPlayerBasedEffectsFade = uIEffectsCanvas.GetFadeCircleEffect();
                    if (uIPlayerBasedEffectsFade)
                    {
                        lerp = uIPlayerBasedEffectsFade.GetFadeAmount();
                    }
                }
            }
        }
        while (lerp > 0f)
        {
            yield return null;
            lerp -= Time.deltaTime * 2f;
            lerp = Mathf.Clamp01(lerp);
            SetLocalPlayerFade(lerp);
        }
    }

    private void SetLocalPlayerFade(float amount)
    {
        // Applies to every local player controller, skipping any without a player UI, effects
        // canvas or fade effect.
        foreach (PlayerController playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
        {
            if (!playerController.IsLocal())
            {
                continue;
            }
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (!playerBasedUI)
            {
                continue;
            }
            UIPlayerBasedEffectsCanvas uIEffectsCanvas = playerBasedUI.GetUIEffectsCanvas();
            if (uIEffectsCanvas)
            {
                UIPlayerBasedEffectsFade uIPlayerBasedEffectsFade = uIEffectsCanvas.GetFadeCircleEffect();
                if (uIPlayerBasedEffectsFade)
                {
                    uIPlayerBasedEffectsFade.SetFadeAmount(amount);
                }
            }
        }
    }

    private void ClientStartCountdownProcess(HawkNetReader reader, HawkRPCInfo info)
    {
        // RPCs from a non-host sender are ignored entirely.
        if (info.sender.IsHost)
        {
            ulong timestep = reader.ReadUInt64();
            // Stopping the running coroutine lets repeated readiness changes restart the sequence
            // instead of overlapping it.
            if (countdownCoroutine != null)
            {
                StopCoroutine(countdownCoroutine);
            }
            bool b = reader.ReadBoolean();
            if (b)
            {
                countdownCoroutine = StartCoroutine(Countdown(timestep));
            }
            else
            {
                countdownCoroutine = StartCoroutine(Countdown_Reverse());
            }
            if (machineEmitter)
            {
                FMOD.Studio.EventInstance eventInstance = machineEmitter.GetEventInstance();
                if (eventInstance.isValid())
                {
                    // Convert.ToSingle turns the flag into 1 when ready and 0 otherwise.
                    eventInstance.setParameterByName("PlayersReady", global::System.Convert.ToSingle(b), false);
                }
            }
        }
    }

    /// <summary>
    /// Ready means the lobby info exists and is valid, and every ArcadeLobbyPlayerController
    /// reports ready; other controller types are ignored. The network manager must also not be
    /// awaiting acceptance of players. With no controllers, only the lobby and acceptance checks
    /// decide.
    /// </summary>
    private bool IsEverythingReadyToPlay()
    {
        if (lobbyInfoInstance == null || !lobbyInfoInstance.IsLobbyModeValid())
        {
            return false;
        }
        foreach (PlayerController playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
        {
            if (playerController is ArcadeLobbyPlayerController arcadeLobbyPlayerController && arcadeLobbyPlayerController && !arcadeLobbyPlayerController.IsArcadePlayerReadyToPlay())
            {
                return false;
            }
        }
        return !HawkNetworkManager.DefaultInstance.IsAwaitingPlayersToBeAccepted();
    }
}
