/*
 * Plays a post-trials dialog for local players who reach a trigger once the trials are completed.
 * NetworkStart handles players already inside the trigger and then subscribes for later entries.
 * OnLocalPlayerEntered starts PlayCutscene when no cutscene is running and the mission reports
 * completed trials. PlayCutscene waits for the entering character's controller and runs the camera
 * and dialog for every nearby controller. It then calls PostCompleteTrials and ends the cutscene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AncientTrialMissionPostTrials : HawkNetworking.HawkNetworkSubBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private PlayerControllersRadius controllersRadius;

    [SerializeField]
    private MissionDialogScriptableObject postTrialsDialog;

    [SerializeField]
    private CameraFocusTransition guyCameraFocus;

    private Coroutine cutsceneCoroutine;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(characterTrigger)
        {
            // Covers players already overlapping at start, before the subscription below exists.
            List<PlayerCharacter> localCharacters = characterTrigger.GetOverlappingLocalPlayers();
            for(int i = 0; i < localCharacters.Count; i++)
            {
                OnLocalPlayerEntered(localCharacters[i]);
            }

            characterTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
        }
    }

    private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        // One cutscene at a time; without a radius nothing plays.
        if(cutsceneCoroutine != null || !controllersRadius)
        {
            return;
        }   

        WorldMissionWobblyIslandAncientTrials ancientTrialMission = WorldMissionManager.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
        if (ancientTrialMission && ancientTrialMission.HasCompletedTrials())
        {
            cutsceneCoroutine = StartCoroutine(PlayCutscene(playerCharacter));
        }
    }

    private IEnumerator PlayCutscene(PlayerCharacter playerCharacter)
    {
        // Polls each frame until the character has a controller. The loop also ends if the
        // character is destroyed, which the check below handles.
        while(playerCharacter && !playerCharacter.GetPlayerController())
        {
            yield return null;
        }

        if(!playerCharacter)
        {
            cutsceneCoroutine = null;
            yield break;
        }

        PlayerController localController = playerCharacter.GetPlayerController();

        List<PlayerController> controllers = controllersRadius.GetPlayerControllers(true);
        // Makes sure the player who entered is in the cutscene even if the radius did not return
        // them.
        if (controllers.Contains(localController) == false)
        {
            controllers.Add(localController);
        }

        WorldMissionManager.Instance.StartCutscene(this, controllers);

        if(controllers.Count > 0)
        {
            if(guyCameraFocus)
            {
                yield return guyCameraFocus.SetToCamera(controllers);
            }

            if(postTrialsDialog)
            {
                yield return postTrialsDialog.PlayDialogLocally(controllers);
            }

            WorldMissionWobblyIslandAncientTrials ancientTrialMission = WorldMissionManager.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
            if(ancientTrialMission)
            {
                ancientTrialMission.PostCompleteTrials();
            }
        }

        WorldMissionManager.Instance.EndCutscene(this, controllers);

        // Cleared only at the end, so entries during the cutscene are ignored.
        cutsceneCoroutine = null;
    }
}
