/*
 * Lifts non-kinematic rigidbodies that are inside a trigger collider. Trigger enter and exit keep
 * a list of bodies up to date, and each physics step sets every listed body's vertical velocity to
 * a fixed value. SetGravityBeam turns the lifting on or off by enabling or disabling the
 * component.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class GravityBeam : MonoBehaviour
{
    List<Rigidbody> rigidbodiesInBeam = new List<Rigidbody>();
    /// <summary>
    /// This is not applied as a force: the y velocity is set to 10 units per second each step, so
    /// bodies rise at the same speed whatever their mass.
    /// </summary>
    const float UpForce = 10.0f;
    private void FixedUpdate()
    {
        foreach(Rigidbody body in rigidbodiesInBeam)
        {
            if(body)
            {
               PlayerVehicle playerVehicle = body.GetComponent<PlayerVehicle>();
               if(playerVehicle)
                {
                    // Called on every step, so a vehicle stays non-optimized for as long as it is
                    // in the beam.
                    playerVehicle.SetIsOptimized(false);
                }

                Vector3 velocity = body.velocity;
                velocity.y = UpForce;
                body.velocity = velocity; 
            }
        }
    }
    private void OnTriggerEnter(Collider other)
    {
        if (other.attachedRigidbody && !other.attachedRigidbody.isKinematic
            //don't add ragdoll bodies
            && other.gameObject.layer != LayerMask.NameToLayer("Ragdoll"))
        {
            rigidbodiesInBeam.Add(other.attachedRigidbody);
        }
    }
    private void OnTriggerExit(Collider other)
    {
        if (other.attachedRigidbody && !other.attachedRigidbody.isKinematic)
        {
            // A body with several colliders is added once per collider, and each exit removes one
            // copy; removing a body that was never added, such as a ragdoll, does nothing.
            rigidbodiesInBeam.Remove(other.attachedRigidbody);
        }
    }
    public void SetGravityBeam(bool bIsEnabled)
    {
        // Disabling stops FixedUpdate, but Unity still sends trigger events to disabled scripts,
        // so the list stays current.
        enabled = bIsEnabled;
    }
}
