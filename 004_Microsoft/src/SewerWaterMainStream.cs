/*
 * Server loop that spawns queued prefabs into the main stream. Once a second, if any player is in
 * the area, it takes one waiting prefab id from the SewerWaterStreamToMainObjectHolder singleton
 * and network-instantiates it at a random spawn point, so at most one object spawns per second.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class SewerWaterMainStream : HawkNetworkBehaviour
{
    [SerializeField] private Transform[] spawnPoints;
    [SerializeField] private WobblyPlayerCharacterTriggerNonNetworked characterArea;

    private Coroutine mainStreamCoroutine;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            // The coroutine runs on the NetworkCoroutine singleton rather than this object, so it
            // must be stopped explicitly in OnDestroy.
            mainStreamCoroutine = NetworkCoroutine.Instance.StartCoroutine(UpdateMainStream());
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // InstanceExists is checked so the singleton is not looked up or created while it is
        // already gone.
        if (mainStreamCoroutine != null && NetworkCoroutine.InstanceExists)
            NetworkCoroutine.GetRawInstance().StopCoroutine(mainStreamCoroutine);
    }

    private IEnumerator UpdateMainStream()
    {
        WaitForSeconds waitForSeconds = new WaitForSeconds(1);

        while (true)
        {
            yield return waitForSeconds;

            if (characterArea.ContainsPlayers())
            {
                SewerWaterStreamToMainObjectHolder spawnJobHolder = UnitySingleton<SewerWaterStreamToMainObjectHolder>.Instance;

                if (spawnJobHolder)
                {
                    // The id is dequeued before a spawn point is checked, so it leaves the queue
                    // even if no valid point is picked this tick.
                    if (spawnJobHolder.TryDequeueAwaitingPrefab(out System.Guid guid))
                    {
                        if (spawnPoints != null)
                        {
                            if (spawnPoints.Length > 0)
                            {
                                // Integer Random.Range excludes the upper bound, so any index in
                                // the array can be picked.
                                int random = UnityEngine.Random.Range(0, spawnPoints.Length);
                                var point = spawnPoints[random];

                                if (point)
                                {
                                    HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(guid, null, point.position, point.rotation);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
