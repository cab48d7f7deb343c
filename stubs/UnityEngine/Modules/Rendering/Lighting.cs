// Stand-in for the Unity engine (CoreModule: Light, LODGroup, LOD, ReflectionProbe, Projector, LensFlare, TextMesh, CullingGroup): plain; nothing is lit, culled or drawn, settings are held.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float shadowStrength { get; set; } = 1f;
    }

    public partial struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }

        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        [SerializeField] private LOD[] m_LODs = new LOD[0];

        public Vector3 localReferencePoint { get; set; }

        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();

        public void SetLODs(LOD[] lods) => m_LODs = (LOD[])lods.Clone();

        /// <summary>
        /// localReferencePoint is left as it was, while Unity recomputes it and the group's size
        /// from the renderers.
        /// </summary>
        public void RecalculateBounds()
        {
        }
    }

    public partial class ReflectionProbe : Behaviour
    {
    }

    public partial class Projector : Behaviour
    {
    }

    public partial class LensFlare : Behaviour
    {
        public float brightness { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";
    }

    public partial struct BoundingSphere
    {
        public Vector3 position;
        public float radius;

        public BoundingSphere(Vector3 pos, float rad)
        {
            position = pos;
            radius = rad;
        }
    }

    public partial struct CullingGroupEvent
    {
        /// <summary>
        /// Fixed at zero here; Unity gives the sphere's index and its distance band.
        /// </summary>
        public int index => 0;
        public int currentDistance => 0;
    }

    // Nothing is culled: no state ever changes, so onStateChanged is never raised.
    public partial class CullingGroup : System.IDisposable
    {
        public delegate void StateChanged(CullingGroupEvent sphere);

        public StateChanged onStateChanged;

        public Camera targetCamera { get; set; }

        public void SetDistanceReferencePoint(Transform transform)
        {
        }

        public void SetBoundingSpheres(BoundingSphere[] array)
        {
        }

        public void SetBoundingDistances(float[] distances)
        {
        }

        public void SetBoundingSphereCount(int count)
        {
        }

        public void EraseSwapBack(int index)
        {
        }

        public void Dispose()
        {
        }
    }
}
