/*
 * Owns the local Rewired player's input state for one player controller: it creates that player's
 * event system, tracks whether the last active device was mouse/keyboard or another controller
 * type, drives the hardware cursor and combines rumble requests into joystick vibration. Gameplay,
 * camera, interactor, UI, cursor and pause state are each kept as a list of caller-supplied
 * handles, so a subsystem stays off while any handle is present and turns back on once the last
 * one is removed. Awake hooks PlayerController events, and the local player id event assigns the
 * Rewired player. NetworkStart stores the network object, and Update works only on the owning
 * client.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using Rewired;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerControllerInputManager : MonoBehaviour
{
    /// <summary>
    /// Raised with the new device family and type; bMouseKeyboard is true for both Keyboard and
    /// Mouse.
    /// </summary>
    public delegate void ControllerChanged(bool bMouseKeyboard, ControllerType controllerType);

    /// <summary>
    /// Invoked once from AssignPlayer after the event system and UI are linked;
    /// PlayerControllerInteractor subscribes to receive the same Player.
    /// </summary>
    public Action<Player> onRewiredPlayerAssigned;
    public Action<bool> onMouseCursorVisibleChanged;

    private PlayerController playerController;
    private PlayerControllerInteractor controllerInteractor;
    private HawkNetworkObject networkObject;
    private Player player;
    private PlayerEventSystem playerEventSystem;
    private PlayerBasedUI playerBasedUI;
    /// <summary>
    /// Starts false, so the first keyboard or mouse input seen in UpdateControllerChange raises
    /// onControllerChanged.
    /// </summary>
    private bool bMouseKeyboard = false;
    private ControllerType controllerType;
    /// <summary>
    /// Per-frame vibration accumulators that UpdateRumble resets to zero and the public
    /// SetVibration overload raises.
    /// </summary>
    private float leftMotorValue;
    private float rightMotorValue;
    private SavePlayerSettingsData settingsData;

    [SerializeField] private bool bHideCursorAwake = true;

    /// <summary>
    /// Handle lists act as reference counts: Add permits duplicates and Remove takes out one
    /// occurrence, so each disable call needs a matching enable with the same handle.
    /// </summary>
    private List<object> inputDisableHandles = new List<object>();
    private List<object> inputGameplayCameraDisableHandles = new List<object>();
    private List<object> inputInteratorDisableHandles = new List<object>();
    private List<object> cursorShowHandles = new List<object>();
    private List<object> pauseInputHandles = new List<object>();
    private List<object> uiInputHandles = new List<object>();

    /// <summary>
    /// Desired cursor visibility for player 0, kept even while a gamepad hides the hardware cursor
    /// so it can be restored when mouse/keyboard becomes active again.
    /// </summary>
    private bool bCursorVisible = true;
    private List<PlayerRumbleInstance> rumbleDatas = new List<PlayerRumbleInstance>();

    public event ControllerChanged onControllerChanged;

    private void Awake()
    {
        playerController = GetComponent<PlayerController>();
        // networkObject stays null until this callback runs, and until then Update, cursor changes
        // and controller-change handling do nothing.
        playerController.networkStart.AddCallback(NetworkStart);

        playerController.onLocalPlayeridAssigned += OnLocalPlayeridAssigned;
        playerController.onPlayerTransformChanged += OnPlayerTransformChanged;
        playerController.onGameplayCameraCreated += OnGameplayCameraCreated;
    }

    private void AssignPlayer(Player player)
    {
        // Only one assignment is accepted; later calls log an error and keep the first player.
        if (this.player != null)
        {
            Debug.LogError("Player is already assigned");
            return;
        }
        this.player = player;

        if (!playerEventSystem)
        {
            // The event system lives on its own GameObject, which OnDestroy destroys.
            GameObject gameObject = new GameObject($"{base.gameObject.name}_PlayerEventSystem");
            playerEventSystem = gameObject.AddComponent<PlayerEventSystem>();
        }

        if (playerController)
        {
            playerBasedUI = playerController.GetPlayerBasedUI();
        }

        if (playerEventSystem)
        {
            playerEventSystem.SetPlayers(player);

            if (playerBasedUI) playerBasedUI.SetPlayerEventSystem(playerEventSystem);
        }

        if (bHideCursorAwake)
        {
            // Passing null removes null entries, so if no show handles remain the cursor is hidden
            // and locked; this only takes effect if the owning network object is already known and
            // Rewired is ready.
            HideCursor(null);
        }

        onRewiredPlayerAssigned?.Invoke(player);
    }

    void Start()
    {
        controllerInteractor = playerController.GetPlayerControllerInteractor();
        playerBasedUI = playerController.GetPlayerBasedUI();

        onControllerChanged += OnControllerChanged;
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnControllerChanged(bool bMouseKeyboard, ControllerType controllerType)
    {
        // Only the owning client's Rewired player with id 0 controls the hardware cursor.
        if (networkObject == null || !networkObject.IsOwner()) return;

        if (player.id != 0) return;
        
        // Switching to mouse/keyboard restores the remembered visibility; any other device hides
        // the cursor without changing bCursorVisible.
        if (bMouseKeyboard)
        {
            Cursor.visible = bCursorVisible;
        }
        else
        {
            Cursor.visible = false;
        }
    }

    public void AssignRumble(PlayerRumbleInstance rumbleData)
    {
        rumbleDatas.Add(rumbleData);
    }

    public void UnassignRumble(PlayerRumbleInstance rumbleData)
    {
        rumbleDatas.Remove(rumbleData);
    }

    void Update()
    {
        if (networkObject == null || !networkObject.IsOwner()) return;

        UpdateControllerChange();

        UpdateRumble();
    }

    private void UpdateRumble()
    {
        // Values are rebuilt from zero every frame, so a rumble instance that stops requesting
        // vibration stops it on the next frame; while a loading screen shows they stay zero.
        leftMotorValue = 0;
        rightMotorValue = 0;

        if (!UILoadingCanvas.Instance.IsShowingLoading())
        {
            // Iterating backward keeps the loop valid if an instance unassigns itself during its
            // Update.
            for (int i = rumbleDatas.Count - 1; i >= 0; i--)
            {
                rumbleDatas[i].Update(this);
            }

            if (settingsData != null)
            {
                // Scaled by the player's vibration setting, e.g. a strongest request of 0.7 with a
                // setting of 0.5 gives 0.35.
                leftMotorValue = leftMotorValue * settingsData.controllerVibration;
                rightMotorValue = rightMotorValue * settingsData.controllerVibration;
            }
        }

        if (player != null)
            foreach (var joystick in player.controllers.Joysticks)
            {
                // Every joystick of the player gets the same values, including zeros, which stops
                // vibration when nothing requests it.
                SetVibration(joystick, leftMotorValue, rightMotorValue);
            }
    }

    private void OnLocalPlayeridAssigned(PlayerController controller, int localid)
    {
        AssignPlayer(PlatformInstance.Instance.GetRewiredPlayerByLocalID(localid));

        // Settings come from the active save slot for this local id; without a SaveGameManager
        // rumble stays unscaled.
        if(SaveGameManager.Instance) settingsData = SaveGameManager.Instance.GetActiveSlotData().GetPlayerSettingsData(localid);
    }

    private void OnGameplayCameraCreated(PlayerController controller, GameplayCamera gameplayCamera)
    {
        // A camera created while camera input is already disabled receives that state immediately.
        if(inputGameplayCameraDisableHandles.Count > 0 && gameplayCamera) gameplayCamera.DisableInput();
    }

    private void OnPlayerTransformChanged(PlayerController controller, Transform playerTransform)
    {
        // Reapplies an active disable to a newly swapped player transform; the previous transform
        // is not re-enabled here.
        if (inputDisableHandles.Count > 0) HandlePlayerTransformDisableControls(playerTransform);
    }

    private void UpdateControllerChange()
    {
        if (player == null) return;

        var controller = player.controllers.GetLastActiveController();
        if (controller == null) return;

        // Keyboard and mouse count as one family, so moving between them raises no event, while a
        // change between two other controller types does. Example: keyboard to Joystick fires
        // because the family changed, Joystick to Custom fires because the type changed, keyboard
        // to mouse does not fire.
        bool bNewMouseKeyboard = controller.type == ControllerType.Keyboard || controller.type == ControllerType.Mouse;
        var newControllerType = controller.type;

        if (bNewMouseKeyboard != bMouseKeyboard || (newControllerType != controllerType && !bNewMouseKeyboard))
        {
            bMouseKeyboard = bNewMouseKeyboard;
            controllerType = newControllerType;

            onControllerChanged?.Invoke(bMouseKeyboard, controllerType);
        }
    }

    public void ResetPlayerInput()
    {
        if (!playerController) return;

        Transform transformTarget = playerController.GetPlayerTransform();
        if (!transformTarget) return;

        // Lookup goes through GetComponentElseParent, whereas the enable and disable helpers use
        // GetComponentInParent.
        var component = transformTarget.GetComponentElseParent<IInputControl>();
        if (component != null) component.ResetControls(playerController);
    }

    private void OnDestroy()
    {
        if (playerEventSystem)
        {
            Destroy(playerEventSystem.gameObject);
            playerEventSystem = null;
        }

        // rumble clean up
        if (player != null)
            foreach (var joystick in player.controllers.Joysticks)
            {
                if (joystick == null) continue;

                SetVibration(joystick, 0, 0);
            }
    }

    public void EnableGameplayInput(object handle)
    {
        EnableGameplayCameraInput(handle);
        EnablePlayerTransformInput(handle);
        EnableInteratorInput(handle);
    }

    public void DisableGameplayInput(object handle, bool bResetTransformInput = true)
    {
        DisableGameplayCameraInput(handle);
        DisablePlayerTransformInput(handle);
        DisableInteratorInput(handle);

        // By default, input held at the moment of disabling is cleared; pass false to keep it.
        if (bResetTransformInput) ResetPlayerInput();
    }

    public void EnableGameplayCameraInput(object handle)
    {
        if (!playerController) return;

        inputGameplayCameraDisableHandles.Remove(handle);

        // Uses <= 0, so enabling with a handle that was never added still re-enables input when
        // the list is empty.
        if (inputGameplayCameraDisableHandles.Count <= 0)
        {
            var cameraController = playerController.GetGameplayCamera();
            if (cameraController) cameraController.EnableInput();
        }
    }

    public void DisableGameplayCameraInput(object handle)
    {
        if (!playerController) return;

        inputGameplayCameraDisableHandles.Add(handle);

        // Only the first handle disables the camera, and later handles just add to the count.
        // Example: A and B disable, A enables (count 1, still disabled), B enables (count 0,
        // enabled).
        if (inputGameplayCameraDisableHandles.Count == 1)
        {
            var cameraController = playerController.GetGameplayCamera();
            if (cameraController) cameraController.DisableInput();
        }
    }

    public void EnablePlayerTransformInput(object handle)
    {
        inputDisableHandles.Remove(handle);

        if (inputDisableHandles.Count <= 0 && playerController)
        {
            Transform playerTransform = playerController.GetPlayerTransform();

            HandlePlayerTransformEnableControls(playerTransform);
        }
    }

    public void DisablePlayerTransformInput(object handle)
    {
        inputDisableHandles.Add(handle);

        if (inputDisableHandles.Count == 1 && playerController) // only called on first time disable
        {
            Transform playerTransform = playerController.GetPlayerTransform();
            
            HandlePlayerTransformDisableControls(playerTransform);
        }
    }

    private void HandlePlayerTransformDisableControls(Transform playerTransform)
    {
        if (!playerTransform) return;

        // GetComponentInParent searches the transform itself and then its ancestors.
        IInputControl component = playerTransform.GetComponentInParent<IInputControl>();
        if (component != null) component.DisableControls(playerController);
    }

    private void HandlePlayerTransformEnableControls(Transform playerTransform)
    {
        if (!playerTransform) return;

        IInputControl component = playerTransform.GetComponentInParent<IInputControl>();
        if (component != null) component.EnableControls(playerController);
    }

    public void EnableUIInput(object handle)
    {
        uiInputHandles.Remove(handle);

        // Null entries are purged along with the given handle, so they cannot keep UI input
        // blocked.
        for(int i = uiInputHandles.Count - 1; i >= 0; i--)
        {
            if (uiInputHandles[i] == null) uiInputHandles.RemoveAt(i);
        }
    }

    public void DisableUIInput(object handle)
    {
        uiInputHandles.Add(handle);
    }

    public void EnableInteratorInput(object handle)
    {
        inputInteratorDisableHandles.Remove(handle);

        // Re-enabling can be ignored by the interactor while it holds its own lock handles.
        if(inputInteratorDisableHandles.Count == 0 && controllerInteractor) controllerInteractor.SetInteratorInputEnabled(true);
    }

    public void DisableInteratorInput(object handle)
    {
        inputInteratorDisableHandles.Add(handle);

        if(inputInteratorDisableHandles.Count == 1 && controllerInteractor) controllerInteractor.SetInteratorInputEnabled(false);
    }

    public void ShowCursor(object handle)
    {
        // Requires an assigned player, ownership and a ready Rewired, and calls from players other
        // than id 0 change nothing.
        if (player == null) return;
        if (networkObject == null || !networkObject.IsOwner()) return;
        if (!ReInput.isReady) return;

        if (player.id == 0)
        {
            // Each handle is stored once; the cursor is shown, unlocked and announced only when
            // the first handle arrives.
            if (!cursorShowHandles.Contains(handle))
            {
                cursorShowHandles.Add(handle);

                if(cursorShowHandles.Count == 1)
                {
                    // With a gamepad active the hardware cursor stays hidden, but bCursorVisible
                    // is still set so OnControllerChanged can show it later.
                    if (bMouseKeyboard)
                    {
                        Cursor.visible = true;
                    }

                    bCursorVisible = true;
                    Cursor.lockState = CursorLockMode.None;
                    onMouseCursorVisibleChanged?.Invoke(bCursorVisible);
                }
            }
        }
    }

    public void HideCursor(object handle)
    {
        if (player == null) return;
        if (networkObject == null || !networkObject.IsOwner()) return;
        if (!ReInput.isReady) return;

        if (player.id == 0)
        {
            cursorShowHandles.Remove(handle);
            // Null handles are dropped too, so HideCursor(null) clears entries left by null
            // callers.
            cursorShowHandles.RemoveAll(x => x == null);

            if (cursorShowHandles.Count <= 0)
            {
                if (bMouseKeyboard)
                {
                    Cursor.visible = false;
                }

                bCursorVisible = false;
                Cursor.lockState = CursorLockMode.Locked;
                onMouseCursorVisibleChanged?.Invoke(bCursorVisible);
            }
        }
        else 
        {
            // Players other than id 0 never touch the hardware cursor; only the stored flag is
            // cleared.
            bCursorVisible = false;
        }
    }

    public void Pause(object handle)
    {
        // Only the first pause handle applies the pause. DisableGameplayInput already adds this to
        // the camera list, so the explicit call adds it a second time, and Resume's matching pair
        // removes both entries.
        if(pauseInputHandles.Count == 0)
        {
            DisableGameplayInput(this);
            DisableGameplayCameraInput(this);
            DisableUIInput(this);
            ShowCursor(this);

            ResetPlayerInput();

            playerBasedUI?.DisableCanvases();
        }
        // The handle is added after the check, so the first caller sees a count of zero.
        pauseInputHandles.Add(handle);
    }

    public void Resume(object handle)
    {
        // Nulls are removed before the count check, so a null handle cannot keep the game paused.
        pauseInputHandles.RemoveAll(x => x == null);
        pauseInputHandles.Remove(handle);

        if (pauseInputHandles.Count == 0)
        {
            EnableGameplayInput(this);
            EnableGameplayCameraInput(this);
            EnableUIInput(this);
            HideCursor(this);

            playerBasedUI?.EnableCanvases();
        }
    }

    public void SetVibration(float leftMotorValue, float rightMotorValue)
    {
        // Keeps the largest request this frame for each motor rather than summing, e.g. requests
        // of 0.3 and 0.7 leave 0.7.
        if (this.leftMotorValue < leftMotorValue) this.leftMotorValue = leftMotorValue;
        if (this.rightMotorValue < rightMotorValue) this.rightMotorValue = rightMotorValue;
    }

    private void SetVibration(Joystick joystick, float leftMotorValue, float rightMotorValue)
    {
        if (joystick == null) return;

        joystick.SetVibration(leftMotorValue, rightMotorValue);
    }

    #region Getters

    public bool IsCursorVisible()
    {
        return bCursorVisible;
    }

    public PlayerEventSystem GetPlayerEventSystem()
    {
        return playerEventSystem;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public Player GetRewiredPlayer()
    {
        return player;
    }

    public bool IsUsingMouseKeyboard()
    {
        return bMouseKeyboard;
    }

    public bool IsCursorShowEnabled()
    {
        return cursorShowHandles.Count != 0;
    }

    public bool IsGameplayInputEnabled()
    {
        // True only when there are no cursor-show handles and no player-transform disable handles;
        // the camera and interactor lists are not consulted.
        return cursorShowHandles.Count == 0 && inputDisableHandles.Count == 0;
    }

    public bool IsUIInputEnabled()
    {
        return uiInputHandles.Count == 0;
    }

    #endregion Getters
}
