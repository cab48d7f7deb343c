/*
 * Plays a local cutscene once all requirements hold: a 2D sound, an optional dialog and then a set
 * of completion variable setters. Variable changes on the requirements call Check, which starts
 * the Cutscene coroutine only when none is running. The coroutine wraps each attempt in
 * StartCutscene and EndCutscene on the mission manager. It repeats the attempt every second until
 * at least one local player controller was present.
 */
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentSimpleCutscene : MonoBehaviour
{
    [SerializeField]
    MissionCommonComponentRequirement[] requirements;
    [SerializeField, EventRef]
    private string oneShot2DSound;
    [SerializeField]
    MissionDialogScriptableObject missionDialog;
    [SerializeField]
    private MissionCommonVarSetter[] completedCutsceneVarSet;

    /// <summary>
    /// Non-null while a cutscene runs; Check uses it to stop a second coroutine from starting.
    /// </summary>
    Coroutine cutsceneCoroutine;

    /// <summary>
    /// Reused on every attempt and cleared before it is refilled.
    /// </summary>
    List<PlayerController> cacheLocalPlayers = new List<PlayerController>();

    private void OnEnable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                requirements[i].SetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    private void OnDisable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                requirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
            }
        }

        // Clearing the handle lets a later Check start a new cutscene after the component is
        // re-enabled.
        cutsceneCoroutine = null;
    }

    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        Check();
    }

    void Check()
    {
        if (IsRequirementsMet())
        {
            if (cutsceneCoroutine == null)
            {
                cutsceneCoroutine = StartCoroutine(Cutscene());
            }
        }
    }

    IEnumerator Cutscene()
    {
        do
        {
            // Unity's object-to-bool conversion gives true when a dialog is assigned and not
            // destroyed; the inverse is passed to StartCutscene.
            bool bChatDialoge = missionDialog;

            cacheLocalPlayers.Clear();
            UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllersNonAlloc(cacheLocalPlayers);
            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, cacheLocalPlayers, false, !bChatDialoge);

            // With no local players, nothing plays and no setters run, but StartCutscene and
            // EndCutscene are still called with the empty list.
            if (cacheLocalPlayers.Count > 0)
            {
                if (string.IsNullOrEmpty(oneShot2DSound) == false)
                {
                    RuntimeManager.PlayOneShot(oneShot2DSound, Vector3.zero);
                }

                if (missionDialog)
                {
                    yield return missionDialog.PlayDialogLocally(cacheLocalPlayers, null);
                }

                if (completedCutsceneVarSet != null && cacheLocalPlayers.Count > 0)
                {
                    for (int i = 0; i < completedCutsceneVarSet.Length; ++i)
                    {
                        completedCutsceneVarSet[i].Apply(true);
                    }
                }
            }

            UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, cacheLocalPlayers);

            // After every attempt, including a successful one, the loop waits a second before
            // testing whether to retry.
            yield return Retry;

        } while (cacheLocalPlayers.Count == 0);

        cutsceneCoroutine = null;
    }

    private bool IsRequirementsMet()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; ++i)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A single WaitForSeconds shared by all instances, so waiting does not allocate a new one each
    /// time.
    /// </summary>
    static WaitForSeconds Retry = new WaitForSeconds(1.0f);
}
