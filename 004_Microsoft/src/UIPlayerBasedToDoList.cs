/*
 * Collapsible per-player mission to-do list. Show, hide and toggle each start one coroutine,
 * tracked in missionListCoroutine, that animates the list height between the closed and open
 * values over 0.2 seconds. Opening fills the list with buttons for started to-do missions under
 * their category headers, and for completed ones after a marker child, then links them for
 * controller navigation. Each frame, Update follows the UI selection to move the active button and
 * close the description. Glyph sprites refresh every half second and on a controller change, and
 * localized text updates queue a layout rebuild for LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Components;
using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIPlayerBasedToDoList : UIPlayerBasedElement, IUIRightMove
{
	/// <summary>
	/// Rewired action name for toggling the list. UpdateGlyths passes the same string literal for
	/// the toggle glyph.
	/// </summary>
	public const string Rewired_TodoList_Toggle = "UITodoList";

	[SerializeField]
	private RectTransform missionListTransform;

	[SerializeField]
	private float missionListHeight_Open;

	[SerializeField]
	private float missionListHeight_Close;

	[SerializeField]
	private RectTransform content;

	[SerializeField]
	private RectTransform completedMissionContentChild;

	[SerializeField]
	private Image toggleInputImage;

	[SerializeField]
	private UIPlayerBasedToDoListMissionButton missionButtonPrefab;

	[SerializeField]
	private UIPlayerBasedToDoListMissionButton missionButtonCompletedPrefab;

	[SerializeField]
	private GameObject missionListScrollView;

	[SerializeField]
	private UIPlayerBasedToDoListDescription description;

	/// <summary>
	/// Each entry pairs a category with its header under content. Awake copies these into
	/// categoryContentsDic, so a repeated category makes Dictionary.Add throw.
	/// </summary>
	[SerializeField]
	private UIToDoMissionCategoryContent[] categoryContents;

	[SerializeField]
	[FMODUnity.EventRef]
	private string openSound;

	[SerializeField]
	[FMODUnity.EventRef]
	private string closeSound;

	[SerializeField]
	private Image toggleMissionActiveGlythImage;

	[SerializeField]
	private GameObject[] showWhenVisible;

	[SerializeField]
	private RectTransform[] rebuildLayoutOnVisible;

	[SerializeField]
	private ScrollRect scroll;

	[SerializeField]
	private LocalizeStringEvent[] localizeStringEvents;

	private Dictionary<WorldMissionCategory, RectTransform> categoryContentsDic = new Dictionary<WorldMissionCategory, RectTransform>();

	/// <summary>
	/// Buttons created by PopulateMissions. ClearAllMissions destroys exactly these.
	/// </summary>
	private List<UIPlayerBasedToDoListMissionButton> showingButtons = new List<UIPlayerBasedToDoListMissionButton>();

	private Coroutine missionListCoroutine;

	/// <summary>
	/// Set as soon as Show or Hide is called, before any animation ends, so a toggle during an
	/// animation reverses it.
	/// </summary>
	private bool bIsShowing;

	private GameObject currentSelected;

	/// <summary>
	/// True while the close animation runs. Mission button presses are ignored during that time.
	/// </summary>
	private bool bClosingTodoList;

	private float updateGlythTime;

	/// <summary>
	/// Set by localized string updates and consumed once per frame in LateUpdate, so several
	/// updates cause one rebuild.
	/// </summary>
	private bool bDirtyLayouts;

	private UIPlayerBasedToDoListMissionButton activeButton;

	/// <summary>
	/// Pending description-show coroutine, so a new press can cancel an older one.
	/// </summary>
	private Coroutine tryingToShowCoroutine;

	protected override void Awake()
	{
		base.Awake();
		// The list starts collapsed, hidden and without buttons.
		Vector2 sizeDelta = missionListTransform.sizeDelta;
		sizeDelta.y = missionListHeight_Close;
		missionListTransform.sizeDelta = sizeDelta;
		SetShowWhenVisible(bVisible: false);
		if (content)
		{
			content.gameObject.SetActive(false);
		}
		// categoryContents must be assigned, because foreach over a null array throws.
		foreach (UIToDoMissionCategoryContent uIToDoMissionCategoryContent in categoryContents)
		{
			categoryContentsDic.Add(uIToDoMissionCategoryContent.category, uIToDoMissionCategoryContent.content);
		}
		if (localizeStringEvents == null)
		{
			return;
		}
		foreach (LocalizeStringEvent localizeStringEvent in localizeStringEvents)
		{
			if (localizeStringEvent)
			{
				localizeStringEvent.OnUpdateString.AddListener(OnLocalizeStringUpdated);
			}
		}
	}

	private void OnLocalizeStringUpdated(string arg0)
	{
		bDirtyLayouts = true;
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		UpdateGlyths();
	}

	private void Update()
	{
		CheckDescriptionFocus();
		// Refreshes at most every half second. For example, a refresh at 9.8 is followed by the
		// next one at 10.3 or later.
		if (Time.time - updateGlythTime >= 0.5f)
		{
			updateGlythTime = Time.time;
			UpdateGlyths();
		}
	}

	private void LateUpdate()
	{
		if (bDirtyLayouts)
		{
			bDirtyLayouts = false;
			if (rebuildLayoutOnVisible == null)
			{
				return;
			}
			for (int i = 0; i < rebuildLayoutOnVisible.Length; i++)
			{
				if (rebuildLayoutOnVisible[i])
				{
					LayoutRebuilder.ForceRebuildLayoutImmediate(rebuildLayoutOnVisible[i]);
				}
			}
		}
	}

	private void CheckDescriptionFocus()
	{
		GameObject selected = GetSelected();
		// Acts only when the selection has changed to a non-null object outside the description.
		// Moving focus inside the description leaves it open.
		if (!(currentSelected == selected) && selected && !selected.GetComponentElseParent<UIPlayerBasedToDoListDescription>())
		{
			UIPlayerBasedToDoListMissionButton uIPlayerBasedToDoListMissionButton = selected.GetComponentElseParent<UIPlayerBasedToDoListMissionButton>();
			if (description && description.IsShowing())
			{
				if (description.IsAnimating())
				{
					// currentSelected isn't updated here, so the same change is handled on a later
					// frame, once the animation ends.
					return;
				}
				description.HideDescription(this);
				currentSelected = null;
			}
			// When the selection isn't inside a mission button, this is null, and the active
			// button is cleared.
			if (activeButton != uIPlayerBasedToDoListMissionButton)
			{
				SetActiveButton(uIPlayerBasedToDoListMissionButton, bDeselectButton: true);
			}
			currentSelected = selected;
		}
	}

	private void SetActiveButton(UIPlayerBasedToDoListMissionButton button, bool bDeselectButton)
	{
		if (activeButton)
		{
			// Only the outgoing button honours bDeselectButton. The incoming one always gets true.
			activeButton.SetToDoSelected(bToDoSelected: false, bDeselectButton);
		}
		activeButton = button;
		if (activeButton)
		{
			activeButton.SetToDoSelected(bToDoSelected: true, true);
		}
	}

	public void ShowTodoList()
	{
		if (missionListCoroutine != null)
		{
			// Stops any running open or close animation, so two coroutines never resize the list
			// at once.
			StopCoroutine(missionListCoroutine);
			missionListCoroutine = null;
		}
		missionListCoroutine = StartCoroutine(OpenMissionList());
		bIsShowing = true;
		bClosingTodoList = false;
		SetFirstSelected();
	}

	public void HideTodoList(bool bInstant = false)
	{
		if (missionListCoroutine != null)
		{
			StopCoroutine(missionListCoroutine);
			missionListCoroutine = null;
		}
		bIsShowing = false;
		if (description)
		{
			description.HideDescription(this);
		}
		// The instant path hides the content, destroys the buttons and collapses the height in one
		// step, with no close sound.
		if (bInstant)
		{
			HideInstant();
			bClosingTodoList = false;
		}
		else
		{
			missionListCoroutine = StartCoroutine(CloseMissionList());
		}
	}

	public void ToggleTodoList()
	{
		if (IsTodoListShowing())
		{
			HideTodoList();
		}
		else
		{
			ShowTodoList();
		}
	}

	private System.Collections.IEnumerator OpenMissionList()
	{
		// Opening always starts from the closed height, so interrupting a close makes the list
		// jump to closed before it grows.
		Vector2 sizeDelta = missionListTransform.sizeDelta;
		sizeDelta.y = missionListHeight_Close;
		missionListTransform.sizeDelta = sizeDelta;
		if (content)
		{
			content.gameObject.SetActive(false);
		}
		if (missionListScrollView)
		{
			missionListScrollView.gameObject.SetActive(false);
		}
		SetShowWhenVisible(bVisible: false);
		if (description)
		{
			yield return new WaitUntil(() => !description.IsAnimating());
		}
		if (!string.IsNullOrEmpty(openSound))
		{
			FMODUnity.RuntimeManager.PlayOneShot(openSound);
		}
		float time = Time.time;
		float lerp = 0f;
		// The height runs from closed to open over 0.2 seconds. At 0.1 seconds lerp is 0.5, so the
		// height is halfway. Mathf.Lerp clamps lerp, so the pass where lerp goes past 1 sets
		// exactly the open height and ends the loop.
		while (lerp <= 1f)
		{
			yield return null;
			lerp = (Time.time - time) / 0.2f;
			sizeDelta = missionListTransform.sizeDelta;
			sizeDelta.y = Mathf.Lerp(missionListHeight_Close, missionListHeight_Open, lerp);
			missionListTransform.sizeDelta = sizeDelta;
		}
		SetShowWhenVisible(bVisible: true);
		if (content)
		{
			content.gameObject.SetActive(true);
		}
		if (missionListScrollView)
		{
			missionListScrollView.gameObject.SetActive(true);
		}
		// Buttons are built only after the list is fully open, so it grows empty.
		PopulateMissions();
	}

	private System.Collections.IEnumerator CloseMissionList()
	{
		Vector2 sizeDelta = missionListTransform.sizeDelta;
		sizeDelta.y = missionListHeight_Open;
		missionListTransform.sizeDelta = sizeDelta;
		SetShowWhenVisible(bVisible: false);
		// From here until the shrink finishes, OnMissionItemButtonPressed ignores presses.
		bClosingTodoList = true;
		if (description)
		{
			yield return new WaitUntil(() => !description.IsAnimating());
		}
		if (!string.IsNullOrEmpty(closeSound))
		{
			FMODUnity.RuntimeManager.PlayOneShot(closeSound);
		}
		float time = Time.time;
		float lerp = 0f;
		// Buttons are removed before shrinking. Passing false keeps the height so the loop can
		// animate it down instead of jumping.
		HideInstant(bCollapseTodoList: false);
		while (lerp <= 1f)
		{
			yield return null;
			lerp = (Time.time - time) / 0.2f;
			sizeDelta = missionListTransform.sizeDelta;
			sizeDelta.y = Mathf.Lerp(missionListHeight_Open, missionListHeight_Close, lerp);
			missionListTransform.sizeDelta = sizeDelta;
		}
		bClosingTodoList = false;
	}

	private void HideInstant(bool bCollapseTodoList = true)
	{
		if (content)
		{
			content.gameObject.SetActive(false);
		}
		if (missionListScrollView)
		{
			missionListScrollView.gameObject.SetActive(false);
		}
		ClearAllMissions();
		if (bCollapseTodoList)
		{
			Vector2 sizeDelta = missionListTransform.sizeDelta;
			sizeDelta.y = missionListHeight_Close;
			missionListTransform.sizeDelta = sizeDelta;
		}
	}

	private void PopulateMissions()
	{
		// Without the completed-missions marker, this returns before even clearing the current
		// buttons.
		if (!completedMissionContentChild)
		{
			return;
		}
		ClearAllMissions();
		if (UnitySingleton<WorldMissionManager>.Instance && missionButtonPrefab)
		{
			List<WorldMission> activeMissions = UnitySingleton<WorldMissionManager>.Instance.GetActiveMissions();
			List<WorldMissionTask> list = new List<WorldMissionTask>();
			foreach (WorldMission item in activeMissions)
			{
				if (item.IsToDoSupport() && item.HasMissionStarted())
				{
					list.Clear();
					item.GetMissionTasks(list);
					WorldMissionCategory missionCategory = item.GetMissionCategory();
					// Each button is placed directly after its category header, so later missions
					// of the same category end up above earlier ones. For example, with the header
					// at index 2, the first button goes to 3, and a second button also goes to 3,
					// pushing the first to 4.
					if (categoryContentsDic.TryGetValue(missionCategory, out var value))
					{
						UIPlayerBasedToDoListMissionButton missionButton = UnityEngine.Object.Instantiate(missionButtonPrefab, content, worldPositionStays: false);
						if (missionButton)
						{
							int siblingIndex = value.transform.GetSiblingIndex() + 1;
							missionButton.Setup(item, this);
							missionButton.onButtonPressed += OnMissionItemButtonPressed;
							missionButton.transform.SetSiblingIndex(siblingIndex);
							showingButtons.Add(missionButton);
						}
					}
					else if (missionCategory != 0)
					{
						Debug.LogError("No Category for " + missionCategory);
					}
				}
			}
			foreach (WorldMission completedMission in UnitySingleton<WorldMissionManager>.Instance.GetCompletedMissions())
			{
				if (!completedMission.IsToDoSupport())
				{
					continue;
				}
				list.Clear();
				completedMission.GetMissionTasks(list);
				UIPlayerBasedToDoListMissionButton missionButton = UnityEngine.Object.Instantiate(missionButtonCompletedPrefab, content, worldPositionStays: false);
				if (missionButton)
				{
					// Completed missions also go directly after the marker, so they appear in
					// reverse of the order they were returned.
					int siblingIndex = completedMissionContentChild.transform.GetSiblingIndex();
					missionButton.Setup(completedMission, this);
					missionButton.onButtonPressed += OnMissionItemButtonPressed;
					missionButton.transform.SetSiblingIndex(siblingIndex + 1);
					showingButtons.Add(missionButton);
				}
			}
			// Navigation is set up only when the manager and the prefab exist.
			HandleControllerSupport();
		}
		if (content)
		{
			// Marks the layout for rebuild later instead of rebuilding now.
			LayoutRebuilder.MarkLayoutForRebuild(content);
		}
	}

	private void HandleControllerSupport()
	{
		if (!content)
		{
			return;
		}
		// GetComponentsInChildren returns buttons in hierarchy order, so the links below follow
		// the on-screen top-to-bottom order.
		UIPlayerBasedToDoListMissionButton[] missionButtons = content.GetComponentsInChildren<UIPlayerBasedToDoListMissionButton>();
		if (missionButtons.Length == 0)
		{
			return;
		}
		// Each button's Down points at the next button and the next button's Up points back. The
		// first and last buttons are then joined, so navigation wraps. A single button gets no
		// explicit links but is still selected.
		if (missionButtons.Length > 1)
		{
			for (int i = 0; i < missionButtons.Length - 1; i++)
			{
				UIPlayerBasedToDoListMissionButton missionButton = missionButtons[i];
				UIPlayerBasedToDoListMissionButton nextMissionButton = missionButtons[i + 1];
				if (missionButton && nextMissionButton)
				{
					Button button = missionButton.GetButton();
					Button nextButton = nextMissionButton.GetButton();
					if (button && nextButton)
					{
						Navigation navigation = button.navigation;
						Navigation nextNavigation = nextButton.navigation;
						navigation.mode = Navigation.Mode.Explicit;
						nextNavigation.mode = Navigation.Mode.Explicit;
						navigation.selectOnDown = nextButton;
						nextNavigation.selectOnUp = button;
						button.navigation = navigation;
						nextButton.navigation = nextNavigation;
					}
				}
			}
			UIPlayerBasedToDoListMissionButton firstMissionButton = missionButtons[0];
			UIPlayerBasedToDoListMissionButton lastMissionButton = missionButtons[missionButtons.Length - 1];
			if (firstMissionButton && lastMissionButton)
			{
				Button firstButton = firstMissionButton.GetButton();
				Button lastButton = lastMissionButton.GetButton();
				if (firstButton && lastButton)
				{
					Navigation firstNavigation = firstButton.navigation;
					Navigation lastNavigation = lastButton.navigation;
					firstNavigation.selectOnUp = lastButton;
					firstNavigation.mode = Navigation.Mode.Explicit;
					lastNavigation.selectOnDown = firstButton;
					lastNavigation.mode = Navigation.Mode.Explicit;
					firstButton.navigation = firstNavigation;
					lastButton.navigation = lastNavigation;
				}
			}
		}
		// The first button becomes the first selection. The flag passed says whether the last
		// active controller is a joystick.
		SetFirstSelected(missionButtons[0].GetButton().gameObject, GetActiveControllerType() == Rewired.ControllerType.Joystick);
	}

	private void OnMissionItemButtonPressed(UIPlayerBasedToDoListMissionButton missionButton, WorldMission mission)
	{
		if (bClosingTodoList)
		{
			return;
		}
		// Cancels an earlier pending show, so only the latest press opens a description.
		if (tryingToShowCoroutine != null)
		{
			StopCoroutine(tryingToShowCoroutine);
		}
		if (description)
		{
			// Pressing a different button, or pressing the active one while the description is
			// fully hidden, opens the description for it. Pressing the active button while the
			// description is shown or animating closes it instead.
			if (missionButton != activeButton || (!description.IsShowing() && !description.IsAnimating()))
			{
				tryingToShowCoroutine = StartCoroutine(TryToShowCoroutine());
				SetActiveButton(missionButton, bDeselectButton: true);
			}
			else
			{
				description.HideDescription(this);
			}
		}

		// Captures missionButton, hides any current description, waits for its animation to end
		// and then shows the description for this button.
		System.Collections.IEnumerator TryToShowCoroutine()
		{
			if (description)
			{
				description.HideDescription(this);
				yield return new WaitUntil(() => !description.IsAnimating());
				description.ShowDescription(this, missionButton);
			}
		}
	}

	private void ClearAllMissions()
	{
		for (int i = 0; i < showingButtons.Count; i++)
		{
			// Destroy takes effect at the end of the frame, but the list is emptied now.
			UnityEngine.Object.Destroy(showingButtons[i].gameObject);
		}
		showingButtons.Clear();
	}

	protected override void OnLastActiveControllerChanged(Rewired.ControllerType controllerType, Rewired.Controller controller)
	{
		base.OnLastActiveControllerChanged(controllerType, controller);
		UpdateGlyths();
	}

	public void OnUIRightMove(AxisEventData axisEvent)
	{
		// Right moves are forwarded only while the description is showing and settled, matching
		// GetHoldingRightButtonDirection.
		if (description && description.IsShowing() && !description.IsAnimating())
		{
			description.OnUIRightMove(axisEvent);
		}
	}

	private void UpdateGlyths()
	{
		// Both glyph images must be assigned, because this also runs from OnEnable.
		toggleInputImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), "UITodoList");
		toggleMissionActiveGlythImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), UIPlayerBasedToDoListMissionButton.Rewired_ToggleActiveAction);
	}

	private void SetShowWhenVisible(bool bVisible)
	{
		if (showWhenVisible != null)
		{
			for (int i = 0; i < showWhenVisible.Length; i++)
			{
				if (showWhenVisible[i])
				{
					showWhenVisible[i].SetActive(bVisible);
				}
			}
		}
		// Layouts are force-rebuilt only when the objects are being shown, because hidden ones
		// need no layout.
		if (!bVisible || rebuildLayoutOnVisible == null)
		{
			return;
		}
		for (int j = 0; j < rebuildLayoutOnVisible.Length; j++)
		{
			if (rebuildLayoutOnVisible[j])
			{
				LayoutRebuilder.ForceRebuildLayoutImmediate(rebuildLayoutOnVisible[j]);
			}
		}
	}

	public bool IsTodoListShowing()
	{
		return bIsShowing;
	}

	public UIMoveDirectionHold GetHoldingRightButtonDirection()
	{
		// Reports Horizontal hold only while the description is showing and not animating.
		if (description && description.IsShowing() && !description.IsAnimating())
		{
			return UIMoveDirectionHold.Horizontal;
		}
		return UIMoveDirectionHold.None;
	}
}
