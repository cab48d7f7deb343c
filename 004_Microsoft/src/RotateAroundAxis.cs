/*
 * Spins the object about a fixed axis at speed degrees per second, accumulating the angle.
 */
using UnityEngine;

public class RotateAroundAxis : MonoBehaviour
{
    [SerializeField]
    private Vector3 axis = Vector3.up;

    [SerializeField]
    private float speed = 1.0f;

    private float angle = 0.0f;

    private void Update()
    {
        angle += Time.deltaTime * speed;
        // Overwrites the world rotation, so any starting rotation is replaced.
        transform.rotation = Quaternion.AngleAxis(angle, axis);
    }
}
