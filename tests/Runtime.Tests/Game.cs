using System;
using System.IO;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Runtime.Tests
{
    /// <summary>Starts the game in this process as the player does, with a fresh persistent data folder, and steps its frames.</summary>
    internal static class Game
    {
        public const float k_FrameTime = 1f / 60f;

        public static void Start()
        {
            Engine.Reset();
            string data = Path.Combine(Path.GetTempPath(), "jedi-arena-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", data);
            Engine.Boot(typeof(ApplicationEntryPoint).Assembly);
            Frames(1);
        }

        /// <summary>Ends the game and starts it again on the same persistent data folder, as a second run of the player.</summary>
        public static void Restart()
        {
            Engine.Reset();
            Engine.Boot(typeof(ApplicationEntryPoint).Assembly);
            Frames(1);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Engine.Frame(k_FrameTime);
        }

        /// <summary>Runs frames, in real time, until the condition holds (answers from a service arrive off the frame loop).</summary>
        public static void Until(Func<bool> condition, double seconds = 20)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out; the screen:\n" + Screen);
                Frames(1);
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>A device line, then one frame.</summary>
        public static void Click(string name)
        {
            Device.Click(name);
            Frames(1);
        }

        public static void Type(string name, string text)
        {
            Device.Type(name, text);
            Frames(1);
        }

        public static string Screen => Device.Screen();
    }
}
