// Stand-in for the Unity engine (PhysicsModule: UnityEngine.RaycastCommand): plain, nothing simulated; a batch writes 'no hit' into every result.
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public partial struct RaycastCommand
    {
        public RaycastCommand(Vector3 from, Vector3 direction, float distance = float.MaxValue, int layerMask = Physics.DefaultRaycastLayers, int maxHits = 1)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
            this.maxHits = maxHits;
        }

        public Vector3 from { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public int layerMask { get; set; }
        public int maxHits { get; set; }

        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default)
        {
            // Every result becomes a default, colliderless hit at once; Unity instead casts each
            // ray in a scheduled job.
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = default;
            }
            return default;
        }
    }
}
