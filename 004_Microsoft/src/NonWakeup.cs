/*
 * Component, at most one per GameObject, that answers every wake-up query with false.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class NonWakeup : MonoBehaviour, IPlayerCharacterAllowedToWakeup
{
    public bool IsPlayerAllowedToWakeUp(PlayerCharacter playerCharacter, Collider standingOnCollider)
    {
        return false;
    }
}
