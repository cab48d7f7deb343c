/*
 * Builds a grid of map buttons, one per non-null scene data entry; pressing one hands that map to
 * the owning canvas and closes this panel. Show stores the canvas, shows the panel and then
 * rebuilds the options. The rebuild destroys the old tiles, instantiates new ones into the grid,
 * wires explicit controller navigation with the back button as the target above the top row and
 * below the bottom row, and selects the first tile. The back button and a map choice both go
 * through ReturnBack, which hides this panel and re-shows the canvas.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class UIPlayerBasedOfficalModeArcadeMachineMapSelect : UIPlayerBasedElement
{
	[SerializeField]
	private UIPlayerBasedOfficalModeArcadeMachineMapSelectOption selectOptionPrefab;

	[SerializeField]
	private RectTransform content;

	[SerializeField]
	private Button backButton;

	/// <summary>
	/// Tiles in creation order; an index maps to a grid cell through the layout's constraint count.
	/// </summary>
	private List<UIPlayerBasedOfficalModeArcadeMachineMapSelectOption> selectOptions = new List<UIPlayerBasedOfficalModeArcadeMachineMapSelectOption>();

	private UIPlayerBasedOfficalModeArcadeMachineCanvas officalModeCanvas;

	protected override void Awake()
	{
		base.Awake();
		if (backButton)
		{
			backButton.onClick.AddListener(OnBackButtonClicked);
		}
	}

	private void OnBackButtonClicked()
	{
		ReturnBack();
	}

	public void Show(UIPlayerBasedOfficalModeArcadeMachineCanvas officalModeCanvas, ArcadeOfficalModeSceneData[] sceneDatas)
	{
		this.officalModeCanvas = officalModeCanvas;
		Show();
		PopulateOptions(sceneDatas);
	}

	private void PopulateOptions(ArcadeOfficalModeSceneData[] sceneDatas)
	{
		ClearOptions();
		foreach (ArcadeOfficalModeSceneData sceneData in sceneDatas)
		{
			if (sceneData != null)
			{
				UIPlayerBasedOfficalModeArcadeMachineMapSelectOption uIPlayerBasedOfficalModeArcadeMachineMapSelectOption = Object.Instantiate(selectOptionPrefab, content, false);
				if (uIPlayerBasedOfficalModeArcadeMachineMapSelectOption)
				{
					uIPlayerBasedOfficalModeArcadeMachineMapSelectOption.Set(sceneData.GetMapDisplayName(), sceneData.GetPreviewTextureReference());
					// The tile passes itself as the event argument, which is ignored here. The
					// lambda captures the foreach variable, which is a fresh variable per
					// iteration, so each tile reports its own map.
					uIPlayerBasedOfficalModeArcadeMachineMapSelectOption.onButtonPressed += delegate
					{
						OnMapSelected(sceneData);
					};
					selectOptions.Add(uIPlayerBasedOfficalModeArcadeMachineMapSelectOption);
				}
			}
		}
		GridLayoutGroup gridLayoutGroup = content.GetComponent<GridLayoutGroup>();
		if (gridLayoutGroup)
		{
			// The code treats constraintCount as the number of columns per row.
			int constraintCount = gridLayoutGroup.constraintCount;
			for (int j = 0; j < selectOptions.Count; j++)
			{
				// Only first-column and last-column tiles get navigation here. For example, with 2
				// columns, j=3 is column 1, the last column: left goes to 2, up goes to 1, and
				// down goes to 5, which does not exist.
				int column = j % constraintCount;
				Button button = null;
				Button rightButton = null;
				Button leftButton = null;
				Button upButton = null;
				Button downButton = null;
				if (column == 0)
				{
					button = GetOption(j)?.GetButton();
					rightButton = GetOption(j + 1)?.GetButton();
					upButton = GetOption(j - constraintCount)?.GetButton();
					downButton = GetOption(j + constraintCount)?.GetButton();
				}
				else if (column == constraintCount - 1)
				{
					button = GetOption(j)?.GetButton();
					leftButton = GetOption(j - 1)?.GetButton();
					upButton = GetOption(j - constraintCount)?.GetButton();
					downButton = GetOption(j + constraintCount)?.GetButton();
				}
				// A missing neighbour above or below, in the top or bottom row, falls back to the
				// back button.
				if (!upButton)
				{
					upButton = backButton;
				}
				if (!downButton)
				{
					downButton = backButton;
				}
				if (button)
				{
					Navigation navigation = button.navigation;
					navigation.mode = Navigation.Mode.Explicit;
					navigation.selectOnLeft = leftButton;
					navigation.selectOnRight = rightButton;
					navigation.selectOnUp = upButton;
					navigation.selectOnDown = downButton;
					button.navigation = navigation;
				}
			}
		}
		if (backButton)
		{
			Navigation backNavigation = backButton.navigation;
			backNavigation.mode = Navigation.Mode.Explicit;
			backNavigation.selectOnLeft = null;
			backNavigation.selectOnRight = null;
			// The back button's up goes to the last tile and its down goes to the first, which
			// closes the vertical loop through the grid.
			backNavigation.selectOnUp = GetOption(selectOptions.Count - 1)?.GetButton();
			backNavigation.selectOnDown = GetOption(0)?.GetButton();
			backButton.navigation = backNavigation;
		}
		// Focus is forced onto the first tile. With no tiles it falls back to the back button.
		UIPlayerBasedOfficalModeArcadeMachineMapSelectOption option = GetOption(0);
		if (option && option.GetButton())
		{
			SetFirstSelected(option.GetButton().gameObject, bForceSelected: true);
		}
		else if (backButton)
		{
			SetFirstSelected(backButton.gameObject, bForceSelected: true);
		}
	}

	/// <summary>
	/// Returns null for out-of-range indices, so the edge lookups above resolve to null through ?.
	/// instead of throwing.
	/// </summary>
	private UIPlayerBasedOfficalModeArcadeMachineMapSelectOption GetOption(int index)
	{
		if (index < 0 || index >= selectOptions.Count)
		{
			return null;
		}
		return selectOptions[index];
	}

	private void ClearOptions()
	{
		foreach (UIPlayerBasedOfficalModeArcadeMachineMapSelectOption selectOption in selectOptions)
		{
			// The old tiles' GameObjects are destroyed before the list is emptied and refilled.
			Object.Destroy(selectOption.gameObject);
		}
		selectOptions.Clear();
	}

	private void OnMapSelected(ArcadeOfficalModeSceneData sceneData)
	{
		if (officalModeCanvas)
		{
			officalModeCanvas.SetSelectedMap(sceneData);
		}
		ReturnBack();
	}

	private void ReturnBack()
	{
		Hide();
		if (officalModeCanvas)
		{
			// The canvas is hidden and shown again so its Show logic runs once more after the map
			// choice.
			officalModeCanvas.Hide();
			officalModeCanvas.Show();
		}
	}
}
