/*
 * Runs a one-time cutscene for a group of players that is tied to a world mission, and then
 * completes that mission. Start hides the object if the mission is already completed.
 * StartCutscene launches a single coroutine that drops players already in a cutscene, points their
 * cameras at cameraFocus, plays the timeline and then restores each camera. It finally calls
 * CompleteMission(false) on the active mission. The object is deactivated at the end whether or
 * not any player took part.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using ModWobblyLife;
using UMod;
using UMod.Shared;
using UnityEngine;
using UnityEngine.Playables;

[DisallowMultipleComponent]
public class UnspeakablePetMissionLastPetCutscene : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string missionGUIDStr;

    [SerializeField]
    [EventRef]
    string timelineSound = "event:/Objects/Objects_Unspeakable_Unlock";

    [SerializeField]
    private PlayableDirector playableDirector;

    [SerializeField]
    private CameraFocusLookAt cameraFocus;

    private Coroutine coroutine;

    private void Start()
    {
        // If the GUID string cannot be parsed, the object stays active. The same string is parsed
        // again when the cutscene finishes.
        if (System.Guid.TryParse(missionGUIDStr, out System.Guid missionGUID))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
            {
                gameObject.SetActive(false);
            }
        }
    }

    public void AnimationEvent_PlayTimelineSound()
    {
        // An empty event path skips the sound. Otherwise it plays as a one-shot at this object's
        // current position.
        if (!string.IsNullOrEmpty(timelineSound))
        {
            RuntimeManager.PlayOneShot(timelineSound, transform.position);
        }
    }

    public void StartCutscene(List<PlayerController> controllers)
    {
        // While a cutscene is in progress, further calls are ignored.
        if (coroutine != null)
        {
            return;
        }

        coroutine = StartCoroutine(PlayCutscene(controllers));        
    }

    private IEnumerator PlayCutscene(List<PlayerController> controllers)
    {
        // RemoveAll changes the caller's own list. It drops players the mission manager reports as
        // already in a cutscene, so those players keep their current camera.
        controllers.RemoveAll(x => UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(x));

        // If nobody is left, the mission is not completed, but the object is still deactivated
        // below.
        if (controllers.Count > 0)
        {
            yield return PlayCutscene_Internal(controllers);
        }

        coroutine = null;
        gameObject.SetActive(false);
    }

    private IEnumerator PlayCutscene_Internal(List<PlayerController> controllers)
    {
        //find and override all their current cameras
        Dictionary<PlayerController, CameraFocus> previousCameras = new Dictionary<PlayerController, CameraFocus>();
        // Without a cameraFocus nothing is recorded, so the restore loop finds no entries and
        // leaves every camera as it was.
        if (cameraFocus)
        {
            for (int i = 0; i < controllers.Count; ++i)
            {
                previousCameras.Add(controllers[i], controllers[i].GetCurrentCameraFocus());
                controllers[i].SetOwnerCameraFocus(cameraFocus);
            }

            yield return new WaitForSeconds(cameraFocus.GetDuration());
        }

        if (playableDirector)
        {
            playableDirector.Play();
            yield return new WaitForSeconds((float)playableDirector.duration);
        }

        //restore previous camera
        for (int i = 0; i < controllers.Count; ++i)
        {
            if (controllers[i])
            {
                // If the recorded previous focus is missing or destroyed, the camera falls back to
                // following the player.
                if (previousCameras.TryGetValue(controllers[i], out CameraFocus value))
                {
                    if (value)
                    {
                        controllers[i].SetOwnerCameraFocus(value);
                    }
                    else
                    {
                        controllers[i].SetOwnerCameraFocusPlayer();
                    }
                }
            }
        }

        if (System.Guid.TryParse(missionGUIDStr, out System.Guid missionGUID))
        {
            WorldMissionWobblyIslandUnspeakablePet mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandUnspeakablePet;
            if (mission)
            {
                mission.CompleteMission(false);
            }
        }
    }
}
