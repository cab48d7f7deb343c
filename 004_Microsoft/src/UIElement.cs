/*
 * Base behavior for a UI panel. It is shown and hidden by switching its GameObject on and off:
 * onShow and onHide fire only on a real change, while the Force variants always fire their own
 * event. It follows Rewired's last active controller, selecting firstSelected for a joystick and
 * clearing the selection otherwise, and it uses the shared PlayerEventSystem for selection and
 * shoulder-button callbacks. It can spawn child panels and can pause input on every local player's
 * input manager. Subscriptions are made in OnEnable and removed in OnDisable, so a hidden panel
 * receives no controller events.
 */
using System;
using System.Collections;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[DisallowMultipleComponent]
public class UIElement : MonoBehaviour, IUIElement
{
    [Header("UIElement")] [SerializeField] private GameObject firstSelected = null;

    public Action onShow;
    public Action onHide;
    public Action onForceShow;
    public Action onForceHide;

    /// <summary>
    /// True between PauseInput and ResumeInput. It makes both calls do nothing when repeated and
    /// lets controllers assigned during a pause be paused too.
    /// </summary>
    private bool bPauseInput;
    
    /// <summary>
    /// Set by Hide(float), and cleared by Hide() or OnDisable.
    /// </summary>
    private Coroutine hideCoroutine;
    
    protected virtual void Awake()
    {
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnEnable()
    {
        HookLastActiveControllerChangedEvent();
        GameInstance.onAssignedPlayerController += OnAssignedPlayerController;
    }

    /// <summary>
    /// Unhooking here matches the hooks made in OnEnable, so a disabled element gets no callbacks.
    /// </summary>
    protected virtual void OnDisable()
    {
        UnhookLastActiveControllerChangedEvent();
        GameInstance.onAssignedPlayerController -= OnAssignedPlayerController;
        // When the element is disabled through a parent or by disabling this component, activeSelf
        // is still true, so a pending delayed hide is carried out at once. When the object itself
        // is deactivated, Hide() finds it not showing and only the field is cleared.
        if (hideCoroutine != null)
        {
            Hide();
            hideCoroutine = null;
        }
    }

    /// <summary>
    /// Hooks only if Rewired is ready at enable time; otherwise controller changes are missed until
    /// the element is enabled again.
    /// </summary>
    protected virtual void HookLastActiveControllerChangedEvent()
    {
        if(ReInput.isReady)
            ReInput.controllers.AddLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
    }

    protected virtual void UnhookLastActiveControllerChangedEvent()
    {
        if(ReInput.isReady)
            ReInput.controllers.RemoveLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
    }

    /// <summary>
    /// The overload Rewired calls; it passes the controller's type on to the two-argument overload
    /// that subclasses override.
    /// </summary>
    protected virtual void OnLastActiveControllerChanged(Controller controller)
    {
        if(controller!=null)
            OnLastActiveControllerChanged(controller.type, controller);
    }

    /// <summary>
    /// Does nothing on a destroyed element, or when the CanvasGroup from GetComponentElseParent is
    /// not interactable. Any exception is logged and not rethrown.
    /// </summary>
    public virtual void SetFirstSelected()
    {
        try
        {
            if (!this || !gameObject)
                return;
            var canvasGroup = gameObject.GetComponentElseParent<CanvasGroup>();
            if (canvasGroup && !canvasGroup.interactable)
                return;
            
            if (firstSelected)
            {
                SetSelected(firstSelected);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// While input is paused, a newly assigned local controller is paused as well; non-local ones
    /// are left alone.
    /// </summary>
    private void OnAssignedPlayerController(PlayerController playerController)
    {
        if (bPauseInput && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if(inputManager)
                inputManager.Pause(this);
        }
    }
    
    /// <summary>
    /// Example: switching to a gamepad while nothing is selected, or while the selected object is
    /// inactive, selects firstSelected. Using the mouse or keyboard clears the selection.
    /// </summary>
    protected virtual void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
    {
        if (controllerType == ControllerType.Joystick)
        {
            if (GetSelected()==null || !GetSelected().activeInHierarchy)
            {
                SetFirstSelected();
            }
        }
        else
        {
            SetSelected(null);
        }
    }

    /// <summary>
    /// Unlike Show, this selects firstSelected only when the last active controller is a joystick.
    /// It always raises onForceShow, even if the element was already showing.
    /// </summary>
    public virtual void ForceShow()
    {
        if (!this)
            return;
        if(!IsShowing())
        {
            gameObject.SetActive(true);
            onShow?.Invoke();
        }

        if (GetActiveControllerType() == Rewired.ControllerType.Joystick)
            SetFirstSelected();
        onForceShow?.Invoke();
    }

    /// <summary>
    /// Calls SetFirstSelected even when the element is already showing, which replaces the current
    /// selection.
    /// </summary>
    public virtual void Show()
    {
        if (!this)
            return;
        if(!IsShowing())
        {
            gameObject.SetActive(true);
            onShow?.Invoke();
        }

        SetFirstSelected();
    }

    /// <summary>
    /// Loads the prefab asynchronously. It goes under the safe-area child only when that child's
    /// UIPlayerBasedCanvas parent is this element; otherwise it goes under this transform.
    /// onCreated runs one frame after loading, and a failed load never calls it.
    /// </summary>
    public virtual void CreateAddressable(AssetReference prefab, Action<UIElement> onCreated)
    {
        Transform parent = transform;
        UISafeAreaRectTransform safeArea = GetComponentInChildren<UISafeAreaRectTransform>();
        if (safeArea)
        {
            if (safeArea.GetComponentInParent<UIPlayerBasedCanvas>() != this)
            {
                parent = transform;
            }
            else
                parent = safeArea.transform;
        }
        AsyncOperationHandle<GameObject> handle = prefab.InstantiateAsync(parent, false);
        handle.Completed += x =>
        {
            if (x.Status == AsyncOperationStatus.Succeeded)
            {
                
                RectTransform rectTransform = x.Result.GetComponent<RectTransform>();
                UIElement instance = x.Result.GetComponent<UIElement>();
                if (instance && rectTransform)
                {
                    // Reads the layout right after instantiation so it can be restored after
                    // onCreated, undoing any anchor or offset changes made in between.
                    Vector2 offsetMin = rectTransform.offsetMin;
                    Vector2 offsetMax = rectTransform.offsetMax;
                    Vector2 anchorMin = rectTransform.anchorMin;
                    Vector2 anchorMax = rectTransform.anchorMax;
                
                    // Ties the release of the Addressables instance to the destruction of the
                    // spawned object.
                    UIOnDestroyCallback callback = instance.gameObject.AddComponent<UIOnDestroyCallback>();
                    if (callback)
                    {
                        callback.onDestroyed += uiObj =>
                        {
                            Addressables.ReleaseInstance(uiObj);
                        };
                    }
                    // The new panel starts hidden; onCreated decides whether and when to show it.
                    instance.ForceHide();
                    NetworkCoroutine.Instance.StartCoroutine(CreateDelayed());
                    
                    // Waits one frame. If the instance and its RectTransform still exist, it calls
                    // onCreated, zeroes the local z, resets the scale to one and restores the
                    // stored anchors and offsets.
                    IEnumerator CreateDelayed()
                    {
                        yield return null;

                        if (instance && rectTransform)
                        {
                            onCreated?.Invoke(instance);
                            var transformInstanceLocalPos = instance.transform.localPosition;
                            transformInstanceLocalPos.z = 0;
                            instance.transform.localPosition = transformInstanceLocalPos;
                            instance.transform.localScale = Vector3.one;		
                            rectTransform.offsetMin = offsetMin;
                            rectTransform.offsetMax = offsetMax;
                            rectTransform.anchorMin = anchorMin;
                            rectTransform.anchorMax = anchorMax;
                        }
                    }
                }
                else
                {
                    // The spawned prefab has no UIElement or RectTransform, so its instance is
                    // released at once.
                    Addressables.ReleaseInstance(handle);
                    Debug.LogError("Can't spawn UI because the UI isn't a UIElement");
                }
            }
        };
    }	

    /// <summary>
    /// Synchronous. Uses any safe-area child as the parent, without the canvas check
    /// CreateAddressable makes.
    /// </summary>
    public virtual UIElement Create(UIElement prefab)
    {
        Transform parent = transform;
        UISafeAreaRectTransform safeArea = GetComponentInChildren<UISafeAreaRectTransform>();
        if (safeArea)
            parent = safeArea.transform;
        return Instantiate(prefab, parent, false);
    }

    /// <summary>
    /// Cancels a pending delayed hide only if the element is showing at the time of the call.
    /// </summary>
    public virtual void Hide()
    {
        if (!this)
            return;
        if (IsShowing())
        {
            if (hideCoroutine != null)
            {
                StopCoroutine(hideCoroutine);
                hideCoroutine = null;
            }

            gameObject.SetActive(false);
            onHide?.Invoke();
        }
    }

    /// <summary>
    /// Does not cancel a pending delayed hide, and always raises onForceHide.
    /// </summary>
    public virtual void ForceHide()
    {
        if (!this)
            return;
        if (IsShowing())
        {
            gameObject.SetActive(false);
            onHide?.Invoke();
        }

        onForceHide?.Invoke();
    }

    /// <summary>
    /// Each call restarts the timer. The coroutine runs on this element, so the element must be
    /// active to start it.
    /// </summary>
    public virtual void Hide(float delayTime)
    {
        if (hideCoroutine != null)
        {
            StopCoroutine(hideCoroutine);
            hideCoroutine = null;
        }
        hideCoroutine = StartCoroutine(HideDelayed());
        
        IEnumerator HideDelayed()
        {
            // Real time ignores Time.timeScale; for example, Hide(0.5f) still hides after half a
            // second while the game is paused.
            yield return new WaitForSecondsRealtime(delayTime);
            Hide();
        }
    }

    /// <summary>
    /// Delayed shows do not cancel each other or a pending delayed hide; each call shows the
    /// element once its delay ends.
    /// </summary>
    public virtual void Show(float delayTime)
    {
        NetworkCoroutine.Instance.StartCoroutine(ShowDelayed());
        
        IEnumerator ShowDelayed()
        {
            yield return new WaitForSecondsRealtime(delayTime);
            // Run on the shared runner, so that a hidden (inactive) element can start it; one
            // destroyed meanwhile is not shown.
            if (this)
                Show();
        }
    }

    public virtual void Toggle()
    {
        if(IsShowing())
            Hide();
        else
            Show();
    }

    /// <summary>
    /// These four calls do nothing when no PlayerEventSystem is available.
    /// </summary>
    public void AddLBPressedCallback(Action OnLBPressed)
    {
        if(GetPlayerEventSystem())
            GetPlayerEventSystem().AddLBPressedCallback(OnLBPressed);
    }
    
    public void AddRBPressedCallback(Action OnRBPressed)
    {
        if(GetPlayerEventSystem())
            GetPlayerEventSystem().AddRBPressedCallback(OnRBPressed);
    }
    
    public void RemoveLBPressedCallback(Action OnLBPressed)
    {
        if(GetPlayerEventSystem())
            GetPlayerEventSystem().RemoveLBPressedCallback(OnLBPressed);
    }
    
    public void RemoveRBPressedCallback(Action OnRBPressed)
    {
        if(GetPlayerEventSystem())
            GetPlayerEventSystem().RemoveRBPressedCallback(OnRBPressed);
    }
	
    /// <summary>
    /// Uses activeSelf, so an element whose parent is inactive still counts as showing.
    /// </summary>
    public virtual bool IsShowing()
    {
        return this && gameObject.activeSelf;
    }

    public GameObject GetSelected()
    {
        if (GetPlayerEventSystem())
        {
            return GetPlayerEventSystem().GetSelected();
        }
        return null;
    }

    public void SetSelected(GameObject selected)
    {
        var playerEventSystem = GetPlayerEventSystem();
        if (playerEventSystem)
        {
            playerEventSystem.SetSelected(selected);
        }
    }

    /// <summary>
    /// Returns the ConstantEventSystem singleton only once Rewired is ready; every caller treats
    /// null as "do nothing".
    /// </summary>
    public virtual PlayerEventSystem GetPlayerEventSystem()
    {
        if (!ReInput.isReady)
            return null;
        return UnitySingleton<ConstantEventSystem>.Instance;
    }

    /// <summary>
    /// Returns Custom before Rewired is ready, which makes ForceShow's joystick check fail.
    /// </summary>
    public virtual ControllerType GetActiveControllerType()
    {
        if (!ReInput.isReady)
            return ControllerType.Custom;
                
        return ReInput.controllers.GetLastActiveControllerType();
    }

    /// <summary>
    /// Scans players in order and returns the first one that owns the last active controller, or
    /// null when no player owns it.
    /// </summary>
    public Player GetLastActivePlayer()
    {
        Controller mostRecentController = ReInput.controllers.GetLastActiveController();
        Player p = null;
        foreach (Player player in ReInput.players.Players)
        {
            if (player != null && player.controllers.ContainsController(mostRecentController))
            {
                p = player;
                break;
            }
        }

        return p;
    }
    
    /// <summary>
    /// With bForceSelected, selects the object at once, skipping the CanvasGroup check that
    /// SetFirstSelected() makes.
    /// </summary>
    public void SetFirstSelected(GameObject firstSelected, bool bForceSelected)
    {
        this.firstSelected = firstSelected;
        if (bForceSelected)
        {
            SetSelected(firstSelected);
        }
    }

    public GameObject GetFirstSelected()
    {
        return firstSelected;
    }

    /// <summary>
    /// Only the first call has an effect. This element is passed to Pause, and ResumeInput passes
    /// the same element to Resume.
    /// </summary>
    public void PauseInput()
    {
        if (bPauseInput)
            return;
        
        bPauseInput = true;
        UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(localController =>
        {
            if (localController)
            {
                PlayerControllerInputManager inputManager = localController.GetPlayerControllerInputManager();
                if(inputManager)
                    inputManager.Pause(this);
            }
        });
    }
    
    public void ResumeInput()
    {
        if (!bPauseInput)
            return;
        
        bPauseInput = false;
        UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(localController =>
        {
            if (localController)
            {
                PlayerControllerInputManager inputManager = localController.GetPlayerControllerInputManager();
                if(inputManager)
                    inputManager.Resume(this);
            }
        });
    }
}
