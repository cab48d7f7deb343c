/*
 * Collects the local driver's cannon aim and fire button into a ControlledCannonInput and queues
 * it in the input buffer, which PlayerControlledCannon reads on the server through GetLatestInput.
 */
using HawkNetworking;
using UnityEngine;
using Rewired;

public struct ControlledCannonInput : IInput
{
    public float cameraY;
    public float cameraX;
    public bool bFire;

    /// <summary>
    /// Empty, so a reset leaves the aim and fire values as they were.
    /// </summary>
    public void ResetInput()
    {
    }

    /// <summary>
    /// Reads the fields in the order Serialize writes them (cameraX, cameraY, then bFire); changing
    /// one order without the other corrupts the input.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        cameraX = reader.ReadCompressedAngle();
        cameraY = reader.ReadCompressedAngle();
        bFire = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedAngle(cameraX);
        writer.WriteCompressedAngle(cameraY);
        writer.Write(bFire);
    }
}

public class PlayerControlledCannonInput : ActionInteractInputMonoBehaviour<ControlledCannonInput>
{
    private CameraFocusVehicle cameraFocus;

    protected override void Start()
    {
        base.Start();
        cameraFocus = GetComponentInChildren<CameraFocusVehicle>();
    }

    protected override void HandleInput()
    {
        // Without a CameraFocusVehicle child there is no aim to sample, so no input is queued.
        if (!cameraFocus)
        {
            return;
        }

        PlayerController driver = GetDriverController();
        if (driver && driver.IsLocal())
        {
            PlayerControllerInputManager inputManager = driver.GetPlayerControllerInputManager();
            if (inputManager)
            {
                Rewired.Player rewiredPlayer = inputManager.GetRewiredPlayer();
                if (rewiredPlayer != null)
                {
                    Vector3 rotationEulers = cameraFocus.GetRotationEulers();
                    ControlledCannonInput input = new ControlledCannonInput();
                    input.cameraX = rotationEulers.x;
                    input.cameraY = rotationEulers.y;
                    // GetButton stays true while the button is held, so bFire stays set and the
                    // cannon's one-second cooldown spaces the shots.
                    input.bFire = rewiredPlayer.GetButton("VehicleFire");
                    EnqueueInput(input, false);
                }
            }
        }
    }
}
