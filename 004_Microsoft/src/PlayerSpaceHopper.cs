/*
 * Space hopper vehicle that caches its required movement, input, sound and camera-focus components
 * in Awake and exposes them through getters. The movement component uses those getters to reach
 * the input and the sound. The vehicle enables itself whenever a driver is present and disables
 * itself when none is. It reports a value of 0 through IVehicleDamageOverride.
 */
using Events;
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerSpaceHopperMovement))]
[RequireComponent(typeof(PlayerSpaceHopperInput))]
[RequireComponent(typeof(PlayerSpaceHopperSound))]
[RequireComponent(typeof(CameraFocusVehicle))]
public class PlayerSpaceHopper : PlayerVehicleLand, IVehicleDamageOverride
{
    private PlayerSpaceHopperMovement movement;
    private PlayerSpaceHopperInput input;
    private PlayerSpaceHopperSound sound;
    private CameraFocusVehicle cameraFocus;

    protected override void Awake()
    {
        base.Awake();

        movement = GetComponent<PlayerSpaceHopperMovement>();
        input = GetComponent<PlayerSpaceHopperInput>();
        sound = GetComponent<PlayerSpaceHopperSound>();
        cameraFocus = GetComponent<CameraFocusVehicle>();
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);
        
        if (currentDriver)
        {
            SetVehicleEnabled(true);
        }
        else
        {
            SetVehicleEnabled(false);
        }
    }

    public PlayerSpaceHopperMovement GetPlayerSpaceHopperMovement()
    {
        return movement;
    }

    public PlayerSpaceHopperInput GetPlayerSpaceHopperInput()
    {
        return input;
    }

    public PlayerSpaceHopperSound GetPlayerSpaceHopperSound()
    {
        return sound;
    }

    public CameraFocusVehicle GetCameraFocus()
    {
        return cameraFocus;
    }

    public short GetVehicleDamageOverride()
    {
        return (short)0;
    }
}
