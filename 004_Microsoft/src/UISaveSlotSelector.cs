using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Lists the save worlds (slots 1 to Max_Save_Slots) as buttons, optionally with the empty ones;
/// picking one loads (or, for an empty one, creates) the slot and hands it to the caller. It belongs to the
/// screen whose button opened it: it closes with that screen, and UICancel closes it back to that button.
/// </summary>
public class UISaveSlotSelector : UIElement, ICancelHandler
{
    [SerializeField] private UISaveSlotButton saveSlotButtonPrefab;
    [SerializeField] private Transform buttonsParent;
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI emptyText;

    private readonly List<UISaveSlotButton> buttons = new List<UISaveSlotButton>();

    private Action<SaveSlotInfoData> onLoaded;
    private bool bShowEmptySlots;
    private string emptyTitle;
    private GameObject opener;

    public void Show(Action<SaveSlotInfoData> onLoaded, string title, bool bShowEmptySlots, string emptyTitle = null)
    {
        this.onLoaded = onLoaded;
        this.bShowEmptySlots = bShowEmptySlots;
        this.emptyTitle = emptyTitle;

        if (titleText)
        {
            titleText.text = title;
        }

        // The shown button it is opened from (shown again from the hidden player list, it keeps its opener).
        GameObject selected = GetSelected();
        if (selected && selected.activeInHierarchy && !selected.transform.IsChildOf(transform))
        {
            opener = selected;
        }

        Show();
        Refresh();
    }

    private void Update()
    {
        if (opener && !opener.activeInHierarchy)
        {
            Hide();
        }
    }

    public void OnCancel(BaseEventData eventData)
    {
        Hide();
        if (opener)
        {
            SetSelected(opener);
        }
    }

    public override void Hide()
    {
        base.Hide();
        onLoaded = null;
        Clear();
    }

    /// <summary>
    /// Rebuilds the buttons from the slots as they are saved now.
    /// </summary>
    public void Refresh()
    {
        Clear();
        SetEmptyTextVisible(true);

        SaveGameManager saveGameManager = SaveGameManager.Instance;
        if (!saveGameManager || !saveSlotButtonPrefab)
        {
            return;
        }

        for (int slot = 1; slot <= SaveGameManager.Max_Save_Slots; slot++)
        {
            int saveSlot = slot;
            saveGameManager.LoadSlot(slotInfo =>
            {
                if (slotInfo != null || bShowEmptySlots)
                {
                    AddButton(saveSlot, slotInfo);
                }
            }, saveSlot);
        }

        // Each world leads a pad up and down to its neighbours.
        for (int i = 0; i < buttons.Count; i++)
        {
            buttons[i].SetNavigation(i > 0 ? buttons[i - 1].GetSelectable() : null, i + 1 < buttons.Count ? buttons[i + 1].GetSelectable() : null);
        }
    }

    private void AddButton(int saveSlot, SaveSlotInfoData slotInfo)
    {
        UISaveSlotButton button = Instantiate(saveSlotButtonPrefab, buttonsParent ? buttonsParent : transform);
        button.SetSaveSlot(this, saveSlot, slotInfo);
        if (slotInfo == null && emptyTitle != null)
        {
            // An empty slot's title (its first text, the world's name) reads as the caller's empty title.
            button.GetComponentInChildren<TextMeshProUGUI>(true).text = emptyTitle;
        }
        button.onPressed += OnSlotPressed;
        buttons.Add(button);
        SetEmptyTextVisible(false);

        if (buttons.Count == 1)
        {
            SetSelected(button.GetSelectable().gameObject);
        }
    }

    private void OnSlotPressed(int saveSlot, SaveSlotInfoData slotInfo)
    {
        Action<SaveSlotInfoData> callback = onLoaded;
        if (callback == null)
        {
            return;
        }

        if (slotInfo != null)
        {
            slotInfo.Load_Internal(callback);
        }
        else
        {
            SaveGameManager.Instance.LoadOrCreateSlot(x => x.Load_Internal(callback), saveSlot);
        }
    }

    private void SetEmptyTextVisible(bool bVisible)
    {
        if (emptyText)
        {
            emptyText.text = emptyTitle;
            emptyText.gameObject.SetActive(bVisible && !string.IsNullOrEmpty(emptyTitle));
        }
    }

    private void Clear()
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            if (buttons[i])
            {
                buttons[i].onPressed -= OnSlotPressed;
                Destroy(buttons[i].gameObject);
            }
        }
        buttons.Clear();
    }
}
