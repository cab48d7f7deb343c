/*
 * One entry in the save slot list. It shows the slot's localized world name, date and screenshot,
 * reports clicks with its slot index and info, and puts deletion behind two confirmation prompts.
 * SetSaveSlot fills the fields and rebuilds the screenshot texture, which this component owns and
 * destroys when the entry is reused and in OnDestroy. A confirmed delete asks SaveGameManager to
 * delete the slot and refreshes the owning UISaveSlotSelector when that finishes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

public class UISaveSlotButton : UIElement
{
	public System.Action<int, SaveSlotInfoData> onPressed;

	[SerializeField] private RawImage loadImage;
	[SerializeField] private TextMeshProUGUI worldText;
	[SerializeField] private TextMeshProUGUI dateText;
	[SerializeField] private LocalizedString worldLocText;
	[SerializeField] private Button deleteButton;
	[SerializeField] private Button button;

	private SaveSlotInfoData slotInfo;
	private int saveSlot;
	private UISaveSlotSelector saveSlotSelector = null;

    /// <summary>
    /// Created by each SetSaveSlot call from the slot's raw image bytes; texture memory is native,
    /// so it is destroyed explicitly rather than left to garbage collection.
    /// </summary>
    private Texture2D smallTexture = null;

	protected override void Awake()
	{
		base.Awake();

		if (button)
		{
			button.onClick.AddListener(OnButtonClicked);
		}

		if (deleteButton)
		{
			deleteButton.onClick.AddListener(OnDeleteButtonClicked);
		}
	}

	private void OnDestroy()
    {
        if (smallTexture)
        {
            Destroy(smallTexture);
            smallTexture = null;
        }
    }

    private void OnDeleteButtonClicked()
	{
		if (UnitySingleton<UIPromptsCanvas>.Instance)
		{
			WobblyNetworkErrorData errorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
			// Without error data no prompt appears and nothing is deleted.
			if (errorData)
			{
				UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(errorData.deleteSave.title.GetLocalizedString(), errorData.deleteSave.description.GetLocalizedString(),
					new PromptButtonAction(errorData.ui_yes.GetLocalizedString(), () => { AreYouReallySureDeleteSave(); }),
					new PromptButtonAction(errorData.ui_no.GetLocalizedString(), () => { }));
			}
		}
	}

	private void AreYouReallySureDeleteSave()
	{
		if (UnitySingleton<UIPromptsCanvas>.Instance)
		{
			WobblyNetworkErrorData errorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
			if (errorData)
			{
				// The second prompt lists No before Yes, the reverse of the first prompt.
				UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(errorData.deleteSaveDoubleCheck.title.GetLocalizedString(), errorData.deleteSaveDoubleCheck.description.GetLocalizedString(),
					new PromptButtonAction(errorData.ui_no.GetLocalizedString(), () => { }),
					new PromptButtonAction(errorData.ui_yes.GetLocalizedString(), () => 
					{
						// The selector is refreshed only in the completion callback, after the
						// delete finishes.
						SaveGameManager.Instance.DeleteSlot(saveSlot, () => 
						{
							if (saveSlotSelector)
							{
								saveSlotSelector.Refresh();
							}
						});
					}));
			}
		}
	}

	private void OnButtonClicked()
	{
		onPressed?.Invoke(saveSlot, slotInfo);
	}

	public void SetSaveSlot(UISaveSlotSelector saveSlotSelector, int saveSlot, SaveSlotInfoData slotInfo)
	{
		this.saveSlot = saveSlot;
		this.slotInfo = slotInfo;
		this.saveSlotSelector = saveSlotSelector;

		if (worldText)
		{
			// The slot number is passed as the localized string's argument.
			worldText.text = worldLocText.GetLocalizedString(saveSlot);
		}

		if (slotInfo != null)
		{
			if (dateText)
			{
				dateText.text = slotInfo.dateTime;
			}
		}

        // Released before any new texture is built, including when the new slot has no image data.
        if (smallTexture)
        {
            Destroy(smallTexture);
            smallTexture = null;
        }
        if (slotInfo != null && slotInfo.smallImageData != null && slotInfo.smallImageData.Length > 0)
        {
	        try
	        {
		        // The data is the save's screenshot as the gameplay camera takes it: raw 256x256
		        // RGB24 pixels, 196608 bytes. A load error is logged and leaves the image as it was.
		        smallTexture = new Texture2D(256,256, TextureFormat.RGB24, false);
                smallTexture.LoadRawTextureData(slotInfo.smallImageData);
		        smallTexture.Apply();
		        if (loadImage)
		        {
			        loadImage.texture = smallTexture;
		        }
	        }
	        catch (Exception e)
	        {
		        Debug.LogError($"{e}");
	        }
        }
	}

	public void SetNavigation(Selectable up, Selectable down)
	{
		// Update selectable
		if (button)
		{
			// Navigation is a struct, so it is copied, changed and assigned back; assigning to a
			// field of button.navigation directly would not compile.
			var nav = button.navigation;
			nav.selectOnUp = up;
			nav.selectOnDown = down;
			button.navigation = nav;
		}
		// Both buttons get the same up and down targets, so vertical movement from the delete
		// button also reaches the neighbouring rows.
		if (deleteButton)
		{
			var nav = deleteButton.navigation;
			nav.selectOnUp = up;
			nav.selectOnDown = down;
			deleteButton.navigation = nav;
		}
	}

	public Selectable GetSelectable()
	{
		return button;
	}
}
