/*
 * Shows a slide-out panel for one selected to-do mission: its title, its description, one row per
 * mission task, and a view-on-map button when the mission has a globally visible minimap icon.
 * Showing and hiding tween the panel's width between zero and the width read in Awake, over 0.2
 * seconds. bShowing and showHideCoroutine together carry the state. bShowing is set when the show
 * animation starts and cleared when a hide starts. showHideCoroutine is non-null while either
 * animation runs. Task rows come from a local prefab or from Addressables, and the Addressables
 * handles are kept so those instances can be released on the next populate or on destroy.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using TMPro;
using UMod;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

public class UIPlayerBasedToDoListDescription : UIPlayerBasedElement
{
    // VARIABLES
    [SerializeField]
    private GameObject[] hideWhenAnimating;
    [SerializeField]
    private TextMeshProUGUI missionTitleText;
    [SerializeField]
    private TextMeshProUGUI missionDescriptionText;
    [SerializeField]
    private RectTransform[] forceRebuildLayouts;

    [SerializeField]
    private UIPlayerBasedToDoListMissionTask missionTaskPrefab;
    [SerializeField]
    private RectTransform content;

    [SerializeField]
    private Button viewOnMapButton;

    [SerializeField]
    private ScrollRect scroll;

    [SerializeField, EventRef()]
    private string openSound;
    [SerializeField, EventRef()]
    private string closeSound;

    /// <summary>
    /// Every task row created for the current mission, from either source; ClearMissionTasks
    /// destroys and empties it.
    /// </summary>
    private List<GameObject> missionTasks = new List<GameObject>();
    /// <summary>
    /// Handles from Addressables.InstantiateAsync, released through ReleaseInstance before the rows
    /// are rebuilt.
    /// </summary>
    private List<AsyncOperationHandle<GameObject>> spawnedPrefabHandles = new List<AsyncOperationHandle<GameObject>>();
    /// <summary>
    /// Reused buffer that WorldMission.GetMissionTasks fills on each populate.
    /// </summary>
    private List<WorldMissionTask> cacheTasks = new List<WorldMissionTask>();

    private RectTransform rectTransform;
    private Coroutine showHideCoroutine;

    private float openWidth;

    private MinimapIcon viewOnMapIcon;

    private UIPlayerBasedToDoList todoList;
    
    // PRIVATE FUNCTIONS
    protected override void Awake()
    {
        base.Awake();
        rectTransform = GetComponent<RectTransform>();
        // Read before Hide() so the laid-out width is kept; both animations tween between 0 and
        // this value.
        openWidth = rectTransform.sizeDelta.x;

        viewOnMapButton.onClick.AddListener(OnViewOnMapButtonClicked);

        Hide();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Resets the animation state so the next ShowDescription plays a fresh show animation.
        showHideCoroutine = null;
        bShowing = false;
        ForceHide();
    }

    private void OnDestroy()
    {
        ClearMissionTasks();
    }

    private bool bShowing = false;
    public void ShowDescription(UIPlayerBasedToDoList todoList, UIPlayerBasedToDoListMissionButton missionButton)
    {
        // Between the start of the show animation and the start of a hide, the call does nothing,
        // so the panel keeps the mission it first showed.
        if(bShowing)
        {
            return;
        }
        this.todoList = todoList;
        // Reaching here means bShowing is false, so the panel is hidden or a hide animation is
        // running; in the second case the hide is stopped and the show restarts from width 0.
        if(!IsShowing() || showHideCoroutine != null)
        {
            Show();
            if(showHideCoroutine != null)
            {
                StopCoroutine(showHideCoroutine);
            }
            showHideCoroutine = StartCoroutine(ShowDescription_Animation());
        }
        // Cleared first so a mission without a visible icon cannot keep the previous mission's
        // icon as the map target.
        viewOnMapIcon = null;

        if(missionButton)
        {
            WorldMission worldMission = missionButton.GetWorldMission();
            if(worldMission)
            {
                PopulateMissionTasks(worldMission);

                // The first child icon that reports global visibility becomes the map target, and
                // any later icons are ignored.
                MinimapIcon[] icons = worldMission.GetComponentsInChildren<MinimapIcon>();
                for(int i = 0; i < icons.Length; ++i)
                {
                    if(icons[i] && icons[i].IsGlobalVisible())
                    {
                        viewOnMapIcon = icons[i];
                        break;
                    }
                }

                if(viewOnMapIcon)
                {
                    viewOnMapButton.gameObject.SetActive(true);

                    //Hook up the navigation
                    Button otherButton = missionButton.GetButton();
                    // Explicit left and right links between the two buttons let a gamepad move
                    // across; this overwrites the mission button's existing left and right
                    // targets.
                    Navigation viewOnMapNav = viewOnMapButton.navigation;
                    viewOnMapNav.mode = Navigation.Mode.Explicit;
                    viewOnMapNav.selectOnLeft = otherButton;
                    viewOnMapNav.selectOnRight = otherButton;
                    viewOnMapButton.navigation = viewOnMapNav;
                    
                    Navigation otherNav = otherButton.navigation;
                    otherNav.mode = Navigation.Mode.Explicit;
                    otherNav.selectOnLeft = viewOnMapButton;
                    otherNav.selectOnRight = viewOnMapButton;
                    otherButton.navigation = otherNav;
                }
                else
                {
                    viewOnMapButton.gameObject.SetActive(false);
                }

                WorldMissionInfo worldMissionInfo = worldMission.GetWorldMissionInfo();
                if(worldMissionInfo != null)
                {
                    if(missionTitleText)
                    {
                        missionTitleText.text = worldMissionInfo.GetMissionTitle();
                    }
                    if(missionDescriptionText)
                    {
                        missionDescriptionText.text = worldMissionInfo.GetMissionDescription();
                    }
                }
            }
            else
            {
                // A button without a mission closes the panel; a null button leaves the current
                // content as it is.
                HideDescription(todoList);
            }
        }
    }
    public void HideDescription(UIPlayerBasedToDoList toDoList)
    {
        // bShowing is cleared as soon as the hide coroutine starts, so a repeated call during the
        // hide does nothing.
        if(IsShowing() && bShowing)
        {
            if(showHideCoroutine != null)
            {
                StopCoroutine(showHideCoroutine);
            }
            showHideCoroutine = StartCoroutine(HideDescription_Animation());
        }
    }

    public void OnUIRightMove(AxisEventData axisEvent)
    {
        if(scroll)
        {
            // Scales the stick input per frame, e.g. y = 1, deltaTime 0.016 and scrollSensitivity
            // 1 move the position by 0.00032; the result is clamped to the 0..1 range.
            float newPos = scroll.verticalNormalizedPosition + (axisEvent.moveVector.y * Time.deltaTime * scroll.scrollSensitivity * 0.02f);
            newPos = Mathf.Clamp01(newPos);
            scroll.verticalNormalizedPosition = newPos;
        }
    }

    private void ClearMissionTasks()
    {
        // Addressables instances are released through their handles first; the loop then destroys
        // the rows, skipping any entry that already compares as null.
        UnloadAllSpawnedPrefabHandles();
        foreach(GameObject go in missionTasks)
        {
            if(go)
            {
                Destroy(go.gameObject);
            }
        }
        missionTasks.Clear();
    }

    private void PopulateMissionTasks(WorldMission worldMission)
    {
        ClearMissionTasks();

        if(worldMission)
        {
            cacheTasks.Clear();
            worldMission.GetMissionTasks(cacheTasks);
            foreach(WorldMissionTask task in cacheTasks)
            {
                if(task != null)
                {
                    AssetReference prefabRef = task.GetPrefab();
                    // Tasks with no valid prefab reference use the serialized row prefab and get
                    // Setup(task); addressable rows are not given the task here.
                    if(prefabRef == null || !prefabRef.RuntimeKeyIsValid())
                    {
                        //Use our own generic prefab
                        UIPlayerBasedToDoListMissionTask uiTask = Instantiate(missionTaskPrefab, content, false);
                        if(uiTask)
                        {
                            uiTask.Setup(task);
                            missionTasks.Add(uiTask.gameObject);
                        }
                    }
                    else
                    {
                        AsyncOperationHandle<GameObject> asyncOperation = Addressables.InstantiateAsync(prefabRef, content, false);
                        spawnedPrefabHandles.Add(asyncOperation);
                        // Blocks until the instance exists, so rows are added in task order within
                        // this call.
                        GameObject taskObject = asyncOperation.WaitForCompletion();
                        missionTasks.Add(taskObject);
                    }
                }
            }
        }
    }

    private void UnloadAllSpawnedPrefabHandles()
    {
        for(int i = 0; i < spawnedPrefabHandles.Count; ++i)
        {
            Addressables.ReleaseInstance(spawnedPrefabHandles[i]);
        }
        spawnedPrefabHandles.Clear();
    }

    private void OnViewOnMapButtonClicked()
    {
        if(viewOnMapButton && todoList)
        {
            PlayerBasedUI playerBasedUI = todoList.GetPlayerBasedUI();
            if(playerBasedUI)
            {
                UIPlayerBasedMapCanvas mapCanvas = playerBasedUI.GetMapCanvas();
                if(mapCanvas && viewOnMapIcon)
                {
                    // Hides the to-do list before the map pans to the icon's world position.
                    todoList.HideTodoList(false);

                    mapCanvas.AnimateMove(viewOnMapIcon.transform.position);
                }
            }
        }
    }

    private IEnumerator ShowDescription_Animation()
    {
        float from = 0.0f;
        float to = openWidth;
        float time = Time.time;
        float realtimeDif = 0.0f;

        Vector2 sizeDelta = rectTransform.sizeDelta;
        sizeDelta.x = from;
        rectTransform.sizeDelta = sizeDelta;

        // Runs synchronously inside StartCoroutine, before the first yield, so ShowDescription's
        // guard is in effect as soon as it returns.
        bShowing = true;

        if(!string.IsNullOrEmpty(openSound))
        {
            RuntimeManager.PlayOneShot(openSound);
        }

        SetHideWhenAnimating_Visible(false);

        while(realtimeDif <= 1.0f)
        {
            yield return null;
            // Normalised progress over 0.2 s of scaled Time.time, so the tween follows
            // Time.timeScale; e.g. 0.1 s in gives 0.5 and half of openWidth. Lerp clamps, so the
            // last pass lands exactly on openWidth.
            realtimeDif = (Time.time - time) / 0.2f;

            sizeDelta = rectTransform.sizeDelta;
            sizeDelta.x = Mathf.Lerp(from, to, realtimeDif);
            rectTransform.sizeDelta = sizeDelta;
        }

        SetHideWhenAnimating_Visible(true);

        // The layouts are rebuilt after the hidden objects reappear, so row sizes are correct
        // before the scrollbar is reset.
        for (int i = 0; i < forceRebuildLayouts.Length; ++i)
        {
            if(forceRebuildLayouts[i])
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(forceRebuildLayouts[i]);
            }
        }

        // showHideCoroutine stays non-null through this wait, so IsAnimating reports true for
        // about 0.6 s after a show starts.
        yield return new WaitForSeconds(0.4f);

        if(scroll && scroll.verticalScrollbar)
        {
            scroll.verticalScrollbar.value = 0.0f;
        }

        showHideCoroutine = null;
    }

    private IEnumerator HideDescription_Animation()
    {
        // Cleared before the first yield so that HideDescription and ShowDescription see the hide
        // at once.
        bShowing = false;

        float from = openWidth;
        float to = 0.0f;
        float time = Time.time;
        float realtimeDif = 0.0f;

        if(!string.IsNullOrEmpty(closeSound))
        {
            RuntimeManager.PlayOneShot(closeSound);
        }

        Vector2 sizeDelta = rectTransform.sizeDelta;
        sizeDelta.x = from;
        rectTransform.sizeDelta = sizeDelta;

        SetHideWhenAnimating_Visible(false);

        while(realtimeDif <= 1.0f)
        {
            yield return null;
            realtimeDif = (Time.time - time) / 0.2f;
            

            sizeDelta = rectTransform.sizeDelta;
            sizeDelta.x = Mathf.Lerp(from, to, realtimeDif);
            rectTransform.sizeDelta = sizeDelta;
        }

        // Called only after the width has reached 0.
        Hide();

        showHideCoroutine = null;
    }
    private void SetHideWhenAnimating_Visible(bool bVisible)
    {
        if (hideWhenAnimating != null)
        {
            for (int i = 0; i < hideWhenAnimating.Length; ++i)
            {
                // Every array entry must be assigned, because a null element throws here.
                hideWhenAnimating[i].SetActive(bVisible);
            }
        }
    }

    public bool IsAnimating()
    {
        // True from StartCoroutine until either animation finishes, including the wait after a
        // show.
        return showHideCoroutine != null;
    }
}
