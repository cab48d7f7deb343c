/// <summary>
/// Shows a telephone-box vehicle picker for one player and forwards its actions to a
/// TelephoneBoxVehicleDisplay. Show(display) stores the display and runs the shared Show, which
/// frees the cursor, blocks gameplay input and hides the minimap and input hints. It then switches
/// between the selection list and a no-vehicles message, depending on whether the display has
/// vehicles. Hide reverses each of those player-side changes. Apply, Cancel, NextVehicle and
/// PreviousVehicle do nothing while no display is stored.
/// </summary>
public class UIPlayerBasedGameplayTelephoneCanvas : UIPlayerBasedCanvas
{
    [UnityEngine.SerializeField]
    private TMPro.TextMeshProUGUI noVehiclesText;

    [UnityEngine.SerializeField]
    private UnityEngine.RectTransform selectionTransform;

    [UnityEngine.SerializeField]
    private UnityEngine.UI.Button cancelButton;

    private TelephoneBoxVehicleDisplay vehicleDisplay;

    public void Show(TelephoneBoxVehicleDisplay vehicleDisplay)
    {
        this.vehicleDisplay = vehicleDisplay;
        // The shared Show runs before the list is set up. With a null display the canvas still
        // opens with the cursor and input changed, but neither the list nor the message is
        // toggled.
        Show();
        if (vehicleDisplay)
        {
            if (vehicleDisplay.HasVehicles())
            {
                if (selectionTransform)
                {
                    selectionTransform.gameObject.SetActive(true);
                }

                if (noVehiclesText)
                {
                    noVehiclesText.gameObject.SetActive(false);
                }

                SetFirstSelected();
                return;
            }

            // With no vehicles, focus goes to the cancel button so keyboard or gamepad navigation
            // still has a selected control. If the button is unassigned, no selection call is
            // made.
            if (selectionTransform)
            {
                selectionTransform.gameObject.SetActive(false);
            }

            if (noVehiclesText)
            {
                noVehiclesText.gameObject.SetActive(true);
            }

            if (cancelButton)
            {
                SetSelected(cancelButton.gameObject);
            }
        }
    }

    public override void Show()
    {
        base.Show();
        SetCursorVisible(bVisible: true);
        SetGameplayInputEnabled(bEnabled: false);
        if (playerController)
        {
            playerController.SetMinimapVisible(bVisible: false);
            PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
            if (playerControllerInputHint)
            {
                playerControllerInputHint.HideInputHints(this);
            }
        }
    }

    public override void Hide()
    {
        base.Hide();
        SetCursorVisible(bVisible: false);
        SetGameplayInputEnabled(bEnabled: true);
        if (playerController)
        {
            playerController.SetMinimapVisible(bVisible: true);
            PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
            if (playerControllerInputHint)
            {
                playerControllerInputHint.ShowInputHints(this);
            }
        }
    }

    public void Apply()
    {
        // The null-conditional is a plain reference check. A destroyed but still assigned Unity
        // object gets through it, unlike the bool checks used elsewhere.
        vehicleDisplay?.Apply();
    }

    public void Cancel()
    {
        vehicleDisplay?.Cancel();
    }

    public void NextVehicle()
    {
        vehicleDisplay?.NextVehicle();
    }

    public void PreviousVehicle()
    {
        vehicleDisplay?.PreviousVehicle();
    }
}
