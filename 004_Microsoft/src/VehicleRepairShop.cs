/*
 * Server-driven vehicle repair bay behind a shutter door. Entering the door trigger starts a
 * coroutine that opens the shutter and closes it once the area is clear. Entering the repair
 * trigger starts a coroutine that waits for exactly one vehicle behind a closed, still shutter,
 * then resets it, locks it for repairTime, tells all clients to play the repair sound and reopens
 * the door. Each coroutine field is non-null while its coroutine runs, which stops a second copy
 * from starting, and repairingVehicle holds the door coroutine back during a repair.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class VehicleRepairShop : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_VEHICLE_REPAIRED;

    [SerializeField]
    private ShutterDoor shutterDoor;
    [SerializeField]
    private VehicleTriggerEvent shutterDoorTrigger;
    [SerializeField]
    private VehicleTriggerEvent shutterDoorSensorTrigger;
    [SerializeField]
    private VehicleTriggerEvent repairTrigger;
    [SerializeField]
    private float repairTime = 1.0f;
    [SerializeField, EventRef]
    private string repairedSound = "event:/Objects/Objects_CarRepairShop_Repair";

    private Coroutine serverShutterDoorCoroutine;
	private Coroutine serverRepairCoroutine;
    private PlayerVehicle repairingVehicle;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

        // The returned id is what SendRPC uses below, so registration must happen before the first
        // repair.
        RPC_CLIENT_VEHICLE_REPAIRED = networkObject.RegisterRPC(ClientVehicleRepaired);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        shutterDoorTrigger.onVehicleEntered += OnShutterDoorTriggerEntered;
        shutterDoorTrigger.onVehicleExited += OnShutterDoorTriggerExited;

        repairTrigger.onVehicleEntered += OnRepairTriggerEntered;
        repairTrigger.onVehicleExited += OnRepairTriggerExited;
    }

    private void OnRepairTriggerEntered(PlayerVehicle vehicle)
    {
        if (networkObject.IsServer() && serverRepairCoroutine == null)
        {
            serverRepairCoroutine = StartCoroutine(ServerRepair());
        }
    }
    private void OnRepairTriggerExited(PlayerVehicle vehicle)
    {
        if (networkObject.IsServer())
        {

        }
    }

	private void OnShutterDoorTriggerEntered(PlayerVehicle vehicle)
    {
        if (networkObject.IsServer() && serverShutterDoorCoroutine == null)
        {
            serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoor());
        }
    }
    private void OnShutterDoorTriggerExited(PlayerVehicle vehicle)
    {
        if (networkObject.IsServer())
        {

        }
    }

    private System.Collections.IEnumerator ServerRepair()
    {
        // Waits at least one frame, then keeps waiting while the bay is occupied but not by
        // exactly one vehicle with the shutter fully closed; it stops on an empty bay or on that
        // ready state.
        do
        {
            yield return null;
        }
        while (repairTrigger.GetVehicles().Count > 0 && (repairTrigger.GetVehicles().Count != 1 || shutterDoor.IsOpen() || shutterDoor.IsMoving()));

        if (repairTrigger.GetVehicles().Count == 1 && shutterDoor.IsClosed() && !shutterDoor.IsMoving())
        {
            PlayerVehicle vehicle = repairTrigger.GetVehicles()[0];
            // A vehicle without a driver is not repaired; instead the door routine is started, so
            // the shutter opens and lets it through.
            if (vehicle && vehicle.GetDriverPlayerController())
            {
				PlayerVehicleDestructable vehicleDestructable = vehicle.GetComponent<PlayerVehicleDestructable>();
                if (vehicleDestructable)
                {
                    vehicleDestructable.ServerResetVehicle();
                    // Movement stays locked for repairTime seconds, and repairingVehicle keeps a
                    // running door routine from reopening the shutter meanwhile.
                    vehicle.SetLockMovement(this, true);
                    repairingVehicle = vehicle;

					networkObject.SendRPC(RPC_CLIENT_VEHICLE_REPAIRED, RPCRecievers.All);

					yield return new WaitForSeconds(repairTime);

                    repairingVehicle = null;
					vehicle.SetLockMovement(this, false);
				}

				// Also reached for a driven vehicle without PlayerVehicleDestructable, which just
				// gets the door opened without a repair.
				shutterDoor.ServerSetShutterOpen(true);
            }
            else
            {
                if (serverShutterDoorCoroutine == null)
                {
                    serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoor());
                }
			}
        }

        // Clearing the field lets the next entry into the repair trigger start a fresh routine.
        serverRepairCoroutine = null;
	}
    private System.Collections.IEnumerator ServerShutterDoor()
    {
        while (repairingVehicle)
        {
            yield return null;
        }

        shutterDoor.ServerSetShutterOpen(true);

        // Checked each frame, the door stays open until the door and sensor triggers are empty and
        // the repair bay holds at most one vehicle; a driverless vehicle in the bay keeps it open.
        while (true)
        {
            yield return null;

            if (shutterDoorTrigger.GetVehicles().Count <= 0)
            {
                if (shutterDoorSensorTrigger.GetVehicles().Count <= 0)
                {
                    if (repairTrigger.GetVehicles().Count <= 1)
                    {
                        bool bIsEmpty = false;
						foreach (PlayerVehicle playerVehicle in repairTrigger.GetVehicles())
						{
							if (playerVehicle && !playerVehicle.GetDriverPlayerController()) // AI vehicles can pass through
							{
								bIsEmpty = true;
								break;
							}
						}

                        if(!bIsEmpty)
                        {
                            break;
                        }
                    }
                }
            }
        }

        shutterDoor.ServerSetShutterOpen(false);
        serverShutterDoorCoroutine = null;
	}


	private void ClientVehicleRepaired(HawkNetReader reader, HawkRPCInfo info)
	{
        // Messages from any sender other than the host are ignored.
        if (!info.sender.IsHost)
        {
			return;
        }

		if (!string.IsNullOrEmpty(repairedSound))
		{
			RuntimeManager.PlayOneShot(repairedSound, transform.position);
		}
	}
}
