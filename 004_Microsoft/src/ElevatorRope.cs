/*
 * Stretches or shrinks this rope mesh along local Y to follow how far a lift platform has moved
 * from where it started.
 */
using UnityEngine;

[DisallowMultipleComponent, RequireComponent(typeof(MeshRenderer))]
public class ElevatorRope : MonoBehaviour
{
    [SerializeField] private Platform liftPlatform;

    private MeshFilter meshFilter;
    private Vector3 startLiftPosition;
    private Vector3 startScale;
    private Vector3 startSize;

    private void Awake()
    {
        meshFilter = GetComponent<MeshFilter>();
        if (liftPlatform)
        {
            startLiftPosition = liftPlatform.transform.position;
        }
        startScale = transform.localScale;
        if (meshFilter)
        {
            startSize = meshFilter.sharedMesh.bounds.size;    
        }

        // Without a platform, Update is switched off, since it reads the platform every frame.
        if (!liftPlatform)
        {
            enabled = false;
        }
    }

    private void Update()
    {
        var liftPosition = liftPlatform.transform.position;

        // Calculate the difference in position since start
        var deltaY = liftPosition - startLiftPosition;
        
        var dotResult = Vector3.Dot(deltaY, Vector3.up);
        var sign = Mathf.Sign(dotResult);
        // The full displacement is measured in mesh heights and signed by its vertical part. For a
        // mesh 2 units tall and a lift 3 units lower, this gives -1.5, so the Y scale grows by
        // 1.5.
        var scale = ((deltaY.magnitude / startSize.y) * sign);

        // Scale the wire mesh based on the difference in position
        transform.localScale = startScale + new Vector3(0f, -scale, 0f);
    }
}
