/*
 * Moves a networked pet after its owner and drives its animation, sound and door pushing. Each
 * frame Update asks GetMoveTowardsPlayer for a position. The target is refreshed from the owner
 * every 0.05 s, and points the owner passes beyond 3.5 units are queued as a trail the pet walks
 * through. With an empty trail the pet wanders between idle points chosen by the server.
 * ApplyPosition then writes the position, turns the pet and feeds its speed to the animator and
 * PetSound. Following, idle points, flourishes and targets travel by RPCs registered through Pet's
 * callbacks; the server alone picks idle points, sets following and pushes doors, while a flourish
 * halts movement and waits until the pet is grounded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PetMovement : MonoBehaviour
{
    [SerializeField]
    private bool bUseGravity = true;

    /// <summary>
    /// Upper clamp, in units per second, for the speed fed to the animator and PetSound, and the
    /// upper bound on animator playback speed.
    /// </summary>
    private const float MaxSpeedParm = 10;
    [SerializeField]
    private float animSpeedMul = 1.0f;

    /// <summary>
    /// Once the target is farther than this, its positions start being queued as follow nodes.
    /// </summary>
    private const float PlayerDistance_Max = 3.5f;
    /// <summary>
    /// Within this distance the pet slows down; it is also the gap kept from the target when a node
    /// lies too close to it.
    /// </summary>
    private const float PlayerDistance_Min = 1;

    private const float MovementSpeed = 5;
    private const float RotateTowards = 200;

    private const float IdleSpeed = 2;

    private const float PlayerDistance_IdleMin = 1;
    private const float PlayerDistance_IdleMax = 2.5f;
    [SerializeField]
    private float nextIdleMin = 3.0f;
    [SerializeField]
    private float nextIdleMax = 5.0f;
    /// <summary>
    /// Seconds after the last node-following step before idle wandering begins.
    /// </summary>
    private const float TimeTillIdle = 1.0f;
    /// <summary>
    /// Set on every node-following step, so the first idle update afterwards picks a fresh idle
    /// point at once.
    /// </summary>
    private bool bNextIdlePosition = true;

    private const float DistanceBetweenLastNode = 0.5f;
    /// <summary>
    /// Above NodeSpeedMulMin queued nodes the pet speeds up by 0.5 per extra node, with at most
    /// NodeSpeedMulMax extra nodes counted; at NodeTeleport nodes or more it jumps straight onto
    /// each node.
    /// </summary>
    private const int NodeSpeedMulMin = 10;
    private const int NodeSpeedMulMax = 30;
    private const int NodeTeleport = 40;

    /// <summary>
    /// Reused as a general 0.1 threshold: the door check interval, the node and idle arrival
    /// distance, the floating gap before gravity applies, the gravity scale and the minimum
    /// slow-down factor.
    /// </summary>
    private const float PhysicsSimDoorInterval = .1f;
    private static int Animator_Speed_ID = Animator.StringToHash("Speed");
    private static int Animator_Resting_ID = Animator.StringToHash("bResting");
    private static int Animator_Flourish = Animator.StringToHash("tFlourish");
    private const float PetRadius = .5f;
    private const float DoorOpenForce = 10f;

    private const float MaxJump = 3.0f;

    public System.Action<bool> onAnimationState_SetFlourishing;
    public System.Action<bool> onPetFollowingChanged;

    /// <summary>
    /// Ids returned by RegisterRPC; they only hold meaningful values after RegisterRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_SET_PET_FOLLOWING;
    private byte RPC_CLIENT_SET_IDLE_POSITION;
    private byte RPC_CLIENT_TRIGGER_FLOURISH;
    private byte RPC_SERVER_REQUEST_TRIGGER_FLOURISH;
    private byte RPC_CLIENT_SET_TARGET;

    /// <summary>
    /// Seconds between UpdateTarget refreshes; ApplyPosition also uses it as the minimum speed for
    /// turning.
    /// </summary>
    private const float UpdateTargetInterval = .05f;

    private bool bIsGrounded = true;

    [SerializeField]
    private Transform heightAnchor;
    [SerializeField]
    private BaseParticle flourishParticle;

    protected Pet pet;
    protected PetSound petSound;
    protected PlayerController petOwner;
    protected PlayerCharacter ownerCharacter;
    protected HawkNetworkObject networkObject;

    /// <summary>
    /// Ground under the pet ignores these layers; ground under the target additionally ignores
    /// vehicles.
    /// </summary>
    private LayerMask groundMask;
    private LayerMask targetGroundMask;

    /// <summary>
    /// Trail of target positions, consumed front first as the pet reaches each one.
    /// </summary>
    private Queue<Vector3> followNodes = new Queue<Vector3>();
    private Quaternion targetRotation;
    private Vector3 idlePosition;
    private float idleTime;
    private float idleTimeEnd;
    /// <summary>
    /// Holds the Time.time of the last node-following step, not a duration.
    /// </summary>
    private float timeSincePlayerMove;
    private Vector3 heightAnchorDefault;
    private Vector3 lastQueuedNode;
    /// <summary>
    /// Unit direction of the last frame's movement, used as the push direction for doors; zero when
    /// the pet did not move.
    /// </summary>
    private Vector3 lastDirection;

    private Animator animator;
    private float animationMovementSpeed;

    private bool bPetFollowing;
    private bool bPetFlourishing;
    private bool bAwaitingFlourishing;

    /// <summary>
    /// Fixed size, so each door check examines at most three colliders.
    /// </summary>
    private Collider[] physicsSimBuffer= new Collider[3];

    private Vector3 target;
    /// <summary>
    /// Position written by the previous ApplyPosition call, used to derive speed and heading.
    /// </summary>
    private Vector3 previousPosition;
    private float updateTargetTime;
    private float physicsSimTime;
    private int physicsSimLayerMask;
    private int physicsSimCount;

    protected virtual void Awake()
    {
        // Without a Pet these callbacks are not added, so Update and FixedUpdate return early
        // until networkObject is set.
        pet = GetComponent<Pet>();
        petSound = GetComponent<PetSound>();
        if (pet)
        {
            pet.networkStart.AddCallback(NetworkStart);
            pet.registerRPCs.AddCallback(RegisterRPCs);
            pet.onPetOwnerChanged += OnPetOwnerChanged;
        }
        if (heightAnchor)
        {
            // The anchor's starting local position is the height it returns to while following.
            heightAnchorDefault = heightAnchor.transform.localPosition;
        }

        physicsSimLayerMask = LayerMask.GetMask("DynamicObject", "World", "WorldLarge");

        groundMask = ~LayerMask.GetMask("Ragdoll", "Audio", "Tunnel");
        targetGroundMask = ~LayerMask.GetMask("Ragdoll", "Vehicle", "Audio", "Tunnel");

        // The target starts at the pet itself, so the pet stays put until UpdateTarget finds an
        // owner position.
        targetRotation = transform.rotation;
        target = transform.position;
        animator = GetComponentInChildren<Animator>();

        bPetFollowing = true;
    }

    protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_PET_FOLLOWING = networkObject.RegisterRPC(ClientSetPetFollowing);
        RPC_CLIENT_SET_IDLE_POSITION = networkObject.RegisterRPC(ClientSetIdlePosition);
        RPC_CLIENT_TRIGGER_FLOURISH = networkObject.RegisterRPC(ClientTriggerFlourish);
        RPC_SERVER_REQUEST_TRIGGER_FLOURISH = networkObject.RegisterRPC(ServerRequestTriggerFlourish);
        RPC_CLIENT_SET_TARGET = networkObject.RegisterRPC(ClientSetTarget, RPCValidateMask.Server);
    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
    }

    protected virtual void Update()
    {
        // Nothing moves until NetworkStart has stored the network object.
        if (networkObject == null)
        {
            return;
        }

        // Movement stops while resting or while the flourish animation state is active.
        if (IsPetAllowedToFollow())
        {
            Vector3 position = GetMoveTowardsPlayer();
            ApplyPosition(position);
        }

        UpdateHeightAnchor();
    }

    private void UpdateHeightAnchor()
    {
        if (heightAnchor)
        {
            // Eases the anchor each frame by 5 times deltaTime of the remaining gap, back to its
            // default while following and to the pet's local origin while resting.
            if (bPetFollowing)
            {
                SetHeightAnchor(Vector3.Lerp(heightAnchor.localPosition, heightAnchorDefault, Time.deltaTime * 5.0f));
            }
            else
            {
                SetHeightAnchor(Vector3.Lerp(heightAnchor.localPosition, Vector3.zero, Time.deltaTime * 5.0f));
            }
        }
    }

    private void ApplyPosition(Vector3 position)
    {
        // Speed and heading come from the difference to the last applied position, so a teleport
        // shows as one frame of high speed, clamped to MaxSpeedParm.
        Vector3 delta = position - previousPosition;
        previousPosition = position;
        Vector3 normal = delta.normalized;
        lastDirection = normal;

        float animationSpeed = delta.magnitude / Time.deltaTime;
        animationSpeed = Mathf.Clamp(animationSpeed, 0, MaxSpeedParm);

        float dot = Vector3.Dot(normal, Vector3.up);

        // The pet only turns when moving faster than 0.05 units per second and not mostly
        // vertically: a dot of 0.8 is about 37 degrees from straight up or down, which keeps
        // LookRotation away from directions parallel to up.
        if (animationSpeed >= UpdateTargetInterval && Mathf.Abs(dot) < .8f)
        {
            targetRotation = Quaternion.LookRotation(normal, Vector3.up);
        }

        transform.position = position;
        // Turns at most 200 degrees per second towards the last chosen heading.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, RotateTowards * Time.deltaTime);
        // The animation speed eases towards the measured speed by 5 per second instead of jumping.
        SetAnimationMovementSpeed(Mathf.MoveTowards(animationMovementSpeed, animationSpeed, Time.deltaTime * 5));

        if (petSound != null)
        {
            petSound.SetSpeed(animationSpeed);
        }
    }

    private void UpdateTarget()
    {
        if (!petOwner)
        {
            return;
        }

        bool validPosition = false;
        // The previous target is kept when the owner has neither a loose transform nor a
        // character.
        Vector3 previousTarget = target;
        target = Vector3.zero;
        // A player transform that is not part of a PlayerCharacter gives the target directly,
        // including its height.
        if (petOwner.GetPlayerTransform() && !petOwner.GetPlayerTransform().GetComponentInParent<PlayerCharacter>())
        {
            target = petOwner.GetPlayerTransform().position;
            validPosition = true;
        }

        if (ownerCharacter)
        {
            // With a character, its feet give the horizontal position; the height comes from the
            // feet only when no loose transform supplied one.
            Vector3 centerFeetPosition = ownerCharacter.GetCenterFeetPosition();
            if (validPosition)
            {
                target.x = centerFeetPosition.x;
                target.z = centerFeetPosition.z;
            }
            else
            {
                target = centerFeetPosition;
            }

            validPosition = true;
        }

        if (!validPosition)
        {
            target = previousTarget;
        }
    }

    private Vector3 GetMoveTowardsPlayer()
    {
        // Throttles target lookups to every 0.05 seconds; between them the last target is reused.
        if (Time.time - updateTargetTime >= UpdateTargetInterval)
        {
            updateTargetTime = Time.time;
            UpdateTarget();
        }

        Vector3 position = transform.position;
        float yGround = 0;
        float targetYGround = 0;
        bool bGroundValid = false;
        bool bTargetGroundValid = false;

        // Without gravity, trigger colliders also count as ground.
        QueryTriggerInteraction queryTriggerInteraction = bUseGravity ? QueryTriggerInteraction.Ignore : QueryTriggerInteraction.Collide;

        RaycastHit hitInfo;
        // Rays start 1 unit above each point so a surface at or slightly above it is still found;
        // a miss leaves the matching ground flag false.
        if (Physics.Raycast(position + Vector3.up, Vector3.down, out hitInfo, Mathf.Infinity, groundMask, queryTriggerInteraction))
        {
            yGround = hitInfo.point.y;
            bGroundValid = true;
        }

        if (Physics.Raycast(target + Vector3.up, Vector3.down, out hitInfo, Mathf.Infinity, targetGroundMask, queryTriggerInteraction))
        {
            targetYGround = hitInfo.point.y;
            bTargetGroundValid = true;
        }

        Vector3 targetDirection = target - position;
        float distToTarget = targetDirection.magnitude;

        float speedMul = 1.0f;
        if (distToTarget <= PlayerDistance_Min)
        {
            // Close to the target the pet slows: at 0.6 units, (0.6 - 1) / 2.5 = -0.16, which the
            // clamp raises to 0.1.
            speedMul = Mathf.Clamp((distToTarget - PlayerDistance_Min) / PlayerDistance_IdleMax, PhysicsSimDoorInterval, 1);
        }

        // The trail only grows while the target is beyond 3.5 units, and a new node is queued only
        // once the target is 0.5 units from the last queued one.
        if (distToTarget > PlayerDistance_Max)
        {
            Vector3 newNode = target;
            if (followNodes.Count == 0)
            {
                followNodes.Enqueue(newNode);
                lastQueuedNode = newNode;
            }
            else if (Vector3.Distance(lastQueuedNode, newNode) >= DistanceBetweenLastNode)
            {
                followNodes.Enqueue(newNode);
                lastQueuedNode = newNode;
            }
        }

        // Following nodes takes priority; idling starts only after a second with no node to
        // follow.
        if (followNodes.Count > 0)
        {
            MoveTowardsNode(ref position, ref bGroundValid, ref speedMul, yGround, targetYGround, bTargetGroundValid, 
                distToTarget, target, targetDirection);
        }
        else if (Time.time - timeSincePlayerMove >= TimeTillIdle)
        {
            IdleUpdate(ref position, target, distToTarget, bGroundValid, yGround);
        }

        // Without gravity the height is left to node and idle movement, and the pet always counts
        // as grounded.
        if (!bUseGravity)
        {
            bGroundValid = false;
        }

        // A false flag here also comes from MoveTowardsNode skipping ground for wall-like nodes,
        // which marks the pet airborne and holds back any pending flourish.
        if (bGroundValid)
        {
            SimulateGravity(ref position, yGround);
        }
        else
        {
            SetIsGrounded(bGroundValid || !bUseGravity);
        }

        return position;
    }

    private void SimulateGravity(ref Vector3 position, float yGround)
    {
        // More than 0.1 above ground the pet sinks at a constant rate of gravity times 0.1 per
        // second, e.g. 9.81 * 0.02 * 0.1 = 0.0196 units in a 0.02 s frame; otherwise it snaps to
        // the ground, including from below.
        float difference = Mathf.Abs(yGround - position.y);

        if (position.y > yGround && difference > PhysicsSimDoorInterval)
        {
            position.y += Physics.gravity.y * Time.deltaTime * PhysicsSimDoorInterval;
            SetIsGrounded(false);
        }
        else
        {
            position.y = yGround;
            SetIsGrounded(true);
        }
    }

    private void MoveTowardsNode(ref Vector3 position, ref bool bGroundValid, ref float speedMul, float yGround,
        float targetYGround, bool bTargetGroundValid, float distToTarget, Vector3 target, Vector3 targetDirection)
    {
        // Works on the oldest node; the caller only calls this with a non-empty queue.
        Vector3 followNode = followNodes.Peek();
        float difference = Mathf.Abs(yGround - followNode.y);
        float targetDifference = Mathf.Abs(targetYGround - yGround);

        // Point may be on a wall so ignore ground.
        bool bNoVerticalMovement = difference < MaxJump && difference >= .8f;
        if (bNoVerticalMovement)
        {
            bGroundValid = false;
        }

        // Edge case where walking close to player when at origin. (Due to small objects like fences.)
        if ((target - followNode).magnitude < PlayerDistance_Min)
        {
            // For this frame only, the node is replaced by the point 1 unit short of the target
            // along the pet-to-target line.
            followNode = target - targetDirection.normalized * PlayerDistance_Min;
        }

        // A long trail speeds the pet up: with 16 nodes, 16 - 10 = 6 adds 3, so a speedMul of 1
        // becomes 4, i.e. 20 units per second; the bonus peaks at +15.
        if (followNodes.Count > NodeSpeedMulMin)
        {
            int distance = followNodes.Count - NodeSpeedMulMin;
            distance = Mathf.Clamp(distance, 1, NodeSpeedMulMax);
            speedMul += distance * .5f;
        }

        // With gravity, the node height becomes the target's ground when that lies at least 5
        // units from the pet's ground; otherwise it is the pet's own ground, unless the node was
        // treated as a wall point.
        if (bUseGravity)
        {
            if(targetDifference >= 5 && bTargetGroundValid)
            {
                followNode.y = targetYGround;
            }
            else if(!bNoVerticalMovement)
            {
                followNode.y = yGround;
            }
        }

        // Beyond 100 units, or with 40 or more nodes, the pet jumps straight onto the node instead
        // of walking.
        if (distToTarget < 100 && followNodes.Count < NodeTeleport)
        {
            position = Vector3.MoveTowards(position, followNode, Time.deltaTime * MovementSpeed * speedMul);
        }
        else
        {
            position = followNode;
        }
        // Marks node movement so the idle delay restarts and the next idle phase picks a new
        // point.
        bNextIdlePosition = true;
        timeSincePlayerMove = Time.time;

        // The node is dequeued once the pet is within 0.1 units of the point it walked to, which
        // may be the shortened point rather than the queued one.
        if (Vector3.Distance(followNode, position) <= PhysicsSimDoorInterval)
        {
            followNodes.Dequeue();
        }
    }

    private void IdleUpdate(ref Vector3 position, Vector3 centerFeetPosition, float distanceFromFeet, bool bGroundValid, float yGround)
    {
        // A new idle point is due on the first idle frame after following or after a random 3 to 5
        // second wait; every peer resets the timer, but only the server picks the point and sends
        // it to the others.
        if (bNextIdlePosition || Time.time - idleTime >= idleTimeEnd)
        {
            bNextIdlePosition = false;
            idleTime = Time.time;
            idleTimeEnd = UnityEngine.Random.Range(nextIdleMin, nextIdleMax);

            if (networkObject.IsServer())
            {
                // The normalized random direction is scaled so the idle point lies on a 2.5 unit
                // circle around the target's feet; the clamps keep each axis within ±1 before that
                // scaling.
                Vector2 idlePositionUnit = UnityEngine.Random.insideUnitCircle;
                idlePositionUnit = idlePositionUnit.normalized;
                idlePositionUnit *= PlayerDistance_Min;
                idlePositionUnit.x = Mathf.Clamp(idlePositionUnit.x, -PlayerDistance_Min, PlayerDistance_Min);
                idlePositionUnit.y = Mathf.Clamp(idlePositionUnit.y, -PlayerDistance_Min, PlayerDistance_Min);

                idlePosition = centerFeetPosition + new Vector3(idlePositionUnit.x, 0, idlePositionUnit.y) * PlayerDistance_IdleMax;
                if (bGroundValid)
                {
                    // Uses the pet's ground height, not the target's.
                    idlePosition.y = yGround;
                }

                networkObject.SendRPC(RPC_CLIENT_SET_IDLE_POSITION, RPCRecievers.Others, idlePosition);
            }
        }

        Vector3 direction = idlePosition - position;
        Vector3 normal = direction.normalized;
        // Within 0.1 units of the idle point the pet stops.
        if (direction.magnitude < PhysicsSimDoorInterval)
        {
            return;
        }

        // Inside 1.5 units of the feet, a push away from them is added, bending the path away from
        // the player.
        if(distanceFromFeet < PlayerDistance_Min + .5f)
        {
            normal += (position - centerFeetPosition).normalized;
        }

        // Idle wandering runs at a fixed 2 units per second, regardless of distance.
        position += normal.normalized * Time.deltaTime * IdleSpeed;
    }

    protected virtual void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        // Door pushing runs on the server only.
        if (networkObject.IsServer())
        {
            PhysicsSimDoors();
        }
    }

    private void PhysicsSimDoors()
    {
        // Checks at most every 0.1 seconds, measured with Time.time even inside FixedUpdate.
        if (Time.time - physicsSimTime >= PhysicsSimDoorInterval)
        {
            physicsSimTime = Time.time;
            physicsSimCount = Physics.OverlapSphereNonAlloc(transform.position, PetRadius, physicsSimBuffer, physicsSimLayerMask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < physicsSimCount; i++)
            {
                Door door = physicsSimBuffer[i].gameObject.GetComponentElseParent<Door>();
                if (door)
                {
                    Rigidbody rigidbody = door.GetRigidbody();
                    if(rigidbody)
                    {
                        // Applies a velocity change of 10 along the last movement direction at the
                        // pet's position; a pet that did not move last frame pushes with zero
                        // force.
                        rigidbody.AddForceAtPosition(lastDirection * DoorOpenForce, transform.position, ForceMode.VelocityChange);
                    }
                }
            }
        }
    }

    protected virtual void OnDestroy()
    {
        if (petOwner)
        {
            petOwner.onPlayerSpawned -= OnPlayerSpawned;
        }
    }

    protected void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        ownerCharacter = playerCharacter;
    }

    protected virtual void OnPetOwnerChanged(PlayerController petOwner)
    {
        // The previous owner is unsubscribed before the new one is taken, so OnDestroy
        // unsubscribes only from the current one.
        if(this.petOwner)
        {
            this.petOwner.onPlayerSpawned -= OnPlayerSpawned;
        }
        ownerCharacter = null;

        this.petOwner = petOwner;
        if (petOwner)
        {
            petOwner.onPlayerSpawned += OnPlayerSpawned;
            // If the owner already has a character, it is taken at once instead of waiting for the
            // next spawn event.
            if (petOwner.GetPlayerCharacter())
            {
                OnPlayerSpawned(petOwner, petOwner.GetPlayerCharacter());
            }
        }
    }

    private void ClientSetTarget(HawkNetReader reader, HawkRPCInfo info)
    {
        // On clients the next UpdateTarget replaces this value whenever the owner yields a
        // position, so it persists only while the owner gives none.
        target = reader.ReadVector3();
    }

    private void ClientSetPetFollowing(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the state in SetPetFollowing before broadcasting to all, so
        // it skips its own copy.
        if (networkObject.IsServer())
        {
            return;
        }

        // Reads in the order SetPetFollowing writes: flag, position, rotation; the snap keeps
        // clients aligned with the server's pet.
        SetPetFollowing_Internal(reader.ReadBoolean());
        transform.position = reader.ReadVector3();
        transform.rotation = reader.ReadQuaternion();
    }

    private void ClientSetIdlePosition(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        idlePosition = reader.ReadVector3();
    }

    private void ClientTriggerFlourish(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        TriggerFlourish(false);
    }

    private void ServerRequestTriggerFlourish(HawkNetReader reader, HawkRPCInfo info)
    {
        // Client requests only act on the server, which then replays the flourish with replication
        // so the other peers receive it.
        if (!networkObject.IsServer())
        {
            return;
        }

        TriggerFlourish(true);
    }

    public void ServerSetTarget(Vector3 target)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Only the other peers receive the target; the server keeps computing its own in
        // UpdateTarget.
        networkObject.SendRPC(RPC_CLIENT_SET_TARGET, true, RPCRecievers.Others, target);
    }

    private void SetAnimationMovementSpeed(float animationMovementSpeed)
    {
        this.animationMovementSpeed = animationMovementSpeed;
        if (petSound)
        {
            // The sound counts as idle at 0.5 units per second or less.
            petSound.SetIsIdling(animationMovementSpeed <= .5f);
        }
        if (animator)
        {
            animator.SetFloat(Animator_Speed_ID, animationMovementSpeed);
            // Playback never drops below normal speed: at speed 6 with animSpeedMul 1, 6 * 1 * 0.5
            // = 3; at speed 1.5 the result 0.75 is raised to 1.
            animator.speed = Mathf.Clamp(animationMovementSpeed * animSpeedMul * .5f, 1, MaxSpeedParm);
        }
    }

    public Pet GetPet()
    {
        return pet;
    }

    public Transform GetHeightAnchor()
    {
        return heightAnchor;
    }

    public PlayerController GetPetOwner()
    {
        if (!pet)
        {
            return null;
        }

        return pet.GetPetOwner();
    }

    public void AnimationState_SetFlourishing(bool bPetFlourishing)
    {
        // Called from PetFlourishAnimationState on state enter and exit; while true,
        // IsPetAllowedToFollow is false, so Update stops moving the pet.
        this.bPetFlourishing = bPetFlourishing;
        if (animator)
        {
            // Resets playback speed, which SetAnimationMovementSpeed otherwise scales with
            // movement.
            animator.speed = 1;
        }

        if (bPetFlourishing)
        {
            if (flourishParticle)
            {
                flourishParticle.Play();
            }
            if (petSound)
            {
                petSound.SetSpeed(0);
                petSound.TriggerFlourish();
            }
        }

        // The looping pet sound stays paused for the whole flourish and resumes on exit.
        if (petSound)
        {
            petSound.SetPetSoundPaused(bPetFlourishing);
        }

        onAnimationState_SetFlourishing?.Invoke(bPetFlourishing);
    }

    public void TriggerFlourish(bool bReplicated)
    {
        // With bReplicated, the server sends the flourish to the others and a client requests it
        // from the server; ClientTriggerFlourish replays it with false, so clients send nothing
        // further.
        if(bReplicated && networkObject != null)
        {
            if(networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_TRIGGER_FLOURISH, RPCRecievers.Others);
            }
            else
            {
                networkObject.SendRPC(RPC_SERVER_REQUEST_TRIGGER_FLOURISH, RPCRecievers.Server);
            }
        }

        // While airborne the flourish is only remembered; SetIsGrounded replays it on the next
        // grounded update.
        if (!bIsGrounded)
        {
            bAwaitingFlourishing = true;
        }
        else
        {
            bAwaitingFlourishing = false;

            // Resting or an already running flourish drops the trigger, and the pending flag is
            // cleared either way.
            if (IsPetAllowedToFlourish() && animator)
            {
                animator.SetTrigger(Animator_Flourish);
            }
        }
    }

    public void SetPetFollowing(bool bPetFollowing)
    {
        if (networkObject == null)
        {
            return;
        }

        // Clients cannot change following; only the server applies and broadcasts it.
        if (!networkObject.IsServer())
        {
            return;
        }

        SetPetFollowing_Internal(bPetFollowing);
        networkObject.SendRPC(RPC_CLIENT_SET_PET_FOLLOWING, true, RPCRecievers.All, bPetFollowing, transform.position, transform.rotation);
    }

    private void SetPetFollowing_Internal(bool bPetFollowing)
    {
        this.bPetFollowing = bPetFollowing;
        // Clearing the trail means a pet that resumes following starts fresh instead of walking
        // through old points.
        followNodes.Clear();
        SetAnimationMovementSpeed(0);
        if (petSound)
        {
            petSound.SetSpeed(0);
            petSound.SetIsResting(!bPetFollowing);
        }
        if (animator)
        {
            animator.SetBool(Animator_Resting_ID, !bPetFollowing);
            animator.speed = 1;
        }

        onPetFollowingChanged?.Invoke(bPetFollowing);
    }

    public bool IsPetFollowing()
    {
        return bPetFollowing;
    }

    public bool IsPetAllowedToFollow()
    {
        return IsPetFollowing() && !bPetFlourishing;
    }

    public void SetHeightAnchor(Vector3 heightAnchorPosition)
    {
        if (heightAnchor)
        {
            heightAnchor.localPosition = heightAnchorPosition;
        }
    }

    private void SetIsGrounded(bool bIsGrounded)
    {
        this.bIsGrounded = bIsGrounded;

        // A deferred flourish fires on the first grounded update; TriggerFlourish clears the
        // pending flag, so it fires once.
        if(bAwaitingFlourishing & bIsGrounded)
        {
            TriggerFlourish(false);
        }
    }

    public bool IsPetFlourishing()
    {
        return bPetFlourishing;
    }

    /// <summary>
    /// Same condition as IsPetAllowedToFollow.
    /// </summary>
    public bool IsPetAllowedToFlourish()
    {
        return !bPetFlourishing && bPetFollowing;
    }

    /// <summary>
    /// Draws each queued node as a pet-sized sphere in the editor.
    /// </summary>
    protected virtual void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        foreach(Vector3 position in followNodes)
        {
            Gizmos.DrawSphere(position, PetRadius);
        }
    }
}
