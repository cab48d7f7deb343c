// Stand-in for the Unity engine's UI module and the Unity UI package (UnityEngine.Canvas, CanvasGroup, CanvasRenderer; UnityEngine.UI.CanvasScaler, GraphicRaycaster): settings held, a screen-space camera canvas laid out to its camera's view, nothing drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        // A field-like event, as the engine's: its private static backing field of the same name is what a caller
        // reads by reflection. Nothing is drawn, so nothing raises it.
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public int targetDisplay { get; set; }

        public bool isRootCanvas
        {
            get
            {
                Transform p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>() == null;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                        root = c;
                }
                return root;
            }
        }

        /// <summary>
        /// Does nothing here; in Unity it raises willRenderCanvases so pending layout and graphic
        /// rebuilds run at once.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }

        // As the engine does before each frame is drawn: a root screen-space camera canvas faces its camera at the plane
        // distance, its rect the camera's pixel rect, scaled to fill the camera's current view.
        internal static void LayOutCameraCanvases()
        {
            foreach (Canvas canvas in FindObjectsOfType<Canvas>())
            {
                Camera camera = canvas.worldCamera;
                if (canvas.renderMode != RenderMode.ScreenSpaceCamera || camera == null || !canvas.isRootCanvas) continue;
                Rect view = camera.pixelRect;
                float height = camera.orthographic ? 2f * camera.orthographicSize : 2f * canvas.planeDistance * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
                canvas.transform.SetPositionAndRotation(camera.transform.position + camera.transform.forward * canvas.planeDistance, camera.transform.rotation);
                canvas.transform.localScale = Vector3.one * (height / view.height * canvas.scaleFactor);
                ((RectTransform)canvas.transform).sizeDelta = view.size / canvas.scaleFactor;
            }
        }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        [SerializeField]
        private float m_Alpha = 1f;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed partial class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;

        public bool cull { get; set; }

        public void SetColor(Color color)
        {
            m_Color = color;
        }

        public Color GetColor()
        {
            return m_Color;
        }

        public void SetAlpha(float alpha)
        {
            m_Color.a = alpha;
        }

        public float GetAlpha()
        {
            return m_Color.a;
        }
    }
}

namespace UnityEngine.UI
{
    // The scale is worked out as the package does and handed to the canvas; nothing is drawn with it.
    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2
        }

        private const float kLogBase = 2f;

        [SerializeField]
        private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;

        [SerializeField]
        protected float m_ReferencePixelsPerUnit = 100f;

        [SerializeField]
        protected float m_ScaleFactor = 1f;

        [SerializeField]
        protected Vector2 m_ReferenceResolution = new Vector2(800f, 600f);

        [SerializeField]
        protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;

        [SerializeField]
        protected float m_MatchWidthOrHeight;

        private Canvas m_Canvas;
        private float m_PrevScaleFactor = 1f;
        private float m_PrevReferencePixelsPerUnit = 100f;

        public ScaleMode uiScaleMode
        {
            get => m_UiScaleMode;
            set => m_UiScaleMode = value;
        }

        public float referencePixelsPerUnit
        {
            get => m_ReferencePixelsPerUnit;
            set => m_ReferencePixelsPerUnit = value;
        }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set => m_ScaleFactor = Mathf.Max(0.01f, value);
        }

        public Vector2 referenceResolution
        {
            get => m_ReferenceResolution;
            set => m_ReferenceResolution = value;
        }

        public ScreenMatchMode screenMatchMode
        {
            get => m_ScreenMatchMode;
            set => m_ScreenMatchMode = value;
        }

        public float matchWidthOrHeight
        {
            get => m_MatchWidthOrHeight;
            set => m_MatchWidthOrHeight = value;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_Canvas = GetComponent<Canvas>();
            Handle();
        }

        protected override void OnDisable()
        {
            SetScaleFactor(1);
            SetReferencePixelsPerUnit(100);
            base.OnDisable();
        }

        protected virtual void Update()
        {
            Handle();
        }

        protected virtual void Handle()
        {
            if (m_Canvas == null || !m_Canvas.isRootCanvas)
                return;
            // World-space canvases are left alone here; the package sets their scale factor from
            // its dynamic pixels per unit and their reference pixels per unit as well.
            if (m_Canvas.renderMode == RenderMode.WorldSpace)
                return;
            switch (m_UiScaleMode)
            {
                case ScaleMode.ConstantPixelSize:
                    HandleConstantPixelSize();
                    break;
                case ScaleMode.ScaleWithScreenSize:
                    HandleScaleWithScreenSize();
                    break;
                case ScaleMode.ConstantPhysicalSize:
                    // Physical size is handled as constant pixel size here, so the scale factor
                    // field is used; the package instead scales by the screen's DPI against its
                    // target DPI.
                    HandleConstantPixelSize();
                    break;
            }
        }

        protected virtual void HandleConstantPixelSize()
        {
            SetScaleFactor(m_ScaleFactor);
            SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
        }

        protected virtual void HandleScaleWithScreenSize()
        {
            Vector2 screenSize = new Vector2(Screen.width, Screen.height);
            float scale = 0;
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.MatchWidthOrHeight:
                {
                    float logWidth = Mathf.Log(screenSize.x / m_ReferenceResolution.x, kLogBase);
                    float logHeight = Mathf.Log(screenSize.y / m_ReferenceResolution.y, kLogBase);
                    float logWeightedAverage = Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight);
                    scale = Mathf.Pow(kLogBase, logWeightedAverage);
                    break;
                }
                case ScreenMatchMode.Expand:
                    scale = Mathf.Min(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                    break;
                case ScreenMatchMode.Shrink:
                    scale = Mathf.Max(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                    break;
            }
            SetScaleFactor(scale);
            SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
        }

        protected void SetScaleFactor(float scaleFactor)
        {
            if (scaleFactor == m_PrevScaleFactor)
                return;
            if (m_Canvas != null)
                m_Canvas.scaleFactor = scaleFactor;
            m_PrevScaleFactor = scaleFactor;
        }

        protected void SetReferencePixelsPerUnit(float referencePixelsPerUnit)
        {
            if (referencePixelsPerUnit == m_PrevReferencePixelsPerUnit)
                return;
            if (m_Canvas != null)
                m_Canvas.referencePixelsPerUnit = referencePixelsPerUnit;
            m_PrevReferencePixelsPerUnit = referencePixelsPerUnit;
        }
    }

    // Nothing is rendered, so a raycast reports no graphic hit.
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics { get; set; } = true;

        public override Camera eventCamera
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    return null;
                // A world-space canvas with no camera gives null here; the package falls back to
                // Camera.main.
                return canvas.worldCamera;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
        }
    }
}
