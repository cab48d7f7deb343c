/*
 * Holds what is needed to draw one renderer's trees in a chunk: a mesh and material for each of
 * three detail levels, batches of transform matrices, the layer and the chunk position. The
 * constructor resolves meshes and materials from the renderer data chosen for the current holiday.
 * `Render` issues one instanced draw per batch for the chosen level.
 */
using System.Collections.Generic;
using UnityEngine;

internal struct WobblyVegetationRendererTerrainData
{
    public Mesh lod0Mesh;
    public Mesh lod1Mesh;
    public Mesh lod2Mesh;
    
    public Material lod0Mat;
    public Material lod1Mat;
    public Material lod2Mat;
    
    /// <summary>
    /// One matrix array per draw call; `Render` reads the first `batchCount` arrays, so the list
    /// must hold at least that many.
    /// </summary>
    public List<Matrix4x4[]> trsMatricies;
    public int batchCount;
    public int layer;
    public Vector2Int chunkPos;

    public WobblyVegetationRendererTerrainData(WobblyVegetationRenderer vegetationRenderer)
    {
        // A struct constructor must assign every field before it can call an instance method such
        // as `Bake`.
        lod0Mesh = lod1Mesh = lod2Mesh = null;
        lod0Mat = lod1Mat = lod2Mat = null;
        trsMatricies = null;
        batchCount = 0;
        this.layer = vegetationRenderer.gameObject.layer;
        chunkPos = Vector2Int.zero;
        // The data depends on the current holiday when the struct is built, and is not re-read
        // later.
        WobblyVegetationRendererData data = vegetationRenderer.GetRendererData();
        Bake(data.lod0, out lod0Mesh, out lod0Mat);
        Bake(data.lod1, out lod1Mesh, out lod1Mat);
        Bake(data.lod2, out lod2Mesh, out lod2Mat);
    }

    /// <summary>
    /// A missing renderer or mesh filter leaves both outputs null.
    /// </summary>
    private void Bake(MeshRenderer meshRenderer, out Mesh mesh, out Material material)
    {
        mesh = null;
        material = null;

        if (!meshRenderer)
            return;

        MeshFilter meshFilter = meshRenderer.GetComponent<MeshFilter>();
        if (!meshFilter)
            return;

        // Shared mesh and material are read so no per-object copies are created.
        mesh = meshFilter.sharedMesh;
        material = meshRenderer.sharedMaterial;
    }

    public void Render(Camera camera, int lod)
    {
        // Only the first submesh is drawn, with light probes enabled and shadows cast.
        const int MeshSubMeshIndex = 0;
        const bool MeshLightProbeUsage = true;
        
        // A level other than 0, 1 or 2 draws nothing.
        switch (lod)
        {
            case 0:
                for (int j = 0; j < batchCount; j++)
                    Graphics.DrawMeshInstanced(lod0Mesh, MeshSubMeshIndex, lod0Mat, trsMatricies[j], trsMatricies[j].Length, null, UnityEngine.Rendering.ShadowCastingMode.On, MeshLightProbeUsage, layer, camera);
                break;

            case 1:
                for (int j = 0; j < batchCount; j++)
                    Graphics.DrawMeshInstanced(lod1Mesh, MeshSubMeshIndex, lod1Mat, trsMatricies[j], trsMatricies[j].Length, null, UnityEngine.Rendering.ShadowCastingMode.On, MeshLightProbeUsage, layer, camera);
                break;

            case 2:
                for (int j = 0; j < batchCount; j++)
                    Graphics.DrawMeshInstanced(lod2Mesh, MeshSubMeshIndex, lod2Mat, trsMatricies[j], trsMatricies[j].Length, null, UnityEngine.Rendering.ShadowCastingMode.On, MeshLightProbeUsage, layer, camera);
                break;
        }
    }
}
