/*
 * Base for canvases driven through IUICanvas: caches the sibling Canvas and CanvasGroup, toggles
 * input through the group, and can switch the canvas to render through a given camera.
 */
using UnityEngine;

[RequireComponent(typeof(Canvas))]
[RequireComponent(typeof(CanvasGroup))]
public class UICanvas : UIElement, IUICanvas
{
    protected CanvasGroup canvasGroup;
    protected Canvas canvas;

    /// <summary>
    /// Fills only unset references, so inspector values win; the setters below repeat the lookup in
    /// case they run before Awake.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        if ( !canvasGroup )
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        if ( !canvas )
        {
            canvas = GetComponent<Canvas>();
        }
    }

    public void SetInteractable( bool bInteractable )
    {
        if ( !canvasGroup )
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        if ( canvasGroup )
        {
            canvasGroup.interactable = bInteractable;
        }
    }

    public void SetCamera( Camera camera )
    {
        if ( !canvas )
        {
            canvas = GetComponent<Canvas>();
        }

        RectTransform rec = GetComponent<RectTransform>();
        if ( rec )
        {
            // Saved before the render-mode change and written back after it, so the rect keeps its
            // anchors and offsets whatever the switch does to them.
            Vector2 anchorMin = rec.anchorMin;
            Vector2 anchorMax = rec.anchorMax;
            Vector2 offsetMin = rec.offsetMin;
            Vector2 offsetMax = rec.offsetMax;

            if ( canvas && camera )
            {
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = camera;
                canvas.planeDistance = 3;
            }

            rec.anchorMin = anchorMin;
            rec.anchorMax = anchorMax;
            rec.offsetMin = offsetMin;
            rec.offsetMax = offsetMax;
        }
    }
}
