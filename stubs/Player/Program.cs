// Stand-in for the Unity engine's player: starts the game, runs its frames and reads the device lines from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

namespace Player
{
    public static class Program
    {
        const float k_DefaultFrameRate = 60f;

        public static int Main(string[] args)
        {
            // In batch mode there is no screen and no device: standard input belongs to the game.
            var lines = new BlockingCollection<string>();
            if (!Application.isBatchMode)
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                        lines.Add(line);
                }) { IsBackground = true }.Start();

            Engine.Boot(Assembly.Load("Runtime"));
            var clock = Stopwatch.StartNew();
            double last = 0, waitUntil = 0;
            while (!Application.IsQuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                Engine.Frame((float)(now - last));
                last = now;
                // One device line between two frames, so that each line sees the frame that the last one caused.
                if (!Application.IsQuitRequested && now >= waitUntil && lines.TryTake(out var line))
                    waitUntil = now + Execute(line.Trim());
                // A target rate of zero or below paces frames at 60 per second in this stub,
                // unlike Unity, where -1 leaves the pace to the platform default, which on desktop
                // is as fast as it can.
                float rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : k_DefaultFrameRate;
                double sleep = last + 1.0 / rate - clock.Elapsed.TotalSeconds;
                if (sleep > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            Engine.Reset();
            Console.Out.Flush();
            return 0;
        }

        /// <summary>Runs one device line; returns how long to wait before the next one.</summary>
        static double Execute(string line)
        {
            if (line.Length == 0 || line.StartsWith("#"))
                return 0;
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 2 ? string.Join(' ', words, 2, words.Length - 2) : string.Empty;
            switch (words[0])
            {
                case "screen":
                    Console.Out.Write("--- screen ---\n" + Device.Screen() + "--- end of screen ---\n");
                    break;
                case "click" when words.Length >= 2:
                    Device.Click(words[1], rest);
                    break;
                case "type" when words.Length >= 2:
                    Device.Type(words[1], rest);
                    break;
                case "select" when words.Length == 3 && int.TryParse(words[2], out int index):
                    Device.Select(words[1], index);
                    break;
                case "key" when words.Length >= 2:
                    Device.Key(words[1], UpDown(words));
                    break;
                case "mouse" when words.Length >= 2:
                    Device.MouseButton(words[1], UpDown(words));
                    break;
                case "look" when words.Length == 3:
                    Device.Look(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                    break;
                case "wait" when words.Length == 2:
                    return double.Parse(words[1], CultureInfo.InvariantCulture);
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Console.Out.WriteLine($"[Player] unknown line: {line}");
                    break;
            }
            return 0;
        }

        static bool? UpDown(string[] words) => words.Length > 2 ? words[2] == "down" : (bool?)null;
    }
}
