/*
 * Drives the basement mission's jelly car build station: a touch button and a build cutscene. The
 * button stays disabled until the mission reports the delivered-jellies conveyor complete. At
 * network start the code parses the mission GUID, wires the button, handles an already active or
 * completed mission and registers a start callback. A press only works once the mission is known
 * and no build is running; it then starts the cutscene for nearby local players and disables the
 * button again. The cutscene waits on an animator event and plays dialog with camera and conveyor
 * steps by index. At the end it marks the car built and sets the animator to its finished state.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionJellyCarBuilder : HawkNetworkSubBehaviour
{
    [SerializeField]
    [WorldMission]
    private string jellyBasementMissionGUIDStr = null;

    [SerializeField]
    private Animator animator = null;

    [SerializeField]
    private TouchButtonSet buildCarButton = null;

    [SerializeField]
    private PlayerControllersRadius controllersRadius = null;

    [SerializeField]
    private CameraFocusTransition cutsceneCamera = null;

    [SerializeField]
    private CameraFocusTransition jellyManCamera = null;

    [SerializeField]
    private MissionDialogScriptableObject postBuiltCarDialog = null;

    [SerializeField]
    private CameraFocusTransition steeringWheelCamera = null;

    [SerializeField]
    private JellyManBasementSteeringWheelConveyorCutscene conveyorCutscene = null;

    private Guid jellyBasementMissionGUID = Guid.Empty;
    private WorldMissionWobblyIslandJellyManBasement mission = null;
    private Coroutine cutsceneCoroutine = null;
    /// <summary>
    /// True when idle. It is set false when a build starts and back to true by the animator event,
    /// and the press handler ignores presses while it is false.
    /// </summary>
    private bool bAnimationFinished = true;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(Guid.TryParse(jellyBasementMissionGUIDStr, out jellyBasementMissionGUID))
        {
            if(buildCarButton)
            {
                // The button starts disabled and off; only the conveyor-completed path turns it
                // on.
                buildCarButton.SetButtonLocallyDisabled(true);
                buildCarButton.SetOn(false, false, false);
                buildCarButton.onButtonPressed.AddListener(OnBuildCarButtonPressed);
            }

            // Start callback
            WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(jellyBasementMissionGUID);
            if(activeMission)
            {
                OnMissionStarted(activeMission);
            }

            // Checked after the active mission, so a completed mission still puts the animator
            // into its finished state.
            if(UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(jellyBasementMissionGUID))
            {
                OnMissionCompleted();
            }

            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(jellyBasementMissionGUID, OnMissionStarted);
        }
    }

    // Called in animator
    public void AnimationEvent_Finished()
    {
        bAnimationFinished = true;
    }

    private IEnumerator Cutscene(List<PlayerController> localPlayers)
    {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localPlayers, false, false);

        if (cutsceneCamera)
        {
            yield return cutsceneCamera.SetToCamera(localPlayers, true);
        }

        // Wait until the car has been built
        if(animator)
        {
            // Update(0) makes the animator act on the trigger now instead of on its next tick.
            animator.SetTrigger("tComplete");
            animator.Update(0.0f);

            // The wait ends only through AnimationEvent_Finished. With no animator the step is
            // skipped.
            yield return new WaitUntil(() => bAnimationFinished);
        }

        if(jellyManCamera)
        {
            yield return jellyManCamera.SetToCamera(localPlayers, true);
        }

        if (postBuiltCarDialog)
        {
            yield return postBuiltCarDialog.PlayDialogLocally(localPlayers, PostBuiltCarDialogIndexPlayed);
        }

        // The car is recorded as built only after the dialog, once the whole cutscene has played.
        if(mission)
        {
            mission.CompleteBuiltJellyCar();
        }
        OnPostJellyCarCompleted();
        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localPlayers);

        cutsceneCoroutine = null;
    }

    private IEnumerator PostBuiltCarDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        switch(dialogIndex)
        {
            // Steering wheel cutscene
            case 7:
                // The conveyor cutscene is started here and finished at index 8. That index waits
                // on its Cutscene routine before calling EndCutscene.
                if(conveyorCutscene)
                {
                    conveyorCutscene.StartCutscene();
                }

                if(steeringWheelCamera)
                {
                    yield return steeringWheelCamera.SetToCamera(controllers, true);
                }
                break;

            // Steering wheel jellys
            case 8:
                if(conveyorCutscene)
                {
                    yield return conveyorCutscene.Cutscene();
                    conveyorCutscene.EndCutscene();
                }
                break;

            // Jelly man
            case 9:
                if(jellyManCamera)
                {
                    yield return jellyManCamera.SetToCamera(controllers, true);
                }
                break;
        }
    }

    private void OnBuildCarButtonPressed()
    {
        // Presses that come before the mission is known are ignored.
        if(!mission)
        {
            return;
        }

        // Wait for the animation to finish
        if(cutsceneCoroutine != null || !bAnimationFinished)
        {
            return;
        }

        // Receiving local players
        List<PlayerController> localControllers = controllersRadius.GetPlayerControllers(true);

        // Cutscene if we have controllers
        if(localControllers.Count > 0)
        {
            // With no local players nearby nothing happens and the button stays enabled, so it can
            // be pressed again.
            bAnimationFinished = false;
            cutsceneCoroutine = StartCoroutine(Cutscene(localControllers));

            if(buildCarButton)
            {
                buildCarButton.SetButtonLocallyDisabled(true);
                buildCarButton.SetOn(false, false, false);
            }
        }
    }

    private void OnDestroy()
    {
        if(UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            // Removed with the parsed GUID. If parsing failed this is Guid.Empty, and no callback
            // was added for it.
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(jellyBasementMissionGUID, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    private void OnMissionStarted(WorldMission worldMission)
    {
        // The GUID must name a WorldMissionWobblyIslandJellyManBasement, because the result is
        // used directly below.
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;

        // A built car takes precedence: the animator goes straight to its finished state and the
        // button stays off. Otherwise a finished conveyor enables the button.
        if(mission.IsJellyCarBuilt())
        {
            OnPostJellyCarCompleted();
        }
        else if(mission.HasCompletedPostDeliveredJelliesConveyor())
        {
            OnPostJellyDeliveredConveyorCompleted();
        }

        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if(mission)
        {
            mission.onPostJellyDeliveredInConveyorCompleted += OnPostJellyDeliveredConveyorCompleted;
        }
    }

    private void UnhookMissionCallbacks()
    {
        if(mission)
        {
            mission.onPostJellyDeliveredInConveyorCompleted -= OnPostJellyDeliveredConveyorCompleted;
        }
    }

    private void OnMissionCompleted()
    {
        OnPostJellyCarCompleted();
    }

    private void OnPostJellyCarCompleted()
    {
        // Reached from the mission-completed path, from the car-built path on start and at the end
        // of the cutscene, so each of them ends with the animator showing the finished car.
        if(animator)
        {
            animator.SetTrigger("tAlreadyComplete");
            animator.Update(0.0f);
        }
    }

    private void OnPostJellyDeliveredConveyorCompleted()
    {
        if(buildCarButton)
        {
            buildCarButton.SetButtonLocallyDisabled(false);
            buildCarButton.SetOn(true, false, false);
        }
    }
}
