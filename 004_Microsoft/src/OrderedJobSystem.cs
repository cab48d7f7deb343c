/*
 * Runs a fixed list of job dispensors one at a time. Every dispensor starts inactive; once the
 * server sees all of their network objects started, it activates either the first entry or a
 * random one. Completing a job on the active dispensor moves to the next entry, wrapping to the
 * start, and a failure moves on unless the entry is marked as required. The server sends each new
 * index to clients by RPC, and every peer activates only the game object at that index.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct JobDispensorOrder
{
    public JobDispensorBehaviour dispensorInstance;
    public bool bRequiredCompletion;

    /// <summary>
    /// True when a dispensor is assigned, using the Unity object's bool conversion.
    /// </summary>
    public bool IsValid()
    {
        return dispensorInstance;
    }
}

public class OrderedJobSystem : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_ACTIVE_DISPENSOR;

    [SerializeField]
    private bool bRandomStart = true;

    /// <summary>
    /// -1 means no dispensor is active yet; as an sbyte it can only address entries 0 to 127.
    /// </summary>
    private sbyte activeJobDispensorIndex = -1;

    [SerializeField]
    private JobDispensorOrder[] orderedDispensors;

    /// <summary>
    /// Server-only list filled as each dispensor's network object becomes available; readiness is
    /// judged by its length.
    /// </summary>
    private List<JobDispensorOrder> readyDispensors;

    protected override void Awake()
    {
        base.Awake();

        for (int i=0;i<orderedDispensors.Length;i++)
        {
            // Every dispensor starts hidden, so none allows dispensing before the server picks
            // one.
            orderedDispensors[i].dispensorInstance.gameObject.SetActive(false);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_ACTIVE_DISPENSOR = networkObject.RegisterRPC(ClientSetActiveDispensor);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            if (orderedDispensors != null)
            {
                readyDispensors = new List<JobDispensorOrder>(orderedDispensors.Length);
                for (int i=0; i< orderedDispensors.Length; i++)
                {
                    // A fresh copy per iteration, so each deferred callback adds its own entry.
                    JobDispensorOrder orderedDispensor = orderedDispensors[i];
                    if(orderedDispensor.dispensorInstance.networkObject != null)
                    {
                        readyDispensors.Add(orderedDispensor);
                    }
                    else
                    {
                        orderedDispensor.dispensorInstance.networkStart.AddCallback((HawkNetworkObject x) =>
                        {
                            readyDispensors.Add(orderedDispensor);
                            CheckReady();
                        });
                    }
                }
            }

            // Covers the case where every dispensor was already started inside the loop.
            CheckReady();
        }
    }

    private void CheckReady()
    {
        if (readyDispensors != null && readyDispensors.Count == orderedDispensors.Length)
        {
            OnDispensorsReady();
        }
    }

    private void OnDispensorsReady()
    {
        if (bRandomStart)
        {
            // Stores one less than a random index because ServerNextJobDispensor adds one. Example
            // with four entries: Range gives 0 to 3, the stored value is -1 to 2, and the first
            // active index is 0 to 3. No handlers are subscribed yet, so the later unsubscribe
            // from this index removes nothing.
            activeJobDispensorIndex = (sbyte)(UnityEngine.Random.Range(0, orderedDispensors.Length) - 1);
        }

        ServerNextJobDispensor();
    }

    /// <summary>
    /// Any completion on the active dispensor advances, required or not.
    /// </summary>
    private void OnServerActiveJobDispensorCompleted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        JobDispensorOrder? orderedDispensor = GetActiveJobDispensor();

        if (orderedDispensor.HasValue)
        {
            ServerNextJobDispensor();
        }
    }

    /// <summary>
    /// Non-required entries advance on failure. For required ones, passing the current index makes
    /// ServerSetActiveDispensorIndex return at its equality check, so the same dispensor simply
    /// stays active and subscribed.
    /// </summary>
    private void OnServerActiveJobDispensorFailed(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        JobDispensorOrder? orderedDispensor = GetActiveJobDispensor();

        if (orderedDispensor.HasValue)
        {
            if (!orderedDispensor.Value.bRequiredCompletion)
            {
                ServerNextJobDispensor();
            }
            else
            {
                // Failed Job Mission is required completion, re-set the active job dispensor index to try again
                ServerSetActiveDispensorIndex(activeJobDispensorIndex);
            }
        }
    }

    /// <summary>
    /// Wraps around: with three entries, index 2 goes to 0, and -1 also goes to 0.
    /// </summary>
    private void ServerNextJobDispensor()
    {
        sbyte nextDispensorIndex = (sbyte)((activeJobDispensorIndex + 1) % orderedDispensors.Length);
        ServerSetActiveDispensorIndex(nextDispensorIndex);
    }

    private void ClientSetActiveDispensor(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server also receives this broadcast but has already applied the index.
        if (networkObject.IsServer())
        {
            return;
        }

        sbyte newDispensorIndex = reader.ReadSByte();

        // Only the upper bound is checked; -1 passes and deactivates every dispensor.
        if (newDispensorIndex < orderedDispensors.Length)
        {
            SetActiveDispensorIndex_Internal(newDispensorIndex);
        }
    }

    /// <summary>
    /// Moves the server's event subscriptions from the old dispensor to the new one around the
    /// index change; the unsubscribe must read the old index before
    /// SetActiveDispensorIndex_Internal overwrites it.
    /// </summary>
    private void ServerSetActiveDispensorIndex(sbyte jobDispensorIndex)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (activeJobDispensorIndex == jobDispensorIndex)
        {
            return;
        }

        if (activeJobDispensorIndex >= 0)
        {
            JobDispensorOrder prevOrderedDispensor = orderedDispensors[activeJobDispensorIndex];
            prevOrderedDispensor.dispensorInstance.onServerJobFailed -= OnServerActiveJobDispensorFailed;
            prevOrderedDispensor.dispensorInstance.onServerJobCompleted -= OnServerActiveJobDispensorCompleted;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE_DISPENSOR, true, RPCRecievers.All, jobDispensorIndex);

        SetActiveDispensorIndex_Internal(jobDispensorIndex);

        if (activeJobDispensorIndex >= 0)
        {
            JobDispensorOrder newOrderedDispensor = orderedDispensors[activeJobDispensorIndex];
            newOrderedDispensor.dispensorInstance.onServerJobFailed += OnServerActiveJobDispensorFailed;
            newOrderedDispensor.dispensorInstance.onServerJobCompleted += OnServerActiveJobDispensorCompleted;
        }
    }

    private void SetActiveDispensorIndex_Internal(sbyte jobDispensorIndex)
    {
        if (activeJobDispensorIndex == jobDispensorIndex)
        {
            return;
        }

        activeJobDispensorIndex = jobDispensorIndex;

        for (int i = 0; i < orderedDispensors.Length; i++)
        {
            orderedDispensors[i].dispensorInstance.gameObject.SetActive((jobDispensorIndex == i));
        }
    }

    /// <summary>
    /// Returns a copy of the struct, or null when no index is set.
    /// </summary>
    private JobDispensorOrder? GetActiveJobDispensor()
    {
        if (activeJobDispensorIndex < 0) return null;
        return orderedDispensors[activeJobDispensorIndex];
    }
}
