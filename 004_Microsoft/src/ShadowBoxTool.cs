/*
 * Edit-time helper that, on every gizmo draw, finds each renderer whose bounds lie wholly inside
 * the attached BoxBounds and whose shadow casting mode differs from the chosen one, then draws its
 * mesh in a random color and counts it. In play mode, Awake logs an error naming the object.
 */
using UnityEngine;
using System;
using HawkNetworking;

[RequireComponent(typeof(BoxBounds))]
[ExecuteInEditMode]
[ExecuteAlways]
public class ShadowBoxTool : MonoBehaviour
{
    [SerializeField]
    private UnityEngine.Rendering.ShadowCastingMode shadowCastingMode;

    /// <summary>
    /// Read-only in the inspector, and reset and recounted on each gizmo draw.
    /// </summary>
    [SerializeField,HawkReadOnly]
    private int detectedObjectCount;

    private BoxBounds boxBounds;
    private Renderer[] renderersCache; 
    private System.Random random;

    private void Awake()
    {
        random = new System.Random();

        if(Application.isPlaying)
            Debug.LogError("ShadowBoxTool exists in scene please delete it! " + gameObject.name, gameObject);
    }

    private void OnDrawGizmos()
    {
        detectedObjectCount = 0;

        // If a gizmo draw comes before random exists, that pass only creates it and draws nothing.
        if (random == null)
        {
            random = new System.Random();
            return;
        }

        if (!boxBounds)
            boxBounds = GetComponent<BoxBounds>();
        
        // Forces an unrotated box, so it matches the axis-aligned Bounds used in the containment
        // test.
        boxBounds.SetUsingRotation(false);
        boxBounds.transform.rotation = Quaternion.identity;
        Bounds bounds = boxBounds.GetBounds();
        // The GetBounds center is treated as local and converted to world space here.
        bounds.center = boxBounds.transform.TransformPoint(bounds.center);

        renderersCache = UnityEngine.Object.FindObjectsOfType<Renderer>();
        for (int i = 0; i < renderersCache.Length; ++i)
        {
            Renderer look = renderersCache[i];
            if (look.shadowCastingMode != shadowCastingMode && BoundsIsEncapsulated(bounds, look.bounds))
            {
                MeshFilter meshFilter = look.GetComponent<MeshFilter>();
                if(meshFilter)
                {
                    detectedObjectCount++;
                    Gizmos.color = Color.HSVToRGB((float)random.NextDouble(),(float)random.NextDouble(), (float)random.NextDouble() * 0.5f + 0.5f);
                    Gizmos.DrawMesh(meshFilter.sharedMesh, look.transform.position, look.transform.rotation);
                }
            }
        }
    }

    private bool BoundsIsEncapsulated(Bounds Encapsulator, Bounds Encapsulating)
    {
        // With both boxes axis-aligned, containing both the min and max corners means containing
        // the whole box.
        return Encapsulator.Contains(Encapsulating.min) && Encapsulator.Contains(Encapsulating.max);
    }
}
