/*
 * Makes a house lock switch the ActionEnterExitInteract on the same object on or off: locking
 * makes it non-interactable and unlocking makes it interactable again. Only the server makes this
 * change; the base hooks then run on every peer.
 */
using UnityEngine;

using HawkNetworking;

[DisallowMultipleComponent, RequireComponent(typeof(ActionEnterExitInteract))]
public class BuyableHouseActionInteractEnterExitLock : BuyableHouseLock
{
    protected override void OnLock()
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            var actionInteract = GetComponent<ActionEnterExitInteract>();
            if (actionInteract)
            {
                actionInteract.SetInteractable(false, false);
            }
        }
        base.OnLock();
    }

    protected override void OnUnlock()
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            var actionInteract = GetComponent<ActionEnterExitInteract>();
            if (actionInteract)
            {
                actionInteract.SetInteractable(true, false);
            }
        }
        base.OnUnlock();
    }
}
