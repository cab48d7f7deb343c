/*
 * Holds the arcade, freemode and utility sub-canvases. Awake force-hides the freemode and utility
 * ones after the base Awake but leaves the arcade canvas as it is, and getters expose all three.
 */
using UnityEngine;
using Rewired;

public class UIPlayerBasedGamemodeCanvas : UIPlayerBasedCanvas
{
    [SerializeField] UIPlayerBasedArcadeCanvas uiArcadeCanvas;
    [SerializeField] UIPlayerBasedFreemodeCanvas uIFreemode;
    [SerializeField] UIPlayerBasedGamemodeUtils uIGamemodeUtils;

    protected override void Awake() {
        base.Awake();

        uIFreemode?.ForceHide();
        uIGamemodeUtils?.ForceHide();
    }

    public UIPlayerBasedArcadeCanvas GetUIArcadeCanvas() {
        return uiArcadeCanvas;
    }

    public UIPlayerBasedFreemodeCanvas GetUIFreemode() {
        return uIFreemode;
    }

    public UIPlayerBasedGamemodeUtils GetUIGamemodeUtils() {
        return uIGamemodeUtils;
    }
}
