// Stand-in for the Unity engine (UnityEngine.Time): the clock of the frame loop that tests and the start drive.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedUnscaledTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => timeScale == 0f ? fixedDeltaTime : fixedDeltaTime / timeScale;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// Unlike Unity, which smooths deltaTime over recent frames, this stub returns the current
        /// deltaTime unchanged.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Unlike Unity, where realtimeSinceStartup (and its double form below) is wall-clock time
        /// that keeps running between frames, this stub returns the summed unscaled frame time,
        /// which advances only when a frame begins.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => time - s_LevelLoadTime;
        public static bool inFixedTimeStep { get; private set; }

        private static float s_FrameDeltaTime;
        private static float s_LevelLoadTime;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            s_FrameDeltaTime = Mathf.Min(dt, maximumDeltaTime) * timeScale;
            deltaTime = s_FrameDeltaTime;
            time += deltaTime;
        }

        internal static void BeginFixedStep()
        {
            inFixedTimeStep = true;
            fixedTime += fixedDeltaTime;
            fixedUnscaledTime += fixedUnscaledDeltaTime;
            deltaTime = fixedDeltaTime;
        }

        internal static void EndFixedStep()
        {
            inFixedTimeStep = false;
            deltaTime = s_FrameDeltaTime;
        }

        internal static void LevelLoaded() => s_LevelLoadTime = time;

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTime = fixedUnscaledTime = s_FrameDeltaTime = s_LevelLoadTime = 0f;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 0.3333333f;
            timeScale = 1f;
        }
    }
}
