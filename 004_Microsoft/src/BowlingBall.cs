using UnityEngine;

/// <summary>
/// A ball the bowling lanes push along; it hands them its rigidbody.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class BowlingBall : MonoBehaviour
{
    private Rigidbody rigidbody;

    private void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
    }

    public Rigidbody GetRigidbody()
    {
        if (!rigidbody)
        {
            rigidbody = GetComponent<Rigidbody>();
        }
        return rigidbody;
    }
}
