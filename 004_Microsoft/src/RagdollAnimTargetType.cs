/*
 * One bit per ragdoll animation target; ChestAnim implicitly takes 2, between 1 and 4.
 */
using UnityEngine;

public enum RagdollAnimTargetType
{
	HipAnim = 1,
	ChestAnim,
	HeadAnim = 4,
	LeftUpperArmAnim = 8,
	LeftLowerArmAnim = 16,
	RightUpperArmAnim = 32,
	RightLowerArmAnim = 64,
	LeftUpperLegAnim = 128,
	LeftLowerLegAnim = 256,
	RightUpperLegAnim = 512,
	RightLowerLegAnim = 1024
}
