/*
 * Moves a driven space hopper on the server. Input sets horizontal velocity directly, and bounces
 * set vertical velocity when the hopper is close to the ground or lands on it. A
 * ConfigurableJoint, created only while the hopper is driven, drives its yaw toward the camera
 * angle. Bounce speed grows with the stored fall speed, has a doubled minimum while jump is held,
 * and triggers a small or big sound. One shared timer keeps raycast and collision bounces at least
 * TimeTillNextBounce apart.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(ConfigurableJoint))]
public class PlayerSpaceHopperMovement : PlayerVehicleLandMovement
{
    private const float OffSpringStrength = 10000;
    private const float OnSpringStrength = 20000;
    private const float SpringDamp = 0;
    /// <summary>
    /// Minimum bounce speed. It doubles to 100 while jump is held, and bounces of 100 or more play
    /// the big sound.
    /// </summary>
    private const float MinBounce = 50;
    private const float ReduceBounce = 9;
    private const float TimeTillNextBounce = 0.5f;
    /// <summary>
    /// Horizontal speed at full input, also used as the downward ray length.
    /// </summary>
    private const float Speed = 10;
    private const float Distance = 1;

    private PlayerSpaceHopper spaceHopper;
    private PlayerSpaceHopperSound spaceHopperSpace;
    private Quaternion startRotation;
    private LayerMask collideMask;

    private ConfigurableJoint joint;
    /// <summary>
    /// Time of the last bounce, shared by SimulateMovement and OnCollisionEnter.
    /// </summary>
    private float time;
    /// <summary>
    /// Last input the server simulated, kept so that collision bounces can read the jump button.
    /// </summary>
    private SpaceHopperInput previousInput;

    protected override void Awake()
    {
        base.Awake();

        spaceHopper = GetComponent<PlayerSpaceHopper>();
        spaceHopper.onPlayerDriverChanged += OnDriverChanged;
        // Every layer except Water and WaterCollide.
        collideMask = ~LayerMask.GetMask("Water", "WaterCollide");
    }

    protected override void Start()
    {
        base.Start();

        // Read in Start because PlayerSpaceHopper caches its sound component in its own Awake.
        spaceHopperSpace = spaceHopper.GetPlayerSpaceHopperSound();
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // A driver object converts to true, so the joint exists only while someone is driving.
        SetTargetRotation(currentDriver);
    }

    protected override void FixedUpdate_Special()
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            if (spaceHopper.GetDriverPlayerController())
            {
                PlayerSpaceHopperInput spaceHopperInput = spaceHopper.GetPlayerSpaceHopperInput();
                if (spaceHopperInput)
                {
                    SimulateMovement(spaceHopperInput.GetLatestInput());
                }
            }
        }

        base.FixedUpdate_Special();
    }

    private void SimulateMovement(SpaceHopperInput input)
    {
        if (!rigidbody || !joint)
        {
            return;
        }

        previousInput = input;
        
        Quaternion rotation = Quaternion.AngleAxis(input.cameraY, Vector3.up);
        // Horizontal velocity is replaced each step rather than accelerated; full input gives 10
        // units/s and the vertical speed is kept.
        Vector3 velocity = (input.vertical * transform.forward + input.horizontal * transform.right) * Speed;
        velocity.y = rigidbody.velocity.y;

        // The ray is Speed (10) long, but a hit only bounces if it is within Distance (1), is not
        // a trigger and is not a trampoline.
        if (Time.time - time >= TimeTillNextBounce
            && Physics.Raycast(transform.position, Vector3.down, out var info, Speed, collideMask))
        {
            Trampoline trampoline = info.collider.GetComponentElseParent<Trampoline>();
            if (!trampoline)
            {
                if (info.distance <= Distance && !info.collider.isTrigger)
                {
                    time = Time.time;
                    velocity.y = GetBounceValue(input.bJump);
                    OnBounce(velocity.y);
                }
            }
        }

        rigidbody.velocity = velocity;
        
        // The drive target is the inverse of the camera yaw, relative to the rotation stored when
        // the joint was made.
        joint.SetTargetRotationLocal(Quaternion.Inverse(rotation), startRotation);
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        if(collision.gameObject.GetComponentElseParent<Trampoline>() == false)
        {
            if(spaceHopper && spaceHopper.GetDriverPlayerController())
            {
                if(Time.time - time >= TimeTillNextBounce)
                {
                    // collision.impulse is not normalized, so 0.8 is a minimum upward impulse, not
                    // an angle.
                    float result = Vector3.Dot(collision.impulse, Vector3.up);
                    if(result >= 0.8f)
                    {
                        time = Time.time;
                        var velocity = rigidbody.velocity;
                        // Uses the jump state from the last simulated input, because a collision
                        // carries no input.
                        velocity.y = GetBounceValue(previousInput.bJump);
                        rigidbody.velocity = velocity;
                        OnBounce(velocity.y);
                    }
                }
            }
        }
    }

    private void OnBounce(float up)
    {
        if(spaceHopperSpace)
        {
            spaceHopperSpace.Bounce((up >= MinBounce * 2));
        }
    }

    private float GetBounceValue(bool bBounceHigher)
    {
        float bounceMin = MinBounce * (bBounceHigher ? 2 : 1);

        // previousVelocity comes from the base class. For example, y of -8 gives 72, which beats
        // the normal minimum of 50 but not the 100 minimum while jump is held. y of -15 gives 135
        // and the big sound.
        float result = Mathf.Abs(previousVelocity.y * ReduceBounce);
        if (result < bounceMin)
        {
            result = bounceMin;
        }

        return result;
    }

    private void SetTargetRotation(bool bTarget)
    {
        if(joint)
        {
            // Object.Destroy takes effect at the end of the frame, so the old and new joints can
            // coexist until then.
            Object.Destroy(joint);
        }

        if (bTarget)
        {
            joint = gameObject.AddComponent<ConfigurableJoint>();
            joint.rotationDriveMode = RotationDriveMode.XYAndZ;
            // Captured when the joint is created; later drive targets are expressed relative to
            // it.
            startRotation = transform.localRotation;

            joint.configuredInWorldSpace = false;
            joint.swapBodies = true;
            joint.axis = Vector3.up;
            joint.secondaryAxis = Vector3.right;
            // OnSpringStrength, no damping and no force limit, applied to all angular axes.
            var drive = new JointDrive()
            {
                positionSpring = OnSpringStrength,
                positionDamper = SpringDamp,
                maximumForce = Mathf.Infinity,
            };
            joint.angularXDrive = drive;
            joint.angularYZDrive = drive;
        }
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        if (rigidbody)
        {
            if (bVehicleEnabled)
            {
                // Continuous collision detection only while the vehicle is enabled.
                rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
            }
            else
            {
                rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
            }
        }
    }
}
