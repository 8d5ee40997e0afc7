// Stand-in for the Unity engine: Application, Time and Debug.
using System;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        static string s_DataPath;

        /// <summary>
        /// Fixed to false here; Unity gives true while the game runs inside the editor.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        /// <summary>Started with -batchmode: no screen and no device; standard input is the game's own.</summary>
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        /// <summary>The version the project settings give (ProjectSettings/Version.txt).</summary>
        public static string version => File.ReadAllText(Path.Combine(Path.GetDirectoryName(dataPath), "ProjectSettings", "Version.txt")).Trim();
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Nothing in this class raises focusChanged, and only this class can raise it, so it never
        /// fires; Unity raises it when the player gains or loses focus.
        /// </summary>
        public static event Action<bool> focusChanged;
        public static event Action quitting;

        /// <summary>True once the game asked to quit; the player's frame loop ends on it.</summary>
        public static bool IsQuitRequested { get; private set; }

        /// <summary>The repository's Assets folder, found above the running program.</summary>
        public static string dataPath => s_DataPath ??= FindDataPath();

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Synotia", "JediArena");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit()
        {
            if (IsQuitRequested)
                return;
            IsQuitRequested = true;
            quitting?.Invoke();
        }

        internal static void ResetQuit() => IsQuitRequested = false;

        static string FindDataPath()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "Assets")) && Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                    return Path.Combine(dir.FullName, "Assets");
            return Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        }
    }

    public static class Time
    {
        static readonly DateTime s_Start = DateTime.UtcNow;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; private set; }
        public static float realtimeSinceStartup => (float)(DateTime.UtcNow - s_Start).TotalSeconds;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTimeAsDouble += dt;
            deltaTime = dt * timeScale;
            timeAsDouble += deltaTime;
        }

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = 0f;
            timeAsDouble = unscaledTimeAsDouble = 0;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("Log", message);
        /// <summary>
        /// The context argument is ignored in every overload here; Unity uses it to select the
        /// object when the message is clicked in the editor console.
        /// </summary>
        public static void Log(object message, Object context) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);

        static void Write(string kind, object message) => Console.Out.WriteLine($"[{kind}] {message}");
    }
}
