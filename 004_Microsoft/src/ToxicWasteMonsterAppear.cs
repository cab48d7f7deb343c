/*
 * Shows or hides the power-plant toxic monster animation according to job activity at a job
 * dispenser found through a GUID string. The dispenser may be resolved at once or later through
 * the GUID manager's callback. Once it is found, its server job start and finish events send a
 * boolean RPC, which receivers turn into MonsterExit or MonsterEnter.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

public class ToxicWasteMonsterAppear : HawkNetworkBehaviour
{

    private byte RPC_CLIENT_MONSTER_SET_MONSTER;

    [SerializeField]
    private string toxicWasteJobDispensorGUIDStr;

    [SerializeField]
    private PowerPlantJobToxicMonsterAnimation toxicMonsterAnimation;

    private Guid toxicWasteJobDispensorGUID;

    private JobDispensorBehaviour toxicWasteJobDispensor;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {

        base.NetworkStart(networkObject);

        // A string that does not parse as a GUID leaves the monster untouched for good, since no
        // lookup or callback is registered.
        if (Guid.TryParse(toxicWasteJobDispensorGUIDStr, out toxicWasteJobDispensorGUID))
        {

            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(toxicWasteJobDispensorGUID);
            if (guidComponent)
                OnToxicWasteJobDispensorAssigned(guidComponent);

            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(toxicWasteJobDispensorGUID, OnToxicWasteJobDispensorAssigned);
        }

    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_MONSTER_SET_MONSTER = networkObject.RegisterRPC(ClientMonsterSetMonster);
    }

    private void OnToxicWasteJobDispensorAssigned(GUIDComponent guidComponent)
    {

        toxicWasteJobDispensor = guidComponent.GetComponent<JobDispensorBehaviour>();

        if (toxicWasteJobDispensor)
        {

            toxicWasteJobDispensor.onServerJobStarted += OnServerJobStarted;
            toxicWasteJobDispensor.onServerJobFinished += OnServerJobFinished;

            List<JobMission> jobs = toxicWasteJobDispensor.GetServerActiveJobs();
            // A dispenser that already has jobs when found is treated as if its first job had just
            // started, so a late resolution still gives the matching state.
            if (jobs.Count > 0)
                OnServerJobStarted(toxicWasteJobDispensor, jobs[0]);

        }

    }

    private void OnServerJobStarted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        // A job start sends false, which receivers play as MonsterExit; a job finish sends true,
        // which they play as MonsterEnter.
        if (networkObject.IsServer()) networkObject.SendRPC(RPC_CLIENT_MONSTER_SET_MONSTER, true, RPCRecievers.Others, false);
    }

    private void OnServerJobFinished(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        if (networkObject.IsServer()) networkObject.SendRPC(RPC_CLIENT_MONSTER_SET_MONSTER, true, RPCRecievers.Others, true);
    }

    protected override void OnDestroy()
    {

        base.OnDestroy();

        // Unsubscribing stops the dispenser from calling into this destroyed object.
        if (toxicWasteJobDispensor)
        {

            toxicWasteJobDispensor.onServerJobStarted -= OnServerJobStarted;
            toxicWasteJobDispensor.onServerJobFinished -= OnServerJobFinished;
        }

    }

    private void ClientMonsterSetMonster(HawkNetReader reader, HawkRPCInfo info)
    {

        bool bMonsterAway = reader.ReadBoolean();

        if (toxicMonsterAnimation)
        {
            if (bMonsterAway)
                toxicMonsterAnimation.MonsterEnter();
            else
                toxicMonsterAnimation.MonsterExit();
        }
    } 

}
