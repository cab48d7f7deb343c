/*
 * Plays a one-shot sound through the sound room manager when this object's particles hit something
 * fast enough. The velocity limits are squared once at start and again on inspector edits, so each
 * collision compares squared speeds without taking a square root.
 */
using UnityEngine;
using System.Collections.Generic;

[DisallowMultipleComponent]
[RequireComponent(typeof(ParticleSystem))]
public class PlayOnCollisionParticle : MonoBehaviour
{
    [SerializeField]
    [FMODUnity.EventRef]
    private string sound = null;

    [SerializeField]
    private SoundRoom soundRoom;

    [SerializeField]
    private float minVelocityForSound = 0.0f;

    [SerializeField]
    private float maxVelocityForSound = 10000.0f;

    private ParticleSystem particleSystem;

    private float minVelocityForSoundSqr;
    private float maxVelocityForSoundSqr;

    private void Start()
    {
        particleSystem = GetComponent<ParticleSystem>();
        maxVelocityForSoundSqr = maxVelocityForSound * maxVelocityForSound;
        minVelocityForSoundSqr = minVelocityForSound * minVelocityForSound;
    }

    private void OnValidate()
    {
        maxVelocityForSoundSqr = maxVelocityForSound * maxVelocityForSound;
        minVelocityForSoundSqr = minVelocityForSound * minVelocityForSound;
    }

    private void OnParticleCollision(GameObject other)
    {
        collisionEvents.Clear();
        // Only the first collision event against this object is used, so one callback plays at
        // most one sound however many particles hit.
        if (ParticlePhysicsExtensions.GetCollisionEvents(particleSystem, other, collisionEvents) > 0)
        {
            ParticleCollisionEvent particleCollisionEvent = collisionEvents[0];
            float speedAtCollisionSqr = particleCollisionEvent.velocity.sqrMagnitude;
            // The speed must exceed the minimum and must not exceed the maximum. For example, with
            // limits 2 and 10 the squared bounds are 4 and 100, so a speed of exactly 10 (100)
            // passes but a speed of exactly 2 (4) is rejected.
            if (speedAtCollisionSqr > minVelocityForSoundSqr && speedAtCollisionSqr <= maxVelocityForSoundSqr)
            {
                WobblySoundRoomManager.PlayOneShot(soundRoom, sound, particleCollisionEvent.intersection);
            }
        }
    }

    //Used to store the collision events returned by the GetCollisionEvetns function. 
    //Defined as a static variable so we can reuse the List allocation.
    private static List<ParticleCollisionEvent> collisionEvents = new List<ParticleCollisionEvent>();
}
