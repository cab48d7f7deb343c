/*
 * Collects terrain tree transforms for one chunk, grouped by the vegetation renderer that draws
 * them. Each added tree becomes a transform matrix, which is appended to that renderer's last
 * batch, or to a new batch once the last one is full.
 */
using System.Collections.Generic;
using UnityEngine;

internal class WobblyVegetationRendererChunk
{
    /// <summary>
    /// Each renderer maps to a list of batches, each batch capped at the instancing limit.
    /// </summary>
    public Dictionary<WobblyVegetationRenderer, List<WobblyVegetationRendererMatrixBatch>> bakedVegtationMatrixes = new Dictionary<WobblyVegetationRenderer, List<WobblyVegetationRendererMatrixBatch>>();

    public void Add(TreeInstance treeInstance, Vector3 treePos, WobblyVegetationRenderer vegetationRenderer, Terrain terrain)
    {
        // The tree's rotation is stored in radians, turned to degrees, and applied about the
        // vertical axis.
        Quaternion rot = Quaternion.AngleAxis(treeInstance.rotation * Mathf.Rad2Deg, Vector3.up);
        // The width scale is used for both x and z, and the height scale for y.
        Matrix4x4 trsMatrix = Matrix4x4.TRS(treePos, rot, new Vector3(treeInstance.widthScale, treeInstance.heightScale, treeInstance.widthScale));

        if (bakedVegtationMatrixes.TryGetValue(vegetationRenderer, out List<WobblyVegetationRendererMatrixBatch> matrixList))
        {
            // `Add` returns false when the last batch is full, so the 1024th tree for a renderer
            // starts a second batch.
            if (matrixList.Count == 0 || matrixList[matrixList.Count - 1].Add(trsMatrix) == false)
            {
                WobblyVegetationRendererMatrixBatch batch = new WobblyVegetationRendererMatrixBatch();
                batch.Add(trsMatrix);
                matrixList.Add(batch);
            }
        }
        else
        {
            // The first tree for a renderer creates its batch list.
            matrixList = new List<WobblyVegetationRendererMatrixBatch>();
            WobblyVegetationRendererMatrixBatch batch = new WobblyVegetationRendererMatrixBatch();
            batch.Add(trsMatrix);
            matrixList.Add(batch);
            bakedVegtationMatrixes.Add(vegetationRenderer, matrixList);
        }
    }
}
