/*
 * Handles the owning client's per-frame gameplay buttons for one player controller: pause menu,
 * map, free-camera select, a hold-to-show emote wheel, and finding nearby enter/exit actions. A
 * throttled overlap-sphere scan picks one nearby action and shows an interact prompt for it, and
 * the interact button sends RequestEnter or RequestExit to that action. The result comes back
 * through OnEnteredAction, OnExitedAction or OnFailedActionRequest, and a two-second timeout drops
 * a request that gets no answer. The Rewired Player comes from PlayerControllerInputManager's
 * assignment event, and separate handle lists lock the interactor flag and action interaction. On
 * the server, death, destruction and network teardown request an exit from the entered action.
 */
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using System;
using HawkNetworking;

[DisallowMultipleComponent]
public class PlayerControllerInteractor : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Signature shared by onEnteredAction and onExitedAction, which are invoked after local state
    /// has been updated.
    /// </summary>
    public delegate void ControllerActionEnterExitCallback(PlayerController playerController, IActionEnterExitInteract actionEnterExit);
    public const string EmoteWheelKey = "EmoteWheel";

    public ControllerActionEnterExitCallback onEnteredAction;
    public ControllerActionEnterExitCallback onExitedAction;
    /// <summary>
    /// Static, so it gates interact prompts for every interactor at once.
    /// </summary>
    public static bool PlayerInteractVisible = true;

    /// <summary>
    /// Radius in world units of the overlap sphere centred on the player transform.
    /// </summary>
    private const float ActionSphereColliderRadius = 1f;
    /// <summary>
    /// Minimum seconds between InteractorUpdate calls made from Update.
    /// </summary>
    private const float UpdateInterval = 0.1f;
    /// <summary>
    /// Seconds a pending enter/exit request may wait for a callback before UpdateActions abandons
    /// it.
    /// </summary>
    private const float RequestEnterExitTimeout = 2f;

    private const string ActionEnterExitInteractKey = "ActionEnterExitInteract";

    private bool bInteratorInputEnabled = true;

    /// <summary>
    /// Fixed buffer for overlap results; colliders beyond its 100 slots are not seen.
    /// </summary>
    private Collider[] sphereOverlapNonAlloc = new Collider[100];

    private float currentTime;

    private PlayerController playerController;
    private PlayerControllerInputManager playerControllerInputManager;
    private PlayerControllerInputHint playerControllerInputHint;
    private Player player;
    /// <summary>
    /// True from sending a request until a callback or the timeout; while set, interact presses and
    /// nearby scanning are skipped.
    /// </summary>
    private bool bRequestEnterExit;
    private float requestEnterExitTime;
    private IActionEnterExitInteract nearbyAction;
    private IActionEnterExitInteract enteredAction;

    private float updateActionsTime;

    private LayerMask interactionMask;

    // Rewired Action IDs
    private int rewired_actionPauseMenu_id;
    private int rewired_devMenu_id;
    private int rewired_devMenuCombo_0_id;
    private int rewired_devMenuCombo_1_id;
    private int rewired_freeCameraSelect_id;
    private int rewired_actionEnterExitInteract_id;
    private int rewired_map_id;
    private int rewired_EmoteWheel_id;

    private List<object> inputLockHandles = new List<object>();
    private List<object> actionInteractLockHandles = new List<object>();

    protected PlayerBasedUI playerBasedUI;

    private List<IActionEnterExitInteract> interactCache = new List<IActionEnterExitInteract>();
    private bool bPreviousShowingEmoteWheel = false;

    protected virtual void Awake()
    {
        // Every layer except Audio, Ragdoll, OnlyRagdoll and Tunnel is included in the scan.
        interactionMask = ~LayerMask.GetMask("Audio", "Ragdoll", "OnlyRagdoll", "Tunnel");

        playerController = GetComponent<PlayerController>();
        if (playerController)
        {
            playerController.networkStart.AddCallback(NetworkStart);
            playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned;
            playerController.onServerPlayerDied += OnServerPlayerDied;
            playerController.onServerPlayerDestroyed += OnServerPlayedDestroyed;
            playerController.onPlayerDestroyed += OnPlayerDestroyed;
        }

        playerControllerInputManager = GetComponent<PlayerControllerInputManager>();
        if (playerControllerInputManager)
        {
            playerControllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
        }

        playerControllerInputHint = GetComponent<PlayerControllerInputHint>();

        // Action ids are resolved once by name so Update can query buttons by integer id.
        rewired_actionPauseMenu_id = ReInput.mapping.GetActionId("UIPause");
        rewired_devMenu_id = ReInput.mapping.GetActionId("DevMenu");
        rewired_devMenuCombo_0_id = ReInput.mapping.GetActionId("DevMenuCombo_0");
        rewired_devMenuCombo_1_id = ReInput.mapping.GetActionId("DevMenuCombo_1");
        rewired_freeCameraSelect_id = ReInput.mapping.GetActionId("FreeCameraSelect");
        rewired_actionEnterExitInteract_id = ReInput.mapping.GetActionId(ActionEnterExitInteractKey);
        rewired_map_id = ReInput.mapping.GetActionId("Map");
        rewired_EmoteWheel_id = ReInput.mapping.GetActionId(EmoteWheelKey);
    }

    protected virtual void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
    }

    private void OnRewiredPlayerAssigned(Player player)
    {
        this.player = player;
    }

    protected virtual void Start()
    {

    }


    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        // Teardown handling is registered once the network object is available.
        networkObject.onDestroy.AddCallback(OnNetworkDestory);
    }

    private void OnDestroy()
    {

    }

    protected virtual void OnNetworkDestory(HawkNetworkObject networkObject)
    {
        // Only the server forces the exit, so the action is released when this object goes away.
        if (networkObject.IsServer())
        {
            ForceRequestExit();
        }
    }

    void Update()
    {
        // Nothing runs until both NetworkStart and the Rewired player assignment have happened.
        if (networkObject == null || player == null) return;

        if (playerBasedUI)
        {
            var canvas = playerBasedUI.GetUIGameplayCanvas();
            // Buttons are read only on the owning client with a gameplay canvas; pause works even
            // while the interactor is disabled or the character is dead.
            if (networkObject.IsOwner() && canvas)
            {
                if (player.GetButtonDown(rewired_actionPauseMenu_id))
                {
                    UnitySingleton<UIPauseMenuCanvas>.Instance?.TogglePauseMenu(playerController);
                }

                // A missing or dead character blocks the map, emote wheel, free camera and
                // interaction.
                bool bIsPlayerViableToInterat = playerController.GetPlayerCharacter() && !playerController.GetPlayerCharacter().IsDead();

                if (bInteratorInputEnabled && bIsPlayerViableToInterat)
                {
                    if (player.GetButtonDown(rewired_map_id))
                    {
                        ToggleMap();
                    }

                    bool showEmoteWheel = player.GetButton(rewired_EmoteWheel_id);

                    if (player.GetButtonDown(rewired_freeCameraSelect_id))
                    {
                        playerController.ClientFreeCameraSelectPressed();
                    }

                    if (!playerController.IsInFreeCam())
                    {

                        // Prompt refresh is throttled to once per 0.1 s, while UpdateActions still
                        // runs every frame so no press is missed.
                        if (Time.time - currentTime >= UpdateInterval)
                        {
                            currentTime = Time.time;
                            InteractorUpdate(playerBasedUI);
                        }

                        UpdateActions(playerBasedUI);
                    }
                    else
                    {
                        HideInteractNotification(this);
                    }

                    // While the button is held the wheel is shown once, and
                    // bPreviousShowingEmoteWheel stops it reopening during that same hold after it
                    // closes. Releasing the button, or the input hint containing the EmoteWheel
                    // key, hides it.
                    if (showEmoteWheel && !playerControllerInputHint.ContainsAction(EmoteWheelKey))
                    {
                        if (!playerBasedUI.GetUIGameplayCanvas().GetGameCanvas().IsEmoteWheelShowing() && !bPreviousShowingEmoteWheel)
                        {
                            bPreviousShowingEmoteWheel = true;
                            playerBasedUI.GetUIGameplayCanvas().GetGameCanvas().ShowEmoteWheel();
                        }
                    }
                    else
                    {
                        bPreviousShowingEmoteWheel = false;
                        playerBasedUI.GetUIGameplayCanvas().GetGameCanvas().HideEmoteWheel();
                    }
                }
                else
                {
                    HideInteractNotification(this);
                }
            }
        }

        // Sits outside the owner branch, so the prompt also clears whenever the input manager
        // reports gameplay input disabled.
        if (!playerControllerInputManager.IsGameplayInputEnabled())
        {
            HideInteractNotification(this);
        }
    }

    private void ToggleMap()
    {
        if (!playerBasedUI) return;

        UIPlayerBasedMapCanvas mapUI = playerBasedUI.GetMapCanvas();
        if (mapUI)
        {
            mapUI.Toggle();
        }
    }

    private void UpdateActions(PlayerBasedUI playerBasedUI)
    {
        if (!playerBasedUI) return;

        bool bActionInteractPressed = player.GetButtonDown(rewired_actionEnterExitInteract_id);
        // One press either enters the nearby action, if interaction is allowed, or exits the
        // entered one; presses during a pending request are ignored.
        if (bActionInteractPressed && !bRequestEnterExit)
        {
            if (!HasEnteredAction())
            {
                if (IsActionEnterExitNear())
                {
                    if(IsAllowedToActionInteract()) RequestEnter(nearbyAction);
                }
            }
            else
            {
                RequestExit(enteredAction);
            }
        }

        // Example: a request sent at t=10 with no callback is dropped at t>=12 and enteredAction
        // is cleared, so the next press tries an enter rather than an exit.
        if (bRequestEnterExit && Time.time - requestEnterExitTime >= RequestEnterExitTimeout)
        {
            bRequestEnterExit = false;
            enteredAction = null;
        }

        // The prompt is hidden on every press, including ignored ones; a later InteractorUpdate
        // may show it again.
        if (bActionInteractPressed)
        {
            HideInteractNotification(this);
        }
    }

    private void InteractorUpdate(PlayerBasedUI playerBasedUI)
    {
        if (!playerBasedUI) return;

        // While in an action or awaiting a reply the prompt is not refreshed and keeps its last
        // state.
        if (!HasEnteredAction() && !bRequestEnterExit)
        {
            bool bActionInteratorUpdate = ActionInteratorUpdate();
            if (bActionInteratorUpdate && PlayerInteractVisible && playerControllerInputManager.IsGameplayInputEnabled())
            {
                // The key glyph is shown only when the action asks for it; otherwise the action id
                // passed is null and only the text is displayed.
                ShowInteractNotification(this, nearbyAction.IsInteractKeyDisplayed(playerController) ? ActionEnterExitInteractKey : null, nearbyAction.GetInteractString(playerController));
            }
            else
            {
                HideInteractNotification(this);
            }
        }
    }

    /// <summary>
    /// Forwards to the game canvas and does nothing if any link in the UI chain is missing; the
    /// handle is passed through to the canvas's own show and hide.
    /// </summary>
    public void ShowInteractNotification(object handle, string actionid, string text, bool bTextGlypth = false)
    {
        if (playerBasedUI)
        {
            var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                var gameCanvas = gameplayCanvas.GetGameCanvas();
                if (gameCanvas)
                    gameCanvas.ShowInteractNotification(handle, actionid, text, bTextGlypth);
            }
        }
    }

    public void HideInteractNotification(object handle)
    {
        if (playerBasedUI)
        {
            var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                var gameCanvas = gameplayCanvas.GetGameCanvas();
                if (gameCanvas)
                    gameCanvas.HideInteractNotification(handle);
            }
        }
    }

    private bool ActionInteratorUpdate()
    {
        // Results are cached for 0.3 s, and within that window the previous nearbyAction is
        // reported without a new physics query.
        if (Time.time - updateActionsTime < 0.3f)
        {
            return nearbyAction != null;
        }
        updateActionsTime = Time.time;

        // Cleared before scanning, so a locked interaction or a missing transform yields no nearby
        // action.
        nearbyAction = null;

        if (IsAllowedToActionInteract() && playerController)
        {
            Transform transformTarget = playerController.GetPlayerTransform();
            if (transformTarget != null)
            {
                int numTargets = Physics.OverlapSphereNonAlloc(transformTarget.position, ActionSphereColliderRadius, sphereOverlapNonAlloc, interactionMask, QueryTriggerInteraction.Collide);
                IActionEnterExitInteract prospectNearestAction = null;
                float prospectNearestSqrMagnitude = float.MaxValue;
                // A candidate is kept only if its order id is not above the best so far and it is
                // at least as close. Example: A (order 5, sqr distance 4) is taken, B (order 2,
                // sqr distance 9) is rejected for distance, and C (order 5, sqr distance 1)
                // replaces A.
                int currentMaxOrderID = int.MaxValue;

                for (int i = 0; i < numTargets; i++)
                {
                    var collider = sphereOverlapNonAlloc[i];

                    // Collects every active IActionEnterExitInteract on the collider's object and
                    // its parents into the reused interactCache list.
                    collider.GetComponentsInParent(false, interactCache);

                    for (int j = 0; j < interactCache.Count; j++)
                    {
                        IActionEnterExitInteract action = interactCache[j];

                        if (action.GetOrderID() <= currentMaxOrderID && action != null && action.IsAvaliableToEnter(playerController))
                        {
                            float sqrnagnitude = (transformTarget.position - action.GetGameObject().transform.position).sqrMagnitude;
                            if (sqrnagnitude <= prospectNearestSqrMagnitude)
                            {
                                currentMaxOrderID = action.GetOrderID();
                                prospectNearestAction = action;
                                prospectNearestSqrMagnitude = sqrnagnitude;
                            }
                        }
                    }
                }

                if (prospectNearestAction != null)
                {
                    var action = prospectNearestAction;
                    // Availability is checked again before the winner is stored.
                    if (action.IsAvaliableToEnter(playerController))
                    {
                        nearbyAction = action;
                    }
                }
                else
                {
                    nearbyAction = null;
                }
            }
        }

        return nearbyAction != null;
    }

    public void ForceRequestExit()
    {
        RequestExit(enteredAction);
    }

    private void RequestEnter(IActionEnterExitInteract action)
    {
        // Casting to UnityEngine.Object makes the null test use Unity's equality, so a destroyed
        // action counts as null.
        if((UnityEngine.Object)action != null)
        {
            bRequestEnterExit = true;
            requestEnterExitTime = Time.time;

            action.RequestEnter(playerController);
        }
    }

    private void RequestExit(IActionEnterExitInteract action)
    {
        // The pending flag is set even when there is nothing to exit; it is cleared again by a
        // callback or the timeout.
        bRequestEnterExit = true;
        requestEnterExitTime = Time.time;

        if ((UnityEngine.Object)action != null)
        {
            action.RequestExit(playerController);
        }
    }

    private void OnPlayerDestroyed(PlayerController controller, PlayerCharacter playerCharacter)
    {
        nearbyAction = null;

        HideInteractNotification(this);
    }

    public void OnEnteredAction(IActionEnterExitInteract action)
    {
        // A repeated notification for the same action is ignored, so listeners fire once per
        // entry.
        if(enteredAction == action)
        {
            return;
        }

        enteredAction = action;
        bRequestEnterExit = false;

        HideInteractNotification(this);

        onEnteredAction?.Invoke(playerController, action);
    }

    public void OnExitedAction(IActionEnterExitInteract action)
    {
        // Ignored when not in an action; the argument is not compared with enteredAction.
        if (enteredAction == null)
        {
            return;
        }

        enteredAction = null;
        bRequestEnterExit = false;

        HideInteractNotification(this);

        onExitedAction?.Invoke(playerController, action);
    }

    public void OnFailedActionRequest(IActionEnterExitInteract action)
    {
        // Clears the pending flag without touching enteredAction, so the player stays in whatever
        // state held before the request.
        bRequestEnterExit = false;

        HideInteractNotification(this);
    }

    private void OnServerPlayerDied(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        // These server-side events exit the action only when both the controller and the character
        // are still valid.
        if (!playerController || !playerCharacter) return;

        RequestExit(enteredAction);
    }

    private void OnServerPlayedDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerController || !playerCharacter) return;

        RequestExit(enteredAction);
    }

    #region Getters

    public bool HasEnteredAction()
    {
        return (UnityEngine.Object)enteredAction != null;
    }

    public bool IsActionEnterExitNear()
    {
        return (UnityEngine.Object)nearbyAction != null;
    }

    public void SetInteratorInputEnabled(bool bInteratorInputEnabled)
    {
        // Ignored while any lock handle is held, so plain calls such as
        // PlayerControllerInputManager's cannot override a lock.
        if (inputLockHandles.Count > 0) return;
        this.bInteratorInputEnabled = bInteratorInputEnabled;
    }

    public void SetActionInteractEnabled(object handle, bool bActionInteractEnabled)
    {
        // Each disable call adds one entry, so repeated disables with the same handle need the
        // same number of enables.
        if (!bActionInteractEnabled)
        {
            actionInteractLockHandles.Add(handle);
            return;
        }

        actionInteractLockHandles.Remove(handle);
    }

    public void SetInteratorInputEnabled(object handle, bool bInteratorInputEnabled)
    {
        // Enabling unlocks first so the flag can change if no other locks remain, and disabling
        // sets the flag before locking because the set would otherwise be ignored. Example: X and
        // Y lock; X enabling leaves Y locked and the flag false.
        if (bInteratorInputEnabled) UnlockInputEnabled(handle);

        SetInteratorInputEnabled(bInteratorInputEnabled);

        if (!bInteratorInputEnabled) LockInputEnabled(handle);
    }

    public void LockInputEnabled(object handle)
    {
        inputLockHandles.Add(handle);
    }

    public void UnlockInputEnabled(object handle)
    {
        inputLockHandles.Remove(handle);
    }

    public IActionEnterExitInteract GetEnteredAction()
    {
        return enteredAction;
    }

    public bool IsInteractorEnabled()
    {
        return bInteratorInputEnabled;
    }

    public bool IsAllowedToActionInteract()
    {
        // Interaction is allowed only while no handle from SetActionInteractEnabled(handle, false)
        // remains.
        return actionInteractLockHandles.Count == 0;
    }

    #endregion Getters
}
