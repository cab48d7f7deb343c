/*
 * Per-player widget showing a job icon and an optional objective text line whose parent object can
 * be toggled.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIJobComponentJobIconObjective : UIPlayerBasedElement
{
    [SerializeField]
    Image iconImage = null;

    [SerializeField]
    TextMeshProUGUI objectiveText = null;

    [SerializeField]
    GameObject objectiveParent = null;



    public void SetJobIcon(Sprite sprite)
    {
        if (iconImage)
        {
            iconImage.sprite = sprite;
        }
    }


    public void SetTextObjectiveVisible(bool bVisible)
    {
        if (objectiveParent)
        {
            // Skips SetActive when the parent is already in the requested state.
            if (objectiveParent.activeSelf == bVisible)
            {
                return;
            }
            
            objectiveParent.SetActive(bVisible);
        }
    }

    public void SetTextObjective(string objective)
    {
        if (objectiveText)
        {
            objectiveText.text = objective;
        }
    }
}
