/*
 * Drives the per-player fishing HUD: a prompt glyph for catching, a progress slider with a reel-in
 * glyph, two animators for the fish and the slider, and an area icon with a title. Callers switch
 * each piece on and off through the Show, Hide and Set methods. The action names given to the
 * glyph Show methods are kept so that OnLastActiveControllerChanged can swap the glyph sprites to
 * match whichever controller the player used last. Animator bools carry the wriggling and
 * wrong-reel states, and HideCatchingSlider clears the reel glyph and the wriggle along with the
 * slider.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIFishingJob : UIPlayerBasedCanvas
{
    [SerializeField]
    Image readyToCatchGlythImage = null;

    [SerializeField]
    Slider catchingSlider = null;

    [SerializeField]
    Image readyToRealInGlythImage = null;

    [SerializeField]
    Animator catchingFishAnimator = null;

    [SerializeField]
    Animator catchingFishSliderAnimator = null;

    [SerializeField]
    Image areaImage = null;

    [SerializeField]
    TextMeshProUGUI areaTitleText = null;


    /// <summary>
    /// Kept from the last ShowReadyToCatchGlyth or ShowReadyToRealInGlyth call so the glyph can be
    /// looked up again when the active controller changes.
    /// </summary>
    string readyToCatch_ActionName = null;
    string readyToRealIn_ActionName = null;

    protected override void Awake()
    {
        base.Awake();
        // Starts with the catch prompt and the slider hidden; keepAnimatorStateOnDisable keeps the
        // fish and slider animations where they were if the canvas is disabled and re-enabled.
        if (readyToCatchGlythImage)
        {
            readyToCatchGlythImage.enabled = false;
        }
        if (catchingSlider)
        {
            catchingSlider.gameObject.SetActive(false);
        }

        if (catchingFishAnimator)
        {
            catchingFishAnimator.keepAnimatorStateOnDisable = true;
        }

        if (catchingFishSliderAnimator)
        {
            catchingFishSliderAnimator.keepAnimatorStateOnDisable = true;
        }
    }


    public void ShowCatchingSlider()
    {
        if (catchingSlider)
        {
            catchingSlider.gameObject.SetActive(true);
        }
    }

    public void HideCatchingSlider()
    {
        if (catchingSlider)
        {
            catchingSlider.gameObject.SetActive(false);
        }
        HideReadyToRealInGlyth();
        SetIsWriggling(false);
    }


    public void SetCatchingSliderValue(float value)
    {
        if (catchingSlider)
        {
            // The slider is driven inverted: a value of 0.25 shows as 0.75, so the bar fills as
            // the given value falls.
            catchingSlider.value = 1.0f - value;
        }
    }

    public void ShowReadyToCatchGlyth(string actionName)
    {
        if (!readyToCatchGlythImage)
        {
            return;
        }

        // The image is enabled before the update because UpdateReadyToCatchGlyth only assigns a
        // sprite while the image is enabled.
        readyToCatchGlythImage.enabled = true;
        readyToCatch_ActionName = actionName;
        UpdateReadyToCatchGlyth();
    }

    public void HideReadyToCatchGlyth()
    {
        if (readyToCatchGlythImage)
        {
            readyToCatchGlythImage.enabled = false;
        }
    }

    public void SetIsWronglyRealingIn(bool bIsWronglyRealingIn)
    {
        if (catchingFishSliderAnimator)
        {
            catchingFishSliderAnimator.SetBool("bRealingInWrong", bIsWronglyRealingIn);
        }
    }

    public void SetIsWriggling(bool bIsWriggling)
    {
        if (catchingFishAnimator)
        {
            catchingFishAnimator.SetBool("bWriggle", bIsWriggling);
        }
    }

    public void ShowReadyToRealInGlyth(string actionName)
    {
        if (!readyToRealInGlythImage)
        {
            return;
        }

        readyToRealIn_ActionName = actionName;
        readyToRealInGlythImage.enabled = true;
        UpdateReadyToRealInGlyth();
    }

    public void HideReadyToRealInGlyth()
    {
        if (!readyToRealInGlythImage)
        {
            return;
        }

        readyToRealInGlythImage.enabled = false;
    }

    public void SetArea(FishAreaScriptableObject fishArea)
    {
        if (areaImage)
        {
            areaImage.sprite = fishArea.GetAreaIcon();
        }

        if (areaTitleText)
        {
            areaTitleText.text = fishArea.GetTitleText();
        }
    }



    /// <summary>
    /// Re-resolves both glyph sprites for the new controller; only glyphs that are currently
    /// enabled are changed.
    /// </summary>
    protected override void OnLastActiveControllerChanged(Rewired.ControllerType controllerType, Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        UpdateReadyToCatchGlyth();
        UpdateReadyToRealInGlyth();
    }



    void UpdateReadyToCatchGlyth()
    {
        if (readyToCatchGlythImage.enabled)
        {
            readyToCatchGlythImage.sprite = InputGlyphs.GetGlyph(
                GetRewiredPlayer(), readyToCatch_ActionName);
        }
    }

    void UpdateReadyToRealInGlyth()
    {
        if (readyToRealInGlythImage.enabled)
        {
            readyToRealInGlythImage.sprite = InputGlyphs.GetGlyph(
                GetRewiredPlayer(), readyToRealIn_ActionName);
        }
    }
}
