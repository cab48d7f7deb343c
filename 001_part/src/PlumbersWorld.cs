/*
 * Builds an endless vertical stack of random floor segments above the player. Once a player is
 * set, Update spawns a first segment, then adds another whenever the player comes within two
 * segment heights below the last segment's center. NextFloor stacks each new segment above the
 * previous one and stores it in a ten-slot ring buffer, destroying the segment it replaces.
 * SetPlayerTransform clears the buffer so a round starts fresh.
 */
using UnityEngine;

public class PlumbersWorld : MonoBehaviour
{

    [SerializeField]
    private PlumbersFloorSegment[] floorSegmentPrefabs;

    private PlumbersFloorSegment previousSegment;

    private Transform playerTransform;

    private int floorBufferIndex;

    /// <summary>
    /// The ring buffer of live segments holds at most ten; the eleventh segment replaces the first.
    /// </summary>
    private PlumbersFloorSegment[] floorsBuffer = new PlumbersFloorSegment[10];

    private void Update()
    {
        if (playerTransform)
        {
            if (!previousSegment)
            {
                NextFloor();
                
                // Returns so the new segment's bounds are first checked on the next frame.
                return;
            }
            
            Bounds bounds = previousSegment.GetBounds();
            // Example: the last segment has center y 20 and height 4, so 20 - 8 = 12, and a player
            // at y 12 or higher triggers one new segment this frame.
            if (playerTransform.transform.position.y >= bounds.center.y - bounds.size.y * 2.0f)
            {
                NextFloor();
            }
        }
    }

    private void NextFloor()
    {
        int index = Random.Range(0, floorSegmentPrefabs.Length);
        PlumbersFloorSegment floorSegmentPrefab = floorSegmentPrefabs[index];
        if (floorSegmentPrefab)
        {
            PlumbersFloorSegment floorSegmentInst = Instantiate(floorSegmentPrefab, Vector3.zero, Quaternion.identity, transform);
            if (floorSegmentInst)
            {
                if (previousSegment)
                {
                    Bounds prevBounds = previousSegment.GetBounds();
                    // The offset is the previous segment's render height measured from its pivot.
                    // The first segment after a clear stays at the world origin.
                    floorSegmentInst.transform.position = previousSegment.transform.position + new Vector3(0, prevBounds.size.y, 0);
                }

                // Wrapping before use keeps the slot in 0 to 9, even though the post-increment
                // below can leave it at 10.
                floorBufferIndex %= floorsBuffer.Length;
                if (floorsBuffer[floorBufferIndex])
                {
                    Destroy(floorsBuffer[floorBufferIndex].gameObject);
                }
                floorsBuffer[floorBufferIndex++] = floorSegmentInst;
                
                previousSegment = floorSegmentInst;
            }
        }
    }

    public void SetPlayerTransform(Transform playerTransform)
    {
        this.playerTransform = playerTransform;
        ClearWorld();
    }

    private void ClearWorld()
    {
        for (int i = 0; i < floorsBuffer.Length; i++) 
        {
            if (floorsBuffer[i])
            {
                Destroy(floorsBuffer[i].gameObject);
            }
        }
        // Clearing previousSegment makes Update spawn a new first segment next frame.
        // floorBufferIndex is not reset, so filling resumes at its current slot.
        previousSegment = null;
    }
    
}
