/*
 * Lowers an animated lever while players are inside the required ActionEnterExitInteract and
 * raises it when the last one leaves. The change goes through the Animator bool bDown, and
 * onLeverUpDown reports each one.
 */
using UnityEngine;
using UnityEngine.Events;
using HawkNetworking;

[RequireComponent(typeof(ActionEnterExitInteract))]
public class ActionInteractLever : HawkNetworkBehaviour
{
    [SerializeField]
    private Animator animator;
    [SerializeField]
    public ActionInteractLeverCallback onLeverUpDown;
    private ActionEnterExitInteract actionInteract;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        actionInteract = GetComponent<ActionEnterExitInteract>();
        actionInteract.onPlayerEntered += OnPlayerEntered;
        actionInteract.onPlayerExited += OnPlayerExited;
        actionInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);
    }
    private void OnPlayerEntered(PlayerController playerController)
    {
        if(animator)
        {
            animator.SetBool("bDown", true);
            onLeverUpDown?.Invoke(true);
        }
    }
    private void OnPlayerExited(PlayerController playerController)
    {
        // Another controller still inside keeps the lever down.
        if(actionInteract.GetControllersInVehicleCount()>0)
        {
            return;
        }
        if (animator)
        {
            animator.SetBool("bDown", false);
            onLeverUpDown?.Invoke(false);
        }
    }
    /// <summary>
    /// Override to restrict entry; the base allows every player.
    /// </summary>
    protected virtual bool IsAllowedToInteract(PlayerController playerController) { return true; }
}
