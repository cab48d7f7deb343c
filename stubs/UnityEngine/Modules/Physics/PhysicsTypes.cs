// Stand-in for the Unity engine (PhysicsModule: PhysicMaterial, Collision, ContactPoint, RaycastHit): plain data; tests build collisions to deliver them by name.
namespace UnityEngine
{
    public partial class PhysicMaterial : Object
    {
    }

    public partial struct ContactPoint
    {
        // Stand-in only: lets a test describe the contact it delivers.
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation = 0f)
        {
            this.point = point;
            this.normal = normal;
            this.thisCollider = thisCollider;
            this.otherCollider = otherCollider;
            this.separation = separation;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
        public Collider otherCollider { get; }
        public float separation { get; }
    }

    public partial class Collision
    {
        private readonly ContactPoint[] m_Contacts;

        // Stand-in only: the collision a test delivers with SendMessage("OnCollisionEnter", collision).
        public Collision(Collider collider, Vector3 relativeVelocity, Vector3 impulse = default, params ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            this.impulse = impulse;
            m_Contacts = contacts ?? new ContactPoint[0];
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public int contactCount => m_Contacts.Length;

        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// Always zero here, where Unity gives the texture coordinate at the hit point on a
        /// MeshCollider.
        /// </summary>
        public Vector2 textureCoord => Vector2.zero;
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                if (body != null) return body.transform;
                return collider != null ? collider.transform : null;
            }
        }
    }
}
