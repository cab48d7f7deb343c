/*
 * Runs a door-gated spawner of PuzzleTempleBallTrack objects, on the server only. While the door
 * is open, a new track spawns every spawnTimeSeconds and each track's ball runs. While it is
 * closed, the door object is shown, balls are paused at their start, and one paused track is kept
 * if none exist. Spawned tracks sit in a list that drops each one when its network object is
 * destroyed. Any tracks still listed are destroyed along with this system.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class PuzzleTempleBallSystem : HawkNetworkBehaviour
{
    [SerializeField]
    private float spawnTimeSeconds = 4.0f;

    [SerializeField]
    private PuzzleTempleBallTrack ballTrackPrefab;

    [SerializeField]
    private GameObject doorGameObject;

    [SerializeField]
    private bool bIsDoorOpen;

    List<PuzzleTempleBallTrack> spawnedTracks = new List<PuzzleTempleBallTrack>();
    /// <summary>
    /// Time.time of the last spawn, shifted on reopen so the countdown resumes where closing left
    /// it.
    /// </summary>
    float timeSinceSpawn;
    /// <summary>
    /// Seconds elapsed since the last spawn at the moment the door closed.
    /// </summary>
    float timeOffset;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        timeSinceSpawn = Time.time;

        SetDoorOpen(bIsDoorOpen);

        SpawnPuzzleBall();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if(networkObject != null && networkObject.IsServer())
        {
            // Runs backwards so an entry removed by OnBallTrackDestroyed during destruction cannot
            // shift indices not yet visited.
            for(int i = spawnedTracks.Count - 1; i >= 0; i--)
            {
                PuzzleTempleBallTrack puzzleTempleBallTrack = spawnedTracks[i];

                if(puzzleTempleBallTrack)
                {
                    puzzleTempleBallTrack.networkObject.Destroy();
                }
            }
        }
    }

    void Update()
    {
        if(networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        if(bIsDoorOpen)
        {
            if(Time.time - timeSinceSpawn >= spawnTimeSeconds)
            {
                timeSinceSpawn = Time.time;

                SpawnPuzzleBall();
            }
        }
        else
        {
            // With the door shut, the system still keeps one paused track ready.
            if(spawnedTracks.Count == 0)
            {
                SpawnPuzzleBall();
            }
        }
    }

    void SpawnPuzzleBall()
    {
        if(networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        if(!ballTrackPrefab)
        {
            return;
        }

        NetworkPrefab.SpawnNetworkPrefab(ballTrackPrefab.gameObject, (HawkNetworkBehaviour networkBehaviour) =>
        {
            PuzzleTempleBallTrack puzzleTempleBallTrack = networkBehaviour as PuzzleTempleBallTrack;
        
            if(puzzleTempleBallTrack)
            {
                // If this system was destroyed before the spawn finished, the new track is
                // destroyed instead of being tracked.
                if(gameObject)
                {
                    // The destroy callback keeps spawnedTracks free of destroyed tracks.
                    puzzleTempleBallTrack.networkObject.onDestroy.AddCallback(OnBallTrackDestroyed);
                    spawnedTracks.Add(puzzleTempleBallTrack);

                    if(bIsDoorOpen)
                    {
                        puzzleTempleBallTrack.ResumeBall();
                    }
                    else
                    {
                        puzzleTempleBallTrack.PauseBallAtStart();
                    }
                }
                else
                {
                    puzzleTempleBallTrack.networkObject.Destroy();
                }
            }
        }, null, null, null, true, false, false, true);
    }

    public void SetDoorOpen(bool bOpen)
    {
        if(networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        bIsDoorOpen = bOpen;

        if(doorGameObject)
        {
            // The door object is shown while closed and hidden while open.
            doorGameObject.SetActive(!bOpen);
        }

        if(bOpen == false)
        {
            // Example: with spawnTimeSeconds 4, closing 3 s after a spawn stores 3; reopening at
            // t=100 sets timeSinceSpawn to 97, so the next spawn comes at t=101.
            timeOffset = Time.time - timeSinceSpawn;
        }
        else
        {
            timeSinceSpawn = Time.time - timeOffset;
            timeOffset = Time.time;
        }


        // Existing tracks follow the new door state at once.
        for(int i = 0; i < spawnedTracks.Count; i++)
        {
            PuzzleTempleBallTrack puzzleTempleBallTrack = spawnedTracks[i];

            if(puzzleTempleBallTrack)
            {
                if(bOpen)
                {
                    puzzleTempleBallTrack.ResumeBall();
                }
                else
                {
                    puzzleTempleBallTrack.PauseBallAtStart();
                }
            }
        }
    }

    private void OnBallTrackDestroyed(HawkNetworkObject networkObject)
    {
        PuzzleTempleBallTrack puzzleTempleBallTrack = networkObject.GetNetworkBehaviour() as PuzzleTempleBallTrack;

        if(puzzleTempleBallTrack)
        {
            spawnedTracks.Remove(puzzleTempleBallTrack);
        }
    }
}
