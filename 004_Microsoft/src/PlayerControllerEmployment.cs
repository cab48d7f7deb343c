/*
 * Tracks one player's money, active job, job permission and personal vehicle, and keeps the server
 * and the owning client in step over RPCs. Money deltas are applied to the local save data by
 * OnUpdateMoney, which clamps the balance. A server that does not own the player then forwards the
 * same delta to the owner. Server-side and owner-side job state are set separately through the
 * Server* and Client* methods, and only the owner-side path updates markers, minimap categories
 * and rich presence. The owner gathers job-blocking handles and reports each allowed/blocked
 * transition to the server with a timestep, and the server sends personal vehicle assignments to
 * the owner as a network id.
 */
using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using HawkNetworking;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
public class PlayerControllerEmployment : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Receives the signed delta that was requested and the balance after clamping, so the two can
    /// disagree when the clamp applies.
    /// </summary>
    public delegate void LocalMoneyChanged(int amount, int money);

    public delegate void ActiveJobChanged(PlayerController playerController, JobMission jobMission);

    /// <summary>
    /// Raised by OnUpdateMoney on every applied change, including the UpdateMoney(0) refreshes that
    /// leave the balance unchanged.
    /// </summary>
    public LocalMoneyChanged onLocalMoneyChanged;

    /// <summary>
    /// Raised only through ClientJobStarted on the owning side, and only when a job is actually
    /// set.
    /// </summary>
    public ActiveJobChanged onJobStarted;

    public ActiveJobChanged onJobFinished;

    byte RPC_CLIENT_UPDATE_MONEY;
    byte RPC_CLIENT_SET_PERSONAL_VEHICLE;

    byte RPC_SERVER_REQUEST_QUIT_JOB;
    byte RPC_SERVER_ALLOWED_JOB;

    [SerializeField] private Sprite personalVehicleMinimapIcon = null;
    [SerializeField] private MinimapIconMapInfoData personalVehicleMinimapInfo = null;

    protected PlayerController playerController;
    protected PlayerControllerUI playerControllerUI;

    protected PlayerControllerUnlocker playerControllerUnlocker;

    protected SavePlayerPersistentData persistentData;

    JobMission activeJob = null;

    /// <summary>
    /// Handles that currently block jobs on the owner. It is a list, so the same handle added twice
    /// must be removed twice before jobs are allowed again.
    /// </summary>
    readonly List<object> notAllowedJobsHandles = new List<object>();
    /// <summary>
    /// On the owner this mirrors whether notAllowedJobsHandles is empty; on the server it holds the
    /// value from the newest accepted ServerAllowedJob RPC.
    /// </summary>
    bool bIsAllowedJobs = true;

    PlayerVehicle personalVehicle = null;

    /// <summary>
    /// The pending wait for a vehicle network object. A newer assignment stops it, so an older id
    /// cannot be applied after a newer one.
    /// </summary>
    Coroutine clientWaitPersonalVehicle = null;

    /// <summary>
    /// Newest timestep accepted from the owner; messages with an equal or older timestep are
    /// dropped so a reordered RPC cannot revert the permission.
    /// </summary>
    private ulong serverAllowedJobTimestep = 0;

    private void Awake()
    {
        playerController = GetComponent<PlayerController>();
        // Subscribing here means the first data load already triggers a balance refresh through
        // OnPersistentDataLoaded.
        playerController.onPersistentDataLoaded += OnPersistentDataLoaded;
        playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned;

        playerControllerUI = GetComponent<PlayerControllerUI>();
        playerControllerUnlocker = GetComponent<PlayerControllerUnlocker>();
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Restricted to the server as sender, so a client cannot push money changes to another
        // peer.
        RPC_CLIENT_UPDATE_MONEY = networkObject.RegisterRPC(ClientUpdateMoney, RPCValidateMask.Server);

        // Registered without a mask; the handler itself returns when running on the server.
        RPC_CLIENT_SET_PERSONAL_VEHICLE = networkObject.RegisterRPC(ClientSetPersonalVehicle);

        // The mask also lets the server send, but the handler acts only when the sender is the
        // owner.
        RPC_SERVER_REQUEST_QUIT_JOB = networkObject.RegisterRPC(ServerRequestQuitJob, RPCValidateMask.Owner | RPCValidateMask.Server);

        RPC_SERVER_ALLOWED_JOB = networkObject.RegisterRPC(ServerAllowedJob, RPCValidateMask.Owner);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected void OnDestroy()
    {
        // On the server this evacuates and vanishes the current vehicle, so a destroyed player
        // leaves no personal vehicle behind.
        SetPersonalVehicle(null);

        if (activeJob != null)
        {
            activeJob.QuitJob(playerController);
        }
    }

    /// <summary>
    /// With the prompt, the owner asks the server, which calls ServerShowRequestQuit. Without it,
    /// QuitJob is called directly on the owner's own reference to the job.
    /// </summary>
    public void RequestQuitJob(bool bShowPrompt = true)
    {
        if (networkObject == null || !networkObject.IsOwner())
            return;

        if (bShowPrompt)
        { 
            networkObject.SendRPC(RPC_SERVER_REQUEST_QUIT_JOB, RPCRecievers.Server);
        }
        else
        { 
            if(activeJob && playerController)
            {
                activeJob.QuitJob(playerController);
            }
        }
    }

    void ShowJobMarkers()
    {
        var markers = FindObjectsOfType<JobMarker>(true);
        foreach (var marker in markers)
        {
            marker.Show(playerController);
        }
    }

    void HideJobMarkers()
    {
        var markers = FindObjectsOfType<JobMarker>(true);
        foreach (var marker in markers)
        {
            marker.Hide(playerController);
        }
    }

    /// <summary>
    /// Reverses what OnClientActiveJobStarted hides: job markers return, and the Jobs, Mission and
    /// Shop minimap categories replace ActiveJob.
    /// </summary>
    void OnClientActiveJobFinished(JobMission jobMission)
    {
        ShowJobMarkers();

        // The callers have already cleared activeJob, so only jobMission carries the finished job
        // here.
        UnitySingleton<RichPresenceManager>.Instance.OnJobFinished(playerController, jobMission);

        if (UnitySingleton<MinimapIconRenderer>.InstanceExists)
        {
            UnitySingleton<MinimapIconRenderer>.Instance.HideCategory(playerController, MinimapCategory.ActiveJob);
            UnitySingleton<MinimapIconRenderer>.Instance.ShowCategory(playerController, MinimapCategory.Jobs);
            UnitySingleton<MinimapIconRenderer>.Instance.ShowCategory(playerController, MinimapCategory.Mission);
            UnitySingleton<MinimapIconRenderer>.Instance.ShowCategory(playerController, MinimapCategory.Shop);
        }

        onJobFinished?.Invoke(playerController, jobMission);
    }

    void OnClientActiveJobStarted(JobMission jobMission)
    {
        // ClientJobStarted assigns activeJob first, so a null jobMission skips every UI change and
        // the onJobStarted event.
        if (activeJob)
        {
            HideJobMarkers();

            if (playerControllerUI)
            {
                playerControllerUI.HideJobInfo();
            }

            UnitySingleton<RichPresenceManager>.Instance.OnJobStarted(playerController, activeJob);

            if (UnitySingleton<MinimapIconRenderer>.InstanceExists)
            {
                UnitySingleton<MinimapIconRenderer>.Instance.HideCategory(playerController, MinimapCategory.Jobs);
                UnitySingleton<MinimapIconRenderer>.Instance.HideCategory(playerController, MinimapCategory.Shop);
                UnitySingleton<MinimapIconRenderer>.Instance.HideCategory(playerController, MinimapCategory.Mission);
                UnitySingleton<MinimapIconRenderer>.Instance.ShowCategory(playerController, MinimapCategory.ActiveJob);
            }

            onJobStarted?.Invoke(playerController, jobMission);
        }
    }

    /// <summary>
    /// An amount of 0 serves as a refresh that re-fires the callback. On a server that does not own
    /// the player, the delta is applied to the server's copy and then sent to the owner, whose
    /// ClientUpdateMoney applies it to its own copy. A host that owns the player sends nothing.
    /// </summary>
    public void UpdateMoney(int amount)
    {
        if (networkObject == null)
            return;

        OnUpdateMoney(amount, onLocalMoneyChanged);

        if (networkObject.IsServer() && !networkObject.IsOwner())
        {
            networkObject.SendRPC(RPC_CLIENT_UPDATE_MONEY, RPCRecievers.Owner, amount);
        }
    }

    protected virtual void OnUpdateMoney(int amount, LocalMoneyChanged callback)
    {
        if (persistentData != null && persistentData.MiscData != null)
        {
            // The sum is done in long so it cannot wrap before the clamp. Example: 2,147,483,000 +
            // 1,000 gives 2,147,484,000, which is clamped to 2,147,483,647. A balance of 50 with
            // an amount of -80 ends at 0, while the callback still reports -80.
            long moneyBuffer = persistentData.MiscData.money;

            moneyBuffer += amount;

            if (moneyBuffer > int.MaxValue)
                moneyBuffer = int.MaxValue;

            if (moneyBuffer < 0)
                moneyBuffer = 0;

            persistentData.MiscData.money = (int)moneyBuffer;

            // 在出现修改后的余额通知监听者
            callback?.Invoke(amount, (int)moneyBuffer);

            // Every threshold at or below the new balance is requested on each change, so a
            // balance of 6000 requests both the 1000 and the 5000 achievements again.
            if (playerController != null && playerController.IsLocal())
            {
                if (moneyBuffer >= 1000)
                {
                    // 解锁成就：余额达到1000

                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.HAVE_1000_IN_THE_BANK, playerController);
                }

                if (moneyBuffer >= 5000)
                {
                    // 解锁成就：余额达到5000

                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.HAVE_5000_IN_THE_BANK, playerController);
                }

                if (moneyBuffer >= 10000)
                {
                    // 解锁成就：余额达到10000
                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.HAVE_10000_IN_THE_BANK, playerController);
                }
            }
        }
    }

    protected virtual void OnPersistentDataLoaded(PlayerController playerController, SavePlayerPersistentData persistentData)
    {
        // Caching the data before UpdateMoney(0) is required, because OnUpdateMoney does nothing
        // while persistentData is null.
        this.persistentData = persistentData;
        UpdateMoney(0);
    }

    protected virtual void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        // Re-fires the money callback with an unchanged balance, so listeners that attach together
        // with the UI receive the current value.
        UpdateMoney(0);
    }

    /// <summary>
    /// Records the job on the server only, with no UI or RPC.
    /// </summary>
    public void ServerJobStarted(JobMission jobMission)
    {
        if (!networkObject.IsServer())
            return;

        activeJob = jobMission;

        Debug.Log("[SERVER] Job Started " + activeJob, gameObject);
    }

    /// <summary>
    /// Logs the job before clearing it, and clears activeJob whatever jobMission is passed.
    /// </summary>
    public void ServerJobCompleted(JobMission jobMission)
    {
        if (!networkObject.IsServer())
            return;

        Debug.Log("[SERVER] Job Completed " + activeJob, gameObject);

        activeJob = null;
    }

    public void ServerJobFailed(JobMission jobMission, string failedMessage)
    {
        if (!networkObject.IsServer())
            return;

        Debug.Log("[SERVER] Job Failed: " + failedMessage + ". " + activeJob, gameObject);

        activeJob = null;
    }

    /// <summary>
    /// The owner-side counterpart of ServerJobStarted. It must set activeJob before
    /// OnClientActiveJobStarted, which checks that field rather than its argument.
    /// </summary>
    public void ClientJobStarted(JobMission jobMission)
    {
        if (!networkObject.IsOwner())
            return;

        activeJob = jobMission;

        OnClientActiveJobStarted(jobMission);

        Debug.Log("[CLIENT] Job Started " + activeJob, gameObject);
    }

    /// <summary>
    /// Clears activeJob before the finished handler runs, so that handler and its listeners see the
    /// player as free, then shows the completion prompt.
    /// </summary>
    public void ClientJobCompleted(JobMission jobMission)
    {
        if (!networkObject.IsOwner())
            return;

        activeJob = null;

        OnClientActiveJobFinished(jobMission);

        Debug.Log("[CLIENT] Job Completed " + jobMission, gameObject);

        if (playerControllerUnlocker)
        {
            playerControllerUnlocker.PromptJobCompleted();
        }
    }

    /// <summary>
    /// Same sequence as ClientJobCompleted but with the failure prompt; it also returns quietly
    /// when networkObject is null.
    /// </summary>
    public void ClientJobFailed(JobMission jobMission)
    {
        if (networkObject == null || !networkObject.IsOwner())
            return;

        activeJob = null;

        OnClientActiveJobFinished(jobMission);

        if (playerControllerUnlocker)
        {
            playerControllerUnlocker.PromptJobFailed();
        }
    }

    /// <summary>
    /// The timestep is read first, and a stale message returns before its boolean is read. Example:
    /// timesteps 10 then 8 arrive, so 8 is ignored and the value from 10 stays.
    /// </summary>
    private void ServerAllowedJob(HawkNetReader reader, HawkRPCInfo info)
    { 
        ulong timestep = reader.ReadUInt64();

        if (serverAllowedJobTimestep >= timestep)
            return;

        serverAllowedJobTimestep = timestep;

        bIsAllowedJobs = reader.ReadBoolean();
    }

    private void ServerRequestQuitJob(HawkNetReader reader, HawkRPCInfo info)
    {
        if (info.sender != networkObject.GetOwner())
            return;

        if (activeJob && playerController)
        {
            activeJob.ServerShowRequestQuit(playerController);
        }
    }

    /// <summary>
    /// The server returns because it assigned the vehicle itself. The payload is a boolean followed
    /// by an id only when it is true, matching what SetPersonalVehicle sends.
    /// </summary>
    private void ClientSetPersonalVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        if (clientWaitPersonalVehicle != null)
        {
            StopCoroutine(clientWaitPersonalVehicle);
            clientWaitPersonalVehicle = null;
        }

        bool bIsAssigned = reader.ReadBoolean();

        if (bIsAssigned)
        {
            uint id = reader.ReadUInt32();
            
            // The vehicle may not exist on this client yet, so the coroutine calls
            // SetPersonalVehicle once an object with that id becomes available.
            clientWaitPersonalVehicle = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerVehicle>(id, SetPersonalVehicle));
        }
        else
        {
            SetPersonalVehicle(null);
        }
    }

    private void ClientUpdateMoney(HawkNetReader reader, HawkRPCInfo info)
    {
        // Guards against the server applying the delta a second time; on the client, UpdateMoney
        // does not resend because the client is not the server.
        if (networkObject.IsServer())
            return;

        int amount = reader.ReadInt32();

        UpdateMoney(amount);
    }

    /// <summary>
    /// Only the first block and the last unblock change state and send an RPC. Example: A blocks
    /// (count 1, sends false); B blocks (count 2, silent); A unblocks (count 1, silent); B unblocks
    /// (count 0, sends true).
    /// </summary>
    public void OwnerSetIsAllowedJob(object handle, bool bAllowedJob)
    {
        if (networkObject == null || !networkObject.IsOwner())
            return;

        if (bAllowedJob)
        {
            notAllowedJobsHandles.Remove(handle);
            if (notAllowedJobsHandles.Count != 0)
                return;
        }
        else
        { 
            notAllowedJobsHandles.Add(handle);
            if (notAllowedJobsHandles.Count != 1)
                return;
        }

        bIsAllowedJobs = bAllowedJob;
        // Sending the current timestep lets the server discard this message if a newer one has
        // already arrived.
        networkObject.SendRPC(RPC_SERVER_ALLOWED_JOB, RPCRecievers.Server, HawkNetworkManager.DefaultInstance.GetTimestep(), bAllowedJob);
    }

    public void SetPersonalVehicle(PlayerVehicle _personalVehicle)
    {
        if(networkObject == null || !playerController)
            return;

        // Only the server destroys the previous vehicle, after evacuating its occupants, before
        // replacing the reference.
        if (networkObject.IsServer() && personalVehicle)
        {
            personalVehicle.EvacuateAll();

            VanishComponent.VanishAndDestroy(personalVehicle.gameObject);
        }

        personalVehicle = _personalVehicle;

        if (personalVehicle)
        {
            if(networkObject.IsServer())
            { 
                personalVehicle.SetIsPersonalVehicle(true);
            }

            // Only the owner adds the minimap icon and applies saved customization, because both
            // depend on this player's own view and save data.
            if (networkObject.IsOwner())
            {
                if (personalVehicleMinimapIcon)
                {
                    MinimapIcon icon = personalVehicle.gameObject.AddComponent<MinimapIcon>();

                    if (icon)
                    {
                        icon.SetAlwaysDirty(true);
                        icon.SetIcon(personalVehicleMinimapIcon, MinimapCategory.Player);
                        icon.SetInfoData(personalVehicleMinimapInfo);
                        icon.SetClampToMinimap(true);
                        // HideAll followed by Show limits the icon to this player's minimap.
                        icon.HideAll();
                        icon.Show(playerController);
                    }
                }

                PlayerVehicleCustomizeBase vehicleCustomize = personalVehicle.GetVehicleCustomize();

                if (vehicleCustomize)
                { 
                    SavePlayerPersistentData db = playerController.GetPlayerPersistentData();

                    if(db != null)
                    {
                        PlayerVehiclesData vehiclesData = db.VehiclesData;

                        if (vehiclesData != null)
                        {
                            // Customization comes from the save entry unlocked for this vehicle;
                            // if there is no such entry, the vehicle keeps its current look.
                            VehicleData vehicleData = vehiclesData.GetUnlockedData(personalVehicle);

                            if (vehicleData != null)
                            {
                                vehicleCustomize.ImportVehicleCustomizeData(vehicleData.CustomizeData);
                            }
                        }
                    }
                }
            }
        }

        // The owner learns of the change only through this RPC, and a host that owns the player
        // needs no message.
        if(networkObject.IsServer() && !networkObject.IsOwner())
        {
            if (_personalVehicle)
            {
                networkObject.SendRPC(RPC_CLIENT_SET_PERSONAL_VEHICLE, RPCRecievers.Owner, _personalVehicle != null, _personalVehicle.networkObject.GetNetworkID());
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_SET_PERSONAL_VEHICLE, RPCRecievers.Owner, _personalVehicle != null);
            }
        }
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    /// <summary>
    /// Returns false while the player is on a job, while any handle blocks jobs, or while the
    /// entered enter/exit action is locked for this player.
    /// </summary>
    public bool CanWork()
    { 
        if(IsAlreadyOnAJob() || !IsAllowedJobs())
            return false;

        if (playerController)
        { 
            PlayerControllerInteractor pci = playerController.GetPlayerControllerInteractor();

            if (pci)
            { 
                ActionEnterExitInteract aei = pci.GetEnteredAction() as ActionEnterExitInteract;

                if (aei != null && aei.IsLocked(playerController))
                    return false;
            }
        }

        return true;
    }

    public bool IsAlreadyOnAJob() { return activeJob != null; }
    public bool IsAllowedJobs() { return bIsAllowedJobs; }

    public JobMission GetActiveJob() { return activeJob; }

    public PlayerVehicle GetPersonalVehicle() { return personalVehicle; }

    public virtual int GetLocalMoney()
    { 
        // Returns 0 until the persistent data has loaded.
        if(persistentData == null)
            return 0;

        return persistentData.MiscData.money;
    }
}
