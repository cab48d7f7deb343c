/*
 * Extends IModGrabbable with callbacks for when a player's ragdoll hand grabs or releases the
 * object.
 */
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

public interface IGrabInteract : IModGrabbable
{
	void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint);

	void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint);
}
