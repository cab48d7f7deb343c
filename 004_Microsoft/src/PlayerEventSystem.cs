/*
 * Reads Rewired gamepad input each LateUpdate and uses it to move a Selectable highlight and to
 * raise move, submit, cancel, select and deselect handlers on the current selection and its
 * parents. UpdateInput runs first, then UpdateUnselection, which falls back to the previous
 * selection when the current one is gone. Every selection change goes through SetSelected, which
 * filters the target and shifts previousSelectedObject and currentSelectedObject together. Move
 * handlers reached in OnMove report which directions should repeat while held, and those flags
 * decide how the next pass reads input. No input is read and nothing can be selected until players
 * are set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Rewired;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class PlayerEventSystem : MonoBehaviour
{
    /// <summary>
    /// Cap on steps in one direction when the Selectable landed on is inactive or not interactable;
    /// because the loop tests &lt;=, up to 11 steps run.
    /// </summary>
    private const int Iteration = 10;

    private int rewired_LBAction_ID;
    private int rewired_RBAction_ID;

    private int rewired_UIHorizontal_ID;
    private int rewired_UIVertical_ID;

    private int rewired_UIRightHorizontal_ID;
    private int rewired_UIRightVertical_ID;
    
    private int rewired_UISubmit_ID;
    private int rewired_UICancel_ID;
    
    /// <summary>
    /// Kept so UpdateUnselection can fall back to it and SetSelected can send it deselect events.
    /// </summary>
    private Selectable previousSelectedObject;
    private Selectable currentSelectedObject;

    private IList<Rewired.Player> players;

    /// <summary>
    /// Built once from EventSystem.current when the component is created and reused every frame;
    /// only their vectors and direction are rewritten.
    /// </summary>
    private AxisEventData axisEvent = new AxisEventData(EventSystem.current);
    private AxisEventData axisRightEvent = new AxisEventData(EventSystem.current);
    private BaseEventData eventData = new BaseEventData(EventSystem.current);

    /// <summary>
    /// Filled by the list overload of GetComponentsInParent in OnMove and cleared before each fill.
    /// </summary>
    private List<IUIMove> uiMoveCache = new List<IUIMove>();
    private List<IUIRightMove> uiMoveRightCache = new List<IUIRightMove>();

    private Action onLBPressed;
    private Action onRBPressed;

    /// <summary>
    /// Direction flags from move handlers. A set bit makes the next read use held-button state for
    /// the left-hand flags or enables that right-stick axis for the right-hand flags; both are
    /// cleared once read.
    /// </summary>
    private UIMoveDirectionHold moveDirectionHold;
    private UIMoveDirectionHold moveDirectionRightHold;

    /// <summary>
    /// Resolves the Rewired action IDs by name once; all later input reads use these IDs.
    /// </summary>
    protected virtual void Awake()
    {
		rewired_LBAction_ID = ReInput.mapping.GetActionId("UILB");
        rewired_RBAction_ID = ReInput.mapping.GetActionId("UIRB");
        rewired_UIHorizontal_ID = ReInput.mapping.GetActionId("UIHorizontal");
        rewired_UIVertical_ID = ReInput.mapping.GetActionId("UIVertical");

        rewired_UIRightHorizontal_ID = ReInput.mapping.GetActionId("UIRightHorizontal");
        rewired_UIRightVertical_ID = ReInput.mapping.GetActionId("UIRightVertical");

        rewired_UISubmit_ID = ReInput.mapping.GetActionId("UISubmit");
        rewired_UICancel_ID = ReInput.mapping.GetActionId("UICancel");
    }

    protected virtual void Start()
    {

    }

    public void SetPlayers(params Rewired.Player[] players)
    {
        this.players = players;
    }

    public void SetPlayers(IList<Rewired.Player> players)
    {
        this.players = players;
    }

    public void UnassignAllPlayers()
    {
        // The cast picks the array overload; with players null, UpdateInput and SetSelected both
        // return at once.
        SetPlayers((Rewired.Player[])null);
    }

    protected virtual void LateUpdate()
    {
        // UpdateUnselection runs after input so it records the selection this pass ended on as the
        // fallback.
        UpdateInput();
        UpdateUnselection();
    }

    private void UpdateInput()
    {
        if (players == null || currentSelectedObject == null)
        {
            return;
        }

        if (!currentSelectedObject.gameObject.activeInHierarchy)
        {
            return;
        }

        // With exactly one player, that player's input manager can switch UI input off; with
        // several players, or when the controller or manager is missing, no such gate applies.
        if (players.Count == 1)
        {
            PlayerController playerController = GameInstance.Instance.GetPlayerController(players[0]);
            if (playerController)
            {
                PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
                if (inputManager)
                {
                    if (!inputManager.IsUIInputEnabled())
                    {
                        return;
                    }
                }   
            }
        }

        for (int i = 0; i < players.Count; i++)
        {
            Rewired.Player player = players[i];

            if (player == null)
            {
                continue;
            }

            Rewired.Controller controller = player.controllers.GetLastActiveController();
            if (controller == null)
            {
                continue;
            }

            // A player whose last active device was a mouse or keyboard is skipped this frame;
            // other controller types drive navigation.
            if (controller.type == Rewired.ControllerType.Mouse
                || controller.type == Rewired.ControllerType.Keyboard
                )
            {
                continue;
            }

            int horizontal;
            int vertical;

            var horizontalRight = 0f;
            var verticalRight = 0f;

            // Each axis becomes -1, 0 or 1, positive button minus negative. Usually only a fresh
            // press counts, so a held direction moves once; when the last handlers asked to hold
            // this axis, held state counts every frame. Example: positive held, negative not, hold
            // set gives 1 - 0 = 1, a move right each frame; both held gives 0.
            if ((moveDirectionHold & UIMoveDirectionHold.Horizontal) != 0)
            {
                horizontal = Convert.ToInt32(player.GetButton(rewired_UIHorizontal_ID)) - Convert.ToInt32(player.GetNegativeButton(rewired_UIHorizontal_ID));
            }
            else
            {
                horizontal = Convert.ToInt32(player.GetButtonDown(rewired_UIHorizontal_ID)) - Convert.ToInt32(player.GetNegativeButtonDown(rewired_UIHorizontal_ID));
            }

            if ((moveDirectionHold & UIMoveDirectionHold.Vertical) != 0)
            {
                vertical = Convert.ToInt32(player.GetButton(rewired_UIVertical_ID)) - Convert.ToInt32(player.GetNegativeButton(rewired_UIVertical_ID));
            }
            else
            {
                vertical = Convert.ToInt32(player.GetButtonDown(rewired_UIVertical_ID)) - Convert.ToInt32(player.GetNegativeButtonDown(rewired_UIVertical_ID));
            }

            // Right-stick values stay 0 unless a right-move handler asked for that axis; then the
            // analog value is passed through unchanged.
            if ((moveDirectionRightHold & UIMoveDirectionHold.Horizontal) != 0)
            {
                horizontalRight = player.GetAxis(rewired_UIRightHorizontal_ID);
            }

            if ((moveDirectionRightHold & UIMoveDirectionHold.Vertical) != 0)
            {
                verticalRight = player.GetAxis(rewired_UIRightVertical_ID);
            }

            // Cleared once read; OnMove below rebuilds them from the handlers on the selection
            // reached in this pass.
            moveDirectionHold = UIMoveDirectionHold.None;
            moveDirectionRightHold = UIMoveDirectionHold.None;


            bool submit = player.GetButtonDown(rewired_UISubmit_ID);
            bool cancel = player.GetButtonDown(rewired_UICancel_ID);

            axisEvent.moveVector = new Vector2(horizontal, vertical);
            axisEvent.moveDir = MoveDirection.None;

            axisRightEvent.moveVector = new Vector2(horizontalRight, verticalRight);

            // Each step starts from the newest neighbour, so the walk passes over unusable
            // neighbours in one direction until it reaches a usable one, runs out of neighbours or
            // hits the cap. With a zero move vector it runs once: nothing changes, but OnMove
            // still runs so handlers can report holds every frame.
            int successiveMovements = 0;
            bool invalidSelection = false;
            var newSelection = currentSelectedObject;
            do
            {
                // x is tested before y, so a diagonal input moves only left or right.
                if (axisEvent.moveVector.x > 0)
                {
                    newSelection = newSelection.FindSelectableOnRight();
                    axisEvent.moveDir = MoveDirection.Right;
                }
                else if (axisEvent.moveVector.x < 0)
                {
                    newSelection = newSelection.FindSelectableOnLeft();
                    axisEvent.moveDir = MoveDirection.Left;
                }
                else if (axisEvent.moveVector.y > 0)
                {
                    newSelection = newSelection.FindSelectableOnUp();
                    axisEvent.moveDir = MoveDirection.Up;
                }
                else if (axisEvent.moveVector.y < 0)
                {
                    newSelection = newSelection.FindSelectableOnDown();
                    axisEvent.moveDir = MoveDirection.Down;
                }

                if (newSelection)
                {
                    if (newSelection != currentSelectedObject)
                    {
                        // A neighbour in explicit navigation mode is only selected if it shares
                        // the current selection's canvas, or if the current selection has none. A
                        // refused neighbour is still checked below and can be stepped past.
                        if ((newSelection.navigation.mode & Navigation.Mode.Explicit) != 0)
                        {
                            // Check if we're in the same canvas.
                            Canvas currentCanvas = null;
                            if (currentSelectedObject)
                            {
                                currentCanvas = currentSelectedObject.GetComponentElseParent<Canvas>();
                            }

                            Canvas newCanvas = newSelection.GetComponentElseParent<Canvas>();
                            if (currentCanvas == null || currentCanvas == newCanvas)
                            {
                                SetSelected(newSelection.gameObject);
                            }
                        }
                        else
                        {
                            SetSelected(newSelection.gameObject);
                        }

                        // Judged on the neighbour itself. SetSelected also refuses inactive
                        // objects, so the selection can stay put while the walk goes on.
                        invalidSelection = !newSelection.gameObject.activeInHierarchy;
                        invalidSelection |= !newSelection.interactable;
                    }
                }

                // Handlers run on whatever is selected after this step, and moveDir tells them
                // which way the step went.
                if (currentSelectedObject)
                {
                    OnMove(currentSelectedObject, axisEvent, axisRightEvent);
                }

                successiveMovements += 1;

            } while (invalidSelection && newSelection && successiveMovements <= Iteration);

            // Every matching handler on the selection and its parents is called, and all of them
            // share the one eventData.
            if (currentSelectedObject)
            {
                if (submit)
                {
                    foreach (ISubmitHandler handler in currentSelectedObject.GetComponentsInParent<ISubmitHandler>())
                    {
                        handler.OnSubmit(eventData);
                    }
                }

                if (cancel)
                {
                    foreach (ICancelHandler handler in currentSelectedObject.GetComponentsInParent<ICancelHandler>())
                    {
                        handler.OnCancel(eventData);
                    }
                }
            }

            // Fired once for each player pressing the button, so two players pressing in the same
            // frame invoke the callbacks twice.
            bool lb = player.GetButtonDown(rewired_LBAction_ID);
            bool rb = player.GetButtonDown(rewired_RBAction_ID);

            if (lb)
            {
                if (onLBPressed != null)
                {
                    onLBPressed();
                }
            }

            if (rb)
            {
                if (onRBPressed != null)
                {
                    onRBPressed();
                }
            }
        }
    }

    private void OnMove(Selectable selectable, AxisEventData axisEvent, AxisEventData axisRightEvent)
    {
        if (!selectable || axisEvent == null)
        {
            return;
        }

        uiMoveCache.Clear();
        uiMoveRightCache.Clear();

        selectable.GetComponentsInParent(false, uiMoveCache);
        selectable.GetComponentsInParent(false, uiMoveRightCache);

        // After a real step, the nearest vertical ScrollRect is centred on the selection. This is
        // skipped when right-move handlers exist and right holds are already set; the check comes
        // before this call's handlers add their flags.
        if (axisEvent.moveDir != MoveDirection.None)
        {
            if (uiMoveRightCache.Count == 0 || moveDirectionRightHold == UIMoveDirectionHold.None)
            {
                ScrollRect scrollRect = selectable.GetComponentInParent<ScrollRect>();
                if (scrollRect && scrollRect.content && scrollRect.vertical)
                {
                    scrollRect.ScrollToCenter(selectable.GetComponent<RectTransform>());
                }
            }
        }

        // Flags are ORed, so a direction asked for by any handler on the chain is held on the next
        // read.
        for (int i = 0; i < uiMoveCache.Count; ++i)
        {
            moveDirectionHold |= uiMoveCache[i].GetHoldingButtonDirection();
            uiMoveCache[i].OnUIMove(axisEvent);
        }

        for (int i = 0; i < uiMoveRightCache.Count; ++i)
        {
            moveDirectionRightHold |= uiMoveRightCache[i].GetHoldingRightButtonDirection();
            uiMoveRightCache[i].OnUIRightMove(axisRightEvent);
        }
    }

    /// <summary>
    /// A destroyed Selectable compares as null under Unity's equality, so a removed selection falls
    /// back to the previous one, which SetSelected can still refuse.
    /// </summary>
    private void UpdateUnselection()
    {
        // Remember the current object as the previous selection.
        if (currentSelectedObject)
        {
            previousSelectedObject = currentSelectedObject;
        }
        // Select the previous object
        else
        {
            if (previousSelectedObject)
            {
                SetSelected(previousSelectedObject.gameObject);
            }
        }
    }

    /// <summary>
    /// Filters the target, then shifts the selection and raises deselect and select events; any
    /// exception is logged instead of reaching the caller.
    /// </summary>
    public void SetSelected(GameObject gameObject)
    {
        try 
        {
            if (players == null)
            {
                return;
            }

            if (!gameObject || !gameObject.activeInHierarchy)
            {
                return;
            }

            CanvasGroup canvasGroup = gameObject.GetComponentElseParent<CanvasGroup>();
            if (canvasGroup && !canvasGroup.interactable)
            {
                return;
            }

            // In a single-player session, only objects for which GetComponentElseParent finds an
            // IUIPlayerBased can be selected; with several players such objects are refused.
            bool bSinglePlayer = players.Count == 1;
            if (gameObject)
            {
                if (!bSinglePlayer)
                {
                    IUIPlayerBased ui = gameObject.GetComponentElseParent<IUIPlayerBased>();
                    if (ui != null)
                    {
                        return;
                    }
                }
                else
                {
                    IUIPlayerBased ui = gameObject.GetComponentElseParent<IUIPlayerBased>();
                    if (ui == null)
                    {
                        return;
                    }
                }
            }

            // Deselect goes to the stored previous selection, including handlers on inactive
            // parents, before the old current object becomes the previous one.
            if (previousSelectedObject && !previousSelectedObject.IsDestroyed())
            {
                foreach (var handler in previousSelectedObject.GetComponentsInParent<IDeselectHandler>(true))
                {
                    handler.OnDeselect(eventData);
                }
            }

            previousSelectedObject = currentSelectedObject;

            if (!gameObject)
            {
                return;
            }

            // Null when the object has no Selectable component, and then no select events follow.
            currentSelectedObject = gameObject.GetComponent<Selectable>();

            if (currentSelectedObject && !currentSelectedObject.IsDestroyed())
            {
                // Select events fire only when some player's last active controller is a joystick.
                bool bJoystickController = false;

                foreach (Rewired.Player player in players)
                {
                    Controller lastActive = player.controllers.GetLastActiveController();
                    if (lastActive != null && lastActive.type == ControllerType.Joystick)
                    {
                        bJoystickController = true;
                        break;
                    }
                }

                if (bJoystickController)
                {
                    foreach (var handler in currentSelectedObject.GetComponentsInParent<ISelectHandler>())
                    {
                        handler.OnSelect(eventData);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }

    public GameObject GetSelected()
    {
        if (currentSelectedObject)
        {
            return currentSelectedObject.gameObject;
        }

        return null;
    }

    /// <summary>
    /// The callbacks are multicast; each add needs a matching remove with the same delegate
    /// instance.
    /// </summary>
    public void AddLBPressedCallback(Action onLBPressed)
    {
        this.onLBPressed += onLBPressed;
    }

    public void AddRBPressedCallback(Action onRBPressed)
    {
        this.onRBPressed += onRBPressed;
    }

    public void RemoveLBPressedCallback(Action onLBPressed)
    {
        this.onLBPressed -= onLBPressed;
    }

    public void RemoveRBPressedCallback(Action onRBPressed)
    {
        this.onRBPressed -= onRBPressed;
    }
}
