// Stand-in for the Unity engine (AIModule: UnityEngine.AI NavMesh, NavMeshAgent, NavMeshHit): plain; no navigation mesh is baked, so nothing is on it and no sample is found.
namespace UnityEngine.AI
{
    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static partial class NavMesh
    {
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            return false;
        }
    }

    public partial class NavMeshAgent : Behaviour
    {
        public Vector3 destination { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh => false;
        public float remainingDistance => 0f;

        // Off the navigation mesh a destination cannot be set.
        public bool SetDestination(Vector3 target)
        {
            return false;
        }
    }
}
