/*
 * Drives a networked vehicle's roof light and a taxi-job input hint. On the server, driver
 * changes, the current driver's job start and finish events, and mesh damage all lead to
 * ServerCheckLight. It broadcasts a light state that ClientSetLight applies: off when the vehicle
 * is damaged, otherwise lit, with the on material only during a TaxiJobMission. On the peer where
 * the driver is local, a start or quit hint is added, and a per-frame coroutine rebuilds it
 * whenever the driver's job state flips.
 */
using System.Collections;
using Rewired;
using UnityEngine;
using UnityEngine.Localization;
using HawkNetworking;

public class PlayerVehicleTaxi : HawkNetworkSubBehaviour
{
    private const string ActionID_StartJob = "Vehicle_Special_1";
    
    /// <summary>
    /// Id assigned in RegisterRPCs; it must be registered before ServerCheckLight sends anything.
    /// </summary>
    private byte RPC_CLIENT_SET_LIGHT;
    
    [SerializeField] private MeshRenderer lightRenderer;
    [SerializeField] private GameObject[] showWhenOn;
    [SerializeField] private Material onMaterial;
    [SerializeField] private Material offMaterial;

    [SerializeField] private LocalizedString quitJobText;
    [SerializeField] private LocalizedString startTaxiJobText;

    private PlayerVehicle playerVehicle;

    /// <summary>
    /// Set only on the server by damage events; while true it overrides the job state.
    /// </summary>
    private bool bVehicleDamaged;

    /// <summary>
    /// Non-null while the job-state poll runs; the null check in StartControlling keeps only a
    /// single poll alive.
    /// </summary>
    private Coroutine checkCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_SET_LIGHT = networkObject.RegisterRPC(ClientSetLight);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerVehicle = GetComponent<PlayerVehicle>();
        // Subscribed on every peer: the server tracks the driver's job events, and the local
        // driver's peer manages the hint.
        playerVehicle.onPlayerDriverChanged += OnPlayerDriverChanged;

        if (networkObject.IsServer())
        {
            PlayerVehicleRoadDestructable destructable = GetComponent<PlayerVehicleRoadDestructable>();

            // Without this component the vehicle never counts as damaged.
            if (destructable)
                destructable.onVehicleMeshDamagedChanged += OnServerVehicleMeshDamagedChanged;
        }
    }

    private void OnServerVehicleMeshDamagedChanged(bool bDamaged)
    {
        bVehicleDamaged = bDamaged;
        
        ServerCheckLight();
    }

    private void ServerCheckLight()
    {
        // The payload after the receiver argument is read in order by ClientSetLight; a lone false
        // turns off the light and the showWhenOn objects.
        if (bVehicleDamaged)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_LIGHT, true, RPCRecievers.All, false);
            return;
        }

        bool bOnTaxiJob = false;
        PlayerController controller = playerVehicle.GetDriverPlayerController();

        if (controller)
        {
            PlayerControllerEmployment playerEmployment = controller.GetPlayerControllerEmployment();
            // Only an active TaxiJobMission counts; any other job, or none, leaves the light on
            // with the off material.
            if (playerEmployment && (playerEmployment.GetActiveJob() as TaxiJobMission))
                bOnTaxiJob = true;
        }
        
        // Sends true and then the job flag, so ClientSetLight enables the light and picks its
        // material.
        networkObject.SendRPC(RPC_CLIENT_SET_LIGHT, true, RPCRecievers.All, true, bOnTaxiJob);
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (networkObject.IsServer())
        {
            // Job events move from the previous driver to the new one, so only the current
            // driver's job changes recheck this light.
            if (previousDriver)
            {
                PlayerControllerEmployment playerControllerEmployment = previousDriver.GetPlayerControllerEmployment();
                if (playerControllerEmployment)
                {
                    playerControllerEmployment.onJobStarted -= OnServerCurrentDriverJobStarted;
                    playerControllerEmployment.onJobFinished -= OnServerCurrentDriverJobFinished;
                }
            }

            if (currentDriver)
            {
                PlayerControllerEmployment playerControllerEmployment = currentDriver.GetPlayerControllerEmployment();
                if (playerControllerEmployment)
                {
                    playerControllerEmployment.onJobStarted += OnServerCurrentDriverJobStarted;
                    playerControllerEmployment.onJobFinished += OnServerCurrentDriverJobFinished;
                }
            }
            
            ServerCheckLight();
        }
        
        // Stopping before starting means a driver change on the same peer removes the old hint
        // before adding the new one.
        if(previousDriver && previousDriver.IsLocal())
            StopControlling(previousDriver);

        if(currentDriver && currentDriver.IsLocal())
            StartControlling(currentDriver);
    }

    private void OnServerCurrentDriverJobFinished(PlayerController playerController, JobMission jobMission)
    {
        ServerCheckLight();
    }

    private void OnServerCurrentDriverJobStarted(PlayerController playerController, JobMission jobMission)
    {
        ServerCheckLight();
    }

    private void StartControlling(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
            return;
        
        PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();

        if (playerControllerInputHint)
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            JobDispensorBehaviour jobDispensor = UnitySingleton<JobDispensorManager>.Instance.GetJobDispensorByType<JobDispensor<TaxiJobMission>>();

            if (playerControllerEmployment && jobDispensor)
            {
                // Any active job, taxi or not, makes the hint offer quitting.
                bool bOnJob = playerControllerEmployment.GetActiveJob();

                playerControllerInputHint.AddHint(this, ActionID_StartJob, 
                    bOnJob ? quitJobText.GetLocalizedString() : startTaxiJobText.GetLocalizedString(), 
                    ActionStartQuitJob);

                if (checkCoroutine == null)
                    checkCoroutine = StartCoroutine(CheckCoroutine(bOnJob));
            }
        }
    }

    private void StopControlling(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
            return;
        
        PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();

        if (playerControllerInputHint)
        {
            playerControllerInputHint.RemoveHint(this, ActionID_StartJob);
        }

        if (checkCoroutine != null)
        {
            StopCoroutine(checkCoroutine);
            checkCoroutine = null;
        }
    }

    /// <summary>
    /// Stopping and then starting rebuilds the hint text; StopControlling clears checkCoroutine, so
    /// StartControlling launches a new poll seeded with the current job state.
    /// </summary>
    private void RefreshControlling()
    {
        if (playerVehicle)
        {
            PlayerController controller = playerVehicle.GetDriverPlayerController();

            if (controller && controller.IsLocal())
            {
                StopControlling(controller);
                StartControlling(controller);
            }
        }
    }

    private IEnumerator CheckCoroutine(bool bOnJob)
    {
        while (true)
        {
            // Waits a frame before each check, including the first.
            yield return null;

            PlayerController driverPlayerController = playerVehicle.GetDriverPlayerController();

            if (driverPlayerController)
            {
                PlayerControllerEmployment playerEmployment = driverPlayerController.GetPlayerControllerEmployment();

                if (playerEmployment)
                {
                    bool bJobNow = playerEmployment.GetActiveJob();

                    // For example, a poll started with bOnJob false sees true once a job begins,
                    // and RefreshControlling then swaps the hint to the quit text and replaces
                    // this coroutine.
                    if (bJobNow != bOnJob)
                    {
                        bOnJob = bJobNow;
                        RefreshControlling();
                    }
                }
            }
            else
            {
                StopControlling(driverPlayerController);
            }
        }
    }

    private void ActionStartQuitJob(InputHintData hintData, Player player)
    {
        // Acts only on the frame the hinted action is pressed; the active-job test decides between
        // quitting and requesting a taxi job.
        if(player.GetButtonDown(hintData.actionName))
        {
            PlayerController driverPlayerController = playerVehicle.GetDriverPlayerController();

            if (driverPlayerController)
            {
                PlayerControllerEmployment playerEmployment = driverPlayerController.GetPlayerControllerEmployment();

                if (playerEmployment)
                {
                    if (playerEmployment.GetActiveJob())
                    {
                        playerEmployment.RequestQuitJob(true);
                    }
                    else
                    {
                        JobDispensorBehaviour jobDispensor = UnitySingleton<JobDispensorManager>.Instance.GetJobDispensorByType<JobDispensor<TaxiJobMission>>();

                        if (jobDispensor)
                            jobDispensor.RequestJob(driverPlayerController);
                    }
                }
            }
        }
    }

    private void ClientSetLight(HawkNetReader reader, HawkRPCInfo info)
    {
        // The first bool says whether the light is on; a second bool follows only when it is, and
        // it chooses the material and the showWhenOn state.
        if (reader.ReadBoolean())
        {
            lightRenderer.enabled = true;

            bool bShow = reader.ReadBoolean();
            lightRenderer.sharedMaterial = bShow ? onMaterial : offMaterial;
            
            
            if(showWhenOn  != null)
                for (int i = 0; i < showWhenOn.Length; i++)
                {
                    // Every element of showWhenOn must be assigned, because each one is
                    // dereferenced.
                    showWhenOn[i].SetActive(bShow);
                }
        }
        else
        {
            lightRenderer.enabled = false;
            
            if(showWhenOn  != null)
                for (int i = 0; i < showWhenOn.Length; i++)
                {
                    showWhenOn[i].SetActive(false);
                }
        }
    }
}
