/*
 * Extends road movement with a cab that turns on a configurable joint toward the camera yaw from
 * the wrecking ball input, plus a rotate sound that plays while the cab moves. Each physics tick
 * compares the cab's local rotation with the previous tick's and starts the sound or fades it out.
 * Disabling or destroying the vehicle stops the sound.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using HawkNetworking;

public class PlayerVehicleWreckingBallMovement : PlayerVehicleRoadMovement
{
    [SerializeField] private ConfigurableJoint cabJoint;

    [SerializeField, EventRef]
    private string cabRotateSound = "event:/Vehicles/WreckingBall_Rotate";
    
    private PlayerVehicleWrecklingBallInput wreckingBallInput;

    private Quaternion startRotation;
    
    private EventInstance cabRotateSoundInstance;
    private Quaternion previousCabRotation;

    protected override void Awake()
    {
        base.Awake();

        // The cab's initial local rotation is the reference for every target rotation.
        startRotation = cabJoint.transform.localRotation;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (cabRotateSoundInstance.isValid())
        {
            cabRotateSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            cabRotateSoundInstance.release();
        }
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        wreckingBallInput = GetComponent<PlayerVehicleWrecklingBallInput>();
    }

    protected override void OnSimulateVehicleInput(VehicleRoadInput input)
    {
        base.OnSimulateVehicleInput(input);

        VehicleWreckingBallInput wreckingBallInput = this.wreckingBallInput.GetLatestInput();
        // The target is the start rotation turned about up by 180 degrees plus the camera yaw:
        // cameraY 0 gives 180, and cameraY 90 gives 270.
        cabJoint.targetRotation = startRotation * Quaternion.AngleAxis(180f + wreckingBallInput.cameraY, Vector3.up);
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        if (!bVehicleEnabled && cabRotateSoundInstance.isValid())
        {
            cabRotateSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            cabRotateSoundInstance.release();
            // Clearing the handle makes isValid false, so UpdateCabSound creates a new instance
            // when the cab moves again.
            cabRotateSoundInstance.clearHandle();
        }
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();
        
        UpdateCabSound();
    }

    private void UpdateCabSound()
    {
        Quaternion localRotation = cabJoint.transform.localRotation;

        // A turn of at least 0.01 degrees since the previous tick counts as rotating.
        if (Quaternion.Angle(localRotation, previousCabRotation) >= 0.01f)
        {
            if (!cabRotateSoundInstance.isValid())
            {
                cabRotateSoundInstance = RuntimeManager.CreateInstance(cabRotateSound);
                RuntimeManager.AttachInstanceToGameObject(cabRotateSoundInstance, cabJoint.transform);
                cabRotateSoundInstance.start();
            }
        }
        else
        {
            if (cabRotateSoundInstance.isValid())
            {
                cabRotateSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                cabRotateSoundInstance.release();
                cabRotateSoundInstance.clearHandle();
            }
        }
        
        // Stored after the comparison so that the next tick measures only its own change.
        previousCabRotation = localRotation;
    }
}
