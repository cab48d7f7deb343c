// Stand-in for the Unity UI package (UnityEngine.UI layout groups, LayoutElement, ContentSizeFitter, LayoutRebuilder, Mask, RectMask2D, Shadow, Outline, AspectRatioFitter): the layout groups place their active children for real
// (on the rebuilder's call and in the frame's layout pass), from their upper left corner, each child its own size (a grid's its cell size); other settings held.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class LayoutGroup : UIBehaviour
    {
        // As the engine does before each frame is drawn: every active group places its children.
        internal static void LayOutAll()
        {
            foreach (LayoutGroup group in FindObjectsOfType<LayoutGroup>())
                group.SetLayout();
        }

        internal abstract void SetLayout();

        // The children the group places: its active children that are rect transforms.
        protected List<RectTransform> RectChildren()
        {
            var children = new List<RectTransform>();
            foreach (Transform child in transform)
                if (child is RectTransform rect && child.gameObject.activeInHierarchy)
                    children.Add(rect);
            return children;
        }

        // As the engine places a child along an axis (0 across, 1 down): anchored at the group's upper left corner, pos in from it, the given size.
        protected static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            rect.anchorMin = rect.anchorMax = Vector2.up;
            Vector2 sizeDelta = rect.sizeDelta;
            sizeDelta[axis] = size;
            rect.sizeDelta = sizeDelta;
            Vector2 position = rect.anchoredPosition;
            position[axis] = axis == 0 ? pos + size * rect.pivot[axis] : -pos - size * (1f - rect.pivot[axis]);
            rect.anchoredPosition = position;
        }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }

        // The children one after another along the axis, spacing apart.
        protected void SetChildrenAlongAxis(int axis)
        {
            List<RectTransform> children = RectChildren();
            if (reverseArrangement)
                children.Reverse();
            float pos = 0f;
            foreach (RectTransform child in children)
            {
                Vector2 size = child.rect.size;
                SetChildAlongAxis(child, axis, pos, size[axis]);
                SetChildAlongAxis(child, 1 - axis, 0f, size[1 - axis]);
                pos += size[axis] + spacing;
            }
        }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override void SetLayout() => SetChildrenAlongAxis(0);
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override void SetLayout() => SetChildrenAlongAxis(1);
    }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft = 0,
            UpperRight = 1,
            LowerLeft = 2,
            LowerRight = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        [SerializeField]
        private int m_ConstraintCount = 2;

        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }

        public int constraintCount
        {
            get => m_ConstraintCount;
            set => m_ConstraintCount = Mathf.Max(1, value);
        }

        // The children in cells, row by row: as many columns as the constraint gives, or as fit across the group.
        internal override void SetLayout()
        {
            List<RectTransform> children = RectChildren();
            int columns = constraint == Constraint.FixedColumnCount ? constraintCount
                : constraint == Constraint.FixedRowCount ? Mathf.CeilToInt(children.Count / (float)constraintCount - 0.001f)
                : Mathf.FloorToInt((((RectTransform)transform).rect.width + spacing.x + 0.001f) / (cellSize.x + spacing.x));
            columns = Mathf.Max(1, columns);
            for (int i = 0; i < children.Count; i++)
            {
                SetChildAlongAxis(children[i], 0, i % columns * (cellSize.x + spacing.x), cellSize.x);
                SetChildAlongAxis(children[i], 1, i / columns * (cellSize.y + spacing.y), cellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
            FitInParent,
            EnvelopeParent
        }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    // A forced rebuild places the children of every active group under the root (none when there is no root) now; a marked one waits for the frame's layout pass.
    public partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
                return;
            foreach (LayoutGroup group in layoutRoot.GetComponentsInChildren<LayoutGroup>())
                group.SetLayout();
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : UIBehaviour
    {
    }

    public abstract partial class BaseMeshEffect : UIBehaviour
    {
    }

    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public partial class Outline : Shadow
    {
    }
}
