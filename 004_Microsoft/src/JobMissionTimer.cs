/*
 * Runs a per-player countdown for a job mission. Each player gets a JobMissionTimerPlayerData that
 * Update ticks every frame; while the timer runs, the server drops entries that ran out or became
 * invalid and, for those that ran out, completes or fails that player's job through
 * onTimerFinishedShouldJobSuccess. The server replicates the running flag and each player's start
 * timestep by RPC. Clients show the countdown either on the job component canvas or in an
 * Addressables override prefab, with text refreshed through each entry's onTimeUpdated event.
 */
using HawkNetworking;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class JobMissionTimer : JobMissionComponent
{
    byte RPC_CLIENT_UPDATE_START_TIMESTEP;
    byte RPC_CLIENT_SET_RUNNING;
    byte RPC_CLIENT_SET_TIMER_SECONDS;

    [Tooltip("How long the player has to complete this job, setting this to zero means there is no timer")]
    [Range(0.0f, 960f)]
    [SerializeField] ulong jobTimerInSeconds = 60;
    [SerializeField] bool bStartOnAwake = true;

    [SerializeField] AssetReference overrideUIPrefab;

    /// <summary>
    /// Gates the server's expiry checks and whether the UI appears when a player joins; starts from
    /// bStartOnAwake.
    /// </summary>
    bool bRunning;

    // Server Side
    List<JobMissionTimerPlayerData> playersData = new List<JobMissionTimerPlayerData>();

    // Client Side
    Dictionary<PlayerController, UIJobComponentJobTimer> timerUIOverride = new Dictionary<PlayerController, UIJobComponentJobTimer>();

    /// <summary>
    /// Asked when a player's time runs out; returning true completes their job, while null or false
    /// fails it with "Ran out of time".
    /// </summary>
    public System.Func<PlayerController, bool> onTimerFinishedShouldJobSuccess;

    protected override void Awake()
    {
        base.Awake();

        bRunning = bStartOnAwake;
    }

    protected override void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterCustomRPCs(networkObject);

        RPC_CLIENT_UPDATE_START_TIMESTEP = networkObject.RegisterRPC(ClientUpdateStartTimestep);
        RPC_CLIENT_SET_RUNNING = networkObject.RegisterRPC(ClientSetRunning);
        RPC_CLIENT_SET_TIMER_SECONDS = networkObject.RegisterRPC(ClientSetTimerSeconds, RPCValidateMask.Server);
    }

    protected override void Update()
    {
        base.Update();

        UpdateTimeRemaining();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (timerUIOverride == null)
        {
            return;
        }

        // Releases every override UI instance still held; placeholder null entries are skipped.
        foreach (KeyValuePair<PlayerController, UIJobComponentJobTimer> item in timerUIOverride)
        {
            if (item.Value)
            {
                Addressables.ReleaseInstance(item.Value.gameObject);
            }
        }

        timerUIOverride.Clear();
    }

    protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        if (!bRunning)
        {
            return;
        }

        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (int i = playersData.Count - 1; i >= 0; i--)
        {
            JobMissionTimerPlayerData playerData = playersData[i];
            if (playerData.HasRanOutOfTime() || playerData.IsValid() == false)
            {
                playersData.RemoveAt(i);
                // Invalid entries are only dropped; only entries that ran out while still valid
                // finish the job.
                if (playerData.IsValid() && jobMission)
                {
                    if (onTimerFinishedShouldJobSuccess != null && onTimerFinishedShouldJobSuccess(playerData.GetPlayerController()))
                    {
                        jobMission.ServerJobCompleted(playerData.GetPlayerController());
                    }
                    else
                    {
                        jobMission.ServerJobFailed(playerData.GetPlayerController(), "Ran out of time");
                    }
                }
            }
        }
    }

    void UpdateTimeRemaining()
    {
        foreach (JobMissionTimerPlayerData playerData in playersData)
        {
            playerData.Update();
        }
    }

    public void Show(PlayerController playerController)
    {
        // Override path: any existing instance is released and replaced, and a new one is spawned
        // asynchronously; without an override the built-in canvas timer is shown instead.
        JobMissionTimerPlayerData playerData = GetOrCreateData(playerController);
        if (playerData == null)
        {
            return;
        }

        if (overrideUIPrefab != null && overrideUIPrefab.RuntimeKeyIsValid())
        {
            if (timerUIOverride.TryGetValue(playerController, out UIJobComponentJobTimer currentUI))
            {
                if (currentUI)
                {
                    currentUI.SetTimerText(playerData.ToString());
                    Addressables.ReleaseInstance(currentUI.gameObject);
                }
                timerUIOverride.Remove(playerController);
            }

            // Add a Null entry so we know that we've spawned this asynchronously
            timerUIOverride[playerController] = null;

            // The null entry set just above marks a pending load; if Hide removes the key before
            // the prefab arrives, the ContainsKey check fails and the late instance is released
            // rather than shown.
            playerController.GetPlayerControllerUI().CreateUIOnGameplayCanvas(overrideUIPrefab, (x) =>
            {
                if (x)
                {
                    if (x is UIJobComponentJobTimer uiTimer &&
                        timerUIOverride.ContainsKey(playerController))
                    {
                        uiTimer.Show();
                        timerUIOverride[playerController] = uiTimer;
                    }
                    else
                    {
                        Addressables.ReleaseInstance(x.gameObject);
                    }
                }
            });
            return;
        }

        UIJobComponentCanvas jobComponentCanvas = GetUIJobComponentCanvas(playerController);
        if (jobComponentCanvas)
        {
            UIJobComponentJobTimer jobTimer = jobComponentCanvas.GetJobTimer();
            if (jobTimer)
            {
                jobTimer.Show();
            }
        }
    }

    public void Hide(PlayerController playerController)
    {
        UIJobComponentCanvas jobComponentCanvas = GetUIJobComponentCanvas(playerController);
        if (jobComponentCanvas)
        {
            UIJobComponentJobTimer jobTimer = jobComponentCanvas.GetJobTimer();
            if (jobTimer)
            {
                jobTimer.Hide();
            }
        }

        if (timerUIOverride.TryGetValue(playerController, out UIJobComponentJobTimer uiTimer))
        {
            if (uiTimer)
            {
                uiTimer.Hide();
                Addressables.ReleaseInstance(uiTimer.gameObject);
            }

            timerUIOverride.Remove(playerController);
        }
    }

    protected override void OnServerJobStarted_Player(PlayerController playerController)
    {
        base.OnServerJobStarted_Player(playerController);

        // Creates the entry that OnServerUpdate checks for expiry.
        GetOrCreateData(playerController);
    }

    protected override void OnServerJobFinished_Player(PlayerController playerController)
    {
        base.OnServerJobFinished_Player(playerController);

        RemoveData(playerController);
    }

    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);

        // Clients keep their own entry too, so the countdown can tick locally.
        JobMissionTimerPlayerData playerData = GetOrCreateData(playerController);
        if (playerData != null)
        {
            if (overrideUIPrefab != null && overrideUIPrefab.RuntimeKeyIsValid())
            {
                // The dictionary is read on each update, so whichever override instance currently
                // exists gets the text, and nothing happens while the load is still pending.
                playerData.onTimeUpdated += (x) =>
                {
                    if (timerUIOverride.TryGetValue(playerController, out UIJobComponentJobTimer uiTimer) &&
                        uiTimer)
                    {
                        uiTimer.SetTimerText(x.ToString());
                    }
                };

                if (timerUIOverride.TryGetValue(playerController, out UIJobComponentJobTimer currentUI) &&
                        currentUI)
                {
                    currentUI.SetTimerText(playerData.ToString());
                }
            }
            else
            {
                UIJobComponentCanvas jobComponentCanvas = GetUIJobComponentCanvas(playerController);
                if (jobComponentCanvas)
                {
                    UIJobComponentJobTimer timer = jobComponentCanvas.GetJobTimer();
                    if (timer)
                    {
                        // The captured timer is re-checked because it may be destroyed while the
                        // entry keeps raising updates.
                        playerData.onTimeUpdated += (x) =>
                        {
                            if (timer)
                            {
                                timer.SetTimerText(x.ToString());
                            }
                        };
                        timer.SetTimerText(playerData.ToString());
                    }
                }
            }
        }

        // A timer already running when the player joins is shown at once; otherwise the running
        // RPC shows it later.
        if (bRunning)
        {
            Show(playerController);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        Hide(playerController);
    }

    void ClientSetTimerSeconds(HawkNetReader reader, HawkRPCInfo info)
    {
        jobTimerInSeconds = reader.ReadUInt64();
    }

    void ClientUpdateStartTimestep(HawkNetReader reader, HawkRPCInfo info)
    {
        // Payload is a network ID then a start timestep, in the order SetStartTimestep sends them;
        // only the locally controlled player applies it.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (!playerController || playerController.IsLocal() == false)
        {
            return;
        }

        ulong startTimestep = reader.ReadUInt64();
        SetStartTimestep(playerController, startTimestep);
    }

    void ClientSetRunning(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the state in ServerSetRunning before broadcasting to all
        // receivers, itself included.
        if (networkObject.IsServer())
        {
            return;
        }

        bool bRunning = reader.ReadBoolean();
        SetRunning_Internal(bRunning);
    }

    public void ServerSetRunning(bool bRunning, bool bResetTimer = true)
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            SetRunning_Internal(bRunning);

            // One timestep is read and shared, so every player on the job restarts from the same
            // instant, whether starting or stopping.
            ulong timestep = HawkNetworkManager.DefaultInstance.GetTimestep();
            networkObject.SendRPC(RPC_CLIENT_SET_RUNNING, RPCRecievers.All, bRunning);

            foreach (PlayerController playerController in controllersOnJob)
            {
                SetStartTimestep(playerController, timestep);
            }
        }
        else
        {
            Debug.LogError($"{typeof(JobMissionTimer)} Clients cannot SetRunning, this has to be done by the server!", gameObject);
        }
    }

    void SetRunning_Internal(bool bRunning)
    {
        this.bRunning = bRunning;

        // Only controllers in localControllers get their UI shown or hidden.
        for (int i = 0; i < localControllers.Count; i++)
        {
            PlayerController controller = localControllers[i];
            if (!controller)
            {
                continue;
            }

            if (bRunning)
            {
                Show(controller);
            }
            else
            {
                Hide(controller);
            }
        }
    }

    JobMissionTimerPlayerData GetOrCreateData(PlayerController playerController)
    {
        // Linear search by controller; at most one entry per controller exists because one is
        // created only on a miss.
        JobMissionTimerPlayerData playerData = playersData.Find(x => x.GetPlayerController() == playerController);
        if (playerData == null)
        {
            playerData = new JobMissionTimerPlayerData(playerController, this);
            playersData.Add(playerData);
        }

        return playerData;
    }

    void RemoveData(PlayerController playerController)
    {
        // Also clears entries whose controller has been destroyed.
        playersData.RemoveAll(x => !x.GetPlayerController() || x.GetPlayerController() == playerController);
    }

    public ulong GetJobTimerInSeconds()
    {
        return jobTimerInSeconds;
    }

    public void SetTimerInSeconds(ulong seconds)
    {
        // Calls made off the server do nothing.
        if (networkObject != null && networkObject.IsServer())
        {
            // The value is sent to every peer, the server included.
            networkObject.SendRPC(RPC_CLIENT_SET_TIMER_SECONDS, RPCRecievers.All, seconds);
        }
    }

    public void SetStartTimestep(PlayerController playerController, ulong startTimestep)
    {
        // Without an entry the timestep is not stored locally but is still forwarded below.
        JobMissionTimerPlayerData playerData = playersData.Find(x => x.GetPlayerController() == playerController);
        if (playerData != null)
        {
            playerData.SetStartTimestep(startTimestep);
        }

        // Remote players get the timestep on their owning client; a local player already has it
        // from the lines above, so no RPC is sent.
        if (networkObject != null && networkObject.IsServer() && playerController && playerController.IsLocal() == false)
        {
            networkObject.SendRPC(RPC_CLIENT_UPDATE_START_TIMESTEP, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), startTimestep);
        }
    }
}
