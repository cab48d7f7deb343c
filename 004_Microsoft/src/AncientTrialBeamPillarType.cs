/*
 * Four pillar kinds named for times of day, valued 0 to 3 in order.
 */
using UnityEngine;

public enum AncientTrialBeamPillarType
{
	SunRise,
	Midday,
	SunSet,
	MidNight
}
