/*
 * Rotates loading tips in a text field, changing the tip every tipShowTimeSeconds. If overrideTips
 * is set, it is shuffled once in Start and is the only source used. Otherwise a random tip comes
 * from the shared tip set. When no tip is available, the text is cleared and hideWhenNoTip is
 * turned off.
 */
using UnityEngine;

using TMPro;

[DisallowMultipleComponent]
public class UILoadingTip : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI text = null;
    [SerializeField] private GameObject hideWhenNoTip;
    [SerializeField] private float tipShowTimeSeconds = 4.0f;
    [SerializeField] private TipsScriptableObject overrideTips = null;

    private float time = 0.0f;
    private bool bHasTip = false;

    void Start()
    {
        if (overrideTips)
        {
            overrideTips.Shuffle();
        }

        ShowNextTip();
    }

    void Update()
    {
        // While there is no tip, a new one is tried every frame. Once a tip is shown, it is
        // changed only when the interval has passed.
        if (Time.time - time >= tipShowTimeSeconds || !bHasTip)
        {
            ShowNextTip();
        }   
    }

    private void ShowNextTip()
    {
        // The timer restarts even when text is not assigned, so the interval is measured from the
        // last attempt.
        time = Time.time;

        if (!text)
        {
            return;
        }

        if (overrideTips)
        {
            text.text = overrideTips.GetRandomTip_Internal();
            bHasTip = true;
            hideWhenNoTip.SetActive(true);
            return;
        }
        
        string tip;
        if(TipsScriptableObject.GetRandomTip(out tip))
        {
            text.text = tip;
            bHasTip = true;
            hideWhenNoTip.SetActive(true);
        }
        else
        {
            text.text = "";
            bHasTip = false;
            hideWhenNoTip.SetActive(false);
        }
    }
}
