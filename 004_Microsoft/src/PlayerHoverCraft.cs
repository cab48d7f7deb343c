/*
 * Animates the hovercraft's propeller and steering fins and switches the vehicle with its driver.
 * A driver entering turns the engine on: the vehicle is enabled, the engine sound starts,
 * onEngineOn fires, and the Motor coroutine starts if it is not already running. Leaving does the
 * reverse, but Motor keeps spinning the propeller down and clears motorCoroutine only once its
 * speed reaches zero, so re-entering during spin-down reuses the running coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerHoverCraft : PlayerVehicle
{
    [SerializeField]
    private Transform properllaTransform;
    [SerializeField]
    private Transform[] finsTransform;

    /// <summary>
    /// Running Motor coroutine, or null once it has finished spinning down.
    /// </summary>
    private Coroutine motorCoroutine;

    public System.Action onEngineOn;
    public System.Action onEngineOff;

    private const float MaxMotorSpeed = 1200;
    private const float AccelerationMotorSpeed = 400;
    private const float FinsRotation = 200;
    private float yAngle;

    private bool bEngineOn;

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        if (currentDriver)
        {
            TurnEngineOn();            
        }
        else
        {
            TurnEngineOff();
        }
    }

    private void TurnEngineOn()
    {
        bEngineOn = true;
        if (motorCoroutine == null)
        {
            motorCoroutine = StartCoroutine(Motor());
        }        
        
        SetVehicleEnabled(true, false, false);

        var hoverCraftSound = GetComponent<PlayerHoverCraftSound>();
        if (hoverCraftSound)
        {
            hoverCraftSound.StartEngineSound();
        }
        onEngineOn?.Invoke();
    }

    private void TurnEngineOff()
    {
        bEngineOn = false;
        SetVehicleEnabled(false, false, false);

        var hoverCraftSound = GetComponent<PlayerHoverCraftSound>();
        if (hoverCraftSound)
        {
            hoverCraftSound.StopEngineSound();
        }
        onEngineOff?.Invoke();
    }    

    private IEnumerator Motor()
    {
        yield return null;

        var speed = 0f;
        var previousForward = transform.forward;

        if (!properllaTransform || finsTransform == null)
        {
            yield break;
        }

        do
        {
            yield return null;
            
            if (bEngineOn)
            {
                // Propeller speed ramps by 400 degrees per second toward 1200 while on, or toward
                // 0 while off, e.g. three seconds from rest to full.
                speed = Mathf.MoveTowards(speed, MaxMotorSpeed, Time.deltaTime * AccelerationMotorSpeed);
            }
            else
            {
                speed = Mathf.MoveTowards(speed, 0, Time.deltaTime * AccelerationMotorSpeed);
            }
            
            var forward = transform.forward;
            // This is the yaw turned since the last frame, smoothed with a 5 × deltaTime lerp;
            // fins point against the turn and move at most 200 degrees per second.
            var angle = Vector3.SignedAngle(previousForward, forward, Vector3.up);
            yAngle = Mathf.Lerp(yAngle, angle, Time.deltaTime * 5f);
            var targetRotation = Quaternion.AngleAxis(-yAngle, Vector3.up);
            for (int a = 0; a < finsTransform.Length; a++)
            {
                finsTransform[a].localRotation = Quaternion.RotateTowards(finsTransform[a].localRotation, targetRotation, Time.deltaTime * FinsRotation);
            }

            // The propeller spins about its local forward axis by speed × deltaTime degrees each
            // frame.
            properllaTransform.localRotation *= Quaternion.AngleAxis(speed * Time.deltaTime, Vector3.forward);

            previousForward = forward;
        } while (speed > 0);
        
        // The loop ends only after the engine is off and speed reaches zero, since speed is above
        // zero on every pass while the engine is on.
        motorCoroutine = null;
    }
}
