/*
 * Base for behaviours that sit beside a JobMission on the same GameObject. Awake finds the
 * JobMission and hooks NetworkStart and RegisterCustomRPCs into its callbacks. While the component
 * is enabled, its virtual server and client hooks are subscribed to the mission's events.
 * Subclasses override those hooks and call base, so that controllersOnJob (server) and
 * localControllers (client) stay in step. networkObject remains null until NetworkStart runs.
 * Helper methods walk from a player to its PlayerBasedUI and job canvases, and return null at the
 * first missing link.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class JobMissionComponent : MonoBehaviour
{
    /// <summary>
    /// An override must call base; otherwise no callbacks are registered and jobMission stays null.
    /// </summary>
    protected virtual void Awake()
    {
        networkManager = HawkNetworkManager.DefaultInstance;
        jobMission = GetComponent<JobMission>();
        if (jobMission) {
            jobMission.networkStart.AddCallback(NetworkStart);
            jobMission.registerRPCs.AddCallback(RegisterCustomRPCs);
        }
        else {
            // With no JobMission, jobMission stays null, OnEnable and OnDisable skip the event
            // wiring, and GetJobStartedTimestep returns 0.
            Debug.LogError($"{GetType()} requires a JobMission Component!", gameObject);
        }
    }

    protected virtual void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected virtual void Start()
    {
    }

    /// <summary>
    /// Unity runs Awake before OnEnable, so jobMission is already set here. Subscribing here and
    /// removing the same handlers in OnDisable means a disabled component gets no events and a
    /// re-enabled one is not subscribed twice.
    /// </summary>
    protected virtual void OnEnable()
    {
        if (jobMission) {
            jobMission.onServerJobCompleted += OnServerJobCompleted;
            jobMission.onServerJobFailed += OnServerJobFailed;
            jobMission.onServerJobStarted += OnServerJobStarted;
            jobMission.onServerJobFinished += OnServerJobFinished;
            jobMission.onServerUpdate += OnServerUpdate;
            jobMission.onServerJobStarted_Player += OnServerJobStarted_Player;
            jobMission.onServerJobFinished_Player += OnServerJobFinished_Player;
            jobMission.onClientJobCompleted += OnClientJobCompleted;
            jobMission.onClientJobFailed += OnClientJobFailed;
            jobMission.onClientJobStarted += OnClientJobStarted;
            jobMission.onClientJobFinished += OnClientJobFinished;
            jobMission.onClientUpdate += OnClientUpdate;
        }
    }

    protected virtual void OnDisable()
    {
        if (jobMission) {
            jobMission.onServerJobCompleted -= OnServerJobCompleted;
            jobMission.onServerJobFailed -= OnServerJobFailed;
            jobMission.onServerJobStarted -= OnServerJobStarted;
            jobMission.onServerJobFinished -= OnServerJobFinished;
            jobMission.onServerUpdate -= OnServerUpdate;
            jobMission.onServerJobStarted_Player -= OnServerJobStarted_Player;
            jobMission.onServerJobFinished_Player -= OnServerJobFinished_Player;
            jobMission.onClientJobCompleted -= OnClientJobCompleted;
            jobMission.onClientJobFailed -= OnClientJobFailed;
            jobMission.onClientJobStarted -= OnClientJobStarted;
            jobMission.onClientJobFinished -= OnClientJobFinished;
            jobMission.onClientUpdate -= OnClientUpdate;
        }
    }

    protected virtual void Update()
    {

    }

    protected virtual void FixedUpdate()
    {

    }

    //Server Only-------//
    protected virtual void OnServerJobCompleted()
    {

    }

    protected virtual void OnServerJobStarted()
    {

    }

    protected virtual void OnServerJobFailed()
    {

    }

    protected virtual void OnServerJobFinished()
    {

    }

    /// <summary>
    /// List.Add does not check for duplicates, and the matching Remove drops only the first match.
    /// </summary>
    protected virtual void OnServerJobStarted_Player(PlayerController playerController)
    {
        controllersOnJob.Add(playerController);
    }

    protected virtual void OnServerJobFinished_Player(PlayerController playerController)
    {
        controllersOnJob.Remove(playerController);
    }

    protected virtual void OnServerUpdate()
    {

    }
    //-------------------//


    // ------ Client Only

    protected virtual void OnClientJobCompleted(PlayerController playerController)
    {

    }
    protected virtual void OnClientJobStarted(PlayerController playerController)
    {
        localControllers.Add(playerController);
    }

    protected virtual void OnClientJobFailed(PlayerController playerController)
    {

    }

    protected virtual void OnClientJobFinished(PlayerController playerController)
    {
        localControllers.Remove(playerController);
    }

    protected virtual void OnClientUpdate()
    {

    }

    protected virtual void OnDestroy()
    {

    }

    /// <summary>
    /// Returns 0 when there is no JobMission; otherwise it passes on the mission's start timestep.
    /// </summary>
    public ulong GetJobStartedTimestep()
    {
        if (!jobMission) {
            return 0;
        }

        return jobMission.GetJobStartedTimeStep();
    }

    /// <summary>
    /// Returns null when the player or its PlayerBasedUI is missing.
    /// </summary>
    public UIPlayerBasedJobCanvas GetUIJobCanvas(PlayerController playerController)
    {
        if (playerController) {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI) {
                return playerBasedUI.GetUIJobCanvas();
            }
        }

        return null;
    }

    /// <summary>
    /// Builds on GetUIJobCanvas and returns null if either canvas in the chain is missing.
    /// </summary>
    public UIJobComponentCanvas GetUIJobComponentCanvas(PlayerController playerController)
    {
        UIPlayerBasedJobCanvas playerBasedJobCanvas = GetUIJobCanvas(playerController);
        if (playerBasedJobCanvas) {
            UIJobComponentCanvas jobCanvas = playerBasedJobCanvas.GetUIJobComponentCanvas();
            if (jobCanvas) {
                return jobCanvas;
            }
        }

        return null;
    }

    protected HawkNetworkObject networkObject = null;
    protected JobMission jobMission = null;
    protected HawkNetworkManager networkManager = null;

    /// <summary>
    /// Server-side list of players currently on the job, kept by the _Player server hooks.
    /// </summary>
    protected List<PlayerController> controllersOnJob = new List<PlayerController>();
    /// <summary>
    /// Client-side list of players, kept by OnClientJobStarted and OnClientJobFinished.
    /// </summary>
    protected List<PlayerController> localControllers = new List<PlayerController>();
}
