// Stand-in for the Unity engine (CoreModule: UnityEngine.Camera): nothing is drawn, a render raises its callbacks; projections between world, viewport and screen are computed for real from the transform, fov and screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    [System.Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }

    public enum TransparencySortMode
    {
        Default = 0,
        Perspective = 1,
        Orthographic = 2,
        CustomAxis = 3
    }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private Matrix4x4? m_ProjectionMatrix;
        private Matrix4x4? m_WorldToCameraMatrix;

        // The camera being rendered; nothing is rendered, so there is none.
        public static Camera current => null;

        public static Camera main
        {
            get
            {
                foreach (Camera camera in allCameras)
                {
                    if (camera.CompareTag("MainCamera")) return camera;
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                List<Camera> cameras = new List<Camera>();
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (camera.isActiveAndEnabled) cameras.Add(camera);
                }
                cameras.Sort((a, b) => a.depth.CompareTo(b.depth));
                return cameras.ToArray();
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public float[] layerCullDistances { get; set; } = new float[32];
        public TransparencySortMode transparencySortMode { get; set; }
        public Vector3 transparencySortAxis { get; set; } = new Vector3(0f, 0f, 1f);

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }

        public float aspect
        {
            get
            {
                Rect r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_ProjectionMatrix.HasValue) return m_ProjectionMatrix.Value;
                return orthographic ? Ortho(orthographicSize * aspect, orthographicSize, nearClipPlane, farClipPlane) : Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => m_ProjectionMatrix = value;
        }

        // View space is right-handed in Unity: the camera looks down -z.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_WorldToCameraMatrix.HasValue) return m_WorldToCameraMatrix.Value;
                Matrix4x4 flipZ = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
                return flipZ * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
            set => m_WorldToCameraMatrix = value;
        }

        private static Matrix4x4 Perspective(float fov, float aspect, float near, float far)
        {
            float f = 1f / Mathf.Tan(fov * Mathf.Deg2Rad * 0.5f);
            Matrix4x4 m = Matrix4x4.zero;
            m.m00 = f / aspect;
            m.m11 = f;
            m.m22 = (far + near) / (near - far);
            m.m23 = 2f * far * near / (near - far);
            m.m32 = -1f;
            return m;
        }

        private static Matrix4x4 Ortho(float halfWidth, float halfHeight, float near, float far)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = 1f / halfWidth;
            m.m11 = 1f / halfHeight;
            m.m22 = -2f / (far - near);
            m.m23 = -(far + near) / (far - near);
            return m;
        }

        // Nothing is drawn: the render raises each stage's static callback for this camera beside its running behaviours' message of that name.
        public void Render()
        {
            foreach ((CameraCallback callback, string message) in new[] { (onPreCull, "OnPreCull"), (onPreRender, "OnPreRender"), (onPostRender, "OnPostRender") })
            {
                callback?.Invoke(this);
                foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>()) if (mb.m_Started && mb.isActiveAndEnabled) EngineLoop.Call(mb, message);
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // Uses only transform, fov and aspect, so a projectionMatrix or worldToCameraMatrix
            // set by hand is ignored here, unlike Unity, which projects through them.
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight;
            float halfWidth;
            if (orthographic)
            {
                halfHeight = orthographicSize;
                halfWidth = halfHeight * aspect;
                return new Vector3(local.x / halfWidth * 0.5f + 0.5f, local.y / halfHeight * 0.5f + 0.5f, local.z);
            }
            float tan = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            halfHeight = local.z * tan;
            halfWidth = halfHeight * aspect;
            if (Mathf.Approximately(local.z, 0f)) return new Vector3(0.5f, 0.5f, 0f);
            return new Vector3(local.x / halfWidth * 0.5f + 0.5f, local.y / halfHeight * 0.5f + 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfHeight = orthographic ? orthographicSize : position.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float halfWidth = halfHeight * aspect;
            Vector3 local = new Vector3((position.x * 2f - 1f) * halfWidth, (position.y * 2f - 1f) * halfHeight, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 direction = orthographic ? transform.forward : origin - transform.position;
            return new Ray(origin, direction.normalized);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
    }
}
