// Stand-in for the Nature Renderer library (VisualDesignCafe.Rendering.Nature): plain, renders nothing; the component
// holds its settings and the last refresh it was asked for.
using System;
using UnityEngine;

namespace VisualDesignCafe.Rendering.Nature
{
    public partial class NatureRenderer : MonoBehaviour
    {
        [Flags]
        public enum RefreshFlags
        {
            None = 0,
            RenderHoles = 1,
        }

        public float DetailDistance { get; set; } = 200f;
        public UnityEngine.Rendering.ShadowCastingMode GrassShadowCastingMode { get; set; }

        public RefreshFlags pendingRefreshFlags { get; private set; }

        public void RefreshDelayed(RefreshFlags flags, int frames)
        {
            pendingRefreshFlags |= flags;
        }
    }
}
