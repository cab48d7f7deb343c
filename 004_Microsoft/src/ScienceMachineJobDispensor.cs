/*
 * Allows one science machine job at a time by turning dispensing off on start and back on at
 * finish.
 */
using UnityEngine;

public class ScienceMachineJobDispensor : JobDispensor<ScienceMachineJobMission>
{
	public override void OnServerJobStarted(JobMission job)
	{
		base.OnServerJobStarted(job);
		SetServerAllowedDispenseJob(this, false);
	}

	public override void OnServerJobFinished(JobMission job)
	{
		base.OnServerJobFinished(job);
		SetServerAllowedDispenseJob(this, true);
	}
}
