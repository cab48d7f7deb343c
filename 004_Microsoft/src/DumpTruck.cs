/*
 * Lets the local driver raise or lower a truck's dump bed with two input hints, while the server
 * moves the bed joint and tells every client when the bed is moving so a looping mechanism sound
 * can start and stop. When a local player becomes driver, the hint callbacks turn button state
 * into a mode and ClientDriverSetMode sends that mode to the server as a byte. ServerSetMode
 * checks the sender, stores the mode and starts ServerCurrentMode if no loop is running. That loop
 * steps the joint's target rotation each physics step until the mode is None, broadcasting a
 * moving flag at its start and end. ClientSetMoving, accepted only from the host, creates or
 * releases the sound instance.
 */
using FMODUnity;
using HawkNetworking;
using Rewired;
using System.Collections;
using UnityEngine;
using UnityEngine.Localization;
public class DumpTruck : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Both action names are used to add the hints and to remove them, so StartControlling and
    /// StopControlling must use the same pair.
    /// </summary>
    private const string Rewired_Up = "Vehicle_Special_1";
    private const string Rewired_Down = "Vehicle_Special_3";
    [SerializeField]
    [EventRef]
    private string dumpSound = "event:/Vehicles/DumpTruck_Mechanism";
    /// <summary>
    /// These ids are assigned in RegisterRPCs, and every SendRPC in this class depends on them
    /// having been set there.
    /// </summary>
    private byte RPC_CLIENT_SET_MOVING;
    private byte RPC_SERVER_SET_MODE;
    [SerializeField]
    private ConfigurableJoint dumpJoint;
    [SerializeField]
    private LocalizedString raiseText;
    [SerializeField]
    private LocalizedString lowerText;
    private PlayerController currentDriver;
    private PlayerVehicleSound vehicleSound;
    private bool bMoving;
    /// <summary>
    /// Serves two roles: on the driving client it holds the mode last requested, and on the server
    /// it is the value ServerCurrentMode reads on every step.
    /// </summary>
    private DumpTruckMode currentMode;
    /// <summary>
    /// Non-null while the server's movement loop runs; ServerSetMode checks it so that at most one
    /// loop runs at a time.
    /// </summary>
    private Coroutine serverCurrentModeCoroutine;
    private FMOD.Studio.EventInstance dumpSoundInstance;
    private enum DumpTruckMode
    {
        None,
        Raise,
        Lower
    }
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(ClientSetMoving);
        RPC_SERVER_SET_MODE = networkObject.RegisterRPC(ServerSetMode);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        PlayerVehicle playerVehicle = GetComponent<PlayerVehicle>();
        playerVehicle.onPlayerDriverChanged += OnPlayerDriverChanged;
        // Covers a driver who was already seated before this component started; there is no
        // previous driver to stop.
        if(playerVehicle.GetDriverPlayerController())
        {
            OnPlayerDriverChanged(null, null, playerVehicle.GetDriverPlayerController());
        }
        vehicleSound = GetComponent<PlayerVehicleSound>();
    }
    private void OnDestroy()
    {
        // Removes the input hints so the driver's hint list keeps no callbacks into this destroyed
        // component.
        if (currentDriver && currentDriver.IsLocal())
        {
            StopControlling(currentDriver);
        }
        if (dumpSoundInstance.isValid())
        {
            dumpSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            dumpSoundInstance.release();
            dumpSoundInstance.clearHandle();
        }
    }
    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Stored before the hints are added because ClientDriverSetMode only sends a request while
        // the stored driver is local.
        this.currentDriver = currentDriver;
        if (previousDriver && previousDriver.IsLocal())
        {
            StopControlling(previousDriver);
        }
        if (currentDriver && currentDriver.IsLocal())
        {
            StartControlling(currentDriver);
        }
    }
    private void StartControlling(PlayerController localController)
    {
        if (localController)
        {
            PlayerControllerInputHint inputHint = localController.GetPlayerControllerInputHint();
            if (inputHint)
            {
                inputHint.AddHint(this, Rewired_Up, raiseText.GetLocalizedString(), OnRaiseInput);
                inputHint.AddHint(this, Rewired_Down, lowerText.GetLocalizedString(), OnLowerInput);
            }
        }
    }
    private void OnRaiseInput(InputHintData hintData, Player player)
    {
        // Raising starts only from None, so the raise button does nothing while lowering, and
        // releasing it only ends a raise. When both buttons are held, the mode that began first is
        // kept.
        if (player.GetButton(hintData.actionName))
        {
            if (currentMode == DumpTruckMode.None)
            {
                ClientDriverSetMode(DumpTruckMode.Raise);
            }
        }
        else if (currentMode == DumpTruckMode.Raise)
        {
            ClientDriverSetMode(DumpTruckMode.None);
        }
    }
    private void OnLowerInput(InputHintData hintData, Player player)
    {
        if (player.GetButton(hintData.actionName))
        {
            if (currentMode == DumpTruckMode.None)
            {
                ClientDriverSetMode(DumpTruckMode.Lower);
            }
        }
        else if (currentMode == DumpTruckMode.Lower)
        {
            ClientDriverSetMode(DumpTruckMode.None);
        }
    }
    private void StopControlling(PlayerController localController)
    {
        if (localController)
        {
            PlayerControllerInputHint inputHint = localController.GetPlayerControllerInputHint();
            if (inputHint)
            {
                inputHint.RemoveHint(this, Rewired_Up);
                inputHint.RemoveHint(this, Rewired_Down);
            }
        }
    }
    /// <summary>
    /// Runs on the server while a mode is active
    /// </summary>
    private IEnumerator ServerCurrentMode()
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
        networkObject.SendRPC(RPC_CLIENT_SET_MOVING, RPCRecievers.All, true);
        // A change from Raise to Lower during the loop only changes the target angle; the loop
        // ends only when the mode becomes None.
        while (currentMode != DumpTruckMode.None)
        {
            yield return waitForFixedUpdate;
            // Aims at the joint's high angular X limit when raising and its low limit when
            // lowering. MoveTowardsAngle moves the X angle by fixedDeltaTime × 50 degrees without
            // overshooting, for example 0.02 × 50 = 1 degree per step, which is 50 degrees per
            // second.
            float newAngle = (currentMode == DumpTruckMode.Raise) ? dumpJoint.highAngularXLimit.limit : dumpJoint.lowAngularXLimit.limit;
            Vector3 euler = dumpJoint.targetRotation.eulerAngles;
            euler.x = Mathf.MoveTowardsAngle(euler.x, newAngle, Time.fixedDeltaTime * 50f);
            dumpJoint.targetRotation = Quaternion.Euler(euler);
        }
        networkObject.SendRPC(RPC_CLIENT_SET_MOVING, RPCRecievers.All, false);

        // Clearing the handle lets a later ServerSetMode start a new loop.
        serverCurrentModeCoroutine = null;
        yield break;
    }
    /// <summary>
    /// Called from driver to server
    /// </summary>
    private void ServerSetMode(HawkNetReader reader, HawkRPCInfo info)
    {
        // The host may set the mode in any case; any other sender must own the current driver's
        // network object, or the request is dropped.
        if (!info.sender.IsHost)
        {
            if (!currentDriver || currentDriver.networkObject.GetOwner() != info.sender)
            {
                return;
            }
        }
        DumpTruckMode newMode = (DumpTruckMode)reader.ReadByte();
        currentMode = newMode;
        // A coroutine cannot be started on an inactive object, and a running loop picks up the new
        // mode on its next step, so a loop starts only when none is active and the mode is not
        // None.
        if(gameObject.activeInHierarchy && serverCurrentModeCoroutine == null && currentMode != DumpTruckMode.None)
        {
            serverCurrentModeCoroutine = StartCoroutine(ServerCurrentMode());
        }
    }

    /// <summary>
    /// Called from the server to clients
    /// </summary>
    private void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        // Accepts the moving flag only when the host sent it.
        if (!info.sender.IsHost)
        {
            return;
        }
        SetMoving_Internal(reader.ReadBoolean());
    }
    /// <summary>
    /// Called from drivers to server
    /// </summary>
    /// <param name="currentMode">The mode requested by the driver</param>
    private void ClientDriverSetMode(DumpTruckMode currentMode)
    {
        // Sends nothing when the mode is unchanged, so repeated reports of the same button state
        // cost no RPC.
        if(this.currentMode == currentMode)
        {
            return;
        }
        if (currentDriver && currentDriver.IsLocal())
        {
            // Set before the server replies so the input handlers see the new mode at once.
            this.currentMode = currentMode;
            networkObject.SendRPC(RPC_SERVER_SET_MODE, RPCRecievers.Server, (byte)currentMode);
        }
    }
    private void SetMoving_Internal(bool bMoving)
    {
        // Ignoring repeats keeps a second true from creating another sound instance and a second
        // false from releasing the instance twice.
        if (this.bMoving == bMoving)
        {
            return;
        }
        this.bMoving = bMoving;
        if (bMoving)
        {
            if (!dumpSoundInstance.isValid())
            {
                dumpSoundInstance = vehicleSound.CreateAudioEvent(dumpSound, true, true, true);
                dumpSoundInstance.start();
            }
        }
        else
        {
            if(dumpSoundInstance.isValid())
            {
                // Passes the instance to the vehicle sound to play its ending cue, then drops this
                // handle so the next start creates a new instance.
                vehicleSound.DestroyAudioEvent_TriggerCue(dumpSoundInstance);
                dumpSoundInstance.release();
                dumpSoundInstance.clearHandle();
            }
        }
    }
}
