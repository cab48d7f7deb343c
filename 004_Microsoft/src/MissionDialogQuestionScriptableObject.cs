/*
 * Runs a multiple-choice question for local players, then branches to a follow-up.
 * PlayDialogLocally shows the question on each local player's mission canvas and waits until any
 * of them answers. It then hides the question, checks the answer against answerMask, and plays
 * correctDialog or wrongDialog through MissionDialogQuestionPostDialog.PlayLocally. That nested
 * class plays an optional preDialog, then a plain dialog, another question (which takes over the
 * completion callback) or nothing, and reports through onComplete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class MissionDialogQuestion
{
    [SerializeField]
    public LocalizedString questionText;
    [SerializeField]
    public LocalizedString answerTextA;
    [SerializeField]
    public LocalizedString answerTextB;
    [SerializeField]
    public LocalizedString answerTextC;
    [SerializeField]
    public LocalizedString answerTextD;
    /// <summary>
    /// Bit flags of the correct answers. An answer counts as correct when it shares any bit with
    /// this mask.
    /// </summary>
    [SerializeField]
    public MissionDialogAnswerType answerMask;
}

[CreateAssetMenu(fileName = "MissionDialogQuestionData", menuName = "ScriptableObjects/Dialog/MissionDialogQuestionData", order = 1)]
public class MissionDialogQuestionScriptableObject : MissionDialogBaseScriptableObject
{
    /// <summary>
    /// Questions the player about the situation
    /// </summary>
    [SerializeField]
    public MissionDialogQuestion question;

    [Serializable]
    public class MissionDialogQuestionPostDialog
    {
        /// <summary>
        /// Do this dialog before the next dialog is beginning to be prepared
        /// </summary>
        [SerializeField]
        MissionDialogScriptableObject preDialog;
        /// <summary>
        /// Start this dialog before we move onto the next dialog
        /// </summary>
        [SerializeField]
        MissionDialogBaseScriptableObject dialog;

        /// <summary>
        /// onComplete receives true, except when it is handed to a nested question, which then
        /// supplies the value itself.
        /// </summary>
        public IEnumerator PlayLocally(List<PlayerController> localControllers, Action<bool> onComplete)
        {
            // Dialog will run prior to starting the question segment
            if(preDialog)
            {
                // Played with no per-line callback, and nothing is reported for it through
                // onComplete.
                yield return preDialog.PlayDialogLocally(localControllers, null);
            }

            // Dialog to be played after an answer has been chosen
            if (dialog)
            {
                // If this dialog is just another dialog, run it through then
                if (dialog is MissionDialogScriptableObject missionDialogScriptableObject)
                {
                    yield return missionDialogScriptableObject.PlayDialogLocally(localControllers);
                    onComplete?.Invoke(true);
                }
                else if (dialog is MissionDialogQuestionScriptableObject missionQuestionScriptableObject)
                {
                    yield return missionQuestionScriptableObject.PlayDialogLocally(localControllers, onComplete);
                }
                else
                {
                    // A dialog of any other base type is not played, but completion is still
                    // reported.
                    onComplete?.Invoke(true);
                }
            }
            else
            {
                onComplete?.Invoke(true);
            }
        }
    }

    [SerializeField]
    public MissionDialogQuestionPostDialog correctDialog;
    [SerializeField]
    public MissionDialogQuestionPostDialog wrongDialog;

    public IEnumerator PlayDialogLocally(List<PlayerController> localControllers, Action<bool> onComplete)
    {
        // Null until a player picks an answer. The callbacks from every local canvas write to this
        // one variable, so any one player's answer ends the wait for all.
        MissionDialogAnswerType? answerType = null;
        var isCorrectAnswer = false;

        foreach (var controller in localControllers)
        {
            if (controller)
            {
                var playerBasedUI = controller.GetPlayerBasedUI();
                if (playerBasedUI)
                {
                    var playerBasedMissionCanvas = playerBasedUI.GetUIMissionCanvas();
                    if (playerBasedMissionCanvas)
                    {
                        playerBasedMissionCanvas.ShowMissionDialogQuestion(question,
                            delegate(MissionDialogAnswerType answerMask)
                            {
                                answerType = answerMask;
                            }
                        );
                    }
                }
            }
        }

        yield return new WaitUntil(delegate() { return answerType.HasValue; });

        // For example, an answer carrying bit B checked against a mask holding B and D is correct,
        // while one carrying only bit A is wrong.
        isCorrectAnswer = (answerType.Value & question.answerMask) != 0;

        foreach (var controller in localControllers)
        {
            if (controller)
            {
                var playerBasedUI = controller.GetPlayerBasedUI();
                if (playerBasedUI)
                {
                    var playerBasedMissionCanvas = playerBasedUI.GetUIMissionCanvas();
                    if (playerBasedMissionCanvas)
                    {
                        playerBasedMissionCanvas.HideMissionDialogQuestion();
                    }
                }
            }
        }

        if (isCorrectAnswer)
        {
            // The correct branch passes onComplete straight through, so a nested question can
            // still turn the result false.
            yield return correctDialog.PlayLocally(localControllers, onComplete);
        }
        else
        {
            // Whatever the wrong branch reports, the caller is told false.
            yield return wrongDialog.PlayLocally(localControllers, delegate(bool isComplete)
            {
                onComplete?.Invoke(false);
            });
        }
    }
}
