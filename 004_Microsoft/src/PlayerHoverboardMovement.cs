/*
 * Simulates a hovering board and shares its speed and hover height for sound. SimulateMovement
 * fills a HoverboardUpdate each physics step while a driver is present. The server broadcasts that
 * message every HoverBoardUpdatePacket seconds, so each peer can feed PlayerHoverboardSound.
 * OnVehicleEnabledChanged switches mass, angular drag, collider material, particles and engine
 * sound between riding and idle values, and builds the ground mask used by the hover raycast.
 * Impacts above a speed threshold request a surface-specific sound.
 */
using UnityEngine;
using HawkNetworking;

public class HoverboardUpdate : IHawkMessage
{
    public float velocity;
    public float hoverValue;
    
    public void Deserialize(HawkNetReader reader)
    {
        velocity = reader.ReadSingle();
        // hoverValue is written with the compressed input encoding, so reads must use the matching
        // compressed call in the same order as Serialize.
        hoverValue = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(velocity);
        writer.WriteCompressedInput(hoverValue);
    }
}

public class PlayerHoverboardMovement : PlayerVehicleLandMovement
{
    /// <summary>
    /// Seconds after a jump before another jump is allowed. While the board is rising, it is also
    /// the time before the hover raycast resumes.
    /// </summary>
    private const float TimeTillNextJump = 1;
    private const float TiltSpeed = 5;
    /// <summary>
    /// Caps downward speed only; upward speed is not limited.
    /// </summary>
    private const float FallMaxSpeed = 30;
    
    private const float HoverBoardUpdatePacket = 0.1f;

    private const float ImpactInterval = 0.1f;
    private const float MinImpactForce = 6;
    
    private byte RPC_CLIENT_HOVERBOARD_UPDATE;

    [SerializeField] private float hoverHeight = 2;
    [SerializeField] private float forwardSpeed = 40;
    [SerializeField] private float sideSpeed = 35;
    [SerializeField] private float clampSpeed = 40;
    [SerializeField] private float ridingMass = 50;
    [SerializeField] private float ridingAngularDrag = 0.2f;
    [SerializeField] private float balanceDamping = 1;
    [SerializeField] private float balanceFrequency = 15;
    [SerializeField] private float jumpForce = 15;

    [SerializeField] private BaseParticle[] hoverParticles;
    [SerializeField] private Collider mainCollider;
    [SerializeField] private PhysicMaterial ridingPhysicsMaterial;
    
    private PlayerHoverboard hoverboard;
    private PlayerHoverboardInput hoverboardInput;
    private PlayerHoverboardSound hoverboardSound;

    /// <summary>
    /// Mass and angular drag from before riding, restored when the vehicle is disabled.
    /// </summary>
    private float offMass;
    private float offAngularDrag;
    /// <summary>
    /// Zero until OnVehicleEnabledChanged first runs, and a zero mask makes the hover raycast hit
    /// nothing.
    /// </summary>
    private int groundMask;
    private float timeSinceJump;

    private float impactTime;

    /// <summary>
    /// Smoothed up direction that the board tilts toward. It starts as the zero vector and eases
    /// toward the ground normal over several steps.
    /// </summary>
    private Vector3 currentUpAxis;
    private HoverboardUpdate hoverboardUpdate = new HoverboardUpdate();
    private float hoverboardUpdateTime;

    protected override void Awake()
    {
        base.Awake();
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_HOVERBOARD_UPDATE = networkObject.RegisterRPC(ClientHoverboardUpdate);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        if (!rigidbody)
        {
            rigidbody = GetComponent<Rigidbody>();
        }

        // The restore values are read after making sure the rigidbody is assigned and before
        // base.NetworkStart runs.
        offMass = rigidbody.mass;
        offAngularDrag = rigidbody.angularDrag;

        hoverboard = GetComponent<PlayerHoverboard>();
        hoverboardInput = GetComponent<PlayerHoverboardInput>();
        hoverboardSound = GetComponent<PlayerHoverboardSound>();
        
        base.NetworkStart(networkObject);
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        groundMask = LayerMask.GetMask("World", "WorldLarge", "Vehicle", "Default", "Terrain", "Road", "Building", "MeshDisplacement");
        
        for (int i = 0; i < hoverParticles.Length; i++)
        {
            if (hoverParticles[i])
            {
                if (bVehicleEnabled)
                {
                    hoverParticles[i].Play();
                }
                else
                {
                    hoverParticles[i].Stop();
                }
            }
        }

        if (bVehicleEnabled)
        {
            if (hoverboardSound)
            {
                hoverboardSound.StartEngine();
            }

            rigidbody.mass = ridingMass;
            rigidbody.angularDrag = ridingAngularDrag;
            if (mainCollider)
            {
                mainCollider.sharedMaterial = ridingPhysicsMaterial;
            }
        }
        else
        {
            if (hoverboardSound)
            {
                hoverboardSound.StopEngine();
            }

            rigidbody.mass = offMass;
            rigidbody.angularDrag = offAngularDrag;
            if (mainCollider)
            {
                mainCollider.sharedMaterial = null;
            }
        }
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        // Runs on every peer that sees a driver, not only the server. Only the server sends the
        // packet.
        if (hoverboard.GetDriverPlayerController())
        {
            SimulateMovement(hoverboardInput.GetLatestInput());
        }

        if (networkObject.IsServer())
        {
            ServerUpdatePacket();
        }
    }
    
    private void ServerUpdatePacket()
    {
        // Time-based throttle that sends at most one packet per 0.1 s, carrying whatever the last
        // SimulateMovement stored. The server also updates its own sound straight away.
        if (Time.time - hoverboardUpdateTime >= HoverBoardUpdatePacket)
        {
            hoverboardUpdateTime = Time.time;
            networkObject.SendRPCUnreliable(RPC_CLIENT_HOVERBOARD_UPDATE, RPCRecievers.All, hoverboardUpdate.SerializeNonAlloc());

            if (hoverboardSound)
            {
                hoverboardSound.SetVelocityHover(hoverboardUpdate.velocity, hoverboardUpdate.hoverValue);
            }
        }
    }

    private void SimulateMovement(HoverboardInput input)
    {
        Vector3 rigBodyPosition = rigidbody.position;
        bool bHit = false;
        bool bCanJump = Time.time - timeSinceJump >= TimeTillNextJump;
        Vector3 rigidbodyVelocity = rigidbody.velocity;
        Vector3 upVector = Vector3.up;
        float upValue = 0;

        // While the board is rising within the jump cooldown, the ground is not sampled, so no
        // hover force acts on it after a jump.
        if (bCanJump || rigidbodyVelocity.y < 0)
        {
            // The ray reaches 0.1 beyond hoverHeight. Colliders that ignore the main collider are
            // then skipped, so they do not support the board.
            if (Physics.Raycast(rigBodyPosition, Vector3.down, out RaycastHit info, hoverHeight + 0.1f, groundMask, QueryTriggerInteraction.Ignore))
            {
                if (!Physics.GetIgnoreCollision(mainCollider, info.collider))
                {
                    float targetHeight = info.point.y + hoverHeight;

                    // Measured from half the hover height, then clamped. With hoverHeight 2 and
                    // ground at y 0, a board at y 1.5 gives 0.5, at y 2 or higher gives 1, and at
                    // y 0.5 gives -0.5.
                    upValue = Mathf.Clamp(rigBodyPosition.y - (info.point.y + hoverHeight * 0.5f), -1, 1);

                    Vector3 force = HawkMathUtils.ComputeForce(rigidbody, new Vector3(rigBodyPosition.x, targetHeight, rigBodyPosition.z));
                    // Only the vertical part of the computed force is kept, so hovering never
                    // pushes the board sideways.
                    force.x = 0;
                    force.z = 0;
                    rigidbody.AddForce(force);

                    bHit = true;

                    // A normal whose dot with up is below 0.2 (slopes steeper than about 78
                    // degrees) does not set the tilt, so the board stays level against walls.
                    if (Vector3.Dot(Vector3.up, info.normal) >= 0.2f)
                    {
                        upVector = info.normal;
                    }
                }
            }
        }

        hoverboardUpdate.hoverValue = upValue;
        
        // Moves TiltSpeed times fixedDeltaTime of the way each step, for example 0.1 with a 0.02 s
        // step.
        currentUpAxis = Vector3.Slerp(currentUpAxis, upVector, Time.fixedDeltaTime * TiltSpeed);
        // Rotates the current orientation so its up matches the smoothed axis. The yaw is then
        // replaced by the camera angle.
        Quaternion targetRotation = Quaternion.FromToRotation(transform.up, currentUpAxis) * rigidbody.rotation;

        Vector3 targetEulers = targetRotation.eulerAngles;
        targetEulers.y = input.cameraYAngle;
        targetRotation = Quaternion.Euler(targetEulers);
        Vector3 torque = HawkMathUtils.ComputeTorque(rigidbody, targetRotation, balanceFrequency, balanceDamping);
        
        rigidbody.AddTorque(torque);

        Vector3 forwardDir = transform.forward * input.movement.y;
        Vector3 sideDir = transform.right * input.movement.x;

        // In the air, the move directions are flattened so input adds no vertical thrust.
        if (!bHit)
        {
            forwardDir.y = 0;
            sideDir.y = 0;
        }
        // bHit == true below
        else if(input.bJump)
        {
            if (bCanJump == true)
            {
                timeSinceJump = Time.time;
                // The jump sets vertical speed directly to jumpForce and restarts the cooldown.
                rigidbodyVelocity.y = jumpForce;
            }
        }
        
        rigidbody.AddForce(forwardDir * forwardSpeed, ForceMode.Acceleration);
        rigidbody.AddForce(sideDir * sideSpeed, ForceMode.Acceleration);
        
        // Builds a direction pointing downhill along the tilted surface. It is zero when
        // currentUpAxis is straight up, and its size is 50 times sin³ of the tilt, about 6.25 at
        // 30 degrees.
        Vector3 right = Vector3.Cross(currentUpAxis, Vector3.up);
        Vector3 fordward = Vector3.Cross(currentUpAxis, right);
        Vector3 downwardVelocity =  Mathf.Abs(Vector3.Dot(fordward, Vector3.up)) * 50 * fordward;
        rigidbody.AddForce(downwardVelocity, ForceMode.Acceleration);
        
        float fallSpeed = rigidbodyVelocity.y;
        rigidbodyVelocity.y = 0;
        // Horizontal speed is capped at clampSpeed plus that downhill push, so slopes allow more
        // speed. The capped magnitude is what gets sent as velocity.
        rigidbodyVelocity = Vector3.ClampMagnitude(rigidbodyVelocity, clampSpeed + downwardVelocity.magnitude);
        hoverboardUpdate.velocity = rigidbodyVelocity.magnitude;
        
        if (fallSpeed < -FallMaxSpeed)
        {
            fallSpeed = -FallMaxSpeed;
        }
        rigidbodyVelocity.y = fallSpeed;

        // Writes back the velocity captured at the start of the step, with the jump and both caps
        // applied.
        rigidbody.velocity = rigidbodyVelocity;
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        // The timer resets whenever the interval has passed, even if the impact then turns out too
        // weak for a sound.
        if(Time.time - impactTime >= ImpactInterval)
        {
            impactTime = Time.time;

            Vector3 relativeVel = collision.relativeVelocity;
            if (relativeVel.magnitude >= MinImpactForce)
            {
                // A sound is requested only when the collision resolves to a WobblySurface, and
                // PlayImpactOneShot itself acts only on the server.
                if (WobblySurfaceMaterial.HandleCollisionEvent(collision, out WobblySurface surface))
                {
                    if (hoverboardSound)
                    {
                        hoverboardSound.PlayImpactOneShot(surface);
                    }
                }
            }
        }
    }

    private void ClientHoverboardUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        hoverboardUpdate.Deserialize(reader.ReadBytesAndSize());

        if(hoverboardSound)
        {
            hoverboardSound.SetVelocityHover(hoverboardUpdate.velocity, hoverboardUpdate.hoverValue);
        }
    }
}
