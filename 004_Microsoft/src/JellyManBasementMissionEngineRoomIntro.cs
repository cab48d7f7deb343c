/*
 * Plays a one-time engine room intro cutscene for local players once the basement mission's wheels
 * are all placed. Entering the trigger looks up the first active basement mission. It starts Intro
 * only if the engine room intro isn't done, the wheels are placed and no run is in progress. Intro
 * gathers nearby local controllers, starts a cutscene, focuses the Jelly Man camera and plays the
 * dialog while a per-index callback switches cameras. It then ends the cutscene and marks the
 * intro complete.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionEngineRoomIntro : HawkNetworkSubBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger cutsceneTrigger = null;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius = null;

    [SerializeField]
    private MissionDialogScriptableObject introDialog = null;

    [SerializeField]
    private CameraFocusTransition jellyManCamera = null;

    [SerializeField]
    private CameraFocusTransition startButtonCamera = null;

    [SerializeField]
    private CameraFocusTransition controlsCamera = null;

    /// <summary>
    /// Non-null while Intro runs, so entering the trigger again cannot start a second run.
    /// </summary>
    private Coroutine introCoroutine = null;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // cutsceneTrigger must be assigned, since it is used without a check.
        cutsceneTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
    }

    private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        WorldMissionWobblyIslandJellyManBasement mission =
            UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();

        if (mission && !mission.HasCompletedEngineRoomIntro() && mission.HasPlacedAllWheels() && introCoroutine == null)
        {
            introCoroutine = StartCoroutine(Intro());
        }
    }

    private IEnumerator Intro()
    {
        if (cutsceneRadius)
        {
            List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true);
            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

            if (jellyManCamera)
            {
                yield return jellyManCamera.SetToCamera(controllers, true);
            }

            yield return introDialog.PlayDialogLocally(controllers, IntroDialogIndexPlayed);
            UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

            // The intro is marked complete only when some controller took part. With none, it can
            // play again on the next entry.
            if (controllers.Count > 0)
            {
                WorldMissionWobblyIslandJellyManBasement mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
                if (mission)
                {
                    mission.CompleteEngineRoomIntro();
                }
            }
        }

        // Cleared even when cutsceneRadius is missing, so later entries can try again.
        introCoroutine = null;
    }

    private IEnumerator IntroDialogIndexPlayed(int dialogPlayed, List<PlayerController> controllers)
    {
        // Called by the dialog as lines play. Indices without a case yield nothing and return at
        // once.
        switch (dialogPlayed)
        {
            // Start button
            case 2:
                if (startButtonCamera)
                {
                    yield return startButtonCamera.SetToCamera(controllers, true);
                }
                break;

            // Controls
            case 3:
                if (controlsCamera)
                {
                    yield return controlsCamera.SetToCamera(controllers, true);
                }
                break;

            // More jellyman stuff
            case 4:
                if (jellyManCamera)
                {
                    yield return jellyManCamera.SetToCamera(controllers, true);
                }
                break;
        }
    }
}
