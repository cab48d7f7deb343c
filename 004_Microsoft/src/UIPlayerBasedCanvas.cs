/*
 * Gives a UI canvas a per-player identity by keeping the PlayerBasedUI, PlayerController and
 * Rewired Player it belongs to, and routes element creation, input and cursor requests through
 * them. AssignPlayerController either takes the Rewired player at once or waits for the input
 * manager's onRewiredPlayerAssigned event. Once the player arrives, the last-active-controller
 * handler is hooked on it so that controller switches reach the base canvas. Elements created
 * through this canvas are attached to the PlayerBasedUI, and OnDestroy removes both subscriptions.
 */
using Rewired;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class UIPlayerBasedCanvas : UICanvas, IUIPlayerBased
{
    /// <summary>
    /// Owner that created elements are attached to and that supplies the event system; it is set by
    /// AssignPlayerBasedUI.
    /// </summary>
    protected PlayerBasedUI playerBasedUI;
    protected PlayerController playerController;
    /// <summary>
    /// Stays null until OnRewiredPlayerAssigned runs. While it is null, the hook and unhook calls
    /// do nothing and GetActiveControllerType returns Custom.
    /// </summary>
    private Player player;

    public void AssignPlayerBasedUI(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
    }

    public virtual void AssignPlayerController(PlayerController playerController)
    {
        this.playerController = playerController;

        PlayerControllerInputManager inputManger = playerController.GetPlayerControllerInputManager();
        if (inputManger)
        {
            // Rewired's Player based on LocalPlayerSystem.currentPlayerId at game start which isn't
            // the same throughout the game.
            if (inputManger.GetRewiredPlayer() != null)
            {
                OnRewiredPlayerAssigned(inputManger.GetRewiredPlayer());
            }
            else
            {
                // There is no Rewired player yet, so OnRewiredPlayerAssigned finishes the setup
                // later and unsubscribes itself.
                inputManger.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
            }
        }
    }

    private void OnRewiredPlayerAssigned(Player player)
    {
        // A second assignment is rejected and logged, so the first Rewired player stays for the
        // life of the canvas.
        if (this.player != null)
        {
            Debug.LogError($"You've already assigned a player");
            return;
        }

        this.player = player;

        if (playerController)
        {
            // Should now have local rewired player. We can remove this delegate
            PlayerControllerInputManager inputManger = playerController.GetPlayerControllerInputManager();
            if (inputManger)
            {
                inputManger.onRewiredPlayerAssigned -= OnRewiredPlayerAssigned;
            }
        }

        // In case we hooked controller changed event when we shouldn't of (i.e we didn't have a rewired player).
        UnhookLastActiveControllerChangedEvent();

        // Both the unhook and the hook read the player field just set, so the handler ends up
        // registered once on the new player.
        HookLastActiveControllerChangedEvent();
    }

    protected override void HookLastActiveControllerChangedEvent()
    {
        // This is a no-op until a Rewired player is assigned.
        Player player = GetRewiredPlayer();
        if (player != null)
        {
            player.controllers.AddLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
        }
    }

    protected override void UnhookLastActiveControllerChangedEvent()
    {
        Player player = GetRewiredPlayer();
        if (player != null)
        {
            player.controllers.RemoveLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
        }
    }

    /// <summary>
    /// Adapts Rewired's delegate, which also passes the player, to the base canvas handler that
    /// takes only the controller.
    /// </summary>
    private void OnLastActiveControllerChanged(Player player, Rewired.Controller controller)
    {
        OnLastActiveControllerChanged(controller);
    }

    public override void CreateAddressable(AssetReference prefab, Action<UIElement> onCreated)
    {
        // Wraps the caller's callback so the element is attached to the PlayerBasedUI before the
        // caller sees it; with no PlayerBasedUI, only the callback runs.
        Action<UIElement> onCreatedPost = delegate (UIElement x)
        {
            if (playerBasedUI)
            {
                playerBasedUI.AttachTo(x);
            }

            onCreated?.Invoke(x);
        };

        base.CreateAddressable(prefab, onCreatedPost);
    }

    /// <summary>
    /// Synchronous counterpart of CreateAddressable: it attaches the element, then forces it hidden
    /// so a new element starts hidden whatever state the prefab was saved in.
    /// </summary>
    public override UIElement Create(UIElement prefab)
    {
        UIElement instantiated = base.Create(prefab);
        if (playerBasedUI)
        {
            playerBasedUI.AttachTo(instantiated);
        }

        // Just incase the the script was set to true.
        instantiated.ForceHide();

        return instantiated;
    }

    private void OnDestroy()
    {
        // Removes the controller-change handler and the pending assignment handler so that neither
        // fires into a destroyed canvas.
        UnhookLastActiveControllerChangedEvent();

        if (playerController)
        {
            PlayerControllerInputManager inputManger = playerController.GetPlayerControllerInputManager();
            if (inputManger)
            {
                inputManger.onRewiredPlayerAssigned -= OnRewiredPlayerAssigned;
            }
        }
    }

    public override ControllerType GetActiveControllerType()
    {
        // Can be called as the game is starting / stopping before ReInput is ready.
        if (ReInput.isReady && player != null)
        {
            Controller controller = player.controllers.GetLastActiveController();
            if (controller != null)
            {
                return controller.type;
            }
        }

        // Custom is the fallback when ReInput is not ready, no player is assigned, or the player
        // has no last active controller.
        return ControllerType.Custom;
    }

    public void SetMatch(GameplayCamera gameplayCamera)
    {
        CanvasScaler scaler = GetComponent<CanvasScaler>();
        if (scaler)
        {
            // A CanvasScaler matchWidthOrHeight of 1 scales by height and 0 scales by width; the
            // camera decides which one applies.
            scaler.matchWidthOrHeight = gameplayCamera.IsShouldMatchHeight() ? 1.0f : 0.0f;
        }
    }

    /// <summary>
    /// Does nothing when there is no player controller or input manager. The canvas passes itself
    /// to both the show call and the hide call.
    /// </summary>
    public void SetCursorVisible(bool bVisible)
    {
        PlayerController playerCont = GetPlayerController();
        if (playerCont)
        {
            PlayerControllerInputManager inputManager = playerCont.GetPlayerControllerInputManager();
            if (inputManager)
            {
                if (bVisible)
                {
                    inputManager.ShowCursor(this);
                }
                else
                {
                    inputManager.HideCursor(this);
                }
            }
        }
    }

    /// <summary>
    /// Like SetCursorVisible, this is a no-op without a player controller and input manager, and
    /// the canvas identifies itself to both the enable and the disable call.
    /// </summary>
    public void SetGameplayCameraInputEnabled(bool bEnabled)
    {
        PlayerController playerCont = GetPlayerController();
        if (playerCont)
        {
            PlayerControllerInputManager inputManager = playerCont.GetPlayerControllerInputManager();
            if (inputManager)
            {
                if (bEnabled)
                {
                    inputManager.EnableGameplayCameraInput(this);
                }
                else
                {
                    inputManager.DisableGameplayCameraInput(this);
                }
            }
        }
    }

    /// <summary>
    /// Same null handling as SetCursorVisible; passing false sends this canvas to
    /// DisableGameplayInput together with a second argument of true.
    /// </summary>
    public void SetGameplayInputEnabled(bool bEnabled)
    {
        PlayerController playerCont = GetPlayerController();
        if (playerCont)
        {
            PlayerControllerInputManager inputManager = playerCont.GetPlayerControllerInputManager();
            if (inputManager)
            {
                if (bEnabled)
                {
                    inputManager.EnableGameplayInput(this);
                }
                else
                {
                    inputManager.DisableGameplayInput(this, true);
                }
            }
        }
    }

    public override PlayerEventSystem GetPlayerEventSystem()
    {
        // Expects AssignPlayerBasedUI to have run first, because playerBasedUI is dereferenced
        // without a check.
        return playerBasedUI.GetPlayerEventSystem();
    }

    public PlayerBasedUI GetPlayerBasedUI()
    {
        return playerBasedUI;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public Player GetRewiredPlayer()
    {
        return player;
    }
}
