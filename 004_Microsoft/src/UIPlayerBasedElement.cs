/*
 * Ties a UIElement to one player: it keeps that player's PlayerController, Rewired player and
 * PlayerBasedUI, and sends controller-change, cursor and gameplay-input requests through them. The
 * Rewired player comes either at once in AssignPlayerController or later through the input
 * manager's assignment event. Only then is the last-active-controller delegate hooked, and it
 * feeds the base class's OnLastActiveControllerChanged. Elements it creates are attached to the
 * same PlayerBasedUI.
 */
using System;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

public class UIPlayerBasedElement : UIElement, IUIPlayerBased
{
    protected PlayerBasedUI playerBasedUI;
    protected UIPlayerBasedCanvas parentCanvasUI;

    protected PlayerController playerController;
    private Rewired.Player player;

    protected override void Awake()
    {
        base.Awake();

        // Looked up once on this object or its parents; null when there is none.
        parentCanvasUI = GetComponentInParent<UIPlayerBasedCanvas>();
    }

    public void AssignPlayerBasedUI(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
    }

    public virtual void AssignPlayerController(PlayerController playerController)
    {
        this.playerController = playerController;

        // If the input manager already has a Rewired player, it is taken now; otherwise the
        // element waits on the assignment event.
        PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
        if (inputManager)
        {
            if (inputManager.GetRewiredPlayer() != null)
            {
                OnRewiredPlayerAssigned(inputManager.GetRewiredPlayer());
                return;
            }

            inputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
        }
    }

    private void OnRewiredPlayerAssigned(Rewired.Player player)
    {
        // Only the first player is kept; later assignments are logged and ignored.
        if (this.player != null)
        {
            Debug.LogError("You've already assigned a player");
            return;
        }

        this.player = player;

        if (playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                // The subscription is one-shot and is removed once a player arrives.
                inputManager.onRewiredPlayerAssigned -= OnRewiredPlayerAssigned;
            }
        }

        // Unhooking first keeps the delegate registered only once if hooking runs again.
        UnhookLastActiveControllerChangedEvent();
        HookLastActiveControllerChangedEvent();
    }

    /// <summary>
    /// Both hooks do nothing until a Rewired player is assigned.
    /// </summary>
    protected override void HookLastActiveControllerChangedEvent()
    {
        Rewired.Player player = GetRewiredPlayer();
        if (player != null)
        {
            player.controllers.AddLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
        }
    }

    protected override void UnhookLastActiveControllerChangedEvent()
    {
        Rewired.Player player = GetRewiredPlayer();
        if (player != null)
        {
            player.controllers.RemoveLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
        }
    }

    /// <summary>
    /// Passes Rewired's two-argument callback on to the base class's handler, which takes only the
    /// controller.
    /// </summary>
    private void OnLastActiveControllerChanged(Rewired.Player player, Controller controller)
    {
        OnLastActiveControllerChanged(controller);
    }

    /// <summary>
    /// Removes both the Rewired delegate and any pending assignment subscription, so neither calls
    /// into a destroyed element.
    /// </summary>
    private void OnDestroy()
    {
        UnhookLastActiveControllerChangedEvent();

        if (playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                inputManager.onRewiredPlayerAssigned -= OnRewiredPlayerAssigned;
            }
        }
    }

    public override void CreateAddressable(AssetReference prefab, Action<UIElement> onCreated)
    {
        // Wraps the caller's callback so the new element is attached to this PlayerBasedUI before
        // the caller receives it.
        Action<UIElement> onCreatedAction = (UIElement x) =>
        {
            if (playerBasedUI)
            {
                playerBasedUI.AttachTo(x);
            }

            if (onCreated != null)
            {
                onCreated(x);
            }
        };

        base.CreateAddressable(prefab, onCreatedAction);
    }

    public override UIElement Create(UIElement prefab)
    {
        // Created under this transform and force-hidden before it is returned.
        UIElement newElement = Instantiate(prefab, transform, false);

        if (playerBasedUI)
        {
            playerBasedUI.AttachTo(newElement);
        }

        newElement.ForceHide();

        return newElement;
    }

    public override Rewired.ControllerType GetActiveControllerType()
    {
        if (ReInput.isReady && player != null)
        {
            Controller controller = player.controllers.GetLastActiveController();
            if (controller != null)
            {
                return controller.type;
            }
        }

        // Custom is the fallback when Rewired isn't ready, no player is assigned or the player has
        // no last active controller.
        return ControllerType.Custom;
    }

    public void SetCursorVisible(bool bVisible)
    {
        PlayerController playerController = GetPlayerController();
        if (playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                // Passes this element as the requester; nothing happens without a controller or
                // input manager.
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

    public void SetGameplayInputEnabled(bool bEnabled)
    {
        PlayerController playerController = GetPlayerController();
        if (playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                if (bEnabled)
                {
                    inputManager.EnableGameplayInput(this);
                }
                else
                {
                    // Unlike the cursor and camera calls, disabling passes true as a second
                    // argument.
                    inputManager.DisableGameplayInput(this, true);
                }
            }
        }
    }

    public void SetGameplayCameraInputEnabled(bool bEnabled)
    {
        PlayerController playerController = GetPlayerController();
        if (playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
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

    public UIPlayerBasedCanvas GetParentPlayerBasedCanvas()
    {
        return parentCanvasUI;
    }

    public PlayerBasedUI GetPlayerBasedUI()
    {
        return playerBasedUI;
    }

    public override PlayerEventSystem GetPlayerEventSystem()
    {
        // Requires AssignPlayerBasedUI to have run first, because playerBasedUI is used without a
        // null check.
        return playerBasedUI.GetPlayerEventSystem();
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public Rewired.Player GetRewiredPlayer()
    {
        return player;
    }
}
