// Stand-in for the Unity engine's clock: it advances with the host's frames.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// Counts the host's frame steps, not wall-clock time as Unity does.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeSinceLevelLoad => time - LevelLoaded;
        public static int frameCount { get; private set; }
        internal static float LevelLoaded;

        /// <summary>The host, once a frame.</summary>
        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
            frameCount++;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }
}
