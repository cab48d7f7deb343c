/*
 * Contract for objects that start job missions and follow their lifecycle: the server-side
 * started, completed, failed and finished hooks take only the job, while the client-side ones also
 * receive the PlayerController involved.
 */
using System;
using UnityEngine;

public interface IJobDispensor
{
	void StartJob(PlayerController playerController, Action<JobMission> onStarted);

	/// <summary>
	/// The params array lets callers pass any number of players, including none.
	/// </summary>
	void StartJob(JobMission jobMissionPrefab, Action<JobMission> onStarted, params PlayerController[] players);

	void OnServerJobStarted(JobMission job);

	void OnServerJobCompleted(JobMission job);

	void OnServerJobFailed(JobMission job);

	void OnServerJobFinished(JobMission job);

	void OnClientJobCompleted(JobMission job, PlayerController playerController);

	void OnClientJobFinished(JobMission job, PlayerController playerController);

	void OnClientJobFailed(JobMission job, PlayerController playerController);

	void OnClientJobStarted(JobMission job, PlayerController playerController);

	JobMission[] GetAllJobMissions();
}
