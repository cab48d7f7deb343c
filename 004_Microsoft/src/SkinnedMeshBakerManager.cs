/*
 * Turns skinned meshes into static copies. BakeNonAlloc snapshots a SkinnedMeshRenderer's current
 * pose into a new Mesh, caching it per source mesh when reuse is requested. CreateBakedSkinnedMesh
 * wraps the result in a new child object with a MeshFilter and MeshRenderer. Cached meshes are
 * destroyed with the manager; meshes baked without reuse are not tracked.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Creates snapshots of skinned mesh renderers to achieve better perf.
/// </summary>
[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class SkinnedMeshBakerManager : UnitySingleton<SkinnedMeshBakerManager>
{
    public Renderer CreateBakedSkinnedMesh(SkinnedMeshRenderer skinnedMesh, Transform parent, bool bReuseMesh = true)
    {
        Mesh baked = BakeNonAlloc(skinnedMesh, bReuseMesh);

        GameObject bakedGameObject = new GameObject("Baked Renderer for " + skinnedMesh.gameObject.name);
        MeshFilter meshFilter = bakedGameObject.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = baked;

        MeshRenderer rend = bakedGameObject.AddComponent<MeshRenderer>();
        rend.materials = skinnedMesh.sharedMaterials;

        // Parenting keeps the world pose, so the local position and rotation are reset afterwards
        // to sit exactly on the parent.
        bakedGameObject.transform.parent = parent;
        bakedGameObject.transform.localPosition = Vector3.zero;
        bakedGameObject.transform.localRotation = Quaternion.identity;
        return rend;
    }

    public Mesh BakeNonAlloc(SkinnedMeshRenderer skinnedMesh, bool bReuseMesh = true)
    {
        // The cache key is the source sharedMesh, so every renderer that shares a mesh gets the
        // pose baked from whichever renderer was baked first.
        if (bReuseMesh && skinnedMeshBakedDic.TryGetValue(skinnedMesh.sharedMesh, out Mesh cacheMesh))
        {
            return cacheMesh;
        }

        // Moves the source renderer's own transform onto its root bone before baking.
        skinnedMesh.transform.SetPositionAndRotation(skinnedMesh.rootBone.position, skinnedMesh.rootBone.rotation);

        Mesh baked = new Mesh();
        baked.name = "Mesh Baked (" + skinnedMesh.sharedMesh.name + ")";
        skinnedMesh.BakeMesh(baked, false);

        if (bReuseMesh)
        {
            skinnedMeshBakedDic.Add(skinnedMesh.sharedMesh, baked);
        }
        return baked;
    }

    private void OnDestroy()
    {
        foreach (var baked in skinnedMeshBakedDic)
        {
            UnityEngine.Object.Destroy(baked.Value);
        }
        skinnedMeshBakedDic.Clear();
    }

    private Dictionary<Mesh, Mesh> skinnedMeshBakedDic = new Dictionary<Mesh, Mesh>();
}
