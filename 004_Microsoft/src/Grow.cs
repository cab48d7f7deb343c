/*
 * Scales the object uniformly from startScale to endScale over time seconds, counted from Awake or
 * from the latest Set call, then removes this component and leaves the final scale in place.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class Grow : MonoBehaviour
{
    [SerializeField]
    private float startScale;
    [SerializeField]
    private float endScale = 1f;
    [SerializeField]
    private float time = 1.0f;

    private float timeSince;
    private void Awake()
    {
        timeSince = Time.time;
    }
    
    private void Update()
    {
        // For example, with time 2 and 1 second elapsed, delta is 0.5 and the scale is halfway;
        // Vector3.Lerp clamps delta at 1, so the scale never goes past endScale.
        float delta = (Time.time - timeSince) / time;
        transform.localScale = Vector3.Lerp(Vector3.one * startScale, Vector3.one * endScale, delta);

        if (delta >= 1.0f)
        {
            // Destroy(this) removes only this component, not the GameObject.
            Destroy(this);
        }
    }

    public void Set(float startScale, float endScale, float time)
    {
        this.startScale = startScale;
        this.endScale = endScale;
        this.time = time;
        timeSince = Time.time;
        // A lerp at 0 is exactly startScale, so the restart shows no jump from a stale scale.
        transform.localScale = Vector3.Lerp(Vector3.one * startScale, Vector3.one * endScale, 0.0f); 
    }

    
    
}
