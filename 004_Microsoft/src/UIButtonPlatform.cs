/*
 * Chooses the sprites of a UI button from the controller that the last active Rewired player used.
 * Each ButtonPlatformSpriteState entry lists joystick maps. The first entry whose map GUID matches
 * the controller's hardware type supplies the sprites, and defaultSpriteState is used when no
 * entry matches. The choice is made in Awake and again whenever the base UIElement reports a new
 * last active controller. SetSpriteState then copies the chosen set onto the Button's transition
 * sprites and the Image's base sprite.
 */
using System;
using Rewired;
using Rewired.Data.Mapping;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class ButtonPlatformSpriteState
{
    [SerializeField] private string name;
    [SerializeField] private HardwareJoystickMap[] joysticks;

    public ButtonPlatformSpriteStateData buttonSpriteState;

    /// <summary>
    /// A null controller never matches.
    /// </summary>
    public bool IsUsingControls(Controller controller)
    {
        return controller!=null && IsUsingControls(controller.hardwareTypeGuid);
    }
    
    public bool IsUsingControls(Guid hardwareTypeGuid)
    {
        if (joysticks == null)
        {
            return false;
        }

        // Skips null map entries; one matching GUID is enough.
        if (Array.Find(joysticks, x => x && x.Guid == hardwareTypeGuid) != null)
        {
            return true;
        }
        return false;
    }
}

public class UIButtonPlatform : UIElement
{
    [SerializeField] private ButtonPlatformSpriteState[] platformSpriteStates;
    [SerializeField] private ButtonPlatformSpriteStateData xboxDefaultSpriteState;
    [SerializeField] private ButtonPlatformSpriteStateData playStationDefaultSpriteState;
    [SerializeField] private ButtonPlatformSpriteStateData defaultSpriteState;
    
    private Button button;
	private Image image;

    protected override void Awake()
    {
        base.Awake();
        button = GetComponent<Button>();
        image = GetComponent<Image>();
        UpdateControllerState();
    }

    protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        UpdateControllerState();
    }

    private void UpdateControllerState()
    {
        // When no player owns the last active controller, the current sprites stay as they are.
        Player player = GetLastActivePlayer();
        if (player == null)
            return;
        Controller controller = player.controllers.GetLastActiveController();

        // Nullable, so "no entry matched" can be told apart from a matched set and sent to
        // defaultSpriteState.
        ButtonPlatformSpriteStateData? controllerState = null;
        if (controllerState == null)
        {
            // Earlier entries win when several of them list the same joystick map.
            for (int i = 0; i < platformSpriteStates.Length; i++)
            {
                ButtonPlatformSpriteState curState = platformSpriteStates[i];
                if (curState.IsUsingControls(controller))
                {
                    controllerState = curState.buttonSpriteState;
                    break;
                }
            }
        }

        if (controllerState == null)
        {
            SetSpriteState(defaultSpriteState);
        }
        else
        {
            SetSpriteState(controllerState.Value);
        }
    }

    /// <summary>
    /// A set without a normal sprite is ignored completely, so the button keeps the sprites it
    /// already shows. The normal sprite goes on the Image because Button's SpriteState has no slot
    /// for it.
    /// </summary>
    private void SetSpriteState(ButtonPlatformSpriteStateData spriteState)
    {
        if (!spriteState.normalSprite)
            return;
        
        if (button)
        {
            // Struct copy, edited and then written back below so the change takes effect.
            SpriteState buttonSpriteState = button.spriteState;

            buttonSpriteState.selectedSprite = spriteState.selectedSprite;
            buttonSpriteState.pressedSprite = spriteState.pressedSprite;
            buttonSpriteState.highlightedSprite = spriteState.highlightedSprite;
            buttonSpriteState.disabledSprite = spriteState.disabledSprite;

            button.spriteState = buttonSpriteState;
        }

        if (image)
        {
            image.sprite = spriteState.normalSprite;
        }
    }
}
