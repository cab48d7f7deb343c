/*
 * Selectable that drives a linked Slider from directional UI input and passes its own selection on
 * to it. OnUIMove nudges the value along the slider's axis, using horizontal input for left-right
 * sliders and vertical input for bottom-top ones. GetHoldingButtonDirection reports the same axis.
 * SetSliderSpeed changes the rate for later moves.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UISlider : Selectable, IUIMove
{
    [SerializeField]
    private Slider slider;

    [SerializeField]
    private float sliderSpeed = 1.0f;

    public void OnUIMove(AxisEventData axisEvent)
    {
        if (slider)
        {
            // Each call adds input × deltaTime × sliderSpeed: a speed of 1, full input and 0.016 s
            // add 0.016, and Slider.value clamps the sum to its range.
            var value = slider.value;
            switch (slider.direction)
            {
                case Slider.Direction.LeftToRight:
                    value += axisEvent.moveVector.x * Time.deltaTime * sliderSpeed;
                    break;
                case Slider.Direction.RightToLeft:
                    value += axisEvent.moveVector.x * Time.deltaTime * sliderSpeed;
                    break;
                case Slider.Direction.BottomToTop:
                    value += axisEvent.moveVector.y * Time.deltaTime * sliderSpeed;
                    break;
                case Slider.Direction.TopToBottom:
                    value += axisEvent.moveVector.y * Time.deltaTime * sliderSpeed;
                    break;
            }
            slider.value = value;
        }
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        if (slider)
        {
            // Forwards the event so the linked Slider enters and leaves its selected state
            // together with this wrapper.
            slider.OnSelect(eventData);
        }
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);

        if (slider)
        {
            slider.OnDeselect(eventData);
        }
    }

    public UIMoveDirectionHold GetHoldingButtonDirection()
    {
        // A direction outside the four known ones reports None.
        switch(slider.direction)
        {
            case Slider.Direction.LeftToRight:
                return UIMoveDirectionHold.Horizontal;
            case Slider.Direction.RightToLeft:
                return UIMoveDirectionHold.Horizontal;
            case Slider.Direction.BottomToTop:
                return UIMoveDirectionHold.Vertical;
            case Slider.Direction.TopToBottom:
                return UIMoveDirectionHold.Vertical;
            default:
                return UIMoveDirectionHold.None;
        }
    }

    public void SetSliderSpeed(float sliderSpeed)
    {
        this.sliderSpeed = sliderSpeed;
    }
}
