/*
 * A farm seeding dispenser with the same flow as plowing. FarmSetup_PreJobStart stores the farm
 * system and prepares the first mission prefab. Completion reports DispensorFinished and failure
 * reports DispensorReset. Dispensing is blocked while a job runs.
 */
using UnityEngine;

public class FarmSeedingJobDispensor : JobDispensor<FarmSeedingJobMission>, IFarmJobDispensor
{
    private FarmJobSystem farmJobSystem;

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

    public void FarmSetup_PreJobStart(FarmJobSystem farmJobSystem)
    {
        this.farmJobSystem = farmJobSystem;

        if (jobMissionPrefabs == null || jobMissionPrefabs.Length == 0)
        {
            // No job prefabs?
            return;
        }

        // Only the first prefab is prepared; any other entries in jobMissionPrefabs are ignored
        // here.
        FarmSeedingJobMission seedingJob = jobMissionPrefabs[0];
        if (seedingJob)
        {
            seedingJob.FarmSetup_PreJobStart();
        }
    }

    public void FarmSetup_PostJobStart(FarmJobSystem farmJobSystem)
    {
        
    }

    public override void OnServerJobCompleted(JobMission job)
    {
        base.OnServerJobCompleted(job);
        if (farmJobSystem)
        {
            farmJobSystem.DispensorFinished(this);
        }
    }

    public override void OnServerJobFailed(JobMission job)
    {
        base.OnServerJobFailed(job);

        // farmJobSystem is only set by FarmSetup_PreJobStart, so without that call a failed job
        // reports nothing.
        if (farmJobSystem)
        {
            farmJobSystem.DispensorReset(this);
        }
    }
}
