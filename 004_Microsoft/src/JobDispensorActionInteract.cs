/*
 * Ties a world interaction to a job dispenser named by a GUID string. On Start it subscribes to
 * the JobDispensorManager's assign and unassign events and keeps the GameObject active only while
 * the matching dispenser exists, following its allowed-dispense state to show or hide the job
 * marker. Interacting quits the job if the player can't work, plays a not-active dialog when
 * dispensing is off, or otherwise requests a job, after the main dialog if one is set. Dialogs run
 * on the NetworkCoroutine instance rather than on this object, so deactivating this GameObject
 * does not stop them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using Rewired.Data.Mapping;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

[DisallowMultipleComponent]
public class JobDispensorActionInteract : ActionInteract
{
    [SerializeField] private JobDispensorBehaviour jobDispensorBehaviour;
    [SerializeField] private string jobDispensorGUID;
    [SerializeField] private JobMarker jobMarker;
    [SerializeField] private MissionDialogScriptableObject dialogData;
    [SerializeField] private MissionDialogScriptableObject notActiveDialogData;

    private Guid dispensorGUID;

    private void Start()
    {
        // A malformed string is only logged; execution continues with whatever TryParse left in
        // dispensorGUID.
        if (!Guid.TryParse(jobDispensorGUID, out dispensorGUID)) {
            Debug.LogError("Job Dispensor GUID is not in the correct format", gameObject);
        }

        // Subscribed before the lookup and kept while inactive, so a dispenser assigned later
        // reactivates this object after it hides itself below.
        UnitySingleton<JobDispensorManager>.Instance.onAssigned += OnJobDispensorAssigned;
        UnitySingleton<JobDispensorManager>.Instance.onUnassigned += OnJobDispensorUnassigned;


        JobDispensorBehaviour jdb = UnitySingleton<JobDispensorManager>.Instance.FindJobDispensorByGUID(dispensorGUID);
        if(jdb)
        {
            OnJobDispensorAssigned(jdb);
        }
        else
        {
            // No matching dispenser yet: stay hidden until onAssigned reports one.
            gameObject.SetActive(false);
        }
    }

    private void OnJobDispensorAssigned(JobDispensorBehaviour jobDispensorBehaviour)
    {
        // The events fire for every dispenser; only the one whose GUID matches is taken.
        if (jobDispensorBehaviour && jobDispensorBehaviour.GetGUID() == dispensorGUID) {
            this.jobDispensorBehaviour = jobDispensorBehaviour;
            OnJobDispensorStart(jobDispensorBehaviour);
            
            gameObject.SetActive(true);
        }
    }
    
    private void OnJobDispensorUnassigned(JobDispensorBehaviour jobDispensorBehaviour)
    {
        if (jobDispensorBehaviour && jobDispensorBehaviour.GetGUID() == dispensorGUID) {
            OnJobDispensorEnd(jobDispensorBehaviour);
            
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Unsubscribes from the manager if it still exists, then runs the unassign path to detach from
    /// the dispenser's event, which also deactivates this GameObject.
    /// </summary>
    private void OnDestroy()
    {
        if (UnitySingleton<JobDispensorManager>.InstanceExists) {
            UnitySingleton<JobDispensorManager>.GetRawInstance().onAssigned -= OnJobDispensorAssigned;
            UnitySingleton<JobDispensorManager>.GetRawInstance().onUnassigned -= OnJobDispensorUnassigned;
        }

        if (jobDispensorBehaviour) {
            OnJobDispensorUnassigned(jobDispensorBehaviour);
        }
    }

    private void OnJobDispensorStart(JobDispensorBehaviour jobDispensorBehaviour)
    {
        // Subscribes to allowed-dispense changes and applies the current value at once, so the
        // marker starts in the right state.
        jobDispensorBehaviour.onAllowedDispenseChanged += OnJobDispensorVisibleChanged;
        OnJobDispensorVisibleChanged(jobDispensorBehaviour.IsAllowedDispenseJob());
    }

    private void OnJobDispensorEnd(JobDispensorBehaviour jobDispensorBehaviour)
    {
        jobDispensorBehaviour.onAllowedDispenseChanged -= OnJobDispensorVisibleChanged;
    }

    private void OnJobDispensorVisibleChanged(bool bAllowedDispenseJob)
    {
        if (jobMarker) {
            jobMarker.SetGlobalVisible(bAllowedDispenseJob);
        }
    }
    
    /// <summary>
    /// Order matters: a player who can't work gets a quit request instead of a job; next, a
    /// dispenser not allowed to dispense plays the not-active dialog; otherwise the job is
    /// requested, directly or after the dialog.
    /// </summary>
    protected override void OnInteract(PlayerController playerController)
    {
        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment) {
            if (!playerControllerEmployment.CanWork()) {
                playerControllerEmployment.RequestQuitJob(true);
                return;
            }

            if (jobDispensorBehaviour && !jobDispensorBehaviour.IsAllowedDispenseJob()) {
                // Play not active dialog
                HawkNetworking.NetworkCoroutine.Instance.StartCoroutine(InteractDialog(notActiveDialogData, playerController));
                return;
            }
            if (dialogData == null) {
                // if there is no dialog data 
                if (jobDispensorBehaviour) {
                    jobDispensorBehaviour.RequestJob(playerController);
                }
            }
            else {
                // The callback rechecks the dispenser and its allowed state because they may
                // change during the dialog; x is the player InteractDialog passes back.
                HawkNetworking.NetworkCoroutine.Instance.StartCoroutine(InteractDialog(dialogData, playerController, (x)=> {
                    if (jobDispensorBehaviour && x && jobDispensorBehaviour.IsAllowedDispenseJob()) {
                        jobDispensorBehaviour.RequestJob(playerController);
                    }
                }));
            }
        }
    }

    /// <summary>
    /// Starts a cutscene for the player, plays the dialog locally if this object is active in the
    /// hierarchy, stops the cutscene, then calls onComplete. If the player is already in a
    /// cutscene, the dialog is skipped and onComplete runs at once. A null dialog or player does
    /// nothing and never calls onComplete.
    /// </summary>
    private IEnumerator InteractDialog(MissionDialogScriptableObject dialogData, PlayerController playerController, Action<PlayerController> onComplete = null)
    {
        if (dialogData != null && playerController) {
            List<PlayerController> playerControllers = new List<PlayerController>() { playerController };

            if (UnitySingleton<WorldMissionManager>.Instance) {
                if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController)) {
                    onComplete?.Invoke(playerController);
                    yield break;
                }
                
                UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false, false);
            }
            
            if (gameObject.activeInHierarchy) {
                yield return dialogData.PlayDialogLocally(playerControllers, null);
            }

            if (UnitySingleton<WorldMissionManager>.Instance) {
                UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
            }
            
            onComplete?.Invoke(playerController);
        }
    }
    
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!playerController)
            return false;

        // Looks the dispenser up again when it is not set yet.
        if (!jobDispensorBehaviour) {
            jobDispensorBehaviour = UnitySingleton<JobDispensorManager>.Instance.FindJobDispensorByGUID(dispensorGUID);
        }
        
        // With a not-active dialog set, the interaction is always available, so that dialog can be
        // shown.
        if (notActiveDialogData)
            return true;

        // When the marker is hidden for this player, availability depends only on whether the
        // player's active job may be quit; with no job or no employment it is false.
        if (jobMarker && !jobMarker.IsVisible(playerController)) {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment) {
                JobMission jobMission = playerControllerEmployment.GetActiveJob();
                if (jobMission) {
                    return jobMission.IsAllowedToQuit();
                }
            }
            return false;
        }
        
        return jobDispensorBehaviour && jobDispensorBehaviour.IsAllowedDispenseJob();
    }
}
