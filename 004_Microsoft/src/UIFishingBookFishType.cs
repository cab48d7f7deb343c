/*
 * Fills one fishing book entry for a catchable fish from its rarity colors and caught data.
 * Uncaught fish show a black icon and ??? texts. Caught fish show their name and catch count, and
 * the value text is filled once an addressable prefab loads and its money bag is read. The loaded
 * reference is kept so OnDestroy can release it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

public class UIFishingBookFishType : UIPlayerBasedElement
{
	[SerializeField] Image backgroundRareImage;
	[SerializeField] Image forgroundRareImage;
	[SerializeField] Image fishIconImage;
	[SerializeField] TextMeshProUGUI fishNameText;
	[SerializeField] TextMeshProUGUI caughtTimesText;
	[SerializeField] TextMeshProUGUI valueText;
	[SerializeField] FishRarityDataScriptableObject rarityDataScriptableObject;

	[SerializeField] LocalizedString caughtLocText;
	[SerializeField] LocalizedString valueLocText;
	UnityEngine.AddressableAssets.AssetReference assetReference;
	private bool bSet = false;

	void OnDestroy() {
		if (assetReference != null) {
			AddressablesManager.ReleaseAssetAsync_Fix(assetReference);
		}
	}

    public void Set(FishCatchableScriptableObject catchableScriptableObject, FishingCaughtData fishingCaughtData) {
		// Set applies only once per instance; later calls are ignored, even with newer caught
		// data.
		if (bSet) {
			return;
		}

		// Null data and a zero count both count as not caught.
		bool bCaught = fishingCaughtData != null && fishingCaughtData.caughtCount > 0;
		bSet = true;
		FishRarityData fishRarityData = rarityDataScriptableObject.GetFishRarityData(catchableScriptableObject.GetRarity());

		if (fishRarityData != null) {
			if (backgroundRareImage) {
				backgroundRareImage.color = fishRarityData.backgroundUIColor;
			}

			if (forgroundRareImage) {
				forgroundRareImage.color = fishRarityData.forgroundUIColor;
			}

			if (fishIconImage) {
				fishIconImage.sprite = catchableScriptableObject.GetIcon();

				// Fill it in black if we dont caught the fish.
				if (!bCaught) {
					fishIconImage.color = Color.black;
				}
			}	

			if (fishNameText) {
				if (bCaught) {
					fishNameText.text = catchableScriptableObject.GetFishTitle();
				}
				else {
					fishNameText.text = "???";
				}
			}

			if (caughtTimesText) {
				if (bCaught) {
					caughtTimesText.text = caughtLocText.GetLocalizedString(fishingCaughtData.caughtCount);
				}
				else {
					caughtTimesText.text = "???";
				}
			}

			if (bCaught) {
				assetReference = catchableScriptableObject.GetDynamicPrefab();

				// The value text is set only if the loaded object is a GameObject with a MoneyBag;
				// otherwise it keeps its prefab text.
				AddressablesManager.LoadAssetAsync_Fix(assetReference, x => {
					if (valueText) {
						GameObject dynamicPrefab = x as GameObject;

						if (dynamicPrefab) {
							MoneyBag moneyBag = dynamicPrefab.GetComponent<MoneyBag>();

							if (moneyBag) {
								valueText.text = valueLocText.GetLocalizedString(moneyBag.GetMoneyRaw());
							}
						}
					}
				});	
			}
			else if (valueText) {
				valueText.text = "???";
			}
		}
		else {
			// With no rarity data, nothing on the entry is changed.
			Debug.LogError("No rarity data for " + catchableScriptableObject.name);
		}
	}
}
