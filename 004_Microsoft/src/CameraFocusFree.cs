/*
 * Flies the player's gameplay camera freely from input. Look deltas rotate it, and the FreeCamera
 * axes move it in its own local space, with a boost button. Optionally the position is tethered
 * within lockDistance of the player's transform. Each frame, the new position is checked with a
 * short sphere cast from the old one and, when locking, with a line from the player before it is
 * applied.
 */
using ModWobblyLife;
using UnityEngine;
using HawkNetworking;

public class CameraFocusFree : CameraFocus
{
    private const float FC_MovementSpeed = 5.0f;
	private const float FC_UpMovementSpeed = 5.0f;
	/// <summary>
	/// Boost triples both the horizontal and the vertical speed.
	/// </summary>
	private const float FC_BoostMultipler = 3.0f;

    [SerializeField]
    private float lockDistance = 10.0f;
    [SerializeField] private bool bLockDistanceEnabled;

    public override void UpdateCamera(GameplayCamera camera)
    {
        PlayerController playerController = camera.GetPlayerController();
        if (!playerController)
        {
            return;
        }
        
        Transform playerTransform = playerController.GetPlayerTransform();
        if (!playerTransform)
        {
            return;
        }

        float axisX = camera.GetAxisDeltaX() * RotationSpeed;
		float axisY = camera.GetAxisDeltaY() * RotationSpeed;
        float axisForward = camera.GetAxisNonRelative("FreeCameraForward");
        float axisSideward = camera.GetAxisNonRelative("FreeCameraSideward");

        // Up minus down, so holding both cancels out.
        float axisUp = camera.GetAxisNonRelative("FreeCameraUp") - camera.GetAxisNonRelative("FreeCameraDown");
        bool bBoosting = camera.GetButton("FreeCameraBoost");

        Vector3 movement = Vector3.zero;
        movement.x = axisSideward * FC_MovementSpeed;
        movement.z = axisForward * FC_MovementSpeed;
        movement.y = axisUp * FC_UpMovementSpeed;
        if (bBoosting)
        {
            movement *= FC_BoostMultipler;
        }
        
        Vector3 origCamPosition = camera.transform.position;
        Vector3 translatedPosition = camera.transform.position;
        // TransformVector turns the local movement into world space using the camera's current
        // rotation. Full forward with boost is 15 units per second, or 0.25 units per frame at 60
        // fps.
        Vector3 translatedPositionDeltaTime = camera.transform.TransformVector(movement) * Time.deltaTime;
        translatedPosition += translatedPositionDeltaTime;
        
        float distanceToPlayer = Vector3.Distance(translatedPosition, playerTransform.position);
        // With lockDistance 10, a step that ends 12 units away is pulled back onto the 10-unit
        // sphere around the player.
        if (bLockDistanceEnabled && distanceToPlayer > lockDistance)
        {
            Vector3 normalToPlayer = (translatedPosition - playerTransform.position).normalized;
            translatedPosition = playerTransform.position + (normalToPlayer * lockDistance);
            // Beyond 1.5 times the limit (15 units for 10), the camera snaps to the player's
            // position and the collision test starts from there too.
            if (distanceToPlayer > lockDistance * 1.5f)
            {
                translatedPosition = playerTransform.position;
                origCamPosition = playerTransform.position;
            }
        }
        
        // Rotate works in local space by default. The euler fix-up below clamps pitch to ±85
        // degrees and removes the roll that the two rotations can introduce.
        camera.transform.Rotate(Vector3.up, axisX);
		camera.transform.Rotate(Vector3.right, -axisY);
		Vector3 euler = camera.transform.eulerAngles;
		euler.x = HawkMathUtils.ClampAngle(euler.x, -85.0f, 85f);
		euler.z = 0.0f;
		camera.transform.eulerAngles = euler;
		if (HandleCollision(camera, origCamPosition, out _, ref translatedPosition))
		{
		    if (bLockDistanceEnabled)
		    {
		        int layerMask = (int)camera.GetCollisionLayerMask();
		        // A line from the player to the corrected position catches walls between them,
		        // because the sphere cast only checks near the camera.
		        if (Physics.Linecast(playerTransform.position, translatedPosition, out RaycastHit hitInfo, layerMask, QueryTriggerInteraction.Ignore))
		        {
		            // Prevent from accidently going into the wall using lockDistance
		            translatedPosition = hitInfo.point + (hitInfo.normal * 0.51f);
		        }
		    }
		}
		camera.transform.position = translatedPosition;
    }

    /// <summary>
    /// Replaces the base near-plane test with one sphere cast of radius 0.5 that reaches 0.5 units
    /// from targetPosition toward targetCamPosition. On a hit, the result sits 0.51 units off the
    /// surface.
    /// </summary>
    protected override bool HandleCollision(GameplayCamera camera, Vector3 targetPosition, out float distance, ref Vector3 targetCamPosition, bool bIgnoreGameObjectLayer = false)
    {
        int layerMask = (int)camera.GetCollisionLayerMask();
        Vector3 direction = (targetCamPosition - targetPosition).normalized;
        // Debug.DrawLine is only visible in the editor's Scene view.
        Debug.DrawLine(targetPosition, targetPosition + direction);
        if (Physics.SphereCast(targetPosition, 0.5f, direction, out RaycastHit hit, 0.5f, layerMask, QueryTriggerInteraction.Ignore))
        {            
            Vector3 extraOffset = hit.normal * 0.51f;
            Vector3 finalPos = hit.point + extraOffset;
            distance = hit.distance;
            targetCamPosition = finalPos;
            return true;
        }
        distance = 0.0f;
        return false;
    }

    public void SetLockDistanceEnabled(bool bLockDistanceEnabled)
    {
        this.bLockDistanceEnabled = bLockDistanceEnabled;
    }

    public void SetLockDistance(float lockDistance)
    {
        this.lockDistance = lockDistance;
    }
}
