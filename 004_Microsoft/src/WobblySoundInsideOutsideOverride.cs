using UnityEngine;

/// <summary>
/// This class is used to override either all sounds to always play as inside or outside, overriding auto detection
/// </summary>
[DisallowMultipleComponent]
public class WobblySoundInsideOutsideOverride : MonoBehaviour
{
    /// <summary>
    /// Chooses whether the emitters covered by this override are treated as inside or outside,
    /// replacing automatic detection.
    /// </summary>
    public enum InsideOutsideMode
    {
        Inside,
        Outside
    }
    
    [SerializeField]
    private InsideOutsideMode mode;

    /// <summary>
    /// Reset runs when the component is added or reset in the editor, so the Audio layer is applied
    /// at authoring time rather than at runtime.
    /// </summary>
    private void Reset()
    {
        // put it on the "audio" layer so it doesn't interfere with the logic checks
        gameObject.layer = LayerMask.NameToLayer("Audio");
    }
    
    /// <summary>
    /// Gets whether audio emitters should be inside or outside
    /// </summary>
    public bool IsInside()
    {
        return mode == InsideOutsideMode.Inside;
    }
}
