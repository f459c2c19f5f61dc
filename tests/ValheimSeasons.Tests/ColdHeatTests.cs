/*
 * These tests check winter cold and freezing, warming food, torch and lava heat, the replacements
 * for Wet, and summer heat. Each one reads status effects on the local player after console
 * commands. Has looks effects up by the stable hash of their name. Some tests fetch an effect
 * through the plugin's Survival hashes to read its remaining time or speed modifier. Tests that
 * change a config entry restore it in a finally block, because Plugin.Cfg is shared by every test
 * in the run.
 */
using BepInEx.Configuration;
using Xunit;

namespace ValheimSeasons.Tests
{
    /// <summary>Winter cold and freezing, hot food, torch and lava heat, wet swaps, summer heat.</summary>
    public class ColdHeatTests
    {
        private static global::Player P => global::Player.m_localPlayer;
        /// <summary>
        /// The name is hashed with GetStableHashCode, the same key the status-effect manager files
        /// effects under.
        /// </summary>
        private static bool Has(string effect) => P.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        /// <summary>A fresh world under a clear sky, the player dry, cheats on and the season set.</summary>
        private static void Begin(string season)
        {
            TestHost.NewWorld();
            global::EnvMan.instance.m_debugEnv = "Clear";
            TestHost.Type("devcommands");
            P.GetSEMan().RemoveStatusEffect("Wet".GetStableHashCode());
            // A null season skips the command, leaving the season the new world's clock gives.
            if (season != null) TestHost.Type("season set " + season);
        }

        [Fact]
        public void WinterFreezesUnlessDressedByDayOrSheltered()
        {
            Begin("winter");
            Assert.True(Has("Freezing"));
            TestHost.Type("use ArmorLeatherChest");
            // Leather armour lifts Freezing but leaves the milder Cold.
            Assert.False(Has("Freezing"));
            Assert.True(Has("Cold"));
            TestHost.Type("tod 0.9");
            Assert.True(Has("Freezing"));
            // Undressed again, only the move to 30 0 can lift Freezing here; the test name calls
            // that shelter.
            TestHost.Type("unequip chest");
            TestHost.Type("goto 30 0");
            Assert.False(Has("Freezing"));
            // The Mountain keeps the game's own weather: a clear sky there is neither cold nor freezing.
            TestHost.Type("goto 0 -600");
            Assert.False(Has("Freezing") || Has("Cold"));
        }

        [Fact]
        public void FreezeDamageHurtsEveryThreeSecondsDownToATenth()
        {
            // The entry is looked up by section and key. It is set to 0 in the finally block
            // whether the test passes or not.
            ConfigEntryBase damage = Plugin.Cfg[new ConfigDefinition("3 - Cold and heat (server)", "FreezeDamage")];
            try
            {
                damage.BoxedValue = 5f;
                Begin("winter");
                float before = P.GetHealth();
                TestHost.Type("wait 30");
                // At 5 damage every three seconds, 30 seconds give 10 ticks, or 50 health; the
                // range allows one tick fewer.
                Assert.InRange(before - P.GetHealth(), 45f, 50f);
                TestHost.Type("wait 60");
                // Another 60 seconds would deal 100 more, but health must stop at 10, a tenth by
                // the test name.
                Assert.Equal(10f, P.GetHealth());
            }
            finally { damage.BoxedValue = 0f; }
        }

        [Fact]
        public void HotFoodWarmsForTenMinutes()
        {
            Begin("winter");
            TestHost.Type("use Raspberry");
            // Raw food such as a raspberry must not warm.
            Assert.False(Has("ValheimSeason_Warm"));
            TestHost.Type("use CookedMeat", 0.1f);
            // A range of 599 to 600 seconds is ten minutes less under a second already elapsed.
            Assert.InRange(P.GetSEMan().GetStatusEffect(Survival.WarmHash).GetRemaningTime(), 599f, 600f);
            TestHost.Type("tod 0.9");
            Assert.False(Has("Freezing") || Has("Cold"));
        }

        [Fact]
        public void TorchInHandIsAFireAndWearsThreeTimesFasterInWinter()
        {
            Begin("winter");
            TestHost.Type("use Torch", 1f);
            // A lit torch counts as a campfire. It lifts Freezing but not Cold.
            Assert.True(Has("CampFire") && Has("Cold"));
            Assert.False(Has("Freezing"));
            // A loss of 3 per 10 seconds in winter against 1 in summer is the threefold wear,
            // within 0.1.
            Assert.Equal(3f, Wear(), 0.1f);
            TestHost.Type("season set summer");
            Assert.Equal(1f, Wear(), 0.1f);
        }

        [Fact]
        public void TorchUnderARoofWarmsButOnlyARealFireGivesResting()
        {
            Begin("winter");
            TestHost.Type("goto 30 0");
            TestHost.Type("use Torch", 1f);
            Assert.True(Has("CampFire"));
            // A torch under the roof must warm without giving Resting.
            Assert.False(Has("Resting"));
            // An EffectArea of type Fire placed at the player stands in for a real fire; after a
            // second it must grant Resting.
            var fire = new UnityEngine.GameObject("fire").AddComponent<global::EffectArea>();
            fire.m_type = global::EffectArea.Type.Fire;
            fire.transform.position = P.transform.position;
            TestHost.Type("wait 1");
            Assert.True(Has("Resting"));
            UnityEngine.Object.Destroy(fire.gameObject);
        }

        private static float Wear()
        {
            // Assumes an item in the right hand, which the torch tests equip first. The result is
            // the durability lost over ten seconds.
            float before = P.m_rightItem.m_durability;
            TestHost.Type("wait 10");
            return before - P.m_rightItem.m_durability;
        }

        [Fact]
        public void NearbyLavaIsAFireAndDriesThePlayer()
        {
            Begin(null);
            // With the season left to the clock, the player starts wet far out and then moves
            // close to the lava at 25 -6600.
            TestHost.Type("goto 300 -6600");
            Assert.True(Has("Wet"));
            TestHost.Type("goto 25 -6600", 4f);
            Assert.True(Has("CampFire"));
            Assert.False(Has("Wet"));
            // MessageHud.Shown records each message with its position tag in front of the text.
            Assert.Contains("[TopLeft] The lava heat dried you off", global::MessageHud.Shown);
        }

        [Fact]
        public void WetBecomesChilledInWinterAndRefreshedOnTheSummerPlains()
        {
            Begin("winter");
            TestHost.Type("goto 150 150");
            // In winter at 150 150, Wet is replaced by Chill, which must slow by 0.2.
            Assert.False(Has("Wet"));
            var chill = (SE_Stats)P.GetSEMan().GetStatusEffect(Survival.ChillHash);
            Assert.Equal(-0.2f, chill.m_speedModifier, 0.001f);
            // The Deep North keeps the game's Wet.
            TestHost.Type("goto 0 7000");
            Assert.True(Has("Wet"));

            TestHost.Type("season set summer");
            TestHost.Type("goto 0 600", 6f);
            // In summer at 0 600 the player gets Refresh instead of Wet. After Refresh is removed
            // and rain is forced, it must come back within a second, with Wet still absent.
            Assert.True(Has("ValheimSeason_Refresh"));
            Assert.False(Has("Wet"));
            P.GetSEMan().RemoveStatusEffect(Survival.RefreshHash);
            global::EnvMan.instance.m_debugEnv = "Rain";
            TestHost.Type("wait 1");
            Assert.True(Has("ValheimSeason_Refresh"));
            Assert.False(Has("Wet"));
        }

        [Fact]
        public void SummerPlainsSunGivesHeatByDayInThePeakPhaseOutOfShade()
        {
            Begin(null);
            // With the season left to the clock, these skiptime steps decide the phase. Heat must
            // be absent after the first step and present after the second.
            TestHost.Type("skiptime 18000");
            TestHost.Type("goto 0 600");
            Assert.False(Has("ValheimSeason_Heat"));
            TestHost.Type("skiptime 9000", 6f);
            Assert.True(Has("ValheimSeason_Heat"));
            TestHost.Type("tod 0.9", 6f);
            Assert.False(Has("ValheimSeason_Heat"));
            TestHost.Type("tod 0.5", 6f);
            Assert.True(Has("ValheimSeason_Heat"));
            // A wood roof spawned over the player gives shade, which must end the heat.
            TestHost.Type("spawn wood_roof", 6f);
            Assert.False(Has("ValheimSeason_Heat"));
        }

        [Fact]
        public void SpringClearsChilledAndWarmed()
        {
            Begin("winter");
            TestHost.Type("goto 150 150");
            TestHost.Type("use CookedMeat");
            TestHost.Type("goto 0 0");
            // Chill from 150 150 and Warm from the cooked meat must both still hold back at the
            // origin before spring is set.
            Assert.True(Has("ValheimSeason_Chill") && Has("ValheimSeason_Warm"));
            TestHost.Type("season set spring", 6f);
            Assert.False(Has("ValheimSeason_Chill") || Has("ValheimSeason_Warm"));
        }
    }
}
