/*
 * Adds retractable landing gear and thrust particles to a jet plane. Gear changes go through
 * SetGearsDown. The local driver's client applies a change and sends a request; the server checks
 * that the sender owns the driver and rebroadcasts; other clients apply the value without sending
 * anything back. Every frame, the plane's visual state switches thrust particles and, when the
 * grounded flag changes, refreshes the input hint. That hint offers the gear toggle only while
 * airborne and only to a local driver. The server lowers the gear when the seat is emptied.
 */
using UnityEngine;
using HawkNetworking;
using FMODUnity;
using UnityEngine.Localization;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerPlane))]
public class PlayerPlaneJet : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_GEARS_DOWN;
    [FMODUnity.EventRef]
    [SerializeField] private string gearUpSound = "event:/Vehicles/FighterJet_GearUp";
    [FMODUnity.EventRef]
    [SerializeField] private string gearDownSound = "event:/Vehicles/FighterJet_GearDown";
    [SerializeField] private float gearDownForwardMaxSpeed = 50.0f;
    [SerializeField] private float gearUpForwardMaxSpeed = 100.0f;
    [SerializeField] private ParticleSystem[] thrustParticles = null;
    [SerializeField] private LocalizedString gearsUpText = null;
    [SerializeField] private LocalizedString gearsDownText = null;

    private const string ToggleGearsAction = "Vehicle_Special_1";

    private PlayerPlane playerPlane;
    private PlayerPlaneMovement playerPlaneMovement;

    /// <summary>
    /// Gear starts down. The grounded pair below lets Update treat the first frame as a change, so
    /// the hint is set up once.
    /// </summary>
    private bool bGearsDown = true;
    private bool bGroundedPrevious = true;
    private bool bGroundedFirstSet = false;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_GEARS_DOWN = networkObject.RegisterRPC(ClientSetGearsDown);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerPlane = GetComponent<PlayerPlane>();
        playerPlane.onPlayerDriverChanged += OnPlayerDriverChanged;
        playerPlane.onVehicleEnabledChanged += OnVehicleEnabledChanged;

        playerPlaneMovement = GetComponent<PlayerPlaneMovement>();
    }

    private void OnDisable()
    {
        // ReferenceEquals tests whether NetworkStart ever assigned the plane, rather than using
        // Unity's destroyed-object check.
        if (ReferenceEquals(playerPlane, null))
            return;

        PlayerController currentDriver = playerPlane.GetDriverPlayerController();
        // Removes the gear hint, so a disabled component leaves no stale prompt for the local
        // driver.
        if (currentDriver && currentDriver.IsLocal())
        {
            OnStopControlling(currentDriver);
        }
    }

    private void Update()
    {
        if (playerPlaneMovement)
        {
            PlaneVisualsUpdate planeVisualsUpdate = playerPlaneMovement.GetPlaneVisualsUpdate();

            SetThrustParticlesEnabled(planeVisualsUpdate.bAccelerate);

            // The first frame always counts as a change, so the hint state is set up even when the
            // plane starts grounded.
            if (bGroundedPrevious != planeVisualsUpdate.bIsGrounded || bGroundedFirstSet == false)
            {
                bGroundedFirstSet = true;
                bGroundedPrevious = planeVisualsUpdate.bIsGrounded;
                RefreshControling();
            }
        }
    }

    private void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        // Disabling this component also stops Update, so thrust particles stay off until the
        // vehicle is enabled again.
        this.enabled = bVehicleEnabled;
        SetThrustParticlesEnabled(false);
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (previousDriver && previousDriver.IsLocal())
        {
            OnStopControlling(previousDriver);
        }

        if (currentDriver && currentDriver.IsLocal())
        {
            OnStartControlling(currentDriver);
        }

        // Force gear down when exiting
        if (currentDriver == null && networkObject != null && networkObject.IsServer())
        {
            // Only the server forces this, and SetGearsDown then broadcasts the lowered state to
            // the other peers.
            SetGearsDown(true);
        }
    }

    private void RefreshControling()
    {
        if (playerPlane)
        {
            PlayerController playerController = playerPlane.GetDriverPlayerController();
            if (playerController && playerController.IsLocal())
            {
                // Removing and re-adding the hint updates its text for the current gear state, and
                // drops it entirely once the plane is grounded.
                OnStopControlling(playerController);
                OnStartControlling(playerController);
            }
        }
    }

    private void OnStartControlling(PlayerController currentDriver)
    {
        if (!currentDriver || !currentDriver.IsLocal())
            return;

        PlayerControllerInputHint playerControllerInputHint = currentDriver.GetPlayerControllerInputHint();
        // No hint is added while grounded, so the gear can only be toggled in the air.
        if (playerControllerInputHint && !bGroundedPrevious)
        {
            // The text names the action on offer: with the gear down it shows the raise text, and
            // with the gear up the lower text.
            playerControllerInputHint.AddHint(this, ToggleGearsAction, bGearsDown ? gearsUpText.GetLocalizedString() : gearsDownText.GetLocalizedString(), ToggleGearsUpdate);
        }
    }

    private void OnStopControlling(PlayerController previousDriver)
    {
        if (!previousDriver || !previousDriver.IsLocal())
            return;

        PlayerControllerInputHint playerControllerInputHint = previousDriver.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            playerControllerInputHint.RemoveHint(this, ToggleGearsAction);
        }
    }

    private void ToggleGearsUpdate(InputHintData hintData, Rewired.Player player)
    {
        // Called by the hint system with the driver's input player. Only a fresh press of the
        // bound action toggles, not a held button.
        if (player.GetButtonDown(hintData.actionName))
        {
            ToggleGears();
        }
    }

    public void PlayGearUpSound()
    {
        RuntimeManager.PlayOneShotAttached(gearUpSound, this.gameObject);
    }

    public void PlayGearDownSound()
    {
        RuntimeManager.PlayOneShotAttached(gearDownSound, this.gameObject);
    }

    private void ClientSetGearsDown(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bGearsDown = reader.ReadBoolean();

        // On the server the value is a request. It is applied only if the sender owns the current
        // driver, and SetGearsDown then rebroadcasts it.
        if (networkObject.IsServer())
        {
            if (playerPlane)
            {
                PlayerController playerController = playerPlane.GetDriverPlayerController();
                if (playerController && playerController.networkObject.GetOwner() == info.sender)
                {
                    SetGearsDown(bGearsDown);
                }
            }
        }
        else
        {
            // On clients the value is the server's decision and is applied without sending
            // anything back.
            SetGearsDown_Internal(bGearsDown);
        }
    }

    private void SetThrustParticlesEnabled(bool bEnabled)
    {
        if (thrustParticles == null)
            return;

        if (bEnabled)
        {
            for (int i = 0; i < thrustParticles.Length; ++i)
            {
                ParticleSystem thrustParticle = thrustParticles[i];
                // A playing system with emission off was paused earlier, and re-enabling emission
                // resumes it. A stopped system is started with Play instead.
                if (thrustParticle.isPlaying)
                {
                    ParticleSystem.EmissionModule emissionModule = thrustParticle.emission;
                    emissionModule.enabled = true;
                }
                else
                {
                    thrustParticle.Play();
                }
            }
        }
        else
        {
            for (int i = 0; i < thrustParticles.Length; ++i)
            {
                ParticleSystem thrustParticle = thrustParticles[i];
                // Disabling only touches playing systems and leaves their emitted particles to
                // finish their lifetime.
                if (thrustParticle.isPlaying)
                {
                    ParticleSystem.EmissionModule emissionModule = thrustParticle.emission;
                    emissionModule.enabled = false;
                }
            }
        }
    }

    private void ToggleGears()
    {
        SetGearsDown(!IsGearsDown());
    }

    private void SetGearsDown(bool bGearsDown)
    {
        if (networkObject == null)
            return;

        // The change is applied locally first, so the driver sees it at once, before any network
        // round trip.
        SetGearsDown_Internal(bGearsDown);

        if (networkObject.IsServer())
        {
            // The server's broadcast goes to others, since the server has already applied the
            // value.
            networkObject.SendRPC(RPC_CLIENT_SET_GEARS_DOWN, true, RPCRecievers.Others, bGearsDown);
        }
        else if (playerPlane)
        {
            PlayerController playerController = playerPlane.GetDriverPlayerController();
            // A client sends only when it holds the local driver; the server receives the message
            // in ClientSetGearsDown and checks it.
            if (playerController && playerController.IsLocal())
            {
                networkObject.SendRPC(RPC_CLIENT_SET_GEARS_DOWN, RPCRecievers.Others, bGearsDown);
            }
        }
    }

    private void SetGearsDown_Internal(bool bGearsDown)
    {
        this.bGearsDown = bGearsDown;

        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            animator.SetBool("bGearsDown", bGearsDown);
        }

        if (playerPlaneMovement)
        {
            // With the default fields, the cap is 50 with the gear down and 100 with the gear up.
            playerPlaneMovement.SetForwardMaxSpeed(bGearsDown ? gearDownForwardMaxSpeed : gearUpForwardMaxSpeed);
        }

        // Refreshes the hint so its text follows the new gear state.
        RefreshControling();
    }

    public bool IsGearsDown()
    {
        return this.bGearsDown;
    }
}
