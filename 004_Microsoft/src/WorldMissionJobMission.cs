/*
 * Completes when the job dispenser identified by jobDispensorGuid reports a client completion of a
 * job whose asset id matches jobMissionPrefab. Starting the mission queues that prefab as the
 * dispenser's local next job and subscribes. Completing removes the queued job and unsubscribes,
 * and OnDestroy unsubscribes as well. It returns no save data.
 */
using System;
using UnityEngine;

public class WorldMissionJobMission : WorldMission
{
	[SerializeField]
	private string jobDispensorGuid;
	[SerializeField]
	private JobMission jobMissionPrefab;

	private JobDispensorBehaviour jobDispensor;

	protected override void OnStartMission()
	{
		base.OnStartMission();

		jobDispensor = UnitySingleton<JobDispensorManager>.Instance.FindJobDispensorByGUID(Guid.Parse(jobDispensorGuid));
		if(jobDispensor)
		{
			jobDispensor.AddLocalNextJob(jobMissionPrefab);
			jobDispensor.onClientJobCompleted += OnClientJobCompleted;
		}
	}
	protected override void OnCompleteMission(bool bPreviousCompleted = false)
	{
		base.OnCompleteMission(bPreviousCompleted);

		if(jobDispensor)
		{
			jobDispensor.RemoveLocalNextJob(jobMissionPrefab);
			jobDispensor.onClientJobCompleted -= OnClientJobCompleted;
		}
	}
	protected override void OnDestroy()
	{
		base.OnDestroy();
		if(jobDispensor)
		{
			jobDispensor.onClientJobCompleted -= OnClientJobCompleted;
		}
	}

	private void OnClientJobCompleted(JobDispensorBehaviour jobDispensorBehaviour, JobMission jobMission, PlayerController playerController)
	{
		// Matching is by asset id, so any job with the prefab's asset id counts.
		if(jobMission && jobMissionPrefab && jobMission.GetAssetId() == jobMissionPrefab.GetAssetId())
		{
			CompleteMission(false);
		}
	}

	public override WorldMissionSaveData GetSaveData() 
	{
		return null;
	}
}
