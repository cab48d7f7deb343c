/*
 * Marker component whose position and forward axis are where PuzzleBeam casts its first ray.
 */
using UnityEngine;

public class PuzzleBeamStart : MonoBehaviour
{

}
