/*
 * Checks the creature side of the seasons plugin in a test world. Console commands typed through
 * TestHost set up each case. The asserts then read the game's own characters, spawn entries and
 * config entries after the plugin has changed them. Tests that change a config entry save its
 * value and restore it in a finally block, so later tests start from the same settings. The pack
 * bounds are not saved; they are reset to 3 and 5.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ValheimSeasons.Tests
{
    public class CreatureTests
    {
        /// <summary>
        /// Every live character whose object name starts with Wolf. The search runs again on each
        /// call, so counts taken before and after a command show how many wolves were added.
        /// </summary>
        private static List<Character> Wolves() => Character.GetAllCharacters().FindAll(c => c.name.StartsWith("Wolf"));

        /// <summary>
        /// Returns the spawn entry with exactly that name from the first SpawnSystemList found, or
        /// null when there is none; the wolf-pack test relies on that null. The deer test reads the
        /// entry it got once after each season change.
        /// </summary>
        private static SpawnSystem.SpawnData Entry(string name) =>
            Resources.FindObjectsOfTypeAll<SpawnSystemList>()[0].m_spawners.Find(e => e.m_name == name);

        private static ConfigEntryBase Setting(string section, string key) => Plugin.Cfg[new ConfigDefinition(section, key)];

        /// <summary>A hit of 10 from the attacker on the player, as the attacker's attack makes it; returns the health lost.</summary>
        private static float Hit(Character attacker)
        {
            Player p = Player.m_localPlayer;
            // Health is refilled first, so the value returned is the loss from this hit alone.
            // With no effect in play, a hit of 10 costs exactly 10.
            p.SetHealth(p.GetMaxHealth());
            var hit = new HitData { m_damage = new DamageTypes { m_slash = 10f } };
            hit.SetAttacker(attacker);
            p.Damage(hit);
            return p.GetMaxHealth() - p.GetHealth();
        }

        [Fact]
        public void WinterWolvesHitHarderAndRunFaster_NotBossesTamedOnesOrOnTheMountain()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("season test winter");
            TestHost.Type("spawn Wolf");
            Character wild = Wolves().Find(w => !w.IsTamed()), tamed = Wolves().Find(w => w.IsTamed());
            // The wild winter wolf runs at 9 × 1.1 = 9.9 and its hit of 10 lands as 12. The tamed
            // wolf keeps 9 and 10. Both wolves must exist, or Find returns null.
            Assert.Equal(9.9, wild.m_runSpeed, 3);
            Assert.Equal(9f, tamed.m_runSpeed);
            Assert.Equal(12, Hit(wild), 3);
            Assert.Equal(10f, Hit(tamed));
            // Marking the wolf as a boss removes the bonus from the very next hit, so the damage
            // rule is checked when the hit lands.
            wild.m_boss = true;
            Assert.Equal(10f, Hit(wild));
            wild.m_boss = false;
            // After moving to height 120 the damage bonus is gone at once. The run speed only
            // returns to 9 after a 3 s wait.
            wild.transform.position = new Vector3(0f, 120f, -600f);
            Assert.Equal(10f, Hit(wild));
            TestHost.Type("wait 3");
            Assert.Equal(9f, wild.m_runSpeed);
        }

        [Fact]
        public void SpawnChancesFollowSeasonAndSettingsFromTheOriginals()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            SpawnSystem.SpawnData deer = Entry("Deer");
            TestHost.Type("season test winter");
            // Winter with default settings gives a chance of 20, which is 0.4 of the fall value of
            // 50, and a maximum of 2.
            Assert.Equal((20f, 2), (deer.m_spawnChance, deer.m_maxSpawned));
            ConfigEntryBase winter = Setting("7 - Animals and creatures (server)", "SpawnWinter");
            object was = winter.BoxedValue;
            try
            {
                // The factor 0.5 is applied to the original chance of 50, giving 25, not to the
                // winter value of 20. The wait lets the changed setting apply.
                winter.BoxedValue = "Deer:0.5";
                TestHost.Type("wait 3");
                Assert.Equal(25f, deer.m_spawnChance);
            }
            finally { winter.BoxedValue = was; }
            TestHost.Type("season test summer");
            Assert.Equal((70f, 3), (deer.m_spawnChance, deer.m_maxSpawned));
            TestHost.Type("season test fall"); // no Deer entry in fall: the original
            Assert.Equal((50f, 2), (deer.m_spawnChance, deer.m_maxSpawned));
        }

        [Fact]
        public void WinterWolfPacksWaitForTheKeyAndStopInSpring()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("season test winter");
            // Before the key is set the pack entry is not added at all, so Entry returns null.
            Assert.Null(Entry(WolfPacks.SpawnName));
            TestHost.Type("setkey defeated_bonemass");
            Assert.True(Entry(WolfPacks.SpawnName).m_enabled);
            int before = Wolves().Count;
            Assert.Contains("pack of", TestHost.Type("season wolves"));
            // One pack adds 3 to 5 wolves. Every wolf in the world must then lie within 60 m of
            // the player.
            Assert.InRange(Wolves().Count - before, 3, 5);
            Vector3 at = Player.m_localPlayer.transform.position;
            Assert.All(Wolves(), w => Assert.InRange((w.transform.position - at).magnitude, 0f, 60f));
            // A minimum above the maximum gives a pack of the minimum, as the spawner's own entry does.
            before = Wolves().Count;
            // The finally block puts the bounds back to 3 and 5, the values the first pack was
            // checked against.
            Mech.R.PackMin = 6; Mech.R.PackMax = 4;
            try { Assert.Contains("pack of", TestHost.Type("season wolves")); }
            finally { Mech.R.PackMin = 3; Mech.R.PackMax = 5; }
            Assert.Equal(6, Wolves().Count - before);
            TestHost.Type("season test spring");
            // Spring keeps the entry but turns it off.
            Assert.False(Entry(WolfPacks.SpawnName).m_enabled);
        }

        [Fact]
        public void TamedBoarDropsDoubleInFall()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("season test fall");
            TestHost.Type("spawn Boar");
            List<Character> boars = Character.GetAllCharacters().FindAll(c => c.name.StartsWith("Boar"));
            // Drop amounts of the one tamed or the one wild boar. In fall the tamed boar gives 2
            // of each drop, the wild one 1.
            List<int> Drops(bool tamed) => boars.Find(b => b.IsTamed() == tamed).GetComponent<CharacterDrop>().GenerateDropList().ConvertAll(d => d.Value);
            Assert.Equal(new[] { 2, 2 }, Drops(true));
            Assert.Equal(new[] { 1, 1 }, Drops(false));
        }

        [Theory]
        [InlineData("wolves:winter")]
        [InlineData("wolves:inverno")]
        public void WolvesEventOnlyInItsSeason(string rule)
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            ConfigEntryBase events = Setting("1 - General (server)", "EventSeasons");
            object was = events.BoxedValue;
            List<string> Possible() => RandEventSystem.instance.GetPossibleRandomEvents().ConvertAll(e => e.Key.m_name);
            try
            {
                // The English and the Portuguese name of winter both work. In spring only
                // army_eikthyr is possible; in winter wolves comes before it.
                events.BoxedValue = rule;
                TestHost.Type("season test spring");
                Assert.Equal(new[] { "army_eikthyr" }, Possible());
                TestHost.Type("season test winter");
                Assert.Equal(new[] { "wolves", "army_eikthyr" }, Possible());
            }
            finally { events.BoxedValue = was; }
        }

        [Fact]
        public void ParseReadsEffectsClampsAndSkipsBadChunks()
        {
            // Chunks are split at commas. ':dmg2' has no name and 'junk' has no colon, so both are
            // dropped, leaving two rules with lowercased keys.
            List<CreatureRule> rules = CreatureSeasons.Parse("Wolf:dmg1.2 spd0.01 hp50 spawn2 day, :dmg2, junk, Deer:vel1.5 dano=3 foo");
            Assert.Equal(new[] { "wolf", "deer" }, rules.ConvertAll(r => r.Key));
            CreatureRule wolf = rules[0], deer = rules[1];
            // Values out of range are clamped: spd0.01 becomes 0.1 and hp50 becomes 10. The deer
            // takes vel as speed and dano= as damage, ignores foo, and keeps 1 and false for
            // everything unset.
            Assert.Equal((1.2f, 0.1f, 10f, 2f, true), (wolf.Dmg, wolf.Spd, wolf.Hp, wolf.Spawn, wolf.DayOnly));
            Assert.Equal((3f, 1.5f, 1f, 1f, false), (deer.Dmg, deer.Spd, deer.Hp, deer.Spawn, deer.DayOnly));
        }

        [Fact]
        public void LongestNameMatchWins()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("season test winter");
            ConfigEntryBase winter = Setting("7 - Animals and creatures (server)", "CreatureWinter");
            object was = winter.BoxedValue;
            try
            {
                // Greydwarf matches both names and takes the longer one's 0.8. Greyling matches
                // only Grey and gets 0.5.
                winter.BoxedValue = "Grey:spd0.5, Greydwarf:spd0.8";
                TestHost.Type("wait 3");
                Assert.Equal(0.8f, CreatureSeasons.Find("Greydwarf").Spd);
                Assert.Equal(0.5f, CreatureSeasons.Find("Greyling").Spd);
            }
            finally { winter.BoxedValue = was; }
        }
    }
}
