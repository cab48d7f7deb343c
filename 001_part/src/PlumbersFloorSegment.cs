/*
 * Places each floor segment's platform at a random horizontal offset on creation and reports the
 * segment's combined renderer bounds. The bounds are computed once and cached, and the world uses
 * them to stack and trigger segments.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlumbersFloorSegment : MonoBehaviour
{
    /// <summary>
    /// One list is shared by all segments so a bounds query allocates nothing; it is cleared before
    /// each fill.
    /// </summary>
    private static List<Renderer> StaticRenderersCache;

    [SerializeField]
    private float floorMinX = -6.12f;

    [SerializeField]
    private float floorMaxX = 6.12f;
    
    [SerializeField]
    private Transform floorTransform;

    private Bounds bounds;
    private bool bCalculatedBounds = false;

    private void Awake()
    {
        if (floorTransform)
        {
            // Random floor position
            Random.InitState(System.DateTime.Now.Millisecond);
            
            Vector3 floorPos = floorTransform.localPosition;
            floorPos.x = Random.Range(floorMinX, floorMaxX);
            floorTransform.localPosition = floorPos;
        }
    }

    public Bounds GetBounds()
    {
        // Bounds are computed on the first call only, so later moves of child renderers are not
        // reflected. With no renderers, default zero bounds are cached and returned.
        if (!bCalculatedBounds)
        {
            if (StaticRenderersCache == null)
            {
                StaticRenderersCache = new List<Renderer>();
            }
            StaticRenderersCache.Clear();
            GetComponentsInChildren<Renderer>(StaticRenderersCache);
            if (StaticRenderersCache.Count > 0)
            {
                // Starting from the first renderer's box keeps the world origin out of the union,
                // as encapsulating into a default Bounds would pull it in.
                bounds = new Bounds(StaticRenderersCache[0].bounds.center, StaticRenderersCache[0].bounds.size);
                for (int i = 1; i < StaticRenderersCache.Count; i++)
                {
                    bounds.Encapsulate(StaticRenderersCache[i].bounds);
                }
            }
            bCalculatedBounds = true;
        }
        return bounds;
    }

}
