/*
 * Force-hides its timer child on Awake, after the base element's Awake has run.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedGamemodeUtils : UIPlayerBasedElement
{
    [SerializeField] UIPlayerBasedGamemodeUtilsTimer utilsTimer;

    protected override void Awake() {
        base.Awake();

        utilsTimer?.ForceHide();
    }
}
