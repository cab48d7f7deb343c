// Stand-in for the Unity engine (CoreModule: Graphics, GL, QualitySettings, SystemInfo, RenderSettings, GeometryUtility): plain; draw calls are accepted and dropped, settings are held.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Graphics
    {
        /// <summary>
        /// Nothing is copied, so dest keeps its contents, unlike Unity, which renders source into
        /// it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes)
        {
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera)
        {
        }

        /// <summary>
        /// The buffer's commands are not run, while Unity executes them at once.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
        }
    }

    public static partial class GL
    {
        public static void Viewport(Rect pixelRect)
        {
        }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
        }
    }

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2
    }

    public enum ShadowResolution
    {
        Low = 0,
        Medium = 1,
        High = 2,
        VeryHigh = 3
    }

    public static partial class QualitySettings
    {
        private static int s_Level = 5;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;

        public static int GetQualityLevel() => s_Level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index >= 0 && index < names.Length) s_Level = index;
        }
    }

    public static partial class SystemInfo
    {
        public static bool graphicsMultiThreaded => false;
        /// <summary>
        /// Fixed at Direct here; Unity reports the mode the player actually runs in.
        /// </summary>
        public static RenderingThreadingMode renderingThreadingMode => RenderingThreadingMode.Direct;
        /// <summary>
        /// Fixed at zero here; Unity reports the graphics card's memory in megabytes.
        /// </summary>
        public static int graphicsMemorySize => 0;
    }

    public static partial class RenderSettings
    {
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Material skybox { get; set; }
    }

    public static partial class GeometryUtility
    {
        // The six frustum planes (left, right, bottom, top, near, far), computed for real from the camera.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Plane[] planes = new Plane[6];
            CalculateFrustumPlanes(camera, planes);
            return planes;
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Matrix4x4 m = camera.projectionMatrix * camera.worldToCameraMatrix;
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            planes[0] = MakePlane(r3 + r0);
            planes[1] = MakePlane(r3 - r0);
            planes[2] = MakePlane(r3 + r1);
            planes[3] = MakePlane(r3 - r1);
            planes[4] = MakePlane(r3 + r2);
            planes[5] = MakePlane(r3 - r2);
        }

        private static Plane MakePlane(Vector4 v)
        {
            Vector3 normal = new Vector3(v.x, v.y, v.z);
            float length = normal.magnitude;
            return new Plane(normal / length, v.w / length);
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                Vector3 e = bounds.extents;
                float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (plane.GetDistanceToPoint(bounds.center) + r < 0f) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderingThreadingMode
    {
        Direct = 0,
        SingleThreaded = 1,
        MultiThreaded = 2,
        LegacyJobified = 3,
        NativeGraphicsJobs = 4,
        NativeGraphicsJobsWithoutRenderThread = 5
    }

    public partial class CommandBuffer
    {
        public string name { get; set; }

        public void Clear()
        {
        }

        public void Release()
        {
        }

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
        }

        public void SetViewMatrix(Matrix4x4 view)
        {
        }

        public void SetProjectionMatrix(Matrix4x4 proj)
        {
        }

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1)
        {
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
        }
    }

    public partial struct RenderTargetIdentifier
    {
        private readonly Texture m_Texture;

        public RenderTargetIdentifier(Texture tex)
        {
            m_Texture = tex;
        }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);

        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_UNorm = 8
    }
}

namespace UnityEngine
{
    // Imported with `using static` only; nothing of it is used.
    public sealed partial class GraphicsBuffer
    {
    }
}
