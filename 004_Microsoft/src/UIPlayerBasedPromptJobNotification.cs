/*
 * A job notification driven by a legacy Animation component. Show plays showClip and passes
 * ShowTime to the base Hide overload, and Hide plays hideClip; each clip plays only when both the
 * Animation and that clip are assigned.
 */
using UnityEngine;

public class UIPlayerBasedPromptJobNotification : UIElement
{
    [SerializeField]
    private new Animation animation;

    [SerializeField]
    private AnimationClip showClip;

    [SerializeField]
    private AnimationClip hideClip;

    private const float ShowTime = 3.0f;

    protected override void Awake()
    {
        base.Awake();
    }

    public override void Show()
    {
        base.Show();

        if (animation && showClip)
        {
            animation.Play(showClip.name);
        }

        Hide(ShowTime);
    }

    public override void Hide()
    {
        if (animation && hideClip)
        {
            animation.Play(hideClip.name);
        }
    }
}
