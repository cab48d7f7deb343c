/*
 * Kills any living player character whose collider, or a parent of that collider, enters this
 * trigger, using the configured respawn delay.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class DeathArea : MonoBehaviour
{
    [SerializeField] private float respawnSeconds = 1.0f;
    
    private void OnTriggerEnter(Collider other)
    {
        PlayerCharacter character = other.GetComponentElseParent<PlayerCharacter>();
        if (character && !character.IsDead())
            character.Kill(respawnSeconds);
    }
}
