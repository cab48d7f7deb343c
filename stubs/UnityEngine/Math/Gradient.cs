// Stand-in for the Unity engine's math types (UnityEngine.Gradient, GradientColorKey, GradientAlphaKey, GradientMode):
// evaluates for real.
using System;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    // A new gradient runs from opaque white to opaque white, as in the engine.
    [Serializable]
    public partial class Gradient
    {
        private GradientColorKey[] m_ColorKeys = new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])m_ColorKeys.Clone(); }
            set { m_ColorKeys = Sorted(value); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])m_AlphaKeys.Clone(); }
            set { m_AlphaKeys = Sorted(value); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // Unity allows at most eight colour keys and eight alpha keys in a gradient. This stub
            // keeps and evaluates any number.
            m_ColorKeys = Sorted(colorKeys);
            m_AlphaKeys = Sorted(alphaKeys);
        }

        private static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            GradientColorKey[] copy = keys != null ? (GradientColorKey[])keys.Clone() : new GradientColorKey[0];
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }

        private static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            GradientAlphaKey[] copy = keys != null ? (GradientAlphaKey[])keys.Clone() : new GradientAlphaKey[0];
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color result = Color.white;
            if (m_ColorKeys.Length > 0)
            {
                int i = 0;
                while (i < m_ColorKeys.Length && m_ColorKeys[i].time < time)
                {
                    i++;
                }
                if (i == 0)
                {
                    result = m_ColorKeys[0].color;
                }
                else if (i == m_ColorKeys.Length)
                {
                    result = m_ColorKeys[m_ColorKeys.Length - 1].color;
                }
                else if (mode == GradientMode.Fixed)
                {
                    result = m_ColorKeys[i].color;
                }
                else
                {
                    GradientColorKey a = m_ColorKeys[i - 1];
                    GradientColorKey b = m_ColorKeys[i];
                    float t = b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f;
                    if (mode == GradientMode.PerceptualBlend)
                    {
                        result = Color.Lerp(a.color.linear, b.color.linear, t).gamma;
                    }
                    else
                    {
                        result = Color.Lerp(a.color, b.color, t);
                    }
                }
            }

            float alpha = 1f;
            if (m_AlphaKeys.Length > 0)
            {
                int i = 0;
                while (i < m_AlphaKeys.Length && m_AlphaKeys[i].time < time)
                {
                    i++;
                }
                if (i == 0)
                {
                    alpha = m_AlphaKeys[0].alpha;
                }
                else if (i == m_AlphaKeys.Length)
                {
                    alpha = m_AlphaKeys[m_AlphaKeys.Length - 1].alpha;
                }
                else if (mode == GradientMode.Fixed)
                {
                    alpha = m_AlphaKeys[i].alpha;
                }
                else
                {
                    GradientAlphaKey a = m_AlphaKeys[i - 1];
                    GradientAlphaKey b = m_AlphaKeys[i];
                    float t = b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f;
                    alpha = Mathf.Lerp(a.alpha, b.alpha, t);
                }
            }
            result.a = alpha;
            return result;
        }
    }
}
