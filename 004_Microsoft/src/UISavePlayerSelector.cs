/*
 * Picker for which player profile inside a loaded save slot to use, with one button per player and
 * a live character preview in each. Show with data and callbacks closes any generic prompt,
 * remembers the current selection, builds one CharacterUIRenderer per slot and then shows, pausing
 * input and showing the owning player's cursor. Choosing a slot or pressing back hides the picker,
 * which restores the earlier selection, hides the cursor, destroys the renderers and resumes
 * input. The selection callback fires at most once per showing because Hide clears it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UISavePlayerSelector : UIElement
{
    [SerializeField] private CharacterUIRenderer characterUIRendererPrefab;
    [SerializeField] private Button backButton;
    /// <summary>
    /// Must match the save's player count, which Refresh checks; four entries unless the serialized
    /// array says otherwise.
    /// </summary>
    [SerializeField] private UISavePlayerSlot[] playerSlots = new UISavePlayerSlot[4];
    /// <summary>
    /// Renderers created by Refresh; they are owned here and destroyed by Clear.
    /// </summary>
    private List<CharacterUIRenderer> playerSlotsRenderers = new List<CharacterUIRenderer>();

    private SaveSlotInfoData saveSlotInfoData = null;
    private System.Action<int> onSelectedIndex = null;
    private System.Action onBackButtonPressed = null;
    private PlayerController playerController = null;
    private GameObject previousSelected = null;

    protected override void Awake()
    {
        base.Awake();

        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }

        for (int i = 0; i < playerSlots.Length; i++)
        {
            if (playerSlots[i])
            {
                playerSlots[i].onPressed += OnPressed;
            }
        }
    }

    public void Show(SaveSlotInfoData saveSlotInfoData, System.Action<int> onSelectedIndex, PlayerController playerController = null, System.Action onBackButtonPressed = null)
    {
        // While the picker is open, a second call is ignored along with its callbacks and data.
        if (IsShowing())
        {
            return;
        }

        UnitySingleton<UIPromptsCanvas>.Instance.HideGenericPrompt();

        this.previousSelected = GetSelected();
        this.onBackButtonPressed = onBackButtonPressed;
        this.onSelectedIndex = onSelectedIndex;
        this.saveSlotInfoData = saveSlotInfoData;
        this.playerController = playerController;

        // Refresh runs before Show so the previews are in place when the panel appears.
        Refresh();
        Show();
    }

    public override void Hide()
    {
        base.Hide();
        // Restores the focus that was current before the picker opened.
        PreHide();

        // onBackButtonPressed is kept, so OnBackButtonClicked can still call it after hiding.
        onSelectedIndex = null;

        if (playerController)
        {
            PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
            if (playerControllerInputManager)
            {
                playerControllerInputManager.HideCursor(this);
            }

            playerController = null;
        }

        Clear();

        ResumeInput();
    }

    private void PreHide()
    {
        if (previousSelected)
        {
            SetSelected(previousSelected);
        }
    }

    public override void Show()
	{
		base.Show();

        if (playerController)
        {
            PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
            if (playerControllerInputManager)
            {
                playerControllerInputManager.ShowCursor(this);
            }
        }

        PauseInput();
    }

    private void Refresh()
    {
        // On failure this only logs and returns, and Show still displays the picker.
        if (saveSlotInfoData == null || saveSlotInfoData.IsLoaded() == false)
        {
            Debug.LogError("Save slot info must be loaded before using player selector");
            return;
        }

        Clear();

        // Checked after Clear, so a mismatch leaves no previews at all.
        if (saveSlotInfoData.playerPersistentDatas.Length != playerSlots.Length)
        {
            Debug.LogError("Mismatched length, the player slots and save slots don't match lengths");
            return;
        }

        if (characterUIRendererPrefab)
        {
            for (int i = 0; i < playerSlots.Length; i++)
            {
                if (playerSlots[i])
                {
                    // Spawned at 10000 on each axis, far from the origin; only its render texture
                    // is shown, through the slot's image.
                    CharacterUIRenderer characterUIRenderer = Instantiate(characterUIRendererPrefab, new Vector3(10000.0f, 10000.0f, 10000.0f), Quaternion.identity);
                    if (characterUIRenderer)
                    {
                        // A null entry keeps the renderer's default clothes.
                        if (saveSlotInfoData.playerPersistentDatas[i] != null)
                        {
                            characterUIRenderer.SetClothes(saveSlotInfoData.playerPersistentDatas[i].CurrentClothes);
                        }

                        playerSlots[i].Set(i, saveSlotInfoData, characterUIRenderer.GetRenderTexture());

                        playerSlotsRenderers.Add(characterUIRenderer);
                    }
                }
            }
        }
    }

    private void Clear()
    {
        for (int i = 0; i < playerSlotsRenderers.Count; i++)
        {
            if (playerSlotsRenderers[i])
            {
                Destroy(playerSlotsRenderers[i].gameObject);
            }
        }

        playerSlotsRenderers.Clear();
    }

    private void OnPressed(int playerCharacterSlotIndex)
    {
        // Focus is restored here and previousSelected is cleared, so the Hide below does not
        // restore it a second time; the callback runs before Hide because Hide clears
        // onSelectedIndex.
        PreHide();
        previousSelected = null;

        onSelectedIndex?.Invoke(playerCharacterSlotIndex);
        Hide();
    }

    private void OnBackButtonClicked()
    {
        // Hides first, so the back callback runs with input resumed and the selection restored.
        Hide();

        onBackButtonPressed?.Invoke();
    }
}
