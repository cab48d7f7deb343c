/*
 * Hands out job missions from a shuffled rotation of prefabs, spawning each job as a network
 * object on the server for the starting player plus nearby eligible players. A client asks for a
 * job through RequestJob, or the server sees the player enter the start trigger. The server checks
 * ownership and whether the player can work, then sends the job info UI to that player's owner.
 * The UI's accept callback sends back either a preferred job from the client's local queue or a
 * request for the server's next queued job. Server start and finish callbacks can hold a lock that
 * blocks further dispensing while one job runs.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Random = UnityEngine.Random;

[DisallowMultipleComponent]
public abstract class JobDispensor<T> : JobDispensorBehaviour where T : JobMission
{
    /// <summary>
    /// Maximum distance, in world units as measured by Vector3.Distance, between the starting
    /// player and another player for that player to join the same job; a player exactly 50 away is
    /// included.
    /// </summary>
    private const float JobStartRadius = 50.0f;

    /// <summary>
    /// RPC ids filled in by RegisterRPCs and passed to the SendRPC calls in this class.
    /// </summary>
    private byte RPC_CLIENT_SHOW_JOB_INFO_UI;
    private byte RPC_SERVER_CLIENT_ACCEPT_JOB;
    private byte RPC_SERVER_REQUEST_JOB;

    /// <summary>
    /// Server-side rotation of prefabs; GetNextAvaliableJobPrefab takes from the front and
    /// reshuffles when it runs dry.
    /// </summary>
    private List<T> jobQueue = new();
    /// <summary>
    /// Prefabs this client prefers to be given next; only the first entry is sent when accepting a
    /// job, and accepting does not remove it.
    /// </summary>
    private List<T> localJobQueue = new();
    /// <summary>
    /// Handle object for the base class's block list, kept apart from the this handle used by
    /// subclasses so releasing one block does not lift the other.
    /// </summary>
    private object oneInstanceLock = new();

    [SerializeField]
    protected T[] jobMissionPrefabs;

    [SerializeField]
    protected PlayerTriggerEvent jobStartEvent;

    [SerializeField]
    private WobblyPlayerCharacterTrigger overrideStartTrigger;

    /// <summary>
    /// When set, a running job blocks further dispensing through oneInstanceLock until it finishes.
    /// </summary>
    [SerializeField]
    private bool bOnlyAllowOneInstance;

    /// <summary>
    /// Addressable UI shown instead of the default job canvas when its runtime key is valid.
    /// </summary>
    [SerializeField]
    private AssetReference jobUIPrefab;

    protected override void Awake()
    {
        base.Awake();

        // Without a start event, entering the area does not open the job UI.
        if (jobStartEvent)
        {
            jobStartEvent.onPlayerEntered.AddListener(OnJobTriggerEnter);
            jobStartEvent.onPlayerExited.AddListener(OnJobTriggerExit);
        }

        // Fills the queue so the first request already has a job to take.
        ShuffleJob();
    }

    /// <summary>
    /// Refills jobQueue from the serialized prefabs in random order: each index i is swapped with a
    /// random slot anywhere in the list, since Random.Range with int arguments excludes the upper
    /// bound. When previousJob is given, its first occurrence is moved to the back, so the job just
    /// handed out cannot come first in the new round. Example: prefabs shuffled to C, A, B with
    /// previousJob C end up as A, B, C.
    /// </summary>
    private void ShuffleJob(T previousJob = null)
    {
        jobQueue.Clear();
        jobQueue.AddRange(jobMissionPrefabs);

        // Shuffle the jobs
        for (int i = 0; i < jobQueue.Count; i++)
        {
            int shuffelIndex = Random.Range(0, jobQueue.Count);
            T temp = jobQueue[shuffelIndex];
            jobQueue[shuffelIndex] = jobQueue[i];
            jobQueue[i] = temp;
        }

        // start new queue with last job from previous queue
        if (previousJob)
        {
            jobQueue.Remove(previousJob);
            jobQueue.Add(previousJob);

        }
    }

    #region JobDispensorBehaviour Implementation

    /// <summary>
    /// The base registrations run first; each RegisterRPC call returns the byte id kept in the
    /// matching field.
    /// </summary>
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SHOW_JOB_INFO_UI = networkObject.RegisterRPC(ClientShowJobInfoUI);
        RPC_SERVER_CLIENT_ACCEPT_JOB = networkObject.RegisterRPC(ServerClientAcceptJob);
        RPC_SERVER_REQUEST_JOB = networkObject.RegisterRPC(ServerRequestJob);
    }

    /// <summary>
    /// Spawns a networked copy of the prefab and reports it through onComplete. Clients, a null
    /// prefab, a failed spawn and a spawned behaviour that is not a T (the as cast yields null) all
    /// report null.
    /// </summary>
    private void CreateJobInstance(JobMission jobMissionPrefab, Action<JobMission> onComplete)
    {
        if (!networkObject.IsServer())
        {
            onComplete?.Invoke(null);
            return;
        }

        if (jobMissionPrefab)
        {
            // Create a new instance of the prefab and give it to the player
            NetworkPrefab.SpawnNetworkPrefab(jobMissionPrefab.gameObject, delegate (HawkNetworkBehaviour jobNetworkBehaviour)
            {
                if (jobNetworkBehaviour != null)
                {
                    // New prefab setup
                    onComplete?.Invoke(jobNetworkBehaviour as T);
                }
                else
                {
                    onComplete?.Invoke(null);
                }
            }, null, null, null, false, false, false, true);
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }

    /// <summary>
    /// Besides the base bookkeeping, takes oneInstanceLock when only one instance is allowed;
    /// OnServerJobFinished releases the same handle.
    /// </summary>
    public override void OnServerJobStarted(JobMission job)
    {
        base.OnServerJobStarted(job);

        if (bOnlyAllowOneInstance)
        {
            SetServerAllowedDispenseJob(oneInstanceLock, false);
        }
    }

    public override void OnServerJobFinished(JobMission job)
    {
        base.OnServerJobFinished(job);

        if (bOnlyAllowOneInstance)
        {
            SetServerAllowedDispenseJob(oneInstanceLock, true);
        }
    }

    public override void OnClientJobFinished(JobMission job, PlayerController playerController)
    {
        base.OnClientJobFinished(job, playerController);
    }

    /// <summary>
    /// Prefabs that are not of type T are ignored. The same prefab can be added more than once, and
    /// RemoveLocalNextJob removes one occurrence at a time.
    /// </summary>
    public override void AddLocalNextJob(JobMission prefab)
    {
        T job = prefab as T;
        if (job)
        {
            localJobQueue.Add(job);
        }
    }

    public override void RemoveLocalNextJob(JobMission prefab)
    {
        T job = prefab as T;
        if (job)
        {
            localJobQueue.Remove(job);
        }
    }

    /// <summary>
    /// Server entry point that starts the next queued job for a player. Clients, a missing player,
    /// a dispensor blocked on the server, a player who cannot work or lacks a transform, and an
    /// empty queue all report null to onStarted. The queue is popped here, before the nearby
    /// players are gathered.
    /// </summary>
    public override void StartJob(PlayerController playerController, Action<JobMission> onStarted)
    {
        if (!playerController || !networkObject.IsServer() || !IsServerAllowedDispenseJob())
        {
            onStarted?.Invoke(null);
            return;
        }

        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment &&
            playerControllerEmployment.CanWork() &&
            playerController.GetPlayerTransform())
        {
            // Calls the virtual getter, so a subclass override can return a job from outside the
            // queue.
            JobMission nextJobPrefab = (JobMission)GetNextAvaliableJobPrefab();
            if (nextJobPrefab)
            {
                StartJob(nextJobPrefab, onStarted, playerController);
                return;
            }
        }

        onStarted?.Invoke(null);
    }

    /// <summary>
    /// Collects the players for a job: the starting player first, then each other player within
    /// JobStartRadius whose IPlayerCharacterAllowedJob components all allow this prefab. Candidates
    /// come from the override trigger's overlap when one is set, otherwise from every player
    /// character in the game. Example: with players 10 and 60 units away, only the first joins. The
    /// list then goes to the public overload, which filters by CanWork again.
    /// </summary>
    private void StartJob(JobMission jobMissionPrefab, Action<JobMission> onStarted, PlayerController startController)
    {
        PlayerControllerEmployment playerControllerEmployment = startController.GetPlayerControllerEmployment();
        if (playerControllerEmployment &&
            playerControllerEmployment.CanWork() &&
            startController.GetPlayerTransform() &&
            jobMissionPrefab)
        {
            Transform startControllerTransform = startController.GetPlayerTransform();

            List<PlayerController> playerControllers = new()
            {
                startController
            };

            List<PlayerCharacter> nearbyCharacters = null;
            if (overrideStartTrigger)
            {
                nearbyCharacters = overrideStartTrigger.GetOverlappingPlayers();
            }
            else
            {
                nearbyCharacters = UnitySingleton<GameInstance>.Instance.GetPlayerCharacters();
            }

            if (nearbyCharacters != null)
            {
                for (int i = 0; i < nearbyCharacters.Count; i++)
                {
                    PlayerCharacter nearbyCharacter = nearbyCharacters[i];
                    if (nearbyCharacter)
                    {
                        PlayerController nearbyPlayerController = nearbyCharacter.GetPlayerController();
                        // The starting player is already in the list, so it is skipped here to
                        // avoid a duplicate.
                        if (nearbyPlayerController != startController)
                        {
                            Transform nearbyPlayerTransform = nearbyPlayerController.GetPlayerTransform();
                            if (nearbyPlayerTransform && Vector3.Distance(nearbyPlayerTransform.position, startControllerTransform.position) <= JobStartRadius)
                            {
                                IPlayerCharacterAllowedJob[] allowedJobs = nearbyCharacter.GetComponentsInChildren<IPlayerCharacterAllowedJob>();
                                // A character with no such components is allowed; a single refusal
                                // leaves it out.
                                bool bCanStartJob = true;
                                foreach (var allowedJob in allowedJobs)
                                {
                                    if (!allowedJob.IsAllowedJob(nearbyPlayerController, this, jobMissionPrefab))
                                    {
                                        bCanStartJob = false;
                                        break;
                                    }
                                }

                                if (bCanStartJob)
                                {
                                    playerControllers.Add(nearbyPlayerController);
                                }
                            }
                        }
                    }
                }
            }

            StartJob(jobMissionPrefab, onStarted, playerControllers.ToArray());
        }
        else
        {
            onStarted?.Invoke(null);
        }
    }

    /// <summary>
    /// Spawns the prefab and starts it for every listed player who can work. The job instance
    /// receives this dispensor and its players before onStarted gets the instance. When no player
    /// can work, the dispensor has no prefab array, or the spawn yields nothing, onStarted receives
    /// null.
    /// </summary>
    public override void StartJob(JobMission jobMissionPrefab, Action<JobMission> onStarted, params PlayerController[] players)
    {
        if (jobMissionPrefabs == null ||
            players == null ||
            players.Length == 0)
        {
            onStarted?.Invoke(null);
            return;
        }

        List<PlayerController> playerControllers = new List<PlayerController>(players.Length);

        foreach (PlayerController playerController in players)
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment &&
                playerControllerEmployment.CanWork())
            {
                playerControllers.Add(playerController);
            }
        }

        if (playerControllers.Count > 0)
        {
            CreateJobInstance(jobMissionPrefab, jobMissionInstance =>
            {

                if (jobMissionInstance)
                {
                    // New prefab setup
                    jobMissionInstance.StartJob(this, playerControllers);
                }

                onStarted?.Invoke(jobMissionInstance);
            });
        }
        else
        {
            onStarted?.Invoke(null);
        }
    }

    #endregion

    #region Client/Server Communication

    /// <summary>
    /// Client side of the request: only the local player's controller sends its network id to the
    /// server, which checks ownership in ServerRequestJob before showing the job UI.
    /// </summary>
    public override void RequestJob(PlayerController playerController)
    {
        if (networkObject == null)
        {
            return;
        }

        if (playerController && playerController.IsLocal())
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_JOB, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// Server-only trigger handler; a player who can work gets the job UI on their own client, the
    /// same result as RequestJob.
    /// </summary>
    private void OnJobTriggerEnter(PlayerCharacter playerCharacter)
    {
        if (networkObject == null ||
            !networkObject.IsServer() || 
            !playerCharacter)
        {
            return;
        }

        PlayerController playerController = playerCharacter.GetPlayerController();
        if (playerController)
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment && playerControllerEmployment.CanWork())
            {
                ServerShowJobInfoUI(playerController);
            }
        }
    }

    private void OnJobTriggerExit(PlayerCharacter playerCharacter)
    {
        if (networkObject == null ||
            !networkObject.IsServer() ||
            !playerCharacter)
        {
            return;
        }
    }

    /// <summary>
    /// Sends the show-UI RPC only to the connection that owns the player controller, with its
    /// network id so the receiver can find it.
    /// </summary>
    private void ServerShowJobInfoUI(PlayerController playerController)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        if (!playerController)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SHOW_JOB_INFO_UI, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    /// <summary>
    /// Accept callback handed to the job UI. Sends the first preferred prefab's asset id, or
    /// Guid.Empty when the local queue is empty, which tells the server to use its own queue. If
    /// the first entry is a destroyed object, nothing is sent. The write order, asset id then
    /// network id, must match the reads in ServerClientAcceptJob.
    /// </summary>
    private void ClientAcceptJob(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }

        if(localJobQueue.Count > 0)
        {
            T nextLocalJob = localJobQueue[0];
            if (nextLocalJob)
            {
                networkObject.SendRPC(RPC_SERVER_CLIENT_ACCEPT_JOB, RPCRecievers.Server, nextLocalJob.GetAssetId(), playerController.networkObject.GetNetworkID());
            }
        }
        else
        {
            networkObject.SendRPC(RPC_SERVER_CLIENT_ACCEPT_JOB, RPCRecievers.Server, Guid.Empty, playerController.networkObject.GetNetworkID());
        }
    }


    /// <summary>
    /// Rejects requests naming a controller the sender does not own, so a client can only ask for
    /// its own player.
    /// </summary>
    private void ServerRequestJob(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerControllerNetworkID = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment &&  playerControllerEmployment.CanWork())
            {
                ServerShowJobInfoUI(playerController);
            }
        }
    }


    /// <summary>
    /// Shows the addressable job UI through PlayerControllerUI when jobUIPrefab has a valid key,
    /// otherwise the default canvas; either way ClientAcceptJob is the accept callback. Nothing
    /// shows without PlayerBasedUI, even on the addressable path.
    /// </summary>
    private void ClientShowJobInfoUI(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerControllerNetworkID = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                if (jobUIPrefab != null && jobUIPrefab.RuntimeKeyIsValid())
                {
                    PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();

                    if (playerControllerUI)
                    {
                        playerControllerUI.ShowJobInfo(this, jobUIPrefab, ClientAcceptJob, null);
                    }

                }
                else
                {

                    UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
                    jobCanvas?.ShowJobInfoUI(this, ClientAcceptJob, null);
                    
                }
            }
        }
    }

    /// <summary>
    /// Server handler for an accepted job. After the ownership check, a non-empty Guid is resolved
    /// to an asset reference and loaded. The loaded prefab is started, and the asset is released
    /// once onStarted fires, including when the start fails. The asset is released at once if the
    /// prefab is not a T or dispensing is blocked when the load finishes. An empty Guid starts the
    /// next job from the server queue instead; a job chosen by Guid leaves jobQueue untouched.
    /// </summary>
    private void ServerClientAcceptJob(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        Guid jobGuid = reader.ReadGUID();
        uint playerControllerNetworkID = reader.ReadUInt32();

        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID<PlayerController>(playerControllerNetworkID);
        if (controller && controller.networkObject.GetOwner() == info.sender)
        {
            if (jobGuid != Guid.Empty)
            {
                AssetReference jobAssetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(jobGuid);
                if (jobAssetReference != null)
                {
                    AddressablesManager.LoadAssetAsync_Fix(jobAssetReference, loadedReference =>
                    {
                        T jobMission = loadedReference is GameObject jobObject ? jobObject.GetComponent<T>() : null;
                        if (!jobMission || !IsServerAllowedDispenseJob())
                        {
                            AddressablesManager.ReleaseAssetAsync_Fix(jobAssetReference);
                            return;
                        }
                        // Resolves to the private overload, since a single controller matches it
                        // without params expansion, so nearby players are gathered just as on the
                        // queue path.
                        StartJob(jobMission, _ =>
                        {
                            AddressablesManager.ReleaseAssetAsync_Fix(jobAssetReference);
                        }, controller);
                    });
                }
            }
            else
            {
                this.StartJob(controller, null);
            }
        }

    }

    /// <summary>
    /// Called when a JobDispensor needs the next JobMission in order.
    /// </summary>
    protected virtual T GetNextAvaliableJobPrefab(bool bPop = true)
    {
        T jobMissionPrefab = default;

        // With bPop false the front is only peeked. When popping empties the queue, it is refilled
        // at once with the popped job placed last. Example: after A, B, C are handed out, the next
        // round might be B, A, C but cannot start with C unless C is the only prefab. An empty
        // prefab array returns null.
        if (jobQueue.Count > 0)
        {
            jobMissionPrefab = jobQueue[0];
            if (bPop)
            {
                jobQueue.RemoveAt(0);

                // no more jobs in queue, shuffle once more
                if (jobQueue.Count == 0)
                {
                    ShuffleJob(jobMissionPrefab);
                }
            }
        }

        return jobMissionPrefab;
    }

    /// <summary>
    /// Returns the serialized array itself rather than a copy, so changes made through it reach
    /// later reshuffles.
    /// </summary>
    public override JobMission[] GetAllJobMissions()
    {
        return jobMissionPrefabs;
    }

    #endregion
}
