/*
 * Kills any player character immediately once one of its colliders, or a collider under it, enters
 * this trigger.
 */
using ModWobblyLife;
using UnityEngine;

[DisallowMultipleComponent]
public class WobbleRunDeathArea : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        var player = other.GetComponentInParent<ModPlayerCharacter>();
        if (player)
        {
            player.Kill(0.0f);
        }
    }
}
