/*
 * A gravity area that pulls bodies toward a target transform with a fixed strength, for everything
 * except player characters and vehicles.
 */
using HawkNetworking;
using UnityEngine;

public class WizardPropGravityDeviceGravity : BaseGravityArea
{
    [SerializeField] float force = 1.0f;
    [SerializeField]  private Transform target;

    public override Vector3 GetForceGravity(Vector3 position)
    {
        // Cancels normal gravity so the net pull points at the target; with gravity (0, -9.81, 0),
        // force 1 and the target straight above, this gives (0, 10.81, 0).
        return GetGravity(position) - Physics.gravity;
    }

    public override Vector3 GetGravity(Vector3 position)
    {
        Vector3 gravity = ((target.transform.position - position).normalized) * force;
        return gravity;
    }

    protected override void UpdateGravity()
    {
        foreach (GravityRigidbody gravityRigidbody in gravityRigidbodies)
        {
            Rigidbody rb = gravityRigidbody.GetRigidbody();
            // Bodies with gravity off are left alone; the others are woken so that a sleeping body
            // starts moving.
            if (rb.useGravity)
            {
                Vector3 gravity = GetForceGravity(rb.position);

                // wake up rigidbody
                rb.WakeUp();

                // apply gravity to the rb
                gravityRigidbody.ApplyVelocity(gravity);
            }
        }
    }

    protected override bool IsAllowed(HawkNetworkBehaviour networkBehaviour)
    {
        if (networkBehaviour is PlayerCharacter)
        {
            return false;
        }

        if (networkBehaviour is PlayerVehicle)
        {
            return false;
        }

        return true;
    }
    public override int GetPriority()
    {
        return 1000;
    }
}
