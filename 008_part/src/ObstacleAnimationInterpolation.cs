/*
 * Copies a target Transform's pose onto a Rigidbody in one of three ways, and switches the body's
 * collision detection on or off along with its detection mode. Apply moves the body through
 * physics, ApplyHard sets the body's pose directly, and ApplyLocal writes its Transform.
 */
using UnityEngine;
[System.Serializable]
public class ObstacleAnimationInterpolation
{
    [SerializeField] private Rigidbody rigidbody;
    [SerializeField] private Transform target;

    public void TurnOff()
    {
        rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
        rigidbody.detectCollisions = false;
    }

    public void TurnOn()
    {
        rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        rigidbody.detectCollisions = true;
    }

    public void ApplyHard()
    {
        rigidbody.position = target.position;
        rigidbody.rotation = target.rotation;
    }

    public void Apply()
    {
        // MovePosition and MoveRotation take effect on the next physics step, so interpolation and
        // contacts see the motion as a move rather than a teleport.
        rigidbody.MovePosition(target.position);
        rigidbody.MoveRotation(target.rotation);
    }

    public void ApplyLocal()
    {
        rigidbody.transform.position = target.position;
        rigidbody.transform.rotation = target.rotation;
    }
}
