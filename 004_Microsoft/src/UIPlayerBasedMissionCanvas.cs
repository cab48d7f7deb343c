/*
 * Facade that forwards mission UI requests to three child widgets: the dialog, the question dialog
 * and the controls hint list. Each call is skipped when its widget is not assigned. Awake
 * force-hides all three so none shows at start. ControlTextData pairs a display string with an
 * input action name for the controls list.
 */
using System;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class UIPlayerBasedMissionCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private UIPlayerBasedMissionDialog missionDialog;
    [SerializeField] private UIPlayerBasedMissionDialogQuestion missionQuestionDialog;
    [SerializeField] private UIPlayerBasedMissionControls missionControls;

    protected override void Awake()
    {
        base.Awake();
        missionDialog?.ForceHide();
        missionControls?.ForceHide();
        missionQuestionDialog?.ForceHide();
    }

    public void ShowMissionDialogQuestion(MissionDialogQuestion question,Action<MissionDialogAnswerType> onAnswerPressed)
    {
        if (missionQuestionDialog)
        {
            missionQuestionDialog.ShowQuestion(question,onAnswerPressed);
        }
    }

    public void HideMissionDialogQuestion()
    {
        if (missionQuestionDialog)
        {
            missionQuestionDialog.Hide();
        }
    }

    public void ShowMissionDialog(MissionDialogData data,bool bShowPromptText = true)
    {
        if (missionDialog)
        {
            missionDialog.ShowMissionDialog(data,bShowPromptText);
        }
    }

    public void HideMissionDialog(float delay = 0f)
    {
        if (missionDialog)
        {
            missionDialog.HideMissionDialog(delay);
        }
    }

    public void ShowMissionControls_Vehicle()
    {
        // Builds the vehicle hints from the "Gameplay" string table. The action names, including
        // the ":P" and ":N" suffixed ones, are passed unchanged to the controls list for glyph
        // lookup.
        ShowMissionControls(new ControlTextData[]
        {
            new(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay","UI_Mission_Controls_Vehicle_Forward"),"Acceleration:P"),
            new(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay","UI_Mission_Controls_Vehicle_Backward"),"Acceleration:N"),
            new(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay","UI_Mission_Controls_Vehicle_SteerLeft"),"SteerAxis:N"),
            new(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay","UI_Mission_Controls_Vehicle_SteerRight"),"SteerAxis:P"),
            new(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay","UI_Mission_Controls_Vehicle_HandBrake"),"Handbrake"),
            new(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay","UI_Mission_Controls_Vehicle_Horn"),"Horn"),
            new(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay","UI_Mission_Controls_Vehicle_ExitVehicle"), "ActionEnterExitInteract"),
        });
    }

    public void ShowMissionControls(params ControlTextData[] textDatas)
    {
        if (missionControls)
        {
            missionControls.Show(textDatas);
        }
    }

    public void HideMissionControls()
    {
        if (missionControls)
        {
            missionControls.Hide();
        }
    }

    public bool HasRequestedNextMissionDialog()
    {
        // True when the dialog has asked for the next entry or is no longer showing, so a caller
        // waiting on it also continues after the dialog hides. It returns false when no dialog is
        // assigned.
        return missionDialog && (missionDialog.HasNextRequested() || !missionDialog.IsShowing());
    }

    public bool IsShowingDialog()
    {
        return missionDialog && missionDialog.IsShowing();
    }
}

public struct ControlTextData
{
    public string displayText;
    public string actionName;

    public ControlTextData(string displayText, string actionName)
    {
        this.displayText = displayText;
        this.actionName = actionName;
    }
}
