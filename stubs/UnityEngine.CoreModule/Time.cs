// Stand-in for UnityEngine.Time: frame clocks, advanced by Engine.RunFrame.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            // This stub advances realtimeSinceStartup by dt too, whereas Unity measures real
            // wall-clock time.
            realtimeSinceStartup += dt;
        }
    }
}
