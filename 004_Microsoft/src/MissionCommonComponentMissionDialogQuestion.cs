/*
 * Plays a question dialog, then a follow-up dialog picked by the answer. PlayDialog waits on the
 * question's PlayDialogLocally; its callback records the answer, applies the matching setter when
 * bShouldApplyVariable is true, and forwards the result to the caller. Once the question coroutine
 * ends, correctDialog or wrongDialog plays if assigned. DisableSaving and EnableSaving add or
 * remove one stop-saving handle through both setters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
[Serializable]
public class MissionCommonComponentMissionDialogQuestion
{
    [SerializeField] private MissionDialogQuestionScriptableObject questionDialog;
    [SerializeField] private MissionDialogScriptableObject correctDialog;
    [SerializeField] private MissionDialogScriptableObject wrongDialog;
    [SerializeField] private MissionCommonVarSetter questionCorrectVar;
    [SerializeField] private MissionCommonVarSetter questionWrongVar;

    public void DisableSaving(UnityEngine.Object handle)
    {
        questionCorrectVar?.AddStopSavingVar(handle);
        questionWrongVar?.AddStopSavingVar(handle);
    }

    public void EnableSaving(UnityEngine.Object handle)
    {
        questionCorrectVar?.RemoveStopSavingVar(handle);
        questionWrongVar?.RemoveStopSavingVar(handle);
    }
    
    public IEnumerator PlayDialog(List<PlayerController> controllers, Action<bool> callback, bool bShouldApplyVariable = true)
    {
        if (questionDialog)
        {
            bool bCorrect = false;
            // bCorrect is captured by the lambda and stays false if the callback never fires, so
            // in that case the wrong branch plays.
            yield return questionDialog.PlayDialogLocally(controllers, (bAnswerCorrect) =>
            {
                bCorrect = bAnswerCorrect;
                if (bShouldApplyVariable)
                {
                    ApplyVariable(bCorrect);
                }
                callback?.Invoke(bCorrect);
            });

            // Read only after the question coroutine has finished, so the callback's value is in
            // place.
            if (bCorrect)
            {
                if (correctDialog)
                {
                    yield return correctDialog.PlayDialogLocally(controllers, null);
                }
            }
            else
            {
                if (wrongDialog)
                {
                    yield return wrongDialog.PlayDialogLocally(controllers, null);
                }
            }
        }
    }

    /// <summary>
    /// Calls Apply with its default bSave, so unlike dialog-line setters these changes are saved.
    /// </summary>
    public void ApplyVariable(bool bCorrect)
    {
        if (bCorrect)
        {
            questionCorrectVar.Apply();
        }
        else
        {
            questionWrongVar.Apply();
        }
    }
}
