/*
 * Adds localized objective text to the panel: once the base has cleared and hidden the objective,
 * the localized string is set with visibility on.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

public class JobMissionObjectiveText : JobMissionObjective
{
    [SerializeField]
    string objectiveText;

    [SerializeField]
    private LocalizedString objectiveLocalized;

    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);
        SetJobObjective(objectiveLocalized.GetLocalizedString(), playerController);
    }
}
