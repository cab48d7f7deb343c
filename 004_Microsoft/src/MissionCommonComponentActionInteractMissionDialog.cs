/*
 * Runs a single-player dialog cutscene when a player interacts with this action. PlayDialog locks
 * the player into a cutscene and pauses saving on each line, the question dialog and the start
 * variable. It then runs, in order, the camera focus, the opening animation, the dialog, the
 * question round and an end animation. Each dialog index the dialog reports plays the line entries
 * with that index. Afterwards saving resumes, the cutscene ends, and the question result and
 * completion variables are applied. Availability depends on required clothing and the
 * requirements, and the priority is returned as the order id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentActionInteractMissionDialog : ActionInteract
{
    /// <summary>
    /// When true, the opening animation runs alongside the dialog; when false, the dialog waits for
    /// the animation to finish.
    /// </summary>
    [SerializeField]
    private bool bPlayAnimationAlongSideDialog = true;
    /// <summary>
    /// Only matters when the animation runs alongside the dialog: the question round then waits for
    /// the animation to finish.
    /// </summary>
    [SerializeField]
    private bool bWaitForAnimationAfterDialog = true;
    [SerializeField]
    private bool bWaitForAnimationAfterDialog_EndAnimation = true;
    [SerializeField]
    private MissionDialogScriptableObject missionDialog;
    [SerializeField]
    private CameraFocusTransition cameraFocus;
    [SerializeField]
    private MissionCommonVarSetter startDialogVar;
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;
    [SerializeField]
    private MissionCommonComponentAnimation componentAnimation;
    [SerializeField]
    private MissionCommonComponentMissionDialogLineData[] lines;
    [SerializeField]
    private MissionCommonComponentMissionDialogQuestion questionDialog;
    [SerializeField]
    private MissionCommonComponentAnimation endComponentAnimation;
    [SerializeField]
    private MissionCommonVarSetter completedDialogVar;
    [SerializeField]
    private MissionCommonVarSetter[] completedDialogVars;
    [SerializeField]
    private ClothingScriptableObject requiredClothesData;
    [SerializeField]
    [Tooltip("The lower the number the higher the priority")]
    private int priority = 0;

    public event Action<PlayerController> onStartedPlaying;
    public event Action<PlayerController> onFinishedPlaying;
    /// <summary>
    /// Raised with the index and players for each index the dialog reports, before the matching
    /// lines play.
    /// </summary>
    public event Action<int, List<PlayerController>> onDialogIndexPlayed;

    protected override void OnInteract(PlayerController playerController)
    {
        StartCoroutine(PlayDialog(playerController, missionDialog));
    }

    private IEnumerator PlayDialog(PlayerController controller, MissionDialogScriptableObject dialog)
    {
        onStartedPlaying?.Invoke(controller);

        // Lets start a cutscene
        List<PlayerController> controllers = new List<PlayerController>() { controller };
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

        for (int i = 0; i < lines.Length; ++i)
        {
            // Saving is paused here and resumed after the end animation. Each Stop, Disable or Add
            // call here pairs with a Start, Enable or Remove call later, keyed by this component.
            lines[i].StopVariableSaving(this);
        }
        questionDialog.DisableSaving(this);
        startDialogVar.AddStopSavingVar(this);
        startDialogVar.Apply(false);

        // lets switch to the cameraFocus
        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(controllers, true);
        }

        // Lets play an animation if we have one
        if (componentAnimation)
        {
            componentAnimation.PlayState();
        }

        // Example: with the flag false, the dialog starts only after the opening animation stops;
        // with it true, the dialog starts at once and the wait after the dialog applies instead.
        if (!bPlayAnimationAlongSideDialog && componentAnimation)
        {
            yield return new WaitUntil(() =>
            {
                return componentAnimation.IsAnimationPlaying() == false;
            });
        }

        if (dialog)
        {
            yield return dialog.PlayDialogLocally(controllers, OnMissionDialogPlayedIndex);
        }

        if (bPlayAnimationAlongSideDialog && bWaitForAnimationAfterDialog && componentAnimation)
        {
            yield return new WaitUntil(() =>
            {
                return componentAnimation.IsAnimationPlaying() == false;
            });
        }

        bool bQuestionsCorrect = false;
        // The callback writes the result into the local flag, which stays false if it is never
        // called. The flag is applied only after the cutscene ends.
        yield return questionDialog.PlayDialog(controllers, (x) => bQuestionsCorrect = x, false);

        // Lets play an end animation if we have one
        if (endComponentAnimation)
        {
            endComponentAnimation.PlayState();
            if(bWaitForAnimationAfterDialog_EndAnimation)
            {
                yield return new WaitUntil(() =>
                {
                    return endComponentAnimation.IsAnimationPlaying() == false;
                });
            }
        }

        questionDialog.EnableSaving(this);
        for (int i = 0; i < lines.Length; ++i)
        {
            lines[i].StartVariableSaving(this);
            // Line visibility objects are hidden for the player once the dialog is over.
            lines[i].HideObjectVisibility(controllers);
        }
        startDialogVar.RemoveStopSavingVar(this);

        // lets end the cutscene
        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

        // Lets apply the variable
        questionDialog?.ApplyVariable(bQuestionsCorrect);

        // Lets apply the completed dialog variable
        completedDialogVar.Apply(true);

        if (completedDialogVars != null)
        {
            foreach (MissionCommonVarSetter varSetter in completedDialogVars)
            {
                varSetter.Apply(true);
            }
        }

        onFinishedPlaying?.Invoke(controller);
    }

    /// <summary>
    /// Each line entry with a matching index plays in turn, so entries that share an index play one
    /// after another.
    /// </summary>
    private IEnumerator OnMissionDialogPlayedIndex(int dialogIndex, List<PlayerController> controllers)
    {
        onDialogIndexPlayed?.Invoke(dialogIndex, controllers);

        if (lines != null)
        {
            for (int i = 0; i < lines.Length; ++i)
            {
                if (lines[i].GetDialogIndex() == dialogIndex)
                {
                    yield return lines[i].PlayLine(controllers);
                }
            }
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if(!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }
        // Clothing is checked against this player only.
        if(!ClothingManager.IsAtleastOneIsWearing(requiredClothesData, new PlayerController[] { playerController }))
        {
            return false;
        }
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                // Empty requirement slots are skipped rather than failing the check.
                if(requirements[i])
                {
                    if (requirements[i].IsRequirementsMet() == false)
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    public override int GetOrderID()
    {
        return priority;
    }
}
