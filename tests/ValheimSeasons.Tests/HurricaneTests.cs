/*
 * Tests the hurricane feature through console commands. A test storm called near a sea spot must
 * pull the locally owned ship toward its eye with a sideways swirl, and must wear down a ship
 * sitting in the eye. The season and a config switch decide how many eye slots exist. The same
 * seed and time must list the same eyes, and a world patched to have no sea gives slots but no
 * eyes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimSeasons.Tests
{
    /// <summary>Hurricanes: the test storm's pull and eye, the eyes per season, seed and world.</summary>
    public class HurricaneTests
    {
        /// <summary>devcommands, then a test storm ahead of the player at the sea spot; returns the storm.</summary>
        private static Hurricane.Storm CallStorm()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("goto 1500 0");
            // The 0f wait reads the reply at once. The storm is then the first Storm object found.
            Assert.Contains("test hurricane ~160m away", TestHost.Type("season hurricane", 0f));
            return Object.FindObjectsByType<Hurricane.Storm>(FindObjectsSortMode.None)[0];
        }

        /// <summary>A Karve spawned 3 m ahead of a player standing `back` m south and `side` m east of the eye.</summary>
        private static global::Ship ShipAt(Vector3 eye, float side, float back)
        {
            // The player stands 3 m south of the wanted spot, so a Karve spawned 3 m ahead lands
            // on it. The ship is picked out by lying within 1 m of that spot at height 30; null if
            // none does.
            TestHost.Type("goto " + (eye.x + side) + " " + (eye.z - back - 3f), 0f);
            TestHost.Type("spawn Karve", 0f);
            foreach (global::Ship s in Object.FindObjectsByType<global::Ship>(FindObjectsSortMode.None))
                if ((s.transform.position - new Vector3(eye.x + side, 30f, eye.z - back)).magnitude < 1f) return s;
            return null;
        }

        /// <summary>Summer, ten minutes on: the eyes 'season hurricane where' lists.</summary>
        private static string SummerEyes()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("season set summer");
            TestHost.Type("skiptime 600");
            return TestHost.Type("season hurricane where");
        }

        [Fact]
        public void TestStormPullsTheOwnedShipTowardTheEyeWithASwirl()
        {
            Hurricane.Storm storm = CallStorm();
            Vector3 eye = storm.transform.position;
            // The eye must lie 130 to 200 m from the player's spot, over ground lower than 26.
            Assert.InRange((eye - new Vector3(1500f, 30f, 0f)).magnitude, 130f, 200f);
            Assert.True(global::ZoneSystem.instance.GetGroundHeight(eye) < 26f);
            global::Ship mine = ShipAt(eye, 0f, 40f);
            global::Ship other = ShipAt(eye, 40f, 0f);
            // This ship gets another owner id, and it must stay still: only the locally owned ship
            // is pushed.
            other.GetComponent<ZNetView>().GetZDO().SetOwner(777);

            Engine.Run(4f);
            Vector3 v = mine.GetComponent<Rigidbody>().velocity;
            Vector3 to = (storm.transform.position - mine.transform.position).normalized;
            Assert.True(Vector3.Dot(v, to) > 0.5f, "toward the eye: " + v);
            // The sideways part, the y of the cross product, must exceed 0.3 of the part toward
            // the eye; that is the swirl.
            Assert.True(Mathf.Abs(Vector3.Cross(to, v).y) > 0.3f * Vector3.Dot(v, to), "sideways: " + v);
            Assert.Equal(Vector3.zero, other.GetComponent<Rigidbody>().velocity);
            Assert.Equal("ThunderStorm", global::EnvMan.instance.m_debugEnv);

            // Turning the storm off removes the object and clears the forced environment to an
            // empty string.
            Assert.Contains("test hurricane removed", TestHost.Type("season hurricane off"));
            Assert.Empty(Object.FindObjectsByType<Hurricane.Storm>(FindObjectsSortMode.None));
            Assert.Equal("", global::EnvMan.instance.m_debugEnv);
        }

        [Fact]
        public void AShipInTheEyeLosesShipDamageEveryTwoSeconds()
        {
            Hurricane.Storm storm = CallStorm();
            Engine.Run(8f);
            // After 8 s of running, the ship is placed 3 m south of the eye.
            WearNTear hull = ShipAt(storm.transform.position, 0f, 3f).GetComponent<WearNTear>();
            float last = hull.m_health, lastAt = -1f;
            int hits = 0;
            // Steps one fixed frame at a time for 7 s. Each drop in health must be 35 (to 2
            // decimals) and come 2 s after the one before (to 1 decimal). That leaves 3 or 4 hits,
            // depending on when the first one falls.
            for (float t = 0f; t < 7f; t += Time.fixedDeltaTime)
            {
                Engine.Frame();
                if (hull.m_health == last) continue;
                Assert.Equal(35f, last - hull.m_health, 2);
                if (lastAt >= 0f) Assert.Equal(2f, t - lastAt, 1);
                last = hull.m_health;
                lastAt = t;
                hits++;
            }
            Assert.InRange(hits, 3, 4);
        }

        [Fact]
        public void TheCountFollowsTheSeasonAndTheConfigSwitch()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("season set spring");
            // Eye slots per season: 2 in spring, 4 in fall, none in winter. Summer has 3, as the
            // tests below show.
            Assert.Contains("2 slot(s) this season", TestHost.Type("season hurricane where"));
            TestHost.Type("season set fall");
            Assert.Contains("4 slot(s) this season", TestHost.Type("season hurricane where"));
            TestHost.Type("season set winter");
            Assert.Contains("no hurricanes this season", TestHost.Type("season hurricane where"));
            ConfigEntryBase on = Plugin.Cfg[new ConfigDefinition("10 - Hurricanes (server)", "Hurricanes")];
            try
            {
                TestHost.Type("season set summer");
                // The switch is turned off in summer and the wait lets it apply. The finally block
                // sets it back to true, not to the value it had before.
                on.BoxedValue = false;
                TestHost.Type("wait 3");
                Assert.Contains("hurricanes are off in the config", TestHost.Type("season hurricane where"));
            }
            finally { on.BoxedValue = true; }
        }

        [Fact]
        public void TheSameSeedAndTimeGiveTheSameEyes()
        {
            string first = SummerEyes();
            // Each eye line holds 'min left', so three of them means three eyes. A second new
            // world must give the same text.
            Assert.Equal(3, first.Split("min left").Length - 1);
            Assert.Equal(first, SummerEyes());
        }

        /// <summary>
        /// Harmony prefix: sets the result to Meadows and returns false, so the game's GetBiome is
        /// skipped and every point is land.
        /// </summary>
        private static bool AllLand(ref Heightmap.Biome __result)
        {
            __result = Heightmap.Biome.Meadows;
            return false;
        }

        [Fact]
        public void AnAllLandWorldGivesNoEyes()
        {
            Harmony harmony = new Harmony("tests.hurricane.allland");
            harmony.Patch(AccessTools.Method(typeof(WorldGenerator), "GetBiome", new[] { typeof(float), typeof(float) }),
                new HarmonyMethod(typeof(HurricaneTests), nameof(AllLand)));
            try
            {
                string eyes = SummerEyes();
                Assert.Contains("3 slot(s) this season", eyes);
                // All 3 slots are reported calm because no sea is found. The patch is removed in
                // finally so later tests get the real world.
                Assert.Equal(3, eyes.Split("calm right now").Length - 1);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }
    }
}
