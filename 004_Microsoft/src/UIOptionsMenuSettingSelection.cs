/*
 * Implements a left/right picker row over a fixed list of labels, keeping the chosen position as
 * the int option of its generic base class. Initalize stores the labels and starting index. Arrow
 * clicks and horizontal navigation both end in OnSelectedIndexMoved, which wraps the index and
 * hands it to the base, whose change hook refreshes the shown label. Selection-state changes
 * recolour the title and value text and copy interactability to the arrows.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIOptionsMenuSettingSelection : UIOptionsMenuSetting<int>
{
    [SerializeField] private Color selectedTextColor = Color.white;
    [SerializeField] private Color deselectedTextColor = Color.white;
    [SerializeField] private Color disabledTextColor = Color.white;

    [SerializeField] private TMP_Text titleText = null;
    [SerializeField] private TMP_Text settingText = null;
    [SerializeField] private Button leftArrowButton = null;
    [SerializeField] private Button rightArrowButton = null;
    [SerializeField] private GameObject tab = null;

    private string[] selections = null;

    /// <summary>
    /// Both arrow buttons feed the same wrap-around step, so mouse clicks and navigation moves
    /// (routed in OnUIMove) share one path.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        if (leftArrowButton)
        {
            leftArrowButton.onClick.AddListener(() => 
            {
                OnSelectedIndexMoved(-1);
            });
        }

        if (rightArrowButton)
        {
            rightArrowButton.onClick.AddListener(() => 
            {
                OnSelectedIndexMoved(1);
            });
        }
    }

    /// <summary>
    /// Must run before any arrow or navigation input, because OnSelectedIndexMoved and
    /// OnCurrentOptionChanged index into the stored labels. A null or empty list returns at once
    /// and leaves the row uninitialised. The index is clamped first, so with three labels, -1 opens
    /// at 0 and 5 opens at 2.
    /// </summary>
    public void Initalize(string title, string[] selections, int selectedIndex, Action<int> onApply, Action<int> onDiscard = null, bool bTab = false)
    {
        if(selections == null || selections.Length == 0)
        {
            return;
        }

        selectedIndex = Mathf.Clamp(selectedIndex, 0, selections.Length - 1);
        this.selections = selections;

        Initalize(selectedIndex, onApply, onDiscard);

        if(titleText)
        {
            titleText.SetText(title, true);
        }

        if (tab)
        {
            tab.gameObject.SetActive(bTab);
        }

        if (settingText)
        {
            settingText.SetText(selections[selectedIndex], true);
        }        
    }

    private void SetTextColor(Color color, TMP_Text text)
    {
        if(text)
        {
            text.color = color;
        }
    }

    public override void OnUIMove(AxisEventData eventData)
    {
        base.OnUIMove(eventData);

        // Left and right moves become submit events on the arrow buttons, which fire the onClick
        // listeners added in Awake. Other directions get only the base handling.
        switch (eventData.moveDir)
        {
            case MoveDirection.Left:
                if (leftArrowButton)
                {
                    ExecuteEvents.Execute(leftArrowButton.gameObject, eventData, ExecuteEvents.submitHandler);
                }
                break;
            case MoveDirection.Right:
                if (rightArrowButton)
                {
                    ExecuteEvents.Execute(rightArrowButton.gameObject, eventData, ExecuteEvents.submitHandler);
                }
                break;
        }
    }

    /// <summary>
    /// Steps one position with wrap-around: with three labels, +1 from 2 gives 0 and -1 from 0
    /// gives 2. Any dir other than 1 or -1 leaves the index unchanged but still passes it to
    /// SetCurrentOption.
    /// </summary>
    private void OnSelectedIndexMoved(int dir)
    {
        int currentSelectionidx = GetCurrentOption();

        if (dir == 1)
        {
            ++currentSelectionidx;

            if (currentSelectionidx >= selections.Length)
            {
                currentSelectionidx = 0;
            }
        }
        else if (dir == -1)
        {
            --currentSelectionidx;

            if (currentSelectionidx < 0)
            {
                currentSelectionidx = selections.Length - 1;
            }
        }

        SetCurrentOption(currentSelectionidx);
    }

    /// <summary>
    /// Keeps the displayed label in step with the base class's current index once the base hook has
    /// run.
    /// </summary>
    protected override void OnCurrentOptionChanged(int currentOption)
    {
        base.OnCurrentOptionChanged(currentOption);

        if (settingText)
        {
            settingText.SetText(selections[currentOption], true);
        }
    }

    /// <summary>
    /// Forwards select, and in OnDeselect deselect, to both arrows so their visuals follow the
    /// row's selection.
    /// </summary>
    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        if (leftArrowButton)
        {
            leftArrowButton.OnSelect(eventData);
        }

        if (rightArrowButton)
        {
            rightArrowButton.OnSelect(eventData);
        }
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);

        if (leftArrowButton)
        {
            leftArrowButton.OnDeselect(eventData);
        }

        if (rightArrowButton)
        {
            rightArrowButton.OnDeselect(eventData);
        }
    }

    /// <summary>
    /// Highlighted, pressed and selected share the selected colour. The arrows' interactable flag
    /// is copied from the row on every transition, so disabling the row also disables its arrows.
    /// </summary>
    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        base.DoStateTransition(state, instant);

        switch (state)
        {
            case SelectionState.Normal:
                {
                    SetTextColor(deselectedTextColor, titleText);
                    SetTextColor(deselectedTextColor, settingText);
                }
                break;
            case SelectionState.Highlighted:
            case SelectionState.Pressed:
            case SelectionState.Selected:
                {
                    SetTextColor(selectedTextColor, titleText);
                    SetTextColor(selectedTextColor, settingText);
                }
                break;
            case SelectionState.Disabled:
                {
                    SetTextColor(disabledTextColor, titleText);
                    SetTextColor(disabledTextColor, settingText);
                }
                break;
        }

        leftArrowButton.interactable = this.interactable;
        rightArrowButton.interactable = this.interactable;

    }

    /// <summary>
    /// Returns None, so this row never reports a held direction.
    /// </summary>
    public override UIMoveDirectionHold GetHoldingButtonDirection()
    {
        return UIMoveDirectionHold.None;
    }
}
