/*
 * Animated job offer paper with accept and decline buttons for one player. Show plays the
 * slide-in, resets the buttons, selects Accept, takes gameplay input away, shows the cursor and
 * stores the two callbacks. A button press disables both buttons, stashes the matching callback in
 * clickedAction and calls Hide. With an animator, Hide only triggers the slide-out and leaves the
 * callback to ExecuteClickedAction; without one, it runs the callback and finishes hiding at once.
 * OnHide gives input and the cursor back and runs from Hide, ForceHide and OnDisable.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIJobInfoElement : UIPlayerBasedElement
{
    [Header("UI Elements")]
    [SerializeField]
    Image jobBackground = null;

    [SerializeField]
    Button acceptJobButton = null;

    [SerializeField]
    Button declineJobButton = null;


    [Header("Button Stuff")]
    [SerializeField]
    UIButtonInteraction clickAccept = null;
    [SerializeField]
    UIButtonInteraction clickDecline = null;

    [Header("Sound")]
    [SerializeField]
    [EventRef]
    string showAnimSound = "event:/UI/UI_JobPaper_SlideIn";

    [SerializeField]
    [EventRef]
    string hideAnimSound = "event:/UI/UI_JobPaper_SlideOut";


    /// <summary>
    /// Captured in Awake and restored on every Show, so sprite changes made while the panel is
    /// shown do not carry over.
    /// </summary>
    Sprite defaultAcceptJobButtonSprite;
    Sprite defaultDeclineJobButtonSprite;
    protected JobDispensorBehaviour jobDispensor;

    System.Action<PlayerController> acceptJobAction;
    System.Action<PlayerController> declineJobAction;
    /// <summary>
    /// The callback chosen by the last button press, waiting to run once through
    /// ExecuteClickedAction.
    /// </summary>
    System.Action<PlayerController> clickedAction;

    Animator animator = null;



    /// <summary>
    /// Set by Show and cleared by Hide and OnHide; together with IsShowing it stops repeated Show
    /// or Hide calls from replaying the animations.
    /// </summary>
    bool bLocalShow = false;
    /// <summary>
    /// Set from outside; a press on a disabled button is ignored without disabling the buttons or
    /// hiding the panel.
    /// </summary>
    bool bDisableDeclineButton = false;
    bool bDisableAcceptButton = false;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
        if (animator)
        {
            // Keeps the animator state if the object is deactivated, so the panel does not jump
            // back to its entry state.
            animator.keepAnimatorStateOnDisable = true;
        }

        if (acceptJobButton)
        {
            acceptJobButton.onClick.AddListener(OnAcceptButtonPressed);
            defaultAcceptJobButtonSprite = acceptJobButton.image.sprite;
        }

        if (declineJobButton)
        {
            declineJobButton.onClick.AddListener(OnDeclineButtonPressed);
            defaultDeclineJobButtonSprite = declineJobButton.image.sprite;
        }
    }

    protected override void Start()
    {
        base.Start();

        if (animator)
        {
            // A zero-length Update applies the animator's starting state right away on the first
            // frame.
            animator.Update(0.0f);
        }
    }

    public virtual void Show(JobDispensorBehaviour jobDispensor, System.Action<PlayerController> acceptJobAction, System.Action<PlayerController> declineJobAction)
    {
        try
        {
            // jobDispensor is replaced before the showing check, so a repeat call while the panel
            // is open still updates it, but the old callbacks stay.
            this.jobDispensor = jobDispensor;
            if (IsShowing() || bLocalShow)
            {
                return;
            }
            Show();
            
            if (animator)
            {
                animator.SetTrigger("tShow");
                if (!string.IsNullOrEmpty(showAnimSound))
                {
                    RuntimeManager.PlayOneShot(showAnimSound);
                }
            }

            SetButtonSpriteDefault();
            SetButtonsInteractable(true);

            if (acceptJobButton)
            {
                GetPlayerEventSystem()?.SetSelected(acceptJobButton.gameObject);
            }

            PlayerController playerController = GetPlayerController();
            if (playerController)
            {
                PlayerControllerInputManager playerControllerInputManager =  playerController.GetPlayerControllerInputManager();
                if (playerControllerInputManager)
                {
                    // The same element is passed to EnableGameplayInput and HideCursor in OnHide.
                    playerControllerInputManager.DisableGameplayInput(this, bResetTransformInput: true);
                    playerControllerInputManager.ShowCursor(this);
                }
            }

            // The callbacks are stored last, so if an earlier step throws, the catch logs it and
            // the previous callbacks stay in place.
            this.acceptJobAction = acceptJobAction;
            this.declineJobAction = declineJobAction;

        }
        catch (System.Exception ex)
        {
            Debug.LogError(ex.ToString());
        }
    }


    protected override void OnDisable()
    {
        base.OnDisable();
        // Disabling the object by any route still hands input and the cursor back to the player.
        OnHide();
    }

    void OnHide()
    {
        PlayerController playerController = GetPlayerController();
        if (playerController)
        {
            PlayerControllerInputManager controllerInputManager = 
                playerController.GetPlayerControllerInputManager();

            if (controllerInputManager)
            {
                controllerInputManager.EnableGameplayInput(this);
                controllerInputManager.HideCursor(this);
            }
        }

        bLocalShow = false;
    }

    public override void Show()
    {
        base.Show();
        bLocalShow = true;
    }

    public override void ForceHide()
    {
        base.ForceHide();

        if (animator)
        {
            animator.Update(0.0f);
        }

        OnHide();
    }

    public override void Hide()
    {
        if (!IsShowing() || !bLocalShow)
        {
            return;
        }

        // With an animator, the callback does not run here and waits for ExecuteClickedAction;
        // base.Hide and OnHide are not called in this branch.
        if (animator)
        {
            animator.SetTrigger("tHide");
            if (!string.IsNullOrEmpty(hideAnimSound))
            {
                RuntimeManager.PlayOneShot(hideAnimSound);
            }
        }
        else
        {
            ExecuteClickedAction();
            base.Hide();
            OnHide();
        }

        bLocalShow = false;
    }

    void SetButtonSpriteDefault()
    {
        if (acceptJobButton)
        {
            acceptJobButton.image.sprite = defaultAcceptJobButtonSprite;
        }

        if (declineJobButton)
        {
            declineJobButton.image.sprite = defaultDeclineJobButtonSprite;
        }
    }

    void SetButtonsInteractable(bool bInteractable)
    {
        if (acceptJobButton)
        {
            acceptJobButton.enabled = bInteractable;
        }

        if (declineJobButton)
        {
            declineJobButton.enabled = bInteractable;
        }
    }

    protected virtual void OnAcceptButtonPressed()
    {
        if (bDisableAcceptButton)
        {
            return;
        }

        // Both buttons are disabled first so a second press cannot choose again before the hide
        // finishes.
        SetButtonsInteractable(false);
        if (clickAccept)
        {
            clickAccept.SetState(UISelectionState.Pressed);
        }
        clickedAction = acceptJobAction;
        Hide();
    }

    protected virtual void OnDeclineButtonPressed()
    {
        if (bDisableDeclineButton)
        {
            return;
        }

        SetButtonsInteractable(false);
        if (clickDecline)
        {
            clickDecline.SetState(UISelectionState.Pressed);
        }
        clickedAction = declineJobAction;
        Hide();
    }

    public void ExecuteClickedAction()
    {
        clickedAction?.Invoke(GetPlayerController());
        // Cleared after running so one press triggers its callback at most once.
        clickedAction = null;
    }

    public void SetJobBackground(Sprite sprite)
    {
        if (jobBackground)
        {
            jobBackground.sprite = sprite;
        }
    }

    public Sprite GetJobBackground()
    {
        if (!jobBackground)
        {
            return null;
        }

        return jobBackground.sprite;
    }

    public void SetDisableDeclineButton(bool bDisableDeclineButton)
    {
        this.bDisableDeclineButton = bDisableDeclineButton;
    }

    public void SetDisableAcceptButton(bool bDisableAcceptButton)
    {
        this.bDisableAcceptButton = bDisableAcceptButton;
    }
}
