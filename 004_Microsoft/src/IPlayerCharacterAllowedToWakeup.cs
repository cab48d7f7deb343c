/*
 * Asks whether a character may wake up, given the collider it stands on.
 */
using UnityEngine;

public interface IPlayerCharacterAllowedToWakeup
{
	bool IsPlayerAllowedToWakeUp(PlayerCharacter playerCharacter, Collider standingOnCollider);
}
