/*
 * Runs a delivery job in which the server keeps up to three random science packages queued, and
 * players must deliver containers whose package matches the front of the queue. The server never
 * edits the queue list directly. It sends enqueue, dequeue or clear RPCs to all receivers, and
 * each handler changes the local list and then pushes it to every registered whiteboard. A
 * late-joining client asks the server for the whole queue once its network object starts.
 * Whiteboards and the pipe delivery are found by GUID through GUIDComponentManager and linked or
 * unlinked as they are assigned. Each correct delivery raises the delivered count, which decides
 * success when the timer ends and sets the money reward.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

public class ScienceMachineJobMission : JobMission
{
    /// <summary>
    /// Upper bound on queued packages; SystemCoroutine only adds a package while the local queue
    /// holds fewer than this.
    /// </summary>
    private const int MaxSets = 3;
    
    /// <summary>
    /// RPC ids assigned in RegisterRPCs; they stay 0 until that runs, so sends depend on
    /// registration having happened first.
    /// </summary>
    private byte RPC_CLIENT_CLEAR_QUEUE;
    private byte RPC_CLIENT_ENQUEUE_QUEUE;
    private byte RPC_CLIENT_DEQUEUE_QUEUE;
    private byte RPC_CLIENT_SET_QUEUE;
    private byte RPC_SERVER_REQUEST_SCIENCE_PACKAGES;
    private byte RPC_CLIENT_PLAY_SUCCESSUL_DELIVERY;
    private byte RPC_CLIENT_PLAY_FAILED_DELIVERY;

    [SerializeField]
    private int moneyPerDelivered = 10;
    [SerializeField]
    private int deliveredWinState = 5;
    [SerializeField]
    private string whiteboardGUIDStr;
    [SerializeField]
    private string pipeDeliveryGUIDStr;
    [SerializeField]
    [EventRef]
    private string successfulDeliverySound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_CorrectFormula";
    [SerializeField]
    [EventRef]
    private string failedDeliverySound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_IncorrectFormula";
    [SerializeField]
    private LocalizedString objectiveString;

    private List<MountainBaseScienceMachineWhiteboard> whiteboards = new List<MountainBaseScienceMachineWhiteboard>();
    private ScienceWhiteboardQueue whiteboardQueue          = new ScienceWhiteboardQueue();
    private ScienceMachineJobInformation jobInformation     = new ScienceMachineJobInformation();
    private WaitForSeconds waitOneSecond = new WaitForSeconds(1f);
    
    /// <summary>
    /// Set by Guid.TryParse in Awake; if the serialized string does not parse, TryParse writes
    /// Guid.Empty here.
    /// </summary>
    private System.Guid whiteboardGUID = System.Guid.Empty;
    private System.Guid pipeDeliveryGUID = System.Guid.Empty;

    private MountainBasePipeDelivery pipeDelivery;

    private Coroutine systemCoroutine;

    protected override void Awake()
    {
        base.Awake();
           
        System.Guid.TryParse(whiteboardGUIDStr, out whiteboardGUID);
        System.Guid.TryParse(pipeDeliveryGUIDStr, out pipeDeliveryGUID);
        
        // The timer is optional; without it, the job can still complete in OnDelivery once enough
        // deliveries are made.
        JobMissionTimer jobTimer = GetComponent<JobMissionTimer>();
        if (jobTimer)
        {
            jobTimer.onTimerFinishedShouldJobSuccess += OnTimerFinishedShouldJobSuccess;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if(GUIDComponentManager.Instance)
        {
            // Links whiteboards that were assigned before this component was enabled, then
            // registers callbacks for those assigned or unassigned later.
            var whiteboardGUIDs = GUIDComponentManager.Instance.GetGUIDComponents(whiteboardGUID);
            if(whiteboardGUIDs != null)
            {
                for(int i = 0; i < whiteboardGUIDs.Count; i++)
                    OnWhiteboardAssigned(whiteboardGUIDs[i]); 
            }

            GUIDComponentManager.Instance.AddAssignedCallback(whiteboardGUID, OnWhiteboardAssigned);
            GUIDComponentManager.Instance.AddUnassignedCallback(whiteboardGUID, OnWhiteboardUnassigned);

            // Only the first pipe delivery with the GUID is linked now; OnPipeDeliveryAssigned
            // ignores later ones while one is held.
            var pipleDelivery = GUIDComponentManager.Instance.GetFirstGUIDComponent(pipeDeliveryGUID);
            if (pipleDelivery)
            {
                OnPipeDeliveryAssigned(pipleDelivery);
            }

            GUIDComponentManager.Instance.AddAssignedCallback(pipeDeliveryGUID, OnPipeDeliveryAssigned);
        }
    }
    
    protected override void OnDisable()
    {
        base.OnDisable();

        if(UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(whiteboardGUID, OnWhiteboardAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(whiteboardGUID, OnWhiteboardUnassigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(pipeDeliveryGUID, OnPipeDeliveryAssigned);
        }

        // Unsubscribes and forgets the pipe, so OnEnable can link a pipe again and OnDelivery is
        // not called while disabled.
        if(pipeDelivery)
        {
            pipeDelivery.onDelivery -= OnDelivery;
            pipeDelivery = null;
        }
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_QUEUE = networkObject.RegisterRPC(ClientSetSciencePackage);
        RPC_CLIENT_CLEAR_QUEUE = networkObject.RegisterRPC(ClientClearQueue);
        RPC_CLIENT_ENQUEUE_QUEUE = networkObject.RegisterRPC(ClientEnqueueQueue);
        RPC_CLIENT_DEQUEUE_QUEUE = networkObject.RegisterRPC(ClientDequeueQueue);
        RPC_SERVER_REQUEST_SCIENCE_PACKAGES = networkObject.RegisterRPC(ServerRequestSciencePackages);
        RPC_CLIENT_PLAY_SUCCESSUL_DELIVERY = networkObject.RegisterRPC(ClientPlaySuccessfulDelivery);
        RPC_CLIENT_PLAY_FAILED_DELIVERY = networkObject.RegisterRPC(ClientPlayFailedDelivery);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Clients start with an empty local queue, so they ask the server, which replies to the
        // sender alone with the serialized queue.
        if(networkObject.IsServer() == false)
            networkObject.SendRPC(RPC_SERVER_REQUEST_SCIENCE_PACKAGES, HawkNetworking.RPCRecievers.Server);
    }

    /// <summary>
    /// Pushes the current queue to every tracked whiteboard after each queue RPC handler runs.
    /// </summary>
    private void OnScienceChanged() 
    {
        for (int i = 0; i < whiteboards.Count; ++i)
        {
            whiteboards[i]?.SetScience(whiteboardQueue);
        }
    }

    /// <summary>
    /// Handles an object arriving at the pipe. It succeeds only if the object holds a container
    /// whose package equals the front queue entry. With a queue of [A, B], delivering B fails and
    /// leaves the queue unchanged, while delivering A dequeues it. Objects without a container
    /// always count as failures.
    /// </summary>
    private void OnDelivery(DynamicObject dynamicObject)
    {
        bool bSuccessful = false;

        MountainBaseScienceSmallContainer container = dynamicObject.GetComponent<MountainBaseScienceSmallContainer>();
        if(container)
        {
            var sciencePackage = container.GetSciencePackage();

            if(whiteboardQueue.data.Count > 0 && whiteboardQueue.data[0] == sciencePackage)
            {
                jobInformation.deliveredCount += 1;
                // The count is sent before the dequeue and the completion check, so clients see
                // the new total.
                ServerSendJobInformation();
                Dequeue(sciencePackage);
                bSuccessful = true;
            
                if(jobInformation.deliveredCount >= deliveredWinState)
                {
                    ServerJobCompleted();
                }
            }
        }

        if(pipeDelivery)
        {
            // Every pipe light child shows green for a match and red otherwise, with the 1f
            // argument passed through to each light.
            var lights = pipeDelivery.GetComponentsInChildren<IMountainBaseScienceMachinePipeLight>();

            if(bSuccessful)
            {
                for(int i = 0; i < lights.Length; i++)
                {
                    lights[i].ServerSetLight(ScienceMachinePipeLight.Green, 1f);
                }
            }
            else
            {
                for(int i = 0; i < lights.Length; i++)
                {
                    lights[i].ServerSetLight(ScienceMachinePipeLight.Red, 1f);
                }
            }
        }

        // Each controller on the job gets the matching sound RPC, sent to that controller's owner.
        IterateControllersOnJob(x => 
        {
            networkObject.SendRPC(bSuccessful ? RPC_CLIENT_PLAY_SUCCESSUL_DELIVERY : RPC_CLIENT_PLAY_FAILED_DELIVERY, x.networkObject.GetOwner());
        });
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        // The refill loop runs from job start until ServerJobFinished stops it.
        systemCoroutine = StartCoroutine(SystemCoroutine());
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        // The objective text is formatted with two arguments, the delivered count and the win
        // target, such as 2 and 5.
        if(objective)
        {
            objective.SetJobObjective(
                objectiveString.GetLocalizedString(jobInformation.deliveredCount, deliveredWinState), 
                playerController, 
                true);
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        // Pays deliveredCount × moneyPerDelivered, so a partial job still pays for each delivery
        // made.
        UnitySingleton<RewardManager>.Instance.ServerReward(
            playerController, 
            RewardType.MoneyBag, 
            jobInformation.deliveredCount * moneyPerDelivered);
    }

    bool OnTimerFinishedShouldJobSuccess(PlayerController playerController)
    {
        return jobInformation.deliveredCount >= deliveredWinState;
    }

    /// <summary>
    /// Checks once per frame; whenever fewer than MaxSets packages are queued, it waits one second
    /// and then enqueues a random package. Each field uses Random.Range's int form, which excludes
    /// the upper bound, so it picks an index from 0 to the enum's value count minus one and casts
    /// it.
    /// </summary>
    private IEnumerator SystemCoroutine()
    {
        while(true)
        {
            yield return null;
            if (whiteboardQueue.data.Count < MaxSets)
            {
                yield return waitOneSecond;
                var package = new SciencePackage()
                {
                    scienceLiquid = (ScienceLiquid)UnityEngine.Random.Range(0, System.Enum.GetValues(typeof(ScienceLiquid)).Length),
                    scienceOre = (ScienceOre)UnityEngine.Random.Range(0, System.Enum.GetValues(typeof(ScienceOre)).Length),
                    scienceVegitable = (ScienceVegitable)UnityEngine.Random.Range(0, System.Enum.GetValues(typeof(ScienceVegitable)).Length),
                };
                Enqueue(package);
            }
        }
    }

    /// <summary>
    /// Shows the current queue on a newly linked whiteboard right away, rather than waiting for the
    /// next queue change.
    /// </summary>
    private void OnWhiteboardAssigned(GUIDComponent component)
    {
        MountainBaseScienceMachineWhiteboard whiteboard = component.GetComponent<MountainBaseScienceMachineWhiteboard>();

        if (whiteboard)
        {
            whiteboard.SetScience(whiteboardQueue);
            whiteboards.Add(whiteboard);
        }
    }

    private void OnWhiteboardUnassigned(GUIDComponent component)
    {
        MountainBaseScienceMachineWhiteboard whiteboard = component.GetComponent<MountainBaseScienceMachineWhiteboard>();
        
        if (whiteboard)
        {
            whiteboards.Remove(whiteboard);
        }
    }
    
    /// <summary>
    /// Keeps the first pipe delivery linked; a second assignment returns early so OnDelivery is not
    /// subscribed twice.
    /// </summary>
    private void OnPipeDeliveryAssigned(GUIDComponent guidComponent)
    {
        if(pipeDelivery)
            return;

        pipeDelivery = guidComponent.GetComponent<MountainBasePipeDelivery>();
        if(pipeDelivery)
        {
            pipeDelivery.onDelivery += OnDelivery;
        }
    }
    
    void Enqueue(SciencePackage package)
    {
        // Only the server may change the queue; on clients these calls do nothing, and the change
        // arrives through the RPC handlers.
        if (networkObject == null || networkObject.IsServer() == false)
            return;

        networkObject.SendRPC(RPC_CLIENT_ENQUEUE_QUEUE, HawkNetworking.RPCRecievers.All, package.SerializeNonAlloc());
    }

    void Dequeue(SciencePackage package)
    {
        if (networkObject == null || networkObject.IsServer() == false)
            return;

        networkObject.SendRPC(RPC_CLIENT_DEQUEUE_QUEUE, HawkNetworking.RPCRecievers.All, package.SerializeNonAlloc());
    }
    
    void Clear()
    {
        if (networkObject == null || networkObject.IsServer() == false)
            return;

        networkObject.SendRPC(RPC_CLIENT_CLEAR_QUEUE, HawkNetworking.RPCRecievers.All);
    }
    
    /// <summary>
    /// Stops the refill loop before clearing, so no new package is queued after the clear RPC goes
    /// out.
    /// </summary>
    protected override void ServerJobFinished()
    {
        base.ServerJobFinished();
        
        if(systemCoroutine != null)
        {
            StopCoroutine(systemCoroutine);
        }

        Clear();
    }

    private void ClientDequeueQueue(HawkNetReader reader, HawkRPCInfo info)
    {
        // Removes the first queue entry equal to the received package, which is not necessarily
        // index 0.
        whiteboardQueue.data.Remove(reader.ReadSubHawkMessage<SciencePackage>());
        OnScienceChanged();
    }

    private void ClientSetSciencePackage(HawkNetReader reader, HawkRPCInfo info)
    {
        // Replaces the whole local queue with the server's snapshot sent in reply to
        // ServerRequestSciencePackages.
        whiteboardQueue.Deserialize(reader.ReadBytesAndSize());
        OnScienceChanged();
    }

    private void ClientEnqueueQueue(HawkNetReader reader, HawkRPCInfo info)
    {
        whiteboardQueue.data.Add(reader.ReadSubHawkMessage<SciencePackage>());
        OnScienceChanged();
    }

    private void ClientClearQueue(HawkNetReader reader, HawkRPCInfo info)
    {
        whiteboardQueue.data.Clear();
        OnScienceChanged();
    }

    private void ClientPlaySuccessfulDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        // An empty event path skips playback.
        if(string.IsNullOrEmpty(successfulDeliverySound) == false)
        {
            RuntimeManager.PlayOneShot(successfulDeliverySound);
        }
    }    
    
    private void ClientPlayFailedDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        if(string.IsNullOrEmpty(failedDeliverySound) == false)
        {
            RuntimeManager.PlayOneShot(failedDeliverySound);
        }
    }

    private void ServerRequestSciencePackages(HawkNetReader reader, HawkRPCInfo info)
    {
        // Replies only to the client that asked, so other clients' queues are not reset.
        networkObject.SendRPC(RPC_CLIENT_SET_QUEUE, info.sender, whiteboardQueue.SerializeNonAlloc());
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
