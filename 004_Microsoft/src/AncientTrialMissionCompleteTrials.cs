/*
 * Runs the local cutscene that ends the ancient trials and keeps a hoverboard object's visibility
 * in step with the mission. NetworkStart subscribes to the complete trigger and applies the
 * mission's current state. The trigger handler then starts the Cutscene coroutine. That coroutine
 * moves the cameras, plays the table-text dialog and the unlock particle, hides the hoverboard and
 * finally calls CompleteTrials on the mission. OnPlayedTextDialogIndex is handed to the dialog as
 * a per-line callback that relights the table text. The cutscene field stops a second run while
 * one is in progress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AncientTrialMissionCompleteTrials : HawkNetworking.HawkNetworkSubBehaviour
{
    [SerializeField]
    [WorldMission]
    private string missionGUIDStr;

    [SerializeField]
    private WobblyPlayerCharacterTrigger completeTrigger;
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private BaseParticle hoverboardUnlockParticle;
    [SerializeField]
    private GameObject hoverboardGameObject;

    [SerializeField]
    private CameraFocusTransition textCameraFocus;
    [SerializeField]
    private CameraFocusTransition hoverboardCameraFocus;

    [SerializeField]
    private MissionDialogScriptableObject textDialog;

    [SerializeField]
    private Renderer tableTextRenderer;
    [SerializeField]
    private Material nonLitMaterial;
    [SerializeField]
    private Material litMaterial;

    /// <summary>
    /// These two values split the unlock sequence around hiding the hoverboard. With the defaults
    /// the particle plays for 3.3 s before the hoverboard is hidden, then 1.5 s more pass before
    /// the mission is completed, about 4.8 s in all.
    /// </summary>
    [SerializeField]
    private float particleTimeLeadingSeconds = 3.3f;
    [SerializeField]
    private float particleTimePostSeconds = 1.5f;

    [SerializeField]
    private int firstLineIndex = 2;
    [SerializeField]
    private int secondLineIndex = 1;

    /// <summary>
    /// Handle of the running Cutscene coroutine. While it is non-null the trigger cannot start
    /// another, and Cutscene sets it back to null at its end.
    /// </summary>
    private Coroutine cutscene;
    private System.Guid missionGUID;
    private WorldMissionWobblyIslandAncientTrials mission;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (completeTrigger)
        {
            completeTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnteredCompleteTrigger;
        }

        // A GUID string that does not parse skips all mission setup, so the hoverboard keeps
        // whatever active state the scene gave it.
        if (System.Guid.TryParse(missionGUIDStr, out missionGUID))
        {
            WorldMission activeMission = WorldMissionManager.Instance.GetActiveMission(missionGUID);
            if (activeMission)
            {
                OnMissionStarted(activeMission);
            }

            // This check runs after the active-mission check, so a completed mission ends with the
            // hoverboard hidden even if OnMissionStarted showed it.
            if (WorldMissionManager.Instance.IsMissionCompleted(missionGUID))
            {
                OnSegmentCompleted();
            }

            // Missions that start later reach OnMissionStarted through this callback.
            WorldMissionManager.Instance.AddStartCallback(missionGUID, OnMissionStarted);
        }
    }

    private void OnSegmentCompleted()
    {
        SetHoverboardActive(false);
    }

    private void OnSegmentNotCompleted()
    {
        SetHoverboardActive(true);
    }

    /// <summary>
    /// Missions of any other type leave the hoverboard unchanged. For the trials mission, completed
    /// trials hide the hoverboard and uncompleted trials show it.
    /// </summary>
    private void OnMissionStarted(WorldMission mission)
    {
        this.mission = mission as WorldMissionWobblyIslandAncientTrials;
        if (this.mission)
        {
            if (this.mission.HasCompletedTrials())
            {
                OnSegmentCompleted();
            }
            else
            {
                OnSegmentNotCompleted();
            }
        }
    }

    private void OnFirstLocalPlayerEnteredCompleteTrigger(PlayerCharacter playerCharacter)
    {
        WorldMissionWobblyIslandAncientTrials ancientTrialMission = WorldMissionManager.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
        // The cutscene starts only once the hat has been delivered, only before the trials are
        // marked complete, and only when no cutscene is already running.
        if (ancientTrialMission && ancientTrialMission.HasDeliveredHat() && !ancientTrialMission.HasCompletedTrials() && cutscene == null)
        {
            cutscene = StartCoroutine(Cutscene());
        }
    }

    private void SetHoverboardActive(bool bActive)
    {
        if (hoverboardGameObject)
        {
            hoverboardGameObject.SetActive(bActive);
        }
    }

    private void ResetTextLit()
    {
        if (tableTextRenderer)
        {
            // Unity's sharedMaterials getter returns a copy of the array, so the edited array has
            // to be assigned back for the change to show.
            Material[] materials = tableTextRenderer.sharedMaterials;
            materials[firstLineIndex] = nonLitMaterial;
            materials[secondLineIndex] = nonLitMaterial;
            tableTextRenderer.sharedMaterials = materials;
        }
    }

    private void SetTextLit(int index)
    {
        if (tableTextRenderer)
        {
            Material[] materials = tableTextRenderer.sharedMaterials;
            materials[index] = litMaterial;
            tableTextRenderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Timed sequence: a 1.5 s pause, cutscene start for the radius' controllers, the text camera,
    /// the dialog, the hoverboard camera, then the particle and the hide, and finally
    /// CompleteTrials and EndCutscene. Each optional step is skipped when its reference is unset.
    /// </summary>
    private IEnumerator Cutscene()
    {
        if (!cutsceneRadius)
        {
            yield break;
        }

        yield return new WaitForSeconds(1.5f);

        List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true);
        WorldMissionManager.Instance.StartCutscene(this, controllers, false, false);

        if (textCameraFocus)
        {
            yield return textCameraFocus.SetToCamera(controllers);
        }

        if (textDialog)
        {
            yield return textDialog.PlayDialogLocally(controllers, OnPlayedTextDialogIndex);
            // Clears whichever line the last dialog callback lit.
            ResetTextLit();
        }

        if (hoverboardCameraFocus)
        {
            yield return hoverboardCameraFocus.SetToCamera(controllers);
        }

        if (hoverboardUnlockParticle)
        {
            hoverboardUnlockParticle.Play();
            yield return new WaitForSeconds(particleTimeLeadingSeconds);
            OnSegmentCompleted();
            yield return new WaitForSeconds(particleTimePostSeconds);
        }

        // The mission is looked up again at the end. If no trials mission is active by now, the
        // cutscene ends without completing anything.
        WorldMissionWobblyIslandAncientTrials ancientTrialMission = WorldMissionManager.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();

        if(ancientTrialMission)
        {
            ancientTrialMission.CompleteTrials();
        }

        WorldMissionManager.Instance.EndCutscene(this, controllers);
        cutscene = null;
    }

    /// <summary>
    /// Per-line dialog callback. Both lines go unlit first, so at most one is lit at a time. With
    /// the defaults, index 0 lights slot 2, index 1 lights slot 1, and any other index leaves both
    /// unlit. It yields a single frame.
    /// </summary>
    private IEnumerator OnPlayedTextDialogIndex(int dialogIndex, List<PlayerController> controllers)
    {
        ResetTextLit();
        switch (dialogIndex)
        {
            case 0:
                SetTextLit(firstLineIndex);
                break;
            case 1:
                SetTextLit(secondLineIndex);
                break;
        }

        yield return null;
    }
}
