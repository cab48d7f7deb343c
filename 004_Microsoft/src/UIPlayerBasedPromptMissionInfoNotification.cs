/*
 * A mission notification that shows a mission's title and description using the Animator's Show
 * and Hide triggers; Show passes ShowTime to the base Hide overload every time.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedPromptMissionInfoNotification : UIPlayerBasedElement
{
    [SerializeField]
    private TextMeshProUGUI missionTitleText;

    [SerializeField]
    private TextMeshProUGUI missionDescriptionText;
    private Animator animator;

    private const float ShowTime = 3.0f;

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
    }

    public void Show(WorldMissionInfo missionInfo)
    {
        // The animation starts before the texts are set, within the same call. missionInfo must
        // not be null, because it is dereferenced whenever a text field is assigned.
        Show();

        if (missionTitleText)
        {
            missionTitleText.text = missionInfo.GetMissionTitle();
        }

        if (missionDescriptionText)
        {
            missionDescriptionText.text = missionInfo.GetMissionDescription();
        }
    }

    public override void Show()
    {
        base.Show();

        if (animator)
        {
            animator.SetTrigger("Show");
        }

        Hide(ShowTime);
    }

    public override void Hide()
    {
        if (animator)
        {
            animator.SetTrigger("Hide");
        }
    }
}
