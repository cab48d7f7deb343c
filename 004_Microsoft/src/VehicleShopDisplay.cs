/*
 * Per-player preview stage for the vehicle shop: it shows one catalog vehicle at a time on a
 * slowly spinning pivot, visible to its player, and drives the shop canvas. ShowDisplay must run
 * first, because it sets the shop, the player and the price-sorted item list, then loads the first
 * vehicle. NextVehicle and PreviousVehicle cycle through the list, and Buy or Cancel pass the
 * current item back to the shop. Vehicles load asynchronously, and onCurrentItemChanged fires once
 * each one is in place.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVisibilityRenderer))]
public class VehicleShopDisplay : MonoBehaviour
{
	private const float DisplayRotationSpeed = 10.0f;

	public Action<ShopVehicleItem> onCurrentItemChanged;

    [SerializeField]
    private Transform vehiclePivot;

    [SerializeField]
    private CameraFocus cameraFocus;

    private PlayerController playerController;
    private VehicleShop vehicleShop;

    private PlayerVisibilityRenderer visibilityRenderer;

    private int currentIndex;
    private GameObject currentVehicle;
    private ShopVehicleItem currentItem;
    private ShopVehicleItem[] avaliableVehiclePrefabs;

    private bool bChangingIndex;

    private void Awake()
    {
        visibilityRenderer = GetComponent<PlayerVisibilityRenderer>();
        if (visibilityRenderer)
        {
            // Starts hidden from everyone until ShowDisplay reveals it to one player.
            visibilityRenderer.HideAll();
        }
    }

    public void ShowDisplay(VehicleShop vehicleShop, PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }

        this.vehicleShop = vehicleShop;
        this.playerController = playerController;

        if (visibilityRenderer)
        {
            visibilityRenderer.Show(playerController);
        }

        if (vehicleShop)
        {
            bool bValid = false;

            ShopVehiclesCatalog catalog = vehicleShop.GetCatalog();
            if (catalog)
            {
                avaliableVehiclePrefabs = catalog.GetPlayerVehicles();
                // Sorts cheapest first; a comparison with a null entry on either side returns -1.
                Array.Sort(avaliableVehiclePrefabs, (ShopVehicleItem lhs, ShopVehicleItem rhs) =>
                {
                    return (lhs != null && rhs != null) ? (lhs.price.CompareTo(rhs.price)) : -1;
                });

                bValid = true;
            }

            if (!bValid)
            {
                Debug.LogError($"{vehicleShop.gameObject.name} has invalid vehicle data");
            }
        }

        if (playerController)
        {
            // Points this player's camera at the display's own focus.
            playerController.SetOwnerCameraFocus(cameraFocus, true);

            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
				UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
				if (uiGameplayCanvas)
				{
					uiGameplayCanvas.GetShopCanvas()?.ShowVehiclesCanvas(this);
				}
            }
        }

		// Loads the cheapest vehicle as the first preview.
		SetVehicleIndex(0);
	}
    public void CloseDisplay(VehicleShop vehicleShop)
    {
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (uiGameplayCanvas)
                {
                    uiGameplayCanvas.GetShopCanvas()?.HideVehiclesCanvas(this);
                }
            }
        }
	}

    private void Update()
    {
		if (vehiclePivot)
		{
			// Rotate works in degrees, so the pivot turns 10 degrees per second.
			vehiclePivot.Rotate(Vector3.up, DisplayRotationSpeed * Time.deltaTime);
		}

		if (currentVehicle)
        {
			// Reset every frame so the preview stays pinned to the pivot and turns only with it.
			currentVehicle.transform.localPosition = Vector3.zero;
			currentVehicle.transform.localRotation = Quaternion.identity;
		}
	}

	private void SetVehicleIndex(int index)
    {
        // Blocks a second load while one is in progress; the flag is cleared only inside the load
        // callback.
        if (bChangingIndex)
        {
            return;
        }
        bChangingIndex = true;

		if (currentVehicle)
        {
			// The old preview is released at once, before the new one finishes loading.
			AddressablesHelper.DestroyRelease(currentVehicle);
		}

        if (avaliableVehiclePrefabs != null && index >= 0 && index < avaliableVehiclePrefabs.Length)
        {
            currentItem = avaliableVehiclePrefabs[index];
            if (currentItem != null && currentItem.vehiclePrefab != null)
            {
                HawkNetworking.HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(currentItem.vehiclePrefab, (HawkNetworking.HawkNetworkBehaviour vehicle) =>
                {
					// Any vehicle still held is released, so only the newly loaded one remains.
					if (currentVehicle)
					{
						AddressablesHelper.DestroyRelease(currentVehicle);
					}
					bChangingIndex = false;

					currentVehicle = vehicle.gameObject;
                    if (currentVehicle)
                    {
                        currentVehicle.transform.parent = vehiclePivot;
                        currentVehicle.transform.localPosition = Vector3.zero;
                        currentVehicle.transform.localRotation = Quaternion.identity;

                        // Kinematic bodies keep physics from moving or dropping the preview.
                        Rigidbody[] rigidbodies = currentVehicle.GetComponentsInChildren<Rigidbody>();
                        foreach (Rigidbody rigidbody in rigidbodies)
                        {
                            rigidbody.isKinematic = true;
                        }

						// Strips Unity's clone suffix so the name matches the prefab's.
						currentVehicle.name = currentVehicle.name.Replace("(Clone)", "");
                    }

					if (visibilityRenderer)
					{
						// Rebaked after each swap so the visibility setup includes the new
						// vehicle.
						visibilityRenderer.Bake();
					}

                    onCurrentItemChanged?.Invoke(currentItem);

                    if (!this && currentVehicle) // Check 'this' becaue we disable the gameobject, in such case the callback won't be destroyed so use 'this' to verify if we still need this vehicle
                    {
						AddressablesHelper.DestroyRelease(currentVehicle);
					}

				}, Vector3.zero, Quaternion.identity);
            }
        }
    }

    public void Buy()
	{
		if (vehicleShop)
		{
			// Passes the item last selected by SetVehicleIndex, even if its model is still
			// loading.
			vehicleShop.Buy(currentItem, playerController);
		}
	}
    public void Cancel()
    {
		if (vehicleShop)
		{
			vehicleShop.Cancel(playerController);
		}
	}

    public void NextVehicle()
    {
        if (avaliableVehiclePrefabs == null)
        {
            return;
        }

        // Wraps forward: with 3 items, moving past index 2 returns to 0.
        ++currentIndex;
        if (currentIndex >= avaliableVehiclePrefabs.Length)
        {
            currentIndex = 0;
        }

        SetVehicleIndex(currentIndex);
    }
    public void PreviousVehicle()
    {
        if (avaliableVehiclePrefabs == null)
        {
            return;
        }

        // Wraps backward: with 3 items, going below 0 lands on index 2.
        --currentIndex;
        if (currentIndex < 0)
        {
            currentIndex = avaliableVehiclePrefabs.Length - 1;
        }

        SetVehicleIndex(currentIndex);
    }

    public VehicleShop GetVehicleShop()
    {
        return vehicleShop;
    }
    public PlayerController GetPlayerController()
    {
        return playerController;
    }
}
