/*
 * Runs a networked job mission. The server starts it with a list of players and notifies each
 * player's owner, either by RPC or by calling the client handler directly when the server owns
 * that player. It then ends the job as completed or failed for every remaining player, rewards
 * them on completion, and destroys the network object after a delay. Clients track their own
 * players in a separate list and respond with UI, music, visible elements and employment
 * callbacks. Minimap icons and minimap clamping between job members are pushed from the server to
 * clients, and subclasses supply the job information message.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using HawkNetworking;

public abstract class JobMission : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids returned by RegisterRPC; SendRPC uses them to pick the remote handler, so they only
    /// hold valid values after RegisterRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_JOB_STARTED;
    private byte RPC_CLIENT_JOB_COMPLETED;
    private byte RPC_CLIENT_JOB_INFORMATION;
    private byte RPC_CLIENT_JOB_FAILED;

    /// <summary>
    /// The only RPC that goes from a client to the server, so it is registered without the Owner
    /// validate mask used by the client-bound RPCs.
    /// </summary>
    private byte RPC_SERVER_REQUEST_QUIT_JOB;
    private byte RPC_CLIENT_SHOW_QUIT_JOB_UI;

    private byte RPC_CLIENT_SET_PLAYER_MINIMAP_ICON;
    private byte RPC_CLIENT_SET_PLAYER_CLAMPED_TO_MINIMAP;

    /// <summary>
    /// Server Side Job Complete Events
    /// </summary>
    public Action onServerJobCompleted;
    /// <summary>
    /// Raised once for the whole job, after every player has been through the per-player start,
    /// which raises onServerJobStarted_Player.
    /// </summary>
    public Action onServerJobStarted;
    public Action<PlayerController> onServerJobStarted_Player;
    public Action onServerJobFailed;

    /// <summary>
    /// Raised by ServerJobFinished() after both completion and failure; the _Player variant fires
    /// each time a single player is removed from controllersOnJob.
    /// </summary>
    public Action onServerJobFinished;
    public Action<PlayerController> onServerJobFinished_Player;

    /// <summary>
    /// Invoked every frame from ServerUpdate, but only while the job has started and the component
    /// is enabled.
    /// </summary>
    public Action onServerUpdate;

    /// <summary>
    /// Client Side Job Complete Events
    /// </summary>
    public Action<PlayerController> onClientJobCompleted;
    public Action<PlayerController> onClientJobStarted;
    public Action<PlayerController> onClientJobFailed;
    public Action<PlayerController> onClientJobFinished;

    public Action onClientUpdate;

    /// <summary>
    /// The music played when the job mission has started
    /// </summary>
    [Header("Job Music"), SerializeField] private MusicController music;
    /// <summary>
    /// Passed to both SetJobState and PlayMusic when a local player starts the job.
    /// </summary>
    [SerializeField, Tooltip("To force a music change when the job starts")] private bool musicForce = false;

    /// <summary>
    /// The rewards to give players when completing the job
    /// </summary>
    [Header("Job Rewards"), SerializeField]
    private RewardData[] rewardsOnComplete;

    /// <summary>
    /// Hidden for everyone in Awake, shown per player in OnClientJobStarted, and hidden again per
    /// player in OnClientJobFinished.
    /// </summary>
    [Header("Job Visiblity"), Tooltip("Gameobjects in under this parent won't be visible unless your on the job"), SerializeField]
    private PlayerVisibilityRenderer[] showJobElementsParents;

    /// <summary>
    /// The icon used on the player minimap when on the job
    /// </summary>
    [Header("Player Minimap Icon"), SerializeField]
    private Sprite playerJobMinimapIcon;

    /// <summary>
    /// Set this to false if you want to declare a way for the player to quit the job client side
    /// </summary>
    protected bool bIsAllowedToQuit = true;

    /// <summary>
    /// List of players on the job from the sever
    /// </summary>
    protected List<PlayerController> controllersOnJob = new List<PlayerController>();

    /// <summary>
    /// List of players currently on the job from the client perspective
    /// </summary>
    protected List<PlayerController> localControllersOnJob = new List<PlayerController>();

    /// <summary>
    /// Set on the server at the end of StartJob and on clients in OnClientJobStarted; Update does
    /// nothing until it is true.
    /// </summary>
    protected bool bJobStarted;

    protected JobDispensorBehaviour jobDispensor;

    /// <summary>
    /// Taken from the network time step on the server in StartJob; clients overwrite it with the
    /// value carried by the start RPC.
    /// </summary>
    protected ulong jobStartedTimeStep;

    protected JobMissionObjective objective;
    protected JobMissionArrow arrow;

    /// <summary>
    /// The max amount of players which can be in this job
    /// </summary>
    protected uint maxPlayers = uint.MaxValue;

    /// <summary>
    /// Captured from the first entry of the list passed to StartJob, before that list is reversed.
    /// </summary>
    protected PlayerController initiatorController;

    /// <summary>
    /// Becomes true once Unity reports that the application is quitting.
    /// </summary>
    protected bool bIsApplicationQuit;

    /// <summary>
    /// bJobFinished is only set by ServerJobFinished(). bJobCompleted becomes true on the
    /// completion paths and false on the failure paths, on both server and client.
    /// </summary>
    private bool bJobFinished;
    private bool bJobCompleted;

    /// <summary>
    /// The returned instance is serialized on the server and also used as the deserialization
    /// target on clients, so it must reflect the job's current state.
    /// </summary>
    public abstract IHawkMessage GetJobInformationMessage();

    /// <summary>
    /// Hides the job elements for every player so nothing job-specific is visible before a player
    /// is actually on the job.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        objective = GetComponent<JobMissionObjective>();
        arrow = GetComponent<JobMissionArrow>();

        HideJobElementsForAll();
    }

    /// <summary>
    /// Adds the objective component when the script is reset in the editor, so the GetComponent
    /// call in Awake has something to find.
    /// </summary>
    protected virtual void Reset()
    {
        if (!GetComponent<JobMissionObjective>())
        {
            gameObject.AddComponent<JobMissionObjective>();
        }
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }
    protected override void OnValidate()
    {
        base.OnValidate();
    }
    /// <summary>
    /// Newly connected players are sent the minimap icon state; unsubscribing in OnDisable stops a
    /// disabled job from receiving these calls.
    /// </summary>
    protected virtual void OnEnable()
    {
        WobblyNetworkManager.onServerPlayerConnected += OnServerPlayerConnected;
    }
    protected virtual void OnDisable()
    {
        WobblyNetworkManager.onServerPlayerConnected -= OnServerPlayerConnected;
    }
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_JOB_STARTED = networkObject.RegisterRPC(ClientJobStarted, RPCValidateMask.Owner);
        RPC_CLIENT_JOB_COMPLETED = networkObject.RegisterRPC(ClientJobCompleted, RPCValidateMask.Owner);
        RPC_CLIENT_JOB_INFORMATION = networkObject.RegisterRPC(ClientJobInformation, RPCValidateMask.Owner);
        RPC_CLIENT_JOB_FAILED = networkObject.RegisterRPC(ClientJobFailed, RPCValidateMask.Owner);

        RPC_SERVER_REQUEST_QUIT_JOB = networkObject.RegisterRPC(ServerRequestQuitJob);
        RPC_CLIENT_SHOW_QUIT_JOB_UI = networkObject.RegisterRPC(ClientShowQuitJobUI, RPCValidateMask.Owner);

        RPC_CLIENT_SET_PLAYER_MINIMAP_ICON = networkObject.RegisterRPC(ClientSetPlayerMinimapIcon, RPCValidateMask.Owner);
        RPC_CLIENT_SET_PLAYER_CLAMPED_TO_MINIMAP = networkObject.RegisterRPC(ClientSetPlayerClampedToMinimap, RPCValidateMask.Owner);
    }
    protected virtual void Update()
    {
        // Nothing runs before the network object exists, before the job starts, or after
        // DestroyJob_Internal has disabled the component.
        if (networkObject == null || !bJobStarted || !enabled)
        {
            return;
        }

        // Uses Unity's overloaded bool check to drop destroyed controllers, so players who have
        // left are no longer counted as on the job.
        controllersOnJob.RemoveAll(x => { return !x; });

        if (networkObject.IsServer())
        {
            ServerUpdate();
        }
        else
        {
            ClientUpdate();
        }
    }
    /// <summary>
    /// An empty player list fails the whole job. ServerJobFailed ends in DestroyJob_Internal, which
    /// disables the component, so the failure does not repeat on later frames, although
    /// onServerUpdate still fires on the same frame.
    /// </summary>
    protected virtual void ServerUpdate()
    {
        if (controllersOnJob.Count == 0)
        {
            ServerJobFailed("No Players");
        }

        onServerUpdate?.Invoke();
    }
    protected virtual void ClientUpdate()
    {
        onClientUpdate?.Invoke();
    }

    /// <summary>
    /// Starts the job mission
    /// </summary>
    public virtual void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        // Only the server starts jobs; clients learn about a start through the RPCs that
        // ServerJobStarted(PlayerController) sends.
        if (!networkObject.IsServer())
        {
            return;
        }

        this.jobDispensor = jobDispensor;
        jobStartedTimeStep = HawkNetworkManager.DefaultInstance.GetTimestep();

        // Trims the list down to maxPlayers, keeping the first entries. For example, with 5
        // controllers and maxPlayers 3, RemoveRange(3, 2) keeps indices 0–2. Note that this
        // changes the caller's list.
        if(controllers != null && controllers.Count > maxPlayers)
        {
            controllers.RemoveRange((int)maxPlayers, controllers.Count - (int)maxPlayers);
        }

        if(controllers.Count > 0)
        {
            initiatorController = controllers[0];
        }

        // The caller's list is adopted rather than copied, then reversed. For example, [A,B,C]
        // becomes [C,B,A]; because the per-player loops run from the end, they still visit A
        // first.
        controllersOnJob = controllers;
        controllersOnJob.Reverse();

        // Icons and clamping are sent before any start notification.
        ServerSetMinimapIconToJob(bUseJobMinimapIcon: true);
        ServerSetClampedPlayersToMinimap(true);

        // bJobStarted is set only after setup, so ServerUpdate cannot fail the job partway through
        // StartJob. An empty list is failed right away instead.
        ServerJobStarted();
        ServerSendJobInformation();

        bJobStarted = true;

        if(controllersOnJob.Count == 0)
        {
            ServerJobFailed("No players");
        }
    }

    /// <summary>
    /// Per-player visibility: each PlayerVisibilityRenderer decides what the given player sees, and
    /// entries that are null or destroyed are skipped.
    /// </summary>
    private void ShowJobElements(PlayerController playerController)
    {
        if (showJobElementsParents == null)
        {
            return;
        }

        foreach (var element in showJobElementsParents)
        {
            if (element)
            {
                element.Show(playerController);
            }
        }
    }
    private void HideJobElements(PlayerController playerController)
    {
        if (showJobElementsParents == null)
        {
            return;
        }

        foreach (var element in showJobElementsParents)
        {
            if (element)
            {
                element.Hide(playerController);
            }
        }
    }
    private void HideJobElementsForAll()
    {
        if (showJobElementsParents == null)
        {
            return;
        }

        foreach (var element in showJobElementsParents)
        {
            if (element)
            {
                element.HideAll();
            }
        }
    }

    /// <summary>
    /// The default destroy delay is one second; subclasses can override this to change it.
    /// </summary>
    protected virtual void DestoryJob()
    {
        DestroyJob_Internal(1f);
    }

    /// <summary>
    /// Disables the component before destroying it, so that Update, ServerJobCompleted and
    /// ServerJobFailed all become no-ops during the delay.
    /// </summary>
    protected void DestroyJob_Internal(float seconds)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        enabled = false;
        networkObject.Destroy(seconds);
    }

    /// <summary>
    /// Has the job finished?
    /// </summary>
    public bool HasJobFinished()
    {
        return bJobFinished;
    }

    /// <summary>
    /// Sets whether the job can be quit
    /// </summary>
    /// <param name="bIsAllowedToQuit"></param>
    public void SetIsAllowedToQuit(bool bIsAllowedToQuit)
    {
        this.bIsAllowedToQuit = bIsAllowedToQuit;
    }

    /// <summary>
    /// Can the job be quit?
    /// </summary>
    public bool IsAllowedToQuit()
    {
        return bIsAllowedToQuit;
    }

    /// <summary>
    /// Returns true if the player controller is on this job
    /// </summary>
    public bool IsControllerOnJob(PlayerController playerController)
    {
        // Checks the server-side list, which only StartJob fills; StartJob returns early on
        // non-server instances.
        return controllersOnJob.Contains(playerController);
    }

    public JobDispensorBehaviour GetJobDispensor()
    {
        return jobDispensor;
    }

    public T GetJobDispensor<T>() where T : JobDispensorBehaviour
    {
        // The cast throws if the dispensor is not actually of type T.
        return (T)jobDispensor;
    }

    /// <summary>
    /// Gets the maximum players to join this job
    /// </summary>
    public uint GetMaxPlayers()
    {
        return maxPlayers;
    }

    /// <summary>
    /// Sets the max players which can join this job
    /// </summary>
    public void SetMaxPlayers(uint maxPlayers)
    {
        this.maxPlayers = maxPlayers;
    }

    /// <summary>
    /// Returns true if the job has started
    /// </summary>
    public bool IsJobStarted()
    {
        return bJobStarted;
    }
    /// <summary>
    /// List of players currently on the job
    /// </summary>
    public List<PlayerController> GetControllersOnJob()
    {
        // Returns the live list, so callers that modify it also change who is on the job.
        return controllersOnJob;
    }
    /// <summary>
    /// List of players currently on the job from the clients perspective
    /// </summary>
    public List<PlayerController> GetLocalControllersOnJob()
    {
        return localControllersOnJob;
    }
    /// <summary>
    /// Time the job started
    /// </summary>
    public ulong GetJobStartedTimeStep()
    {
        return jobStartedTimeStep;
    }

    /// <summary>
    /// Runs backwards and skips destroyed entries, which lets the expression remove the current
    /// player (for example through QuitJob) without skipping anyone.
    /// </summary>
    public void IterateControllersOnJob(Action<PlayerController> expression)
    {
        for(int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            if (controllersOnJob[i])
            {
                expression(controllersOnJob[i]);
            }
        }
    }

    /// <summary>
    /// Notifies the client with RPC that they can quit the job
    /// </summary>
    public void ServerShowRequestQuit(PlayerController playerController)
    {
        // The quit prompt goes to the player's owning connection, along with the player's network
        // id so the client can find the controller.
        if (!networkObject.IsServer() || !IsAllowedToQuit())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SHOW_QUIT_JOB_UI, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }
    /// <summary>
    /// Client can request to quit the job
    /// </summary>
    public void QuitJob(PlayerController playerController)
    {
        // Unity's destroyed-object check; this can be reached from a UI callback after the job
        // object is gone.
        if (!this)
        {
            return;
        }

        if (!playerController)
        {
            return;
        }

        // On the server, Remove returns false for players who are not on the job, so a repeated
        // quit does nothing. On a client, only the owner can ask to quit, and the server checks
        // ownership again.
        if (networkObject.IsServer())
        {
            if (controllersOnJob.Remove(playerController))
            {
                OnServerPlayerLeftJob(playerController);
            }
        }
        else
        {
            if (playerController.networkObject.IsOwner())
            {
                networkObject.SendRPC(RPC_SERVER_REQUEST_QUIT_JOB, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
            }
        }
    }

    /// <summary>
    /// Sends the message after a 0.2 second delay; the local coroutine keeps the target controller
    /// for when it runs.
    /// </summary>
    protected void ServerSendJobInformation(PlayerController controller)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        StartCoroutine(ServerSendJobInformationCoroutine());

        IEnumerator ServerSendJobInformationCoroutine()
        {
            yield return new WaitForSeconds(0.2f);

            IHawkMessage message = GetJobInformationMessage();

            // Also checks Equals(null) so that messages which report equality with null are not
            // serialized.
            if (networkObject != null && message != null && !message.Equals(null))
            {
                networkObject.SendRPC(RPC_CLIENT_JOB_INFORMATION, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID(), message.SerializeNonAlloc());
            }
        }
    }

    /// <summary>
    /// Sends the information RPC with only the controller's network id. When ClientJobInformation
    /// handles it on the server from a non-host sender, it responds by calling
    /// ServerSendJobInformation.
    /// </summary>
    protected void ClientRequestJobInformation(PlayerController controller)
    {
        if (networkObject == null || networkObject.IsServer())
        {
            return;
        }

        if(networkObject != null)
        {
            networkObject.SendRPC(RPC_CLIENT_JOB_INFORMATION, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// Queues the delayed information send for every live player on the job.
    /// </summary>
    protected void ServerSendJobInformation()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        for (int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            if(controllersOnJob[i])
            {
                ServerSendJobInformation(controllersOnJob[i]);
            }
        }
    }

    /// <summary>
    /// Executed when the Job starts on the server
    /// </summary>
    public virtual void ServerJobStarted()
    {
        // Without a dispensor, no player is notified and no start event fires. The dispensor is
        // told before any player.
        if (!networkObject.IsServer() || !jobDispensor)
        {
            return;
        }

        jobDispensor.OnServerJobStarted(this);

        for (int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            ServerJobStarted(controllersOnJob[i]);
        }

        onServerJobStarted?.Invoke();
    }

    /// <summary>
    /// Executed when player starts job on the server
    /// </summary>
    public virtual void ServerJobStarted(PlayerController playerController)
    {
        // When the server owns the player, the client handler is called directly. Otherwise the
        // owner receives the time step and the dispensor GUID, which ClientJobStarted uses to find
        // the dispensor.
        if(playerController && jobDispensor)
        {
            if (playerController.networkObject.IsOwner())
            {
                OnClientJobStarted(playerController, jobStartedTimeStep);
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_JOB_STARTED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), jobStartedTimeStep, jobDispensor.GetGUID());
            }

            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                playerControllerEmployment.ServerJobStarted(this);
            }

            onServerJobStarted_Player?.Invoke(playerController);
        }
    }

    /// <summary>
    /// Executed when the Job is completed on the server
    /// </summary>
    public virtual void ServerJobCompleted()
    {
        // Order: dispensor completed, then dispensor finished, then each player, then the event,
        // and finally ServerJobFinished(), which destroys the job.
        if (!networkObject.IsServer() || !enabled)
        {
            return;
        }

        jobDispensor?.OnServerJobCompleted(this);
        jobDispensor?.OnServerJobFinished(this);

        for (int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            ServerJobCompleted(controllersOnJob[i]);
        }

        onServerJobCompleted?.Invoke();

        ServerJobFinished();
    }

    /// <summary>
    /// Executed when the player completes the job on the server
    /// </summary>
    public virtual void ServerJobCompleted(PlayerController playerController)
    {
        // Each reward is handed a one-element array holding this player, so rewards are granted
        // one player at a time.
        if (!enabled)
        {
            return;
        }

        bJobCompleted = true;

        if (playerController)
        {
            PlayerController[] players = new PlayerController[] { playerController };

            if(rewardsOnComplete != null)
            {
                for (int i = 0; i < rewardsOnComplete.Length; i++)
                {
                    var reward = rewardsOnComplete[i];
                    if (reward)
                    {
                        reward.Reward(players);
                    }
                }
            }

            if(playerController.networkObject.IsOwner())
            {
                OnClientJobCompleted(playerController);
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_JOB_COMPLETED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
            }

            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if(playerControllerEmployment)
            {
                playerControllerEmployment.ServerJobCompleted(this);
            }

            // Removes the player from controllersOnJob, which is why the callers loop from the end
            // of the list.
            ServerJobFinished(playerController);
        }
    }

    /// <summary>
    /// Executed when the Job Fails on the Server
    /// </summary>
    public virtual void ServerJobFailed(string failedMessage)
    {
        if (!networkObject.IsServer() || !enabled)
        {
            return;
        }

        // Mirrors ServerJobCompleted: the dispensor is told failed then finished, each player is
        // failed, the event fires, and the job is destroyed.
        bJobCompleted = false;

        jobDispensor?.OnServerJobFailed(this);
        jobDispensor?.OnServerJobFinished(this);

        Debug.Log("Server: Job Failed - " + failedMessage, this.gameObject);

        for (int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            ServerJobFailed(controllersOnJob[i], failedMessage);
        }

        onServerJobFailed?.Invoke();

        ServerJobFinished();
    }
    /// <summary>
    /// Executed when the player fails the job on the server
    /// </summary>
    public virtual void ServerJobFailed(PlayerController playerController, string failedMessage)
    {
        // Used both for whole-job failure and for a single player leaving, in which case the job
        // continues for the others.
        if (playerController)
        {
            if (playerController.networkObject.IsOwner())
            {
                OnClientJobFailed(playerController, failedMessage);
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_JOB_FAILED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), failedMessage);
            }

            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                playerControllerEmployment.ServerJobFailed(this, failedMessage);
            }

            ServerJobFinished(playerController);
        }
    }

    /// <summary>
    /// Clears clamping in both directions. For example, when A leaves [A,B,C], A's owner is told to
    /// unclamp B and C, and then B's and C's owners are each told to unclamp A.
    /// </summary>
    protected virtual void ServerJobFinished(PlayerController playerController)
    {
        controllersOnJob.Remove(playerController);

        onServerJobFinished_Player?.Invoke(playerController);

        ServerSetMinimapIconToJob(playerController, false);
        ServerSetClampedPlayersToMinimap(false, playerController);

        for (int i = 0; i < controllersOnJob.Count; i++)
        {
            PlayerController other = controllersOnJob[i];
            if (other)
            {
                ServerSetClampedPlayerToMinimap(false, other, playerController);
            }
        }
    }
    /// <summary>
    /// Marks the job as finished, runs the subclass hook and the event, then destroys the job.
    /// </summary>
    protected virtual void ServerJobFinished()
    {
        bJobFinished = true;

        OnServerJobFinished();

        onServerJobFinished?.Invoke();

        DestoryJob();
    }

    /// <summary>
    /// Sends one RPC for each ordered pair of distinct players, so 3 players produce 3×2 = 6 RPCs.
    /// </summary>
    private void ServerSetClampedPlayersToMinimap(bool bClampToMinimap)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        List<PlayerController> controllers = GetControllersOnJob();
        for (int i = 0; i < controllers.Count; i++)
        {
            PlayerController controller = controllers[i];
            if (!controller)
            {
                continue;
            }

            for (int j = 0; j < controllers.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }

                PlayerController other = controllers[j];
                ServerSetClampedPlayerToMinimap(bClampToMinimap, controller, other);
            }
        }
    }
    private void ServerSetClampedPlayersToMinimap(bool bClampToMinimap, PlayerController playerController)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        List<PlayerController> controllers = GetControllersOnJob();
        for (int i = 0; i < controllers.Count; i++)
        {
            if (playerController == controllers[i])
            {
                continue;
            }

            ServerSetClampedPlayerToMinimap(bClampToMinimap, playerController, controllers[i]);
        }
    }
    /// <summary>
    /// Sent to theirController's owner. The client then calls
    /// clampController.SetClampOnMinimap(flag, theirController), reading the fields in this order.
    /// </summary>
    private void ServerSetClampedPlayerToMinimap(bool bClampToMinimap, PlayerController theirController, PlayerController clampController)
    {
        if(networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_PLAYER_CLAMPED_TO_MINIMAP, theirController.networkObject.GetOwner(), bClampToMinimap, theirController.networkObject.GetNetworkID(), clampController.networkObject.GetNetworkID());
    }

    /// <summary>
    /// With no target the state is broadcast to all clients; a target sends it only to that
    /// connection, as happens for newly connected players.
    /// </summary>
    private void ServerSetMinimapIconToJob(bool bUseJobMinimapIcon, HawkConnection target = null)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        List<PlayerController> controllers = GetControllersOnJob();

        for (int i = 0; i < controllers.Count; i++)
        {
            PlayerController controller = controllers[i];

            ServerSetMinimapIconToJob(controller, bUseJobMinimapIcon, target);
        }
    }

    private void ServerSetMinimapIconToJob(PlayerController controller, bool bUseJobMinimapIcon, HawkConnection target = null)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (controller)
        {
            if (target != null)
            {
                networkObject.SendRPC(RPC_CLIENT_SET_PLAYER_MINIMAP_ICON, target, bUseJobMinimapIcon, controller.networkObject.GetNetworkID());
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_SET_PLAYER_MINIMAP_ICON, RPCRecievers.All, bUseJobMinimapIcon, controller.networkObject.GetNetworkID());
            }
        }
    }

    /// <summary>
    /// Uses activeInHierarchy as the flag, so an inactive job tells the new player to reset the
    /// icons instead.
    /// </summary>
    private void OnServerPlayerConnected(HawkConnection connection)
    {
        ServerSetMinimapIconToJob(gameObject.activeInHierarchy, connection);
    }

    /// <summary>
    /// The InstanceExists check keeps teardown from touching a music manager that does not exist.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (UnitySingleton<MusicManager>.InstanceExists)
        {
            UnitySingleton<MusicManager>.Instance.StopMusic(this, true);
        }
    }
    protected virtual void OnApplicationQuit()
    {
        bIsApplicationQuit = true;
    }

    /// <summary>
    /// Called when the job has completed or failed on the server
    /// </summary>
    protected virtual void OnServerJobFinished()
    {

    }
    /// <summary>
    /// Called when a player requests to leave the job instantly without completing it on the Server
    /// </summary>
    protected virtual void OnServerPlayerLeftJob(PlayerController playerController)
    {
        // Default leave handling: fail the job for this player only, with a fixed message.
        ServerJobFailed(playerController, "You left the job");
    }

    /// <summary>
    /// Executed on the Client when the job has started on the Server
    /// </summary>
    protected virtual void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        if (!playerController)
        {
            return;
        }

        // A player in a cutscene quits immediately and is never added to localControllersOnJob.
        if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
        {
            QuitJob(playerController);
        }
        else
        {
            localControllersOnJob.Add(playerController);

            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            // Job elements are only shown when the player has an employment component.
            if (playerControllerEmployment)
            {
                ShowJobElements(playerController);
                playerControllerEmployment.ClientJobStarted(this);
            }

            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if(playerBasedUI)
            {
                playerBasedUI.GetUIJobCanvas()?.HideJobInfoUI();
            }
            
            // Restarts the music instance if nothing is playing, then marks the job as active and
            // plays the job music.
            if (music.IsValid())
            {
                if(!UnitySingleton<MusicManager>.Instance.IsMusicPlaying())
                {
                    UnitySingleton<MusicManager>.Instance.RestartMusicInstance();
                }

                UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Active, musicForce);
                UnitySingleton<MusicManager>.Instance.PlayMusic(this, music, musicForce);
            }

            // Lets ClientUpdate run on this client.
            bJobStarted = true;

            if (jobDispensor)
            {
                jobDispensor.OnClientJobStarted(this, playerController);
            }

            onClientJobStarted?.Invoke(playerController);

            // Runs once at start with the message's current contents; it runs again when
            // ClientJobInformation deserializes the server's data, which is sent 0.2 seconds
            // later.
            OnClientJobInformation(playerController);
        }
    }

    /// <summary>
    /// Executed on the Client when the job has failed on the Server
    /// </summary>
    protected virtual void OnClientJobFailed(PlayerController playerController, string failedMessage)
    {
        if (!playerController)
        {
            return;
        }

        bJobCompleted = false;

        Debug.Log("Client: Job Failed - " + failedMessage, this.gameObject);

        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment)
        {
            // Players that never started locally, such as those who quit because of a cutscene, do
            // not get the employment failure callback.
            if (localControllersOnJob.Contains(playerController))
            {
                playerControllerEmployment.ClientJobFailed(this);
            }
        }

        if (UnitySingleton<MusicManager>.Instance)
        {
            UnitySingleton<MusicManager>.GetRawInstance().SetJobState(this, MusicManager.MusicJobState.Failed, false);
            UnitySingleton<MusicManager>.GetRawInstance().StopMusic(this, true);
        }

        if (jobDispensor)
        {
            jobDispensor.OnClientJobFailed(this, playerController);
        }

        onClientJobFailed?.Invoke(playerController);

        OnClientJobFinished(playerController);
    }

    /// <summary>
    /// Executed on the Client when the job has Completed on the Server
    /// </summary>
    protected virtual void OnClientJobCompleted(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }

        bJobCompleted = true;

        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment)
        {
            playerControllerEmployment.ClientJobCompleted(this);
        }

        UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Success, false);
        UnitySingleton<MusicManager>.Instance.StopMusic(this, true);

        if (jobDispensor)
        {
            jobDispensor.OnClientJobCompleted(this, playerController);
        }

        onClientJobCompleted?.Invoke(playerController);

        OnClientJobFinished(playerController);
    }

    /// <summary>
    /// The event fires before the player is removed from localControllersOnJob, so handlers still
    /// see the player in the list.
    /// </summary>
    protected virtual void OnClientJobFinished(PlayerController playerController)
    {
        onClientJobFinished?.Invoke(playerController);

        localControllersOnJob.Remove(playerController);

        UnitySingleton<MusicManager>.Instance.PlayDefault(false);

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
            if (jobCanvas)
            {
                jobCanvas.HideJobRequestQuit();
            }
        }

        if(jobDispensor)
        {
            jobDispensor.OnClientJobFinished(this, playerController);
        }

        HideJobElements(playerController);
    }

    /// <summary>
    /// Executed on the Client when they recieve the job information from the server
    /// </summary>
    protected virtual void OnClientJobInformation(PlayerController playerController)
    {

    }

    /// <summary>
    /// Reads the fields in the same order that ServerSetClampedPlayerToMinimap writes them.
    /// </summary>
    private void ClientSetPlayerClampedToMinimap(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bClampToMinimap = reader.ReadBoolean();
        PlayerController theirController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        PlayerController clampController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        if(theirController && clampController)
        {
            clampController.SetClampOnMinimap(bClampToMinimap, theirController);
        }
    }

    /// <summary>
    /// Resets the icon when the flag is false or when no job icon sprite is assigned.
    /// </summary>
    private void ClientSetPlayerMinimapIcon(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bUseMinimapIcon = reader.ReadBoolean();
        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        if (controller)
        {
            if (bUseMinimapIcon && playerJobMinimapIcon)
            {
                controller.SetMinimapIcon(playerJobMinimapIcon);
            }
            else
            {
                controller.ResetMinimapIcon();
            }
        }
    }

    /// <summary>
    /// Acts only when quitting is allowed and the sender owns the named player, so one connection
    /// cannot remove another's player.
    /// </summary>
    private void ServerRequestQuitJob(HawkNetReader reader, HawkRPCInfo info)
    {
        if (IsAllowedToQuit())
        {
            PlayerController playerController = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());

            if (playerController && playerController.networkObject.GetOwner() == info.sender)
            {
                QuitJob(playerController);
            }
        }
    }

    /// <summary>
    /// The quit button calls QuitJob, which on a client sends the quit request to the server.
    /// </summary>
    private void ClientShowQuitJobUI(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController controller = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());

        if (controller && controller.networkObject.IsOwner())
        {
            PlayerBasedUI playerBasedUI = controller.GetPlayerBasedUI();
            if(playerBasedUI)
            {
                UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
                if (jobCanvas)
                {
                    jobCanvas.ShowJobRequestQuit(QuitJob, null);
                }
            }
        }
    }
    /// <summary>
    /// Reads in send order. The dispensor is resolved before the start handler runs, so
    /// OnClientJobStarted can notify it.
    /// </summary>
    private void ClientJobStarted(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();
        jobStartedTimeStep = reader.ReadUInt64();
        Guid jobDispensorGUID = reader.ReadGUID();

        jobDispensor = UnitySingleton<JobDispensorManager>.Instance.FindJobDispensorByGUID(jobDispensorGUID);

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);

        if (playerController)
        {
            OnClientJobStarted(playerController, jobStartedTimeStep);
        }
    }
    private void ClientJobCompleted(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);

        if (playerController)
        {
            OnClientJobCompleted(playerController);
        }
    }

    private void ClientJobFailed(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();
        string failedMessage = reader.ReadString();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);

        if (playerController)
        {
            OnClientJobFailed(playerController, failedMessage);
        }
    }

    /// <summary>
    /// The same RPC does two jobs: on the server, a non-host sender is treated as a request and
    /// answered; everywhere else the payload is deserialized into the job's message.
    /// </summary>
    private void ClientJobInformation(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        if (controller)
        {
            if(networkObject.IsServer() && !info.sender.IsHost)
            {
                ServerSendJobInformation(controller);
            }
            else
            {
                IHawkMessage message = GetJobInformationMessage();
                if(message != null)
                {
                    // Reads the length-prefixed bytes produced by SerializeNonAlloc on the server.
                    message.Deserialize(reader.ReadBytesAndSize());
                    OnClientJobInformation(controller);
                }
            }
        }
    }

    /// <summary>
    /// Only meaningful once the job has completed or failed; until then it keeps its default of
    /// false.
    /// </summary>
    public bool IsJobCompleted()
    {
        return bJobCompleted;
    }

    protected virtual void OnDrawGizmos()
    {

    }
}
