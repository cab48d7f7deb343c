/*
 * Draws navigation routes on the minimap as flat ribbon meshes, one renderer per route, pooled by
 * a per-player container. MinimapPathPlayerRenderer owns a Mesh on a child GameObject in the
 * Minimap layer and asks RoadNavigationManager for a path between two transforms. It rebuilds the
 * mesh when the callback returns. MinimapPathPlayerMeshes maps caller handles to renderers and
 * reuses hidden ones, and on each Render it asks every active renderer to recalculate before
 * recording it into a command buffer.
 */
using System.Collections.Generic;
using HawkNetworking;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

class MinimapPathPlayerRenderer
{
    /// <summary>
    /// Shader property written by SetColor through the property block.
    /// </summary>
    private static readonly int Shader_PropertyID_TintColor = Shader.PropertyToID("_TintColor");

    private Mesh mesh;
    private List<Vector3> pathCache;
    private Renderer renderer;
    private RoadNavigationManager navigationManager;
    private RoadNavigationCalculate callback;
    private bool bDestroyed;
    /// <summary>
    /// Set while a path request is pending so each renderer has at most one request in flight; the
    /// callback clears it.
    /// </summary>
    private bool bCalculating;
    private MaterialPropertyBlock propertyBlock;
    private Transform currentStartTransform;
    private Transform currentEndTransform;

    public MinimapPathPlayerRenderer(Transform parent, Material waypointLineMaterial)
    {
        this.navigationManager = RoadNavigationManager.Instance;
        this.propertyBlock = new MaterialPropertyBlock();
        this.callback = OnNavigationCalculated;

        int layer = LayerMask.NameToLayer("Minimap");
        this.pathCache = new List<Vector3>();
        this.mesh = new Mesh { name = "Waypoint Line" };
        // Marked dynamic because the mesh is cleared and refilled on every path result.
        this.mesh.MarkDynamic();

        GameObject gameObject = new GameObject(this.mesh.name);
        gameObject.layer = layer;
        gameObject.transform.parent = parent;
        gameObject.transform.localPosition = Vector3.zero;

        MeshFilter meshFilter = gameObject.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = this.mesh;
        this.renderer = gameObject.AddComponent<MeshRenderer>();
        this.renderer.sharedMaterial = waypointLineMaterial;
        this.renderer.shadowCastingMode = ShadowCastingMode.Off;
    }

    public void SetColor(Color color)
    {
        this.propertyBlock.SetColor(Shader_PropertyID_TintColor, color);
        this.renderer.SetPropertyBlock(this.propertyBlock);
    }

    public void SetPathStartEnd(Transform start, Transform end)
    {
        this.currentStartTransform = start;
        this.currentEndTransform = end;
    }

    public void Render(CommandBuffer commandBuffer)
    {
        commandBuffer.DrawRenderer(this.renderer, this.renderer.sharedMaterial);
    }

    /// <summary>
    /// Builds a strip 8 units wide (4 each side) in the XZ plane along the path: two vertices per
    /// point and one quad per segment. Example: 3 points give 6 vertices, 2 quads and 12 written
    /// indices.
    /// </summary>
    private void UpdateMesh(List<Vector3> path)
    {
        if (!this.mesh)
        {
            return;
        }

        // Emptied first, so a null path or one with fewer than two points leaves the mesh empty.
        this.mesh.Clear();

        if (path != null)
        {
            int count = path.Count;
            NativeArray<Vector3> vertices = new NativeArray<Vector3>(count * 2, Allocator.Temp, NativeArrayOptions.ClearMemory);
            // Sized for count quads, but only count - 1 are written; with ClearMemory the
            // unwritten indices are 0 and form degenerate triangles.
            NativeArray<int> triangles = new NativeArray<int>(count * 6, Allocator.Temp, NativeArrayOptions.ClearMemory);
            NativeArray<Vector2> uvs = new NativeArray<Vector2>(count * 2, Allocator.Temp, NativeArrayOptions.ClearMemory);

            int vertexIndex = 0;
            int triangleIndex = 0;
            int uvIndex = 0;

            if (count > 1)
            {
                Vector3 a = path[0];
                Vector3 b = path[1];
                a.y = (b.y = 0f);

                // Cross(up, direction) points to the segment's right in the horizontal plane:
                // heading +z gives +x.
                Vector3 normalized = Vector3.Cross(Vector3.up, b - a).normalized;
                // The first pair uses the start of segment 0, so the first loop pass closes the
                // first quad at the segment's end.
                Vector3 point = a + normalized * 4f;
                Vector3 point2 = a + normalized * -4f;

                // Left vertex first with u = 0, right vertex second with u = 1, both at v = 0.
                vertices[vertexIndex++] = point2;
                vertices[vertexIndex++] = point;

                uvs[uvIndex++] = new Vector2(0f, 0f);
                uvs[uvIndex++] = new Vector2(1f, 0f);

                // v grows by 1 per path point, so the texture repeats once per segment whatever
                // the segment's length.
                int pointV = 1;

                for (int i = 0; i < count - 1; i++)
                {
                    a = path[i];
                    b = path[i + 1];
                    a.y = (b.y = 0f);

                    // Each later point is offset using the direction of the segment that ends at
                    // it.
                    normalized = Vector3.Cross(Vector3.up, b - a).normalized;
                    point = b + normalized * 4f;
                    point2 = b + normalized * -4f;

                    int newVertex = vertexIndex;
                    vertices[vertexIndex++] = point2;
                    vertices[vertexIndex++] = point;

                    uvs[uvIndex++] = new Vector2(0f, pointV);
                    uvs[uvIndex++] = new Vector2(1f, pointV);

                    pointV++;

                    // Append quad to mesh
                    // Append new quad to the previous one because we're drawing a connected line
                    int previousVertex = newVertex - 2;
                    int previousVertexNext = newVertex - 1;
                    int newVertexNext = newVertex + 1;

                    // The two triangles are (new left, new right, previous left) and (new right,
                    // previous right, previous left).
                    triangles[triangleIndex++] = newVertex;
                    triangles[triangleIndex++] = newVertexNext;
                    triangles[triangleIndex++] = previousVertex;
                    triangles[triangleIndex++] = newVertexNext;
                    triangles[triangleIndex++] = previousVertexNext;
                    triangles[triangleIndex++] = previousVertex;
                }
            }

            // Only a path that produced triangles is uploaded.
            if (triangleIndex > 0)
            {
                this.mesh.SetVertices(vertices);
                this.mesh.SetIndices(triangles, MeshTopology.Triangles, 0, calculateBounds: true, 0);
                this.mesh.SetUVs(0, uvs);
            }

            // Temp allocations are released whether or not anything was uploaded.
            vertices.Dispose();
            triangles.Dispose();
            uvs.Dispose();
        }
    }

    /// <summary>
    /// Does nothing while a request is pending or when either endpoint or the navigation manager is
    /// gone; pathCache is passed to the manager with the callback.
    /// </summary>
    public void TryCalculatePath()
    {
        if (this.bCalculating)
        {
            return;
        }
        if (!this.currentStartTransform || !this.currentEndTransform)
        {
            return;
        }
        if (!this.navigationManager)
        {
            return;
        }
        this.bCalculating = true;
        this.navigationManager.CalculatePath(this, this.currentStartTransform.position, this.currentEndTransform.position, this.callback, this.pathCache);
    }

    private void OnNavigationCalculated(object caller, List<Vector3> path)
    {
        // Cleared before the rebuild, so the next TryCalculatePath can send a new request.
        this.bCalculating = false;
        this.UpdateMesh(path);
    }

    public void SetVisible(bool bVisible)
    {
        renderer.enabled = bVisible;
    }

    public List<Vector3> GetPathCache()
    {
        return this.pathCache;
    }

    /// <summary>
    /// A second call does nothing; the first destroys the mesh and the renderer's whole GameObject.
    /// </summary>
    public void Destroy()
    {
        if (this.bDestroyed)
        {
            return;
        }
        if (this.mesh)
        {
            UnityEngine.Object.Destroy(mesh);
            this.mesh = null;
        }
        if (this.renderer)
        {
            UnityEngine.Object.Destroy(this.renderer.gameObject);
        }
        this.bDestroyed = true;
    }
}

/// <summary>
/// Per-player pool of path renderers keyed by caller handles; removed renderers are hidden and kept
/// in unusedMeshes for the next AddPath.
/// </summary>
class MinimapPathPlayerMeshes
{
    Transform parent;
    Material waypointLineMaterial;

    List<MinimapPathPlayerRenderer> unusedMeshes = new List<MinimapPathPlayerRenderer>();
    List<MinimapPathPlayerRenderer> activeMeshes = new List<MinimapPathPlayerRenderer>();

    Dictionary<object, MinimapPathPlayerRenderer> activeMeshesDic = new Dictionary<object, MinimapPathPlayerRenderer>();

    public MinimapPathPlayerMeshes(Transform parent, Material waypointLineMaterial)
    {
        this.parent = parent;
        this.waypointLineMaterial = waypointLineMaterial;
    }

    /// <summary>
    /// Every render asks each active renderer for a new path; TryCalculatePath ignores the call
    /// while a request is pending, so paths refresh as results come back.
    /// </summary>
    public void Render(CommandBuffer commandBuffer)
    {
        foreach (MinimapPathPlayerRenderer mesh in this.activeMeshes)
        {
            mesh.TryCalculatePath();
            mesh.Render(commandBuffer);
        }
    }

    /// <summary>
    /// A handle already in use keeps its renderer and only gets new endpoints; otherwise the last
    /// unused renderer is taken, or a new one is made when none is left.
    /// </summary>
    public MinimapPathPlayerRenderer AddPath(object handle, Transform startTransform, Transform endTransform)
    {
        MinimapPathPlayerRenderer meshData;
        if (!this.activeMeshesDic.TryGetValue(handle, out meshData))
        {
            if (this.unusedMeshes.Count > 0)
            {
                int index = this.unusedMeshes.Count - 1;
                meshData = this.unusedMeshes[index];
                this.unusedMeshes.RemoveAt(index);
            }
            else
            {
                meshData = new MinimapPathPlayerRenderer(this.parent, this.waypointLineMaterial);
            }

            this.activeMeshes.Add(meshData);
            this.activeMeshesDic.Add(handle, meshData);
        }
        meshData.SetPathStartEnd(startTransform, endTransform);
        return meshData;
    }

    /// <summary>
    /// Unknown handles are ignored; a pooled renderer keeps its last mesh while hidden.
    /// </summary>
    public void RemovePath(object handle)
    {
        MinimapPathPlayerRenderer mesh;
        if (this.activeMeshesDic.TryGetValue(handle, out mesh))
        {
            this.activeMeshesDic.Remove(handle);
            this.activeMeshes.Remove(mesh);
            this.unusedMeshes.Add(mesh);
            mesh.SetVisible(false);
        }
    }

    /// <summary>
    /// Showing also requests fresh paths; only active renderers are touched, so pooled ones stay
    /// hidden.
    /// </summary>
    public void SetVisible(bool bVisible)
    {
        if (bVisible)
        {
            foreach (MinimapPathPlayerRenderer mesh in this.activeMeshes)
            {
                mesh.TryCalculatePath();
                mesh.SetVisible(true);
            }
        }
        else
        {
            foreach (MinimapPathPlayerRenderer mesh in this.activeMeshes)
            {
                mesh.SetVisible(false);
            }
        }
    }

    /// <summary>
    /// Destroys active and pooled renderers and empties all three collections; a later AddPath then
    /// creates new renderers.
    /// </summary>
    public void CleanUp()
    {
        this.activeMeshesDic.Clear();
        foreach (MinimapPathPlayerRenderer mesh in this.unusedMeshes)
        {
            mesh.Destroy();
        }
        this.unusedMeshes.Clear();
        foreach (MinimapPathPlayerRenderer mesh in this.activeMeshes)
        {
            mesh.Destroy();
        }
        this.activeMeshes.Clear();
    }
}
