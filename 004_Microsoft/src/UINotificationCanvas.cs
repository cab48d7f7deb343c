using UnityEngine;

public class UINotificationCanvasInstance : UnitySingleton<UINotificationCanvas>
{
}

/// <summary>
/// UI Canvas that handles notifications that can obstruct the UI
/// </summary>
[UnitySingletonAttribute(UnitySingletonAttribute.Type.RootCanvasComponent, true, "Prefabs/UI/Notification-Canvas", false, true)]
public class UINotificationCanvas : UICanvas
{
    [SerializeField]
    private UINotificationPrompt notificationPrompt;

    /// <summary>
    /// Awake hands off to base.Start on purpose, so this canvas is not kept across scene loads.
    /// </summary>
    protected override void Awake()
    {
        // Do not call the base Awake as that will mark this as DontDestroyOnLoad and we don't want that
        base.Start();

        notificationPrompt?.ForceHide();
    }

    public void ShowPrompt(string text)
    {
        notificationPrompt?.ShowPrompt(text);
    }

    /// <summary>
    /// The delay is passed on to the prompt's Hide overload.
    /// </summary>
    public void HidePrompt(float delayTime = 0.0f)
    {
        notificationPrompt?.Hide(delayTime);
    }

    /// <summary>
    /// Reports false when no prompt is assigned.
    /// </summary>
    public bool IsPromptShowing()
    {
        bool showing = false;
        if(notificationPrompt)
        {
            showing = notificationPrompt.IsShowing();
        }
        return showing;
    }
}
