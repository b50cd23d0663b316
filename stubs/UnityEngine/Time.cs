// Stand-in for UnityEngine.Time and Application: settable values that EngineLoop.Tick advances (only what TooManyLags uses).
namespace UnityEngine
{
    /// <summary>
    /// Plain settable values, whereas Unity's are mostly read-only and engine-driven.
    /// </summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
        public static float smoothDeltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; set; }
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static double realtimeSinceStartupAsDouble { get; set; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }
}
