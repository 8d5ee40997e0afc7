// Stand-in for the Unity engine: the screen's size (placeholder for the core part's Screen).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }
}
