/*
 * Makes the camera follow a target in the XY plane while keeping its own depth.
 */
using UnityEngine;

public class PlumbersCamera : MonoBehaviour
{

    private Transform target;

    private void Update()
    {
        if (target)
        {
            Vector3 cameraPos = transform.position;
            float z = cameraPos.z;
            // Each frame closes a deltaTime fraction of the gap, so the camera slows as it nears
            // the target. Converting to Vector2 drops z, which the next line restores.
            cameraPos = Vector2.Lerp(cameraPos, target.position, Time.deltaTime);
            cameraPos.z = z;
            transform.position = cameraPos;
        }
    }

    public void SetTarget(Transform target)
    {
        this.target = target;
    }
}
