/*
 * A row button for one mission in the to-do list. A click raises onButtonPressed with the mission.
 * A right-click, or the Rewired toggle action while SetToDoSelected has marked the row, flips
 * whether the mission is an active to-do for the list's player. Setup binds the mission and list
 * once, strikes through completed titles and writes the initial active state back to the mission,
 * forcing completed missions to inactive. Every state change updates the active marker and
 * rebuilds a layout.
 */
using FMODUnity;
using MM.UI.ExtendedInput;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class UIPlayerBasedToDoListMissionButton : UIElement
{
    public static string Rewired_ToggleActiveAction = "UIToDoListMissionActiveToggle";

    // VARIABLES
    public delegate void OnToDoListMissionButtonPressed(UIPlayerBasedToDoListMissionButton missionButton, WorldMission mission);
    public OnToDoListMissionButtonPressed onButtonPressed;

    [SerializeField]
    private Button button;
    [SerializeField]
    private Image activeTodoImage;
    [SerializeField]
    private TextMeshProUGUI titleText;
    [SerializeField]
    private RectTransform rebuildLayoutOnToDoChanged;

    [SerializeField, EventRef()]
    private string toggleTodoSound;

    private WorldMission worldMission;
    private UIPlayerBasedToDoList toDoList;

    private Player player;
    private int rewired_ToggleActiveActionid;

    private bool bToDoSelected;
    
    // PRIVATE FUNCTIONS
    protected override void Awake()
    {
        base.Awake();
        button.onClick.AddListener(OnButtonClicked);
    }

    private void Update()
    {
        // Polled every frame; player stays null until Setup, so input is ignored before then.
        if(player != null && bToDoSelected && player.GetButtonDown(rewired_ToggleActiveActionid))
        {
            ToggleActive();
        }
    }

    public void Setup(WorldMission mission, UIPlayerBasedToDoList toDoList)
    {
        // Only the first Setup takes effect; later calls with another list or mission return here.
        if(this.toDoList)
        {
            return;
        }

        player = toDoList.GetRewiredPlayer();
        rewired_ToggleActiveActionid = ReInput.mapping.GetActionId(Rewired_ToggleActiveAction);

        this.toDoList = toDoList;
        worldMission = mission;

        if(worldMission)
        {
            bool bIsCompleted = worldMission.IsCompleted();

            WorldMissionInfo worldMissionInfo = mission.GetWorldMissionInfo();
            if(worldMissionInfo != null)
            {
                if(titleText)
                {
                    titleText.text = worldMissionInfo.GetMissionTitle();
                    if (bIsCompleted)
                    {
                        titleText.fontStyle |= FontStyles.Strikethrough;
                    }
                    else
                    {
                        titleText.fontStyle &= ~FontStyles.Strikethrough;
                    }
                }
            }

            // Because of the early return above, the right-click listener is added at most once
            // per row.
            UIButtonExtraClickEvents eventHook = button.gameObject.GetOrAddComponent<UIButtonExtraClickEvents>();
            if(eventHook)
            {
                eventHook.onRightClick.AddListener(OnRightClickedButton);
            }

            if(bIsCompleted)
            {
                // Completed missions are written as inactive on the mission itself, without sound.
                SetMissionTodoActive(false, false);
            }
            else if(toDoList)
            {
                // Otherwise the stored state is read and written back unchanged, so the marker
                // matches it silently.
                PlayerController owner = toDoList.GetPlayerController();
                bool bToDoActive = mission.IsMissionTodoActive(owner);
                SetMissionTodoActive(bToDoActive, false);
            }
        }
    }

    private void OnRightClickedButton(UIButtonExtraClickEvents clickEvents)
    {
        ToggleActive();
    }

    private void ToggleActive(bool bPlaySound = true)
    {
        if(worldMission && toDoList)
        {
            // Completed missions cannot be toggled; the new state inverts the mission's stored
            // state for this player, not the marker image.
            if (!worldMission.IsCompleted())
            {
                bool bCurrentState = worldMission.IsMissionTodoActive(toDoList.GetPlayerController());
                worldMission.SetMissionTodoActive(toDoList.GetPlayerController(), !bCurrentState);    //Automatically handles sending to the server
                OnMissionTodoActiveUpdatd(!bCurrentState, bPlaySound);
            }
        }
    }

    private void SetMissionTodoActive(bool bActive, bool bPlaySound = true)
    {
        if (worldMission && toDoList)
        {
            worldMission.SetMissionTodoActive(toDoList.GetPlayerController(), bActive);    //Automatically handles sending to the server
            OnMissionTodoActiveUpdatd(bActive, bPlaySound);
        }
    }

    private void OnMissionTodoActiveUpdatd(bool bActive, bool bPlaySound = true)
    {
        if(activeTodoImage)
        {
            activeTodoImage.gameObject.SetActive(bActive);
        }
        //Rebuild the immediate layout as soon as active to avoid weird animations
        if(rebuildLayoutOnToDoChanged)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rebuildLayoutOnToDoChanged);
        }

        if(bPlaySound && !string.IsNullOrEmpty(toggleTodoSound))
        {
            RuntimeManager.PlayOneShot(toggleTodoSound);
        }
    }

    private void OnButtonClicked()
    {
        onButtonPressed?.Invoke(this, worldMission);
    }
    /// <summary>
    /// Sets the gate for the toggle action and calls the button's select and deselect handlers
    /// directly for its visual state; deselecting happens only when bDeselectButton is true.
    /// </summary>
    public void SetToDoSelected(bool bToDoSelected, bool bDeselectButton)
    {
        this.bToDoSelected = bToDoSelected;
        if(button)
        {
            if(bToDoSelected)
            {
                button.OnSelect(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
            }
            else if(bDeselectButton)
            {
                button.OnDeselect(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
            }
        }
    }

    public Button GetButton()
    {
        return button;
    }

    public WorldMission GetWorldMission()
    {
        return worldMission;
    }
}
