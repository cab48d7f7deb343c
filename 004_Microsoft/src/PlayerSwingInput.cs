/*
 * For a local driver with an input manager and a Rewired player, queues one SwingInput per call
 * holding the vertical axis; otherwise nothing is queued, so remote or empty seats add no input.
 */
using Rewired;

/// <summary>
/// Reads the seated local player's vertical axis as the swing's push.
/// </summary>
public class PlayerSwingInput : ActionInteractInputMonoBehaviour<SwingInput>
{
    protected override void HandleInput()
    {
        PlayerController driver = GetDriverController();
        if (driver && driver.IsLocal())
        {
            PlayerControllerInputManager inputManager = driver.GetPlayerControllerInputManager();
            if (inputManager)
            {
                Player player = inputManager.GetRewiredPlayer();
                if (player != null)
                {
                    SwingInput input = default(SwingInput);
                    input.vertical = player.GetAxis("Vertical");
                    EnqueueInput(input);
                }
            }
        }
    }
}
