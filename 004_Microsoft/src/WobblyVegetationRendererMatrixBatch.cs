/*
 * Holds up to 1023 transform matrices for one instanced draw, refusing more so callers start a new
 * batch.
 */
using System.Collections.Generic;
using UnityEngine;

internal class WobblyVegetationRendererMatrixBatch
{
    /// <summary>
    /// This matches the per-call instance limit of `Graphics.DrawMeshInstanced`.
    /// </summary>
    private const int InstancingBatchLimit = 1023;

    private List<Matrix4x4> batch = new List<Matrix4x4>();

    public bool Add(Matrix4x4 matrix)
    {
        if (batch.Count >= InstancingBatchLimit)
            return false;

        batch.Add(matrix);
        return true;
    }

    public Matrix4x4[] ToArray()
    {
        return batch.ToArray();
    }
}
