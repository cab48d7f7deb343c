using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ObservatoryMachineManager : HawkNetworkBehaviour
{
    byte RPC_CLIENT_CHECK;

    [SerializeField]
    float playerDistanceRadius = 100.0f;


    [SerializeField]
    ObservatoryMachine[] machines;

    [SerializeField]
    [EventRef]
    string correctCodeSound = "event:/Objects/ObservatoryMission/Objects_ObservatoryMission_CorrectCode";
    [SerializeField]
    [EventRef]
    string wrongCodeSound = "event:/Objects/ObservatoryMission/Objects_ObservatoryMission_WrongCode";

    [SerializeField]
    MissionDialogScriptableObject correctDialog;
    [SerializeField]
    CameraFocusTransition npcCameraFocus;
    [SerializeField]
    CameraFocusTransition screenCameraFocus;

    Coroutine localPlayCorrectCoroutine;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CHECK = networkObject.RegisterRPC(ClientCheck);
    }

    public void ServerCheck()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Every peer, the server included, runs ClientCheck and plays its own sounds and cutscene.
        networkObject.SendRPC(RPC_CLIENT_CHECK, RPCRecievers.All);
    }

    IEnumerator LocalPlayCorrect(List<PlayerController> nearByControllers)
    {
        // Waits for the cutscene, which calls OnPlayedDialogIndex after each dialog line.
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, nearByControllers, npcCameraFocus, correctDialog, OnPlayedDialogIndex);

        // With no nearby players, the codes are never marked here.
        if(nearByControllers.Count > 0)
        {
            var mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();

            // if is still in progress
            if(mission)
            {
                mission.OnCorrectCodes();
            }
        }

        localPlayCorrectCoroutine = null;
    }

    private IEnumerator OnPlayedDialogIndex(int playedIndex, List<PlayerController> localControllers)
    {
        if(playedIndex == 4)
        {
            // set camera to screen
            // then play the next dialog index
            if (screenCameraFocus)
            {
                for (int i = 0; i < localControllers.Count; i++)
                {
                    localControllers[i].SetOwnerCameraFocus(screenCameraFocus);
                }

                // Holds the dialog until the camera transition has finished.
                yield return new WaitForSeconds(screenCameraFocus.GetDuration());
            }

            if (localControllers.Count > 0)
            {
                var mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();

                // if is still in progress
                if (mission)
                {
                    mission.OnCorrectCodes();
                    // Gives players time to see the screen change before the next line.
                    yield return new WaitForSeconds(1.5f);
                }
            }
        }
    }

    void ClientCheck(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bAllCorrect = true;

        // Null entries are skipped and so count as correct; an empty array counts as all correct.
        for (int i = 0; i < machines.Length; i++)
        {
            if(machines[i])
            {
                if(!machines[i].IsCorrect())
                {
                    bAllCorrect = false;
                    break;
                }
            }
        }

        var observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
        // is for observatory mission
        if (observatoryMission && observatoryMission.HasPlayedIntro())
        {
            if (bAllCorrect)
            {
                if (!observatoryMission.HasDoneCorrectCodes())
                {
                    // Stops a repeated check from starting a second cutscene while one is running.
                    if (localPlayCorrectCoroutine == null)
                    {
                        var controllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerDistanceRadius, true);
                        localPlayCorrectCoroutine = StartCoroutine(LocalPlayCorrect(controllers));

                        if (!string.IsNullOrEmpty(correctCodeSound))
                        {
                            RuntimeManager.PlayOneShot(correctCodeSound, transform.position);
                        }
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(wrongCodeSound))
                {
                    RuntimeManager.PlayOneShot(wrongCodeSound, transform.position);
                }
            }
        }
    }

    /// <summary>
    /// Draws the radius that decides which players join the cutscene.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(this.transform.position, playerDistanceRadius);
    }
}
