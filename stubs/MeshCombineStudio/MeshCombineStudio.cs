// Stand-in for the Mesh Combine Studio library (namespace MeshCombineStudio): plain, no meshes are combined; the
// combiner holds its job settings and counts its combine runs.
using UnityEngine;

namespace MeshCombineStudio
{
    public partial class MeshCombiner : MonoBehaviour
    {
        [System.Serializable]
        public partial class JobSettings
        {
            public MeshCombineJobManager.CombineJobMode combineJobMode;
            public bool useMultiThreading = true;
            public bool useMainThread = true;
        }

        public JobSettings jobSettings = new JobSettings();

        public int combineCount { get; private set; }

        public void CombineAll()
        {
            combineCount++;
        }

        public void DestroyCombinedObjects()
        {
        }
    }

    public partial class MeshCombineJobManager : MonoBehaviour
    {
        public enum CombineJobMode
        {
            CombineAtOnce,
            Sequential,
        }
    }
}
