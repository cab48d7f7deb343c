/*
 * Drives a third-person orbit camera around this object. Each frame, UpdateCamera turns look input
 * and the followed object's motion into a yaw and a pitch. It then places the camera at the orbit
 * radius behind a point raised above the object and eases the real camera toward that pose.
 * OnFocus seeds the angles and finds the HawkTransformSync whose transform is watched for motion,
 * so it must run before UpdateCamera can do anything. When motion and look input go quiet, the yaw
 * swings back behind the object unless the lock system is off; collisions pull the radius in, and
 * it grows back once clear.
 */
using UnityEngine;
using HawkNetworking;

public class CameraFocusFrog : CameraFocus
{
    /// <summary>
    /// Orbit radius the camera returns to when nothing blocks it, and also the upper bound for
    /// collision zoom.
    /// </summary>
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
    /// Current orbit radius, set to defaultDistance in Awake. The offset is built before
    /// HandleCollision runs, so a radius change made by collision shows up on the following frame.
    /// </summary>
    private float distance = 0;
    private Vector3 rotationEulers;
    private Quaternion currentRotVelocity;
    /// <summary>
    /// Time.time stamps read by the auto re-centre test; a value of zero reads as long ago.
    /// </summary>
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
    }

    public override void OnFocus(GameplayCamera camera)
    {
        base.OnFocus(camera);

        if (bCameraForwardOnSet)
        {
            // Starts with a pitch of 20 degrees, which puts the camera above and behind the raised
            // target looking down, and with the yaw the object faces right now.
            rotationEulers.x = FocusVehicleRotationAxisLerp;
            rotationEulers.y = transform.rotation.eulerAngles.y;
        }

        if (bCameraSmoothOnSet && gameplayCamera)
        {
            gameplayCamera.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
        
        transformSync = gameObject.GetComponentElseParent<HawkTransformSync>();
        // Start of the short grace window tested at the top of UpdateCamera.
        time = Time.time;
    }

    //The camera can still be inside the walls depending on the vehicle.
    public override void UpdateCamera(GameplayCamera camera)
    {
        //Should never happen
        if (!transformSync || transformSync.HasRecievedInitialWithDelay() == false && (Time.time - time) <= InitialTimeOverride)
        {
            // Because && binds tighter than ||, the frame is skipped in two cases: there is no
            // sync component, or the sync has not yet received its first state and no more than
            // 0.1 s have passed since OnFocus. After that window the camera runs either way.
            return;
        }

        // Look deltas are scaled by 5 to give the degrees applied this frame.
        float lookHorizontal = camera.GetAxisDeltaX() * 5.0f;
        float lookVertical = camera.GetAxisDeltaY() * 5.0f;

        Vector3 currentPosition = transformSync.transform.position;

        if(Mathf.Abs(lookVertical) > 0.05f || Mathf.Abs(lookHorizontal) >= 0.05f)
        {
            timeSinceMouseDeltaMoved = Time.time;
        }

        // previousPosition is zero until the first update, so that frame sees a large delta and
        // counts as movement.
        Vector3 deltaPos = currentPosition - previousPosition;

        // Counts as movement when the object travels more than 0.1 units this frame (above 6 units
        // per second at 60 frames per second) or moves backward against its forward axis with a
        // dot at or below -0.7. A zero delta normalizes to zero and fails the second test.
        // Movement also clears the look stamp, so afterwards only the 1 s movement timer holds
        // back re-centring.
        if (deltaPos.magnitude > 0.1f ||(Vector3.Dot(transformSync.transform.forward, deltaPos.normalized) <= -0.7f))
        {
            timeSinceMoved = Time.time;
            timeSinceMouseDeltaMoved = 0.0f;
        }

        previousPosition = currentPosition;

        //AUTO, FORWARD REGARDLESS
        if (((Time.time - timeSinceMoved) >= FocusVehicleRotationVelocityTime) && ((Time.time - timeSinceMouseDeltaMoved) >= FocusVehicleRotationTime) && bCameraLockSystem)
        {
            // Eases yaw toward the object's facing with t of 20 times the frame time, about 0.33
            // at 60 frames per second; horizontal look input is ignored on this path.
            rotationEulers.y = Mathf.LerpAngle(rotationEulers.y, transform.rotation.eulerAngles.y, Time.deltaTime * FocusVehicleRotationAxisLerp);
        }
        else //MANUAL
        {
            rotationEulers.y += lookHorizontal;
        }

        // Pitch is held within plus or minus 85 degrees so the orbit never flips over the top.
        rotationEulers.x = Mathf.Clamp(rotationEulers.x - lookVertical, -XRotationClamp, XRotationClamp);
        rotationEulers.y = HawkMathUtils.Clamp0360(rotationEulers.y);

        //Camera position and rotation
        Quaternion intermediateRot = Quaternion.AngleAxis(rotationEulers.x, Vector3.right);
        Vector3 target = this.transform.position + (Vector3.up * defaultTargetHeight);
        Vector3 localOffset = Vector3.forward * distance;

        Quaternion rotation = Quaternion.AngleAxis(rotationEulers.y, Vector3.up);
        // The forward offset is turned by pitch, then by yaw, and subtracted from the target,
        // which puts the camera behind the target along its view direction.
        Vector3 position = target - rotation * (intermediateRot * localOffset);

        // The look direction comes from the position before collision handling, so a collision
        // moves the camera without turning it away from the target.
        Quaternion rot = Quaternion.LookRotation(target - position, Vector3.up);
        
        // HandleCollision gets the object's pivot, not the raised target. On a hit, the radius
        // eases toward the hit distance clamped to 1..defaultDistance; otherwise it moves back
        // toward defaultDistance by at most 10 units per second.
        if (HandleCollision(camera, transform.position, out float distanceCollision, ref position, true))
        {
            float goToZoom = Mathf.Clamp(distanceCollision, 1, defaultDistance);
            distance = Mathf.Lerp(distance, goToZoom, Time.deltaTime * Lerp);
        }
        else
        {
            distance = Mathf.MoveTowards(distance, defaultDistance, Time.deltaTime * Lerp);
        }

        // Position follows with a lerp factor of 10 times the frame time and rotation with
        // SmoothDamp over 0.125 s, so the camera trails its goal instead of snapping to it.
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

    /// <summary>
    /// Replaces both angles as given; UpdateCamera clamps the pitch and wraps the yaw the next time
    /// it runs.
    /// </summary>
    public void SetRotationEulers(Vector3 rotationEulers)
    {
        this.rotationEulers = rotationEulers;
    }
}
