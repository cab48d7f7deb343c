/*
 * Dispenses general job missions, optionally limited to one running job at a time.
 */
using UnityEngine;

public class WorldMissionJobDispensor : JobDispensor<JobMission>
{
	[SerializeField]
	private bool bOnlyOneActiveJob;

	protected override void Awake()
	{
		base.Awake();
	}

	public override void OnServerJobStarted(JobMission job)
	{
		base.OnServerJobStarted(job);
		if (bOnlyOneActiveJob)
		{
			SetServerAllowedDispenseJob(this, false);
		}
	}

	public override void OnServerJobFinished(JobMission job)
	{
		base.OnServerJobFinished(job);
		if (bOnlyOneActiveJob)
		{
			SetServerAllowedDispenseJob(this, true);
		}
	}
}
