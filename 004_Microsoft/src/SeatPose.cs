/*
 * Poses Sit, Stand and Saddle, valued 0 to 2.
 */
using UnityEngine;

public enum SeatPose
{
	Sit,
	Stand,
	Saddle
}
