/*
 * Lets a player buy vehicles through an enter/exit interaction. When a local player enters, a
 * VehicleShopDisplay is spawned for them and stored per player; on exit it is closed and
 * destroyed. The display calls back into Buy or Cancel. Both end by asking the interaction to let
 * the player exit, which triggers that cleanup.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
/// <summary>
/// Used by the player to buy vehicles
/// </summary>
public class VehicleShop : HawkNetworking.HawkNetworkBehaviour
{
    /// <summary>
    /// Displays are spawned this many units above the world origin, away from the shop itself.
    /// </summary>
    private const float InstanceHeight = 5000.0f;

    [SerializeField]
    private ShopVehiclesCatalog catalog;

    [SerializeField]
    private VehicleShopDisplay displayPrefab;

    private ActionEnterExitInteract actionInteract;

    private Dictionary<PlayerController, VehicleShopDisplay> activeDisplays = new Dictionary<PlayerController, VehicleShopDisplay>();

    protected override void Awake()
    {
        base.Awake();

        actionInteract = GetComponent<ActionEnterExitInteract>();
        if (actionInteract)
        {
            actionInteract.onPlayerEntered += OnPlayerEntered;
            actionInteract.onPlayerExited += OnPlayerExited;
        }
    }


    private void OnPlayerEntered(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }

        // Only the local player gets a display; remote players entering produce nothing here.
        if (playerController.IsLocal())
        {
            VehicleShopDisplay vehicleShopDisplay = GameObject.Instantiate(displayPrefab, Vector3.up * InstanceHeight, Quaternion.identity);
            if (vehicleShopDisplay)
            {
                // Dictionary.Add throws if the key is already present, so each enter must be
                // followed by an exit before the same player enters again.
                activeDisplays.Add(playerController, vehicleShopDisplay);
                vehicleShopDisplay.ShowDisplay(this, playerController);
            }
        }
    }
    private void OnPlayerExited(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }

        if (playerController.IsLocal() && activeDisplays.TryGetValue(playerController, out VehicleShopDisplay vehicleShopDisplay))
        {
            vehicleShopDisplay.CloseDisplay(this);
            Destroy(vehicleShopDisplay.gameObject);

            activeDisplays.Remove(playerController);
        }
    }

    public void Buy(ShopVehicleItem item, PlayerController playerController)
    {
        if (playerController == null || item == null)
        {
            return; // Invalid
        }

        // Rejected input returns before RequestExit, so the player stays in the shop.
        if (!playerController.IsLocal() || !playerController.HasRecievedSave())
        {
            return; // Not local or save not recieved
        }

        PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker)
        {
            VehicleAssetReference vehicleReference = VehicleManager.Instance.GetVehicleReference(item.vehiclePrefab);
            if (vehicleReference != null && !playerControllerUnlocker.IsVehicleUnlocked(vehicleReference.vehicleGuid))
            {
                PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
                if (playerControllerEmployment)
                {
                    int localMoney = playerControllerEmployment.GetLocalMoney();
                    // The price is charged only if money covers it: with 100 money, a price of 80
                    // leaves 20 and succeeds, while a price of 120 leaves -20 and fails. Vehicles
                    // that are already unlocked are never charged.
                    if (item.price == 0 || localMoney - item.price >= 0)
                    {
                        playerControllerEmployment.UpdateMoney(-item.price);
                        playerControllerUnlocker.UnlockVehicle(vehicleReference);
                    }
                }
            }
        }

        // Reached whether or not the purchase went through, so the shop closes after any valid
        // attempt.
        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }

    public void Cancel(PlayerController playerController)
    {
        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }

    public ShopVehiclesCatalog GetCatalog()
    {
        return catalog;
    }
}
