/*
 * Runs the harvester attachment of a road vehicle: it raises and lowers the arm, switches the
 * spinning blade joint on and off across the network, plays the looping harvester sound and
 * harvests crops the blade touches. The local driver gets input hints whose callbacks poll the
 * buttons. A harvest toggle calls SetHavesterMachineOn. On a client that sends a request to the
 * server, which checks the sender and then sends a buffered RPC to all peers. That RPC runs
 * SetHavesterMachineOn_Internal, which drives the joint motor, the sound and the blade collider.
 * The server turns the machine off whenever the driver changes or the arm updates.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.Localization;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVehicleRoad))]
public class PlayerVehicleHarvester : HawkNetworkSubBehaviour
{
	/// <summary>
	/// Each action name does two jobs: it is the key that RemoveHint uses, and it is the button the
	/// callbacks poll through hintData.actionName.
	/// </summary>
	private const string ToggleArm = "Vehicle_Special_1";
	private const string ToggleHavester = "Vehicle_Special_2";

	/// <summary>
	/// RPC ids are assigned in RegisterRPCs, which must run before any SendRPC below uses them.
	/// </summary>
	private byte RPC_CLIENT_SET_HAVESTER_MACHINE_ON;
	private byte RPC_SERVER_REQUEST_SET_HAVESTER_MACHINE_ON;
	private byte RPC_CLIENT_ON_HARVESTED;
	[FMODUnity.EventRef]
	[SerializeField]
	private string havesterSound = "event:/Vehicles/Farming_Harvester";
	[SerializeField]
	private HarvesterArm harvesterArm;
	[SerializeField]
	private HingeJoint harvesterJoint;
	[SerializeField]
	private ColliderTriggerEvent harvesterBladeCollider;
	[SerializeField]
	private LocalizedString lowerArmHintText;
	[SerializeField]
	private LocalizedString raiseArmHintText;
	[SerializeField]
	private LocalizedString turnOffHarvestingText;
	[SerializeField]
	private LocalizedString turnOnHarvestingText;
	/// <summary>
	/// This is the local copy of the replicated on/off state. It changes only in
	/// SetHavesterMachineOn_Internal, so it moves only through the client RPC or the forced reset
	/// in NetworkStart.
	/// </summary>
	private bool bHavesterMachineOn;
	private PlayerVehicleRoad playerVehicleRoad;
	/// <summary>
	/// The looping sound handle is created on turn-on and released on turn-off or destroy, so
	/// isValid() tells whether a loop is playing.
	/// </summary>
	private FMOD.Studio.EventInstance havesterSoundInstance;
	/// <summary>
	/// The last IsHarvesting pulse is kept so a new harvest can stop it before starting another.
	/// </summary>
	private Coroutine harvestingSoundCoroutine;

	private void OnDestroy()
	{
		// If the object is destroyed while the machine runs, the loop is stopped at once and
		// released so the instance is not left playing.
		if (havesterSoundInstance.isValid())
		{
			havesterSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			havesterSoundInstance.release();
		}
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_HAVESTER_MACHINE_ON = networkObject.RegisterRPC(ClientSetHavesterMachneOn);
		RPC_SERVER_REQUEST_SET_HAVESTER_MACHINE_ON = networkObject.RegisterRPC(ServerRequestSetHavesterMachineOn);
		RPC_CLIENT_ON_HARVESTED = networkObject.RegisterRPC(ClientOnHarvested);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		playerVehicleRoad = GetComponent<PlayerVehicleRoad>();
		if (playerVehicleRoad)
			playerVehicleRoad.onPlayerDriverChanged += OnDriverChanged;

		if (harvesterArm)
			harvesterArm.onHavesterArmUpdated += OnHavesterArmUpdated;

		if (harvesterBladeCollider)
			harvesterBladeCollider.onTriggerEnter.AddListener(OnHarvesterBladeTrigger);

		// bOverride forces the motor, sound and blade collider into the off state even though the
		// field already defaults to false.
		SetHavesterMachineOn_Internal(false, true);
	}

	/// <summary>
	/// The local driver's hints are removed and added again so their labels match the current arm
	/// and machine state. Remote drivers are left alone.
	/// </summary>
	private void RefreshControling()
	{
		if (playerVehicleRoad)
		{
			PlayerController driverPlayerController = playerVehicleRoad.GetDriverPlayerController();
			if (driverPlayerController && driverPlayerController.IsLocal())
			{
				OnFinishedControlling(driverPlayerController);
				OnStartedControling(driverPlayerController);
			}
		}
	}

	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		if (previousDriver && previousDriver.IsLocal())
			OnFinishedControlling(previousDriver);
		if (currentDriver && currentDriver.IsLocal())
			OnStartedControling(currentDriver);

		// Only the server turns the machine off here. Its buffered RPC then carries the off state
		// to every peer.
		if (networkObject != null && networkObject.IsServer())
			SetHavesterMachineOn(false);
	}

	private void OnStartedControling(PlayerController driverController)
	{
		PlayerControllerInputHint playerControllerInputHint = driverController.GetPlayerControllerInputHint();
		if (playerControllerInputHint && harvesterArm)
		{ 
			// The arm hint says lower while IsRaising is true and raise otherwise. The machine
			// hint is added only when IsRaising is true and IsMoving is false.
			bool bRasied = harvesterArm.IsRaising();
			bool bMoving = !harvesterArm.IsMoving();
			if (bRasied)
				playerControllerInputHint.AddHint(this, ToggleArm, lowerArmHintText.GetLocalizedString(), OnToggleArm_ButtonUpdate);
			else
				playerControllerInputHint.AddHint(this, ToggleArm, raiseArmHintText.GetLocalizedString(), OnToggleArm_ButtonUpdate);
			if (bRasied && bMoving)
			{
				if (bHavesterMachineOn) 
					playerControllerInputHint.AddHint(this, ToggleHavester, turnOffHarvestingText.GetLocalizedString(), OnToggleHavest_ButtonUpdate);
				else
					playerControllerInputHint.AddHint(this, ToggleHavester, turnOnHarvestingText.GetLocalizedString(), OnToggleHavest_ButtonUpdate);
			}
		}
	}

	private void OnFinishedControlling(PlayerController driverController)
	{
		PlayerControllerInputHint playerControllerInputHint = driverController.GetPlayerControllerInputHint();
		if (playerControllerInputHint)
		{
			playerControllerInputHint.RemoveHint(this, ToggleArm);
			playerControllerInputHint.RemoveHint(this, ToggleHavester);
		}
	}

	private void OnHavesterArmUpdated(bool bRasied, bool bMoving)
	{
		// Hints depend on the arm state, so they are rebuilt. The server also stops the machine on
		// every arm update.
		RefreshControling();
		if (networkObject != null && networkObject.IsServer())
			SetHavesterMachineOn(false);

		PlayerVehicleRoadMovement playerVehicleRoadMovement = playerVehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
		if (playerVehicleRoadMovement)
		{
			// Top speed is capped at 10 mph while the arm moves or is raised. Otherwise the
			// movement component is reset.
			if (bMoving || bRasied) 
			{
				playerVehicleRoadMovement.SetTopSpeedMPH(10f);
			}
			else
			{
				playerVehicleRoadMovement.Reset();
			}
		}
	}

	private void OnHarvesterBladeTrigger(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		if (harvesterArm)
		{
			// The crop may sit on the hit collider or on a parent, and it is harvested only if it
			// allows it.
			FarmCrop farmCrop = collider.GetComponentElseParent<FarmCrop>();
			if (farmCrop && farmCrop.IsAllowedToHarvest())
			{
				// When the arm reports it is ready, its threshold transform goes to Harvest.
				// Otherwise Harvest gets null.
				if (harvesterArm.ReadyToHarvest(out Transform harvestThresholdTransform))    
					farmCrop.Harvest(harvestThresholdTransform);
				else
					farmCrop.Harvest(null);

				// All peers, this one included, are told to pulse the harvesting sound parameter.
				networkObject.SendRPC(RPC_CLIENT_ON_HARVESTED, RPCRecievers.All);
			}
		}
	}

	private void OnHarvested()
	{
		// Stopping the older pulse first keeps its delayed reset to 0 from cutting short the pulse
		// that starts now.
		if (harvestingSoundCoroutine != null)
			StopCoroutine(harvestingSoundCoroutine);
		harvestingSoundCoroutine = StartCoroutine(OnHarvested_Enumertor());
	}

	private IEnumerator OnHarvested_Enumertor()
	{
		// The parameter stays at 1 for 0.1 s and then returns to 0. Validity is checked again
		// after the wait because the machine may have been switched off and its handle cleared.
		if (havesterSoundInstance.isValid())
			havesterSoundInstance.setParameterByName("IsHarvesting", 1f);
		yield return new WaitForSeconds(0.1f);
		if (havesterSoundInstance.isValid())
			havesterSoundInstance.setParameterByName("IsHarvesting", 0f);
	}

	private void OnToggleArm_ButtonUpdate(InputHintData hintData, Player player)
	{
		// GetButtonDown is true only on the frame of the press, so holding the button flips the
		// arm once.
		if (player.GetButtonDown(hintData.actionName))
		{
			if (harvesterArm)
				harvesterArm.SetArmRaised(harvesterArm.IsRaising() ? false : true);
		}
	}

	private void OnToggleHavest_ButtonUpdate(InputHintData hintData, Player player)
	{
		// The toggle goes through the networked path and does not set the state directly.
		if (player.GetButtonDown(hintData.actionName))
			SetHavesterMachineOn(bHavesterMachineOn ? false : true);
	}

	private void ClientSetHavesterMachneOn(HawkNetReader reader, HawkRPCInfo info)
	{
		// The single boolean read here matches the one bOn argument the server sends.
		SetHavesterMachineOn_Internal(reader.ReadBoolean());
	}

	private void ServerRequestSetHavesterMachineOn(HawkNetReader reader, HawkRPCInfo info)
	{
		// A request is acted on only on the server, and only if the sender owns the current
		// driver's controller. Requests from anyone else are dropped.
		if (!networkObject.IsServer() || !playerVehicleRoad)
			return;

		PlayerController driverController = playerVehicleRoad.GetDriverPlayerController();
		if (driverController && driverController.networkObject.GetOwner() == info.sender)
			SetHavesterMachineOn(reader.ReadBoolean());
	}

	private void ClientOnHarvested(HawkNetReader reader, HawkRPCInfo info)
	{
		OnHarvested();
	}

	/// <summary>
	/// On the server the state is sent buffered to all, so peers that join later still receive the
	/// latest value. A client sends only a request to the server. Without a network object the call
	/// does nothing.
	/// </summary>
	public void SetHavesterMachineOn(bool bOn)
	{
		if (networkObject != null)
		{
			if (networkObject.IsServer())
			{
				networkObject.SendRPC(RPC_CLIENT_SET_HAVESTER_MACHINE_ON, true, RPCRecievers.AllBuffered, bOn);
			}
			else
			{
				networkObject.SendRPC(RPC_SERVER_REQUEST_SET_HAVESTER_MACHINE_ON, RPCRecievers.Server, bOn);
			}
		}
	}

	private void SetHavesterMachineOn_Internal(bool bOn, bool bOverride = false)
	{
		// Setting the same value again is a no-op unless bOverride is set.
		if (bHavesterMachineOn == bOn && !bOverride)
			return;
		bHavesterMachineOn = bOn;

		// The field is updated before the refresh, so the hint labels show the new state.
		RefreshControling();
		if (harvesterJoint)
		{
			harvesterJoint.useMotor = true;
			// JointMotor is a struct copy, so it takes effect only when it is written back to
			// harvesterJoint.motor at the end. A target velocity of 400 spins the blades and 0
			// stops them, with force 25000 in both cases.
			JointMotor jointMotor = harvesterJoint.motor;
			jointMotor.force = 25000;
			if (bOn)
			{
				jointMotor.targetVelocity = 400;

				// Only one loop instance is made, and it is attached to the joint's transform and
				// rigidbody so the sound follows the blades.
				if (!havesterSoundInstance.isValid())
				{
					havesterSoundInstance = RuntimeManager.CreateInstance(havesterSound);
					RuntimeManager.AttachInstanceToGameObject(havesterSoundInstance, harvesterJoint.transform, harvesterJoint.GetComponent<Rigidbody>());
					havesterSoundInstance.start();
				}
				
				// The blade trigger is active only while the machine is on, so crops are harvested
				// only then.
				if(harvesterBladeCollider)
					harvesterBladeCollider.gameObject.SetActive(true);
			}
			else
			{
				jointMotor.targetVelocity = 0;

				if (havesterSoundInstance.isValid())
				{
					// triggerCue moves the event past its sustain point so it can finish. The
					// handle is then released and cleared so isValid() turns false and the next
					// turn-on creates a fresh instance.
					havesterSoundInstance.triggerCue();
					havesterSoundInstance.release();
					havesterSoundInstance.clearHandle();
				}

				if(harvesterBladeCollider)
					harvesterBladeCollider.gameObject.SetActive(false);
			}
			harvesterJoint.motor = jointMotor;
		}
	}
}
