/*
 * Spawns networked cloud prefabs and moves each one along its own chain of waypoints, destroying
 * it at the last point. DreamCloudBellow holds a list of DreamCloudBellowCloud entries, and
 * SpawnClouds asks each entry to spawn one prefab at its first point. The entry then runs its
 * travel coroutine on the bellow behaviour, because the plain serializable entry has no way to run
 * coroutines itself. Each entry tracks the clouds it spawned and drops them when their network
 * object is destroyed, so destroying the bellow can destroy every cloud still in flight.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[System.Serializable]
internal class DreamCloudBellowCloud
{
    [SerializeField]
    private AssetReference cloudPrefab;
    /// <summary>
    /// At least two points are needed: Spawn places the cloud at the first, and TravelCloud
    /// measures from the first to the second.
    /// </summary>
    [SerializeField] private Transform[] cloudPoints;
    /// <summary>
    /// Units per second along each segment between points.
    /// </summary>
    [SerializeField] private float speed = 1.0f;
    /// <summary>
    /// Seconds the cloud waits at the first point before moving.
    /// </summary>
    [SerializeField] private float moveDelay = 0.0f;

    /// <summary>
    /// Holds only clouds whose spawn callback has already run; OnCloudDestroyed removes entries.
    /// </summary>
    private List<HawkNetworkBehaviour> spawnedClouds;

    public void Spawn(DreamCloudBellow cloudBellow)
    {
        if (spawnedClouds == null)
            spawnedClouds = new List<HawkNetworkBehaviour>();

        // Spawning completes in a callback, so the bellow may already be gone by then; in that
        // case the new cloud is destroyed at once instead of being moved.
        NetworkPrefab.SpawnNetworkPrefab(cloudPrefab, (x) =>
        {
            if (x)
            {
                spawnedClouds.Add(x);
                x.networkObject.onDestroy.AddCallback(OnCloudDestroyed);

                if (cloudBellow)
                    cloudBellow.StartCoroutine(TravelCloud(x));
                else
                    x.networkObject.Destroy();
            }
        }, cloudPoints[0].position, cloudPoints[0].rotation);
    }

    private System.Collections.IEnumerator TravelCloud(HawkNetworkBehaviour networkBehaviour)
    {
        Rigidbody rb = networkBehaviour.GetComponent<Rigidbody>();
        if(rb)
        {
            if(moveDelay > 0.0f)
                yield return new WaitForSeconds(moveDelay);

            WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();

            // LastNode is the end point of the current segment, which runs from
            // cloudPoints[LastNode - 1] to cloudPoints[LastNode].
            int LastNode = 1;
            float time = Time.time;
            // For example, points 10 units apart at speed 2 give the first segment 5 seconds.
            float SecondsToNextNode = (cloudPoints[0].position - cloudPoints[1].position).magnitude / speed;
            while (LastNode < cloudPoints.Length)
            {
                yield return waitForFixedUpdate;

                // t is the elapsed fraction of the current segment. It can pass 1 by part of a
                // step; Lerp and Slerp clamp it, so the cloud lands exactly on the next point.
                float t = (Time.time - time) / SecondsToNextNode;

                if (rb)
                {
                    Transform Cur = cloudPoints[LastNode - 1];
                    Transform Next = cloudPoints[LastNode];
                    if(Cur && Next)
                    {
                        rb.MovePosition(Vector3.Lerp(Cur.position, Next.position, t));
                        rb.MoveRotation(Quaternion.Slerp(Cur.rotation, Next.rotation, t));
                    }

                    // Timing restarts at this step, so any overshoot past t = 1 is dropped rather
                    // than carried into the next segment.
                    if (t >= 1.0f)
                    {
                        time = Time.time;
                        LastNode++;

                        if (LastNode < cloudPoints.Length)
                            SecondsToNextNode = (cloudPoints[LastNode - 1].position - cloudPoints[LastNode].position).magnitude / speed;
                    }
                }
            }
        }

        // Reached after the final segment, or at once when the prefab has no Rigidbody.
        if (networkBehaviour)
            networkBehaviour.networkObject.Destroy();
    }

    private void OnCloudDestroyed(HawkNetworkObject networkObject)
    {
        if(networkObject.GetNetworkBehaviour())
            spawnedClouds.Remove(networkObject.GetNetworkBehaviour());
    }

    public void DestroyAll()
    {
        if(spawnedClouds != null)
        {
            // Iterates a copy because each destroy may trigger OnCloudDestroyed, which removes
            // entries from the list.
            foreach(var cloud in spawnedClouds.ToArray())
                cloud.networkObject.Destroy();

            spawnedClouds.Clear();
        }
    }
}

public class DreamCloudBellow : HawkNetworkBehaviour
{
    [SerializeField] private DreamCloudBellowCloud[] clouds;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void SpawnClouds()
    {
        foreach (var cloud in clouds)
            cloud.Spawn(this);
    }

    private void DestroyAllClouds()
    {
        foreach (var cloud in clouds)
            cloud.DestroyAll();
    }

    /// <summary>
    /// Clouds share the bellow's lifetime: destroying it destroys every cloud still travelling.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        DestroyAllClouds();
    }
}
