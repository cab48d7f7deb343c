/*
 * One player button in the save player picker. Set decides from the save data and the local
 * players whether the slot is new, taken or free, and OnButtonClicked reports the slot index only
 * when the slot is usable. A slot is taken when any local player controller already has it as its
 * selected save slot. Taken slots get the in-use tint and ignore clicks, and the new-player
 * overlays appear only on a new slot that no one has taken.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UISavePlayerSlot : MonoBehaviour
{
    public System.Action<int> onPressed;

    [SerializeField] private RawImage image;
    [SerializeField] private Color inUseTint;
    [SerializeField] private GameObject[] newPlayerOverlays;

    private int slotIndex;
    private Button button;
    private bool bCanUse = false;
    private SaveSlotInfoData slotInfoData;

    public void Set(int slotIndex, SaveSlotInfoData slotInfoData, Texture texture)
    {
        this.slotIndex = slotIndex;
        this.slotInfoData = slotInfoData;

        // Treated as new unless saved data exists for this index and says it is not new, so a
        // missing or short data array counts as new.
        bool bNewPlayer = true;
        bool bPlayerInUse = false;

        if (slotInfoData != null && slotInfoData.playerPersistentDatas != null && slotInfoData.playerPersistentDatas.Length > slotIndex)
        {
            SavePlayerPersistentData savePlayerPersistentData = slotInfoData.playerPersistentDatas[slotIndex];
            if (savePlayerPersistentData != null)
            {
                if (savePlayerPersistentData.IsNewPlayer() == false)
                {
                    bNewPlayer = false;
                }
            }
        }
        
        button = GetComponentInChildren<Button>();
        if (button)
        {
            button.onClick.AddListener(OnButtonClicked);
        }
        
        if (image)
        {
            image.texture = texture;
        }

        var localControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
        for (int i = 0; i < localControllers.Count; ++i)
        {
            // Example: if a local player already chose slot 2, Set(2, ...) tints this button,
            // hides the overlays and blocks clicks.
            if (localControllers[i] && localControllers[i].GetPlayerSaveSelectedSlot() == slotIndex)
            {
                bPlayerInUse = true;
                break;
            }
        }
        if (newPlayerOverlays != null)
        {
            bool bActiveNewPlayerIndicator = bNewPlayer && !bPlayerInUse;
            for (int i = 0; i < newPlayerOverlays.Length; ++i)
            {
                GameObject overlay = newPlayerOverlays[i];
                if (overlay)
                {
                    overlay.SetActive(bActiveNewPlayerIndicator);
                }
            }
        }

        if (button)
        {
            Image buttonImage = button.GetComponent<Image>();
            if (buttonImage)
            {
                if (bPlayerInUse)
                {
                    buttonImage.color = inUseTint;
                }
                else
                {
                    buttonImage.color = Color.white;
                }
            }

            bCanUse = !bPlayerInUse;
        }
    }

    private void OnButtonClicked()
    {
        if (bCanUse)
        {
            onPressed?.Invoke(slotIndex);
        }
    }
}
