/*
 * Plays a short cutscene for nearby players once all configured requirements are met. Enabling
 * subscribes to the variable-change callback of every requirement, and disabling unsubscribes.
 * Each change re-runs the check, which starts at most one cutscene coroutine at a time. The
 * coroutine holds the players in the mission manager's cutscene state while an optional camera
 * focus, a wait and an optional animation run, then releases them. The controller list is stored
 * so that disabling mid-cutscene ends the cutscene for the same players.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentNotRequiredCutscene : MonoBehaviour
{
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    [SerializeField]
    private MissionCommonComponentAnimation componentAnimation;
    [SerializeField]
    private CameraFocusTransition cameraFocus;

    [SerializeField]
    private float waitTime;

    /// <summary>
    /// Non-null only while a cutscene runs; CheckCutscene uses it to refuse a second start.
    /// </summary>
    private Coroutine cutsceneCoroutine;
    private List<PlayerController> cutsceneControllers;

    private void OnEnable()
    {
        // Errors are logged with this object for context instead of thrown, but requirements after
        // the failing one are left unsubscribed.
        try
        {
            if (requirements != null)
            {
                for (int i = 0; i < requirements.Length; i++)
                {
                    requirements[i].SetupVariableChangeCallback(OnVariableChangedCallback);
                }
            }
        }
        catch
        {
            Debug.LogError("Something went wrong with " + GetType().Name + " gameobject: " + gameObject.name, gameObject);
        }
    }
    
    private void OnDisable()
    {
        // Stopping the coroutine skips its own EndCutscene call, so that call is made here
        // instead.
        if (cutsceneCoroutine != null)
        {
            StopCoroutine(cutsceneCoroutine);
            cutsceneCoroutine = null;
            // The raw instance, so a manager already gone with the scene is not made again.
            WorldMissionManager worldMissionManager = UnitySingleton<WorldMissionManager>.GetRawInstance();
            if (worldMissionManager)
            {
                worldMissionManager.EndCutscene(this, cutsceneControllers);
            }
        }

        try
        {
            if (requirements != null)
            {
                for (int i = 0; i < requirements.Length; i++)
                {
                    requirements[i].UnsetupVariableChangeCallback(OnVariableChangedCallback);
                }
            }
        }
        catch
        {
            Debug.LogError("Something went wrong with " + GetType().Name + " gameobject: " + gameObject.name, gameObject);
        }
    }

    private void OnVariableChangedCallback(WorldMissionCommon mission, string variableGUID, int variableValue)
    {
        CheckCutscene();
    }

    private void CheckCutscene()
    {
        if (cutsceneCoroutine != null)
            return;

        if (!IsRequirementsMet())
            return;

        // Controllers are collected once at the start; players who enter the radius later are not
        // added.
        List<PlayerController> localControllers = cutsceneRadius.GetPlayerControllers(true);
        cutsceneControllers = localControllers;
        cutsceneCoroutine = StartCoroutine(Cutscene(localControllers));
    }

    private IEnumerator Cutscene(List<PlayerController> localControllers)
    {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers);

        if (componentAnimation)
        {
            // The animation starts before the camera move, so the two overlap.
            componentAnimation.PlayState();
        }

        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(localControllers, true);
        }

        if (waitTime > 0)
        {
            yield return new WaitForSeconds(waitTime);
        }

        if (componentAnimation)
        {
            // Runs after the fixed delay, so the cutscene lasts at least waitTime after the camera
            // transition, then until the animation stops.
            yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);
        // Cleared last so that the next variable change can start a new cutscene.
        cutsceneCoroutine = null;
    }

    /// <summary>
    /// An absent or empty array counts as met.
    /// </summary>
    private bool IsRequirementsMet()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }
}
