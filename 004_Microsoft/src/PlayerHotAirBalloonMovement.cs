/*
 * Drives a hot air balloon's physics from its driver's camera yaw, and mirrors its engine state
 * into fire particles and engine sound. On each fixed step with a driver present, the server
 * simulates forces and rotation. The driving peer sends its camera yaw as input over an unreliable
 * RPC, and receivers accept it only from the owner of the driver controller. Engine on/off events
 * from PlayerHotAirBalloon start or pause the fire particles, and the distance moved each step
 * feeds the sound's speed parameter.
 */
using HawkNetworking;
using UnityEngine;

public class PlayerHotAirBalloonMovement : PlayerVehicleAirMovement
{
    private byte RPC_SERVER_DRIVER_INPUT;
    [SerializeField] private Transform leverTransform = null;
    [SerializeField] private Transform forcePoint = null;
    [SerializeField] private ParticleSystem fireParticle = null;
    private PlayerHotAirBalloon hotAirBalloon = null;
    private PlayerHotAirBalloonSound hotAirBalloonSound = null;
    private PlayerHotAirBalloonInput input = default;
    private const float MaxUpForce = 50.0f;
    private const float MaxForwardForce = 50.0f;
    private const float DistanceFullSpeed = 30.0f;
    private Vector3 previousPositionForSound;
    private int worldMask;
    private float currentDistance;

    protected override void Awake()
    {
        base.Awake();

        hotAirBalloon = GetComponent<PlayerHotAirBalloon>();
        hotAirBalloonSound = GetComponent<PlayerHotAirBalloonSound>();

        if (hotAirBalloon)
        {
            hotAirBalloon.onEngineTurnedOn += PlayEngineParticle;
            hotAirBalloon.onEngineTurnedOff += StopEngineParticle;
        }

        // Seeds the target yaw with the balloon's own heading, so the server's rotation slerp
        // holds the current facing until the first driver input arrives.
        input.cameraYAxis = HawkMathUtils.Clamp0360(transform.eulerAngles.y);
        // Raycasts in SimulateMovement only hit colliders on these two layers.
        worldMask = LayerMask.GetMask("World", "WorldLarge");
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_DRIVER_INPUT = networkObject.RegisterRPC(ServerDriverInput);
    }

    protected override void FixedUpdate_Special()
    {
        // Skips the base step as well as the balloon's own work until the network object exists.
        if (networkObject == null)
            return;

        base.FixedUpdate_Special();

        if (hotAirBalloon && hotAirBalloon.GetHotAirDriverController())
        {
            // Only the server integrates forces. Other peers still run SendInput, which returns
            // unless this peer is the local driver.
            if (networkObject.IsServer())
                SimulateMovement();

            SendInput();
            UpdateSoundSpeed();
        }
    }

    private void UpdateSoundSpeed()
    {
        if (!hotAirBalloonSound)
            return;

        // Speed is reported as the distance moved during one fixed step, not as units per second.
        var displacement = transform.position - previousPositionForSound;
        previousPositionForSound = transform.position;

        hotAirBalloonSound.SetCurrentSpeed(displacement.magnitude);
    }

    private void PlayEngineParticle()
    {
        if (!fireParticle)
            return;

        // Playing with emission on means the fire is already visible, so nothing is done.
        if (fireParticle.isPlaying && fireParticle.emission.enabled)
            return;

        // A system still playing with emission off was paused by StopEngineParticle. Turning
        // emission back on resumes it without restarting the existing particles.
        if (fireParticle.isPlaying)
        {
            var particleSystems = fireParticle.GetComponentsInChildren<ParticleSystem>();
            foreach (var particleSystem in particleSystems)
            {
                var emission = particleSystem.emission;
                emission.enabled = true;
            }
        }
        else
        {
            fireParticle.Play();
        }
    }

    private void StopEngineParticle()
    {
        if (!fireParticle)
            return;

        if (!fireParticle.isPlaying && !fireParticle.emission.enabled)
            return;

        // Emission is turned off instead of stopping the systems, so particles already emitted
        // finish their lifetime.
        var particleSystems = fireParticle.GetComponentsInChildren<ParticleSystem>();
        foreach (var particleSystem in particleSystems)
        {
            var emission = particleSystem.emission;
            emission.enabled = false;
        }
    }

    protected virtual void SimulateMovement()
    {
        if (!rigidbody)
            return;

        float distance = 0.0f;
        // Ground clearance: a hit within 30 units gives its distance, and a miss counts as the
        // full 30.
        if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, DistanceFullSpeed, worldMask))
        {
            distance = hit.distance;
        }
        else
        {
            distance = DistanceFullSpeed;
        }

        distance = Mathf.Clamp(distance, 0.0f, DistanceFullSpeed);
        // currentDistance eases toward the measured clearance by at most fixedDeltaTime per step,
        // which is one unit per simulated second. A sudden drop from 30 to 5 therefore takes 25
        // seconds to be fully reflected.
        currentDistance = Mathf.MoveTowards(currentDistance, distance, Time.fixedDeltaTime);
        // Example: with currentDistance at 15, distance01 is 0.5 and the forward force below is
        // 25. The up force is applied in full regardless of clearance.
        float distance01 = currentDistance / DistanceFullSpeed;

        // apply up force
        rigidbody.AddForceAtPosition(forcePoint.up * MaxUpForce, forcePoint.position, ForceMode.Acceleration);

        // apply forward force
        rigidbody.AddForceAtPosition(forcePoint.forward * MaxForwardForce * distance01, forcePoint.position, ForceMode.Acceleration);

        // Yaw-only target from the driver's camera. Slerp with t = fixedDeltaTime turns a small
        // fraction of the remaining angle each step, so turning slows as the balloon nears the
        // camera heading.
        var cameraRot = Quaternion.AngleAxis(input.cameraYAxis, Vector3.up);
        rigidbody.MoveRotation(Quaternion.Slerp(rigidbody.rotation, cameraRot, Time.fixedDeltaTime));
    }

    protected virtual void SendInput()
    {
        // Only the peer whose driver controller is local sends input.
        if (!hotAirBalloon || !hotAirBalloon.GetHotAirDriverController() || !hotAirBalloon.GetHotAirDriverController().IsLocal())
            return;

        GameplayCamera gameplayCamera = hotAirBalloon.GetHotAirDriverController().GetGameplayCamera();
        if (gameplayCamera)
        {
            CameraFocusVehicle cameraFocusVehicle = gameplayCamera.GetCameraFocus() as CameraFocusVehicle;
            if (cameraFocusVehicle)
            {
                // input is reused every step; only its yaw is refreshed here before it is
                // serialized.
                input.cameraYAxis = cameraFocusVehicle.GetRotationEulers().y;
                networkObject.SendRPCUnreliable(RPC_SERVER_DRIVER_INPUT, RPCRecievers.Others, input.SerializeNonAlloc());
            }
        }
    }

    private void ServerDriverInput(HawkNetReader reader, HawkRPCInfo info)
    {
        // Input is stored only when the sender owns the current driver's network object; messages
        // from any other peer are dropped.
        if (!hotAirBalloon || !hotAirBalloon.GetHotAirDriverController() || hotAirBalloon.GetHotAirDriverController().networkObject.GetOwner() != info.sender)
            return;

        input = input.Deserialize(reader.ReadBytesAndSize());
    }
}
