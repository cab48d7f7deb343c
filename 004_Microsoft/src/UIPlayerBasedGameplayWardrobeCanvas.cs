/*
 * Runs one player's wardrobe screen: a grid of clothing icons for the current category, category
 * tabs that can be cycled by buttons or shoulder inputs, and a rotatable preview of the player.
 * Show(Wardrobe) stores the wardrobe, shows the canvas and cursor and turns gameplay input off,
 * and Hide undoes this and destroys the icons. Each SetSelection call destroys the old icons,
 * builds new ones from the wardrobe's list, wires explicit gamepad navigation between them and the
 * Apply, Back and random buttons, then pads the grid with empty slots. Clicking an icon hands its
 * clothing reference to the wardrobe's TryOn.
 */
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class UIPlayerBasedGameplayWardrobeCanvas : UIPlayerBasedCanvas
{
	[SerializeField]
	private UIClothingIcon uiClothingIconPrefab;

	[SerializeField]
	private GameObject uiEmptyClothingIconPrefab;

	[SerializeField]
	private Transform content;

	[SerializeField]
	private GridLayoutGroup gridLayout;

	[SerializeField]
	private RawImage playerImage;

	[SerializeField]
	private Button rndButton;

	[SerializeField]
	private Button applyButton;

	[SerializeField]
	private Button backButton;

	[SerializeField]
	private Button lbButton;

	[SerializeField]
	private Button rbButton;

	[SerializeField]
	private Button[] tabButtons;

	private const float RotatePlayer = 5f;

	/// <summary>
	/// The grid is padded with empty icons until it holds at least this many entries.
	/// </summary>
	[SerializeField]
	private int minIconSlots = 12;

	private List<GameObject> clothingIconInstances = new List<GameObject>();

	/// <summary>
	/// Current category; its byte value minus one is the index of the highlighted tab.
	/// </summary>
	private ClothingSelectionType selectionType;

	private Wardrobe wardrobe;

	private PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);

	private List<RaycastResult> results = new List<RaycastResult>();

	protected override void Awake()
	{
		base.Awake();
		if (lbButton != null)
		{
			// Plays the submit sound, then moves to the previous category; OnLBPressed reaches
			// this same path through OnSubmit.
			lbButton.onClick.AddListener(delegate
			{
				UIButtonSound buttonSound = lbButton.GetComponent<UIButtonSound>();
				if (buttonSound != null)
				{
					buttonSound.PlaySubmit();
				}
				PreviousSelection();
			});
		}
		if (rbButton != null)
		{
			rbButton.onClick.AddListener(delegate
			{
				UIButtonSound buttonSound = rbButton.GetComponent<UIButtonSound>();
				if (buttonSound != null)
				{
					buttonSound.PlaySubmit();
				}
				NextSelection();
			});
		}
	}

	private IEnumerator Co_SetSelection()
	{
		// Waits one frame, so every Show ends up on the hat category a frame after the canvas
		// appears.
		yield return null;
		SetSelection(ClothingSelectionType.Hat);
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		SaveGameManager.onApplySettings += OnApplySettings;
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		SaveGameManager.onApplySettings -= OnApplySettings;
	}

	private void OnApplySettings()
	{
		Refresh();
	}

	public void Show(Wardrobe wardrobe)
	{
		// The wardrobe is replaced even when the canvas is already showing, but the cursor and
		// input are only switched on the first call.
		this.wardrobe = wardrobe;
		if (IsShowing())
		{
			return;
		}
		// Show() reads this.wardrobe for the preview texture, so the field must be set before this
		// call.
		Show();
		SetCursorVisible(bVisible: true);
		SetGameplayInputEnabled(bEnabled: false);
	}

	public override void Show()
	{
		base.Show();
		StartCoroutine(Co_SetSelection());
		AddLBPressedCallback(OnLBPressed);
		AddRBPressedCallback(OnRBPressed);
		// Syncs shoulder button visibility with the current controller type as the screen opens.
		OnActiveControllerTypeChanged(GetActiveControllerType());
		if (playerImage != null && wardrobe != null)
		{
			playerImage.texture = wardrobe.GetPlayerRenderTexture();
		}
	}

	private void Refresh()
	{
		SetSelection(selectionType);
	}

	protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
	{
		base.OnLastActiveControllerChanged(controllerType, controller);
		OnActiveControllerTypeChanged(controllerType);
	}

	private void OnActiveControllerTypeChanged(ControllerType controllerType)
	{
		// Shoulder buttons are shown only for Joystick; Custom and every other type hide them.
		if (controllerType == ControllerType.Joystick)
		{
			if (lbButton != null)
			{
				lbButton.gameObject.SetActive(true);
			}
			if (rbButton != null)
			{
				rbButton.gameObject.SetActive(true);
			}
		}
		else
		{
			if (lbButton != null)
			{
				lbButton.gameObject.SetActive(false);
			}
			if (rbButton != null)
			{
				rbButton.gameObject.SetActive(false);
			}
		}
	}

	private void OnRBPressed()
	{
		if (rbButton != null)
		{
			// Submitting the button raises its onClick, so the sound and category change from the
			// listener set up in Awake run.
			rbButton.OnSubmit(null);
		}
	}

	private void OnLBPressed()
	{
		if (lbButton != null)
		{
			lbButton.OnSubmit(null);
		}
	}

	public override void Hide()
	{
		// Only acts while showing, so a second Hide does not remove callbacks or re-enable input a
		// second time.
		if (IsShowing())
		{
			DestroyAllIcons();
			RemoveLBPressedCallback(OnLBPressed);
			RemoveRBPressedCallback(OnRBPressed);
			base.Hide();
			SetCursorVisible(bVisible: false);
			SetGameplayInputEnabled(bEnabled: true);
		}
	}

	public void Apply()
	{
		wardrobe?.Apply();
	}

	public void Back()
	{
		wardrobe?.Back();
	}

	private void Update()
	{
		Player rewiredPlayer = GetRewiredPlayer();
		if (rewiredPlayer == null)
		{
			return;
		}
		float rotationDelta;
		// With mouse and keyboard, rotation happens only while the left button is held over the
		// player image.
		if (GetActiveControllerType() != ControllerType.Joystick)
		{
			bool isOverPlayerImage = false;
			if (Input.GetMouseButton(0) && playerImage != null)
			{
				eventDataCurrentPosition.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
				results.Clear();
				EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
				// Checks every hit rather than just the first, so UI drawn over the image still
				// counts as being over it.
				for (int i = 0; i < results.Count; i++)
				{
					if (results[i].gameObject == playerImage.gameObject)
					{
						isOverPlayerImage = true;
					}
				}
			}
			if (!isOverPlayerImage)
			{
				return;
			}
			// Mouse delta is scaled by 10 before the shared RotatePlayer factor: a reading of 0.3
			// adds 0.3 × 10 × 5 = 15 to the target rotation, while a gamepad reading of 0.3 adds
			// 1.5.
			rotationDelta = rewiredPlayer.GetAxisRelative("LookDeltaX", 50f) * 10f;
		}
		else
		{
			rotationDelta = rewiredPlayer.GetAxisRelative("LookDeltaX", 50f);
		}
		if (wardrobe != null)
		{
			wardrobe.SetTargetRotationValue(wardrobe.GetTargetRotationValue() + rotationDelta * RotatePlayer);
		}
	}

	public void ShowHats()
	{
		SetSelection(ClothingSelectionType.Hat);
	}

	public void ShowTops()
	{
		SetSelection(ClothingSelectionType.Top);
	}

	public void ShowBottoms()
	{
		SetSelection(ClothingSelectionType.Bottom);
	}

	public void ShowOutfits()
	{
		SetSelection(ClothingSelectionType.Outfit);
	}

	public void SetSelection(ClothingSelectionType selectionType)
	{
		this.selectionType = selectionType;
		if (wardrobe != null)
		{
			DestroyAllIcons();
			List<ClothingAssetReference> list;
			// Lists every clothing reference of the category when the wardrobe shows all clothes,
			// otherwise only those unlocked for this player.
			if (wardrobe.IsShowingAllClothes())
			{
				list = new List<ClothingAssetReference>(ClothingManager.Instance.GetAllClothingReferences(selectionType));
			}
			else
			{
				list = wardrobe.GetUnlockClothingPrefabs(playerController, selectionType);
			}
			CreateButtonIcons(list);
		}
		int selectedIndex = (byte)selectionType;
		for (int i = 0; i < tabButtons.Length; i++)
		{
			Button tabButton = tabButtons[i];
			if (tabButton != null)
			{
				Image tabImage = tabButton.GetComponent<Image>();
				if (tabImage != null)
				{
					// Tab i is highlighted when i equals the category's byte value minus one, so
					// value 3 highlights tabButtons[2]; every other tab gets its disabled sprite.
					tabImage.sprite = ((selectedIndex - 1 != i) ? tabButton.spriteState.disabledSprite : tabButton.spriteState.highlightedSprite);
				}
			}
		}
		SetFirstSelected();
	}

	/// <summary>
	/// Treats the enum as consecutive byte values from 0 and cycles forward through 1 to count
	/// minus 2, skipping 0 and the last value; with 6 members, 4 wraps to 1.
	/// </summary>
	public void NextSelection()
	{
		int index = (byte)selectionType;
		index++;
		if (index >= Enum.GetValues(typeof(ClothingSelectionType)).Length - 1)
		{
			index = 1;
		}
		selectionType = (ClothingSelectionType)(byte)index;
		SetSelection(selectionType);
	}

	/// <summary>
	/// Mirrors NextSelection: stepping below 1 wraps to count minus 2, so with 6 members, 1 goes to
	/// 4.
	/// </summary>
	public void PreviousSelection()
	{
		int index = (byte)selectionType;
		index--;
		if (index <= 0)
		{
			index = Enum.GetValues(typeof(ClothingSelectionType)).Length - 2;
		}
		selectionType = (ClothingSelectionType)(byte)index;
		SetSelection(selectionType);
	}

	private void CreateButtonIcons(List<ClothingAssetReference> clothingPieces)
	{
		// Without both prefabs no icons or padding are made, and the list stays empty.
		if (uiClothingIconPrefab == null || uiEmptyClothingIconPrefab == null)
		{
			return;
		}
		for (int i = 0; i < clothingPieces.Count; i++)
		{
			ClothingAssetReference clothingPiece = clothingPieces[i];
			UIClothingIcon clothingIcon = UnityEngine.Object.Instantiate(uiClothingIconPrefab, content, false);
			if (clothingIcon != null)
			{
				clothingIcon.Assign(clothingPiece);
				clothingIcon.onClothingButtonClicked += OnClothingButtonClicked;
				clothingIconInstances.Add(clothingIcon.gameObject);
			}
		}
		// Runs before padding, so navigation links are built only among real clothing icons.
		HandleControllerSupport(clothingIconInstances);
		while (clothingIconInstances.Count < minIconSlots)
		{
			GameObject emptyIcon = UnityEngine.Object.Instantiate(uiEmptyClothingIconPrefab, content, false);
			if (emptyIcon != null)
			{
				clothingIconInstances.Add(emptyIcon);
			}
		}
	}

	/// <summary>
	/// Gives each icon's Button explicit navigation on a grid whose column count comes from the
	/// layout; a missing neighbour falls back to Apply on the left and to Back on the right, above
	/// or below.
	/// </summary>
	private void HandleControllerSupport(List<GameObject> buttons)
	{
		Button GetButtonAtIndex(int index)
		{
			if (index < 0 || index >= buttons.Count)
			{
				return null;
			}
			GameObject buttonObject = buttons[index];
			if (buttonObject != null)
			{
				return buttonObject.GetComponentInChildren<Button>();
			}
			return null;
		}

		int columnCount = gridLayout.GetColumRowCount().x;
		for (int i = 0; i < buttons.Count; i++)
		{
			GameObject buttonObject = buttons[i];
			if (buttonObject == null)
			{
				continue;
			}
			Button componentInChildren = buttonObject.GetComponentInChildren<Button>();
			if (componentInChildren != null)
			{
				Button left = null;
				Button right = null;
				Button up = null;
				int column = i % columnCount;
				if (column == 0)
				{
					left = GetButtonAtIndex(i + columnCount > buttons.Count ? buttons.Count : (i + columnCount));
					if (left == null)
					{
						left = applyButton;
					}
					right = GetButtonAtIndex(i + 1);
					if (right == null)
					{
						right = backButton;
					}
				}
				else if (column >= columnCount - 1)
				{
					left = GetButtonAtIndex(i - 1);
					if (left == null)
					{
						left = applyButton;
					}
					// The last column has no right-hand neighbour in the grid, so Right always
					// leads to Back.
					right = backButton;
				}
				else
				{
					left = GetButtonAtIndex(i - 1);
					if (left == null)
					{
						left = applyButton;
					}
					right = GetButtonAtIndex(i + 1);
					if (right == null)
					{
						right = backButton;
					}
				}
				// From the top row there is no button at i - columnCount, so Up goes to Back.
				up = GetButtonAtIndex(i - columnCount);
				if (up == null)
				{
					up = backButton;
				}
				Button buttonAtIndex = GetButtonAtIndex(i + columnCount);
				if (buttonAtIndex == null)
				{
					// Each pass overwrites the result, so it ends at index i + columnCount -
					// column, the start of the next row; with 4 columns and 6 icons, i = 3 goes
					// down to icon 4.
					for (int j = 1; j <= column; j++)
					{
						buttonAtIndex = GetButtonAtIndex(i + columnCount - j);
					}
				}
				if (buttonAtIndex == null)
				{
					buttonAtIndex = backButton;
				}
				Navigation navigation = componentInChildren.navigation;
				navigation.mode = Navigation.Mode.Explicit;
				navigation.selectOnLeft = left;
				navigation.selectOnRight = right;
				navigation.selectOnUp = up;
				navigation.selectOnDown = buttonAtIndex;
				componentInChildren.navigation = navigation;
			}
		}
		// Apply's Right and Down go to the first icon, and Up goes to the random button if
		// present, otherwise to the last icon.
		if (applyButton != null)
		{
			Navigation applyNavigation = applyButton.navigation;
			applyNavigation.mode = Navigation.Mode.Explicit;
			applyNavigation.selectOnLeft = backButton;
			applyNavigation.selectOnRight = GetButtonAtIndex(0);
			if (applyNavigation.selectOnRight == null)
			{
				applyNavigation.selectOnRight = backButton;
			}
			applyNavigation.selectOnUp = ((rndButton != null) ? rndButton : GetButtonAtIndex(buttons.Count - 1));
			applyNavigation.selectOnDown = GetButtonAtIndex(0);
			applyButton.navigation = applyNavigation;
		}
		if (rndButton != null)
		{
			Navigation randomiseNavigation = rndButton.navigation;
			randomiseNavigation.mode = Navigation.Mode.Explicit;
			randomiseNavigation.selectOnLeft = GetButtonAtIndex(0);
			randomiseNavigation.selectOnRight = GetButtonAtIndex(0);
			if (randomiseNavigation.selectOnRight == null)
			{
				randomiseNavigation.selectOnRight = backButton;
			}
			randomiseNavigation.selectOnUp = applyButton;
			randomiseNavigation.selectOnDown = applyButton;
			rndButton.navigation = randomiseNavigation;
		}
		// Back's Left and Down go to the first icon and Up to the last; Left falls back to Back
		// itself when the grid is empty.
		if (backButton != null)
		{
			Navigation backNavigation = backButton.navigation;
			backNavigation.mode = Navigation.Mode.Explicit;
			backNavigation.selectOnRight = applyButton;
			backNavigation.selectOnLeft = GetButtonAtIndex(0);
			if (backNavigation.selectOnLeft == null)
			{
				backNavigation.selectOnLeft = backButton;
			}
			backNavigation.selectOnUp = GetButtonAtIndex(buttons.Count - 1);
			backNavigation.selectOnDown = GetButtonAtIndex(0);
			backButton.navigation = backNavigation;
		}
	}

	private void OnClothingButtonClicked(ClothingAssetReference clothingPiece)
	{
		if (wardrobe != null)
		{
			wardrobe.TryOn(clothingPiece);
		}
	}

	/// <summary>
	/// Picks from unlocked pieces only, even when the wardrobe shows all clothes; a category with
	/// none is left unchanged.
	/// </summary>
	public void RandomizePlayerClothing()
	{
		RandomizePlayerClothing(ClothingSelectionType.Hat);
		RandomizePlayerClothing(ClothingSelectionType.Top);
		RandomizePlayerClothing(ClothingSelectionType.Bottom);
	}

	private void RandomizePlayerClothing(ClothingSelectionType selectionType)
	{
		if (wardrobe != null)
		{
			List<ClothingAssetReference> unlockClothingPrefabs = wardrobe.GetUnlockClothingPrefabs(playerController, selectionType);
			if (unlockClothingPrefabs.Count > 0)
			{
				int index = UnityEngine.Random.Range(0, unlockClothingPrefabs.Count);
				ClothingAssetReference clothingAssetReference = unlockClothingPrefabs[index];
				wardrobe.TryOn(clothingAssetReference);
			}
		}
	}

	/// <summary>
	/// Destroy takes effect at the end of the frame; clearing the list at once lets SetSelection
	/// add new icons in the same call.
	/// </summary>
	private void DestroyAllIcons()
	{
		for (int i = 0; i < clothingIconInstances.Count; i++)
		{
			GameObject iconInstance = clothingIconInstances[i];
			if (iconInstance != null)
			{
				UnityEngine.Object.Destroy(iconInstance);
			}
		}
		clothingIconInstances.Clear();
	}
}
