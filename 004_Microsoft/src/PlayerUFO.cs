/*
 * Air vehicle that switches its engine as a unit: each switch updates the sound, enables or
 * disables the vehicle and raises the matching event.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(PlayerUFOMovement))]
[RequireComponent(typeof(PlayerUFOInput))]
[RequireComponent(typeof(PlayerUFOSound))]
[DisallowMultipleComponent]
public class PlayerUFO : PlayerVehicleAir
{
    public Action<PlayerUFO> onEngineOn = null;
    public Action<PlayerUFO> onEngineOff = null;

    private bool bEngineOn = false;

    public void TurnEngineOn()
    {
        // Repeated calls are ignored, so onEngineOn fires once per actual change.
        if (bEngineOn)
        {
            return;
        }

        bEngineOn = true;
        // A missing sound component skips only the sound step, and enabling and the event still
        // happen.
        PlayerUFOSound ufoSound = GetComponent<PlayerUFOSound>();
        if (ufoSound)
        {
            ufoSound.SetEngineOn(true);
        }
        SetVehicleEnabled(true);

        onEngineOn?.Invoke(this);
    }

    public void TurnEngineOff()
    {
        if (!bEngineOn)
        {
            return;
        }

        bEngineOn = false;
        PlayerUFOSound ufoSound = GetComponent<PlayerUFOSound>();
        if (ufoSound)
        {
            ufoSound.SetEngineOn(false);
        }
        SetVehicleEnabled(false);

        onEngineOff?.Invoke(this);
    }

    public bool IsEngineOn()
    {
        return bEngineOn;
    }
}
