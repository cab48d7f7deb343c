/*
 * Fills a fixed set of control hint slots from ControlTextData entries, then shows the canvas.
 * Show hides every slot first so entries from an earlier call do not remain, fills the slots in
 * order and rebuilds the layout so the visible hints are laid out again.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedMissionControls : UIPlayerBasedCanvas
{
    [SerializeField] private UIMissionControlsText[] displayControls;
    [SerializeField] private RectTransform layoutRectTransfrom;

    public void Show(params ControlTextData[] textDatas)
    {
        if (textDatas == null)
        {
            // A null array returns before anything is hidden or shown.
            return;
        }

        if (displayControls != null)
        {
            //Hide the displays
            for (int i = 0; i < displayControls.Length; ++i)
            {
                displayControls[i].ForceHide();
            }

            //Show the displays
            int length = textDatas.Length;
            // Extra entries are dropped with an error. Seven vehicle entries in five slots would
            // show only the first five.
            if (length > displayControls.Length)
            {
                length = displayControls.Length;
                Debug.LogError("You cannot display more then " + length + " controls");
            }

            for (int i = 0; i < length; ++i)
            {
                var textData = textDatas[i];
                displayControls[i].Show(textData.displayText,textData.actionName);
            }
        }
        
        base.Show();

        LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRectTransfrom);
    }

}
