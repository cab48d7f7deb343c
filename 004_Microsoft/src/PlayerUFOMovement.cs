/*
 * Adds UFO control on top of the air movement: hover flight, a gear toggle, beam input and driver
 * input hints. While hovering, the server's FixedUpdate applies the latest UFOInput by moving a
 * target height and rotation, and BalanceUFO chases them with force and torque. Gear changes go
 * from the local driver or the server to the server by RPC; the server checks the sender, relays
 * to the others and applies SetGearsUp_Internal, which sets the animator, switches the PlayerUFO
 * engine and rebuilds the hints. Beam input is forwarded to PlayerUFOBeam each time the hint
 * action is polled.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;
using Rewired;

public class PlayerUFOMovement : PlayerVehicleAirMovement
{
#region Actions
    private const string ActionID_ToggleGears = "Vehicle_Special_1";
    private const string ActionID_Beam = "UFOBeam";
    private const string ActionID_Up = "VehicleHeight:P";
    private const string ActionID_Down = "VehicleHeight:N";
#endregion

#region RPC
    private byte RPC_SERVER_SET_GEARS;
    private byte RPC_CLIENT_SET_GEARS;
#endregion

    /// <summary>
    /// If the target height drifts more than this from the actual height, it snaps back to the
    /// current height.
    /// </summary>
    private const float UFO_HEIGHT_TARGET_OUTOFRANGE_DISTANCE = 10.0f;
    private const float UFO_HEIGHT_ACCELERATION = 10.0f;
    private const float UFO_SPEED = 1.0f;
    private const float UFO_SIDE_SPEED = 0.5f;

    /// <summary>
    /// Slower climb and movement values used while the beam is on.
    /// </summary>
    private const float UFO_HEIGHT_ACCELERATION_BEAMED = 5.0f;
    private const float UFO_SPEED_BEAMED = 0.6f;
    private const float UFO_SIDE_SPEED_BEAMED = 0.3f;

    [SerializeField]
    private PlayerUFOBeam ufoBeam = null;

    [SerializeField]
    private LocalizedString upText;

    [SerializeField]
    private LocalizedString downText;

    [SerializeField]
    private LocalizedString beamText;

    [SerializeField]
    private LocalizedString gearsUpText;

    [SerializeField]
    private LocalizedString gearsDownText;

    /// <summary>
    /// Gears up also means engine on, as set in SetGearsUp_Internal.
    /// </summary>
    private bool bGearsUp = false;
    /// <summary>
    /// Set only through SetHovering; the server simulates input and balances only while this is
    /// true.
    /// </summary>
    private bool bHovering = false;

    private InputHintAction gearsAction;
    private InputHintAction beamAction;

    private PlayerUFOInput ufoInput;

    private Animator animator;

    private float targetHeight;
    private Quaternion targetRotation = Quaternion.identity;

    /// <summary>
    /// Cleared and set by animation events; a gear toggle that is not forced is ignored while
    /// either flag is false.
    /// </summary>
    private bool bGearsAnimationFinished = true;
    private bool bUFOAnimationFinished = true;

    public PlayerUFOMovement() 
    {
        // The hint actions are built once, bound to the input handlers below.
        this.gearsAction = new InputHintAction(GearsToggleInput);
        this.beamAction = new InputHintAction(UFOBeamInput);
    }

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Start()
    {
        base.Start();

        this.ufoInput = this.GetComponent<PlayerUFOInput>();
        // The target height starts at the spawn height so the craft does not jump when hovering
        // begins.
        this.targetHeight = this.rigidbody.position.y;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        this.RPC_SERVER_SET_GEARS = networkObject.RegisterRPC(this.ServerSetGears);
        this.RPC_CLIENT_SET_GEARS = networkObject.RegisterRPC(this.ClientSetGears);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        this.playerVehicle.onPlayerDriverChanged += OnPlayerDriverChanged;
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (this.playerVehicle)
        {
            PlayerController driver = this.playerVehicle.GetDriverPlayerController();
            if (driver)
            {
                // Removes the input hints for a local driver when the component is disabled.
                this.StopControlling(driver);
            }
        }
    }

    protected override void FixedUpdate_Special()
    {
        // Movement runs only on the server, and only once the network has started.
        if (this.networkObject == null)
        {
            return;
        }

        base.FixedUpdate_Special();

        if (this.networkObject.IsServer())
        {
            if (this.bHovering)
            {
                this.BalanceUFO();

                if (this.ufoInput)
                {
                    // Input comes from PlayerUFOInput's latest sample.
                    this.SimulateUFOInput(this.ufoInput.GetLatestInput());
                }
            }
        }
    }

    private void SimulateUFOInput(UFOInput input)
    {
        float maxSpeed;
        float max_STRAFE_SPEED;

        float maxHeightAcceleration;

        if (this.ufoBeam.IsBeamOn())
        {
            maxSpeed = UFO_SPEED_BEAMED;
            max_STRAFE_SPEED = UFO_SIDE_SPEED_BEAMED;

            maxHeightAcceleration = UFO_HEIGHT_ACCELERATION_BEAMED;
        }
        else
        {
            maxSpeed = UFO_SPEED;
            max_STRAFE_SPEED = UFO_SIDE_SPEED;

            maxHeightAcceleration = UFO_HEIGHT_ACCELERATION;
        }

        // Example: full up input with fixedDeltaTime 0.02 raises the target by 0.2 per step (10
        // units/s), or 0.1 with the beam on.
        this.targetHeight += input.heightInput * Time.fixedDeltaTime * maxHeightAcceleration;

        // The target rotation is built as yaw, then pitch from forward input (15° per unit), then
        // roll from side input (−10° per unit).
        this.targetRotation = Quaternion.AngleAxis(input.yRotationAngle, Vector3.up);
        this.targetRotation *= Quaternion.AngleAxis(input.acceleration * 15.0f, Vector3.right);
        this.targetRotation *= Quaternion.AngleAxis(-input.side * 10.0f, Vector3.forward);

        // VelocityChange adds velocity directly, whatever the mass: full forward input adds 1
        // unit/s on each physics step, or 0.6 with the beam on.
        this.rigidbody.AddForce(this.transform.forward * input.acceleration * maxSpeed, ForceMode.VelocityChange);
        this.rigidbody.AddForce(this.transform.right * input.side * max_STRAFE_SPEED, ForceMode.VelocityChange);

        if (Mathf.Abs(this.targetHeight - this.rigidbody.position.y) > UFO_HEIGHT_TARGET_OUTOFRANGE_DISTANCE)
        {
            this.targetHeight = this.rigidbody.position.y;
        }
    }

    private void BalanceUFO()
    {
        Vector3 pos = this.rigidbody.position;
        // Only the height is chased here; x and z come from the current position, so horizontal
        // motion is left to the velocity pushes.
        this.rigidbody.AddForce(HawkMathUtils.ComputeForce(this.rigidbody, new Vector3(pos.x, this.targetHeight, pos.z)));    
        this.rigidbody.AddTorque(HawkMathUtils.ComputeTorque(this.rigidbody, this.targetRotation, 5.0f, 1.0f));
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, 
        PlayerController previousDriver, PlayerController currentDriver)
    {
        // The hints are swapped on the machine of the local driver.
        if (currentDriver)
        {
            this.StartControlling(currentDriver);
        }
        else
        {
            this.StopControlling(previousDriver);
        }

        if (!currentDriver)
        {
            // The gears are forced down when the driver leaves, without waiting for animations. On
            // non-server peers SetGearsUp finds no local driver and returns, so only the server's
            // request goes through.
            this.SetGearsUp(false, true);
        }
    }

    /// <summary>
    /// Called by animation events to block gear toggles while an animation plays.
    /// </summary>
    private void AnimationEvent_StartGearAnimation()
    {
        this.bGearsAnimationFinished = false;
    }

    private void AnimationEvent_StopGearAnimation()
    {
        this.bGearsAnimationFinished = true;
    }

    private void AnimationEvent_StartUFOAnimation()
    {
        this.bUFOAnimationFinished = false;
    }

    private void AnimationEvent_StopUFOAnimation()
    {
        this.bUFOAnimationFinished = true;
    }

    private void RefreshControlling()
    {
        if (this.playerVehicle)
        {
            PlayerController driver = this.playerVehicle.GetDriverPlayerController();

            if (driver && driver.IsLocal())
            {
                // Removing and re-adding the hints makes the gear hint text match the new
                // bGearsUp.
                this.StopControlling(driver);
                this.StartControlling(driver);
            }
        }
    }

    private void StartControlling(PlayerController playerController)
    {
        // Hints are shown only to a local driver.
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerInputHint inputHint = playerController.GetPlayerControllerInputHint();
        if (inputHint)
        {
            inputHint.AddHint(this, ActionID_Up, this.upText.GetLocalizedString(), null);
            inputHint.AddHint(this, ActionID_Down, this.downText.GetLocalizedString(), null);
            inputHint.AddHint(this, ActionID_Beam, this.beamText.GetLocalizedString(), this.beamAction);
            // The gear hint names the action the button will perform: the gears-down text while
            // the gears are up.
            inputHint.AddHint(this, ActionID_ToggleGears, this.bGearsUp ? this.gearsDownText.GetLocalizedString() :
                this.gearsUpText.GetLocalizedString(), this.gearsAction);
        }
    }

    private void StopControlling(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerInputHint inputHint = playerController.GetPlayerControllerInputHint();
        if (inputHint)
        {
            inputHint.RemoveHint(this, ActionID_Up);
            inputHint.RemoveHint(this, ActionID_Down);
            inputHint.RemoveHint(this, ActionID_Beam);
            inputHint.RemoveHint(this, ActionID_ToggleGears);
        }
    }

    private void GearsToggleInput(InputHintData hintData, Player player)
    {
        // Only the press edge toggles, so holding the button does not flip the gears every poll.
        if (player.GetButtonDown(hintData.actionName))
        {
            this.SetGearsUp(!this.bGearsUp);
        }
    }

    private void UFOBeamInput(InputHintData hintData, Player player)
    {
        if (this.ufoBeam)
        {
            // The held state is sent on every poll; SetBeamOn drops requests that match the
            // replicated state, so RPCs go out only while they differ.
            this.ufoBeam.SetBeamOn(player.GetButton(hintData.actionName));
        }
    }

    private void TurnOnHovering()
    {
        this.SetHovering(true);
    }

    private void TurnOffHovering()
    {
        this.SetHovering(false);
    }

    private void ServerSetGears(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!this.networkObject.IsServer())
        {
            return;
        }

        if (this.playerVehicle)
        {
            PlayerController driver = this.playerVehicle.GetDriverPlayerController();
            // The host is always accepted; other senders must own the driver's network object.
            // Without a playerVehicle no check is made.
            if (!info.sender.IsHost && (!driver || driver.networkObject.GetOwner() != info.sender))
            {
                return;
            }
        }

        bool bUp = reader.ReadBoolean();

        // The change is relayed to the other peers before it is applied on the server.
        this.networkObject.SendRPC(this.RPC_CLIENT_SET_GEARS, true, RPCRecievers.Others, bUp);
        this.SetGearsUp_Internal(bUp);
    }

    private void ClientSetGears(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the change, so it ignores its own relay.
        if (this.networkObject.IsServer())
        {
            return;
        }

        this.SetGearsUp_Internal(reader.ReadBoolean());
    }

    private void SetHovering(bool bHovering)
    {
        this.bHovering = bHovering;

        if (this.rigidbody)
        {
            // Gravity is off while hovering. The target height is reset so the craft holds its
            // current height instead of moving to an old target.
            this.rigidbody.useGravity = !bHovering;
            this.targetHeight = this.rigidbody.position.y;
        }

        // The Animator is looked up lazily, the first time it is needed.
        if (!this.animator)
        {
            this.animator = this.GetComponent<Animator>();
        }

        if (this.animator)
        {
            this.animator.SetBool("bHovering", bHovering);
        }
    }

    private void SetGearsUp(bool bGearsUp, bool bForce = false)
    {
        if (this.networkObject == null || !this.playerVehicle)
        {
            return;
        }

        // A request that is not forced is dropped while a gear or UFO animation is still running.
        if (!bForce)
        {
            if (!this.bGearsAnimationFinished || !this.bUFOAnimationFinished)
            {
                return;
            }
        }

        // A client may send a request only when it is the local driver; the server may always send
        // one.
        if (!this.networkObject.IsServer())
        {
            PlayerController driver = this.playerVehicle.GetDriverPlayerController();
            if (!driver || !driver.IsLocal())
            {
                return;
            }
        }

        this.networkObject.SendRPC(this.RPC_SERVER_SET_GEARS, RPCRecievers.Server, bGearsUp);
    }

    /// <summary>
    /// Runs on every peer: it sets the animator, turns the engine on with the gears up and off with
    /// them down, and rebuilds the hints.
    /// </summary>
    private void SetGearsUp_Internal(bool bGearsUp)
    {
        this.bGearsUp = bGearsUp;

        if (!this.animator)
        {
            this.animator = this.GetComponent<Animator>();
        }

        if (this.animator)
        {
            this.animator.SetBool("bGearsUp", bGearsUp);
        }

        var ufo = this.playerVehicle as PlayerUFO;
        if (ufo)
        {
            if (bGearsUp)
            {
                ufo.TurnEngineOn();
            }
            else
            {
                ufo.TurnEngineOff();
            }
        }

        this.RefreshControlling();
    }
}
