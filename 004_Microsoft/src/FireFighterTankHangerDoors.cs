/*
 * Server-side controller that opens the child automatic double doors while a linked job dispenser
 * has a job running, and closes them when a job finishes. Start waits until every child network
 * behaviour has its network object. Ready then collects the doors and resolves the dispenser by
 * the configured GUID, either at once or through a GUID manager callback. OnDestroy removes the
 * dispenser events and any pending GUID callback.
 */
using UnityEngine;
using UnityEngine.Events;
using HawkNetworking;

[DisallowMultipleComponent]
public class FireFighterTankHangerDoors : MonoBehaviour
{
    [SerializeField]
    private string jobDispensorGuidStrs;

    /// <summary>
    /// Counts child network behaviours still waiting for their network object; Ready runs when it
    /// reaches zero. For example, with three children and one already started, two callbacks
    /// remain.
    /// </summary>
    private int networkObjectInitRefCount;

    private AutomaticDoubleDoor[] automaticDoubleDoors;
    private System.Guid jobDispensorGuid;
    private JobDispensorBehaviour jobDispensorBehaviour;

    private void Start()
    {
        // Clients never subscribe, so door changes come only from the server.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
            return;

        HawkNetworkBehaviour[] hawkNetworkObjects = GetComponentsInChildren<HawkNetworkBehaviour>();

        networkObjectInitRefCount = hawkNetworkObjects.Length;
        for (int i = 0; i < hawkNetworkObjects.Length; i++)
        {
            if (hawkNetworkObjects[i].networkObject != null)
            {
                networkObjectInitRefCount--;
                if (networkObjectInitRefCount <= 0)
                {
                    Ready();
                }
            }
            else
            {
                hawkNetworkObjects[i].networkStart.AddCallback
                    (
                    (networkObject) =>
                    {
                        networkObjectInitRefCount--;
                        if (networkObjectInitRefCount <= 0)
                        {
                            Ready();
                        }
                    }
                    );
            }
        }
    }

    private void OnServerJobFinished(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        for (int i = 0; i < automaticDoubleDoors.Length; i++)
        {
            if (automaticDoubleDoors[i])
            {
                automaticDoubleDoors[i].CloseDoors();
            }
        }
    }

    private void OnServerJobStarted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        for (int i = 0; i < automaticDoubleDoors.Length; i++)
        {
            if (automaticDoubleDoors[i])
            {
                automaticDoubleDoors[i].OpenDoors();
            }
        }
    }

    private void Ready()
    {
        automaticDoubleDoors = GetComponentsInChildren<AutomaticDoubleDoor>();

        // If the string does not parse, no dispenser is linked and these handlers never open or
        // close the doors.
        if (System.Guid.TryParse(jobDispensorGuidStrs, out jobDispensorGuid))
        {
            GUIDComponentManager guidComponentManager = GUIDComponentManager.Instance;

            GUIDComponent firstGUIDComponent = guidComponentManager.GetFirstGUIDComponent(jobDispensorGuid);
            if (firstGUIDComponent)
            {
                OnJobDispensorAssigned(firstGUIDComponent);
            }
            else
            {
                // The dispenser may register later, so the lookup waits for that GUID's assigned
                // callback.
                guidComponentManager.AddAssignedCallback(jobDispensorGuid, OnJobDispensorAssigned);
            }
        }
    }

    private void OnJobDispensorAssigned(GUIDComponent component)
    {
        jobDispensorBehaviour = component.GetComponent<JobDispensorBehaviour>();
        if (jobDispensorBehaviour)
        {
            jobDispensorBehaviour.onServerJobStarted += OnServerJobStarted;
            jobDispensorBehaviour.onServerJobFinished += OnServerJobFinished;

            //Already started?
            if (jobDispensorBehaviour.GetServerActiveJobs().Count > 0)
            {
                // Catches a job that began before this subscription by opening the doors as if
                // that job had just started. Only the first active job is passed on.
                OnServerJobStarted(jobDispensorBehaviour, jobDispensorBehaviour.GetServerActiveJobs()[0]);
            }
        }
    }

    private void OnDestroy()
    {
        if (jobDispensorBehaviour)
        {
            jobDispensorBehaviour.onServerJobStarted -= OnServerJobStarted;
            jobDispensorBehaviour.onServerJobFinished -= OnServerJobFinished;
        }

        // Asks the manager to drop the callback only while an instance exists.
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.Instance.RemoveAssignedCallback(jobDispensorGuid, OnJobDispensorAssigned);
        }
    }
}
