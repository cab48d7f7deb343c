/*
 * Presents a mission question with up to four answers. ShowQuestion shows the panel, disabling
 * gameplay input and showing the cursor, then runs a coroutine. The coroutine sets the question
 * text, hides the answers, waits a second, plays the open sound and grows the answer area to its
 * authored height over 0.3 s. It then enables only the answers that have text and selects answer
 * A. Each button reports its fixed letter to the callback and hides the panel, which deselects
 * every button and restores input and cursor.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using FMODUnity;

/// <summary>
/// Pairs a button with its label. Unselect sends OnDeselect through the current EventSystem to
/// clear the button's selected look.
/// </summary>
[Serializable]
struct UIPlayerBasedMissionDialogQuestionButton
{
    public Button button;
    public TextMeshProUGUI text;

    public void Unselect()
    {
        if (button)
        {
            button.OnDeselect(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
        }
    }
}

public class UIPlayerBasedMissionDialogQuestion : UIPlayerBasedElement
{
    [SerializeField] private TextMeshProUGUI questionText;
    [SerializeField] private UIPlayerBasedMissionDialogQuestionButton answerAButton;
    [SerializeField] private UIPlayerBasedMissionDialogQuestionButton answerBButton;
    [SerializeField] private UIPlayerBasedMissionDialogQuestionButton answerCButton;
    [SerializeField] private UIPlayerBasedMissionDialogQuestionButton answerDButton;
    [SerializeField] private RectTransform answerButtonContent;
    [SerializeField] private RectTransform layoutTransform;
    [SerializeField] [EventRef] private string openOneshot;

    private Coroutine questionCoroutine = null;
    private Action<MissionDialogAnswerType> onAnswerPressed;
    /// <summary>
    /// Authored height, captured in Awake before any animation changes sizeDelta. The grow
    /// animation targets it.
    /// </summary>
    private float answerButtonContentHeight = 0f;

    protected override void Awake()
    {
        base.Awake();

        answerButtonContentHeight = answerButtonContent.sizeDelta.y;

        // Listeners are added once in Awake, so every button field must have its button assigned
        // in the inspector.
        answerAButton.button.onClick.AddListener(OnAnswerAPressed);
        answerBButton.button.onClick.AddListener(OnAnswerBPressed);
        answerCButton.button.onClick.AddListener(OnAnswerCPressed);
        answerDButton.button.onClick.AddListener(OnAnswerDPressed);
    }

    private void OnAnswerDPressed()
    {
        onAnswerPressed?.Invoke(MissionDialogAnswerType.D);
        Hide();
    }

    private void OnAnswerCPressed()
    {
        onAnswerPressed?.Invoke(MissionDialogAnswerType.C);
        Hide();
    }

    private void OnAnswerBPressed()
    {
        onAnswerPressed?.Invoke(MissionDialogAnswerType.B);
        Hide();
    }

    private void OnAnswerAPressed()
    {
        onAnswerPressed?.Invoke(MissionDialogAnswerType.A);
        Hide();
    }

    public void ShowQuestion(MissionDialogQuestion question, Action<MissionDialogAnswerType> onAnswerPressed)
    {
        Show();

        // Replaces any earlier callback, so only the latest question's handler hears a press.
        this.onAnswerPressed = onAnswerPressed;

        // Stops a half-finished reveal, so two coroutines never drive the same layout.
        if (questionCoroutine != null)
        {
            StopCoroutine(questionCoroutine);
        }
        questionCoroutine = StartCoroutine(ShowQuestionEnumerator(question));
    }

    public override void Show()
    {
        base.Show();

        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
    }

    public override void Hide()
    {
        base.Hide();
        answerAButton.Unselect();
        answerBButton.Unselect();
        answerCButton.Unselect();
        answerDButton.Unselect();

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);
    }

    private IEnumerator ShowQuestionEnumerator(MissionDialogQuestion question)
    {
        answerButtonContent.gameObject.SetActive(false);

        if (question.questionText != null && !question.questionText.IsEmpty)
        {
            questionText.text = question.questionText.GetLocalizedString();
        }

        // All answers stay hidden during the delay, so none can be pressed before the reveal.
        SetupAnswerButton(answerAButton, null);
        SetupAnswerButton(answerBButton, null);
        SetupAnswerButton(answerCButton, null);
        SetupAnswerButton(answerDButton, null);

        yield return new WaitForSeconds(1f);

        if (!string.IsNullOrEmpty(openOneshot))
        {
            RuntimeManager.PlayOneShot(openOneshot);
        }

        answerButtonContent.gameObject.SetActive(true);

        Vector2 sizeDelta = answerButtonContent.sizeDelta;
        sizeDelta.y = 0;
        answerButtonContent.sizeDelta = sizeDelta;
        float time = Time.time;
        float t = 0f;

        // t is the time since the grow began divided by 0.3 s. For example, 0.15 s in gives t =
        // 0.5 and half the height. Lerp clamps t, so the last step lands exactly on the stored
        // height.
        while (t <= 1f)
        {
            yield return null;
            t = (Time.time - time) / 0.3f;
            sizeDelta.y = Mathf.Lerp(0f, answerButtonContentHeight, t);
            answerButtonContent.sizeDelta = sizeDelta;
            // Marks the outer layout for rebuild each frame so surrounding elements follow the
            // growing height.
            LayoutRebuilder.MarkLayoutForRebuild(layoutTransform);
        }

        SetupAnswerButton(answerAButton, question.answerTextA);
        SetupAnswerButton(answerBButton, question.answerTextB);
        SetupAnswerButton(answerCButton, question.answerTextC);
        SetupAnswerButton(answerDButton, question.answerTextD);

        // Puts focus on answer A for navigation.
        SetSelected(answerAButton.button.gameObject);
    }

    /// <summary>
    /// The struct is passed by value but holds only references, so the changes reach the real
    /// button and label.
    /// </summary>
    private void SetupAnswerButton(UIPlayerBasedMissionDialogQuestionButton questionButton, LocalizedString text)
    {
        if (text != null && !text.IsEmpty)
        {
            questionButton.button.gameObject.SetActive(true);
            questionButton.text.text = text.GetLocalizedString();
        }
        else
        {
            questionButton.button.gameObject.SetActive(false);
        }
    }
}
