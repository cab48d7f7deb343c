// Stand-in for the Unity engine (CoreModule: UnityEngine.Mesh): real geometry data held (vertices, normals, uvs, colours, indices, bounds); nothing is uploaded to a GPU.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public sealed partial class Mesh : Object
    {
        [SerializeField] private List<Vector3> m_Vertices = new List<Vector3>();
        [SerializeField] private List<Vector3> m_Normals = new List<Vector3>();
        [SerializeField] private List<Color> m_Colors = new List<Color>();
        [SerializeField] private List<Vector2>[] m_UVs = new List<Vector2>[8];
        [SerializeField] private List<int[]> m_Indices = new List<int[]>();
        [SerializeField] private List<MeshTopology> m_Topologies = new List<MeshTopology>();
        [SerializeField] private Bounds m_Bounds;

        public Vector3[] vertices
        {
            get => m_Vertices.ToArray();
            set
            {
                m_Vertices = new List<Vector3>(value ?? new Vector3[0]);
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                for (int i = 0; i < m_Indices.Count; i++)
                {
                    if (m_Topologies[i] == MeshTopology.Triangles) all.AddRange(m_Indices[i]);
                }
                return all.ToArray();
            }
            set => SetIndices(value, MeshTopology.Triangles, 0);
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        internal void CopyFrom(Mesh source)
        {
            m_Vertices = new List<Vector3>(source.m_Vertices);
            m_Normals = new List<Vector3>(source.m_Normals);
            m_Colors = new List<Color>(source.m_Colors);
            m_UVs = new List<Vector2>[source.m_UVs.Length];
            for (int i = 0; i < m_UVs.Length; i++)
            {
                m_UVs[i] = source.m_UVs[i] != null ? new List<Vector2>(source.m_UVs[i]) : null;
            }
            m_Indices = new List<int[]>();
            foreach (int[] indices in source.m_Indices) m_Indices.Add((int[])indices.Clone());
            m_Topologies = new List<MeshTopology>(source.m_Topologies);
            m_Bounds = source.m_Bounds;
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored here: every attribute list and all submeshes are emptied
        /// either way.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices.Clear();
            m_Normals.Clear();
            m_Colors.Clear();
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = null;
            m_Indices.Clear();
            m_Topologies.Clear();
            m_Bounds = default;
        }

        /// <summary>
        /// Does nothing here; in Unity it only hints that the mesh will be updated often, so
        /// nothing readable from script differs.
        /// </summary>
        public void MarkDynamic()
        {
        }

        /// <summary>
        /// Nothing is uploaded and markNoLongerReadable is ignored, so the data stays readable
        /// here, whereas in Unity passing true frees the CPU copy and later reads of the mesh data
        /// fail.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices, 0, inVertices.Count);

        public void SetVertices(List<Vector3> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            m_Vertices = inVertices.GetRange(start, length);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        /// <summary>
        /// The cast through object throws unless T is exactly Vector3, whereas Unity accepts any
        /// struct the size of three floats.
        /// </summary>
        public void SetVertices<T>(NativeArray<T> inVertices) where T : struct
        {
            m_Vertices = new List<Vector3>();
            foreach (T v in inVertices) m_Vertices.Add((Vector3)(object)v);
            RecalculateBounds();
        }

        public void SetNormals(List<Vector3> inNormals) => m_Normals = new List<Vector3>(inNormals);

        public void SetNormals(Vector3[] inNormals) => m_Normals = new List<Vector3>(inNormals);

        public void SetColors(List<Color> inColors) => m_Colors = new List<Color>(inColors);

        public void SetColors(Color[] inColors) => m_Colors = new List<Color>(inColors);

        public void SetUVs(int channel, List<Vector2> uvs) => m_UVs[channel] = new List<Vector2>(uvs);

        public void SetUVs(int channel, Vector2[] uvs) => m_UVs[channel] = new List<Vector2>(uvs);

        public void SetUVs<T>(int channel, NativeArray<T> uvs) where T : struct
        {
            List<Vector2> list = new List<Vector2>();
            foreach (T uv in uvs) list.Add((Vector2)(object)uv);
            m_UVs[channel] = list;
        }

        /// <summary>
        /// Unlike Unity, which reports an error when submesh is not below subMeshCount, this stub
        /// pads with empty triangle submeshes up to submesh and checks no index against the vertex
        /// count; baseVertex is added into the stored indices, where Unity keeps it per submesh.
        /// </summary>
        private void SetIndicesInternal(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (baseVertex != 0)
            {
                for (int i = 0; i < indices.Length; i++) indices[i] += baseVertex;
            }
            while (m_Indices.Count <= submesh)
            {
                m_Indices.Add(new int[0]);
                m_Topologies.Add(MeshTopology.Triangles);
            }
            m_Indices[submesh] = indices;
            m_Topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndicesInternal((int[])indices.Clone(), topology, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(ushort[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndicesInternal(System.Array.ConvertAll(indices, i => (int)i), topology, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndicesInternal(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(List<ushort> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndicesInternal(indices.ConvertAll(i => (int)i).ToArray(), topology, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices<T>(NativeArray<T> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) where T : struct
        {
            int[] array = new int[indices.Length];
            for (int i = 0; i < array.Length; i++) array[i] = Convert.ToInt32(indices[i]);
            SetIndicesInternal(array, topology, submesh, calculateBounds, baseVertex);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Count == 0)
            {
                m_Bounds = default;
                return;
            }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        // Smooth normals: each vertex takes the normalised sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_Vertices.Count];
            int[] tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = m_Vertices[tris[i]];
                Vector3 n = Vector3.Cross(m_Vertices[tris[i + 1]] - a, m_Vertices[tris[i + 2]] - a);
                sums[tris[i]] += n;
                sums[tris[i + 1]] += n;
                sums[tris[i + 2]] += n;
            }
            m_Normals = new List<Vector3>();
            foreach (Vector3 n in sums) m_Normals.Add(n.normalized);
        }
    }
}
