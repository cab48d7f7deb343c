/*
 * Calls Kill(1.0f) on any player character whose collider, or a parent of it, collides with this
 * object.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class KillPlayerOnImpact : MonoBehaviour
{
    private void OnCollisionEnter(Collision collision)
	{
		PlayerCharacter playerCharacter = collision.collider.GetComponentInParent<PlayerCharacter>();
        if (playerCharacter)
        {
            playerCharacter.Kill(1.0f);
        }
	}
}
