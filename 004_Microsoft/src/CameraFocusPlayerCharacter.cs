/*
 * Keeps its own yaw and pitch and turns them each frame by the camera's look deltas. It places an
 * orbit point a set distance behind a spot above the target, shortens that distance when the
 * collision check hits, and then eases the camera there. Position follows through a lerp scaled by
 * lerpMul, and rotation through SmoothDamp. OnFocus and SetRotationAxis reset the angles and
 * restart a short initialising window.
 */
using UnityEngine;
using HawkNetworking;

/// <summary>
/// Default third-person focus of a player character: orbits the character's body with the look
/// axes and eases towards it; areas may change how quickly it follows.
/// </summary>
public class CameraFocusPlayerCharacter : CameraFocus
{
    [SerializeField] private float defaultDistance = 6.0f;
    [SerializeField] private float defaultTargetHeight = 1.0f;
    [SerializeField] private float defaultLerpMul = 1.0f;

    /// <summary>
    /// Pitch stays within ±85 degrees, so the look direction never becomes parallel to the up
    /// vector passed to LookRotation.
    /// </summary>
    private const float XRotationClamp = 85.0f;
    private const float SmoothTime = 0.125f;
    private const float Lerp = 10.0f;
    private const float InitialisingTime = 0.2f;

    private float distance;
    private float lerpMul;
    private Vector3 rotationEulers;
    private Quaternion currentRotVelocity;
    private float focusTime;
    private PlayerCharacter playerCharacter;

    protected override void Awake()
    {
        base.Awake();

        distance = defaultDistance;
        lerpMul = defaultLerpMul;
        playerCharacter = GetComponent<PlayerCharacter>();
    }

    public override void OnFocus(GameplayCamera camera)
    {
        base.OnFocus(camera);

        // The yaw starts at the target's facing, so a new focus begins behind the character; the
        // pitch keeps its previous value.
        rotationEulers.y = GetTargetTransform().rotation.eulerAngles.y;
        focusTime = Time.time;
    }

    public override void UpdateCamera(GameplayCamera camera)
    {
        // Axis deltas are scaled by 5 into degrees; for example, a delta of 2 turns the camera 10
        // degrees this frame.
        float lookHorizontal = camera.GetAxisDeltaX() * 5.0f;
        float lookVertical = camera.GetAxisDeltaY() * 5.0f;

        rotationEulers.y = HawkMathUtils.Clamp0360(rotationEulers.y + lookHorizontal);
        // Subtracting means a positive vertical delta lowers the pitch: at x = 80 with a delta of
        // 2, the pitch becomes 70.
        rotationEulers.x = Mathf.Clamp(rotationEulers.x - lookVertical, -XRotationClamp, XRotationClamp);

        Transform targetTransform = GetTargetTransform();
        Vector3 target = targetTransform.position + (Vector3.up * defaultTargetHeight);
        Quaternion rotation = Quaternion.AngleAxis(rotationEulers.y, Vector3.up) * Quaternion.AngleAxis(rotationEulers.x, Vector3.right);
        // With yaw 0, pitch 0 and distance 6, the position is 6 units along -Z from the target
        // point.
        Vector3 position = target - rotation * (Vector3.forward * distance);

        // On a hit the distance lerps towards the hit distance, clamped to the range 1 to
        // defaultDistance. With no hit it steps back out at up to 10 units per second.
        if (HandleCollision(camera, target, out float distanceCollision, ref position))
        {
            distance = Mathf.Lerp(distance, Mathf.Clamp(distanceCollision, 1, defaultDistance), Time.deltaTime * Lerp);
        }
        else
        {
            distance = Mathf.MoveTowards(distance, defaultDistance, Time.deltaTime * Lerp);
        }

        Quaternion rot = Quaternion.LookRotation(target - position, Vector3.up);

        // The blend factor is clamped to 1; at lerpMul 1 and 60 fps, about 0.17 of the gap closes
        // each frame.
        camera.transform.position = Vector3.Lerp(camera.transform.position, position, Mathf.Clamp01(Lerp * lerpMul * Time.deltaTime));
        camera.transform.rotation = camera.transform.rotation.SmoothDamp(rot, ref currentRotVelocity, SmoothTime, Time.deltaTime);
    }

    private Transform GetTargetTransform()
    {
        // Falls back to this object's transform while the character has no body.
        if (playerCharacter && playerCharacter.GetPlayerBody())
        {
            return playerCharacter.GetPlayerTransform();
        }
        return transform;
    }

    /// <summary>
    /// True just after focusing, while the camera's angles are not yet the player's own.
    /// </summary>
    public bool IsInitialising()
    {
        return Time.time - focusTime < InitialisingTime;
    }

    public Vector3 GetRotationEulers()
    {
        return rotationEulers;
    }

    /// <summary>
    /// Turns the camera to the given angles, e.g. when the server sets the character's rotation.
    /// </summary>
    public void SetRotationAxis(Vector3 rotationEulers)
    {
        this.rotationEulers = rotationEulers;
        // Resetting focusTime makes IsInitialising true again for the next 0.2 seconds.
        focusTime = Time.time;
    }

    public void SetLerpMul(float lerpMul)
    {
        this.lerpMul = lerpMul;
    }

    public void ResetLerpMul()
    {
        lerpMul = defaultLerpMul;
    }
}
