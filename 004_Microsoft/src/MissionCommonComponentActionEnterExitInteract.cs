/*
 * Starts a mission cutscene when players gather at an enter/exit action and the cutscene
 * requirements hold. NetworkStart wires the action's entry, exit and interaction-permission
 * callbacks, the sequence's completion event and a mission-variable callback. Entry, exit and
 * variable changes each re-run CheckMission, which compares local players in the vehicle with
 * local players in the radius. While they differ, each local occupant gets a waiting UI, held in a
 * dictionary that exit, cutscene start and destruction release. The cutscene coroutine handle also
 * acts as a guard, and when the sequence completes every participant is asked to exit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentActionEnterExitInteract : HawkNetworking.HawkNetworkSubBehaviour
{
    /// <summary>
    /// Supplies enter/exit events and the vehicle whose occupants are counted, and gates
    /// interaction through IsAllowedToInteract.
    /// </summary>
    [SerializeField]
    private ActionEnterExitInteract actionEnter;
    [SerializeField]
    private MissionCommonComponentRequirements cutsceneRequirements;
    [SerializeField]
    private MissionCommonComponentRequirements interactRequirements;
    [SerializeField]
    private MissionCommonComponentCutsceneSequence cutsceneSequence;
    [SerializeField]
    private PlayerControllersRadius controllersRadius;
    /// <summary>
    /// When true, the cutscene waits until local players in radius equal local players in the
    /// vehicle; when false, one local occupant is enough.
    /// </summary>
    [SerializeField]
    private bool bRequireAllLocalPlayersNearBy = true;
    [SerializeField]
    private UnityEngine.AddressableAssets.AssetReference waitingForLocalPlayersUIPrefab;

    /// <summary>
    /// Non-null while the cutscene runs; CheckMission returns early while it is set, and Cutscene
    /// clears it at the end.
    /// </summary>
    private Coroutine cutsceneCoroutine;

    /// <summary>
    /// Created the first time a waiting UI is needed. A key mapped to null means that UI is still
    /// loading, which stops a second request for the same player.
    /// </summary>
    private Dictionary<PlayerController, UIElement> waitingForLocalPlayerUIInstances = null;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Lets setup callbacks
        actionEnter.onPlayerEntered += OnPlayerEntered;
        actionEnter.onPlayerExited += OnPlayerExited;
        actionEnter.isAllowedToInteract.AddCallback(IsAllowedToInteract);
        cutsceneSequence.onCutsceneComplete += OnCutsceneComplete;
        // Any change to a variable watched by the cutscene requirements re-runs CheckMission;
        // OnDestroy removes this callback again.
        cutsceneRequirements.SetupVariableChangeCallback(OnVariableChanged, false);
    }

    private void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        CheckMission();
    }

    protected override void OnValidate()
    {
        base.OnValidate();
    }

    private void OnDestroy()
    {
        // Releases every waiting UI still alive; entries that are still loading hold null and fail
        // the check, so nothing is destroyed for them.
        if(waitingForLocalPlayerUIInstances != null)
        {
            foreach(var waitingForLocalPlayerUIInstance in waitingForLocalPlayerUIInstances)
            {
                if (waitingForLocalPlayerUIInstance.Value)
                {
                    AddressablesHelper.DestroyRelease(waitingForLocalPlayerUIInstance.Value.gameObject);
                }
            }
            waitingForLocalPlayerUIInstances.Clear();
        }
        cutsceneRequirements.UnsetupVariableChangeCallback(OnVariableChanged);
    }

    private void OnPlayerEntered(PlayerController controller)
    {
        // Only a local player who already holds a job is asked to quit it before the start check;
        // remote players go straight to CheckMission.
        if (controller && controller.IsLocal())
        {
            PlayerControllerEmployment playerControllerEmployment = controller.GetPlayerControllerEmployment();
            if (playerControllerEmployment && playerControllerEmployment.IsAlreadyOnAJob())
            {
                playerControllerEmployment.RequestQuitJob(false);
            }
        }
        CheckMission();
    }

    private void OnPlayerExited(PlayerController controller)
    {
        CheckMission();

        // Removes only the exiting player's UI; an entry that is still loading is removed from the
        // map without destroying anything.
        if(waitingForLocalPlayerUIInstances != null)
        {
            UIElement waitingForLocalPlayerUIInstance;
            if(waitingForLocalPlayerUIInstances.TryGetValue(controller, out waitingForLocalPlayerUIInstance))
            {
                if (waitingForLocalPlayerUIInstance)
                {
                    AddressablesHelper.DestroyRelease(waitingForLocalPlayerUIInstance.gameObject);
                }
                waitingForLocalPlayerUIInstances.Remove(controller);
            }
        }
    }

    private void OnCutsceneComplete(MissionCommonComponentCutsceneSequence sequence, List<PlayerController> controllers)
    {
        // Asks the action to exit each participant that still exists once the sequence reports
        // completion.
        if (actionEnter)
        {
            foreach(PlayerController controller in controllers)
            {
                if (controller)
                {
                    actionEnter.RequestExit(controller);
                }
            }
        }
    }

    /// <summary>
    /// Decides whether to start the cutscene. Example with all local players required: two local
    /// players are in radius but only one is in the vehicle, so the counts 2 and 1 differ and the
    /// occupant is shown the waiting UI. When the second player boards, the counts are 2 and 2, and
    /// the cutscene starts with both players in radius.
    /// </summary>
    private void CheckMission()
    {
        if(cutsceneCoroutine != null)
        {
            return;
        }
        // Are the requirements met?
        if (cutsceneRequirements.IsRequirementsMet())
        {
            // Only occupants that exist and are local are counted; remote occupants are ignored.
            VehicleInfo vehicleInfo = actionEnter.GetVehicleInfo();
            int localPlayersInVehicle = 0;
            List<PlayerControllerMessage> inVehicleControllers = vehicleInfo.GetControllersInVehicle();
            foreach(PlayerControllerMessage msg in inVehicleControllers)
            {
                // The message is assigned straight to a controller and checked before use.
                PlayerController Controller = msg;
                if (Controller && Controller.IsLocal())
                {
                    ++localPlayersInVehicle;
                }
            }

            // are we going to require all local players for this to start
            if (bRequireAllLocalPlayersNearBy)
            {
                // lets confirm they are all local
                List<PlayerController> playersNearBy = controllersRadius.GetPlayerControllers(true);
                // With nobody local in radius nothing happens, even though both counts would be
                // zero and equal.
                if (playersNearBy.Count > 0)
                {
                    // Do they match all the local players?
                    if (playersNearBy.Count == localPlayersInVehicle)
                    {
                        // Starting the coroutine sets the guard first; then every waiting UI is
                        // released because nobody is waiting any more.
                        cutsceneCoroutine = StartCoroutine(Cutscene(playersNearBy));

                        // Clear any current UIs
                        if (waitingForLocalPlayerUIInstances != null)
                        {
                            foreach (var waitingForLocalPlayerUIInstance in waitingForLocalPlayerUIInstances)
                            {
                                if (waitingForLocalPlayerUIInstance.Value)
                                {
                                    AddressablesHelper.DestroyRelease(waitingForLocalPlayerUIInstance.Value.gameObject);
                                }
                            }
                            waitingForLocalPlayerUIInstances.Clear();
                        }
                    }
                    else if(waitingForLocalPlayersUIPrefab != null && waitingForLocalPlayersUIPrefab.RuntimeKeyIsValid())
                    {
                        // The counts differ, so each local occupant without a UI gets one.
                        if (waitingForLocalPlayerUIInstances == null)
                        {
                            waitingForLocalPlayerUIInstances = new Dictionary<PlayerController, UIElement>();
                        }
                        // Create UIs for the local players that are left who arn't in the truck
                        foreach (PlayerControllerMessage msg in inVehicleControllers)
                        {
                            PlayerController CachedController = msg;
                            if (CachedController && CachedController.IsLocal() && !waitingForLocalPlayerUIInstances.ContainsKey(CachedController))
                            {
                                // A null placeholder is stored before the asynchronous creation,
                                // so checks that run while it loads skip this player.
                                waitingForLocalPlayerUIInstances[CachedController] = null;
                                PlayerControllerUI playerControllerUI = CachedController.GetPlayerControllerUI();
                                playerControllerUI.CreateUIOnGameplayCanvas(waitingForLocalPlayersUIPrefab, (UIElement waitingUI) =>
                                {
                                    if(waitingUI)
                                    {
                                        waitingUI.Show();
                                    }
                                    // Replaces the placeholder with the loaded element, and writes
                                    // even when the element is null.
                                    waitingForLocalPlayerUIInstances[CachedController] = waitingUI;
                                });
                            }
                        }
                    }
                }
            }
            else
            {
                // Without the all-players rule, one local occupant and one local player in radius
                // are enough to start.
                if (localPlayersInVehicle > 0)
                {
                    List<PlayerController> playersNearBy = controllersRadius.GetPlayerControllers(true);
                    if (playersNearBy.Count > 0)
                    {
                        cutsceneCoroutine = StartCoroutine(Cutscene(playersNearBy));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Waits for the manual sequence when one is assigned, then clears the guard so CheckMission
    /// can start another cutscene.
    /// </summary>
    private IEnumerator Cutscene(List<PlayerController> controllers)
    {
        if (cutsceneSequence)
        {
            yield return cutsceneSequence.CutsceneManual(controllers);
        }

        cutsceneCoroutine = null;
    }

    /// <summary>
    /// Remote players are always allowed; only local players are tested against the interaction
    /// requirements.
    /// </summary>
    private bool IsAllowedToInteract(PlayerController controller)
    {
        // if we are local lets check our requirements
        return controller.IsLocal() == false || interactRequirements.IsRequirementsMet();
    }
}
