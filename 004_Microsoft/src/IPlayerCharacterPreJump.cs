/*
 * Asks whether a character may jump, given the collider it stands on.
 */
using UnityEngine;

public interface IPlayerCharacterPreJump
{
	bool IsPlayerAllowedToJump(PlayerCharacter playerCharacter, Collider standingOnCollider);
}
