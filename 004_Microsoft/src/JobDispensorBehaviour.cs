/*
 * Common base for job dispensors: it registers each dispensor with the JobDispensorManager while
 * enabled, relays every job lifecycle step to public delegates, and tracks which jobs the server
 * is running. Whether jobs may be dispensed combines a per-peer local flag, a server flag and the
 * object's active state. The server flag is driven by a list of blocking handles. When it changes,
 * it is applied on the server and sent to all peers by RPC.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(GUIDComponent))]
[DisallowMultipleComponent]
public abstract class JobDispensorBehaviour : HawkNetworkBehaviour, IJobDispensor
{
    public delegate void JobDispensorServerJobCallback(JobDispensorBehaviour jobDispensor, JobMission jobMission);
    public delegate void JobDispensorClientJobCallback(JobDispensorBehaviour jobDispensor, JobMission jobMission, PlayerController playerController);
    public delegate void JobDispensorAllowedDispenseChanged(bool bAllowedDispenseJob);

    /// <summary>
    /// Raised by the OnServer methods below; the shown overrides all call the base first, so these
    /// still fire.
    /// </summary>
    public JobDispensorServerJobCallback onServerJobStarted;
    public JobDispensorServerJobCallback onServerJobCompleted;
    public JobDispensorServerJobCallback onServerJobFailed;
    public JobDispensorServerJobCallback onServerJobFinished;

    public JobDispensorClientJobCallback onClientJobCompleted;
    public JobDispensorClientJobCallback onClientJobFinished;
    public JobDispensorClientJobCallback onClientJobFailed;
    public JobDispensorClientJobCallback onClientJobStarted;

    public JobDispensorAllowedDispenseChanged onAllowedDispenseChanged;

    /// <summary>
    /// Replicated block state: true while no handle blocks dispensing.
    /// </summary>
    private bool bServerAllowedDispenseJob = true;
    /// <summary>
    /// Per-peer switch that is never sent over the network.
    /// </summary>
    private bool bLocalAllowedDispenseJob = true;
    /// <summary>
    /// Each object currently blocking dispensing; the server flag turns true again only when this
    /// list is empty.
    /// </summary>
    private List<object> serverNotAllowedHandles = new();
    /// <summary>
    /// Jobs between OnServerJobStarted and OnServerJobFinished.
    /// </summary>
    private List<JobMission> serverActiveJobs = new();

    #region RPC IDs

    private byte RPC_CLIENT_ALLOWED_DISPENSE_JOB;

    #endregion

    protected GUIDComponent guidComponent;

    #region Jobbing Callbacks
    public abstract void AddLocalNextJob(JobMission prefab);
    public abstract void RemoveLocalNextJob(JobMission prefab);

    public abstract JobMission[] GetAllJobMissions();
    #endregion

    protected override void Awake()
    {
        base.Awake();
    }

    protected virtual void OnEnable()
    {
        if (UnitySingleton<JobDispensorManager>.Instance)
        {
            UnitySingleton<JobDispensorManager>.Instance.Assign(this);
        }
    }

    /// <summary>
    /// Undoes the OnEnable registration only while the manager still exists.
    /// </summary>
    protected virtual void OnDisable()
    {
        if (UnitySingleton<JobDispensorManager>.InstanceExists)
        {
            UnitySingleton<JobDispensorManager>.Instance.Unassign(this);
        }
    }

    #region JobDispensorBehaviour Implementation

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ALLOWED_DISPENSE_JOB = networkObject.RegisterRPC(ClientAllowedDispenseJob);
    }

    #endregion

    /// <summary>
    /// Adds the job before raising the event, so listeners already see it in GetServerActiveJobs.
    /// Completed and failed leave the list alone; only finished removes the job.
    /// </summary>
    public virtual void OnServerJobStarted(JobMission job)
    {
        serverActiveJobs.Add(job);
        onServerJobStarted?.Invoke(this, job);
    }

    public virtual void OnServerJobCompleted(JobMission job)
    {
        onServerJobCompleted?.Invoke(this, job);
    }

    public virtual void OnServerJobFailed(JobMission job)
    {
        onServerJobFailed?.Invoke(this, job);
    }

    public virtual void OnServerJobFinished(JobMission job)
    {
        serverActiveJobs.Remove(job);
        onServerJobFinished?.Invoke(this, job);
    }

    public virtual void OnClientJobCompleted(JobMission job, PlayerController playerController)
    {
        onClientJobCompleted?.Invoke(this, job, playerController);
    }

    public virtual void OnClientJobFinished(JobMission job, PlayerController playerController)
    {
        onClientJobFinished?.Invoke(this, job, playerController);
    }

    public virtual void OnClientJobFailed(JobMission job, PlayerController playerController)
    {
        onClientJobFailed?.Invoke(this, job, playerController);
    }

    public virtual void OnClientJobStarted(JobMission job, PlayerController playerController)
    {
        onClientJobStarted?.Invoke(this, job, playerController);
    }

    public abstract void StartJob(PlayerController playerController, Action<JobMission> onStarted);
    public abstract void StartJob(JobMission jobMissionPrefab, Action<JobMission> onStarted, params PlayerController[] players);
    public abstract void RequestJob(PlayerController playerController);



    /// <summary>
    /// RPC receiver that applies the server's flag without touching the handle list, which exists
    /// only on the peer that sets it.
    /// </summary>
    private void ClientAllowedDispenseJob(HawkNetReader reader, HawkRPCInfo info)
    {
        SetServerAllowedDispenseJob_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// Ignores a repeated value; listeners get the combined result of IsAllowedDispenseJob, not
    /// just the local flag.
    /// </summary>
    public void SetLocalAllowedDispenseJob(bool bLocalAllowedDispenseJob)
    {
        if(this.bLocalAllowedDispenseJob == bLocalAllowedDispenseJob)
        {
            return;
        }

        this.bLocalAllowedDispenseJob = bLocalAllowedDispenseJob;
        onAllowedDispenseChanged?.Invoke(IsAllowedDispenseJob());
    }

    /// <summary>
    /// Blocks (false) or releases (true) dispensing on behalf of a handle, adding each handle at
    /// most once. A release that leaves other handles in the list returns early, and so does a call
    /// that would not change the flag. Example: A blocks, so the flag turns false and is sent; B
    /// blocks, no change; A releases while B still blocks, no change; B releases, the list empties,
    /// and true is applied and sent. Only the server applies and sends; other peers log an error.
    /// </summary>
    public void SetServerAllowedDispenseJob(object handle, bool bServerAllowedDispenseJob)
    {
        if (networkObject == null)
        {
            return;
        }

        if (bServerAllowedDispenseJob)
        {
            serverNotAllowedHandles.RemoveSwapBack(handle);
        }
        else
        {
            if (!serverNotAllowedHandles.Contains(handle))
            {
                serverNotAllowedHandles.Add(handle);
            }
        }

        if (serverNotAllowedHandles.Count != 0 && bServerAllowedDispenseJob)
        {
            return;
        }

        if(this.bServerAllowedDispenseJob == bServerAllowedDispenseJob)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            SetServerAllowedDispenseJob_Internal(bServerAllowedDispenseJob);
        }
        else
        {
            Debug.LogError($"Only the server can set the job dispensor to allow jobs {GetType()}", gameObject);
            return;
        }
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ALLOWED_DISPENSE_JOB, true, RPCRecievers.All, bServerAllowedDispenseJob);
        }
    }

    private void SetServerAllowedDispenseJob_Internal(bool bServerAllowedDispenseJob)
    {
        this.bServerAllowedDispenseJob = bServerAllowedDispenseJob;
        onAllowedDispenseChanged?.Invoke(IsAllowedDispenseJob());
    }

    /// <summary>
    /// Also false while the object is inactive in the hierarchy, which OrderedJobSystem applies to
    /// every dispensor except the current one.
    /// </summary>
    public bool IsAllowedDispenseJob()
    {
        return bLocalAllowedDispenseJob && bServerAllowedDispenseJob && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Only the replicated flag; the local switch and active state are ignored, and JobDispensor
    /// gates its server-side starts on this.
    /// </summary>
    public bool IsServerAllowedDispenseJob()
    {
        return bServerAllowedDispenseJob;
    }

    /// <summary>
    /// The live list, not a copy.
    /// </summary>
    public List<JobMission> GetServerActiveJobs()
    {
        return serverActiveJobs;
    }

    /// <summary>
    /// Looks up and caches the GUIDComponent on first use, and returns Guid.Empty when none is
    /// found.
    /// </summary>
    public Guid GetGUID()
    {
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        if (guidComponent)
        {
            return guidComponent.GetGUID();
        }

        return Guid.Empty;
    }
}
