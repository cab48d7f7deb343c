/*
 * A farm harvesting dispenser driven by FarmJobSystem. Before a job starts, the next available
 * mission prefab receives a crop list. After the start, every crop in that list is destroyed over
 * the network and the list is cleared. Both completion and failure report DispensorFinished to the
 * farm system, unlike the plowing and seeding dispensers, which report a reset on failure.
 * Dispensing is blocked from job start until the job finishes.
 */
using System.Collections.Generic;
using UnityEngine;

public class FarmHarvestingJobDispensor : JobDispensor<FarmHarvestingJobMission>, IFarmJobDispensor
{
    private List<FarmCrop> spawnedCrops = new List<FarmCrop>();
    private FarmJobSystem farmJobSystem;

    public void FarmSetup_PreJobStart(FarmJobSystem farmJobSystem)
    {
        this.farmJobSystem = farmJobSystem;

        if (jobMissionPrefabs == null || jobMissionPrefabs.Length == 0)
        {
            // No job prefabs?
            return;
        }

        // The mission is given this dispenser and spawnedCrops; whatever the list holds is
        // destroyed in FarmSetup_PostJobStart.
        FarmHarvestingJobMission harvestingJob = GetNextAvaliableJobPrefab(false);
        if (harvestingJob)
        {
            harvestingJob.FarmSetup_PreJobStart(this, spawnedCrops);
        }
    }

    public void FarmSetup_PostJobStart(FarmJobSystem farmJobSystem)
    {
        foreach(FarmCrop crop in spawnedCrops)
        {
            crop.networkObject.Destroy();
        }

        spawnedCrops.Clear();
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

        if (farmJobSystem)
        {
            farmJobSystem.DispensorFinished(this);
        }
    }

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
