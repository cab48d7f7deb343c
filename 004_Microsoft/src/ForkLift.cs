/*
 * Raises and lowers a forklift's fork by moving a ConfigurableJoint's target position, using
 * callbacks on the PlayerVehicleRoad set up in Awake. The local driver's button callbacks record
 * raise and lower state and mark it dirty. Each physics step, the driver's owning client sends one
 * direction byte to the server for each change (+1, -1 or 0). The server accepts the byte only
 * from the driver's owner, stores it as input and broadcasts whether the fork is moving, which
 * starts or stops a sound attached to the fork on every peer. On the server, FixedUpdate adds
 * input × MoveSpeed to the height each step and writes it to the joint.
 */
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.Localization;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVehicleRoad))]
public class ForkLift : MonoBehaviour
{
    /// <summary>
    /// Fork speed in units per second at full input. For example, input 1 with a 0.02 s step adds
    /// 0.04 per step.
    /// </summary>
    private const float MoveSpeed = 2f;
    private const string Rewired_Up = "Vehicle_Special_1";
    private const string Rewired_Down = "Vehicle_Special_3";
    [SerializeField]
    private float maxHeight = 5f;
    [SerializeField]
    private ConfigurableJoint forkJoint;
    [SerializeField]
    private LocalizedString forkLiftRaiseText;
    [SerializeField]
    private LocalizedString forkLiftLowerText;
    [SerializeField]
    [EventRef]
    private string forkLiftSound = "event:/Vehicles/Forklift_Mechanism";


    private byte RPC_SERVER_INPUT_UPDATED;
    private byte RPC_CLIENT_FORK_LIFT_MOVING;

    private PlayerVehicleRoad vehicleRoad;
    private HawkNetworkObject networkObject;
    private Vector3 startForkPosition;
    /// <summary>
    /// The fork height offset, changed only on the server and kept between -1 and maxHeight - 1.
    /// </summary>
    private float currentHeight;

    /// <summary>
    /// The server's current direction: -1, 0 or 1 as sent by the driver, or 0 after a driver
    /// change.
    /// </summary>
    private float input;
    private bool bClientRaise;
    private bool bClientLower;
    /// <summary>
    /// Set when either button changes; FixedUpdate clears it and sends one direction update.
    /// </summary>
    private bool bClientDirty;
    private FMOD.Studio.EventInstance forkLiftSoundInstance;
    private void Awake()
    {
        vehicleRoad = GetComponent<PlayerVehicleRoad>();
        if (vehicleRoad)
        {
            // Registers as callbacks of the road vehicle instead of as a network sub-behaviour, so
            // this component receives the vehicle's network start and RPC registration.
            vehicleRoad.networkStart.AddCallback(NetworkStart);
            vehicleRoad.registerRPCs.AddCallback(RegisterRPCs);
            vehicleRoad.onVehicleEnabledChanged += OnVehicleEnabledChanged;
            vehicleRoad.onPlayerDriverChanged += OnPlayerDriverChanged;
        }
        if (forkJoint)
        {
            startForkPosition = forkJoint.transform.localPosition;
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_INPUT_UPDATED = networkObject.RegisterRPC(ServerInputUpdated);
        RPC_CLIENT_FORK_LIFT_MOVING = networkObject.RegisterRPC(ClientForkLiftMoving);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnDestroy()
    {
        if (forkLiftSoundInstance.isValid())
        {
            forkLiftSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            forkLiftSoundInstance.release();
        }
        // Removes the local driver's input hints so no callbacks into this destroyed component
        // stay registered.
        if (vehicleRoad && vehicleRoad.GetDriverPlayerController() && vehicleRoad.GetDriverPlayerController().IsLocal())
        {
            StopControling(vehicleRoad.GetDriverPlayerController());
        }
    }
    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }
        if (networkObject.IsServer())
        {
            if (forkJoint)
            {
                currentHeight += input * MoveSpeed * Time.fixedDeltaTime;
                // With the default maxHeight of 5 the height stays between -1 and 4, a span equal
                // to maxHeight.
                currentHeight = Mathf.Clamp(currentHeight, -1, maxHeight-1);
                // The height is negated before it becomes the joint's target position along the up
                // axis.
                forkJoint.targetPosition = Vector3.up * -currentHeight;
            }
        }
        if (vehicleRoad)
        {
            PlayerController playerController = vehicleRoad.GetDriverPlayerController();
            // Only the client that owns the driver sends input, and only when something changed,
            // so holding a button sends nothing more.
            if (playerController && playerController.networkObject.IsOwner())
            {
                if(bClientDirty)
                {
                    bClientDirty = false;
                    sbyte dir = 0;
                    // Raise takes priority, so holding both buttons sends +1.
                    if(bClientRaise)
                    {
                        dir = 1;
                    }
                    else if (bClientLower)
                    {
                        dir = -1;
                    }
                    networkObject.SendRPC(RPC_SERVER_INPUT_UPDATED, RPCRecievers.Server, dir);
                }
            }
        }
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Stops the fork on the server whenever the driver changes, so a departing driver cannot
        // leave it moving.
        SetServerInput(0);
        if (previousDriver && previousDriver.IsLocal())
        {
            StopControling(previousDriver);
        }
        if (currentDriver && currentDriver.IsLocal())
        {
            StartControling(currentDriver);
        }
    }
    private void StartControling(PlayerController driverController)
    {
        PlayerControllerInputHint inputHint = driverController.GetPlayerControllerInputHint();
        if (inputHint)
        {
            inputHint.AddHint(this, Rewired_Up, forkLiftRaiseText.GetLocalizedString(), OnRaise_ButtonUpdate);
            inputHint.AddHint(this, Rewired_Down, forkLiftLowerText.GetLocalizedString(), OnLower_ButtonUpdate);
        }
    }
    private void StopControling(PlayerController driverController)
    {
        PlayerControllerInputHint inputHint = driverController.GetPlayerControllerInputHint();
        if (inputHint)
        {
            inputHint.RemoveHint(this, Rewired_Up);
            inputHint.RemoveHint(this, Rewired_Down);
        }
    }
    private void OnRaise_ButtonUpdate(InputHintData hintData, Player player)
    {
        bool bValue = true;
        bool bClient = this.bClientRaise;
        if (player.GetButton(hintData.actionName))
        {
            this.bClientRaise = true;
        }
        else
        {
            this.bClientRaise = false;
        }
        if (this.bClientRaise != bClient)
        {
            // bValue is always true, so this only marks the input as dirty; it never clears it.
            this.bClientDirty |= bValue;
        }
    }
    private void OnLower_ButtonUpdate(InputHintData hintData, Player player)
    {
        bool bValue = true;
        bool bClient = this.bClientLower;
        if (player.GetButton(hintData.actionName))
        {
            this.bClientLower = true;
        }
        else
        {
            this.bClientLower = false;
        }
        if(this.bClientLower != bClient)
        {
            this.bClientDirty |= bValue;
        }
    }
    private void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        // Disabling the component stops FixedUpdate, which pauses fork movement and input sending
        // while the vehicle is disabled.
        this.enabled = bVehicleEnabled;
    }
    private void ServerInputUpdated(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }
        PlayerController playerController = vehicleRoad.GetDriverPlayerController();
        // Ignores input from anyone other than the owner of the current driver.
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            SetServerInput(reader.ReadSByte());
        }
    }
    private void ClientForkLiftMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        if (forkJoint == null)
        {
            return;
        }
        if (reader.ReadBoolean())
        {
            if (!forkLiftSoundInstance.isValid())
            {
                // The sound is attached to the fork's transform and rigidbody so it follows the
                // fork.
                forkLiftSoundInstance = RuntimeManager.CreateInstance(forkLiftSound);
                RuntimeManager.AttachInstanceToGameObject(forkLiftSoundInstance, forkJoint.transform, forkJoint.GetComponent<Rigidbody>());
                forkLiftSoundInstance.start();
            }
        }
        else
        {
            if(forkLiftSoundInstance.isValid())
            {
                // Triggers the event's cue to play its ending, then releases it and clears the
                // handle so the next start creates a new instance.
                forkLiftSoundInstance.triggerCue();
                forkLiftSoundInstance.release();
                forkLiftSoundInstance.clearHandle();
            }
        }
    }
    private void SetServerInput(float input)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        this.input = input;
        // Casting truncates the value, but callers only pass -1, 0 or 1, so any nonzero direction
        // counts as moving. Every change is broadcast to all peers, including the server itself.
        bool bIsMoving = (int)input != 0;
        networkObject.SendRPC(RPC_CLIENT_FORK_LIFT_MOVING, true, RPCRecievers.All, bIsMoving);
    }
}
