/*
 * Defines the road vehicle input message and the component that fills it from the local driver's
 * Rewired player. FillInput is a public static helper that resolves the action IDs on first use
 * and builds a complete VehicleRoadInput, so other components such as the flying car reuse the
 * same mapping. HandleInput wraps it with the usual checks for network readiness, a local driver,
 * an input manager and a Rewired player. On the wire the two axes are followed by one mask
 * carrying the three buttons.
 */
using System;
using HawkNetworking;
using Rewired;
using UnityEngine;

[Serializable]
public struct VehicleRoadInput : IInput, IHawkMessage
{
	public float acceleration;
	public float steering;
    public bool bHorn;
    public bool bHandbrake;
    public bool bBoost;

	public void ResetInput()
	{
		acceleration = 0;
		steering = 0;
        bHorn = false;
        // A reset input has the handbrake on, while the other two flags go false.
        bHandbrake = true;
        bBoost = false;
	}

	public void Deserialize(HawkNetReader reader)
	{
		acceleration = reader.ReadCompressedSingleInput();
		steering = reader.ReadCompressedSingleInput();
        bool bUnused1;
        bool bUnused2;
        bool bUnused3;
        bool bUnused4;
        bool bUnused5;

        // Eight flags are read to match the eight written by Serialize; the last five are padding
        // and are discarded.
        reader.ReadMask(out bHorn,
                        out bHandbrake,
                        out bBoost,
                        out bUnused1,
                        out bUnused2,
                        out bUnused3,
                        out bUnused4,
                        out bUnused5);
    }

    public void Serialize(HawkNetWriter writer)
    {
	    writer.WriteCompressedInput(acceleration);
        writer.WriteCompressedInput(steering);
        // Horn, handbrake and boost take the first three positions; the remaining five are always
        // false.
        writer.WriteMask(bHorn,
                        bHandbrake,
                        bBoost,
                        false,
                        false,
                        false,
                        false,
                        false);
    }
}

[DisallowMultipleComponent]
public class PlayerVehicleRoadInput : PlayerVehicleInput<VehicleRoadInput>, IVehicleRoadInput
{
	// Whether we use the gamepad triggers to accelerate/deaccelerate
	[Tooltip("Whether we use the gamepad triggers to accelerate/deaccelerate")]
	[SerializeField]
	private bool bUseTriggers = true;

	// Input
	private static bool bRewired_Input_Setup = false;
	/// <summary>
	/// Shared by every instance and by FillInput; each ID is 0 until InputSetup runs.
	/// </summary>
	private static int Rewired_Acceleration_id;
	private static int Rewired_Acceleration_Alt_id;
	private static int Rewired_SteerAxis_id;
    private static int Rewired_bHorn_id;
    private static int Rewired_Handbrake_id;
    private static int Rewired_VehicleBoost_id;

	private static void InputSetup()
	{
		if (bRewired_Input_Setup)
		{
			return;
		}

		bRewired_Input_Setup = true;

		Rewired_Acceleration_id = ReInput.mapping.GetActionId("Acceleration");
		// The alternate throttle reads the Vertical action.
		Rewired_Acceleration_Alt_id = ReInput.mapping.GetActionId("Vertical");
		Rewired_SteerAxis_id = ReInput.mapping.GetActionId("SteerAxis");
		Rewired_bHorn_id = ReInput.mapping.GetActionId("Horn");
		Rewired_Handbrake_id = ReInput.mapping.GetActionId("Handbrake");
		Rewired_VehicleBoost_id = ReInput.mapping.GetActionId("VehicleBoost");
	}

    public static VehicleRoadInput FillInput(Player player, bool bUseTriggers = true)
    {
        // Because the setup runs here, callers of FillInput need no separate setup step.
        InputSetup();

        // Example: with bUseTriggers false, the Vertical axis supplies acceleration instead of the
        // Acceleration axis.
        return new VehicleRoadInput
        {
            acceleration = bUseTriggers ? player.GetAxis(Rewired_Acceleration_id) : player.GetAxis(Rewired_Acceleration_Alt_id),
            steering = player.GetAxis(Rewired_SteerAxis_id),
            bHorn = player.GetButton(Rewired_bHorn_id),
            bHandbrake = player.GetButton(Rewired_Handbrake_id),
            bBoost = player.GetButton(Rewired_VehicleBoost_id)
        };
    }

	protected override void HandleInput()
	{
		if (!IsNetworkReady())
			return;

		PlayerController driverController = GetDriverController();
		if (driverController != null &&
			driverController.IsLocal())
		{
			PlayerControllerInputManager localPlayerControllerInputManager = driverController.GetPlayerControllerInputManager();
            if (localPlayerControllerInputManager != null)
			{
				Player player = localPlayerControllerInputManager.GetRewiredPlayer();
				if (player != null)
				{
                    var latestInput = FillInput(player, bUseTriggers);
					EnqueueInput(latestInput);
				}
			}
		}
	}
}
