/*
 * Fills one task row: heading tasks show neither dot nor tick, other tasks show a dot while open
 * and a tick once completed, and the text is struck through exactly when the task is completed, so
 * Setup can be called again on the same row.
 */
using TMPro;
using UnityEngine;

public class UIPlayerBasedToDoListMissionTask : UIElement
{
    // VARIABLES
    [SerializeField]
    private GameObject dotGameObject;
    [SerializeField]
    private GameObject tickGameObject;
    [SerializeField]
    private TextMeshProUGUI tmpText;
    public void Setup(WorldMissionTask task)
    {
        if(dotGameObject)
        {
            dotGameObject.gameObject.SetActive(!task.IsTaskHeading() && !task.IsTaskCompleted());
        }
        if (tickGameObject)
        {
            tickGameObject.gameObject.SetActive(!task.IsTaskHeading() && task.IsTaskCompleted());
        }

        if(tmpText)
        {
            tmpText.text = task.GetTaskText();
            if(task.IsTaskCompleted())
            {
                tmpText.fontStyle |= FontStyles.Strikethrough;
            }
            else
            {
                tmpText.fontStyle &= ~FontStyles.Strikethrough;
            }
        }
    }
}
