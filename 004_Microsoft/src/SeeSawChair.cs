/*
 * Wraps a seat's enter/exit interaction for SeeSaw: it caches the required ActionEnterExitInteract
 * and PlayerSeeSawInput in Awake, relays driver changes through its own onDriverChanged event, and
 * exposes the input component and whether a driver is present.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
[RequireComponent(typeof(PlayerSeeSawInput))]
public class SeeSawChair : MonoBehaviour
{
    protected ActionEnterExitInteract actionInteract;
    protected PlayerSeeSawInput playerSeeSawInput;
    
    public ActionEnterExitInteract.ActionEnterExitDriverChanged onDriverChanged;

    private void Awake()
    {
        actionInteract = GetComponent<ActionEnterExitInteract>();
        playerSeeSawInput = GetComponent<PlayerSeeSawInput>();
        
        // Subscribed in Awake, before SeeSaw subscribes at NetworkStart, so that later changes
        // reach SeeSaw through this relay.
        actionInteract.onDriverChanged += OnDriverChanged;
    }
    
    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        onDriverChanged?.Invoke(actionInteract, previousDriver, currentDriver);
    }

    public PlayerSeeSawInput GetPlayerSeeSawInput()
    {
        return playerSeeSawInput;
    }

    public bool HasDriver()
    {
        // Converted to bool with Unity's object check, so a missing or destroyed controller counts
        // as no driver.
        return actionInteract.GetDriverController();
    }
}
