/*
 * Animates a vehicle whose body and wheels pivot on their own. While the vehicle is enabled, a
 * per-frame coroutine eases the body's local yaw toward the steering angle, spins the wheel
 * transforms from the speed, and starts or stops a turning sound as the steering direction
 * changes. NetworkStart applies the current enabled state and then follows enable changes, which
 * start the coroutine or stop it together with the sound.
 */
using System.Collections;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PlayerVehicleRoadDoubleBody : HawkNetworkSubBehaviour
{
    private enum BodySoundMode
    {
        None,
        Left,
        Right
    }

    [SerializeField]
    private Transform bodyTransform;

    [SerializeField]
    private Transform[] wheelTransforms;

    [SerializeField]
    [FMODUnity.EventRef]
    private string bodyTurnSound;

    private Coroutine updateWheelsCoroutine;

    /// <summary>
    /// FMOD instance for the turn sound. It is checked with isValid before it is stopped, and its
    /// handle is cleared after release, so the check fails until a new instance is created.
    /// </summary>
    private FMOD.Studio.EventInstance bodyRotateInstance;

    private BodySoundMode soundMode;

    private float localWheelSpin;

    /// <summary>
    /// Smoothed body yaw in degrees. localWheelSpin adds up wheel roll in degrees and never wraps.
    /// </summary>
    private float localWheelRotation;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        PlayerVehicle playerVehicle = GetComponent<PlayerVehicle>();
        OnVehicleEnabledChanged(playerVehicle.IsVehicleEnabled());
        playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
    }

    private void OnDestroy()
    {
        if (bodyRotateInstance.isValid())
        {
            bodyRotateInstance.stop(STOP_MODE.IMMEDIATE);
            bodyRotateInstance.release();
        }
    }

    private IEnumerator UpdateWheels()
    {
        PlayerVehicleRoadMovement movement = GetComponent<PlayerVehicleRoadMovement>();
        // With no body transform the coroutine ends at once, so the wheels are not animated
        // either.
        if (bodyTransform)
        {
            while (true)
            {
                yield return null;
                float currentSteerAngle = movement.GetCurrentSteerAngle();
                UpdateSound(movement);
                // LerpAngle with t = deltaTime × 10 moves the body 20% of the remaining angle each
                // frame at a 0.02 s frame.
                localWheelRotation = Mathf.LerpAngle(localWheelRotation, currentSteerAngle, Time.deltaTime * 10f);
                bodyTransform.localRotation = Quaternion.AngleAxis(localWheelRotation, Vector3.up);
                localWheelSpin += movement.GetCurrentSpeed() * Time.deltaTime * 10f;
                if (wheelTransforms != null)
                {
                    Quaternion b = Quaternion.AngleAxis(localWheelSpin, Vector3.right);
                    for (int i = 0; i < wheelTransforms.Length; i++)
                    {
                        wheelTransforms[i].localRotation = b;
                    }
                }
            }
        }
    }

    private void UpdateSound(PlayerVehicleRoadMovement movement)
    {
        float currentSteerAngle = movement.GetCurrentSteerAngle();
        BodySoundMode bodySoundMode = BodySoundMode.None;
        // A steering angle above 1 gives Right, below -1 gives Left, and anything between gives
        // None; the sound reacts only when this mode changes.
        bodySoundMode = ((currentSteerAngle > 1f) ? BodySoundMode.Right : ((!(currentSteerAngle < -1f)) ? BodySoundMode.None : BodySoundMode.Left));
        if (soundMode == bodySoundMode)
        {
            return;
        }
        soundMode = bodySoundMode;
        if (bodyRotateInstance.isValid())
        {
            bodyRotateInstance.stop(STOP_MODE.ALLOWFADEOUT);
            bodyRotateInstance.release();
            bodyRotateInstance.clearHandle();
        }
        // Returning to None with the body within 10 degrees of straight stays silent;
        // straightening from a larger angle plays the turn sound again.
        if (soundMode == BodySoundMode.None && Mathf.Abs(localWheelRotation) < 10f)
        {
            return;
        }
        if (!string.IsNullOrEmpty(bodyTurnSound))
        {
            bodyRotateInstance = RuntimeManager.CreateInstance(bodyTurnSound);
            RuntimeManager.AttachInstanceToGameObject(bodyRotateInstance, transform, (Rigidbody)null);
            bodyRotateInstance.start();
        }
    }

    private void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        if (bVehicleEnabled)
        {
            if (updateWheelsCoroutine == null && gameObject.activeInHierarchy)
            {
                updateWheelsCoroutine = StartCoroutine(UpdateWheels());
            }
            return;
        }
        if (bodyRotateInstance.isValid())
        {
            bodyRotateInstance.stop(STOP_MODE.ALLOWFADEOUT);
            bodyRotateInstance.release();
            bodyRotateInstance.clearHandle();
        }
        // The mode is reset so that, after the vehicle is enabled again, the first steer past ±1
        // degree counts as a change and starts the sound.
        soundMode = BodySoundMode.None;
        if (updateWheelsCoroutine != null)
        {
            StopCoroutine(updateWheelsCoroutine);
            updateWheelsCoroutine = null;
        }
    }
}
