/*
 * Drives a third-person orbit camera around a vehicle. Each frame, UpdateCamera turns look input
 * and the vehicle's motion into a yaw and a pitch, then eases the real camera toward a point
 * behind a spot raised above the vehicle. Two Rewired look buttons override the placement: either
 * one swings the camera to a side, and both together place it in front looking back. OnFocus seeds
 * the angles and finds the HawkTransformSync watched for motion, so it must run before
 * UpdateCamera does anything. Idle re-centring, pitch limits and collision zoom follow the same
 * timings as the other orbit focus.
 */
using UnityEngine;
using UnityEngine.Serialization;
using HawkNetworking;

public class CameraFocusVehicle : CameraFocus
{
    [SerializeField] private float defaultDistance = 10.0f;
    [SerializeField] private float defaultTargetHeight = 2.0f;
    [SerializeField] private bool bCameraLockSystem = true;
    [SerializeField] private bool bCameraForwardOnSet = true;
    [SerializeField] private bool bCameraSmoothOnSet = false;

    private const float XRotationClamp = 85.0f;
    private const float SmoothTime = 0.125f;
    private const float Lerp = 10.0f;

    private const float FocusVehicleRotationAxisLerp = 20.0f;
    private const float FocusVehicleRotationTime = 2.0f;
    private const float FocusVehicleRotationVelocityTime = 1.0f;
    
    /// <summary>
    /// Current orbit radius; a change from collision takes effect the next frame, because this
    /// frame's offset is already built.
    /// </summary>
    private float distance = 0;
    private Vector3 rotationEulers;
    private Quaternion currentRotVelocity;
    private float timeSinceMoved = 0;
    private float timeSinceMouseDeltaMoved = 0;
    
    private const float InitialTimeOverride = 0.1f;
    private float time;
    private HawkTransformSync transformSync;
    private Vector3 previousPosition;

    protected override void Awake()
    {
        base.Awake();
        
        distance = defaultDistance;
        
        // The action ids are looked up once here and then polled each frame through
        // camera.GetButton.
        rewired_LookLeft = Rewired.ReInput.mapping.GetActionId("VehicleLookLeft");
        rewired_LookRight = Rewired.ReInput.mapping.GetActionId("VehicleLookRight");
    }

    public override void OnFocus(GameplayCamera camera)
    {
        base.OnFocus(camera);

        if (bCameraForwardOnSet)
        {
            // Starts 20 degrees up from level, above and behind the raised target, at the
            // vehicle's current yaw.
            rotationEulers.x = FocusVehicleRotationAxisLerp;
            rotationEulers.y = transform.rotation.eulerAngles.y;
        }

        if (bCameraSmoothOnSet && gameplayCamera)
        {
            gameplayCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
        
        transformSync = gameObject.GetComponentElseParent<HawkTransformSync>();
        time = Time.time;
    }

    private int rewired_LookLeft;
    private int rewired_LookRight;
    
    //The camera can still be inside the walls depending on the vehicle.
    public override void UpdateCamera(GameplayCamera camera)
    {
        //Should never happen
        if (!transformSync || transformSync.HasRecievedInitialWithDelay() == false && (Time.time - time) <= InitialTimeOverride)
        {
            // && binds tighter than ||, so the frame is skipped when there is no sync component,
            // or when the first state has not arrived and no more than 0.1 s have passed since
            // OnFocus.
            return;
        }

        float lookHorizontal = camera.GetAxisDeltaX() * 5.0f;
        float lookVertical = camera.GetAxisDeltaY() * 5.0f;

        bool lookleft = camera.GetButton(rewired_LookLeft);
        bool lookright = camera.GetButton(rewired_LookRight);

        Vector3 currentPosition = transformSync.transform.position;

        if(Mathf.Abs(lookVertical) > 0.05f || Mathf.Abs(lookHorizontal) >= 0.05f)
        {
            timeSinceMouseDeltaMoved = Time.time;
        }

        // previousPosition is zero before the first update, so that frame normally registers as
        // movement.
        Vector3 deltaPos = currentPosition - previousPosition;

        // Movement means more than 0.1 units this frame (6 units per second at 60 frames per
        // second) or travel backward against the vehicle's forward axis with a dot at or below
        // -0.7. It also clears the look stamp, leaving only the 1 s movement timer to hold back
        // re-centring.
        if (deltaPos.magnitude > 0.1f ||(Vector3.Dot(transformSync.transform.forward, deltaPos.normalized) <= -0.7f))
        {
            timeSinceMoved = Time.time;
            timeSinceMouseDeltaMoved = 0.0f;
        }

        previousPosition = currentPosition;

        //AUTO, FORWARD REGARDLESS
        if (((Time.time - timeSinceMoved) >= FocusVehicleRotationVelocityTime) && ((Time.time - timeSinceMouseDeltaMoved) >= FocusVehicleRotationTime) && bCameraLockSystem)
        {
            // Eases yaw toward the vehicle heading with t of 20 times the frame time, about 0.33
            // at 60 frames per second, ignoring horizontal input.
            rotationEulers.y = Mathf.LerpAngle(rotationEulers.y, transform.rotation.eulerAngles.y, Time.deltaTime * FocusVehicleRotationAxisLerp);
        }
        else //MANUAL
        {
            rotationEulers.y += lookHorizontal;
        }

        rotationEulers.x = Mathf.Clamp(rotationEulers.x - lookVertical, -XRotationClamp, XRotationClamp);
        rotationEulers.y = HawkMathUtils.Clamp0360(rotationEulers.y);

        // Pitch is read once here and shared by every placement branch below.
        float x = rotationEulers.x;

        if (lookleft || lookright)
        {
            // While either look button is held, the yaw snaps to the vehicle heading every frame,
            // so manual yaw and re-centring progress are overwritten.
            rotationEulers.y = transform.rotation.eulerAngles.y;
        }

        //Camera position and rotation
        Quaternion intermediateRot = Quaternion.AngleAxis(x, Vector3.right);


        Vector3 target = this.transform.position + (Vector3.up * defaultTargetHeight);
        Vector3 localOffset = Vector3.forward * distance;
        Vector3 position;
        Quaternion rot;
        
        if (lookleft && lookright)
        {
            // With both buttons, the yaw is turned 180 degrees and the radius stretched by 1.5,
            // for example 15 units at the default 10, so the camera sits in front looking back.
            Quaternion rotation = Quaternion.AngleAxis(rotationEulers.y + 180.0f, Vector3.up);

            position = target - rotation * (intermediateRot * (localOffset * 1.5f));
        }
        else if (lookleft)
        {
            Quaternion rotation = Quaternion.AngleAxis(rotationEulers.y, Vector3.up);
            // The offset is negated and turned a quarter turn about the vehicle's own up axis (-90
            // here, +90 for the right button), moving the camera to one side of the target instead
            // of behind it.
            Quaternion leftRotation = Quaternion.AngleAxis(-90, this.transform.up);

            position = target - rotation * (intermediateRot * (leftRotation * -localOffset));
        }
        else if (lookright)
        {
            Quaternion rotation = Quaternion.AngleAxis(rotationEulers.y, Vector3.up);
            Quaternion rightRotation = Quaternion.AngleAxis(90, this.transform.up);

            position = target - rotation * (intermediateRot * (rightRotation * -localOffset));
        }
        else
        {
            Quaternion rotation = Quaternion.AngleAxis(rotationEulers.y, Vector3.up);

            position = target - rotation * (intermediateRot * localOffset);
        }

        // Aim is taken from the position before collision handling, so a collision shift does not
        // turn the camera off the target.
        rot = Quaternion.LookRotation(target - position, Vector3.up);

        // Collision starts from the raised target point; a hit eases the radius toward the hit
        // distance clamped to 1..defaultDistance, otherwise it returns toward defaultDistance at
        // up to 10 units per second.
        if (HandleCollision(camera, target, out float distanceCollision, ref position, true))
        {
            float goToZoom = Mathf.Clamp(distanceCollision, 1, defaultDistance);
            distance = Mathf.Lerp(distance, goToZoom, Time.deltaTime * Lerp);
        }
        else
        {
            distance = Mathf.MoveTowards(distance, defaultDistance, Time.deltaTime * Lerp);
        }

        // Position lerps at 10 times the frame time and rotation smooths over 0.125 s, so side and
        // rear views are eased into rather than cut to.
        camera.transform.position = Vector3.Lerp(camera.transform.position, position, Lerp * Time.deltaTime);
        camera.transform.rotation = camera.transform.rotation.SmoothDamp(rot, ref currentRotVelocity, SmoothTime, Time.deltaTime);
    }

    public void SetUseLockSystem(bool bCameraLockSystem)
    {
        this.bCameraLockSystem = bCameraLockSystem;
    }
    
    public Vector3 GetRotationEulers()
    {
        return rotationEulers;
    }

    public void SetRotationEulers(Vector3 rotationEulers)
    {
        this.rotationEulers = rotationEulers;
    }
}
