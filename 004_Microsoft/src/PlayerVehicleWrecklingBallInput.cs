/*
 * Builds wrecking ball input for the local driver only, once per input update. Road input comes
 * from the driver's Rewired player through PlayerVehicleRoadInput.FillInput, optionally using the
 * triggers. A camera yaw relative to the vehicle is added when a CameraFocusVehicle child exists,
 * and then the input is queued.
 */
using UnityEngine;
using HawkNetworking;
using Rewired;

public class PlayerVehicleWrecklingBallInput : PlayerVehicleInput<VehicleWreckingBallInput>, IVehicleRoadInput
{
    [Tooltip("Whether we use the gamepad triggers to accelerate/deaccelerate")]
    [SerializeField]
    private bool bUseTriggers = true;

    private CameraFocusVehicle cameraFocus;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        cameraFocus = GetComponentInChildren<CameraFocusVehicle>();
    }

    protected override void HandleInput()
    {
        if (!IsNetworkReady())
        {
            return;
        }

        var driverController = GetDriverController();
        if (driverController == null)
        {
            return;
        }

        if (!driverController.IsLocal())
        {
            return;
        }

        var playerControllerInputManager = driverController.GetPlayerControllerInputManager();
        if (playerControllerInputManager == null)
        {
            return;
        }

        var rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
        if (rewiredPlayer == null)
        {
            return;
        }

        var roadControllerInput = PlayerVehicleRoadInput.FillInput(rewiredPlayer, bUseTriggers);
        // The yaw is the signed angle from the flattened camera-to-vehicle direction to the
        // vehicle's forward, plus 180, passed through Clamp0360; e.g. a camera straight behind
        // gives 0 + 180 = 180.
        var diff = networkObject.GetNetworkBehaviour().transform.position - driverController.GetGameplayCamera().transform.position;
        diff.y = 0f;
        var yAngle = Vector3.SignedAngle(diff.normalized, networkObject.GetNetworkBehaviour().transform.forward, Vector3.up);
        yAngle += 180f;
        yAngle = HawkMathUtils.Clamp0360(yAngle);
        var input = new VehicleWreckingBallInput() { roadInput = roadControllerInput };
        if (cameraFocus)
        {
            input.cameraY = yAngle;
        }
        EnqueueInput(input);
    }

    /// <summary>
    /// This explicit implementation exposes only the road part to code that handles road vehicles.
    /// </summary>
    VehicleRoadInput IVehicleRoadInput.GetLatestInput()
    {
        return GetLatestInput().roadInput;
    }
}
