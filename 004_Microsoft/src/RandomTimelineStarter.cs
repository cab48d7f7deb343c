/*
 * On Awake, sets the PlayableDirector on the same object to a random initial time and plays it.
 */
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// Starts a timeline play at a random timestamp
/// </summary>
public class RandomTimelineStarter : MonoBehaviour
{

    [Header("If no timestamps are provided it will be random between 0 and the duration")]
    [SerializeField]
    private float[] timestampInSeconds; 

    private void Awake()
    {
        PlayableDirector playableDirector = GetComponent<PlayableDirector>();
        if (timestampInSeconds != null && timestampInSeconds.Length > 0)
        {
            // The integer Random.Range excludes its max, so the index always stays within 0 to
            // Length-1.
            int randomTimestamp = Random.Range(0, timestampInSeconds.Length);
            playableDirector.initialTime = timestampInSeconds[randomTimestamp];
        }
        else
        {
            // The float Range includes both ends, so a duration of 10 yields any start time from 0
            // to 10.
            playableDirector.initialTime = Random.Range(0.0f, (float)playableDirector.duration);
        }

        playableDirector.Play();
    }
}
