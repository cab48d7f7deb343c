/*
 * Shows the minimap's render texture, compass rotation and the input glyph for the map action.
 * Show and Hide are ignored while any lock handle is held. A separate set of handles counts
 * requests to hide only the map content.
 */
using Rewired;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIGameplayMinimap : UIPlayerBasedElement
{
    private const string Map_Rewired = "Map";

    [SerializeField]
    private GameObject minimapItself;

    [SerializeField]
    private RawImage minimapImage;
    [SerializeField]
    private RectTransform northAnchor;

    [SerializeField]
    private Image mapGlypthImage;

    [SerializeField]
    private GameObject disabledGameObject;

    /// <summary>
    /// Lock handles are kept in a list, so the same handle added twice needs two Unlock calls.
    /// Unlock does not re-run Show or Hide.
    /// </summary>
    private List<object> handles = new List<object>();
    private List<object> hideMinimapOnlyHandles = new List<object>();

    protected override void Awake()
    {
        base.Awake();

        if(disabledGameObject)
        {
            // The disabled overlay starts hidden until SetDisabledVisible turns it on.
            disabledGameObject.SetActive(false);
        }
    }

    protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);

        UpdateMapIcon();
    }

    public void SetRenderTexture(RenderTexture renderTexture)
    {
        if (minimapImage)
        {
            minimapImage.texture = renderTexture;
        }
    }

    public void SetNorthAnchorZRotation(float angle)
    {
        if(northAnchor)
        {
            // Quaternion.AngleAxis takes degrees, so the angle turns the north marker about the
            // screen's Z axis.
            northAnchor.transform.localRotation = Quaternion.AngleAxis(angle, Vector3.forward);
        }
    }

    private void UpdateMapIcon()
    {
        if (mapGlypthImage)
        {
            Player player = GetRewiredPlayer();
            mapGlypthImage.sprite = InputGlyphs.GetGlyph(player, Map_Rewired);
            // The image turns off when no glyph is found for the current controller, rather than
            // showing an empty sprite.
            mapGlypthImage.enabled = mapGlypthImage.sprite;
        }
    }

    public override void Show()
    {
        if(handles.Count == 0)
        {
            base.Show();

            UpdateMapIcon();
        }
    }

    public override void Hide()
    {
        if (handles.Count == 0)
        {
            base.Hide();
        }
    }

    public void Lock(object handle)
    {
        handles.Add(handle);
    }

    public void Unlock(object handle)
    {
        handles.Remove(handle);
    }

    public void SetDisabledVisible(bool bVisible)
    {
        if(disabledGameObject)
        {
            disabledGameObject.SetActive(bVisible);
        }
    }

    public void SetMinimapOnlyVisible(object handle, bool bVisible)
    {
        if(bVisible)
        {
            // An unknown handle is ignored, and the map reappears only when the last hiding handle
            // is removed. For example, A hides, B hides, A shows and the map stays hidden; B shows
            // and it appears.
            if(!hideMinimapOnlyHandles.Remove(handle))
            { 
                return; 
            }

            if(hideMinimapOnlyHandles.Count != 0)
            { 
                return; 
            }
        }
        else
        {
            hideMinimapOnlyHandles.Add(handle);

            // Only the first hide request (count 0 to 1) deactivates the map; later ones only add
            // to the count.
            if(hideMinimapOnlyHandles.Count != 1)
            { 
                return;
            }
        }

        if(minimapItself)
        {
            minimapItself.gameObject.SetActive(bVisible);
        }
    }
}
