/*
 * These tests drive a fresh world through console commands and read back the seasonal ambience.
 * They count the plugin's playing particle systems by name and the grass tufts under the
 * ClutterSystem by prefab name. They also count snow footprint clones and check the ground
 * material FootStep reports under the player. Every test starts with Begin, and the season must be
 * set before the later commands are read back. Results are checked right after commands such as
 * tod, goto, spawn and wait, so each assertion reflects the state those commands leave.
 */
using UnityEngine;
using Xunit;
using Ground = global::FootStep.GroundMaterial;

namespace ValheimSeasons.Tests
{
    /// <summary>Seasonal particles around the player, clutter by season, snow footsteps.</summary>
    public class AmbienceTests
    {
        /// <summary>
        /// Read anew on each use, so after NewWorld it is the new world's player.
        /// </summary>
        private static global::Player P => global::Player.m_localPlayer;

        private static void Begin(string season)
        {
            TestHost.NewWorld();
            // Forces the Clear environment so particle and ground checks do not depend on the
            // weather drawn.
            global::EnvMan.instance.m_debugEnv = "Clear";
            TestHost.Type("devcommands");
            TestHost.Type("season set " + season);
        }

        /// <summary>The plugin's emitting particle systems whose object is named ValheimSeasons_{name}.</summary>
        private static int Emitters(string name)
        {
            int n = 0;
            // Stopped systems that still exist are not counted, and the name must match the prefix
            // plus the name exactly.
            foreach (ParticleSystem ps in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
                if (ps.name == "ValheimSeasons_" + name && ps.isPlaying) n++;
            return n;
        }

        private static int Tufts(string prefab)
        {
            int n = 0;
            // Only direct children of the ClutterSystem transform are enumerated, and their names
            // must equal the prefab name exactly.
            foreach (Transform t in global::ClutterSystem.instance.transform) if (t.name == prefab) n++;
            return n;
        }

        /// <summary>
        /// Counts spawned snow footprint instances by their clone name, whatever left them.
        /// </summary>
        private static int Marks() =>
            System.Array.FindAll(Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None), g => g.name == "vfx_footprint_snow(Clone)").Length;

        /// <summary>
        /// Asks the player's own FootStep for the ground material at the player's position, the
        /// same query a step would make.
        /// </summary>
        private static Ground Step() => P.GetComponent<global::FootStep>().GetGroundMaterial(P, P.transform.position);

        [Fact]
        public void FirefliesAtASpringNightGoByDayAndButterfliesCome()
        {
            Begin("spring");
            TestHost.Type("tod 0.95");
            TestHost.Type("wait 5");
            // After five seconds of a spring night, exactly the configured number of firefly
            // emitters must be playing.
            Assert.Equal(Plugin.SpringParticlesCount.Value, Emitters("Fireflies"));
            Assert.Equal(0, Emitters("Butterflies"));
            TestHost.Type("tod 0.5");
            // No wait follows the move to midday, so the fireflies must stop as soon as the time
            // changes.
            Assert.Equal(0, Emitters("Fireflies"));
            Assert.True(Emitters("Butterflies") > 0);
        }

        [Fact]
        public void NothingInsideOrOffBiome()
        {
            Begin("spring");
            TestHost.Type("tod 0.95");
            TestHost.Type("goto 0 0 3001");
            Assert.Equal(0, Emitters("Fireflies"));
            // Per ColdHeatTests, this spot is the Mountain, where no fireflies may play.
            TestHost.Type("goto 0 -600");
            Assert.Equal(0, Emitters("Fireflies"));
            TestHost.Type("season set winter");
            TestHost.Type("tod 0.5");
            // In winter at the Mountain neither diamond dust nor crows may play, while back at the
            // origin both must.
            Assert.Equal(0, Emitters("DiamondDust") + Emitters("Crows"));
            TestHost.Type("goto 0 0");
            Assert.True(Emitters("DiamondDust") > 0 && Emitters("Crows") > 0);
        }

        [Fact]
        public void WinterHidesTheGrassAndSpringBringsItBackWithPlainsFlowers()
        {
            Begin("winter");
            Assert.Equal(0, Tufts("grasscross_meadows"));
            TestHost.Type("season set spring");
            Assert.Equal(30, Tufts("grasscross_meadows"));
            // The Plains' 15 flower tufts also grow in the Meadows, twice as dense by the default SpringFlowerDensity.
            Assert.Equal(30, Tufts("grasscross_heath_flower"));
        }

        [Fact]
        public void WinterFootstepsTurnToSnowOnlyOnPlainGroundOutsideTheMountain()
        {
            Begin("winter");
            Assert.Equal(Ground.Snow, Step());
            TestHost.Type("goto 0 -600");
            // The Mountain keeps its stone even in winter.
            Assert.Equal(Ground.Stone, Step());
            // The Deep North's plain ground keeps the game's own material.
            TestHost.Type("goto 0 6600");
            Assert.Equal(Ground.Default, Step());
            TestHost.Type("goto 0 0");
            TestHost.Type("season set summer");
            // The origin's plain ground reports grass again once the season is summer.
            Assert.Equal(Ground.Grass, Step());
        }

        [Fact]
        public void CreaturesGetTheSnowMarkOnceAndItLastsFootprintSeconds()
        {
            Begin("winter");
            TestHost.Type("spawn Wolf");
            // Each spawned Wolf instance must carry exactly one snow-mark effect, and OnFoot then
            // plays its steps.
            foreach (global::FootStep fs in Object.FindObjectsByType<global::FootStep>(FindObjectsSortMode.None))
            {
                if (!fs.name.StartsWith("Wolf")) continue;
                Assert.Single(fs.m_effects, e => e.m_name == "ValheimSeasons_snow_mark");
                fs.OnFoot();
            }
            // The Wolf prefab itself stays untouched, so the effect is added to instances only.
            Assert.DoesNotContain(global::ZNetScene.instance.GetPrefab("Wolf").GetComponent<global::FootStep>().m_effects,
                e => e.m_name == "ValheimSeasons_snow_mark");
            // The two waits straddle the mark's lifetime by two seconds each way. With
            // FootprintSeconds at 30, the marks are checked at 28 s, while still present, and
            // again at 32 s, when gone.
            TestHost.Type("wait " + (Plugin.FootprintSeconds.Value - 2f));
            Assert.Equal(2, Marks());
            TestHost.Type("wait 4");
            Assert.Equal(0, Marks());
        }
    }
}
