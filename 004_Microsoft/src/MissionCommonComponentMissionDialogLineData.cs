/*
 * Holds one configured step of a mission dialog and plays it as a coroutine. PlayLine keeps a
 * fixed order: pre-setters are applied without saving, the component animation is started, an
 * optional camera move is awaited, then the animation is awaited, the visibility renderer is shown
 * or hidden for every player, an optional delay runs, the post-setters are applied without saving,
 * and a last optional delay runs. StartVariableSaving and StopVariableSaving hand one handle
 * object to every setter in both arrays, which register or remove it as a stop-saving handle on
 * their active mission, so callers should pass the same handle to both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class MissionCommonComponentMissionDialogLineData
{
    /// <summary>
    /// Returned by GetDialogIndex; nothing in this class reads it itself.
    /// </summary>
    [SerializeField] private int dialogIndex;
    [SerializeField] private MissionCommonVarSetter[] preVariableSetters;
    [SerializeField] private CameraFocusTransition cameraFocus;
    /// <summary>
    /// Only matters when componentAnimation is assigned; defaults to waiting for the animation to
    /// end.
    /// </summary>
    [SerializeField] private bool bWaitTillAnimationFinished = true;
    [SerializeField] private PlayerVisibilityRenderer objectVisibility;
    /// <summary>
    /// Chooses between Show and Hide in PlayLine; HideObjectVisibility ignores it and always hides.
    /// </summary>
    [SerializeField] private bool bSetVisible;
    [SerializeField] private float delayNextLine;
    [SerializeField] private MissionCommonComponentAnimation componentAnimation;
    [SerializeField] private MissionCommonVarSetter[] variableSetters;
    [SerializeField] private float delayNextLinePostVariableSet;
    
    public IEnumerator PlayLine(List<PlayerController> playerControllers )
    {
        // Runs before anything else with bSave false, so these values reach the active mission
        // without being saved.
        if (preVariableSetters != null)
        {
            for (int i = 0; i < preVariableSetters.Length; i++)
            {
                preVariableSetters[i].Apply(false);
            } 
        }
        
        // The animation is started before the camera coroutine, so both run together; the wait for
        // the animation comes only after the camera finishes.
        if (componentAnimation)
        {
            componentAnimation.PlayState();
        }
        
        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(playerControllers, true);
        }

        if (componentAnimation && bWaitTillAnimationFinished)
        {
            // WaitUntil checks the lambda each frame until IsAnimationPlaying reports false.
            yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());
        }
        
        if (objectVisibility)
        {
            // Every controller in the list is shown or hidden, whether local or not.
            for (int i = 0; i < playerControllers.Count; i++)
            {
                if (bSetVisible)
                {
                    objectVisibility.Show(playerControllers[i]);
                }
                else
                {
                    objectVisibility.Hide(playerControllers[i]);
                }
            }
        }
        
        // A delay of 0 or less skips the wait entirely, for both delays.
        if (delayNextLine > 0)
        {
            yield return new WaitForSeconds(delayNextLine);
        }
        
        // Post-setters also use bSave false, and they run only after the first delay has elapsed.
        if (variableSetters != null)
        {
            for (int i = 0; i < variableSetters.Length; i++)
            {
                variableSetters[i].Apply(false);
            } 
        }

        if (delayNextLinePostVariableSet > 0)
        {
            yield return new WaitForSeconds(delayNextLinePostVariableSet);
        }
    }

    /// <summary>
    /// Both arrays are walked; setters of type None skip the call inside RemoveStopSavingVar.
    /// </summary>
    public void StartVariableSaving(UnityEngine.Object handle)
    {
        if (variableSetters != null)
        {
            for (int i = 0; i < variableSetters.Length; i++)
            {
                variableSetters[i].RemoveStopSavingVar(handle);
            }
        }

        if (preVariableSetters != null)
        {
            for (int i = 0; i < preVariableSetters.Length; i++)
            {
                preVariableSetters[i].RemoveStopSavingVar(handle);
            }
        }
    }

    public void StopVariableSaving(UnityEngine.Object handle)
    {
        if (variableSetters != null)
        {
            for (int i = 0; i < variableSetters.Length; i++)
            {
                variableSetters[i].AddStopSavingVar(handle);
            }
        }

        if (preVariableSetters != null)
        {
            for (int i = 0; i < preVariableSetters.Length; i++)
            {
                preVariableSetters[i].AddStopSavingVar(handle);
            }
        }
    }

    /// <summary>
    /// Unlike PlayLine, this skips null controllers and calls Hide only for players the renderer
    /// reports as visible.
    /// </summary>
    public void HideObjectVisibility(List<PlayerController> playerControllers)
    {
        if (objectVisibility)
        {
            for (int i = 0; i < playerControllers.Count; i++)
            {
                if (playerControllers[i] && objectVisibility.IsVisible(playerControllers[i]))
                {
                    objectVisibility.Hide(playerControllers[i]);
                }
            }
        }
    }

    public int GetDialogIndex()
    {
        return dialogIndex;
    }
}
