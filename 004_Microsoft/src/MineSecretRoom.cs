/*
 * On the server, spawns a ghost gravestone in the secret room when a miner job reports it is
 * ready. It also destroys the most recent gravestone when that job is destroyed. The room
 * registers its callback on one job at a time: it removes the callback when the job is replaced
 * and again in OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(GUIDComponent))]
public class MineSecretRoom : HawkNetworkBehaviour
{
    [SerializeField]
    private GameObject mineGhostGraveStonePrefab;

    [SerializeField]
    private Transform mineGhostGraveStoneSpawnPoint;

    MinerJobMission currentJob;
    HawkNetworkBehaviour mineGhostGraveInstance;

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (currentJob)
        {
            currentJob.onDestroy.RemoveCallback(OnMinerJobDestroyed);
        }
    }

    public void OnReadySpawnGhostGraveStone(MinerJobMission minerJobMission)
    {
        // Clients return here, so both job tracking and spawning happen only on the server.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
            return;

        if (currentJob)
        {
            currentJob.onDestroy.RemoveCallback(OnMinerJobDestroyed);
        }
        currentJob = minerJobMission;
        if (currentJob)
        {
            currentJob.onDestroy.AddCallback(OnMinerJobDestroyed);
        }
        StartCoroutine(SpawnMineGhostRock());
    }

    IEnumerator SpawnMineGhostRock()
    {
        // Waits one frame before spawning.
        yield return null;
        NetworkPrefab.SpawnNetworkPrefab(mineGhostGraveStonePrefab,
        (x) =>
        {
            // Each call spawns a new gravestone, and this field keeps only the most recently
            // spawned instance.
            mineGhostGraveInstance = x;
        },
        mineGhostGraveStoneSpawnPoint.position, mineGhostGraveStoneSpawnPoint.rotation, null, false, true, false, true);
    }

    void OnMinerJobDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        // If the job is destroyed before the spawn callback has run, there is nothing to destroy.
        if (mineGhostGraveInstance)
        {
            mineGhostGraveInstance.networkObject.Destroy();
        }
    }
}
