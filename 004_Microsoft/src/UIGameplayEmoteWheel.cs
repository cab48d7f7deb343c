/*
 * Runs a radial emote menu driven by a virtual cursor that the player steers with the look axes of
 * their Rewired player. Show disables gameplay and camera input and queues the wheel whose key is
 * "Main". The Animation coroutine drains a queue of wheels, closing the open one before scaling in
 * the next along an animation curve. While no animation or hide is running, LateUpdate moves the
 * cursor, raycasts at its screen position to find the hovered button, and confirms or closes on
 * input. Hide restores input and starts a coroutine that waits for any running animation, plays
 * the close curve and then hides the element.
 */
using Rewired;
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIGameplayEmoteWheel : UIPlayerBasedElement
{
    /// <summary>
    /// Rewired action names for the look axes; Awake resolves them to ids once, and LateUpdate
    /// reads the cursor axes through those ids.
    /// </summary>
    private const string RightStickX = "LookDeltaX";
    private const string RightStickY = "LookDeltaY";

    [SerializeField]
    private RectTransform fakeMouseTransform;
    [SerializeField]
    private float clampRadius = 393;

    [SerializeField]
    private EmoteWheelData[] emoteWheels;

    [SerializeField]
    private AnimationCurve openAnimation;
    [SerializeField]
    private AnimationCurve closeAnimation;

    [SerializeField]
    private GameObject raycastBlocker;
    
    [EventRef]
    [SerializeField]
    private string hoverSound = "event:/UI/UI_ButtonHover";

    /// <summary>
    /// Wheels waiting to open, in request order; only the Animation coroutine dequeues them, one
    /// per loop pass.
    /// </summary>
    private Queue<EmoteWheelData> nextShowing = new Queue<EmoteWheelData>();

    private RectTransform canvasRectTransform;

    private int rightStickX_id;
    private int rightStickY_id;

    private Button previousSelected;
    /// <summary>
    /// The wheel that was dequeued most recently, so the one now open; it gets the close animation
    /// before the next wheel opens or when the element hides.
    /// </summary>
    private EmoteWheelData previousShowingWheel;
    /// <summary>
    /// Cursor offset in canvas units, kept across frames for the mouse path and reset to zero each
    /// time a wheel is queued.
    /// </summary>
    private Vector2 vector;

    private Coroutine animationCoroutine;
    private Coroutine hideCoroutine;

    /// <summary>
    /// Holds the Time.time of the last hover change, not a duration; LateUpdate subtracts it from
    /// the current time.
    /// </summary>
    private float timeSincePreviousChanged;

    /// <summary>
    /// One pointer event reused every frame; LateUpdate only rewrites its position before each
    /// raycast.
    /// </summary>
    private PointerEventData pointerEvent = new PointerEventData(EventSystem.current);
    List<RaycastResult> results = new List<RaycastResult>();

    protected override void Awake()
    {
        base.Awake();

        rightStickX_id = ReInput.mapping.GetActionId(RightStickX);
        rightStickY_id = ReInput.mapping.GetActionId(RightStickY);

        UIPlayerBasedCanvas canvas = GetComponentInParent<UIPlayerBasedCanvas>();
        if(canvas)
        {
            canvasRectTransform = canvas.GetComponent<RectTransform>();
        }

        Button[] buttons = GetComponentsInChildren<Button>();
        foreach(Button button in buttons)
        {
            // Clicks and raycasts on transparent pixels (alpha under 0.1) of a button image miss
            // that button, so only its visible shape counts as a hit.
            button.GetComponent<Image>().alphaHitTestMinimumThreshold = 0.1f;
        }

        foreach(EmoteWheelData emoteWheelData in emoteWheels)
        {
            emoteWheelData.Hide();
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Unity stops this object's coroutines when it is disabled, so these references are
        // cleared; if they were left set, LateUpdate would skip every frame and Hide would return
        // early.
        animationCoroutine = null;
        previousShowingWheel = null;
        hideCoroutine = null;
    }

    public override void Show()
    {
        if (IsShowing())
        {
            return;
        }

        base.Show();

        previousSelected = null;

        foreach(EmoteWheelData emoteWheel in emoteWheels)
        {
            emoteWheel.Hide();
        }

        // An unknown key is ignored by ShowEmoteWheel, in which case nothing opens.
        ShowEmoteWheel("Main");

        // Gameplay and camera input stay off for as long as the wheel is up; Hide turns both back
        // on.
        SetGameplayCameraInputEnabled(false);
        SetGameplayInputEnabled(false);
    }

    public override void Hide()
    {
        // A running hide coroutine means a close is already under way, so a repeated call does
        // nothing.
        if (!IsShowing() || hideCoroutine != null)
        {
            return;
        }

        // StartCoroutine needs an active object, so an inactive wheel returns here and keeps input
        // disabled.
        if(!gameObject.activeInHierarchy)
        {
            return;
        }

        SetGameplayCameraInputEnabled(true);
        SetGameplayInputEnabled(true);

        // hideCoroutine is set before the click below, so any Hide call made from that click, such
        // as the one in PlayEmote, returns at the guard above.
        hideCoroutine = StartCoroutine(HideCoroutine());

        // Releasing the wheel while hovering a button on a sub-wheel confirms that button; on the
        // main wheel, release only closes.
        if(previousShowingWheel != null && !previousShowingWheel.IsMainMenu() && previousSelected)
        {
            previousSelected.onClick?.Invoke();
            previousSelected.OnDeselect(null);
        }

        previousSelected = null;
    }

    private IEnumerator HideCoroutine()
    {
        // Lets an open or switch animation finish first, so the close curve does not run on a
        // wheel that is still scaling in.
        yield return new WaitUntil(() => animationCoroutine == null);

        if(previousShowingWheel != null)
        {
            yield return Animation(previousShowingWheel, closeAnimation);
            previousShowingWheel.Hide();
        }
        

        hideCoroutine = null;
        base.Hide();
    }

    public void ShowEmoteWheel(string key)
    {
        EmoteWheelData foundData = null;
        for (int i = 0; i < emoteWheels.Length; i++)
        {
            if(emoteWheels[i].IsKey(key))
            {
                foundData = emoteWheels[i];
                break;
            }
        }

        if(foundData != null)
        {
            ShowEmoteWheel(foundData);
        }
    }

    private void ShowEmoteWheel(EmoteWheelData wheelData)
    {
        nextShowing.Enqueue(wheelData);

        // Re-centres the cursor so the new wheel starts with nothing hovered.
        vector = Vector2.zero;

        // If the loop is already running, it reaches the new entry in its while check, so only one
        // Animation coroutine exists at a time.
        if (animationCoroutine == null && gameObject.activeInHierarchy)
        {
            animationCoroutine = StartCoroutine(Animation());
        }
    }

    private IEnumerator Animation()
    {
        // Requests queued while a wheel is scaling are played back to back; each pass closes the
        // current wheel and then opens the next.
        while(nextShowing.Count > 0)
        {
            if(previousShowingWheel != null)
            {
                yield return Animation(previousShowingWheel, closeAnimation);
                previousShowingWheel.Hide();
            }

            previousShowingWheel = nextShowing.Dequeue();
            
            //Open
            if (previousShowingWheel != null)
            {
                previousShowingWheel.Show();
                yield return Animation(previousShowingWheel, openAnimation);
            }
        }

        // Clearing this marks the end of animation; LateUpdate resumes and HideCoroutine's wait
        // ends.
        animationCoroutine = null;
    }

    private IEnumerator Animation(EmoteWheelData emoteWheelData, AnimationCurve animationCurve)
    {
        // A null or keyless curve finishes at once and leaves the scale unchanged.
        if (animationCurve != null && animationCurve.length > 0)
        {
            float startTime = Time.time;
            if (emoteWheelData != null)
            {
                // The time of the last key is the length of the animation.
                Keyframe lastKeyframe = animationCurve.keys[animationCurve.length - 1];
                float duration = lastKeyframe.time;

                float animationTime = 0;
                emoteWheelData.SetScale(animationCurve.Evaluate(animationTime));

                // The loop also runs for the first frame past the end. For example, with duration
                // 0.25 and frames at 0.1, 0.2 and 0.3, the scale is set for 0.3 before the check
                // fails.
                while (animationTime <= duration)
                {
                    yield return null;

                    animationTime = Time.time - startTime;

                    float scale = animationCurve.Evaluate(animationTime);
                    emoteWheelData.SetScale(scale);
                }
            }
        }
    }

    private void LateUpdate()
    {
        Player player = GetRewiredPlayer();
        if (player == null)
        {
            return;
        }

        // Selection and input are frozen while a wheel opens, switches or closes.
        if (animationCoroutine != null || hideCoroutine != null)
        {
            return;
        }

        if(previousSelected)
        {
            // Submit confirms the hovered button. On the main wheel, resting on one button for 0.3
            // seconds also confirms it; for example, a hover that began at 10.0 fires on the first
            // frame at or after 10.3.
            if(player.GetButtonDown("UISubmit")
                || (previousShowingWheel != null && previousShowingWheel.IsMainMenu() && Time.time - timeSincePreviousChanged >= 0.3f))
            {
                previousSelected.onClick?.Invoke();
                previousSelected.OnDeselect(null);
            }
            else
            {
                // Letting go of the EmoteWheel button without confirming closes the wheel; a held
                // button keeps it open.
                if (!player.GetButton("EmoteWheel"))
                {
                    Hide();
                }
            }
        }
        else
        {
            if (!player.GetButton("EmoteWheel"))
            {
                Hide();
            }
        }

        float horizontal = player.GetAxisRelative(rightStickX_id, 50);
        float vertical = player.GetAxisRelative(rightStickY_id, 50);

        if (GetActiveControllerType() == ControllerType.Joystick)
        {
            // On a stick, the cursor always sits on the ring at clampRadius in the stick's
            // direction. A centred stick normalizes to zero, so the cursor returns to the middle.
            vector = new Vector2(horizontal, vertical).normalized;
            vector *= clampRadius;
        }
        else
        {
            // Mouse-like input accumulates. For example, with a radius of 393, an offset of (300,
            // 300) has a length of about 424 and is scaled back to about (278, 278).
            vector += new Vector2(horizontal, vertical) * 100.0f;
            if(vector.magnitude >= clampRadius)
            {
                vector = vector.normalized;
                vector *= clampRadius;
            }
        }

        PlayerController playerController = GetPlayerController();
        if (playerController)
        {
            if (fakeMouseTransform)
            {
                // The visible cursor is placed at the same offset that the raycast uses.
                fakeMouseTransform.anchoredPosition = vector;
            }
                
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera)
            {
                UICamera uiCamera = gameplayCamera.GetUICamera();
                if (uiCamera)
                {
                    if(canvasRectTransform)
                    {
                        Rect rect = canvasRectTransform.rect;
                        Vector2 viewportPoint = vector;
                        // Treats the offset as relative to the canvas pivot and converts it to 0–1
                        // viewport space. For example, on a 1920×1080 canvas with pivot 0.5, (393,
                        // 0) gives x = (393 + 960) / 1920 ≈ 0.705 and y = 0.5.
                        viewportPoint.x += canvasRectTransform.pivot.x * rect.width;
                        viewportPoint.x /= rect.width;
                        viewportPoint.y += canvasRectTransform.pivot.y * rect.height;
                        viewportPoint.y /= rect.height;
                        pointerEvent.position = uiCamera.GetCamera().ViewportToScreenPoint(viewportPoint);
                    }
                }
            }
        }

        results.Clear();
        EventSystem.current.RaycastAll(pointerEvent, results);

        Button hovered = null;
        // A hit on raycastBlocker anywhere in the results clears the hover and ends the scan.
        // Otherwise, each Button hit for which GetComponentElseParent finds a UIGameplayEmoteWheel
        // overwrites hovered, so the last such hit in the list wins.
        foreach(RaycastResult raycastResult in results)
        {
            if(raycastResult.gameObject)
            {
                if(raycastResult.gameObject == raycastBlocker)
                {
                    hovered = null;
                    break;
                }
                else
                {
                    Button raycastButton = raycastResult.gameObject.GetComponent<Button>();
                    if(raycastButton)
                    {
                        UIGameplayEmoteWheel emoteWheel = raycastResult.gameObject.GetComponentElseParent<UIGameplayEmoteWheel>();
                        if(emoteWheel)
                        {
                            hovered = raycastButton;
                        }
                    }
                }
            }
        }

        if (previousSelected != hovered)
        {
            // Restarts the 0.3-second main-wheel dwell timer on every hover change, including a
            // change to nothing.
            timeSincePreviousChanged = Time.time;
            if(previousSelected)
            {
                previousSelected.OnDeselect(null);
            }

            if(hovered)
            {
                hovered.OnSelect(null);
                // The hover sound plays only when a button is newly hovered, not when the hover
                // leaves all buttons.
                RuntimeManager.PlayOneShot(hoverSound);
            }

            previousSelected = hovered;
        }
    }

    public void PlayEmote(string emoteKey)
    {
        // playerController is an inherited member; without a controller or character, no emote
        // plays, but the wheel still closes.
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if(playerCharacter)
            {
                playerCharacter.PlayEmote(emoteKey);
            }
        }
        Hide();
    }
}
