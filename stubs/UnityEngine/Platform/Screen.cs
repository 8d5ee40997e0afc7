// Stand-in for the Unity engine: the window, its one display and the cursor, as plain holders of what is set.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => $"{width} x {height}";
    }

    public struct DisplayInfo
    {
        public ulong handle;
        public int width;
        public int height;
        public string name;
    }

    /// <summary>The stand-in's screen: one display of 1920 x 1080 with three window sizes; the window keeps the size and mode set.</summary>
    public static class Screen
    {
        static readonly DisplayInfo s_Display = new DisplayInfo { handle = 1, width = 1920, height = 1080, name = "Stand-in display" };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static DisplayInfo mainWindowDisplayInfo { get; private set; } = s_Display;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(s_Display);
        }

        /// <summary>Moves the window to the display; the move is done on the next frame.</summary>
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            var target = display;
            return new AsyncOperation(() => mainWindowDisplayInfo = target);
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
