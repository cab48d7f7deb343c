/*
 * Simulates a player plane on the server and replicates its look to every peer.
 * FixedUpdate_Special feeds the driver's latest input into SimulateVehicleInput. That method
 * tracks a scalar currentSpeed, sets rigidbody velocity and torque, and stores speed and flap
 * angles in visualsUpdate; with no driver, SimulateNoDriver only bleeds speed off. Update_Special
 * animates flaps and propellers from visualsUpdate on each peer, and the server broadcasts it,
 * throttled and unreliable, or reliable when the driver changes. Receivers replace visualsUpdate
 * and raise onCurrentSpeedUpdated, which also drives the plane sound.
 */
using System;
using HawkNetworking;
using UnityEngine;

public class PlayerPlaneMovement : PlayerVehicleAirMovement
{
    [SerializeField]
    private float forwardMaxSpeed = 50f;
    [SerializeField]
    private float reverseMaxSpeed = -20f;
    [SerializeField]
    private float liftSpeed = 20f;
    [SerializeField]
    private float accerationSpeed = 10;
    [SerializeField]
    private float liftForce = 2f;
    [SerializeField]
    private float rotationSpeed = 1f;
    [SerializeField]
    private float groundedRadius = .2f;

    private const float PropellerSpeedMul = 100f;
    private const float DestoryForce = 40;
    private const float SpeedChangeValue = 10;

    [Header("Plane")]
    [SerializeField]
    private Transform[] propellerTransforms = null;
    [SerializeField]
    private Transform[] flapUpDownTransforms = null;
    [SerializeField]
    private Transform[] flapLeftRightTransforms = null;
    [SerializeField]
    private PhysicMaterial defaultPhysicsMaterial = null;
    [SerializeField]
    private PhysicMaterial enterPhysicsMaterial = null;
    [SerializeField]
    private Transform centerOfMassTransform = null;
    [SerializeField]
    private Transform groundedOverrideTransform = null;

    protected PlayerPlane playerPlane = null;
    protected PlayerPlaneInput playerPlaneInput = null;
    protected PlayerPlaneEffects playerPlaneEffects = null;
    protected PlayerPlaneSound playerPlaneSound = null;

    // Internal
    private float currentSpeed = 0;
    /// <summary>
    /// Every layer except the plane's own and Ragdoll, used by the grounded sphere check so the
    /// plane's own colliders and ragdolls never count as ground.
    /// </summary>
    private LayerMask layerMask;
    /// <summary>
    /// Hits on these layers (Ragdoll, DynamicObject) never destroy the plane in OnCollisionEnter.
    /// </summary>
    private LayerMask nonCollisionMask;

    // Update visual
    private float timeSinceVisualsSent = 0f;

    // Update event
    public Action<float> onCurrentSpeedUpdated = null;

    // Plane Visual Update
    private byte RPC_CLIENT_PLANE_VISUAL_UPDATE;
    /// <summary>
    /// The server simulation writes this snapshot, SimulateVisuals and GetCurrentSpeed read it, and
    /// receivers replace it wholesale.
    /// </summary>
    private PlaneVisualsUpdate visualsUpdate;

    // IsOnWater Update
    public Action<bool> onIsOnWaterChanged = null;
    protected bool bIsOnWater = false;
    private byte RPC_CLIENT_SET_IS_ON_WATER;

    protected override void Awake()
    {
        base.Awake();

        // The mask is built from the own layer plus Ragdoll and inverted at the end, so the result
        // excludes exactly those two.
        layerMask = (1 << gameObject.layer);
        layerMask |= 1 << LayerMask.NameToLayer("Ragdoll");
        nonCollisionMask = LayerMask.GetMask(new string[] { "Ragdoll", "DynamicObject" });
        layerMask = ~layerMask;

        ResetPhysicsMaterial();

        if (centerOfMassTransform && rigidbody)
        {
            rigidbody.centerOfMass = centerOfMassTransform.localPosition;
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLANE_VISUAL_UPDATE = networkObject.RegisterRPC(ClientPlaneVisualUpdate);
        RPC_CLIENT_SET_IS_ON_WATER = networkObject.RegisterRPC(ClientSetIsOnWater);
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        // Cache
        playerPlane = GetComponent<PlayerPlane>();
        // Driver changes reach the server through this subscription and trigger a reliable visual
        // reset.
        playerPlane.onPlayerDriverChanged += OnPlayerDriverChanged;
        playerPlaneInput = playerPlane.GetPlayerPlaneInput();
        playerPlaneEffects = playerPlane.GetPlayerPlaneEffects();
        playerPlaneSound = playerPlane.GetPlayerPlaneSound();
    }

    protected override void OnEnteredWater(Water water)
    {
        base.OnEnteredWater(water);

        bIsOnWater = true;
        // The server sets its own flag above, and the RPC carries the new state to all receivers,
        // whose handler raises onIsOnWaterChanged.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_IS_ON_WATER, true, RPCRecievers.All, bIsOnWater);
        }
    }

    protected override void OnExitedWater(Water water)
    {
        base.OnExitedWater(water);

        bIsOnWater = false;
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_IS_ON_WATER, true, RPCRecievers.All, bIsOnWater);
        }
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        if (networkObject == null)
        {
            return;
        }

        // Physics is simulated only on the server, and a missing input component skips it
        // entirely.
        if (networkObject.IsServer() && playerPlaneInput)
        {
            if (playerPlane.GetDriverPlayerController())
            {
                // Get Latest Inputs
                SimulateVehicleInput(playerPlaneInput.GetLatestInput());
            }
            else
            {
                SimulateNoDriver();
            }
        }
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        // Seeds currentSpeed from the local forward velocity, so a plane re-enabled while moving
        // at local z 15 resumes at speed 15 rather than at its old value.
        if (bVehicleEnabled && networkObject.IsServer())
        {
            // Take Current MPH
            float localForwardVelocity = transform.InverseTransformDirection(rigidbody.velocity).z;
            currentSpeed = localForwardVelocity;
        }
    }

    protected override void Update_Special()
    {
        base.Update_Special();

        SimulateVisuals();

        // SimulateVisuals runs on every peer each frame, but only the server sends the snapshot.
        if (networkObject.IsServer())
        {
            ServerSendPlaneVisualUpdate();
        }
    }

    private void SimulateVehicleInput(PlaneInput input)
    {
        if (!rigidbody || !playerPlane || !playerPlane.GetDriverPlayerController())
        {
            return;
        }

        bool bIsGrounded = false;

        // Override
        if (!groundedOverrideTransform)
        {
            groundedOverrideTransform = transform;
        }

        // Grounded means a collider outside the plane's own and Ragdoll layers overlaps a sphere
        // of groundedRadius (0.2 by default) at the override point.
        if (Physics.CheckSphere(groundedOverrideTransform.position, groundedRadius, layerMask))
        {
            bIsGrounded = true;
        }
        // Grounded state is stored before the lock check, so it stays current even while movement
        // is locked.
        visualsUpdate.bIsGrounded = bIsGrounded;

        if (IsLockedMovement())
        {
            return;
        }

        visualsUpdate.bAccelerate = input.acceleration > 0f;

        // Acceleration
        float acceleration = input.acceleration;
        // With no throttle input, a moving plane gets a small opposite acceleration: 0.2 times
        // accerationSpeed 10 takes 2 units of speed per second toward zero.
        if (Mathf.Approximately(input.acceleration, 0f) && !Mathf.Approximately(currentSpeed, 0f))
        {
            acceleration = -Mathf.Sign(currentSpeed) * 0.2f;
        }

        // Cache
        bool bIsInWater = IsInWater();

        // One branch runs per step. At half-submerged or deeper, speed eases toward zero; beyond
        // either limit it is pulled back at 10 per second and input is ignored. Only within range
        // is input integrated, so full throttle with accerationSpeed 10 and a 0.02 s step adds
        // 0.2.
        if (GetDeepInWater() >= 0.5f)
        {
            currentSpeed = Mathf.Lerp(currentSpeed, 0, Time.fixedDeltaTime);
        }
        else if (currentSpeed < reverseMaxSpeed)
        {
            currentSpeed = Mathf.MoveTowards(currentSpeed, reverseMaxSpeed, Time.fixedDeltaTime * SpeedChangeValue);
        }
        else if (currentSpeed > forwardMaxSpeed)
        {
            currentSpeed = Mathf.MoveTowards(currentSpeed, forwardMaxSpeed, Time.fixedDeltaTime * SpeedChangeValue);
        }
        else
        {
            currentSpeed += acceleration * accerationSpeed * Time.fixedDeltaTime;
        }

        // It has enough speed to lift
        bool bHasLiftingSpeed = currentSpeed >= liftSpeed;

        float tiltl_r = 0;

        // Tilt
        if (!bIsGrounded && !bIsInWater)
        {
            // The roll target is the negative yaw error: turning from yaw 0 toward 30 gives
            // DeltaAngle 30 and a roll of -30; on the ground or in water it stays zero.
            tiltl_r = -Mathf.DeltaAngle(rigidbody.rotation.eulerAngles.y, input.yRotationAngle);
        }

        // The doubled pitch error only feeds the up-down flap visuals, not physics.
        float tilt_ud = Mathf.DeltaAngle(rigidbody.rotation.eulerAngles.x, input.xRotationAngle) * 2;

        float tilt_l_r = tiltl_r;

        // Rotation
        float xRot = 0;
        // Pitch is targeted only once airborne or at lifting speed, so a slow grounded plane keeps
        // level pitch.
        if (!bIsGrounded || bHasLiftingSpeed)
        {
            xRot = input.xRotationAngle;

            // In Unity positive X pitches the nose down, so on water, targets from 0 to 90 are
            // flattened to level.
            if (bIsInWater && xRot >= 0f && xRot <= 90f)
            {
                xRot = 0f;
            }
        }

        // Rotation
        if (!bIsGrounded || currentSpeed > 0.5f || rigidbody.angularVelocity.sqrMagnitude > 0.1f)
        {
            // Torque is applied only when airborne, faster than 0.5, or still spinning, so a
            // parked, still plane is not turned toward the input.
            Quaternion targetDir = Quaternion.Euler(xRot, input.yRotationAngle, tiltl_r);

            // Lerp To
            Vector3 toRotateDirVector = HawkMathUtils.ComputeTorque(rigidbody, targetDir, rotationSpeed * 2, 2);
            rigidbody.AddTorque(toRotateDirVector);
        }


        // Apply
        Vector3 velocity = (rigidbody.rotation * Vector3.forward) * currentSpeed;
        // Here currentSpeed is at least liftSpeed (20 by default), so Clamp01 yields 1 and the
        // upward term equals liftForce, 2 by default.
        if (bHasLiftingSpeed)
        {
            velocity += Vector3.up * Mathf.Clamp01(currentSpeed) * liftForce;
        }
        else
        {
            // Below lifting speed the existing vertical velocity is kept, so the plane keeps
            // rising or falling under physics.
            velocity.y = rigidbody.velocity.y;
        }

        if (!bIsGrounded)
        {
            // An airborne plane that is nearly still (velocity under about 0.71) loses a fifth of
            // its speed per 0.02 s step; this shows only on the next step, since velocity is
            // already computed.
            if (rigidbody.velocity.sqrMagnitude < 0.5f)
                currentSpeed = Mathf.Lerp(currentSpeed, 0f, Time.fixedDeltaTime * SpeedChangeValue);
        }

        rigidbody.velocity = velocity;

        // Rotation
        visualsUpdate.currentSpeed = currentSpeed;
        visualsUpdate.flapsUpDownAngle = tilt_ud;
        visualsUpdate.flapsLeftRightAngle = tilt_l_r;
    }

    // Simulates Movement WithOut Driver
    private void SimulateNoDriver()
    {
        if (!Mathf.Approximately(currentSpeed, 0f))
        {
            // Forward Value
            float value = -Mathf.Sign(currentSpeed);
            // Steps speed toward zero at accerationSpeed per second.
            currentSpeed += value * accerationSpeed * Time.fixedDeltaTime;
        }
    }

    private void SimulateVisuals()
    {
        float flapsUpDownAngle = visualsUpdate.flapsUpDownAngle;
        float flapsLeftRightAngle = visualsUpdate.flapsLeftRightAngle;
        // Reads the replicated speed rather than the server-only field it shadows, so propellers
        // spin alike on every peer.
        float currentSpeed = visualsUpdate.currentSpeed;

        // Flaps rest at a 180-degree yaw offset, with the pitch or yaw angle added on top.
        Quaternion upDownTargetQuat = Quaternion.Euler(flapsUpDownAngle, 180, 0);
        Quaternion leftRightTargetQuat = Quaternion.Euler(0, flapsLeftRightAngle + 180, 0);

        // Rotate Up Down
        for (int i = 0; i < flapUpDownTransforms.Length; i++)
        {
            Transform targetTransform = flapUpDownTransforms[i];
            // Using Time.deltaTime as the Slerp fraction eases each flap a small share of the
            // remaining way per frame.
            targetTransform.localRotation = Quaternion.Slerp(targetTransform.localRotation, upDownTargetQuat, Time.deltaTime);
        }

        // Rotate Left Right
        for (int i = 0; i < flapLeftRightTransforms.Length; i++)
        {
            Transform targetTransform = flapLeftRightTransforms[i];
            targetTransform.localRotation = Quaternion.Slerp(targetTransform.localRotation, leftRightTargetQuat, Time.deltaTime);
        }

        // Propeller Rotation
        if (propellerTransforms != null)
        {
            for (int i = 0; i < propellerTransforms.Length; i++)
            {
                // Propellers turn speed × 100 degrees per second, so speed 50 gives 5000 degrees
                // per second.
                propellerTransforms[i].Rotate(Vector3.forward * currentSpeed * PropellerSpeedMul * Time.deltaTime);
            }
        }
    }

    private void ResetPhysicsMaterial()
    {
        SetPhysicsMaterial(defaultPhysicsMaterial);
    }

    private void SetPhysicsMaterial(PhysicMaterial physicMaterial)
    {
        // Get Colliders
        Collider[] colliders = GetComponentsInChildren<Collider>();

        for (int i = 0; i < colliders.Length; i++)
        {
            // Assigns the material to every collider found on this object and its children.
            colliders[i].sharedMaterial = physicMaterial;
        }
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            SetPlaneDriveable(currentDriver != null);
        }
    }

    private void SetPlaneDriveable(bool bDriveable)
    {
        // Zeroing speed and pitch flaps before the reliable send gives every peer the same still
        // starting pose.
        visualsUpdate.currentSpeed = 0f;

        // So it doesnt spin out at the beginning
        visualsUpdate.flapsUpDownAngle = 0f;

        ServerSendPlaneVisualUpdate(true);
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        if (networkObject == null)
        {
            return;
        }

        // Only the server decides destruction.
        if (!networkObject.IsServer() || !rigidbody)
        {
            return;
        }

        // Check If Colliding

        if (collision.contactCount <= 0)
        {
            return;
        }

        // Scale multiplies component by component: with normal (0,1,0) and relative velocity
        // (0,-25,0) it gives (0,25,0).
        Vector3 velocity = Vector3.Scale(collision.GetContact(0).normal, -collision.relativeVelocity);
        float force = velocity.magnitude * 2;

        // The example yields 25 × 2 = 50, at or above DestoryForce 40, so the plane is destroyed
        // unless the other object sits on a Ragdoll or DynamicObject layer.
        if (force >= DestoryForce && ((1 << collision.gameObject.layer & nonCollisionMask) == 0))
        {
            playerPlane?.DestroyGameObject();
        }
    }

    protected virtual void OnCurrentSpeedUpdated(float currentSpeed)
    {
        onCurrentSpeedUpdated?.Invoke(currentSpeed);

        if (playerPlaneSound)
        {
            // The sound gets the speed together with the accelerate flag from the same snapshot.
            playerPlaneSound.SetCurrentSpeedMPH(currentSpeed, visualsUpdate.bAccelerate);
        }
    }

    private void ServerSendPlaneVisualUpdate(bool bReliable = false)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        // Reliable sends go out at once and bypass the throttle, while unreliable ones are held to
        // one per 0.1 s, about ten per second.
        if (bReliable)
        {
            networkObject.SendRPC(RPC_CLIENT_PLANE_VISUAL_UPDATE, RPCRecievers.All, visualsUpdate.SerializeNonAlloc());
        }
        else
        {
            if (Time.time - timeSinceVisualsSent < 0.1f)
            {
                return;
            }

            networkObject.SendRPCUnreliable(RPC_CLIENT_PLANE_VISUAL_UPDATE, RPCRecievers.All, visualsUpdate.SerializeNonAlloc());
            // The field holds the time of the last unreliable send.
            timeSinceVisualsSent = Time.time;
        }

        // Reached only when a send happened, so the server's listeners update at the same rate as
        // peers.
        OnCurrentSpeedUpdated(GetCurrentSpeed());
    }

    private void ClientSetIsOnWater(HawkNetReader reader, HawkRPCInfo info)
    {
        bIsOnWater = reader.ReadBoolean();

        onIsOnWaterChanged?.Invoke(bIsOnWater);
    }

    protected virtual void ClientPlaneVisualUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        visualsUpdate = visualsUpdate.Deserialize(reader.ReadBytesAndSize());
        OnCurrentSpeedUpdated(GetCurrentSpeed());
    }

    public bool IsOnWater()
    {
        return bIsOnWater;
    }

    public void SetForwardMaxSpeed(float forwardMaxSpeed) 
    {
        this.forwardMaxSpeed = forwardMaxSpeed;
    }

    public void SetReverseMaxSpeed(float reverseMaxSpeed)
    {
        this.reverseMaxSpeed = reverseMaxSpeed;
    }

    public void SetLiftSpeed(float liftSpeed)
    {
        this.liftSpeed = liftSpeed;
    }

    public void SetAccerationSpeed(float accerationSpeed)
    {
        this.accerationSpeed = accerationSpeed;
    }

    public void SetLiftForce(float liftForce)
    {
        this.liftForce = liftForce;
    }

    public float GetCurrentSpeed()
    {
        // Returns the replicated speed in the snapshot, not the server-only currentSpeed.
        return visualsUpdate.currentSpeed;
    }

    public PlaneVisualsUpdate GetPlaneVisualsUpdate()
    {
        return visualsUpdate;
    }

    private void OnDrawGizmosSelected()
    {
        // Draws the same sphere the grounded check uses, with the same fallback to the plane's own
        // transform.
        if (!groundedOverrideTransform)
        {
            groundedOverrideTransform = transform;
        }

        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(groundedOverrideTransform.position, groundedRadius);
    }
}
