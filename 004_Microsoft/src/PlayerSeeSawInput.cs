/*
 * Each input tick, turns the local driver's held Jump button into a SeeSawInput and queues it;
 * with no local driver, input manager or Rewired player, nothing is queued.
 */
using Rewired;

/// <summary>
/// Reads the seated local player's jump button as the seesaw chair's push up.
/// </summary>
public class PlayerSeeSawInput : ActionInteractInputMonoBehaviour<SeeSawInput>
{
    protected override void HandleInput()
    {
        PlayerController driver = GetDriverController();
        // Buttons are read only where the driver is local, so a remote driver's input is never
        // sampled here.
        if (driver && driver.IsLocal())
        {
            PlayerControllerInputManager inputManager = driver.GetPlayerControllerInputManager();
            if (inputManager)
            {
                Player player = inputManager.GetRewiredPlayer();
                if (player != null)
                {
                    SeeSawInput input = default(SeeSawInput);
                    // GetButton is true for as long as Jump is held, not just on the press frame.
                    input.bPushup = player.GetButton("Jump");
                    EnqueueInput(input);
                }
            }
        }
    }
}
