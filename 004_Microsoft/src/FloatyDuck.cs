/*
 * Every 0.1 seconds, enables the player collider object only while the duck is tipped less than
 * about 60 degrees from upright, which is a dot product of at least 0.5.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class FloatyDuck : MonoBehaviour
{
    [SerializeField] GameObject playerColliderGameObject;

    float time;

    private void Update()
    {
        if (Time.time - time >= 0.1f)
        {
            time = Time.time;

            if (playerColliderGameObject)
            {
                float v = Vector3.Dot(Vector3.up, transform.up);
                playerColliderGameObject.SetActive(v >= 0.5);
            }
        }
    }
}
