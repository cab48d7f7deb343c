using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Keeps exactly one farm job dispensor active at a time, rotating through the list. The server
/// chooses the dispensor, and every client hides all the others.
/// </summary>
public class FarmJobSystem : StaticObject
{
    private byte RPC_CLIENT_SET_ACTIVE_JOB_DISPENSOR;

    [SerializeField]
    private List<JobDispensorBehaviour> jobDispensors = null;

    /// <summary>
    /// Counts dispensors whose network object has started. The system starts only when this equals
    /// the list size, so every entry must be a non-null farm dispensor to be counted.
    /// </summary>
    private int initCount = 0;

    private JobDispensorBehaviour activeDispensor;

    protected override void Awake()
    {
        base.Awake();

        initCount = 0;

        // in a maybe frowned upon way, we are going to do a lot of checks in this script via GetComponent to get the IFarmJobDispensor.
        // The reason for this is that we want to have the unity inspector as the only place that is designating the job dispensors. By keeping them as JobDispensorBehaviours in the 
        // inspector we enforce that the designer can only put Jobs
        if (jobDispensors != null)
        {
            foreach (JobDispensorBehaviour jobDispenserBehaviour in jobDispensors)
            {
                // even if we have a job dispensor, ensure that it's the valid farm dispensor as all jobs are job dispensors too
                JobDispensorBehaviour jobDispensor = jobDispenserBehaviour as IFarmJobDispensor as JobDispensorBehaviour;
                if (jobDispensor)
                {
                    jobDispensor.networkStart.AddCallback(JobDispensorReady);
                }
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ACTIVE_JOB_DISPENSOR = networkObject.RegisterRPC(ClientSetActiveJobDispensor);
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        // remove non-farm jobdispensors
        if (jobDispensors != null)
        {
            jobDispensors.RemoveAll(x => x != null && x as IFarmJobDispensor == null);
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Readiness is checked both here and per dispensor, because either may happen last.
        CheckReady();
    }

    private void JobDispensorReady(HawkNetworkObject networkObject)
    {
        initCount++;
        CheckReady();
    }

    private void CheckReady()
    {
        if (networkObject == null)
        {
            return;
        }

        if (jobDispensors == null)
        {
            return;
        }

        if (initCount != jobDispensors.Count)
        {
            return;
        }

        StartSystem();
    }

    private void StartSystem()
    {
        // Only the server picks and rotates jobs; clients follow the RPC.
        if (!networkObject.IsServer())
        {
            return;
        }

        if (jobDispensors == null)
        {
            return;
        }

        ShuffleJobs();

        // activate the first in the list
        if (jobDispensors.Count > 0)
        {
            SetActiveDispensor(jobDispensors[0] as IFarmJobDispensor);
        }
    }

    /// <summary>
    /// A rotation from a random start, not a full shuffle, so relative order is kept. Example:
    /// [A,B,C,D] with idx 2 becomes [C,D,A,B].
    /// </summary>
    private void ShuffleJobs()
    {
        // get a random starting point
        int idx = Random.Range(0, jobDispensors.Count);

        // get a copy of the list
        List<JobDispensorBehaviour> copyList = new List<JobDispensorBehaviour>(jobDispensors);

        // iterate the list, collecting the items from the random starting point
        int copyListCount = copyList.Count;

        // clear the source here
        jobDispensors.Clear();

        int index = idx;
        while (copyListCount > 0)
        {
            jobDispensors.Add(copyList[index]);
            index++;
            if (index >= copyList.Count)
            {
                index = 0;
            }

            copyListCount--;
        }
    }

    private void SetActiveDispensor(IFarmJobDispensor farmJobDispensor)
    {
        JobDispensorBehaviour jobDispensor = farmJobDispensor as JobDispensorBehaviour;
        // remove the existing callback
        if (activeDispensor)
        {
            // The old dispensor is unhooked so its job starts no longer reach this system.
            activeDispensor.onServerJobStarted -= OnDispensorStarted;
        }

        // get the new one
        activeDispensor = jobDispensor;

        // add one of the active onto the dispensors
        if (activeDispensor)
        {
            activeDispensor.onServerJobStarted += OnDispensorStarted;

            // pre seed the crops onto the land
            farmJobDispensor.FarmSetup_PreJobStart(this);

            // Send an RPC so that the client hides all other jobs, and only has this one
            networkObject.SendRPC(
                RPC_CLIENT_SET_ACTIVE_JOB_DISPENSOR, true, RPCRecievers.All,
                activeDispensor.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// Re-activates the given dispensor without rotating the list.
    /// </summary>
    public void DispensorReset(JobDispensorBehaviour jobDispensor)
    {
        SetActiveDispensor(jobDispensor as IFarmJobDispensor);
    }

    public void DispensorFinished(JobDispensorBehaviour jobDispensor)
    {
        // Only the front (active) dispensor finishing advances the rotation.
        if (jobDispensors[0] != jobDispensor)
        {
            return;
        }

        // record the first one and move it to the end
        JobDispensorBehaviour firstDispenser = jobDispensors[0];
        // Example: [C,D,A,B] becomes [D,A,B,C] and D becomes active.
        jobDispensors.RemoveAt(0);
        jobDispensors.Add(firstDispenser);

        // make the first one in the list the active one
        SetActiveDispensor(jobDispensors[0] as IFarmJobDispensor);
    }

    private void OnDispensorStarted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        // Starts from any dispensor other than the front one are ignored.
        if (jobDispensors[0] != jobDispensor)
        {
            return;
        }

        if (jobDispensor is IFarmJobDispensor farmJobDispensor)
        {
            farmJobDispensor.FarmSetup_PostJobStart(this);
        }
    }

    private void ClientSetActiveJobDispensor(HawkNetReader reader, HawkRPCInfo info)
    {
        // only allow the one job that is active to remain
        foreach (JobDispensorBehaviour jobDispensor in jobDispensors)
        {
            if (jobDispensor)
            {
                // Everything is disabled first, then only the named dispensor is re-enabled.
                jobDispensor.gameObject.SetActive(false);
            }
        }

        uint jobDispensorNetworkID = reader.ReadUInt32();
        // The ID may arrive before that object exists on this client, so enabling waits until it
        // is available.
        NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<JobDispensorBehaviour>(jobDispensorNetworkID,
            (jobDispensor) =>
            {
                if (jobDispensor)
                {
                    jobDispensor.gameObject.SetActive(true);
                }
            }));
    }
}
