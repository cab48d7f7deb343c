/*
 * Four bridge beam identifiers, valued 0 to 3 in declaration order.
 */
using UnityEngine;

public enum AncientTrialBridgeBeamType
{
	Beam_01,
	Beam_02,
	Beam_03,
	Beam_04
}
