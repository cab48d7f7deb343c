// Stand-in for the Unity engine's math types (UnityEngine.Random): a seedable deterministic generator
// (xorshift128, as the engine uses), computing for real.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        private static State s_State = Seeded(Environment.TickCount);

        private static State Seeded(int seed)
        {
            State st;
            st.s0 = (uint)seed;
            st.s1 = st.s0 * 1812433253u + 1u;
            st.s2 = st.s1 * 1812433253u + 1u;
            st.s3 = st.s2 * 1812433253u + 1u;
            return st;
        }

        public static void InitState(int seed)
        {
            s_State = Seeded(seed);
        }

        public static State state
        {
            get { return s_State; }
            set { s_State = value; }
        }

        private static uint NextUInt()
        {
            uint t = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1;
            s_State.s1 = s_State.s2;
            s_State.s2 = s_State.s3;
            s_State.s3 = (s_State.s3 ^ (s_State.s3 >> 19)) ^ (t ^ (t >> 8));
            return s_State.s3;
        }

        // 0..1, both ends included.
        public static float value
        {
            get { return (NextUInt() & 0x007FFFFFu) * (1f / 8388607f); }
        }

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        // max is excluded; when min > max the range is (max, min]; when equal, min.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                uint span = (uint)(maxExclusive - minInclusive);
                return (int)(minInclusive + (NextUInt() % span));
            }
            if (minInclusive > maxExclusive)
            {
                uint span = (uint)(minInclusive - maxExclusive);
                return (int)(minInclusive - (NextUInt() % span));
            }
            return minInclusive;
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    float sq = p.sqrMagnitude;
                    if (sq <= 1f && sq > 0.0001f)
                    {
                        return p / Mathf.Sqrt(sq);
                    }
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }

        // A uniformly distributed rotation (Shoemake).
        public static Quaternion rotation
        {
            get
            {
                float u1 = value;
                float u2 = value * Mathf.PI * 2f;
                float u3 = value * Mathf.PI * 2f;
                float a = Mathf.Sqrt(1f - u1);
                float b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3)).normalized;
            }
        }

        public static Quaternion rotationUniform
        {
            // Gives the same draw as rotation. In Unity these are two separate properties, and
            // only rotationUniform is documented as uniformly distributed.
            get { return rotation; }
        }

        public static Color ColorHSV()
        {
            return ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        }

        public static Color ColorHSV(float hueMin, float hueMax)
        {
            return ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        }

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax)
        {
            return ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        }

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
        {
            return ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        }

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            float h = Mathf.Lerp(hueMin, hueMax, value);
            float s = Mathf.Lerp(saturationMin, saturationMax, value);
            float v = Mathf.Lerp(valueMin, valueMax, value);
            Color result = Color.HSVToRGB(h, s, v, true);
            result.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return result;
        }
    }
}
