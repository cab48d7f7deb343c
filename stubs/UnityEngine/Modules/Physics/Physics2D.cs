// Stand-in for the Unity engine (Physics2DModule: Rigidbody2D, Collider2D, ForceMode2D): plain, no physics simulation; holds its state.
namespace UnityEngine
{
    public enum ForceMode2D
    {
        Force = 0,
        Impulse = 1
    }

    public partial class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float gravityScale { get; set; } = 1f;
        public bool simulated { get; set; } = true;

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            velocity += mode == ForceMode2D.Impulse ? force / mass : force / mass * Time.fixedDeltaTime;
        }
    }

    public partial class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }

        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
}
