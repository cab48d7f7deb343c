/*
 * Keeps the enabled OcclusionComponents in a list and, each frame, runs CalculateOcclusion on
 * IteratorNum of them in round-robin order. This spreads the raycast jobs across frames.
 */
using System.Collections.Generic;
using HawkNetworking;

/// <summary>
/// Handbrake until we figure out our multi threading/job system approach
/// </summary>
[UnitySingletonAttribute(UnitySingletonAttribute.Type.Scene, true, "", false, true)]
public class OcclusionManager : UnitySingleton<OcclusionManager>
{
    /// <summary>
    /// With one component per frame, and each component alternating between scheduling and
    /// completing, a list of N components gives each one a fresh result every 2N frames.
    /// </summary>
    private const int IteratorNum = 1;

    private int currentIndex = 0;
    
    private List<OcclusionComponent> occlusions = new List<OcclusionComponent>();

    public void Assign(OcclusionComponent occlusion)
    {
        occlusions.Add(occlusion);
    }
    
    public void Unassign(OcclusionComponent occlusion)
    {
        occlusions.RemoveSwapBack(occlusion);
    }

    private void Update()
    {
        if (occlusions.Count == 0)
        {
            return;
        }

        int startIndex = currentIndex;
        
        for (int i = 0; i < IteratorNum; ++i)
        {
            // Wraps to the front. This also catches a cursor left past the end after components
            // were removed.
            if (currentIndex >= occlusions.Count)
            {
                currentIndex = 0;
            }
            
            occlusions[currentIndex].CalculateOcclusion();
            ++currentIndex;

            // Stops once the cursor returns to where it began, so no component is run twice in one
            // Update.
            if (startIndex == currentIndex)
            {
                break;
            }
        }
    }
}
