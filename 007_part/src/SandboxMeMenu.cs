/*
 * Builds the per-player menu of movement tools. It has a no-clip toggle whose label follows the
 * current state, and buttons that raise or lower speed and jump by 0.5. Each action looks up the
 * scene's SandboxManager and forwards the player's controller and character to its client RPC
 * senders. The menu is empty when the player, character or movement component is missing. The list
 * is rebuilt on every GetMenu call, so the toggle label reflects the state at that moment.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class SandboxMeMenu : SandboxTextMenu
{
    /// <summary>
    /// This player's current state decides which items appear; the actions use the controller
    /// passed at invocation instead.
    /// </summary>
    PlayerController playerController;

    public SandboxMeMenu(string menuTitle, PlayerController playerController) : base(menuTitle, null)
    {
        this.playerController = playerController;
    }

    /// <summary>
    /// Closes the menu after toggling, unlike the speed and jump actions, which do not call Exit.
    /// </summary>
    void ToggleNoClip(PlayerController playerController)
    {
        // Looks the manager up on each press; without a manager or a character, nothing is sent.
        SandboxManager sandboxManager = MonoBehaviour.FindObjectOfType<SandboxManager>();
        if (sandboxManager && playerController.GetPlayerCharacter())
        {
            sandboxManager.ClientToggleNoClip(playerController, playerController.GetPlayerCharacter());
        }

        Exit(playerController);
    }

    void IncreasePlayerSpeed(PlayerController playerController, float speedAdjust)
    {
        SandboxManager sandboxManager = MonoBehaviour.FindObjectOfType<SandboxManager>();
        if (sandboxManager && playerController.GetPlayerCharacter())
        {
            sandboxManager.ClientIncreasePlayerSpeed(playerController, playerController.GetPlayerCharacter(), speedAdjust);
        }
    }

    void IncreasePlayerJump(PlayerController playerController, float jumpAdjust)
    {
        SandboxManager sandboxManager = MonoBehaviour.FindObjectOfType<SandboxManager>();
        if (sandboxManager && playerController.GetPlayerCharacter())
        {
            sandboxManager.ClientIncreasePlayerJump(playerController, playerController.GetPlayerCharacter(), jumpAdjust);
        }
    }

    public override SandboxMenuItem[] GetMenu()
    {
        List<SandboxMenuItemText> meMenu = new List<SandboxMenuItemText>();
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if(playerCharacter)
            {
                PlayerCharacterMovement pcm = playerCharacter.GetPlayerCharacterMovement();
                if (pcm)
                {
                    // Both labels map to the same ToggleNoClip action; only the text changes with
                    // the current state.
                    if (!pcm.IsNoClipEnabled())
                    {
                        string text = LocalizationSettings.StringDatabase.GetLocalizedString("Sandbox", "UI_Sandbox_Menu_Name_Me_EnableNoClip");
                        meMenu.Add(new SandboxMenuItemText(text, ToggleNoClip));
                    }
                    else
                    {
                        string text = LocalizationSettings.StringDatabase.GetLocalizedString("Sandbox", "UI_Sandbox_Menu_Name_Me_DisableNoClip");
                        meMenu.Add(new SandboxMenuItemText(text, ToggleNoClip));
                    }

                    // Each press sends one step of 0.5, which the server adds to the current
                    // multiplier; the decrease items send -0.5.
                    meMenu.Add(new SandboxMenuItemText(LocalizationSettings.StringDatabase.GetLocalizedString("Sandbox", "UI_Sandbox_Menu_Name_Me_IncreasePlayerSpeed"), (x) => IncreasePlayerSpeed(x, 0.5f)));
                    meMenu.Add(new SandboxMenuItemText(LocalizationSettings.StringDatabase.GetLocalizedString("Sandbox", "UI_Sandbox_Menu_Name_Me_DecreasePlayerSpeed"), (x) => IncreasePlayerSpeed(x, -0.5f)));
                    meMenu.Add(new SandboxMenuItemText(LocalizationSettings.StringDatabase.GetLocalizedString("Sandbox", "UI_Sandbox_Menu_Name_Me_IncreasePlayerJump"), (x) => IncreasePlayerJump(x, 0.5f)));
                    meMenu.Add(new SandboxMenuItemText(LocalizationSettings.StringDatabase.GetLocalizedString("Sandbox", "UI_Sandbox_Menu_Name_Me_DecreasePlayerJump"), (x) => IncreasePlayerJump(x, -0.5f)));
                }
            }
        }

        SandboxMenuItem[] boxedMeMenu = meMenu.ToArray();

        return boxedMeMenu;
    }
}
