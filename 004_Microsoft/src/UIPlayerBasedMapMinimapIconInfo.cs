/*
 * Pop-up panel that describes one hovered map icon. Open fills the sprite, title and description
 * from the icon's info data and starts a scale-up coroutine; Close starts a scale-down coroutine.
 * bOpen changes only when a coroutine finishes, and a non-null coroutine means an animation is
 * running, during which Open and Close are ignored. Each scale step also enlarges the selected
 * icon for that player through a scale offset, which is reset when the panel closes or is
 * disabled.
 */
using System.Collections;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedMapMinimapIconInfo : UIElement
{
    [SerializeField] private float openSeconds = 0.5f;
    [SerializeField] private float closeSeconds = 0.5f;
    [SerializeField] private Transform renderTransform;
    [SerializeField, EventRef] private string openSound = "event:/UI/UI_Map_Text_PopUp";
    [SerializeField, EventRef] private string closeSound = "event:/UI/UI_Map_Text_PopDown";
    [SerializeField] private AnimationCurve openCurve;
    [SerializeField] private AnimationCurve closeCurve;
    [SerializeField] private Image iconImage;
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI descriptionText;

    private MinimapIcon currentlySelectedIcon = null;
    private Coroutine coroutine = null;
    private bool bOpen = false;
    private PlayerController playerController = null;

    protected override void Awake()
    {
        base.Awake();
        if (renderTransform)
        {
            renderTransform.gameObject.SetActive(false);
        }
    }
    
    protected override void OnDisable()
    {
        base.OnDisable();
        // Unity stops a behaviour's coroutines when it is disabled, so the handle is cleared here;
        // otherwise IsAnimating would report true forever.
        coroutine = null;
        if (currentlySelectedIcon && playerController)
        {
            currentlySelectedIcon.ResetPlayerIconScaleOffset(playerController);
        }
        currentlySelectedIcon = null;
    }
    
    public void Open(MinimapIcon minimapIcon, PlayerController playerController)
    {
        if(IsAnimating())
            return;
        
        // Also refuses while an icon is still selected. The selection is cleared only at the end
        // of the close animation, so a close must complete before another open.
        if (bOpen || !gameObject.activeInHierarchy || currentlySelectedIcon)
            return;
        
        MinimapIconMapInfo minimapIconMapInfo = minimapIcon.GetInfoData();
        if (minimapIconMapInfo == null)
            return;
        
        if (iconImage)
        {
            // The info data's override sprite, when set, takes priority over the icon's own
            // sprite.
            iconImage.sprite = minimapIconMapInfo.GetOverrideIcon() ? minimapIconMapInfo.GetOverrideIcon() : minimapIcon.GetIconSprite();
        }

        if (titleText)
        {
            titleText.text = minimapIconMapInfo.GetTitle();
        }

        if (descriptionText)
        {
            descriptionText.text = minimapIconMapInfo.GetDescription();
        }

        this.playerController = playerController;
        currentlySelectedIcon = minimapIcon;
        coroutine = StartCoroutine(IconInfoAnimating(true, openSeconds));
    }

    public void Close()
    {
        if(IsAnimating())
            return;
        
        if (!bOpen || !gameObject.activeInHierarchy)
            return;

        coroutine = StartCoroutine(IconInfoAnimating(false, closeSeconds));
    }

    private IEnumerator IconInfoAnimating(bool bOpen,float seconds)
    {
        if (!renderTransform)
            yield break;
        
        // The parameter bOpen hides the field of the same name. The field is written only at the
        // end, so IsOpen keeps its old value for the whole animation.
        AnimationCurve curve;
        if (bOpen)
        {
            if (!string.IsNullOrEmpty(openSound))
                RuntimeManager.PlayOneShot(openSound);

            curve = openCurve;
            float evaluation = curve.Evaluate(0f);
            SetScale(evaluation);
            // The scale is set to the curve's start before activating, so the panel never appears
            // for a frame at its old size.
            renderTransform.gameObject.SetActive(true);
        }
        else
        {
            if (!string.IsNullOrEmpty(closeSound))
                RuntimeManager.PlayOneShot(closeSound);

            curve = closeCurve;
            float evaluation = curve.Evaluate(0f);
            SetScale(evaluation);
        }
        
        float time = Time.time;
        float t = 0.0f;
        // t is elapsed time divided by duration: with 0.5 seconds, 0.25 seconds in gives t = 0.5.
        // The loop yields before each step and ends on the first frame past t = 1, so the last
        // value comes from just beyond the curve's end.
        while (t <= 1.0f)
        {
            yield return null;
            t = (Time.time - time) / seconds;
            float evaluation = curve.Evaluate(t);
            SetScale(evaluation);
        }

        if (!bOpen)
        {
            // The panel is hidden and the icon's offset reset only after the close animation has
            // played.
            renderTransform.gameObject.SetActive(false);
            if (currentlySelectedIcon)
            {
                if (playerController)
                {
                    currentlySelectedIcon.ResetPlayerIconScaleOffset(playerController);
                }
                currentlySelectedIcon = null;
            }
        }

        this.bOpen = bOpen;
        coroutine = null;
    }

    public bool IsAnimating()
    {
        return coroutine != null;
    }

    public bool IsOpen()
    {
        return bOpen;
    }

    private void SetScale(float scale)
    {
        transform.localScale = scale * Vector3.one;
        if (currentlySelectedIcon && playerController)
        {
            // The offset is one more than the panel scale: a curve value of 0 gives 1 and a value
            // of 1 gives 2.
            currentlySelectedIcon.SetPlayerIconScaleOffset(playerController.GetLocalPlayerid(),scale + 1.0f);
        }
    }

    public MinimapIcon GetSelectedMinimapIcon()
    {
        return currentlySelectedIcon;
    }
}
