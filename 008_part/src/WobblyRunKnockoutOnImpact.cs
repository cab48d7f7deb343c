/*
 * Knocks out any ragdoll that hits this collider with a relative speed above 1.5.
 */
using UnityEngine;

public class WobblyRunKnockoutOnImpact : MonoBehaviour
{
    private void OnCollisionEnter(Collision collision)
    {
        if (collision.relativeVelocity.magnitude > 1.5f)
        {
            var ragDoll = collision.collider.GetComponentInParent<RagdollController>();
            if (ragDoll)
            {
                ragDoll.Knockout();
            }
        }
    }
}
