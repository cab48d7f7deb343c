/*
 * Fills the fishing book stats page once on Awake from the first fishing mission. It shows a
 * localized found count built from the caught and catchable counts as "a / b", and the total
 * caught. With no mission, all three values stay zero.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;

[DisallowMultipleComponent]
public class UIPlayerBasedFishingBookStatsPage : MonoBehaviour
{
	[SerializeField] TextMeshProUGUI fishFoundCountText;
	[SerializeField] TextMeshProUGUI totalFishCaughtText;
	[SerializeField] LocalizedString fishFoundCountTextLocalized;

    void Awake() {
		int fishCaughted = 0;
		int catchableCount = 0;
		int totalFishCaughted = 0;

		WorldMissionFishing worldMissionFishing = UnitySingleton<WorldMissionManager>.Instance.GetFirstMissionByType<WorldMissionFishing>();

		if (worldMissionFishing) {
			worldMissionFishing.GetFishStats(out fishCaughted, out catchableCount, out totalFishCaughted);
		}

		if (fishFoundCountText) {
			fishFoundCountText.text = fishFoundCountTextLocalized.GetLocalizedString(fishCaughted.ToString() + " / " + catchableCount.ToString());
		}

		if (totalFishCaughtText) {
			totalFishCaughtText.text = totalFishCaughted.ToString();
		}
	}
}
