/*
 * Swaps a mesh filter's shared mesh between its intact and damaged versions according to the
 * damaged flag.
 */
using UnityEngine;

[System.Serializable]
public class VehicleRoadDestructableMeshChange
{
    [SerializeField] 
    private MeshFilter filter;
    [SerializeField]
    private Mesh fineMesh;
    [SerializeField]
    private Mesh damagedMesh;

    public void SetDamaged(bool bDamaged) 
    {
        filter.sharedMesh = bDamaged ? damagedMesh : fineMesh;
    }
}
