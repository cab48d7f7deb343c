/*
 * Plays the ball vehicle's sounds: a looping rolling sound driven by locally measured movement,
 * and bounce and impact one-shots that the server triggers and broadcasts to every peer by
 * unreliable RPC. PlayerBallMovement calls Impact and Bounce on the server, and RegisterRPCs must
 * have run so the RPC ids are set. On each peer, FixedUpdate checks grounding with
 * PlayerBallMovement's center and jump radius, then starts, updates or stops the rolling loop. The
 * loop's handle is owned here and released on destroy.
 */
using UnityEngine;
using HawkNetworking;
using FMODUnity;

public class PlayerBallSound : PlayerVehicleSound
{
    [SerializeField]
    [EventRef]
    private string impactSound = "event:/Impacts/Impacts_HamsterBall";
    [SerializeField]
    [EventRef]
    private string bounceSound = "event:/Objects/Objects_HamsterBall_Bounce";
    [SerializeField]
    [EventRef]
    private string movementSound = "event:/Objects/Objects_HamsterBall_Moving";

    /// <summary>
    /// RPC ids assigned by RegisterRPCs.
    /// </summary>
    private byte RPC_CLIENT_IMPACT_SOUND;
    private byte RPC_CLIENT_BOUNCE_SOUND;

    /// <summary>
    /// Position at the end of the previous fixed step, the base for the speed estimate.
    /// </summary>
    private Vector3 previousPosition;
    private FMOD.Studio.EventInstance movementInstance;
    /// <summary>
    /// Time.time when the ball last counted as moving, or when the stop check last ran.
    /// </summary>
    private float timeSinceMoved;
    private LayerMask floorMask;
    private bool bIsGrounded;
    private float groundTime;
    private PlayerBallMovement movement;
    private float currentSpeed;

    private const float GroundCheckInterval = 0.1f;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        movement = GetComponent<PlayerBallMovement>();
        previousPosition = transform.position;

        // These are the ground layers for the rolling sound; WaterCollide is left out, so
        // colliders on it do not count as ground here.
        floorMask = LayerMask.GetMask("World", "WorldLarge", "Road", "Building", "Default", "Terrain");
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_IMPACT_SOUND = networkObject.RegisterRPC(ClientImpactSound);
        RPC_CLIENT_BOUNCE_SOUND = networkObject.RegisterRPC(ClientBounceSound);
    }

    private void OnDestroy()
    {
        if (movementInstance.isValid())
        {
            movementInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            movementInstance.release();
        }
    }
    
    public void Impact(float vehicleSpeed)
    {
        if (networkObject == null)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        // Delivery is unreliable, so a lost packet simply drops that sound.
        networkObject.SendRPCUnreliable(RPC_CLIENT_IMPACT_SOUND, RPCRecievers.All, vehicleSpeed);
    }

    public void Bounce()
    {
        if (networkObject == null)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPCUnreliable(RPC_CLIENT_BOUNCE_SOUND, RPCRecievers.All);
    }

    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        // Grounding is sampled at most every 0.1 s, and the last result is reused between samples.
        if (Time.time - groundTime >= GroundCheckInterval)
        {
            groundTime = Time.time;
            if (Physics.CheckSphere(movement.GetCenterTransform().position, movement.GetJumpRadius(), floorMask, QueryTriggerInteraction.Ignore))
            {
                bIsGrounded = true;
            }
            else
            {
                bIsGrounded = false;
            }
        }

        var diff = transform.position - previousPosition;
        // Distance moved in one fixed step, so this is per step, not per second.
        var velocity = diff.magnitude;
        // Smoothed speed changes by at most 10 × fixedDeltaTime per step, e.g. 0.2 with a 0.02 s
        // step, so one jolt does not start or stop the loop.
        currentSpeed = Mathf.MoveTowards(currentSpeed, velocity, Time.fixedDeltaTime * 10f);
        if (currentSpeed >= 0.01f && bIsGrounded)
        {
            timeSinceMoved = Time.time;
            // The loop is created the first time the ball rolls on ground; its speed parameter is
            // scaled by 100, e.g. 0.05 per step gives 5.
            if (!movementInstance.isValid())
            {
                movementInstance = RuntimeManager.CreateInstance(movementSound);
                RuntimeManager.AttachInstanceToGameObject(movementInstance, transform, rigidbody);
                movementInstance.start();
            }
            if (movementInstance.isValid())
            {
                movementInstance.setParameterByName("VehicleSpeed", currentSpeed * 100);
            }
        }
        else if (Time.time - timeSinceMoved >= 0.2f)
        {
            // Stopping waits for 0.2 s without grounded movement; resetting the timer here also
            // spaces repeated stop checks 0.2 s apart.
            timeSinceMoved = Time.time;
            if (movementInstance.isValid())
            {
                movementInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                movementInstance.release();
                // Clearing the handle makes isValid false, so the next movement creates a fresh
                // instance.
                movementInstance.clearHandle();
            }
        }

        previousPosition = transform.position;
    }

    private void ClientImpactSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (string.IsNullOrEmpty(impactSound))
        {
            return;
        }
        var vehicleSpeed = reader.ReadSingle();
        var instance = RuntimeManager.CreateInstance(impactSound);
        if (instance.isValid())
        {
            instance.setParameterByName("VehicleSpeed", vehicleSpeed);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            instance.start();
            // It is released right after start, so FMOD frees the one-shot once it finishes
            // playing.
            instance.release();
        }
    }

    private void ClientBounceSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (string.IsNullOrEmpty(bounceSound))
        {
            return;
        }
        PlayOneShot(bounceSound, true, true, true, null);
    }

    private void OnDrawGizmosSelected()
    {
        // The component is looked up here because NetworkStart may not have run in the editor; the
        // line shows half the jump radius below the center.
        movement = GetComponent<PlayerBallMovement>();
        if (movement)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawLine(movement.GetCenterTransform().position, movement.GetCenterTransform().position + Vector3.down * movement.GetJumpRadius() * 0.5f);
        }
    }
}
