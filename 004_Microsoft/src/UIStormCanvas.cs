using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The storm's screen for a player: the cyclone darkening (0 none, 1 full) and the circle fade the
/// storm uses on entry and exit.
/// </summary>
public class UIStormCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPlayerBasedEffectsFade fadeCircleEffect;
    [SerializeField] private Graphic cycloneImage;

    private float cyclonePercent;

    public void SetStormScreenCyclonePercent(float percent)
    {
        cyclonePercent = Mathf.Clamp01(percent);
        if (cycloneImage)
        {
            Color color = cycloneImage.color;
            color.a = cyclonePercent;
            cycloneImage.color = color;
        }
    }

    public UIPlayerBasedEffectsFade GetFadeCircleEffect()
    {
        return fadeCircleEffect;
    }
}
