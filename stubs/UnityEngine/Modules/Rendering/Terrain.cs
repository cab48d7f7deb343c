// Stand-in for the Unity engine (TerrainModule: Terrain, TerrainData, TerrainLayer, DetailPrototype, TreeInstance): plain, nothing is drawn; size and layers are held, no splat map is painted.
namespace UnityEngine
{
    public partial struct TreeInstance
    {
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        public float rotation;
        public Color32 color;
        public int prototypeIndex;
    }

    public partial class TerrainLayer : Object
    {
    }

    public sealed partial class DetailPrototype
    {
        public Texture2D prototypeTexture { get; set; }
        public Color dryColor { get; set; } = new Color(0.8039216f, 0.7372549f, 0.1019608f, 1f);
        public Color healthyColor { get; set; } = new Color(0.2627451f, 0.9764706f, 0.1647059f, 1f);
    }

    public sealed partial class TerrainData : Object
    {
        [SerializeField] private TerrainLayer[] m_TerrainLayers = new TerrainLayer[0];
        [SerializeField] private DetailPrototype[] m_DetailPrototypes = new DetailPrototype[0];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        /// <summary>
        /// Fixed at 16 here, as is alphamapHeight; in Unity both follow the terrain data's
        /// alphamapResolution.
        /// </summary>
        public int alphamapWidth => 16;
        public int alphamapHeight => 16;

        public Color wavingGrassTint { get; set; } = new Color(0.7f, 0.6f, 0.5f, 0f);

        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])m_DetailPrototypes.Clone();
            set => m_DetailPrototypes = value != null ? (DetailPrototype[])value.Clone() : new DetailPrototype[0];
        }

        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])m_TerrainLayers.Clone();
            set => m_TerrainLayers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
        }

        // No splat map is painted: every layer weighs nothing at every cell.
        public float[,,] GetAlphamaps(int x, int y, int width, int height) => new float[height, width, m_TerrainLayers.Length];
    }

    public partial class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public float treeDistance { get; set; } = 5000f;
        public float treeBillboardDistance { get; set; } = 50f;
        public float detailObjectDistance { get; set; } = 80f;

        /// <summary>
        /// Does nothing here; in Unity it applies pending changes to the terrain.
        /// </summary>
        public void Flush()
        {
        }
    }
}
