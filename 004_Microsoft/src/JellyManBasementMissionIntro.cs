/*
 * Runs the basement mission's opening cutscene for local players who enter a trigger while the
 * mission is active and its basement intro isn't complete. The intro starts a cutscene for nearby
 * local controllers, focuses the Jelly Man camera and plays the intro dialog. A per-index callback
 * moves the camera between Jelly Man, the jelly car and the wheels, and one index runs a
 * spinning-wheel effect. After the dialog the cutscene ends. If any controllers took part, the
 * mission's basement intro is then marked complete. The introCoroutine field prevents overlapping
 * runs.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionIntro : HawkNetworkSubBehaviour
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
    private CameraFocusTransition jellyCarCamera = null;

    [SerializeField]
    private CameraFocusTransition wheelsCamera = null;

    [SerializeField]
    private GameObject wheelAppearGameObject = null;

    [SerializeField]
    private BaseParticle wheelAppearParticle = null;

    private Coroutine introCoroutine = null;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        cutsceneTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
    }

    private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        WorldMissionWobblyIslandJellyManBasement mission =
            UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();

        // The coroutine check stops a second entry during playback from starting another run.
        if (mission && !mission.HasCompletedBasementIntro() && introCoroutine == null)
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

            yield return introDialog.PlayDialogLocally(controllers, IntroPlayedDialogIndex);

            UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

            // An empty controller list still runs the dialog but does not mark the intro complete,
            // so it plays again on the next entry.
            if (controllers.Count > 0)
            {
                WorldMissionWobblyIslandJellyManBasement mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
                if (mission)
                {
                    mission.CompleteBasementIntro();
                }
            }
        }

        introCoroutine = null;
    }

    private IEnumerator IntroPlayedDialogIndex(int dialogIndex, List<PlayerController> playerControllers)
    {
        // Indices that are not listed yield nothing, so the dialog goes on without a camera
        // change. Index 12 hands off to the wheel spin routine.
        switch (dialogIndex)
        {
            case 6:
                if (jellyCarCamera)
                {
                    yield return jellyCarCamera.SetToCamera(playerControllers, true);
                }
                break;

            case 7:
                if (jellyManCamera)
                {
                    yield return jellyManCamera.SetToCamera(playerControllers, true);
                }
                break;

            case 10:
                if (wheelsCamera)
                {
                    yield return wheelsCamera.SetToCamera(playerControllers, true);
                }
                break;

            case 11:
                if (jellyManCamera)
                {
                    yield return jellyManCamera.SetToCamera(playerControllers, true);
                }
                break;

            case 12:
                yield return WheelAppearCutscene(playerControllers);
                break;
        }
    }

    public IEnumerator WheelAppearCutscene(List<PlayerController> playerControllers)
    {
        if(!wheelAppearGameObject)
        {
            yield break;
        }

        // Instantiated as a child so the zeroed local pose below lands on the template. The copy
        // takes the template's active state, so it is activated explicitly further down.
        GameObject wheelInstance = Instantiate(wheelAppearGameObject, wheelAppearGameObject.transform);

        // Match the original's position and rotation
        wheelInstance.transform.localPosition = Vector3.zero;
        wheelInstance.transform.localRotation = Quaternion.identity;

        // Unparent
        wheelInstance.transform.parent = null;

        // Hide it from everybody
        PlayerVisibilityRenderer visibilityRenderer = wheelInstance.AddComponent<PlayerVisibilityRenderer>();
        // After hiding it from all players, only the cutscene's controllers are shown the wheel.
        if(visibilityRenderer)
        {
            visibilityRenderer.HideAll();
            for(int i = 0; i < playerControllers.Count; ++i)
            {
                visibilityRenderer.Show(playerControllers[i]);
            }
        }

        if (wheelAppearParticle)
        {
            wheelAppearParticle.Play();
        }
        wheelInstance.gameObject.SetActive(true);

        // Spin it for a few seconds
        const float spinTime = 3;
        const float rotationSpeed = 150;

        // t is the elapsed time divided by spinTime, so the loop runs until just past 3 seconds.
        // Each frame adds deltaTime * 150 degrees around the local up axis, about 450 degrees in
        // total.
        float time = Time.time;
        float t = 0;

        while(t <= 1)
        {
            // Yielding before the update means the first turn happens one frame after the wheel
            // appears.
            yield return null;
            t = (Time.time - time) / spinTime;

            wheelInstance.transform.localRotation *= Quaternion.AngleAxis(Time.deltaTime * rotationSpeed, Vector3.up);
        }

        if(wheelAppearParticle)
        {
            wheelAppearParticle.Play();
        }

        if(wheelInstance)
        {
            // Hidden before Destroy so it disappears this frame, because destruction of the object
            // only takes effect at the end of the frame.
            wheelInstance.gameObject.SetActive(false);
            Destroy(wheelInstance);
        }
    }
}
