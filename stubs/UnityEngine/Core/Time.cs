// Stand-in for UnityEngine.Time: game time advances a fixed 1/60 s a frame (scaled by timeScale), real time is a Stopwatch.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal const float FrameStep = 1f / 60f;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double s_Time, s_Unscaled;

        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float unscaledTime => (float)s_Unscaled;
        public static double unscaledTimeAsDouble => s_Unscaled;
        /// <summary>
        /// Always 1/60 s times timeScale here, unlike Unity, which measures how long the last frame
        /// took.
        /// </summary>
        public static float deltaTime { get; private set; } = FrameStep;
        public static float unscaledDeltaTime { get; private set; } = FrameStep;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        internal static void BeginFrame()
        {
            frameCount++;
            unscaledDeltaTime = FrameStep;
            deltaTime = FrameStep * timeScale;
        }

        internal static void Advance()
        {
            s_Unscaled += FrameStep;
            s_Time += FrameStep * timeScale;
        }

        internal static void Reset()
        {
            s_Time = s_Unscaled = 0;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            deltaTime = unscaledDeltaTime = FrameStep;
        }
    }
}
