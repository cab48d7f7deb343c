/*
 * Runs the bumper boat's server-side driving and bumping physics. Awake sets up the
 * ConfigurableJoint's yaw drive and subscribes to the engine events, which attach or remove that
 * drive. On each fixed step, the server applies the driver's input while the boat is in water: it
 * turns the joint target toward camera yaw and adds horizontal velocity capped at MaxSpeed. When
 * two bumper boats collide, the faster one resets both velocities and applies opposing impulses.
 * It also plays a bounce sound, which the server mirrors to clients over an RPC.
 */
using FMODUnity;

using HawkNetworking;

using PELLANOR.DWP2.WaterObjects;

using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ConfigurableJoint))]
public class PlayerBumperBoatMovement : PlayerVehicleSeaMovement
{
    /// <summary>
    /// Cap on horizontal speed in units per second; vertical speed is not limited.
    /// </summary>
    private const float MaxSpeed = 10f;

    /// <summary>
    /// Velocity added per second at full input, scaled by fixedDeltaTime each step.
    /// </summary>
    private const float AcclerationSpeed = 60f;

    /// <summary>
    /// Minimum seconds between two bounces handled by this boat.
    /// </summary>
    private const float BounceInterval = 0.1f;

    [SerializeField]
    [EventRef]
    private string bounceImpactSound = "event:/Impacts/Impacts_BumperCarBump";

    [SerializeField]
    private WaterObject[] waterObjects;

    private PlayerBumperBoat playerBumper;

    private PlayerBumperBoatInput playerBumperInput;

    private byte RPC_CLIENT_PLAY_BOUNCE;

    private ConfigurableJoint joint;

    /// <summary>
    /// Drive settings saved with spring 5000 and damper 100. OnEngineOff replaces the joint drive
    /// with an empty one, so OnEngineOn needs this copy to restore it.
    /// </summary>
    private JointDrive moveDrive;

    /// <summary>
    /// Reference rotation for SetTargetRotationLocal, so camera yaw is applied relative to the
    /// boat's starting pose.
    /// </summary>
    private Quaternion startRotation;

    private float bounceTime;

    protected override void Awake()
    {
        base.Awake();

        playerBumper = GetComponent<PlayerBumperBoat>();
        playerBumperInput = GetComponent<PlayerBumperBoatInput>();
        startRotation = transform.localRotation;

        joint = GetComponent<ConfigurableJoint>();
        // With the primary axis set to up, the angular X drive acts about the vertical axis, which
        // means it steers yaw.
        joint.rotationDriveMode = RotationDriveMode.XYAndZ;
        joint.axis = Vector3.up;
        joint.secondaryAxis = Vector3.right;

        moveDrive = joint.angularXDrive;
        moveDrive.positionSpring = 5000f;
        moveDrive.positionDamper = 100f;

        playerBumper.onEngineOn += OnEngineOn;
        playerBumper.onEngineOff += OnEngineOff;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_BOUNCE = networkObject.RegisterRPC(ClientPlayBounce);
    }

    private void OnEngineOff()
    {
        if (joint)
        {
            // A default JointDrive has zero spring and damper, so the boat no longer steers toward
            // a target yaw while the engine is off.
            joint.angularXDrive = default(JointDrive);
        }
    }

    private void OnEngineOn()
    {
        if (joint)
        {
            joint.angularXDrive = moveDrive;
        }
    }

    protected override void FixedUpdate_Special()
    {
        if (networkObject == null)
        {
            return;
        }
        base.FixedUpdate_Special();

        // Only the server applies input, and only while a driver and an input component are
        // present.
        if (networkObject.IsServer() && playerBumper.GetDriverPlayerController() && playerBumperInput)
        {
            SimulateInput(playerBumperInput.GetLatestInput());
        }
    }

    private void SimulateInput(BumperBoatInput input)
    {
        if (!rigidbody)
        {
            return;
        }

        if (IsInWater())
        {
            if (joint)
            {
                // Camera yaw in degrees becomes the joint target, turning the boat to face the
                // camera direction.
                Quaternion rotation = Quaternion.AngleAxis(input.cameraY, Vector3.up);
                joint.SetTargetRotationLocal(rotation, startRotation);
            }

            Vector3 velocity = rigidbody.velocity;
            // At 50 Hz, full input adds 60 × 0.02 = 1.2 m/s per step.
            velocity += transform.forward * input.acceleration * AcclerationSpeed * Time.fixedDeltaTime;
            velocity += transform.right * input.horizontal * AcclerationSpeed * Time.fixedDeltaTime;
            // Zeroing y first makes the clamp limit only horizontal speed. For example, horizontal
            // (8, 8) has magnitude 11.3 and is scaled to about (7.07, 7.07). Restoring y
            // afterwards leaves vertical motion untouched.
            velocity.y = 0f;
            velocity = Vector3.ClampMagnitude(velocity, MaxSpeed);
            velocity.y = rigidbody.velocity.y;
            rigidbody.velocity = velocity;
        }
    }

    /// <summary>
    /// Plays locally on every peer. On the server it also broadcasts, and ClientPlayBounce skips
    /// the server because it has already played here.
    /// </summary>
    private void PlayBounce()
    {
        RuntimeManager.PlayOneShotAttached(bounceImpactSound, gameObject);

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_BOUNCE, RPCRecievers.All);
        }
    }

    /// <summary>
    /// Both branches return the base result unchanged.
    /// </summary>
    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        if (!base.OnCheckIsOptimizedUpdated(bIsOptimized))
        {
            return false;
        }

        return true;
    }

    public override void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        base.OnIsOptimizedUpdated(bIsOptimized);

        if (waterObjects != null)
        {
            for (int index = 0; index < waterObjects.Length; index++)
            {
                // Water objects are switched off while the boat is optimized and back on when it
                // is not.
                waterObjects[index].enabled = !bIsOptimized;
            }
        }
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        PlayerBumperBoatMovement collisionMovement = collision.gameObject.GetComponentElseParent<PlayerBumperBoatMovement>();

        // Only collisions with another bumper boat count and update bounceTime. Bounces closer
        // together than 0.1 s are ignored.
        if (collisionMovement && Time.time - bounceTime >= BounceInterval)
        {
            bounceTime = Time.time;

            if (rigidbody && collisionMovement.GetRigidbody())
            {
                Rigidbody otherRigidbody = collisionMovement.GetRigidbody();
                if (!otherRigidbody)
                {
                    return;
                }

                // The negated velocity points back along this boat's approach. The impulses push
                // this boat backward and the other boat along this boat's original travel.
                Vector3 ownVelocity = -rigidbody.velocity;
                ownVelocity.y = 0f;

                Vector3 otherVelocity = otherRigidbody.velocity;
                otherVelocity.y = 0f;

                // Both boats receive this collision, so only the one with the higher horizontal
                // speed handles it. With equal speeds, neither boat bounces.
                if (ownVelocity.magnitude > otherVelocity.magnitude)
                {
                    PlayBounce();

                    PlayerBumperBoat otherBumper = collisionMovement.GetComponent<PlayerBumperBoat>();
                    if (otherBumper)
                    {
                        // A driven boat gets 200 and an empty one 50. For example, at speed 6 a
                        // driven boat receives an impulse of 1200 backward. ForceMode.Impulse
                        // divides this by mass to change velocity.
                        float force = (!playerBumper.GetDriverPlayerController()) ? 50f : 200f;
                        float otherForce = (!otherBumper.GetDriverPlayerController()) ? 50f : 200f;

                        // Clearing both velocities means the post-bounce motion comes only from
                        // the impulses below.
                        rigidbody.velocity = Vector3.zero;
                        otherRigidbody.velocity = Vector3.zero;

                        rigidbody.AddForce(ownVelocity * force, ForceMode.Impulse);
                        otherRigidbody.AddForce(-ownVelocity * otherForce, ForceMode.Impulse);
                    }
                }
            }
        }
    }

    private void ClientPlayBounce(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already played the bounce when it sent this RPC.
        if (networkObject.IsServer())
        {
            return;
        }

        PlayBounce();
    }
}
