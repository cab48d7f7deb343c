// Stand-in for the Unity engine (CoreModule: Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, LineRenderer, TrailRenderer, SpriteRenderer): nothing is drawn; materials, blocks and settings are held.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private bool m_Enabled = true;
        private bool m_MaterialsInstanced;
        private readonly Dictionary<int, MaterialPropertyBlock> m_PropertyBlocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // As in the engine: the first access copies the shared materials into this renderer's own.
        private void InstanceMaterials()
        {
            if (m_MaterialsInstanced) return;
            for (int i = 0; i < m_Materials.Length; i++)
            {
                if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
            }
            m_MaterialsInstanced = true;
        }

        public Material material
        {
            get
            {
                InstanceMaterials();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                m_MaterialsInstanced = true;
            }
        }

        public Material[] materials
        {
            get
            {
                InstanceMaterials();
                return sharedMaterials;
            }
            set
            {
                sharedMaterials = value;
                m_MaterialsInstanced = true;
            }
        }

        /// <summary>
        /// Unlike Unity, where this is the world-space box of the drawn geometry, the base renderer
        /// here returns a zero-size box at the transform's position.
        /// </summary>
        public virtual Bounds bounds
        {
            get => new Bounds(transform.position, Vector3.zero);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                m_PropertyBlocks.Remove(materialIndex);
                return;
            }
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_PropertyBlocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (m_PropertyBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock block))
            {
                dest.CopyFrom(block);
            }
            else
            {
                dest.Clear();
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        /// <summary>
        /// Scales the mesh's local size by lossyScale per axis and ignores rotation, so a rotated
        /// object gets a smaller box than Unity's world bounds, which enclose the rotated mesh box.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return base.bounds;
                Bounds local = mesh.bounds;
                Vector3 scale = transform.lossyScale;
                Vector3 size = local.size;
                return new Bounds(transform.TransformPoint(local.center), new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), Mathf.Abs(size.z * scale.z)));
            }
        }
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public SkinQuality quality { get; set; }

        // No skinning is evaluated: the baked mesh is a copy of the shared mesh.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// useScale is ignored here and no bone pose is applied.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.CopyFrom(sharedMesh);
        }
    }

    public partial class MeshFilter : Component
    {
        private Mesh m_Mesh;
        private bool m_MeshInstanced;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                m_MeshInstanced = false;
            }
        }

        // As in the engine: the first access copies the shared mesh into this filter's own.
        public Mesh mesh
        {
            get
            {
                if (!m_MeshInstanced && m_Mesh != null)
                {
                    Mesh copy = new Mesh { name = m_Mesh.name + " Instance" };
                    copy.CopyFrom(m_Mesh);
                    m_Mesh = copy;
                }
                m_MeshInstanced = true;
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                m_MeshInstanced = true;
            }
        }
    }

    public partial class LineRenderer : Renderer
    {
        [SerializeField] private List<Vector3> m_Positions = new List<Vector3>();

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_Positions.Count;
            set
            {
                while (m_Positions.Count < value) m_Positions.Add(Vector3.zero);
                if (m_Positions.Count > value) m_Positions.RemoveRange(value, m_Positions.Count - value);
            }
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_Positions.Count; i++)
            {
                m_Positions[i] = positions[i];
            }
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float time { get; set; } = 5f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        /// <summary>
        /// Empty here, as no trail points are held, whereas Unity's Clear removes the points
        /// already laid down.
        /// </summary>
        public void Clear()
        {
        }
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
