using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimSeasons.Tests
{
    /// <summary>The plugin is loaded once per run through the example's host code; each test gets a
    /// fresh world.</summary>
    internal static class TestHost
    {
        internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "vs-tests-" + System.Environment.ProcessId);
        private static bool _world;

        internal static void NewWorld()
        {
            Host.LoadPlugin(ConfigDir);
            if (_world) Host.StopWorld();
            // A locked season and the cheat switch are the world's and the player's, not the next test's.
            string worlds = Path.Combine(ConfigDir, "ValheimSeasons", "worlds");
            if (Directory.Exists(worlds)) Directory.Delete(worlds, true);
            global::Terminal.m_cheat = false;
            global::Terminal.Lines.Clear();
            global::MessageHud.Shown.Clear();
            Host.StartWorld();
            _world = true;
        }

        /// <summary>Types a console line and returns what the console printed for it.</summary>
        internal static string Type(string line, float seconds = 3f)
        {
            int from = global::Terminal.Lines.Count;
            Host.Type(line, seconds);
            return string.Join("\n", global::Terminal.Lines.GetRange(from, global::Terminal.Lines.Count - from));
        }
    
        internal static UnityEngine.Material Mat(string name) =>
            UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Material>().First(m => m.name == name);

        /// <summary>Frames pass until done (coroutines and worker threads), at most 60 s.</summary>
        internal static void Until(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed.TotalSeconds < 60, "timed out");
                UnityEngine.Engine.Frame();
                System.Threading.Thread.Sleep(1);
            }
        }
    }
}
