/*
 * Builds a paged book UI from spreads of left and right page prefabs. Start instantiates the front
 * pages, then middle pages from the virtual hook and the onCreateMiddlePages callback, then the
 * back pages, so list order is reading order. Every page starts inactive, and ShowPage activates
 * only the current spread. Show and Hide toggle the cursor and play book sounds. The hide prompt
 * is rebuilt with input glyphs whenever the book opens or the active controller changes.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

/// <summary>
/// Prefab pair for one spread; either side may be left empty.
/// </summary>
[Serializable]
public class UIBookData {
    public GameObject leftPagePrefab;
    public GameObject rightPagePrefab;
}

[Serializable]
public class UIBookDataInstance {
    public GameObject leftPageInstance;
    public GameObject rightPageInstance;
}


public class UIPlayerBasedBookCanvas : UIPlayerBasedCanvas
{
	public delegate void CreateMiddlePagesCallback(UIPlayerBasedBookCanvas bookCanvas, List<UIBookDataInstance> pages);
	/// <summary>
	/// Listeners must subscribe before Start runs, because Start invokes this once while building
	/// the pages.
	/// </summary>
	public CreateMiddlePagesCallback onCreateMiddlePages;

	[Header("Sounds")]
	[SerializeField, EventRef] string openBookSound = "event:/UI/UI_Book_Open";
	[SerializeField, EventRef] string closeBookSound = "event:/UI/UI_Book_Close";
	[SerializeField, EventRef] string previousPageSound = "event:/UI/UI_Book_PageTurn_Previous";
	[SerializeField, EventRef] string nextPageSound = "event:/UI/UI_Book_PageTurn_Next";

	[Header("Settings")]
	[SerializeField] UIBookData[] frontPages;
	[SerializeField] UIBookData[] backPages;
	[SerializeField] Transform pagesContent;
	[SerializeField] Button previousPageButton;
	[SerializeField] Button nextPageButton;
	[SerializeField] TextMeshProUGUI hideBookPrompt;
	[SerializeField] LocalizedString hideBookPromptText;

	List<UIBookDataInstance> pages = new List<UIBookDataInstance>();
	int activePageIndex = 0;

	protected override void Start() {
		base.Start();

		AddPages(pages, frontPages);
		AddMiddlePages(pages);
		onCreateMiddlePages?.Invoke(this, pages);
		AddPages(pages, backPages);

		if (nextPageButton) {
			nextPageButton.onClick.AddListener(() => {
				NextPage();
			});
		}

		if (previousPageButton) {
			previousPageButton.onClick.AddListener(() => {
				PreviousPage();
			});
		}

		// With no pages, ShowPage(0) only disables both buttons.
		ShowPage(0);
    }

	public override void Show() {
		base.Show();
		SetCursorVisible(true);

		if (!string.IsNullOrEmpty(openBookSound)) {
			RuntimeManager.PlayOneShot(openBookSound, Vector3.zero);
		}

		UpdateBookPromptText();
	}

	public override void Hide() {
        base.Hide();
		SetCursorVisible(false);

		if (!string.IsNullOrEmpty(closeBookSound)) {
			RuntimeManager.PlayOneShot(closeBookSound, Vector3.zero);
		}
	}

    protected override void OnLastActiveControllerChanged(Controller controller) {
        base.OnLastActiveControllerChanged(controller);
		UpdateBookPromptText();
    }

    void NextPage() {
		ShowPage(activePageIndex + 1);

		if (!string.IsNullOrEmpty(nextPageSound)) {
			RuntimeManager.PlayOneShot(nextPageSound, Vector3.zero);
		}
	}

	void PreviousPage() {
		ShowPage(activePageIndex - 1);

		if (!string.IsNullOrEmpty(previousPageSound)) {
			RuntimeManager.PlayOneShot(previousPageSound, Vector3.zero);
		}
	}

	void UpdateBookPromptText() {
		if (hideBookPrompt) {
			TMP_SpriteAsset glyphSprite;
			hideBookPrompt.text = InputGlyphs.ReplaceActionTextWithGlypths(hideBookPromptText.GetLocalizedString(), GetRewiredPlayer(), out glyphSprite);

			if (glyphSprite) {
				hideBookPrompt.spriteAsset = glyphSprite;
			}
		}
	}

	void ShowPage(int pageIndex) {
		if (nextPageButton) {
			// Button states follow the requested index even when it is out of range; e.g. with 3
			// spreads, index 2 disables next (3 < 3 fails) and enables previous.
			nextPageButton.interactable = (pageIndex + 1 < pages.Count);
		}

		if (previousPageButton) {
			previousPageButton.interactable = (pageIndex - 1 >= 0);
		}

		// An out-of-range index leaves the current spread shown and activePageIndex unchanged.
		if (pageIndex < 0 || pageIndex >= pages.Count) {
			return;
		}

		// Deactivates the current spread first, so only one spread is active at a time; null sides
		// are skipped.
		UIBookDataInstance pageData = pages[activePageIndex];

		if (pageData.leftPageInstance) {
			pageData.leftPageInstance.SetActive(false);
		}

		if (pageData.rightPageInstance) {
			pageData.rightPageInstance.SetActive(false);
		}

		activePageIndex = pageIndex;
		pageData = pages[activePageIndex];

		if (pageData.leftPageInstance) {
			pageData.leftPageInstance.SetActive(true);
		}

		if (pageData.rightPageInstance) {
			pageData.rightPageInstance.SetActive(true);
		}
	}

	protected virtual void AddMiddlePages(List<UIBookDataInstance> pages) {
	}

	protected virtual void AddPages(List<UIBookDataInstance> pages, UIBookData[] pagesData) {
		// A null array adds nothing; a missing prefab leaves that side of the spread null.
		if (pagesData != null) {
			for (int i = 0; i < pagesData.Length; ++i) {
				UIBookData pageData = pagesData[i];
				UIBookDataInstance bookDataInstance = new UIBookDataInstance();

				if (pageData.leftPagePrefab) {
					bookDataInstance.leftPageInstance = CreatePage(pageData.leftPagePrefab);
				}

				if (pageData.rightPagePrefab) {
					bookDataInstance.rightPageInstance = CreatePage(pageData.rightPagePrefab);
				}
				pages.Add(bookDataInstance);
			}
		}
	}

	public GameObject CreatePage(GameObject prefab) {
        // Parented under pagesContent without keeping world position, and deactivated so that only
        // ShowPage reveals it.
        GameObject instance = Instantiate(prefab, pagesContent, false);
        instance.SetActive(false);
		return instance;
    }
}
