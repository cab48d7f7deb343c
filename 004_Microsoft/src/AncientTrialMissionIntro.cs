/*
 * Plays the trials introduction once for the local players near an intro trigger, with camera cuts
 * tied to dialog lines. OnIntroTriggerEnter starts PlayIntro when the mission is active and the
 * intro has not played. PlayIntro puts each controller into a cutscene, remembers its camera,
 * shows the intro camera and plays the dialog with OnPlayedIntroDialogIndex as the per-line
 * callback. It then marks the intro played and restores the cameras. The cutscene field allows one
 * run at a time, and GetScrollClues finds the scroll-clue display by GUID.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AncientTrialMissionIntro : HawkNetworkSubBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger introTrigger;
    [SerializeField]
    private PlayerControllersRadius controllersRadius;
    [SerializeField]
    private MissionDialogScriptableObject introMissionDialog;

    [SerializeField]
    private CameraFocusLookAt introCamera;
    [SerializeField]
    private CameraFocusLookAt wallCarvingsCamera;
    [SerializeField]
    private CameraFocusLookAt scrollCluesCamera;
    [SerializeField]
    private CameraFocusLookAt chestCamera;
    [SerializeField]
    private CameraFocusLookAt doorCamera;

    [SerializeField]
    private string scrollCluesGUIDStr;

    [SerializeField]
    private Animator keyAnimator;

    private Coroutine cutscene;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(introTrigger)
        {
            introTrigger.onFirstLocalPlayerEnter += OnIntroTriggerEnter;
        }
    }

    private void OnIntroTriggerEnter(PlayerCharacter character)
    {
        WorldMissionWobblyIslandAncientTrials ancientTrialMission = WorldMissionManager.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
        // Requires an active trials mission, a radius and an intro that has not played; the
        // controller list must also be non-empty.
        if (ancientTrialMission && controllersRadius && !ancientTrialMission.HasIntroPlayed())
        {
            List<PlayerController> localControllers = controllersRadius.GetPlayerControllers(true);
            if(localControllers.Count > 0 && cutscene == null)
            {
                cutscene = StartCoroutine(PlayIntro(localControllers));
            }
        }
    }

    private IEnumerator PlayIntro(List<PlayerController> localControllers)
    {
        Dictionary<PlayerController, CameraFocus> previousCameras = new Dictionary<PlayerController, CameraFocus>();
        // Walks backwards so RemoveAt does not skip the next entry. Controllers already in another
        // cutscene are dropped and keep their camera.
        for(int i = localControllers.Count - 1; i >= 0; i--)
        {
            if(WorldMissionManager.Instance.IsPlayingCutscene(localControllers[i]))
            {
                localControllers.RemoveAt(i);
                continue;
            }

            WorldMissionManager.Instance.StartCutscene(this, localControllers[i], false);

            // Read after StartCutscene, so the stored focus is whatever the controller has once
            // its cutscene has begun.
            CameraFocus previousCamera = localControllers[i].GetCurrentCameraFocus();
            if (previousCamera)
            {
                previousCameras.Add(localControllers[i], previousCamera);
            }
        }

        for(int i = 0; i < localControllers.Count; i++)
        {
            localControllers[i].SetOwnerCameraFocus(introCamera);
        }

        // Holds the opening shot for the intro camera's own duration before the first line.
        if (introCamera)
        {
            yield return new WaitForSeconds(introCamera.GetDuration());
        }

        if (introMissionDialog)
        {
            yield return introMissionDialog.PlayDialogLocally(localControllers, OnPlayedIntroDialogIndex);
        }

        // The intro is marked played only if at least one controller stayed in the cutscene.
        if(localControllers.Count > 0)
        {
            WorldMissionWobblyIslandAncientTrials ancientTrialMission = WorldMissionManager.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();

            if(ancientTrialMission)
            {
                ancientTrialMission.PlayedIntro();
            }
        }

        // Controllers with no stored focus keep whatever camera the dialog last set. Every
        // remaining controller leaves the cutscene.
        for(int i = localControllers.Count - 1; i >= 0; i--)
        {
            CameraFocus previousCamera;
            if(previousCameras.TryGetValue(localControllers[i], out previousCamera))
            {
                localControllers[i].SetOwnerCameraFocus(previousCamera);
            }

            WorldMissionManager.Instance.StopCutscene(this, localControllers[i]);
        }

        cutscene = null;
    }

    /// <summary>
    /// Maps dialog line indexes to camera cuts: 3 is the door, 4 and 6 return to the intro camera,
    /// 5 is the wall carvings, 8 is the scroll clues, 9 is the chest, and 11 is the intro camera
    /// plus the key animation. Any other index changes nothing.
    /// </summary>
    private IEnumerator OnPlayedIntroDialogIndex(int dialogIndex, List<PlayerController> controllers)
    {
        switch(dialogIndex)
        {
            case 3:
                if(doorCamera)
                {
                    yield return doorCamera.SetToCamera(controllers);
                }
                break;
            case 4:
                if (introCamera)
                {
                    yield return introCamera.SetToCamera(controllers);
                }
                break;
            case 5:
                if (wallCarvingsCamera)
                {
                    yield return wallCarvingsCamera.SetToCamera(controllers);
                }
                break;
            case 6:
                if (introCamera)
                {
                    yield return introCamera.SetToCamera(controllers);
                }
                break;
            case 8:
                if (scrollCluesCamera)
                {
                    yield return scrollCluesCamera.SetToCamera(controllers);
                }

                // After the cut, this callback does not finish until the scroll clues' lit-order
                // routine does.
                AncientTrialMissionScrollClues scrollClues = GetScrollClues();
                if (scrollClues)
                {
                    yield return scrollClues.LitOrderAnimation();
                }
                break;
            case 9:
                if (chestCamera)
                {
                    yield return chestCamera.SetToCamera(controllers);
                }
                break;
            case 11:
                if(introCamera)
                {
                    yield return introCamera.SetToCamera(controllers);
                }

                if(keyAnimator)
                {
                    keyAnimator.Play("Cutscene");
                    // Waits a frame so the clip info read below belongs to the newly played state
                    // rather than the previous one.
                    yield return null;

                    AnimatorClipInfo[] clipInfo = keyAnimator.GetCurrentAnimatorClipInfo(0);
                    if(clipInfo.Length > 0)
                    {
                        // Waits out the first clip on layer 0. With no clip info, the key
                        // animation is not waited for.
                        float length = clipInfo[0].clip.length;

                        yield return new WaitForSeconds(length);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Returns null when the GUID string does not parse or no component has that GUID.
    /// </summary>
    private AncientTrialMissionScrollClues GetScrollClues()
    {
        System.Guid missionGUID;
        if (System.Guid.TryParse(scrollCluesGUIDStr, out missionGUID))
        {
            GUIDComponent guidComponentMission = GUIDComponentManager.Instance.GetFirstGUIDComponent(missionGUID);
            if (guidComponentMission)
            {
                return guidComponentMission.GetComponent<AncientTrialMissionScrollClues>();
            }
        }

        return null;
    }
}
