/*
 * Miner dispensor that keeps at most one prefab and blocks further dispensing from the moment a
 * job starts until it finishes, using itself as the blocking handle.
 */
using System;

public class MinerJobDispensor : JobDispensor<MinerJobMission>
{

    protected override void OnValidate()
    {
        base.OnValidate();

        if (jobMissionPrefabs != null && jobMissionPrefabs.Length > 1)
        {
            Array.Resize(ref jobMissionPrefabs, 1);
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
