/*
 * Plow trailer that, on the server, presses its body downward in proportion to its speed. It also
 * reacts to a ground-displacement impactor. While plowing, it plays particles and a looping sound
 * and caps the base parent vehicle's top speed at 10 mph. It restores default movement when
 * plowing ends or the trailer detaches, and it adds no driver controls.
 */
using UnityEngine;

/// <summary>
/// Holds logic for a farming plow trailer.
/// </summary>
public class PlayerVehicleTrailerControlBasicPlow : PlayerVehicleTrailerControl
{
    /// <summary>
    /// Scaled by speed in FixedUpdate: at a speed of 4 the push along -up is 4 × 50 = 200.
    /// </summary>
    const float DownForce = 50.0f;

    [SerializeField][FMODUnity.EventRef] string plowingSound = "event:/Vehicles/Farming_Plowing";
    [SerializeField] ParticleSystem impactParticleSystem;

    MeshGroundDisplacementImpactor impactor;

    FMOD.Studio.EventInstance plowingSoundInstance;

    protected override void Awake()
    {
        base.Awake();

        impactor = GetComponent<MeshGroundDisplacementImpactor>();
        if (impactor)
        {
            // Listen for when plowing starts and finishes.
            impactor.onStartedGroundImpact += OnStartedGroundImpact;
            impactor.onFinishedGroundImpact += OnFinishedGroundImpact;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // On destroy the sound stops immediately, with no fade, because the object is going away.
        if (plowingSoundInstance.isValid())
        {
            plowingSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            plowingSoundInstance.release();
        }
    }

    void FixedUpdate()
    {
        // Force is applied only on the server peer. Before NetworkStart, networkObject is null and
        // nothing is applied.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (rigidbody)
        {
            rigidbody.AddForce(-transform.up * DownForce * rigidbody.velocity.magnitude);
        }
    }

    void OnStartedGroundImpact()
    {
        // Start particles and fx.
        SetPlowingFX(true);

        // Limit the top speed while plowing.
        PlayerVehicleRoad vehicleRoad = GetParentVehicle() as PlayerVehicleRoad;
        // GetParentVehicle returns the base of the chain, so the speed cap lands on the towing
        // vehicle even when other trailers are in between. Nothing happens while unattached.
        if (vehicleRoad)
        {
            PlayerVehicleRoadMovement vehicleRoadMovement = vehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
            if (vehicleRoadMovement)
            {
                vehicleRoadMovement.SetTopSpeedMPH(10.0f);
            }
        }
    }

    void OnFinishedGroundImpact()
    {
        // Stop particles and fx.
        SetPlowingFX(false);

        // Reset to default movement.
        PlayerVehicleRoad vehicleRoad = GetParentVehicle() as PlayerVehicleRoad;
        if (vehicleRoad)
        {
            PlayerVehicleRoadMovement vehicleRoadMovement = vehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
            if (vehicleRoadMovement)
            {
                vehicleRoadMovement.Reset();
            }
        }
    }

    protected override void OnTrailerDisconnected()
    {
        base.OnTrailerDisconnected();

        // Reset to default movement.
        PlayerVehicleRoad vehicleRoad = GetParentVehicle() as PlayerVehicleRoad;
        // Detaching mid-plow would otherwise leave the parent capped at 10 mph.
        if (vehicleRoad)
        {
            PlayerVehicleRoadMovement vehicleRoadMovement = vehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
            if (vehicleRoadMovement)
            {
                vehicleRoadMovement.Reset();
            }
        }
    }

    protected override void OnStartControling(PlayerController driverController)
    {
        // Doesn't add any new controls.
    }

    protected override void OnStopControling(PlayerController driverController)
    {
        // Doesn't add any new controls.
    }

    void SetPlowingFX(bool bPlowing)
    {
        if (bPlowing)
        {
            if (impactParticleSystem)
            {
                impactParticleSystem.Play();
            }

            // This guard keeps repeated start events from stacking several looping instances.
            if (!plowingSoundInstance.isValid())
            {
                plowingSoundInstance = FMODUnity.RuntimeManager.CreateInstance(plowingSound);
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(plowingSoundInstance, transform, rigidbody);
                plowingSoundInstance.start();
            }
        }
        else
        {
            if (impactParticleSystem)
            {
                impactParticleSystem.Stop();
            }

            if (plowingSoundInstance.isValid())
            {
                // Stops with a fade-out, then releases it. clearHandle makes isValid false, so the
                // next plow creates a fresh instance.
                plowingSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);

                // Be sure to release reference.
                plowingSoundInstance.release();
                plowingSoundInstance.clearHandle();
            }
        }
    }
}
