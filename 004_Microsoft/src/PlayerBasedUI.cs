/*
 * Spawns one player's UI prefab and ties it to that player. CreateInstanceAsync instantiates the
 * prefab through Addressables and, on success, binds it to a PlayerController before handing it to
 * the caller. Awake gives every UIPlayerBasedElement and UIPlayerBasedCanvas beneath it a
 * back-reference. The controller binding then fills in each child's controller, records the event
 * system and Rewired player, and points the canvases at the player's UI camera once the gameplay
 * camera exists. While enabled, camera-manager events re-run SetMatch on all canvases. AttachTo
 * joins UI built elsewhere to this player and needs the camera to be set first.
 */
using UnityEngine;
using System;
using UnityEngine.AddressableAssets;

[DisallowMultipleComponent]
public class PlayerBasedUI : MonoBehaviour
{
    /// <summary>
    /// Inspector-set canvas references. Apart from mapCanvas, which Awake force-hides, this class
    /// only hands them out through the getters at the end.
    /// </summary>
    [SerializeField] private UIPlayerBasedGameplayCanvas gameplayCanvas;
    [SerializeField] private UIPlayerBasedJobCanvas jobCanvas;
    [SerializeField] private UIPlayerBasedGamemodeCanvas gamemodeCanvas;
    [SerializeField] private UIPlayerBasedPromptCanvas promptCanvas;
    [SerializeField] private UIPlayerBasedMissionCanvas missionCanvas;
    [SerializeField] private UIPlayerBasedEffectsCanvas effectsCanvas;
    [SerializeField] private UIPlayerBasedMapCanvas mapCanvas;

    /// <summary>
    /// Bound once by AssignPlayerController. A second non-null assignment throws.
    /// </summary>
    private PlayerController playerController;
    private PlayerEventSystem playerEventSystem;
    /// <summary>
    /// Set by SetCamera and stays null until the player's camera exists. UpdateMatch and AttachTo
    /// both depend on it.
    /// </summary>
    private GameplayCamera gameplayCamera;
    /// <summary>
    /// Kept only so OnDestroy can clear the delegates registered on this player.
    /// </summary>
    private Rewired.Player player;

    /// <summary>
    /// The callback fires only when the load succeeds, the controller still exists and the prefab
    /// root carries a PlayerBasedUI. Otherwise the caller hears nothing.
    /// </summary>
    public static void CreateInstanceAsync(PlayerController playerController, Action<PlayerBasedUI> onPlayerBasedUICreated)
    {
        // Instantiation is asynchronous, so the controller may be destroyed before Completed runs.
        // The check below covers that case.
        var resourceRequest = Addressables.InstantiateAsync("Game/Prefabs/UI/Player-Based-UI.prefab");
        resourceRequest.Completed += (x) =>
        {
            // Unity's implicit bool test on playerController is false for a destroyed object as
            // well as for null.
            if (resourceRequest.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded && playerController)
            {
                PlayerBasedUI playerBasedUI = resourceRequest.Result.GetComponent<PlayerBasedUI>();
                if (playerBasedUI)
                {
                    // Binding happens before the callback, so the caller receives a UI whose
                    // children already know their controller.
                    playerBasedUI.AssignPlayerController(playerController);
                    onPlayerBasedUICreated?.Invoke(playerBasedUI);
                }
            }
            else if (x.Result)
            {
                // On failure, or when the controller is gone, the spawned instance is released
                // back to Addressables.
                Addressables.ReleaseInstance(x.Result);
            }
        };
    }

    private void Awake()
    {
        // The map canvas starts forced hidden, whatever state the prefab was saved in.
        mapCanvas?.ForceHide();

        // Awake runs when the prefab is instantiated, before CreateInstanceAsync's Completed
        // callback calls AssignPlayerController. Children therefore have their PlayerBasedUI
        // reference before they receive a controller.
        SetupPlayerUI();
    }

    private void OnEnable()
    {
        // All three camera-manager events funnel into UpdateMatch, which keeps each canvas matched
        // to this player's camera as cameras and viewports change.
        if (UnitySingleton<GameplayCameraManager>.Instance)
        {
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraAssigned.AddCallback(OnCameraAddedRemoved);
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraUnassigned.AddCallback(OnCameraAddedRemoved);
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCamerasViewPortsUpdated.AddCallback(OnCamerasViewPortsUpdated);
        }
    }

    private void OnDisable()
    {
        // Removes the same three handlers added in OnEnable, but only while the manager still
        // exists.
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraAssigned.RemoveCallback(OnCameraAddedRemoved);
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCameraUnassigned.RemoveCallback(OnCameraAddedRemoved);
            UnitySingleton<GameplayCameraManager>.GetRawInstance().onCamerasViewPortsUpdated.RemoveCallback(OnCamerasViewPortsUpdated);
        }
    }

    private void OnDestroy()
    {
        // Hides every element and canvas, inactive ones included, before the object goes away.
        foreach (UIPlayerBasedElement element in GetComponentsInChildren<UIPlayerBasedElement>(true))
        {
            element.Hide();
        }

        foreach (UIPlayerBasedCanvas canvas in GetComponentsInChildren<UIPlayerBasedCanvas>(true))
        {
            canvas.Hide();
        }

        if (player != null)
        {
            // Clears the last-active-controller-changed delegates registered on the cached Rewired
            // player.
            player.controllers.ClearLastActiveControllerChangedDelegates();
        }

        AddressablesHelper.DestroyRelease(gameObject);
    }

    /// <summary>
    /// Called only from Awake. Passing true reaches inactive children as well, so elements that
    /// start disabled are still bound.
    /// </summary>
    private void SetupPlayerUI()
    {
        // Get all elements and assign them
        foreach (UIPlayerBasedElement element in GetComponentsInChildren<UIPlayerBasedElement>(true))
        {
            element.AssignPlayerBasedUI(this);
        }

        // Get all canvases and assign them
        foreach (UIPlayerBasedCanvas canvas in GetComponentsInChildren<UIPlayerBasedCanvas>(true))
        {
            canvas.AssignPlayerBasedUI(this);
        }
    }


    /// <summary>
    /// Ignores a null camera. Each canvas, active or not, gets the UI camera's Camera, is matched
    /// to the gameplay camera and has its scale reset to one. If the gameplay camera has no UI
    /// camera, only gameplayCamera is stored and the canvases wait for UpdateMatch.
    /// </summary>
    private void SetCamera(GameplayCamera camera)
    {
        if (!camera) return;

        gameplayCamera = camera;

        UICamera uiCamera = camera.GetUICamera();

        if (uiCamera)
        {
            foreach (UIPlayerBasedCanvas canvas in GetComponentsInChildren<UIPlayerBasedCanvas>(true))
            {
                canvas.SetCamera(uiCamera.GetCamera());
                canvas.SetMatch(gameplayCamera);
                canvas.transform.localScale = Vector3.one;
            }
        }
    }

    /// <summary>
    /// Binds UI built outside this prefab to this player. Elements receive this object and the
    /// controller. Canvases also get SetMatch, but only the first canvas found (index 0 in
    /// hierarchy order) receives the UI camera.
    /// </summary>
    public void AttachTo(UIElement element)
    {
        UIPlayerBasedElement[] playerBasedElements = element.GetComponentsInChildren<UIPlayerBasedElement>(true);
        UIPlayerBasedCanvas[] playerBasedCanvases = element.GetComponentsInChildren<UIPlayerBasedCanvas>(true);

        for (int i = 0; i < playerBasedElements.Length; i++)
        {
            AttachTo_Internal(playerBasedElements[i]);
        }

        for (int i = 0; i < playerBasedCanvases.Length; i++)
        {
            AttachTo_Internal(playerBasedCanvases[i], i == 0 ? true : false);
        }
    }

    private void AttachTo_Internal(UIPlayerBasedElement playerBasedElement)
    {
        playerBasedElement.AssignPlayerBasedUI(this);
        playerBasedElement.AssignPlayerController(playerController);
    }

    /// <summary>
    /// Reads gameplayCamera's UI camera first, so gameplayCamera must be set before AttachTo is
    /// called. When bAttachCam is true, that UI camera must exist as well.
    /// </summary>
    private void AttachTo_Internal(UIPlayerBasedCanvas playerBasedCanvas, bool bAttachCam)
    {
        UICamera uiCamera = gameplayCamera.GetUICamera();

        playerBasedCanvas.AssignPlayerBasedUI(this);
        playerBasedCanvas.AssignPlayerController(playerController);

        if (bAttachCam)
        {
            playerBasedCanvas.SetCamera(uiCamera.GetCamera());
        }
        playerBasedCanvas.SetMatch(gameplayCamera);
    }

    /// <summary>
    /// The camera argument is ignored. Any assignment change re-matches the canvases against this
    /// player's own stored camera.
    /// </summary>
    private void OnCameraAddedRemoved(GameplayCamera gameplayCamera)
    {
        UpdateMatch();
    }

    private void OnCamerasViewPortsUpdated()
    {
        UpdateMatch();
    }

    /// <summary>
    /// Does nothing until SetCamera has stored a camera.
    /// </summary>
    private void UpdateMatch()
    {
        if (!gameplayCamera)
        {
            return;
        }

        foreach (UIPlayerBasedCanvas canvas in GetComponentsInChildren<UIPlayerBasedCanvas>(true))
        {
            canvas.SetMatch(gameplayCamera);
        }
    }

    /// <summary>
    /// Unlike the other searches in this class, these leave out includeInactive. Only active
    /// IUICanvas components are toggled.
    /// </summary>
    public void EnableCanvases()
    {
        foreach (IUICanvas canvas in GetComponentsInChildren<IUICanvas>())
        {
            canvas.SetInteractable(true);
        }
    }

    public void DisableCanvases()
    {
        foreach (IUICanvas canvas in GetComponentsInChildren<IUICanvas>())
        {
            canvas.SetInteractable(false);
        }
    }

    /// <summary>
    /// Called only by CreateInstanceAsync. A call made while a controller is already stored throws.
    /// A null argument stores null and skips the setup, so a later call can still bind.
    /// </summary>
    private void AssignPlayerController(PlayerController playerController)
    {
        if (!this.playerController)
        {
            this.playerController = playerController;

            if (playerController)
            {
                PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                if (playerControllerInputManager)
                {
                    playerEventSystem = playerControllerInputManager.GetPlayerEventSystem();
                    // If the input manager has no Rewired player yet, the handler is subscribed so
                    // it can store the player later.
                    if (playerControllerInputManager.GetRewiredPlayer() != null)
                    {
                        OnRewiredPlayerAssigned(playerControllerInputManager.GetRewiredPlayer());
                    }
                    else
                    {
                        playerControllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
                    }
                }
                // Camera binding uses the same now-or-later pattern. OnGameplayCameraCreated
                // unsubscribes itself on its first call.
                if (playerController.GetGameplayCamera())
                {
                    SetCamera(playerController.GetGameplayCamera());
                }
                else
                {
                    playerController.onGameplayCameraCreated += OnGameplayCameraCreated;
                }

                // Children that already have a controller, for example from AttachTo, keep it.
                // Only unassigned children get this player's controller.
                foreach (UIPlayerBasedElement playerBasedElement in GetComponentsInChildren<UIPlayerBasedElement>(true))
                {
                    if (!playerBasedElement.GetPlayerController())
                    {
                        playerBasedElement.AssignPlayerController(playerController);
                    }
                }
                foreach (UIPlayerBasedCanvas playerBasedCanvas in GetComponentsInChildren<UIPlayerBasedCanvas>(true))
                {
                    if (!playerBasedCanvas.GetPlayerController())
                    {
                        playerBasedCanvas.AssignPlayerController(playerController);
                    }
                }
            }
        }
        else
        {
            throw new Exception(typeof(PlayerBasedUI) + " PlayerController has already been assigned!");
        }
    }

    private void OnRewiredPlayerAssigned(Rewired.Player player)
    {
        this.player = player;
    }

    private void OnGameplayCameraCreated(PlayerController playerController, GameplayCamera gameplayCamera)
    {
        playerController.onGameplayCameraCreated -= OnGameplayCameraCreated;
        SetCamera(gameplayCamera);
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public PlayerEventSystem GetPlayerEventSystem()
    {
        return playerEventSystem;
    }

    /// <summary>
    /// Overrides the event system captured in AssignPlayerController.
    /// </summary>
    public void SetPlayerEventSystem(PlayerEventSystem playerEventSystem)
    {
        this.playerEventSystem = playerEventSystem;
    }

    /// <summary>
    /// Reads through the controller's input manager rather than the cached player field. It returns
    /// null until that manager has its Rewired player.
    /// </summary>
    public Rewired.Player GetRewiredPlayer()
    {
        Rewired.Player rewiredPlayer = null;

        if (playerController && playerController.GetPlayerControllerInputManager())
        {
            rewiredPlayer = playerController.GetPlayerControllerInputManager().GetRewiredPlayer();
        }

        return rewiredPlayer;
    }

    public UIPlayerBasedMissionCanvas GetUIMissionCanvas()
    {
        return missionCanvas;
    }

    public UIPlayerBasedEffectsCanvas GetUIEffectsCanvas()
    {
        return effectsCanvas;
    }

    public UIPlayerBasedGameplayCanvas GetUIGameplayCanvas()
    {
        return gameplayCanvas;
    }

    public UIPlayerBasedJobCanvas GetUIJobCanvas()
    {
        return jobCanvas;
    }

    public UIPlayerBasedMapCanvas GetMapCanvas()
    {
        return mapCanvas;
    }

    public UIPlayerBasedGamemodeCanvas GetUIGamemodeCanvas()
    {
        return gamemodeCanvas;
    }

    public UIPlayerBasedPromptCanvas GetUIPromptCanvas()
    {
        return promptCanvas;
    }
}
