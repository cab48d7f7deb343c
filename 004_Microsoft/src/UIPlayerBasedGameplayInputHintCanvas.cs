/*
 * Manages a fixed pool of input hint slots found under this canvas. SetHints fills the first slots
 * in order with the given hints, hides the rest, and rebuilds the layout when a slot's visibility
 * changes.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIPlayerBasedGameplayInputHintCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private RectTransform layoutTransform;

    private List<UIPlayerBasedGameplayInputHint> hintSlots = new List<UIPlayerBasedGameplayInputHint>();

    protected override void Awake()
    {
        base.Awake();

        GetComponentsInChildren(hintSlots);
        foreach (UIPlayerBasedGameplayInputHint gameplayInputHint in hintSlots)
        {
            // Moving each slot to last sibling in list order makes sibling order match slot order,
            // so the layout lists them in the order they are filled.
            gameplayInputHint.transform.SetAsLastSibling();
            gameplayInputHint.ForceHide();
        }
    }

    public void SetHints(List<InputHintData> hints)
    {
        int max;
        if (hints.Count <= hintSlots.Count)
        {
            max = hints.Count;
        }
        else
        {
            max = hintSlots.Count;
            // Hints beyond the number of slots are dropped after logging this error.
            Debug.LogError("Out of HintSlots!");
        }

        // Tracks only visibility changes. A slot that was already showing and only gets new data
        // does not trigger a rebuild.
        bool bHasHintsChanged = false;
        for (int i = 0; i < max; i++)
        {
            UIPlayerBasedGameplayInputHint gameplayInputHint = hintSlots[i];
            InputHintData inputHintData = hints[i];
            gameplayInputHint.Set(inputHintData);
            if(!gameplayInputHint.IsShowing())
            {
                bHasHintsChanged = true;
            }
            gameplayInputHint.Show();
        }

        // For example, with 5 slots and 3 hints, slots 0–2 are set and shown, and slots 3 and 4
        // are hidden.
        for (int i = max; i < hintSlots.Count; i++)
        {
            UIPlayerBasedGameplayInputHint gameplayInputHint = hintSlots[i];
            if(gameplayInputHint.IsShowing())
            {
                bHasHintsChanged = true;
            }
            gameplayInputHint.Hide();
        }

        if(bHasHintsChanged && layoutTransform)
        {
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(layoutTransform);
        }
    }
}
