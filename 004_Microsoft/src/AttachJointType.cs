/*
 * Chooses between a hinge joint and a fixed joint, valued 0 and 1.
 */
using UnityEngine;

public enum AttachJointType
{
	HingeJoint,
	FixedJoint
}
