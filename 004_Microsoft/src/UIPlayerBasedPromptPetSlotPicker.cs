/*
 * A pet slot picker for one player. Awake builds three slot buttons from a template and links
 * their controller navigation into a ring with the cancel button. ShowPetSlotPicker stores the
 * caller's callbacks and opens the picker, which fills each slot from the player's saved pet data,
 * turns off gameplay input and shows the cursor. Clicking a slot or cancel first closes the
 * picker, restoring the previous selection, gameplay input and cursor state, and then calls the
 * stored callback.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedPromptPetSlotPicker : UIPlayerBasedCanvas
{
    [SerializeField]
    private TextMeshProUGUI titleText;

    [SerializeField]
    private Button cancelButton;

    [SerializeField]
    private UIPetSlot uiPetSlotDisplay;

    [SerializeField]
    private Transform slotContent;

    /// <summary>
    /// Slot views in index order; a slot's position in this list is the index passed to the slot
    /// callback and to PlayerPetData.GetPet.
    /// </summary>
    private List<UIPetSlot> slots = new List<UIPetSlot>();

    private OnSlotButtonClickedDelegate onSlotButtonClicked;
    private OnCancelButtonClickedDelegate onCancelButtonClicked;

    public delegate void OnSlotButtonClickedDelegate(int slotIndex, UIPlayerBasedPromptPetSlotPicker ui);
    public delegate void OnCancelButtonClickedDelegate(UIPlayerBasedPromptPetSlotPicker ui);

    /// <summary>
    /// The selection captured when the picker opens, restored on close so focus returns to where it
    /// was.
    /// </summary>
    private GameObject previousSelected;

    protected override void Awake()
    {
        base.Awake();

        if (cancelButton)
        {
            cancelButton.onClick.AddListener(OnCancelButtonClicked);
        }

        if (uiPetSlotDisplay)
        {
            Button lastSlot = null;
            // Three slots are created. With slots A, B and C, the loop links A right to B, B left
            // to A, B right to C and C left to B; the block after the loop closes the ring with A
            // left to C and C right to A.
            for (int i = 0; i < 3; ++i)
            {
                UIPetSlot uiPetSlot = GameObject.Instantiate(uiPetSlotDisplay, slotContent, false);
                if (uiPetSlot)
                {
                    slots.Add(uiPetSlot);

                    Button slotButton = uiPetSlot.GetComponentInChildren<Button>();
                    if (slotButton)
                    {
                        // A copy of the loop index, so each listener keeps its own slot number;
                        // capturing i directly would give every button the final value, 3.
                        int slotIndex = i;
                        slotButton.onClick.AddListener(() => OnSlotButtonClicked(slotIndex));
                    }

                    if (lastSlot)
                    {
                        Navigation lastNav = lastSlot.navigation;
                        lastNav.selectOnRight = slotButton;
                        lastSlot.navigation = lastNav;

                        Navigation nav = slotButton.navigation;
                        nav.selectOnLeft = lastSlot;
                        // Up and down from any slot lead to the cancel button.
                        nav.selectOnUp = cancelButton;
                        nav.selectOnDown = cancelButton;
                        slotButton.navigation = nav;
                    }
                    else
                    {
                        Navigation nav = slotButton.navigation;
                        nav.selectOnUp = cancelButton;
                        nav.selectOnDown = cancelButton;
                        slotButton.navigation = nav;
                    }

                    lastSlot = slotButton;
                }
            }

            if (slots.Count > 0)
            {
                Button firstSlotButton = slots[0].GetComponentInChildren<Button>();
                Button lastSlotButton = slots[slots.Count - 1].GetComponentInChildren<Button>();

                if (firstSlotButton)
                {
                    Navigation firstSlotNav = firstSlotButton.navigation;
                    firstSlotNav.selectOnLeft = lastSlotButton;
                    firstSlotButton.navigation = firstSlotNav;

                    // Registers the first slot as the canvas's first selected object.
                    SetFirstSelected(firstSlotButton.gameObject, false);
                }

                if (lastSlotButton)
                {
                    Navigation lastSlotNav = lastSlotButton.navigation;
                    lastSlotNav.selectOnRight = firstSlotButton;
                    lastSlotButton.navigation = lastSlotNav;
                }

                if (cancelButton)
                {
                    Navigation cancelNav = cancelButton.navigation;
                    // Cancel goes to the first slot on up, down or left, and to the last slot on
                    // right.
                    cancelNav.selectOnUp = firstSlotButton;
                    cancelNav.selectOnDown = firstSlotButton;
                    cancelNav.selectOnLeft = firstSlotButton;
                    cancelNav.selectOnRight = lastSlotButton;
                    cancelButton.navigation = cancelNav;
                }
            }
        }
    }

    public void ShowPetSlotPicker(string text, OnSlotButtonClickedDelegate onSlotButtonClicked, OnCancelButtonClickedDelegate onCancelButtonClicked = null)
    {
        if (titleText)
        {
            titleText.text = text;
        }

        this.onSlotButtonClicked = onSlotButtonClicked;
        this.onCancelButtonClicked = onCancelButtonClicked;

        Show();
    }

    public void HidePetSlotPicker()
    {
        Hide();
    }

    public override void Show()
    {
        // Read before base.Show, so the selection from before the picker opened is kept.
        previousSelected = GetSelected();

        base.Show();

        if (playerController)
        {
            SavePlayerPersistentData playerData = playerController.GetPlayerPersistentData();
            if (playerData != null)
            {
                PlayerPetData petData = playerData.PetData;
                if (petData != null)
                {
                    for (int i = 0; i < slots.Count; ++i)
                    {
                        // An empty pet slot is cleared with SetPet(null, null), so pets from an
                        // earlier opening do not linger in that view.
                        PetData? pet = petData.GetPet(i);
                        if (pet.HasValue)
                        {
                            PetAssetReference petReference = PetManager.Instance.GetPetPrefab(pet.Value.guid);
                            slots[i].SetPet(petReference, pet);
                        }
                        else
                        {
                            slots[i].SetPet(null, null);
                        }
                    }
                }
            }
        }

        // Gameplay input stays off and the cursor stays visible while the picker is open; Hide
        // reverses both.
        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
    }

    public override void Hide()
    {
        base.Hide();

        // previousSelected is cleared after use, so a later Hide without a Show restores nothing.
        if (previousSelected)
        {
            SetSelected(previousSelected);
            previousSelected = null;
        }

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);
    }

    private void OnSlotButtonClicked(int slotIndex)
    {
        // Hiding before the callback means the callback sees gameplay input already back on and
        // can reopen the picker with new callbacks.
        Hide();

        onSlotButtonClicked?.Invoke(slotIndex, this);
    }

    private void OnCancelButtonClicked()
    {
        Hide();

        onCancelButtonClicked?.Invoke(this);
    }
}
