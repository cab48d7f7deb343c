/*
 * Owns the gameplay HUD children of one player canvas: interact notification, minimap, input hints
 * and emote wheel. It sets their starting visibility in Awake and forwards show, hide and lock
 * calls to them, skipping any that are not assigned.
 */
using UnityEngine;

public class UIPlayerBasedGameplayGameCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private UIPlayerBasedGameplayInteractNotification interactNotification;
    [SerializeField]
    private UIGameplayMinimap minimap;
    [SerializeField]
    private UIPlayerBasedGameplayInputHintCanvas inputHintCanvas;
    [SerializeField]
    private UIGameplayEmoteWheel emoteWheel;

    protected override void Awake()
    {
        base.Awake();
        
        // Starting state: the input hints are visible, and the notification, minimap and emote
        // wheel are hidden.
        inputHintCanvas?.ForceShow();
        interactNotification?.ForceHide();
        minimap?.ForceHide();
        emoteWheel?.ForceHide();
    }

    public void ShowInteractNotification(object handle, string actionid, string text, bool bTextGlypth = false)
    {
        // The handle is passed through so that several callers can keep the notification up; it
        // hides only when each has called HideInteractNotification.
        interactNotification?.Show(handle, actionid, text, bTextGlypth);
    }

    public void HideInteractNotification(object handle)
    {
        interactNotification?.Hide(handle);
    }

    public void ShowEmoteWheel()
    {
        // The wheel is opened only while this canvas is active in the hierarchy.
        if(gameObject.activeInHierarchy)
        { 
            emoteWheel?.Show();
        }
    }

    public void HideEmoteWheel()
    {
        emoteWheel?.Hide();
    }

    public void ShowMinimap()
    {
        if (minimap)
        {
            minimap.Show();
        }
    }

    public void HideMinimap()
    {
        if (minimap)
        {
            minimap.Hide();
        }
    }

    public void UnlockMinimap(object handle)
    {
        if(minimap)
        {
            minimap.Unlock(handle);
        }
    }

    public void LockMinimap(object handle)
    {
        if (minimap)
        {
            // While any handle is locked, the minimap ignores ShowMinimap and HideMinimap.
            minimap.Lock(handle);
        }
    }

    public void ToggleMinimap()
    {
        minimap?.Toggle();
    }

    public UIGameplayMinimap GetMinimap()
    {
        return minimap;
    }

    public UIPlayerBasedGameplayInputHintCanvas GetInputHintCanvas()
    {
        return inputHintCanvas;
    }

    public bool IsEmoteWheelShowing()
    {
        return emoteWheel.IsShowing();
    }
}
