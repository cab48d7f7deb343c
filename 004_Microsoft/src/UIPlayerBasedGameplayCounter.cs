/*
 * Shows a queued counter prompt, an icon with either a "current / out of" pair or a single number,
 * animated in and out through an Animator with tMoving and bShow parameters. Each Prompt call is
 * queued. ForceHide shows the next prompt instead of hiding while the queue is not empty. OnShow
 * decides how long the shown prompt stays, and Lock handles defer that hide until the last lock is
 * released.
 */
using System.Collections.Generic;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal class GameplayCounterPrompt
{
    public GameplayCounterPromptDisplayData displayData;

    public int current;
    /// <summary>
    /// -1 means there is no total; the prompt then shows only current in the middle text.
    /// </summary>
    public int outof;
}

[System.Serializable]
public class GameplayCounterPromptDisplayData
{
    public Sprite sprite;
    [EventRef]
    public string inSound = "event:/UI/UI_Counter_Generic_In";
    [EventRef]
    public string outSound = "event:/UI/UI_Counter_Generic_Out";
}

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedGameplayCounter : UIPlayerBasedElement
{
    /// <summary>
    /// Passed to the base Hide overload in OnShow when the next prompt is of a different kind.
    /// </summary>
    private const float ShowFor = 4.0f;

    [SerializeField]
    private TextMeshProUGUI numberText;
    [SerializeField]
    private TextMeshProUGUI outofText;
    
    [SerializeField]
    private TextMeshProUGUI middleText;
    [SerializeField]
    private Image counterImage;

    private Queue<GameplayCounterPrompt> counterPromptsQueue = new Queue<GameplayCounterPrompt>();

    private Animator animator;

    private List<object> lockHandles = new List<object>();
    private bool bPendingHide;

    /// <summary>
    /// Display data of the prompt on screen; ShowNextCounter sets it before calling Show, so the in
    /// sound matches the new prompt.
    /// </summary>
    private GameplayCounterPromptDisplayData currentDisplayData;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
        // Keeps animator state and parameters while the object is inactive.
        animator.keepAnimatorStateOnDisable = true;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
    }

    public void Prompt(GameplayCounterPromptDisplayData displayData, int current)
    {
        Prompt(displayData, current, -1);
    }
    public void Prompt(GameplayCounterPromptDisplayData displayData, int current, int outof)
    {
        GameplayCounterPrompt prompt = new GameplayCounterPrompt();
        prompt.displayData = displayData;
        prompt.current = current;
        prompt.outof = outof;
        counterPromptsQueue.Enqueue(prompt);

        // The first prompt into an idle counter displays immediately; others wait in the queue.
        if(counterPromptsQueue.Count == 1 && !IsShowing())
        {
            ShowNextCounter();
        }
        else
        {
            // A new value for the same kind of counter already on screen starts the out animation
            // at once, so the update follows without a full display period.
            if(displayData == currentDisplayData && counterPromptsQueue.Count == 1)
            { 
                Hide();
            }
        }
    }

    public override void Show()
    {
        base.Show();

        if (currentDisplayData != null && !string.IsNullOrEmpty(currentDisplayData.inSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(currentDisplayData.inSound);
        }

        if (animator)
        {
            animator.SetTrigger("tMoving");
            animator.SetBool("bShow", true);
        }
    }

    public override void Hide()
    {
        // The out sound plays only while the object is active in the hierarchy; the animator
        // parameters are set either way.
        if(gameObject.activeInHierarchy)
        {
            if (currentDisplayData != null && !string.IsNullOrEmpty(currentDisplayData.outSound))
            {
                FMODUnity.RuntimeManager.PlayOneShot(currentDisplayData.outSound);
            }
        }

        if (animator)
        {
            animator.SetTrigger("tMoving");
            animator.SetBool("bShow", false);
        }
    }

    public override void ForceHide()
    {
        // While prompts are queued, the next one is shown in place of hiding.
        if(counterPromptsQueue.Count > 0)
        {
            ShowNextCounter();
        }
        else
        {
            base.ForceHide();
        }
    }

    public void OnShow()
    {
        // While locked, the hide is deferred and performed by Unlock when the last lock goes.
        if(lockHandles.Count > 0)
        {
            bPendingHide = true;
            return;
        }
        
        // If the next queued prompt is of the same kind, the current one leaves at once; otherwise
        // it stays for ShowFor before hiding.
        if (counterPromptsQueue.Count > 0 && counterPromptsQueue.Peek().displayData == currentDisplayData)
        {
            Hide();
        }
        else
        {
            Hide(ShowFor);
        }
    }

    private void ShowNextCounter()
    {
        if(counterPromptsQueue.Count == 0)
        {
            return;
        }

        GameplayCounterPrompt prompt = counterPromptsQueue.Dequeue();
        GameplayCounterPromptDisplayData displayData = prompt.displayData;
        currentDisplayData = displayData;
        if(counterImage)
        {
            counterImage.sprite = displayData.sprite;
        }

        // Chooses the layout: "current / outof" when a total is given, otherwise one centred
        // number.
        if (prompt.outof != -1)
        {
            if (middleText)
            {
                middleText.gameObject.SetActive(false);
            }

            if(numberText)
            {
                numberText.gameObject.SetActive(true);
                numberText.text = prompt.current + "";
            }

            if(outofText)
            {
                outofText.gameObject.SetActive(true);
                outofText.text = prompt.outof + "";
            }
        }
        else
        {
            if (numberText)
            {
                numberText.gameObject.SetActive(false);
            }

            if(outofText)
            {
                outofText.gameObject.SetActive(false);
            }

            if (middleText)
            {
                middleText.gameObject.SetActive(true);
                middleText.text = prompt.current + "";
            }
        }

        Show();
    }

    public void Lock(object handle)
    {
        lockHandles.Add(handle);
    }

    public void Unlock(object handle)
    {
        // Only a handle that was actually held can release a deferred hide; duplicates need one
        // Unlock each.
        if(lockHandles.Remove(handle))
        {
            if(lockHandles.Count <= 0 && bPendingHide)
            {
                Hide();
                bPendingHide = false;
            }
        }
    }
}
