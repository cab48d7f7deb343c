/*
 * Keeps an input-buffer component tied to an enter/exit interaction found on this object or its
 * children. The component is enabled only while that interaction has a driver, and enable, reset
 * and disable requests reach the base class only for the player who is currently driving.
 */
using UnityEngine;

[DisallowMultipleComponent]
public abstract class ActionInteractInputMonoBehaviour<T> : InputBufferMonoBehaviour<T> where T : struct, IInput {

    protected ActionEnterExitInteract actionEnterExitInteract;

    protected virtual void Start() {

        
        actionEnterExitInteract = GetComponentInChildren<ActionEnterExitInteract>();

        if (actionEnterExitInteract) {
            // Applies the current driver once at start so the enabled state is right before any
            // change event fires.
            OnDriverChanged(actionEnterExitInteract, null, actionEnterExitInteract.GetDriverController());

            actionEnterExitInteract.onDriverChanged += OnDriverChanged;
        }
    }



    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver) {


        // A PlayerController converts to bool, so a null driver disables this component.
        this.enabled = currentDriver;
    }


    public override void EnableControls(PlayerController playerController) {

        if(IsPlayerControllerDriver(playerController)) {
            base.EnableControls(playerController);
        }
    }

    public override void ResetControls(PlayerController playerController) {

        if (IsPlayerControllerDriver(playerController)) {
            base.ResetControls(playerController);
        }
    }

    public override void DisableControls(PlayerController playerController) {

        if (IsPlayerControllerDriver(playerController)) {
            base.DisableControls(playerController);
        }
    }


    public bool IsPlayerControllerDriver(PlayerController playerController) {
        // False for a null player, for no interaction found in Start, or for any player other than
        // the current driver.
        return playerController && actionEnterExitInteract && actionEnterExitInteract.GetDriverController() == playerController;
    }

    public PlayerController GetDriverController() {
        if (!ReferenceEquals(actionEnterExitInteract, null)) {
            return actionEnterExitInteract.GetDriverController();
        }

        return null;
    }

    public CameraFocus GetCameraFocus() {
        if (actionEnterExitInteract) {
            return actionEnterExitInteract.GetCameraFocus();
        }

        return null;
    }

}
