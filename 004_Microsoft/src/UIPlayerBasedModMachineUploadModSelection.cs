/*
 * Cycles through a list of strings with left and right buttons. Set stores a non-empty list,
 * clamps the starting index and shows the title and current entry. Clicks from the sibling
 * UIButtonSelection, wired in Awake, step the index with wraparound, refresh the text and report
 * the new index through the stored callback.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(UIButtonSelection))]
public class UIPlayerBasedModMachineUploadModSelection : UIElement
{
	private Action<int> onChanged;

	[SerializeField]
	private TMPro.TextMeshProUGUI titleText;

	[SerializeField]
	private TMPro.TextMeshProUGUI selectionText;

	private string[] selection;

	private int currentIndex;

	protected override void Awake()
	{
		base.Awake();
		UIButtonSelection uIButtonSelection = GetComponent<UIButtonSelection>();
		uIButtonSelection.onLeftButtonClicked += OnLeftButtonClicked;
		uIButtonSelection.onRightButtonClicked += OnRightButtonClicked;
	}

	public void Set(string title, int currentIndex, string[] selection, Action<int> onChanged)
	{
		// A null or empty list leaves every earlier value in place, including the previous
		// callback and list.
		if (selection != null && selection.Length != 0)
		{
			this.onChanged = onChanged;
			this.selection = selection;
			// An out-of-range start is pulled to the nearest end, e.g. index 7 with 3 entries
			// becomes 2.
			this.currentIndex = Mathf.Clamp(currentIndex, 0, selection.Length - 1);
			if (titleText)
			{
				titleText.text = title;
			}
			if (selectionText)
			{
				selectionText.text = selection[this.currentIndex];
			}
		}
	}

	private void OnLeftButtonClicked()
	{
		currentIndex--;
		if (currentIndex < 0)
		{
			// Stepping left from the first entry wraps to the last, e.g. index 0 of 3 becomes 2.
			currentIndex = selection.Length - 1;
		}
		OnChanged();
	}

	private void OnRightButtonClicked()
	{
		currentIndex++;
		if (currentIndex >= selection.Length)
		{
			currentIndex = 0;
		}
		OnChanged();
	}

	private void OnChanged()
	{
		if (selectionText)
		{
			selectionText.text = selection[currentIndex];
		}
		onChanged?.Invoke(currentIndex);
	}
}
