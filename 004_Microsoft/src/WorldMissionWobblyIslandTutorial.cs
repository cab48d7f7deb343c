/*
 * Runs a scripted, server-only tutorial as one long coroutine. The coroutine walks the local
 * player through camera, movement and grab prompts, a delivery job, a vehicle, a bank deposit, a
 * wardrobe hat change and a minimap tour. Awake puts the scene in its starting state, with force
 * fields and the chunk lock off and the tutorial minimap icons hidden. It also hooks trigger
 * callbacks that only set bool fields, which the coroutine polls with WaitUntil. OnStartMission
 * starts the coroutine after dropping other connections and closing the session to joiners.
 * OnCompleteMission and OnDestroy undo the world, network and input changes the coroutine made.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class WorldMissionWobblyIslandTutorial : WorldMission
{
    /// <summary>
    /// Parsed with Guid.Parse in both Mission_Pipeline and OnDestroy, so a value that is not a
    /// valid GUID throws a FormatException at both places. In the pipeline, that exception ends the
    /// tutorial coroutine before the dispensor is ever found.
    /// </summary>
    [Header("Settings")]
    [SerializeField]
    private string tutorialJobDispensorGuid;
    /// <summary>
    /// Queued as the dispensor's next job during the Jelly man step and removed again in
    /// OnCompleteMission. OnClientJobCompleted_Tutorial compares its asset id against the completed
    /// job to decide whether the tutorial job is finished.
    /// </summary>
    [SerializeField]
    private JobMission jobMissionPrefab;
    /// <summary>
    /// The CameraFocusLookAt fields are handed to SetOwnerCameraFocus at their matching dialog
    /// steps. arrowCamera differs from the rest: the pipeline moves it at runtime to sit 60 units
    /// above the player, aimed at the first delivery item spawn point.
    /// </summary>
    [SerializeField]
    private CameraFocusLookAt jellyManCamera;
    [SerializeField]
    private CameraFocusLookAt arrowCamera;
    [SerializeField]
    private CameraFocusLookAt vehicleCamera;
    [SerializeField]
    private CameraFocusLookAt vehicleButtonCamera;
    [SerializeField]
    private CameraFocusLookAt deliverPointCamera;
    [SerializeField]
    private CameraFocusLookAt wardrobeCamera;
    /// <summary>
    /// The vehicle is spawned only when this point is assigned. If it is left empty, playerVehicle
    /// stays null, and the wait for a driver to enter the vehicle never ends.
    /// </summary>
    [SerializeField]
    private Transform vehicleSpawnPoint;
    [SerializeField]
    private PlayerVehicle vehiclePrefab;
    /// <summary>
    /// OnVehicleBootTriggerEnter listens here and sets bJellyInBoot once the first delivery object
    /// reaches the vehicle boot.
    /// </summary>
    [SerializeField]
    private ColliderTriggerEvent vehicleBootTrigger;
    [SerializeField]
    private RewardData jellyReward;
    /// <summary>
    /// The ATM is spawned after the delivery job is done. Its money deposit event ends the deposit
    /// step, and the pipeline then destroys it.
    /// </summary>
    [SerializeField]
    private GameObject atmPrefab;
    [SerializeField]
    private Transform atmSpawnPoint;
    [SerializeField]
    private CameraFocusLookAt atmCamera;
    /// <summary>
    /// Matched by GetGuid against the clothing attached to the player character, not by reference.
    /// </summary>
    [SerializeField]
    private ClothingPiece jellyHat;
    /// <summary>
    /// Awake hides these icons and turns on their category visibility override. The minimap tour
    /// then shows and hides them per player while all categories are hidden.
    /// </summary>
    [SerializeField]
    private MinimapIcon bankMinimapIcon;
    [SerializeField]
    private CameraFocusLookAt forSaleHouseCamera;    
    [SerializeField]
    private MinimapIcon[] shopMinimapIcons;
    [SerializeField]
    private MinimapIcon houseForSaleMinimapIcon;
    [SerializeField]
    private MinimapIcon wardrobeMinimapIcon;
    /// <summary>
    /// OnOutsideTrigger sets bOutsideHouse, which ends the step after the hat change. Any
    /// PlayerCharacter entering the trigger sets it.
    /// </summary>
    [SerializeField]
    private ColliderTriggerEvent outSideTrigger;
    /// <summary>
    /// OnInsideMallTrigger sets bInsideMall, which ends the walk to the mall that follows the arrow
    /// camera shot.
    /// </summary>
    [SerializeField]
    private ColliderTriggerEvent insideMallTrigger;
    [SerializeField]
    private CameraFocusLookAt jellyCamera;
    /// <summary>
    /// forceField_Start is active from the start of the pipeline until the job is accepted. It
    /// comes back on after the job is completed and goes off again once the player is outside.
    /// forceField_Job is active only while the tutorial job runs.
    /// </summary>
    [SerializeField]
    private GameObject forceField_Start;
    [SerializeField]
    private GameObject forceField_Job;
    [SerializeField]
    private Sprite jellyObjectiveSprite;
    /// <summary>
    /// This GameObject is active only while the camera is held on the delivery point. It is
    /// switched off again as soon as that dialog closes.
    /// </summary>
    [SerializeField]
    private WorldKeepChunkLoadedLock jellyManChunk;

    [Header("Dialog")]
    [SerializeField]
    private MissionDialogData[] tutorialDialogData;

    [Header("Objectives")]
    [SerializeField]
    private LocalizedString goOutsideText;
    [SerializeField]
    private LocalizedString goToWardrobeChangeHatToJellyText;
    [SerializeField]
    private LocalizedString putMoneyInATMText;
    [SerializeField]
    private LocalizedString talktotheJellyManText;
    [SerializeField]
    private LocalizedString walkAroundText;
    [SerializeField]
    private LocalizedString lookAroundText;

    [Header("Control")]
    [SerializeField]
    private LocalizedString jumpText;

    /// <summary>
    /// Resolved from the GUID once the intro wait finishes. OnCompleteMission can run before that
    /// happens, so it null-checks this field.
    /// </summary>
    private JobDispensorBehaviour jobDispensor = null;

    /// <summary>
    /// Set by trigger and button callbacks and polled by the pipeline's WaitUntil steps.
    /// bVehicleButtonPressed, bInsideMall and bOutsideHouse are reset to false just before their
    /// waits, so a trigger hit before the step began does not count.
    /// </summary>
    private bool bVehicleButtonPressed = false;
    private DeliveryJobMission deliveryJobMission = null;
    private bool bJellyInBoot = false;
    private bool bJellyJobCompleted = false;
    private bool bInsideMall = false;
    private bool bOutsideHouse = false;

    /// <summary>
    /// Runs before any mission start and leaves the tutorial props inert. Both force fields and the
    /// chunk lock object are off, and the tutorial minimap icons are hidden with the visibility
    /// override on.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        if (forceField_Start)
        {
            forceField_Start.SetActive(false);
        }

        if (forceField_Job)
        {
            forceField_Job.SetActive(false);
        }

        if (jellyManChunk)
        {
            jellyManChunk.gameObject.SetActive(false);
        }

        if (bankMinimapIcon)
        {
            bankMinimapIcon.HideAll();
            bankMinimapIcon.SetOverrideCategoryVisiblity(true);
        }

        if (wardrobeMinimapIcon)
        {
            wardrobeMinimapIcon.HideAll();
            wardrobeMinimapIcon.SetOverrideCategoryVisiblity(true);
        }

        if (houseForSaleMinimapIcon)
        {
            houseForSaleMinimapIcon.HideAll();
            houseForSaleMinimapIcon.SetOverrideCategoryVisiblity(true);
        }

        // Unlike the single icon fields, elements of this array are not null-checked here or in
        // the pipeline. Every element must be assigned.
        if (shopMinimapIcons != null)
        {
            foreach (MinimapIcon minimapIcon in shopMinimapIcons)
            {
                minimapIcon.HideAll();
                minimapIcon.SetOverrideCategoryVisiblity(true);
            }
        }

        // These listeners only flip bool fields. All sequencing stays in Mission_Pipeline, which
        // polls the flags.
        if (vehicleBootTrigger)
        {
            vehicleBootTrigger.onTriggerEnter.AddListener(OnVehicleBootTriggerEnter);
        }

        if (outSideTrigger)
        {
            outSideTrigger.onTriggerEnter.AddListener(OnOutsideTrigger);
        }

        if (insideMallTrigger)
        {
            insideMallTrigger.onTriggerEnter.AddListener(OnInsideMallTrigger);
        }
    }

    /// <summary>
    /// On a client, the mission disconnects that client and returns without starting the coroutine.
    /// The tutorial therefore runs only where this instance is the server.
    /// </summary>
    protected override void OnStartMission()
    {
        base.OnStartMission();

        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            HawkNetworkManager.DefaultInstance.Disconnect();
            return;
        }

        // Other peers are dropped, joining is closed and splitscreen is turned off, so the session
        // has one local player while the pipeline runs. OnDestroy reopens joining and splitscreen.
        HawkNetworkManager.DefaultInstance.DisconnectAll();
        HawkNetworkManager.DefaultInstance.SetJoinable(this, false);
        UnitySingleton<LocalPlayerManager>.Instance.SetSplitscreenEnabled(false);

        StartCoroutine(Mission_Pipeline());
    }

    /// <summary>
    /// Restores world state whatever step the pipeline reached. Force fields go off, traffic and
    /// vehicle interaction come back, and the dispensor resumes normal dispensing without the
    /// queued tutorial job.
    /// </summary>
    protected override void OnCompleteMission(bool bPreviousCompleted)
    {
        base.OnCompleteMission(bPreviousCompleted);

        if (forceField_Start)
        {
            forceField_Start.SetActive(false);
        }

        if (forceField_Job)
        {
            forceField_Job.SetActive(false);
        }

        if (UnitySingleton<TrafficManager>.Instance)
        {
            UnitySingleton<TrafficManager>.Instance.SetTrafficEnabled(true);
        }

        if (UnitySingleton<VehicleManager>.Instance)
        {
            UnitySingleton<VehicleManager>.Instance.SetMakeAllVehiclesNonInteractable(false);
        }

        if (jobDispensor)
        {
            jobDispensor.SetLocalAllowedDispenseJob(true);
            jobDispensor.RemoveLocalNextJob(jobMissionPrefab);
        }

        // Holds the network objects the pipeline spawned, in practice the tutorial vehicle. The
        // pipeline may already have destroyed the vehicle, and Unity's bool conversion skips
        // entries that are already destroyed.
        foreach (HawkNetworkBehaviour hawkNetworkBehaviour in destroyBehaviours)
        {
            if (hawkNetworkBehaviour)
            {
                hawkNetworkBehaviour.networkObject.Destroy();
            }
        }

        // Cleared after destroying, so a second completion call does not try to destroy the same
        // objects again.
        destroyBehaviours.Clear();
    }

    /// <summary>
    /// Network behaviours spawned by the pipeline that OnCompleteMission must destroy through their
    /// networkObject.
    /// </summary>
    private List<HawkNetworkBehaviour> destroyBehaviours = new List<HawkNetworkBehaviour>();

    /// <summary>
    /// Cached WaitForSeconds instances reused across many yields. The 0.1 s delay sits between
    /// disabling and re-enabling gameplay input right after a dialog closes, so input in that
    /// window does not reach the character. delayAfterDoingSomething is a one-second pause after an
    /// objective is met.
    /// </summary>
    private WaitForSeconds inputDelayAfterDialog = new WaitForSeconds(0.1f);
    private WaitForSeconds delayAfterDoingSomething = new WaitForSeconds(1f);

    /// <summary>
    /// Each step shows a dialog, controls or an objective, then waits on a WaitUntil condition
    /// before the next step. Conditions are polled every frame. A condition that can never become
    /// true stalls the tutorial at that step, because nothing else advances it.
    /// </summary>
    private IEnumerator Mission_Pipeline()
    {
        if (forceField_Start)
        {
            forceField_Start.SetActive(true);
        }

        PlayerController localPlayerController = null;
        // The lambda assigns the captured local and returns it, and WaitUntil treats the Unity
        // object as a bool. The wait ends on the first frame a local controller exists, and the
        // local keeps that value afterwards.
        yield return new WaitUntil(() => { return localPlayerController = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController(); });

        PlayerControllerUI playerControllerUI = localPlayerController.GetPlayerControllerUI();
        // The UI reference is taken before this wait, but the character may still be spawning. The
        // later steps that touch the character need it to exist.
        yield return new WaitUntil(() => { return localPlayerController.GetPlayerCharacter(); });

        // Every local controller requests a respawn with the value shown. Gameplay input stays
        // disabled for 4 seconds while traffic is turned off and all vehicles are made
        // non-interactable.
        UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers((x) => x.ClientRequestRespawn(-3));
        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);

        UnitySingleton<TrafficManager>.Instance.SetTrafficEnabled(false);
        UnitySingleton<VehicleManager>.Instance.SetMakeAllVehiclesNonInteractable(true);
        yield return new WaitForSeconds(4f);

        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // The dispensor is looked up after the delay, and dispensing is turned off until the Jelly
        // man dialog turns it back on.
        jobDispensor = UnitySingleton<JobDispensorManager>.Instance.FindJobDispensorByGUID(Guid.Parse(tutorialJobDispensorGuid));
        if (jobDispensor)
        {
            jobDispensor.SetLocalAllowedDispenseJob(false);
        }

        PlayerBasedUI playerBasedUI = null;
        UIPlayerBasedMissionCanvas missionCanvas = null;
        UIJobComponentJobIconObjective jobIconObjective = null;

        if (localPlayerController)
        {
            // Respawning is blocked for the whole tutorial. Only the final step, just before the
            // completion prompt, allows it again.
            localPlayerController.SetAllowedToRespawn(this, false);

            playerBasedUI = localPlayerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                missionCanvas = playerBasedUI.GetUIMissionCanvas();
                // missionCanvas and jobIconObjective are used from here on without null checks.
                // The player-based UI, its job canvas and its job component canvas must all exist.
                jobIconObjective = playerBasedUI.GetUIJobCanvas().GetUIJobComponentCanvas().GetJobIconObjective();
            }

            PlayerControllerInputManager playerControllerInputManager = localPlayerController.GetPlayerControllerInputManager();
            if (playerControllerInputManager)
            {
                Rewired.Player rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
            }

            PlayerCharacter localPlayerCharacter = localPlayerController.GetPlayerCharacter();
            if (localPlayerCharacter)
            {
                RagdollController ragdollController = localPlayerCharacter.GetRagdollController();
                if (ragdollController)
                {
                    // The character starts ragdolled, which sets up the first objective of getting
                    // up.
                    ragdollController.Ragdoll();
                }
            }
        }

        // Incremented after every ShowMissionDialog call, so it always points at the next unread
        // entry of tutorialDialogData.
        int dialogIndex = 0;

        // Pattern used throughout: a dialog is shown, then the pipeline waits until the canvas
        // reports that the player asked for the next dialog. HideMissionDialog(0f) closes the
        // dialog box when a step needs the screen.
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        jobIconObjective.SetJobIcon(jellyObjectiveSprite);

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;


        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        // The same localized get-up string serves as both the control hint and the objective text.
        string ragdollControl = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_GetUp");

        missionCanvas.ShowMissionControls(new ControlTextData(ragdollControl, "Jump"));
        jobIconObjective.Show();
        jobIconObjective.SetTextObjective(ragdollControl);
        jobIconObjective.SetTextObjectiveVisible(true);
        // Input is held off for one second after the controls appear before the player can act.
        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return new WaitForSeconds(1f);
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // Finishes once IsActiveRagdoll returns true. While the character or its ragdoll
        // controller is missing, the wait keeps returning false.
        yield return new WaitUntil(() =>
        {
            PlayerCharacter localPlayerCharacter = localPlayerController.GetPlayerCharacter();
            if (localPlayerCharacter)
            {
                RagdollController ragdollController = localPlayerCharacter.GetRagdollController();
                if (ragdollController)
                {
                    return ragdollController.IsActiveRagdoll();
                }
            }

            return false;
        });


        missionCanvas.HideMissionControls();
        jobIconObjective.SetTextObjectiveVisible(false);

        yield return delayAfterDoingSomething;

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        jobIconObjective.SetTextObjective(lookAroundText.GetLocalizedString());
        jobIconObjective.SetTextObjectiveVisible(true);
        missionCanvas.ShowMissionControls(new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_Look"), "LookDeltaX"));

        // The camera rotation is captured once here. The step completes when the total angle
        // between that rotation and the current one exceeds 30 degrees. For example, a 35 degree
        // yaw passes and a 20 degree yaw does not, and pitch counts toward the angle as well.
        var lookAroundStartRot = localPlayerController.GetGameplayCamera().transform.rotation;

        yield return new WaitUntil(() =>
        {
            if (localPlayerController && localPlayerController.GetGameplayCamera())
            {
                return Quaternion.Angle(lookAroundStartRot, localPlayerController.GetGameplayCamera().transform.rotation) > 30f;
            }

            return false;
        });

        yield return delayAfterDoingSomething;

        missionCanvas.HideMissionControls();

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;
        jobIconObjective.SetTextObjectiveVisible(false);

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);
        missionCanvas.ShowMissionControls(
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_MoveForward"), "Vertical:P"),
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_MoveBackward"), "Vertical:N"),
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_MoveLeft"), "Horizontal:N"),
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_MoveRight"), "Horizontal:P")
        );

        jobIconObjective.SetTextObjective(walkAroundText.GetLocalizedString());
        jobIconObjective.SetTextObjectiveVisible(true);

        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // Reads the latest character input each frame. Either axis must reach a magnitude of 0.8.
        // A full forward push of 1.0 passes, a diagonal of 0.7 and 0.7 does not, and -0.9 on the
        // horizontal axis passes.
        yield return new WaitUntil(() =>
        {
            PlayerCharacter localPlayerCharacter = localPlayerController.GetPlayerCharacter();
            if (localPlayerCharacter)
            {
                var playerCharacterInput = localPlayerCharacter.GetPlayerCharacterInput();
                if (playerCharacterInput)
                {
                    return Mathf.Abs(playerCharacterInput.GetLatestInput().horizontal) >= 0.8f || Mathf.Abs(playerCharacterInput.GetLatestInput().vertical) >= 0.8f;
                }
            }

            return false;
        });

        yield return delayAfterDoingSomething;

        missionCanvas.HideMissionControls();
        jobIconObjective.SetTextObjectiveVisible(false);

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        // The camera is held on jellyManCamera during the next dialogs. SetOwnerCameraFocusPlayer
        // hands the camera back to the player before the final dialog of this group.
        localPlayerController.SetOwnerCameraFocus(jellyManCamera, true);

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        if (jobDispensor)
        {
            // Dispensing is re-enabled here, but the tutorial job is queued only after these
            // dialogs close.
            jobDispensor.SetLocalAllowedDispenseJob(true);
        }

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        localPlayerController.SetOwnerCameraFocusPlayer();

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);
        jobIconObjective.SetTextObjective(talktotheJellyManText.GetLocalizedString());
        jobIconObjective.SetTextObjectiveVisible(true);

        if (jobDispensor)
        {
            // Queues the tutorial job and subscribes the completion handler, which sets
            // bJellyJobCompleted. OnDestroy removes the subscription.
            jobDispensor.AddLocalNextJob(jobMissionPrefab);
            jobDispensor.onClientJobCompleted += OnClientJobCompleted_Tutorial;
        }

        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        UIPlayerBasedJobCanvas playerBasedJobCanvas = playerBasedUI.GetUIJobCanvas();
        if (playerBasedJobCanvas)
        {
            UIJobInfo playerBasedJobInfo = playerBasedJobCanvas.GetUIJobInfo();
        }

        // Ends when the player has opened a job info panel, which means they interacted with the
        // dispensor. Accept and decline are then disabled so the explanation dialogs cannot be
        // skipped.
        yield return new WaitUntil(() => { return playerControllerUI && playerControllerUI.GetActiveJobInfo(); });

        jobIconObjective.SetTextObjectiveVisible(false);

        if (playerControllerUI && playerControllerUI.GetActiveJobInfo())
        {
            playerControllerUI.GetActiveJobInfo().SetDisableAcceptButton(true);
            playerControllerUI.GetActiveJobInfo().SetDisableDeclineButton(true);
        }

        // Two consecutive one-second waits give a two-second pause.
        yield return delayAfterDoingSomething;
        yield return delayAfterDoingSomething;

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;
        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;
        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;
        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        // Only Accept is re-enabled here. Decline stays disabled until the job is actually active.
        if (playerControllerUI && playerControllerUI.GetActiveJobInfo())
        {
            playerControllerUI.GetActiveJobInfo().SetDisableAcceptButton(false);
        }

        JobMission activeJob = null;

        // Polls the employment component every frame and keeps the active job in the captured
        // local once one exists.
        yield return new WaitUntil(() =>
        {
            var getActiveJob = localPlayerController.GetPlayerControllerEmployment();
            if (getActiveJob)
            {
                activeJob = getActiveJob.GetActiveJob();
                return activeJob;
            }

            return false;
        });

        if (activeJob)
        {
            // The player cannot quit the tutorial job for as long as it runs.
            activeJob.SetIsAllowedToQuit(false);
        }

        // Force fields swap: the start area barrier goes off and the job area barrier comes on.
        if (forceField_Start)
        {
            forceField_Start.SetActive(false);
        }

        if (forceField_Job)
        {
            forceField_Job.SetActive(true);
        }

        // The delivery-specific steps require the job to be a DeliveryJobMission. With any other
        // job type, deliveryJobMission is null, and the later waits for reaching and grabbing the
        // delivery object return false forever.
        deliveryJobMission = activeJob as DeliveryJobMission;
        if (deliveryJobMission)
        {
            DeliveryEndpointTrigger deliveryEndpointTrigger = deliveryJobMission.GetDeliveryEndpointTrigger();
            if (deliveryEndpointTrigger)
            {
                // Disabling the endpoint trigger keeps the delivery from finishing early. It is
                // re-enabled when the camera shows the delivery point after the player enters the
                // vehicle.
                deliveryEndpointTrigger.gameObject.SetActive(false);
            }
        }

        if (playerControllerUI && playerControllerUI.GetActiveJobInfo())
        {
            playerControllerUI.GetActiveJobInfo().SetDisableDeclineButton(false);
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;
        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        if (deliveryJobMission)
        {
            Transform[] deliveryItemSpawnPoints = deliveryJobMission.GetDeliveryItemSpawnPoints();
            if (deliveryItemSpawnPoints != null)
            {
                // Takes index 0, so a non-null but empty spawn point array throws here.
                var firstSpawnPoint = deliveryItemSpawnPoints[0];

                if (arrowCamera && firstSpawnPoint)
                {
                    PlayerCharacter playerCharacter = localPlayerController.GetPlayerCharacter();
                    if (playerCharacter)
                    {
                        // Places the camera straight above the player and aims it at the spawn
                        // point. A player at (10, 2, 5) puts the camera at (10, 62, 5).
                        arrowCamera.transform.position = playerCharacter.GetPlayerPosition() + (Vector3.up * 60f);
                        arrowCamera.transform.LookAt(firstSpawnPoint);
                    }
                }
            }

            localPlayerController.SetOwnerCameraFocus(arrowCamera, true);
        }

        // Advancing also requires arrowCamera to have finished smoothing. arrowCamera is not
        // null-checked in this condition, so it must be assigned.
        yield return new WaitUntil(() =>
        {
            return missionCanvas.HasRequestedNextMissionDialog() && arrowCamera.HasFinishedSmoothing();
        });

        missionCanvas.HideMissionDialog(0f);
        localPlayerController.SetOwnerCameraFocusPlayer();
        missionCanvas.ShowMissionControls(
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_MoveForward"), "Vertical:P"),
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_MoveBackward"), "Vertical:N"),
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_MoveLeft"), "Horizontal:N"),
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_MoveRight"), "Horizontal:P"),
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_Jump"), "Jump"),
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_Ragdoll"), "Ragdoll")
        );

        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // Reset before waiting so that an earlier entry into the mall trigger does not complete
        // this step.
        bInsideMall = false;
        yield return new WaitUntil(() => { return bInsideMall; });
        yield return delayAfterDoingSomething;

        localPlayerController.SetOwnerCameraFocus(jellyCamera, true);
        
        missionCanvas.HideMissionControls();

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() =>
        {
            return missionCanvas.HasRequestedNextMissionDialog() && jellyCamera && jellyCamera.HasFinishedSmoothing();
        });

        missionCanvas.HideMissionDialog(0f);

        // Returns the camera to whatever focus preceded jellyCamera.
        localPlayerController.SetOwnerCameraFocusPrevious();
        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // Ends once the player is within 5 units of the first delivery object. At 4.9 units it
        // passes, at 5.1 it keeps waiting.
        yield return new WaitUntil(() =>
        {
            if (deliveryJobMission)
            {
                PlayerCharacter localPlayerCharacter = localPlayerController.GetPlayerCharacter();
                HawkNetworkBehaviour firstDeliveryObject = deliveryJobMission.GetFirstDeliveryObjectInstance();
                if (firstDeliveryObject && localPlayerCharacter)
                {
                    return Vector3.Distance(localPlayerCharacter.GetPlayerPosition(), firstDeliveryObject.transform.position) <= 5f;
                }
            }

            return false;
        });

        missionCanvas.HideMissionControls();
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.HideMissionDialog(0f);
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        missionCanvas.ShowMissionControls(
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_LeftHandGrab"), "LeftArmGrab"),
            new ControlTextData(LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Mission_Controls_Player_RightHandGrab"), "RightArmGrab")
        );

        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // Checks the left hand, then the right. The HawkNetworkBehaviour is looked up on the
        // grabbed GameObject or its parents, so grabbing any child collider of the delivery object
        // counts.
        yield return new WaitUntil(() =>
        {
            if (deliveryJobMission)
            {
                PlayerCharacter localPlayerCharacter = localPlayerController.GetPlayerCharacter();
                HawkNetworkBehaviour firstDeliveryObject = deliveryJobMission.GetFirstDeliveryObjectInstance();
                if (firstDeliveryObject && localPlayerCharacter)
                {
                    PlayerBody playerBody = localPlayerCharacter.GetPlayerBody();
                    if (playerBody)
                    {
                        GameObject grabbingObject = playerBody.GetLeftHand().GetGrabbingObject();
                        if (grabbingObject && grabbingObject.GetComponentElseParent<HawkNetworkBehaviour>() == firstDeliveryObject)
                        {
                            return true;
                        }

                        grabbingObject = playerBody.GetRightHand().GetGrabbingObject();
                        if (grabbingObject && grabbingObject.GetComponentElseParent<HawkNetworkBehaviour>() == firstDeliveryObject)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        });

        // Applied only after the player has first grabbed the delivery object.
        if (deliveryJobMission)
        {
            HawkNetworkBehaviour firstDeliveryObject = deliveryJobMission.GetFirstDeliveryObjectInstance();
            if (firstDeliveryObject)
            {
                DynamicObject dynamicObject = firstDeliveryObject.GetComponent<DynamicObject>();
                if (dynamicObject)
                {
                    //don't sink!
                    dynamicObject.SetOverrideDestroyInWater(true);
                }
            }
        }

        missionCanvas.HideMissionControls();
        yield return delayAfterDoingSomething;
        yield return delayAfterDoingSomething;

        // The spawn result arrives through the callback, and the wait ends once it has set
        // playerVehicle. The vehicle is registered for destruction on completion, then locked,
        // made non-interactable and made indestructible until the driving step.
        PlayerVehicle playerVehicle = null;
        if (vehicleSpawnPoint)
        {
            NetworkPrefab.SpawnNetworkPrefab(vehiclePrefab.gameObject, (x) => { playerVehicle = x as PlayerVehicle; }, vehicleSpawnPoint.position, vehicleSpawnPoint.rotation);
            yield return new WaitUntil(() => { return playerVehicle; });

            if (playerVehicle)
            {
                destroyBehaviours.Add(playerVehicle);
            }

            playerVehicle.SetLockMovement(this, true);
            playerVehicle.SetInteractable(false);
            playerVehicle.SetIndestructable(this, true);
        }

        localPlayerController.SetOwnerCameraFocus(vehicleCamera, true);

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        localPlayerController.SetOwnerCameraFocus(vehicleButtonCamera, true);

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        // A pointing arrow is attached to the vehicle's touch button while the dialog explains it.
        // The button press listener is added only after the dialog closes.
        TouchInteractButton vehicleTouchButton = null;
        PointingArrow arrow = null;
        if (playerVehicle)
        {
            vehicleTouchButton = playerVehicle.GetComponentInChildren<TouchInteractButton>();
            if (vehicleTouchButton)
            {
                arrow = PointingArrow.AttachCreateInstance(vehicleTouchButton.transform);
                if (arrow)
                {
                    arrow.Show(localPlayerController);
                }
            }
        }

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        localPlayerController.SetOwnerCameraFocusPlayer();

        missionCanvas.HideMissionDialog(0f);
        if (vehicleTouchButton)
        {
            vehicleTouchButton.onButtonPressed.AddListener(OnVehicleButtonPressed);
        }

        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // The first press ends this wait. The button is then disabled so pressing it again does
        // nothing until the delivery object is in the boot.
        yield return new WaitUntil(() => { return bVehicleButtonPressed; });
        if (vehicleTouchButton)
        {
            vehicleTouchButton.SetButtonEnabled(false);
        }

        if (arrow)
        {
            Destroy(arrow.gameObject);
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // Set by OnVehicleBootTriggerEnter when a collider of the first delivery object enters the
        // boot trigger.
        yield return new WaitUntil(() => { return bJellyInBoot; });
        yield return delayAfterDoingSomething;

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);
        // The button is re-enabled and a fresh arrow is attached, because the earlier arrow was
        // destroyed. Unlike the first arrow, this one is used without a null check.
        if (vehicleTouchButton)
        {
            vehicleTouchButton.SetButtonEnabled(true);
            arrow = PointingArrow.AttachCreateInstance(vehicleTouchButton.transform);
            arrow.Show(localPlayerController);
        }

        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // Cleared so that the earlier press does not immediately satisfy the second button wait.
        bVehicleButtonPressed = false;
        yield return new WaitUntil(() => { return bVehicleButtonPressed; });
        yield return delayAfterDoingSomething;

        if (arrow)
        {
            Destroy(arrow.gameObject);
        }

        if (vehicleTouchButton)
        {
            // The listener is removed after the second press, so later presses no longer touch
            // bVehicleButtonPressed.
            vehicleTouchButton.onButtonPressed.RemoveListener(OnVehicleButtonPressed);
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // The vehicle can now be entered and driven. The wait ends once it reports a driver
        // controller.
        if (playerVehicle)
        {
            playerVehicle.SetInteractable(true);
            playerVehicle.SetLockMovement(this, false);
        }

        yield return new WaitUntil(() =>
        {
            return playerVehicle && playerVehicle.GetDriverPlayerController();
        });

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        // The chunk lock object is active only while the camera shows the delivery point, and is
        // turned off once that dialog closes.
        if (jellyManChunk)
        {
            jellyManChunk.gameObject.SetActive(true);
        }

        localPlayerController.SetOwnerCameraFocus(deliverPointCamera, true);

        // The delivery endpoint becomes active now, so the delivery can be completed from this
        // point on.
        if (deliveryJobMission)
        {
            DeliveryEndpointTrigger deliveryEndpointTrigger = deliveryJobMission.GetDeliveryEndpointTrigger();
            if (deliveryEndpointTrigger)
            {
                deliveryEndpointTrigger.gameObject.SetActive(true);
            }
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() =>
        {
            return missionCanvas.HasRequestedNextMissionDialog() && arrowCamera.HasFinishedSmoothing();
        });

        missionCanvas.HideMissionDialog(0f);

        if (jellyManChunk)
        {
            jellyManChunk.gameObject.SetActive(false);
        }

        // Vehicle controls stay on screen until the driver seat is empty again.
        localPlayerController.SetOwnerCameraFocusPrevious();
        missionCanvas.ShowMissionControls_Vehicle();

        yield return new WaitUntil(() =>
        {
            return playerVehicle && !playerVehicle.GetDriverPlayerController();
        });

        missionCanvas.HideMissionControls();

        // Set by OnClientJobCompleted_Tutorial when the dispensor reports that the tutorial job
        // was completed.
        yield return new WaitUntil(() => { return bJellyJobCompleted; });

        // The start barrier returns and the job barrier is removed. Dispensing is stopped so no
        // new job can be taken while the remaining steps run.
        if (forceField_Start)
        {
            forceField_Start.SetActive(true);
        }

        if (forceField_Job)
        {
            forceField_Job.SetActive(false);
        }

        if (jobDispensor)
        {
            jobDispensor.SetLocalAllowedDispenseJob(false);
        }

        yield return delayAfterDoingSomething;

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        // The reward goes to the local player alone, as a single-element controller array.
        if (jellyReward != null)
        {
            jellyReward.Reward(new PlayerController[] { localPlayerController });
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        localPlayerController.SetOwnerCameraFocus(atmCamera, true);

        Bank bank = null;
        bool bMoneyDeposited = false;

        if (atmPrefab && atmSpawnPoint)
        {
            // The ATM is spawned through the network, and the wait ends when the callback delivers
            // a Bank. If the prefab has no Bank, bank stays null and the wait never ends.
            NetworkPrefab.SpawnNetworkPrefab(atmPrefab, (x) => { bank = x as Bank; }, atmSpawnPoint.position, atmSpawnPoint.rotation, null, false, true, false, true);
            yield return new WaitUntil(() => { return bank; });
        }

        if (bank)
        {
            // The lambda captures the local bMoneyDeposited, and the deposit wait further down
            // polls it.
            bank.onMoneyBagDeposited += (x) => bMoneyDeposited = true;
        }

        if (playerVehicle)
        {
            // Forces the player out of the vehicle, then network-destroys the vehicle 0.2 s later.
            playerVehicle.GetActionEnterExitInteract().RequestExit(localPlayerController);
            playerVehicle.networkObject.Destroy(0.2f);
        }

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        if (bank && bank.GetMoneyDepositTrigger())
        {
            // Creates the pointing arrow at the ATM's money deposit trigger. This arrow is used
            // without a null check.
            arrow = PointingArrow.AttachCreateInstance(bank.GetMoneyDepositTrigger().transform);
            arrow.Show(localPlayerController);
        }

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        jobIconObjective.Show();
        jobIconObjective.SetTextObjective(putMoneyInATMText.GetLocalizedString());
        jobIconObjective.SetTextObjectiveVisible(true);

        localPlayerController.SetOwnerCameraFocusPrevious();
        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        yield return new WaitUntil(() => { return bMoneyDeposited; });

        jobIconObjective.SetTextObjectiveVisible(false);

        yield return delayAfterDoingSomething;

        // Arrow and ATM are destroyed after the deposit and a one-second pause.
        if (arrow)
        {
            Destroy(arrow.gameObject);
        }

        if (bank)
        {
            Destroy(bank.gameObject);
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        localPlayerController.SetOwnerCameraFocus(wardrobeCamera, true);

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.HideMissionDialog(0f);

        jobIconObjective.SetTextObjective(goToWardrobeChangeHatToJellyText.GetLocalizedString());
        jobIconObjective.SetTextObjectiveVisible(true);

        localPlayerController.SetOwnerCameraFocusPrevious();
        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);
        yield return inputDelayAfterDialog;
        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);

        // Hiding with int.MaxValue and then showing the Player category leaves only player icons.
        // The wardrobe icon still appears because Awake set its visibility override.
        UnitySingleton<MinimapIconRenderer>.Instance.HideCatergory(localPlayerController, int.MaxValue);
        UnitySingleton<MinimapIconRenderer>.Instance.ShowCategory(localPlayerController, MinimapCategory.Player);

        if (wardrobeMinimapIcon)
        {
            wardrobeMinimapIcon.Show(localPlayerController);
        }

        // First the player must enter an interaction whose GameObject or a parent carries a
        // Wardrobe. Only after that does the next wait start checking the hat.
        yield return new WaitUntil(() =>
        {
            if (localPlayerController.GetPlayerControllerInteractor().HasEnteredAction() && localPlayerController.GetPlayerControllerInteractor().GetEnteredAction().GetGameObject().GetComponentElseParent<Wardrobe>())
            {
                return true;
            }

            return false;
        });

        // Completes once the player has left the interaction and has clothing attached whose GUID
        // matches jellyHat. Equipping the hat and staying in the wardrobe does not end the wait.
        yield return new WaitUntil(() =>
        {
            if (localPlayerController && jellyHat && !localPlayerController.GetPlayerControllerInteractor().HasEnteredAction())
            {
                PlayerCharacter playerCharacter = localPlayerController.GetPlayerCharacter();
                if (playerCharacter)
                {
                    var characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                    if (characterCustomize)
                    {
                        foreach (var clothing in characterCustomize.GetAttachedClothing())
                        {
                            if (clothing)
                            {
                                if (jellyHat.GetGuid() == clothing.GetGuid())
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        });

        // Reset before the minimap returns to its default categories and the outside wait begins.
        bOutsideHouse = false;
        jobIconObjective.SetTextObjective(goOutsideText.GetLocalizedString());
        jobIconObjective.SetTextObjectiveVisible(true);

        if (wardrobeMinimapIcon)
        {
            wardrobeMinimapIcon.Hide(localPlayerController);
        }

        UnitySingleton<MinimapIconRenderer>.Instance.DefaultCategory(localPlayerController);

        yield return new WaitUntil(() => { return bOutsideHouse; });

        jobIconObjective.SetTextObjectiveVisible(false);
        jobIconObjective.Hide();

        yield return delayAfterDoingSomething;

        // Removing the start barrier lets the player leave the area at the end of the tutorial.
        if (forceField_Start)
        {
            forceField_Start.SetActive(false);
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        //Show whole map so we can focus on shops.
        localPlayerController.GetMinimapCamera()?.SetTargetTransform(localPlayerController.GetGameplayCamera().transform);
        // Gameplay input stays disabled through the whole minimap tour. It is enabled again only
        // just before the completion prompt.
        localPlayerController.GetPlayerControllerInputManager().DisableGameplayInput(this, true);

        // Scales the minimap from 1x to 2x over one second. delta is elapsed seconds divided by 1,
        // so at 0.5 s the scale is 1.5. The scale is set before the loop test, so the frame that
        // pushes delta to 1 or above leaves it at exactly 2, since Lerp clamps.
        float timeStarted = Time.time;
        float delta = 0.0f;

        while (delta < 1f)
        {
            delta = (Time.time - timeStarted) / 1f;

            if (playerBasedUI)
            {
                var playerBasedGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (playerBasedGameplayCanvas)
                {
                    var gameCanvas = playerBasedGameplayCanvas.GetGameCanvas();
                    if (gameCanvas)
                    {
                        gameCanvas.GetMinimap().transform.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 2f, delta);
                    }
                }
            }

            yield return null;
        }

        // All categories are hidden and then only Jobs is shown, so the next dialogs can point at
        // job icons.
        UnitySingleton<MinimapIconRenderer>.Instance.HideCatergory(localPlayerController, int.MaxValue);
        UnitySingleton<MinimapIconRenderer>.Instance.ShowCategory(localPlayerController, MinimapCategory.Jobs);

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        // Hides every category. The bank icon stays visible through its visibility override.
        UnitySingleton<MinimapIconRenderer>.Instance.HideCatergory(localPlayerController, int.MaxValue);

        if (bankMinimapIcon)
        {
            bankMinimapIcon.Show(localPlayerController);
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        // Shop icons are shown and the bank icon hidden for the next dialog. The shop icons are
        // hidden again once that dialog is dismissed.
        UnitySingleton<MinimapIconRenderer>.Instance.HideCatergory(localPlayerController, int.MaxValue);

		if (shopMinimapIcons != null)
		{
            foreach(var minimapIcon in shopMinimapIcons)
            {
                minimapIcon.Show(localPlayerController);
                minimapIcon.SetOverrideCategoryVisiblity(true);
            }
		}

        if (bankMinimapIcon)
        {
            bankMinimapIcon.Hide(localPlayerController);
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

		if (shopMinimapIcons != null)
		{
            foreach(var minimapIcon in shopMinimapIcons)
            {
                minimapIcon.Hide(localPlayerController);
            }
		}

        // The camera moves to the for-sale house and its icon shows during the next two dialogs.
        localPlayerController.SetOwnerCameraFocus(forSaleHouseCamera, true);

        if (houseForSaleMinimapIcon)
        {
            houseForSaleMinimapIcon.Show(localPlayerController);
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });
        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        if (houseForSaleMinimapIcon)
        {
            houseForSaleMinimapIcon.Hide(localPlayerController);
        }

        // The minimap goes back to following the player transform instead of the gameplay camera,
        // and its categories return to the defaults.
        if (localPlayerController.GetPlayerCharacter())
        {
            localPlayerController.GetMinimapCamera()?.SetTargetTransform(localPlayerController.GetPlayerCharacter().GetPlayerTransform());
        }

        localPlayerController.SetOwnerCameraFocusPrevious();
        UnitySingleton<MinimapIconRenderer>.Instance.DefaultCategory(localPlayerController);

        // The reverse of the earlier zoom, from 2x back to 1x over one second, ending at exactly
        // 1.
        timeStarted = Time.time;
        delta = 0.0f;

        while (delta < 1f)
        {
            delta = (Time.time - timeStarted) / 1f;

            if (playerBasedUI)
            {
                var playerBasedGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (playerBasedGameplayCanvas)
                {
                    var gameCanvas = playerBasedGameplayCanvas.GetGameCanvas();
                    if (gameCanvas)
                    {
                        gameCanvas.GetMinimap().transform.localScale = Vector3.Lerp(Vector3.one * 2f, Vector3.one, delta);
                    }
                }
            }

            yield return null;
        }

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.ShowMissionDialog(tutorialDialogData[dialogIndex], true);
        dialogIndex++;

        yield return new WaitUntil(() => { return missionCanvas.HasRequestedNextMissionDialog(); });

        missionCanvas.HideMissionDialog(0f);

        // The last dialog is followed by a short delay before input and respawning are allowed
        // again.
        yield return inputDelayAfterDialog;

        localPlayerController.GetPlayerControllerInputManager().EnableGameplayInput(this);
        localPlayerController.SetAllowedToRespawn(this, true);

        //Show prompt
        var errorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
        if (errorData)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(errorData.tutorialComplete.title.GetLocalizedString(), errorData.tutorialComplete.description.GetLocalizedString(), 
                new PromptButtonAction(errorData.ui_ok.GetLocalizedString(), () => 
            {
                CompleteMission();
            }));
        }
    }

    /// <summary>
    /// Transform.IsChildOf is true for the transform itself, so a collider on the delivery object's
    /// root or on any descendant sets the flag.
    /// </summary>
    private void OnVehicleBootTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (deliveryJobMission && deliveryJobMission.GetFirstDeliveryObjectInstance() && collider.transform.IsChildOf(deliveryJobMission.GetFirstDeliveryObjectInstance().transform))
        {
            bJellyInBoot = true;
        }
    }

    /// <summary>
    /// Registered on the vehicle touch button. The pipeline clears the flag before its second wait.
    /// </summary>
    private void OnVehicleButtonPressed()
    {
        bVehicleButtonPressed = true;
    }

    /// <summary>
    /// Shows a yes/no tutorial prompt and runs the matching callback, then finishes once an answer
    /// is given. Without a UI or prompt canvas, bHasAwnser is never set, and the coroutine waits
    /// forever.
    /// </summary>
    private IEnumerator Handle_ShowTutorialOption(PlayerBasedUI playerBasedUI, Action onYes, Action onNo)
    {
        bool bHasAwnser = false;

        if (playerBasedUI)
        {
            UIPlayerBasedPromptCanvas promptCanvas = playerBasedUI.GetUIPromptCanvas();
            if (promptCanvas)
            {
                string title = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Tutorial");
                string description = LocalizationSettings.StringDatabase.GetLocalizedString("Gameplay", "UI_Tutorial_DoYouWantToDoTheTutorial");
                string yes = LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_Yes");
                string no = LocalizationSettings.StringDatabase.GetLocalizedString("General", "UI_No");

                promptCanvas.ShowPrompt(title, description,
                    new PromptButtonAction(yes, () => {
                        bHasAwnser = true;
                        onYes?.Invoke();
                    }),
                    new PromptButtonAction(no, () =>
                    {
                        bHasAwnser = true;
                        onNo?.Invoke();
                    })
                    );
            }
        }

        yield return new WaitUntil(() => { return bHasAwnser; });
    }

    /// <summary>
    /// Accepts any PlayerCharacter found on the collider or its parents, without checking whether
    /// it is the local player.
    /// </summary>
    private void OnInsideMallTrigger(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();
        if (playerCharacter)
        {
            bInsideMall = true;
        }
    }

    private void OnOutsideTrigger(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();
        if (playerCharacter)
        {
            bOutsideHouse = true;
        }
    }

    /// <summary>
    /// Compares asset ids, so the job instance created from jobMissionPrefab matches even though it
    /// is a different object. Completions of other jobs are ignored.
    /// </summary>
    private void OnClientJobCompleted_Tutorial(JobDispensorBehaviour jobDispensorBehaviour, JobMission jobMission, PlayerController playerController)
    {
        if (jobMission && jobMissionPrefab && jobMission.GetAssetId() == jobMissionPrefab.GetAssetId())
        {
            bJellyJobCompleted = true;
        }
    }

    /// <summary>
    /// Looks the dispensor up again by GUID and unsubscribes the completion handler if the
    /// dispensor manager still exists. It then reopens the session to joiners and turns splitscreen
    /// back on.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (UnitySingleton<JobDispensorManager>.InstanceExists)
        {
            JobDispensorBehaviour jobDispensor = UnitySingleton<JobDispensorManager>.Instance.FindJobDispensorByGUID(Guid.Parse(tutorialJobDispensorGuid));
            if (jobDispensor)
            {
                jobDispensor.onClientJobCompleted -= OnClientJobCompleted_Tutorial;
            }
        }

        HawkNetworkManager.DefaultInstance.SetJoinable(this, true);
        UnitySingleton<LocalPlayerManager>.Instance.SetSplitscreenEnabled(true);
    }

    /// <summary>
    /// Returns null, so this mission provides no save data.
    /// </summary>
    public override WorldMissionSaveData GetSaveData()
    {
        return null;
    }
}
