/*
 * On the server, ties the truck's prop shop to its driver seat. When a driver takes the vehicle,
 * everyone in the shop is evacuated and the shop becomes non-interactable. It becomes usable again
 * once the seat is empty.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class IceCreamTruck : MonoBehaviour
{
    [SerializeField]
    private ActionEnterExitInteract propShopActionInteract;
    private ActionEnterExitInteract vehicleActionInteract;

    void Start()
    {
        vehicleActionInteract = GetComponent<ActionEnterExitInteract>();
        vehicleActionInteract.onDriverChanged += OnDriverChanged;
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            if (propShopActionInteract)
            {
                if (currentDriver)
                    propShopActionInteract.EvacuateAll(false);

                propShopActionInteract.SetInteractable(currentDriver == null, false);
            }
        }
    }
}
