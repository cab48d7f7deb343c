/*
 * Lets a player standing in the box pick one of their unlocked vehicles and have the server spawn
 * it at a set point. When the local player becomes the driver of the attached enter/exit
 * interaction, a preview display is created and filled from GetUnlockedVehicles. When that player
 * leaves, the display is closed and destroyed. The display calls ClientSpawnVehicle, which sends
 * the player's network ID and the vehicle GUID to the server. There, ServerSpawnVehicle checks the
 * request, clears nearby vehicles and spawns the chosen one with the player inside.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class TelephoneBox : StaticObject
{
    /// <summary>
    /// The preview display is instantiated at (0, 5000, 0) rather than at the box itself.
    /// </summary>
    private const float InstanceHeight = 5000f;

    /// <summary>
    /// Degrees per second for the rotating prop; at 20 it turns a full circle in 18 seconds.
    /// </summary>
    private const float PropRotationSpeed = 20f;

    /// <summary>
    /// Id returned by RegisterRPC in RegisterRPCs; ClientSpawnVehicle sends with it, so it only has
    /// meaning after registration.
    /// </summary>
    private byte RPC_SERVER_SPAWN_VEHICLE;

    [SerializeField]
    private TelephoneBoxVehicleDisplay vehicleDisplayPrefab;

    [SerializeField]
    private Transform vehicleSpawnTransform;

    [SerializeField]
    private float deleteVehiclesInRange = 5f;

    [SerializeField]
    private VehiclesScriptableObject avaliableVehiclesData;

    [SerializeField]
    private Transform rotatingProp;

    [SerializeField]
    private Vector3 rotationAxis = Vector3.up;

    protected ActionEnterExitInteract actionInteract;

    /// <summary>
    /// The single preview display this box keeps on this peer; CreateTelephoneVehicleDisplay
    /// returns it instead of making a second one.
    /// </summary>
    private TelephoneBoxVehicleDisplay displayInstance;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        actionInteract = GetComponent<ActionEnterExitInteract>();
        // Driver changes drive the whole preview flow; the handler below reacts only when the
        // local player is involved.
        actionInteract.onDriverChanged += new ActionEnterExitInteract.ActionEnterExitDriverChanged(OnDriverChanged);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_SPAWN_VEHICLE = networkObject.RegisterRPC(ServerSpawnVehicle);
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // When a local driver leaves, the telephone UI is hidden first, while the display still
        // holds its player, and the display is removed after that.
        if (previousDriver && previousDriver.IsLocal())
        {
            if (displayInstance)
            {
                displayInstance.CloseDisplay(this);
            }

            DestroyTelephoneVehicleDisplay();
        }

        // Only the local driver gets a display, so remote players entering the box create nothing
        // on this peer.
        if (currentDriver && currentDriver.IsLocal())
        {
            var display = CreateTelephoneVehicleDisplay();
            if (display)
            {
                display.ShowDisplay(this, currentDriver);
            }
        }
    }

    private void DestroyTelephoneVehicleDisplay()
    {
        if (displayInstance)
        {
            Destroy(displayInstance.gameObject);
        }
    }

    private void Update()
    {
        if (rotatingProp)
        {
            // Multiplying on the right turns the prop about rotationAxis in its own local space.
            // The step scales with frame time, so at 60 fps each frame adds about 0.33 degrees.
            rotatingProp.rotation *= Quaternion.AngleAxis(Time.deltaTime * PropRotationSpeed, this.rotationAxis);
        }
    }

    private TelephoneBoxVehicleDisplay CreateTelephoneVehicleDisplay()
    {
        if (displayInstance)
        {
            return displayInstance;
        }

        // Without a prefab or a network manager nothing is created and null comes back, which
        // OnDriverChanged checks before showing.
        if (vehicleDisplayPrefab
            && HawkNetworkManager.DefaultInstance)
        {
            var instance = GameObject.Instantiate(vehicleDisplayPrefab.gameObject, new Vector3(0, InstanceHeight, 0), Quaternion.identity);
            if (instance)
            {
                displayInstance = instance.GetComponent<TelephoneBoxVehicleDisplay>();
            }
        }

        return displayInstance;
    }

    public void ClientSpawnVehicle(VehicleAssetReference vehicleAssetReference, PlayerController playerController)
    {
        // A missing vehicle or player makes the request a no-op.
        if (vehicleAssetReference == null
            || !playerController)
        {
            return;
        }

        if (networkObject != null)
        {
            // The argument order is the wire format: the network ID goes first, then the GUID, and
            // ServerSpawnVehicle reads them back in that order.
            networkObject.SendRPC(RPC_SERVER_SPAWN_VEHICLE, RPCRecievers.Server, playerController.networkObject.GetNetworkID(), vehicleAssetReference.vehicleGuid);
        }
    }

    private void ServerSpawnVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        // The uint32 must be read before the GUID further down to match the send order in
        // ClientSpawnVehicle.
        var playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (!playerController || !actionInteract)
        {
            return;
        }

        var playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        // Only the player currently driving this box may spawn from it, and only if they have an
        // employment component, which later records the personal vehicle.
        if (playerController != actionInteract.GetDriverController()
            || !playerControllerEmployment)
        {
            return;
        }

        // eject player so they don't get caught in spawning vehicle
        actionInteract.RequestExit(playerController);

        var vehicleGuid = reader.ReadGUID();

        if (!playerController || !avaliableVehiclesData)
        {
            return;
        }

        var playerUnlocker = playerController.GetPlayerControllerUnlocker();
        // The server checks the unlock itself and does not rely on the list the client picked
        // from.
        if (!playerUnlocker || !playerUnlocker.IsVehicleUnlocked(vehicleGuid))
        {
            return;
        }

        var vehiclePrefabReference = avaliableVehiclesData.Find(vehicleGuid);
        if (vehiclePrefabReference == null)
        {
            return;
        }

        // Clears the spawn area. Any collider on the Vehicle layer within deleteVehiclesInRange
        // counts, and its PlayerVehicle is looked up on the collider or a parent. Only networked
        // vehicles are emptied of occupants and then removed.
        var overlapColliders = Physics.OverlapSphere(vehicleSpawnTransform.position, deleteVehiclesInRange, LayerMask.GetMask("Vehicle"));
        for (int i = 0; i < overlapColliders.Length; ++i)
        {
            var collider = overlapColliders[i];
            var vehicle = collider.GetComponentElseParent<PlayerVehicle>();
            if (vehicle && vehicle.networkObject != null)
            {
                vehicle.EvacuateAll();
                VanishComponent.VanishAndDestroy(vehicle.gameObject);
            }
        }

        // The spawn finishes in the callback, where the requesting player enters the new vehicle
        // and it becomes their personal vehicle; a spawned object that is not a PlayerVehicle is
        // left alone.
        NetworkPrefab.SpawnNetworkPrefab(vehiclePrefabReference, (vehicle) =>
        {
            if (vehicle is PlayerVehicle playerPersonalVehicle)
            {
                playerPersonalVehicle.GetActionEnterExitInteract()?.RequestEnter(playerController);
                playerControllerEmployment.SetPersonalVehicle(playerPersonalVehicle);
            }
        }, vehicleSpawnTransform.position, vehicleSpawnTransform.rotation);
    }

    public ActionEnterExitInteract GetActionEnterExitInteract()
    {
        return actionInteract;
    }

    public List<VehicleAssetReference> GetUnlockedVehicles(PlayerController playerController)
    {
        // A null player gives null, while a player without an unlocker gives an empty list.
        if (playerController == null)
        {
            return null;
        }

        var vehicleRefernces = new List<VehicleAssetReference>();

        var playerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (playerUnlocker)
        {
            // Walks the catalog in its own order and maps each prefab to its vehicle reference.
            // Only references whose GUID the player has unlocked are kept, and entries with no
            // reference are skipped.
            var prefabReferences = avaliableVehiclesData.GetVehiclePrefabs();
            if (prefabReferences != null)
            {
                foreach (var reference in prefabReferences)
                {
                    VehicleAssetReference vehicleReference = VehicleManager.Instance.GetVehicleReference(reference);

                    if (vehicleReference != null)
                    {
                        if (playerUnlocker.IsVehicleUnlocked(vehicleReference.vehicleGuid))
                        {
                            vehicleRefernces.Add(vehicleReference);
                        }
                    }
                }
            }
        }

        return vehicleRefernces;
    }

    private void OnDrawGizmos()
    {
        if (vehicleSpawnTransform)
        {
            Gizmos.color = Color.yellow;
            // The unit cube is raised by half its height so it rests on the spawn point.
            Gizmos.DrawCube(vehicleSpawnTransform.position + Vector3.up * 0.5f, Vector3.one);

            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(vehicleSpawnTransform.position, deleteVehiclesInRange);
        }
    }
}
