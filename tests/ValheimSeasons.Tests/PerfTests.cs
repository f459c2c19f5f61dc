/*
 * Covers the 'season perf' command and the check for another seasons plugin. The perf tests count
 * the plugin's particle emitters, look at a leaf material's texture and read the heath flower
 * clutter's biome mask. Each group that is turned off must stay off through a 20 s wait and come
 * back when turned on. The conflict tests register a fake plugin in BepInEx's chainloader, capture
 * the console log while a world starts and read what the player was shown. They reset the
 * checker's static state before and after, so each test is a new session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimSeasons.Tests
{
    /// <summary>`season perf` (measuring, turning groups off and on) and the check for another seasons plugin.</summary>
    public class PerfTests
    {
        /// <summary>
        /// Counts the particle systems the plugin made, found by the ValheimSeasons name prefix.
        /// </summary>
        private static int Emitters() =>
            UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Count(p => p.name.StartsWith("ValheimSeasons"));

        /// <summary>
        /// First throws if the heath flower clutter is absent.
        /// </summary>
        private static ClutterSystem.Clutter Flowers() =>
            ClutterSystem.instance.m_clutter.First(c => c.m_prefab.name == "grasscross_heath_flower");

        [Fact]
        public void PerfReportsAfterThreeSecondsWaitAndFiveOfMeasuring()
        {
            TestHost.NewWorld();
            // The report needs 3 s of waiting plus 5 s of measuring. At 7.9 s nothing is there;
            // 0.2 s later, at 8.1 s, it is.
            Assert.DoesNotContain("Average FPS", TestHost.Type("season perf", 7.9f));
            string report = TestHost.Type("wait 0.2");
            Assert.Contains("Average FPS 50 | mod (systems) ", report);
            Assert.Matches(@"mod \(systems\) \d+\.\d{3} ms/frame", report);
            // There are five timing lines, each with its peak.
            Assert.Equal(5, Regex.Matches(report, @"ms \(peak ").Count);
            Assert.Matches(@"mod particles: [1-9]\d* system\(s\), \d+ live particle\(s\) \| Butterflies x", report);
            Assert.Contains("textures generated in memory: ", report);
            // Nothing was turned off, so every group reads no.
            Assert.Contains("turned off now: textures=no flowers=no particles=no", report);
        }

        [Fact]
        public void ParticlesOffRemovesTheEmittersAtOnceAndOnBringsThemBack()
        {
            TestHost.NewWorld();
            TestHost.Until(() => Emitters() > 0);
            // The reply lists what is off after the toggle, so yes means particles are now off.
            // The emitters are gone at once.
            Assert.Contains("particles=yes", TestHost.Type("season perf particles"));
            Assert.Equal(0, Emitters());
            TestHost.Type("wait 20");
            Assert.Equal(0, Emitters());
            Assert.Contains("particles=no", TestHost.Type("season perf particles"));
            TestHost.Until(() => Emitters() > 0);
        }

        [Fact]
        public void TexturesOffPutsTheGameTexturesBackAndOnPaintsAgain()
        {
            TestHost.NewWorld();
            Material leaf = TestHost.Mat("beech_leaf");
            // SourceOf gives the game's own texture behind the painted one. Turning textures off
            // must restore that very object.
            Texture original = SeasonPainter.SourceOf(leaf.mainTexture);
            TestHost.Until(() => leaf.mainTexture != original);
            TestHost.Type("season perf textures");
            Assert.Same(original, leaf.mainTexture);
            TestHost.Type("wait 20");
            Assert.Same(original, leaf.mainTexture);
            TestHost.Type("season perf textures");
            TestHost.Until(() => leaf.mainTexture != original);
        }

        [Fact]
        public void FlowersOffPutsTheGameCluttersBackAndOnSpreadsThemAgain()
        {
            TestHost.NewWorld();
            TestHost.Until(() => (Flowers().m_biome & Heightmap.Biome.Meadows) != 0);
            TestHost.Type("season perf flowers");
            // Turned off, the flower clutter is back to Plains only; turned on, Meadows is added
            // again.
            Assert.Equal(Heightmap.Biome.Plains, Flowers().m_biome);
            TestHost.Type("wait 20");
            Assert.Equal(Heightmap.Biome.Plains, Flowers().m_biome);
            TestHost.Type("season perf flowers");
            TestHost.Until(() => (Flowers().m_biome & Heightmap.Biome.Meadows) != 0);
        }

        [Fact]
        public void AllTurnsEverythingOffWhileAnyIsOnThenOnAndBogusGivesTheUsage()
        {
            TestHost.NewWorld();
            TestHost.Type("season perf flowers");
            // With flowers already off, 'all' turns every group off. With every group off, 'all'
            // turns them all on.
            Assert.Contains("textures=yes flowers=yes particles=yes", TestHost.Type("season perf all"));
            Assert.Contains("textures=no flowers=no particles=no", TestHost.Type("season perf all"));
            Assert.Contains("usage: season perf | season perf <textures|flowers|particles|all>", TestHost.Type("season perf bogus"));
        }

        // A new session: the plugin list is scanned again at the next game start and the player told again.
        private static void NewSession()
        {
            // Reflection clears the private statics. A null list makes the plugins be scanned
            // again, and false lets the player be told again.
            AccessTools.Field(typeof(ConflictCheck), "_found").SetValue(null, null);
            AccessTools.Field(typeof(ConflictCheck), "_shown").SetValue(null, false);
        }

        // Starts a world (a new session) with another plugin registered as the chainloader does; returns the log.
        private static string WorldWith(string guid, string name)
        {
            NewSession();
            // A null guid registers nothing, which tests a game with no other plugin.
            if (guid != null) Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0") };
            TextWriter was = System.Console.Out;
            var log = new StringWriter();
            // Console output is redirected to capture the log. It is restored in finally even if
            // starting the world throws.
            System.Console.SetOut(log);
            try { TestHost.NewWorld(); }
            finally { System.Console.SetOut(was); }
            return log.ToString();
        }

        [Theory]
        [InlineData("someone.seasons", "Seasons")]
        [InlineData("someone.seasonality", "Weather Plus")]
        public void AnotherSeasonsPluginIsWarnedOfInTheLogAndToThePlayerOnce(string guid, string name)
        {
            try
            {
                // The second case is found by its guid even though its name has no 'season'.
                string log = WorldWith(guid, name);
                Assert.Contains("[Warning:ValheimSeasons] Another seasons mod is installed: " + name + " (" + guid + ")", log);
                string msg = "ValheimSeasons: another seasons mod is installed (" + name + " (" + guid + ")). Using only one is recommended.";
                // The warning is shown once at the screen's center and once in the terminal.
                Assert.Equal(new[] { "[Center] " + msg }, MessageHud.Shown);
                Assert.Single(Terminal.Lines, l => l.EndsWith(msg));
                // A second world in the same session shows nothing.
                TestHost.NewWorld();
                Assert.Empty(MessageHud.Shown);
                Assert.DoesNotContain(Terminal.Lines, l => l.Contains("another seasons mod"));
            }
            finally
            {
                Chainloader.PluginInfos.Remove(guid);
                NewSession();
            }
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("someone.seasonality.menu", "Seasons Menu")]
        public void NoOtherSeasonsPluginOrAMenuSaysNothing(string guid, string name)
        {
            try
            {
                // Neither no other plugin nor the menu plugin gives a warning.
                Assert.DoesNotContain("Another seasons mod", WorldWith(guid, name));
                Assert.Empty(MessageHud.Shown);
                Assert.DoesNotContain(Terminal.Lines, l => l.Contains("another seasons mod"));
            }
            finally
            {
                if (guid != null) Chainloader.PluginInfos.Remove(guid);
                NewSession();
            }
        }
    }
}
