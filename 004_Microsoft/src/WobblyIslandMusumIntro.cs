/*
 * Plays the museum intro for nearby players the first time one of them walks in. The server
 * watches the trigger and sends an RPC to the owner of the entering player. If the intro mission
 * is active and has not played, that client starts the intro for all players within the radius.
 * The intro puts each of them into a cutscene, points their cameras at the museum-guy focus and
 * plays the dialog, reacting to certain dialog lines. Afterwards it restores the cameras, ends the
 * cutscenes and marks the intro mission as played.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WobblyIslandMusumIntro : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_TRIGGER_INTRO;

    [SerializeField]
    private float playerRadius = 10.0f;
    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;
    [SerializeField]
    private MissionDialogScriptableObject missionDialog;
    [SerializeField]
    private CameraFocusLookAt cameraFocus_MuseumGuy;
    [SerializeField]
    private CameraFocusLookAt cameraFocus_Artifact;
    [SerializeField]
    private GameObject artifactToShow;

    /// <summary>
    /// Used with time to drop repeat enters by the same character.
    /// </summary>
    private PlayerCharacter previousCharacter;
    private float time;

    private Coroutine cutsceneCoroutine;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (colliderTrigger)
        {
            colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }

        // The artifact stays hidden until dialog index 7 shows it.
        if (artifactToShow)
        {
            artifactToShow.SetActive(false);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_TRIGGER_INTRO = networkObject.RegisterRPC(ClientTriggerIntro);
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Only the server reacts to the trigger; clients start the intro through the RPC.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();
        if (playerCharacter)
        {
            // An enter at 3.0 s after one at 2.6 s by the same character is dropped, since 0.4 is
            // within 0.5; a different character always passes.
            if (previousCharacter == playerCharacter && Time.time - time <= 0.5f)
            {
                return;
            }
            previousCharacter = playerCharacter;
            time = Time.time;

            // Sent only to the owner of the entering player's controller, with that controller's
            // network ID as payload.
            networkObject.SendRPC(RPC_CLIENT_TRIGGER_INTRO, playerCharacter.GetPlayerController().networkObject.GetOwner(), playerCharacter.GetPlayerController().networkObject.GetNetworkID());
        }
    }

    private IEnumerator Intro(WorldMissionWobblyIslandMuseumIntro museumIntro, List<PlayerController> controllers)
    {
        // If any player is already in a cutscene the intro stops, and the cutscene already started
        // for players earlier in the list is stopped again.
        for (int i = 0; i < controllers.Count; ++i)
        {
            if (controllers[i])
            {
                if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(controllers[i]))
                {
                    for (int j = 0; j < i; ++j)
                    {
                        UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, controllers[j]);
                    }

                    // Wait a frame so the field is assigned before it is cleared.
                    yield return null;
                    cutsceneCoroutine = null;
                    yield break;
                }
            }

            // Players are started one by one as they pass the check, with this component as the
            // owner that the StopCutscene calls use.
            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers[i], false);
        }

        // Each player's camera focus from before the intro, by list index; entries stay null for
        // missing controllers.
        List<CameraFocus> previousCameras = new List<CameraFocus>();
        if (cameraFocus_MuseumGuy)
        {
            for (int i = 0; i < controllers.Count; ++i)
            {
                CameraFocus previousCamera = null;
                if (controllers[i])
                {
                    previousCamera = controllers[i].GetCurrentCameraFocus();

                    controllers[i].SetOwnerCameraFocus(cameraFocus_MuseumGuy);
                }
                previousCameras.Add(previousCamera);
            }
        }

        if (missionDialog != null)
        {
            // OnPlayedDialogIndex is passed as a per-line callback and receives the same
            // controller list.
            yield return missionDialog.PlayDialogLocally(controllers, OnPlayedDialogIndex);
        }

        for (int i = 0; i < controllers.Count; ++i)
        {
            if (controllers[i])
            {
                // previousCameras is only filled when cameraFocus_MuseumGuy is set; otherwise the
                // player's own camera focus is restored.
                if (i < previousCameras.Count && previousCameras[i])
                {
                    controllers[i].SetOwnerCameraFocus(previousCameras[i]);
                }
                else
                {
                    controllers[i].SetOwnerCameraFocusPlayer();
                }
            }

            UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, controllers[i]);
        }

        // Marking the intro as played makes later ClientTriggerIntro calls return at the
        // HasPlayedIntro check.
        if (museumIntro)
        {
            museumIntro.TriggerPlayedIntro();
        }

        cutsceneCoroutine = null;
    }

    private IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> controllers)
    {
        int index = dialogIndex;

        // Index 7 shows the artifact and moves the cameras to it; index 9 hides it and returns to
        // the museum-guy focus. Each waits for that camera's duration inside this coroutine, and
        // other indices finish at once.
        switch (index)
        {
            case 7:
                if (artifactToShow)
                {
                    artifactToShow.SetActive(true);
                }

                if (cameraFocus_Artifact)
                {
                    for (int i = 0; i < controllers.Count; ++i)
                    {
                        if (controllers[i])
                        {
                            controllers[i].SetOwnerCameraFocus(cameraFocus_Artifact);
                        }
                    }

                    yield return new WaitForSeconds(cameraFocus_Artifact.GetDuration());
                }
                break;
            case 9:
                if (artifactToShow)
                {
                    artifactToShow.SetActive(false);
                }

                if (cameraFocus_MuseumGuy)
                {
                    for (int i = 0; i < controllers.Count; ++i)
                    {
                        if (controllers[i])
                        {
                            controllers[i].SetOwnerCameraFocus(cameraFocus_MuseumGuy);
                        }
                    }

                    yield return new WaitForSeconds(cameraFocus_MuseumGuy.GetDuration());
                }
                break;
            default:
                break;
        }
    }

    private void ClientTriggerIntro(HawkNetReader reader, HawkRPCInfo info)
    {
        // A running intro on this client ignores further triggers.
        if (cutsceneCoroutine != null)
        {
            return;
        }

        // The ID read here only has to name an existing player controller; the intro uses every
        // player found in the radius, not just that one.
        if (!UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32()) || !UnitySingleton<WorldMissionManager>.Instance)
        {
            return;
        }

        WorldMissionWobblyIslandMuseumIntro museumIntro = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandMuseumIntro>();
        if (!museumIntro || museumIntro.HasPlayedIntro())
        {
            return;
        }

        // Gathered around this object, not around the triggering player; if the list is empty, no
        // intro starts.
        List<PlayerController> localControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerRadius, true);
        if (localControllers.Count <= 0)
        {
            return;
        }

        cutsceneCoroutine = StartCoroutine(Intro(museumIntro, localControllers));
    }

    /// <summary>
    /// Draws the radius used to gather players for the intro.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position, playerRadius);
    }
}
