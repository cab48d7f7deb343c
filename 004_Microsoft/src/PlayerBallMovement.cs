/*
 * Drives a rolling ball vehicle with a jointed rider body inside it, and only the server simulates
 * it. NetworkStart caches the input and sound components that FixedUpdate_Special and
 * SimulateVehicle use, so simulation needs NetworkStart to have run. On each physics step the
 * server caps the ball's speed, jumps when ground lies within jumpRadius of centerTransform,
 * pushes the ball relative to the camera yaw, and torques the rider toward that yaw. Enabling or
 * disabling the vehicle, or a player about to enter, snaps the rider back to its start pose, and
 * hard collisions drive impact sounds through PlayerBallSound.
 */
using UnityEngine;
using HawkNetworking;
using PELLANOR.DWP2.WaterObjects;

public class PlayerBallMovement : PlayerVehicleLandMovement
{
    [SerializeField]
    private ConfigurableJoint playerJoint;
    [SerializeField]
    private Rigidbody playerJointRigidbody;
    [SerializeField]
    private Transform centerTransform;
    [SerializeField]
    private float jumpRadius = 2f;
    [SerializeField]
    private WaterObject[] waterObjects;

    private PlayerBallInput ballInput;
    private PlayerBallSound ballSound;

    private const float MaxSpeed = 20;
    private const float Force = 10f;
    private const float JumpForce = 10f;

    /// <summary>
    /// These hold the rider's rest pose, captured in Awake: its rotation and its offset from
    /// centerTransform, which every reset restores.
    /// </summary>
    private Quaternion startRotation;
    private Vector3 startOffset;
    private LayerMask floorMask;
    /// <summary>
    /// Holds the Time.time of the last impact sound, not an elapsed duration.
    /// </summary>
    private float timeSinceLastImpact;
    /// <summary>
    /// Together with previousJumpCollider this rate-limits jumping: a second jump off the same
    /// collider needs a one-second gap.
    /// </summary>
    private float lastJumpTime;
    private Collider previousJumpCollider;
    /// <summary>
    /// Reusable overlap buffer; hits beyond the first 30 are ignored by the jump check.
    /// </summary>
    private Collider[] jumpCollidersBuffer = new Collider[30];

    protected override void Awake()
    {
        base.Awake();

        startRotation = playerJointRigidbody.rotation;
        startOffset = playerJointRigidbody.position - centerTransform.position;

        var actionInteract = GetComponentInChildren<ActionEnterExitInteract>();
        
        if (actionInteract)
        {
            actionInteract.onPlayerPreEnter += OnPlayerPreEnter;
        }

        // These layers count as ground for jumping; unlike the grounded check in PlayerBallSound,
        // this set includes WaterCollide.
        floorMask = LayerMask.GetMask("World", "WorldLarge", "Road", "Building", "Default", "WaterCollide", "Terrain");
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        ballInput = GetComponent<PlayerBallInput>();
        ballSound = GetComponent<PlayerBallSound>();
    }

    private void OnPlayerPreEnter(PlayerController playerController)
    {
        // Both the transform and the rigidbody positions are written, so the rider moves now
        // rather than at the next physics sync.
        playerJointRigidbody.transform.position = playerJointRigidbody.position = centerTransform.position + startOffset;
        playerJointRigidbody.transform.rotation = playerJointRigidbody.rotation = startRotation;
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        // The rider is reset first, so a joint locked on disable holds the start pose.
        playerJointRigidbody.transform.position = playerJointRigidbody.position = centerTransform.position + startOffset;
        playerJointRigidbody.transform.rotation = playerJointRigidbody.rotation = startRotation;

        // While the vehicle is enabled the joint is free in position and rotation; while it is
        // disabled it is fully locked.
        playerJoint.xMotion = playerJoint.yMotion = playerJoint.zMotion = bVehicleEnabled ? ConfigurableJointMotion.Free : ConfigurableJointMotion.Locked;
        playerJoint.angularXMotion = playerJoint.angularYMotion = playerJoint.angularZMotion = bVehicleEnabled ? ConfigurableJointMotion.Free : ConfigurableJointMotion.Locked;
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        if (networkObject == null)
        {
            return;
        }

        // Only the server applies input to the physics; other peers skip simulation here.
        if (networkObject.IsServer())
        {
            SimulateVehicle(ballInput.GetLatestInput());
        }
    }

    private void SimulateVehicle(BallInput input)
    {
        var playerController = playerVehicle.GetDriverPlayerController();

        if (playerController)
        {
            var playerCharacter = playerController.GetPlayerCharacter();

            if (playerCharacter)
            {
                var playerCharacterAnimController = playerCharacter.GetPlayerCharacterAnimController();
                if (playerCharacterAnimController)
                {
                    // Each horizontal velocity axis is clamped to [-1, 1] for the animator, e.g.
                    // velocity (5, 2, -0.3) feeds x = 1, z = -0.3.
                    var currentVelocity = rigidbody.velocity;
                    currentVelocity.x = Mathf.Clamp(currentVelocity.x, -1, 1);
                    currentVelocity.z = Mathf.Clamp(currentVelocity.z, -1, 1);
                    playerCharacterAnimController.UpdateDefaultAnimation(currentVelocity.x, currentVelocity.z, false, false);
                }
            }
        }

        var targetPosition = centerTransform.position + startOffset;
        // A rider body at jumpRadius or farther from its rest point is teleported back rather than
        // pulled by the joint.
        if (Vector3.Distance(targetPosition, playerJointRigidbody.position) >= jumpRadius)
        {
            playerJointRigidbody.transform.position = playerJointRigidbody.position = targetPosition;
        }

        var speed = rigidbody.velocity;

        // Speed is capped at 20 by magnitude, keeping its direction, e.g. (30, 0, 40) of length 50
        // becomes (12, 0, 16).
        speed = Vector3.ClampMagnitude(speed, MaxSpeed);

        if (input.bJump && networkObject != null)
        {
            // Ground is any non-trigger floorMask collider overlapping a sphere of jumpRadius
            // around centerTransform.
            var count = Physics.OverlapSphereNonAlloc(centerTransform.position, jumpRadius, jumpCollidersBuffer, floorMask, QueryTriggerInteraction.Ignore);
            for (int a = 0; a < count; a++)
            {
                var collider = jumpCollidersBuffer[a];
                var hawkNetworkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
                // Colliders that belong to this vehicle's own network behaviour are skipped, so
                // the ball cannot jump off itself.
                if (hawkNetworkBehaviour != networkObject.GetNetworkBehaviour())
                {
                    // A jump is allowed after one second, or at once when the ground collider
                    // differs from the last one; e.g. landing on a new platform 0.3 s after a jump
                    // still jumps.
                    if (Time.time - lastJumpTime >= 1f || collider != previousJumpCollider)
                    {
                        lastJumpTime = Time.time;
                        previousJumpCollider = collider;

                        // Vertical velocity is replaced, not added to, so every jump starts at 10
                        // upward whatever the fall speed.
                        speed.y = JumpForce;
                        if (ballSound)
                        {
                            ballSound.Bounce();
                        }
                        // Only the first qualifying collider triggers a jump in a step.
                        break;
                    }
                }
            }
        }

        // This is written back even without a jump, so the speed cap applies on every step.
        rigidbody.velocity = speed;

        // Input axes are rotated about world up by the camera yaw, so forward input pushes along
        // the camera's heading.
        var forward = Quaternion.AngleAxis(input.yCamera, Vector3.up) * Vector3.forward * input.vertical;
        var right = Quaternion.AngleAxis(input.yCamera, Vector3.up) * Vector3.right * input.horizontal;

        // Acceleration mode ignores mass; full input adds 10 units/s² on each axis.
        rigidbody.AddForce(forward * Force, ForceMode.Acceleration);
        rigidbody.AddForce(right * Force, ForceMode.Acceleration);

        var targetAngle = Quaternion.Euler(0, input.yCamera, 0);

        // These are the gains of a PD controller that turns the rider toward the camera yaw: kp =
        // 9 × 20² = 3600 and kd = 4.5 × 20 × 0.2 = 18.
        float naturalFrequency = MaxSpeed;
        float dampingRatio = 0.2f;
        float kp = 6f * naturalFrequency * (6f * naturalFrequency) * (1f / 4f);
        float kd = (4.5f * naturalFrequency * dampingRatio);
        float dt = Time.fixedDeltaTime;
        float g = 1 / (1 + kd * dt + kp * dt * dt);
        var currentAngle = playerJointRigidbody.transform.rotation;

        // This is the rotation still needed to reach the target; flipping every component when w
        // is negative picks the equivalent turn of 180° or less, so the rider turns the short way.
        var q = (targetAngle * Quaternion.Inverse(currentAngle));
        if (q.w < 0.0f)
        {
            q.x = -q.x;
            q.y = -q.y;
            q.z = -q.z;
            q.w = -q.w;
        }

        q.ToAngleAxis(out float angle, out Vector3 axis);

        axis.Normalize();
        // Scaling the axis by Deg2Rad turns the degree angle into radians in the torque, e.g. 90°
        // contributes about 1.571 × kp.
        axis *= Mathf.Deg2Rad;
        // The proportional term pulls toward the target, and the derivative term, against angular
        // velocity, damps overshoot.
        Vector3 torque = kp * axis * angle - kd * playerJointRigidbody.angularVelocity;

        // Torque is taken into the principal inertia frame, scaled by the inertia tensor and
        // turned back, so the gains act as angular acceleration whatever the rider's mass
        // distribution.
        Quaternion b = playerJointRigidbody.inertiaTensorRotation * playerJointRigidbody.transform.rotation;
        torque = Quaternion.Inverse(b) * torque;
        torque.Scale(playerJointRigidbody.inertiaTensor);
        torque = b * torque;
        playerJointRigidbody.AddTorque(torque);
    }

    /// <summary>
    /// Plays an impact sound for hard vertical hits: at most once every 0.5 s, never against the
    /// Ragdoll layer, and only when the vertical relative speed is at least 5.
    /// </summary>
    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        if (Time.time - timeSinceLastImpact < 0.5f)
        {
            return;
        }

        if (collision.gameObject.layer == LayerMask.NameToLayer("Ragdoll"))
        {
            return;
        }

        var relativeVelocity = collision.relativeVelocity;

        if (Mathf.Abs(relativeVelocity.y) < 5f)
        {
            return;
        }

        // The cooldown restarts only for hits that pass every filter.
        timeSinceLastImpact = Time.time;
        var magnitude = relativeVelocity.magnitude;
        if (magnitude > 0)
        {
            if (ballSound)
            {
                ballSound.Impact(magnitude);
            }
        }
    }

    public float GetJumpRadius()
    {
        return jumpRadius;
    }

    public Transform GetCenterTransform()
    {
        return centerTransform;
    }

    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        if (!base.OnCheckIsOptimizedUpdated(bIsOptimized))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// While optimized, every listed WaterObject is disabled; they are enabled again when no longer
    /// optimized.
    /// </summary>
    public override void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        base.OnIsOptimizedUpdated(bIsOptimized);

        if (waterObjects != null)
        {
            for (int a = 0; a < waterObjects.Length; a++)
            {
                waterObjects[a].enabled = !bIsOptimized;
            }
        }
    }

    /// <summary>
    /// Editor view of the jump sphere.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (centerTransform)
        {
            Gizmos.color = Color.white;
            Gizmos.DrawWireSphere(centerTransform.position, jumpRadius);
        }
    }
}
