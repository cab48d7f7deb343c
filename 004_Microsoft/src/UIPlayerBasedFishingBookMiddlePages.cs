/*
 * Adds fish entry spreads to the book canvas on the same object. Awake subscribes to the canvas's
 * middle-pages callback. When the callback fires, each displayable fishing area, taken once, gets
 * one or more spreads listing its sorted catchables. Each entry is filled from the first fishing
 * mission's caught data, and an area's first spread puts the area header on its left page.
 */
using System;
using TMPro;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Localization;

public class UIPlayerBasedFishingBookMiddlePages : MonoBehaviour
{
	[SerializeField] UIFishingBookFishType fishTypePrefab;
	[SerializeField] UIFishingBookFishAreaPage pagePrefab;
	[SerializeField] int leftPageMaxTypes = 4;
	[SerializeField] int rightPageMaxTypes = 6;
	[SerializeField] FishCatchableRarity[] ignoreRaritys;

	void Awake() {
		// Subscribing in Awake comes before the canvas's Start, which is when the callback fires.
		UIPlayerBasedBookCanvas bookCanvas = GetComponent<UIPlayerBasedBookCanvas>();

		if (bookCanvas) {
			bookCanvas.onCreateMiddlePages += OnCreateMiddlePages;
		}
	}

	void OnCreateMiddlePages(UIPlayerBasedBookCanvas bookCanvas, List<UIBookDataInstance> pages) {
		if (!fishTypePrefab) {
			return;
		}

		if (!pagePrefab) {
			return;
		}

		FishAreaScriptableObject[] fishingAreas = UnitySingleton<FishingSystem>.Instance.GetAllFishingArea();
		List<FishAreaScriptableObject> addedAreas = new List<FishAreaScriptableObject>();

		for (int i = 0; i < fishingAreas.Length; ++i) {
			FishAreaScriptableObject fishingArea = fishingAreas[i];

			if (!fishingArea || !fishingArea.ShouldDisplayInFishingBook()) {
				continue;
			}

			// Skip adding a area if its already added to our UI.
			if (addedAreas.Contains(fishingArea)) {
				continue;
			}

			addedAreas.Add(fishingArea);
			CreateFishAreaFishTypes(fishingArea, bookCanvas, pages);
		}
	}

	void CreateFishAreaFishTypes(FishAreaScriptableObject fishAreaScriptableObject, UIPlayerBasedBookCanvas bookCanvas, List<UIBookDataInstance> pages) {
		FishCatchableScriptableObject[] catchablesSorted = fishAreaScriptableObject.GetSortedCatchables(true, ignoreRaritys);

		// An area with no catchables after the rarity filter gets no spread at all.
		if (catchablesSorted.Length > 0) {
			WorldMissionFishing worldMissionFishing = UnitySingleton<WorldMissionManager>.Instance.GetFirstMissionByType<WorldMissionFishing>();
			AddFishesToBook(0, worldMissionFishing, fishAreaScriptableObject, catchablesSorted, bookCanvas, pages);
		}
	}

	/// <summary>
	/// Builds one spread per call and recurses for the rest. Continuation spreads leave the left
	/// header empty and use the right-page cap for both sides. With caps 4 and 6 and 15 catchables,
	/// the first spread takes 0-3 on the left and 4-9 on the right; the second takes 10-14 on the
	/// left (cap 6) and leaves its right page empty.
	/// </summary>
	void AddFishesToBook(int startIndex, WorldMissionFishing worldMissionFishing, FishAreaScriptableObject fishAreaScriptableObject, FishCatchableScriptableObject[] catchablesSorted, UIPlayerBasedBookCanvas bookCanvas, List<UIBookDataInstance> pages, bool bShowFishAreaOnLeftPage = true) {
		int leftMaxTypes = leftPageMaxTypes;
		int rightMaxTypes = rightPageMaxTypes;

		UIBookDataInstance bookDataInstance = new UIBookDataInstance();
		bookDataInstance.leftPageInstance = bookCanvas.CreatePage(pagePrefab.gameObject);
		bookDataInstance.rightPageInstance = bookCanvas.CreatePage(pagePrefab.gameObject);

		UIFishingBookFishAreaPage leftPageComponent = bookDataInstance.leftPageInstance.GetComponent<UIFishingBookFishAreaPage>();
		UIFishingBookFishAreaPage rightPageComponent = bookDataInstance.rightPageInstance.GetComponent<UIFishingBookFishAreaPage>();

		if (bShowFishAreaOnLeftPage) {
			leftPageComponent.SetFishArea(fishAreaScriptableObject);
		}
		else {
			leftPageComponent.SetFishArea(null);
			// We use the right max types because the left page is the fish area page right now
			// So we give us more space.
			leftMaxTypes = rightMaxTypes;
		}
		rightPageComponent.SetFishArea(null);

		// Handles the left page
		int currentIndex = startIndex;
		int canSpawnRemainingCatchables = catchablesSorted.Length - startIndex;
		// Caps the page at the remaining count; e.g. a start of 10 with 15 items and a cap of 6
		// gives 15.
		int maxSpawnables = startIndex + (canSpawnRemainingCatchables > leftMaxTypes ? leftMaxTypes : canSpawnRemainingCatchables);

		// currentIndex carries on into the right-page loop, so entries continue without gaps.
		for (; currentIndex < maxSpawnables; currentIndex++) {
			GameObject instance = leftPageComponent.CreateUI(fishTypePrefab.gameObject);

			if (instance) {
				UIFishingBookFishType fishType = instance.GetComponent<UIFishingBookFishType>();

				if (fishType) {
					fishType.Set(catchablesSorted[currentIndex], worldMissionFishing.GetCaughtData(catchablesSorted[currentIndex].GetAssetid()));
				}
			}
		}

		startIndex = maxSpawnables;

		// Handles the right page
        canSpawnRemainingCatchables = catchablesSorted.Length - startIndex;
        maxSpawnables = startIndex + (canSpawnRemainingCatchables > rightMaxTypes ? rightMaxTypes : canSpawnRemainingCatchables);

		for (; currentIndex < maxSpawnables; currentIndex++) {
			GameObject instance = rightPageComponent.CreateUI(fishTypePrefab.gameObject);

			if (instance) {
				UIFishingBookFishType fishType = instance.GetComponent<UIFishingBookFishType>();

				if (fishType) {
					fishType.Set(catchablesSorted[currentIndex], worldMissionFishing.GetCaughtData(catchablesSorted[currentIndex].GetAssetid()));
				}
			}
		}

		// The spread is added after both pages are filled, so continuation spreads follow it in
		// the list.
		pages.Add(bookDataInstance);

		startIndex = maxSpawnables;

		canSpawnRemainingCatchables = catchablesSorted.Length - startIndex;

		// Recursion stops once every catchable is placed; each call places at least one entry
		// while the caps are positive.
		if (canSpawnRemainingCatchables > 0) {
			AddFishesToBook(startIndex, worldMissionFishing, fishAreaScriptableObject, catchablesSorted, bookCanvas, pages, false);
		}
	}
}
