/*
 * Delays job teardown for a completed job. DeliveryJobMission.DestoryJob hands this component a
 * callback. If the mission reports completion, the server tells all clients to fire the NPC
 * animators' completion trigger, and the callback runs after three seconds. An unfinished job is
 * torn down at once.
 */
using System;
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class DeliveryJobMissionDestroyAnimationOverride : HawkNetworkSubBehaviour
{
    private const float DestroySeconds = 3f;

    [SerializeField] private Animator[] npcAnimators;

    private Action destroyJob;

    protected DeliveryJobMission jobMission;

    private byte RPC_CLIENT_PLAY;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // The validate mask limits this RPC to the server.
        RPC_CLIENT_PLAY = networkObject.RegisterRPC(ClientPlay, RPCValidateMask.Server);
    }

    public void DestroyOverride(Action destroyJob, DeliveryJobMission jobMission)
    {
        this.destroyJob = destroyJob;
        this.jobMission = jobMission;
        OnDestroyOverride();
    }

    protected virtual void OnDestroyOverride()
    {
        if (jobMission && jobMission.IsJobCompleted())
        {
            if (networkObject != null && networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_PLAY, RPCRecievers.All);
            }

            StartCoroutine(DestroyJobAfterDelay());
        }
        else
        {
            DestroyJob();
        }
    }

    protected void DestroyJob()
    {
        if (destroyJob == null)
        {
            // A call with no stored callback, including a second call after one has run, only logs
            // an error.
            Debug.LogError("The job hasn't called destroy override yet");
            return;
        }

        destroyJob?.Invoke();
        // Clearing the callback after it runs limits each DestroyOverride to one teardown.
        destroyJob = null;
    }

    private void ClientPlay(HawkNetReader reader, HawkRPCInfo info)
    {
        foreach (var animator in npcAnimators)
        {
            if (animator)
            {
                animator.SetTrigger("tComplete");
            }
        }
    }

    IEnumerator DestroyJobAfterDelay()
    {
        yield return new WaitForSeconds(DestroySeconds);
        DestroyJob();
    }
}
