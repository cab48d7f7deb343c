/*
 * Spins this object about its local Z axis at speed degrees per second, and reverses the direction
 * when bClockwise is off.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class UIRotate : MonoBehaviour
{
    [SerializeField]
    private bool bClockwise = true;

    [SerializeField]
    private float speed = 1.0f;

    private void Update()
    {
        if (bClockwise)
        {
            // Example: a speed of 90 gives a quarter turn each second.
            transform.rotation *= Quaternion.AngleAxis(speed * Time.deltaTime, Vector3.forward);
        }
        else
        {
            transform.rotation *= Quaternion.AngleAxis(-speed * Time.deltaTime, Vector3.forward);
        }
    }
}
