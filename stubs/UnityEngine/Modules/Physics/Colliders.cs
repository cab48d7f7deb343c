// Stand-in for the Unity engine (PhysicsModule: UnityEngine.Collider and its shapes): plain, no physics simulation; holds its settings, bounds from the transform.
namespace UnityEngine
{
    public partial class Collider : Component
    {
        private bool m_Enabled = true;
        private PhysicMaterial m_Material;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public PhysicMaterial sharedMaterial
        {
            get => m_Material;
            set => m_Material = value;
        }

        public PhysicMaterial material
        {
            // Returns and sets the same material as sharedMaterial, where Unity's getter
            // duplicates a shared material for this collider.
            get => m_Material;
            set => m_Material = value;
        }

        // The shape's local centre and extent; each shape gives its own.
        internal virtual Vector3 LocalCenter => Vector3.zero;

        internal virtual Vector3 LocalSize => Vector3.zero;

        public Bounds bounds
        {
            get
            {
                // Rotation is ignored: the box is the scaled local size around the transformed
                // centre, where Unity gives a world axis-aligned box that encloses the rotated
                // shape.
                Vector3 scale = transform.lossyScale;
                Vector3 size = LocalSize;
                size = new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), Mathf.Abs(size.z * scale.z));
                return new Bounds(transform.TransformPoint(LocalCenter), size);
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            // Clamps to that box rather than the real shape, so a sphere's corner region counts as
            // inside, unlike Unity.
            Bounds b = bounds;
            Vector3 min = b.min;
            Vector3 max = b.max;
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
        }

        // Nothing is simulated: a ray hits no collider.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => Vector3.one * (radius * 2f);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Vector3 LocalCenter => center;

        internal override Vector3 LocalSize
        {
            get
            {
                float d = radius * 2f;
                float h = Mathf.Max(height, d);
                return direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
            }
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Vector3 LocalCenter => sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero;
        internal override Vector3 LocalSize => sharedMesh != null ? sharedMesh.bounds.size : Vector3.zero;
    }
}
