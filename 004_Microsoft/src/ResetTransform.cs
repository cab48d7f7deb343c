/*
 * Records the object's starting position and rotation and can restore them on demand.
 * UpdateCheckDirty samples at most once per CHECK_DIRTY_INTERVAL seconds and marks the object
 * dirty once it has moved or turned by DIRTY_TOLERANCE. ResetTransformToOrignal clears that flag
 * and restarts the interval, while SetTransformOrignal replaces the stored pose without moving the
 * object.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ResetTransform : MonoBehaviour
{
    /// <summary>
    /// Used both as a distance in units and as an angle in degrees.
    /// </summary>
    private const float DIRTY_TOLERANCE = 1.5f;
    private const float CHECK_DIRTY_INTERVAL = 1.0f;
    
    private Vector3 orignalPosition;
    private Quaternion orignalRotation;
    
    private float dirtyTime;
    private bool bIsDirty;

    void Start()
    {
        orignalPosition = transform.position;
        orignalRotation = transform.rotation;
    }

    private void Update()
    { }

    private void UpdateCheckDirty()
    {
        // Once dirty, no further checks run until ResetTransformToOrignal clears the flag.
        if (bIsDirty)
            return;

        // Example: with dirtyTime 10.0, a call at 10.6 does nothing, and a call at 11.0 samples
        // the pose and sets dirtyTime to 11.0.
        if (Time.time - dirtyTime >= CHECK_DIRTY_INTERVAL)
        {
            dirtyTime = Time.time;
            if (!bIsDirty)
            {
                if (Vector3.Distance(transform.position, orignalPosition) >= DIRTY_TOLERANCE)
                {
                    bIsDirty = true;
                }
            }

            if (!bIsDirty)
            {
                if (Quaternion.Angle(transform.rotation, orignalRotation) >= DIRTY_TOLERANCE)
                {
                    bIsDirty = true;
                }
            }
        }
    }

    public void ResetTransformToOrignal()
    {
        transform.SetPositionAndRotation(orignalPosition, orignalRotation);
        bIsDirty = false;
        dirtyTime = Time.time;
    }

    public void SetTransformOrignal(Vector3 position, Quaternion rotation)
    {
        orignalPosition = position;
        orignalRotation = rotation;
    }

    public Vector3 GetOrignalPosition()
    {
        return orignalPosition;
    }
    
    public Quaternion GetOrignalRotation()
    {
        return orignalRotation;
    }
}
