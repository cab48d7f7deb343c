/*
 * Completes when a job that a local player started after this mission began finishes on the
 * client. While enabled, it hooks onJobStarted on the employment of every local player, covering
 * controllers already assigned and those assigned later. Each job started is recorded in
 * activeJobs, and that job's onClientJobCompleted completes the mission. OnDisable unhooks the
 * players and releases every tracked job.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

public class WorldMissionFirstJobData : WorldMissionSaveData
{
}
public class WorldMissionFirstJob : WorldMission
{
	[SerializeField]
	private LocalizedString task;


	private WorldMissionFirstJobData data = new WorldMissionFirstJobData();
	List<JobMission> activeJobs = new List<JobMission>();

	protected override void OnEnable()
	{
		base.OnEnable();

		if(GameInstance.Instance)
		{
			// Hooks controllers that were assigned before this object was enabled; the events
			// below cover later ones.
			GameInstance.Instance.IteratePlayerControllers(OnAssignedPlayerController);
			GameInstance.onAssignedPlayerController += OnAssignedPlayerController;
			GameInstance.onUnassignedPlayerController += OnUnassignedPlayerController;
		}
	}
	protected override void OnDisable()
	{
		base.OnDisable();

		if(GameInstance.InstanceExists)
		{
			GameInstance.Instance.IteratePlayerControllers(OnUnassignedPlayerController);

			GameInstance.onAssignedPlayerController -= OnAssignedPlayerController;
			GameInstance.onUnassignedPlayerController -= OnUnassignedPlayerController;

			//Remove active jobs
			for(int i = activeJobs.Count - 1; i >= 0; i--)
			{
				OnJobFinished(null, activeJobs[i]);
			}
		}
	}

	protected override void OnCompleteMission(bool bPreviousCompleted)
	{
		base.OnCompleteMission(bPreviousCompleted);
	}

	void OnAssignedPlayerController(PlayerController playerController)
	{
		if(playerController && playerController.IsLocal())
		{
			PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
			if(employment)
			{
				employment.onJobStarted += OnJobStarted;
			}
		}
	}
	void OnUnassignedPlayerController(PlayerController playerController)
	{
		if(playerController && playerController.IsLocal())
		{
			PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
			if(employment)
			{
				employment.onJobStarted -= OnJobStarted;
			}
		}
	}
	protected override void OnStartMission()
	{
		base.OnStartMission();

		StartMissionIfNotAlready(true);
	}
	void OnJobStarted(PlayerController playerController, JobMission jobMission)
	{
		// Jobs started before the mission has started aren't tracked, so finishing them doesn't
		// complete it.
		if(HasMissionStarted() && jobMission)
		{
			activeJobs.Add(jobMission);
			jobMission.onClientJobCompleted += OnClientJobCompleted;
		}
	}
	void OnJobFinished(PlayerController playerController, JobMission jobMission)
	{
		// Unsubscribes only jobs that were tracked, so an unknown or already released job is
		// ignored.
		if(jobMission && activeJobs.Remove(jobMission))
		{
			jobMission.onClientJobCompleted -= OnClientJobCompleted;
		}
	}
	void OnClientJobCompleted(PlayerController controller)
	{
		CompleteMission(false);
	}

	public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
	{
		base.GetMissionTasks(outMissionTasks);

		// A single task whose done state mirrors IsCompleted.
		outMissionTasks.Add(new WorldMissionTask(task, false, IsCompleted()));
	}

	public override WorldMissionSaveData GetSaveData()
	{
		return data;
	}
}
