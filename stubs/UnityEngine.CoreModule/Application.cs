// Stand-in for UnityEngine.Application: Quit (sets Engine.QuitRequested) and the frame rate setting.
namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            Engine.QuitRequested = true;
        }
    }
}
