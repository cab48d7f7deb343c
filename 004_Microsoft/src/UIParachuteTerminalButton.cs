/*
 * One button for a parachute terminal area. SetParachuteArea detaches from the old area, then
 * subscribes to the new one and shows its availability and mission icon. The button stays hidden
 * until the area's background sprite loads through Addressables. Clicks raise onButtonClicked with
 * the area and player only when both are set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;


public class UIParachuteTerminalButton : UIElement
{
	public Action<ParachuteTerminalArea, PlayerController> onButtonClicked;

	[SerializeField] GameObject missionIconGameObject;
	[SerializeField] Button button;
	[SerializeField] Image backgroundImage;
    [SerializeField] TextMeshProUGUI buttonText;
    [SerializeField] LocalizedString unavaliableText;

	PlayerController playerController;
	ParachuteTerminalArea parachuteArea;
	AsyncOperationHandle<Sprite> handle;

	protected override void Awake() {
        base.Awake();

        button.onClick.AddListener(OnButtonClicked);
    }

    public void SetParachuteArea(PlayerController playerController, ParachuteTerminalArea parachuteArea) {
		this.playerController = playerController;
        // This must run before the field is overwritten. Unload unsubscribes and releases for
        // whatever area the field still holds, so swapping the two lines would leave the old
        // area's event subscribed.
        Unload();
		this.parachuteArea = parachuteArea;
		Load();
	}

	void OnDestroy() {
		Unload();
	}

	void Load() {
		if (!parachuteArea) {
			return;
		}

		parachuteArea.onAvaliableChanged += OnAvaliableChanged;
		ParachuteTerminalAreaData areaData = parachuteArea.GetAreaData();

		// Applies the current availability now; later changes arrive through the event.
		OnAvaliableChanged(parachuteArea, parachuteArea.IsAvaliable());

		bool bHasMissionRequirements = areaData.showMissionIconRequirements.IsRequirementsMetAndHasRequirements();
		missionIconGameObject.SetActive(bHasMissionRequirements);

		// The button stays hidden until the sprite load succeeds, so a failed load leaves it
		// hidden.
		Hide();

		if (handle.IsValid()) {
			Addressables.Release(handle);
		}

		handle = Addressables.LoadAssetAsync<Sprite>(areaData.areaBackground);

		handle.Completed += x => {
			if (x.Status == AsyncOperationStatus.Succeeded) {
				if (backgroundImage) {
					backgroundImage.sprite = x.Result;
				}

				// The load may finish after this component is destroyed; Unity's overloaded checks
				// then skip Show.
				if (this && gameObject) {
					Show();
				}
			}
		};
	}

	void Unload() {
		if (!parachuteArea) {
			return;
		}

		parachuteArea.onAvaliableChanged -= OnAvaliableChanged;
		
		if (handle.IsValid()) {
			Addressables.Release(handle);
		}

		parachuteArea = null;
	}

    void OnAvaliableChanged(ParachuteTerminalArea terminalArea, bool bAvaliable) {
        if (bAvaliable) {
			button.interactable = true;
            buttonText.text = terminalArea.GetAreaData().titleText.GetLocalizedString();
        }
        else {
			button.interactable = false;
			buttonText.text = unavaliableText.GetLocalizedString();
        }
    }

    void OnButtonClicked() {
        if (playerController && parachuteArea) {
            onButtonClicked?.Invoke(parachuteArea, playerController);
        }
    }

    public Button GetButton() {
        return button;
    }
}
