/*
 * Checks how the season changes plants: crop and sapling grow times, the winter pause of a crop
 * and its end in spring, the fall harvest bonus, winter forage and bee hives. The pause is also
 * checked for an area unloaded over winter and for a 'season test' preview. Each test starts a new
 * world, moves through the year with skiptime, wait and season commands, and reads the game's
 * Plant, Pickable and Beehive objects near the player. The last two tests call the crop calendar
 * and ParseFour directly.
 */
using UnityEngine;
using Xunit;

namespace ValheimSeasons.Tests
{
    /// <summary>Crops and saplings, harvest, winter forage and bees with the season.</summary>
    public class PlantTests
    {
        // The live object of that name nearest to the player.
        private static T Near<T>(string name) where T : Component
        {
            // Keeps the object closest to the player among those whose name starts with the given
            // text, or null if none does. FindObjectsByType skips inactive objects.
            Vector3 me = global::Player.m_localPlayer.transform.position;
            T best = null;
            foreach (T c in Object.FindObjectsByType<T>(FindObjectsSortMode.None))
                if (c.name.StartsWith(name) && (best == null || Vector3.Distance(me, c.transform.position) < Vector3.Distance(me, best.transform.position)))
                    best = c;
            return best;
        }

        [Fact]
        public void CropsAndSaplingsGrowAtTheirSeasonsPace()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            // A carrot already in the new world takes 4000 × 0.7 × 0.6 = 1680 s, and a beech
            // sapling 3000 × 0.8 = 2400 s.
            Assert.Equal(4000f * 0.7f * 0.6f, Near<global::Plant>("sapling_carrot").GetGrowTime(), 1);
            Assert.Equal(3000f * 0.8f, Near<global::Plant>("Beech_Sapling").GetGrowTime(), 1);
            TestHost.Type("skiptime 3600");
            TestHost.Type("place sapling_carrot");
            // A carrot placed an hour later takes 4000 × 0.7 = 2800 s, without the first carrot's
            // 0.6 factor.
            Assert.Equal(4000f * 0.7f, Near<global::Plant>("sapling_carrot").GetGrowTime(), 1);
            TestHost.Type("season set summer");
            // In summer the same carrot takes 4000 × 1.6 = 6400 s, and its hover text says it is
            // off season.
            Assert.Equal(4000f * 1.6f, Near<global::Plant>("sapling_carrot").GetGrowTime(), 1);
            Assert.Contains("Off season", Near<global::Plant>("sapling_carrot").GetHoverText());
        }

        [Fact]
        public void WinterPausesACropAndSpringResumesIt()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("skiptime 52060");
            TestHost.Type("place sapling_carrot");
            global::Plant crop = Near<global::Plant>("sapling_carrot");
            TestHost.Type("place sapling_carrot");
            // The second carrot is told apart from the first by reference.
            global::Plant unloaded = System.Array.Find(Object.FindObjectsByType<global::Plant>(FindObjectsSortMode.None), p => p.name.StartsWith("sapling_carrot") && p != crop);
            TestHost.Type("skiptime 1500");
            TestHost.Type("skiptime 5000");
            // A Unity object counts as true while it is not destroyed, so the crop has not turned
            // into a pickable yet.
            Assert.True(crop);
            Assert.Contains("Frozen: nothing grows in winter", crop.GetHoverText());
            // This one's area is unloaded from winter until well into spring.
            unloaded.gameObject.SetActive(false);
            TestHost.Type("place sapling_carrot");
            Assert.Contains("[Center] The ground is frozen: you can't plant in winter", global::MessageHud.Shown);
            // Inactive objects are not found, so the one match is the first crop: the refused
            // planting added nothing.
            Assert.Single(Object.FindObjectsByType<global::Plant>(FindObjectsSortMode.None), p => p.name.StartsWith("sapling_carrot"));
            TestHost.Type("skiptime 13000");
            TestHost.Type("wait 10");
            Assert.Contains("Spring, day 41", TestHost.Type("season info"));
            // Fall gave it about 1400 of its 2800 s; spring began about 150 s ago.
            TestHost.Type("skiptime 1100");
            // About 1400 + 150 + 1100 = 2650 s of growth, short of 2800, so the crop is still
            // there.
            Assert.True(crop);
            unloaded.gameObject.SetActive(true);
            TestHost.Type("skiptime 200");
            // 200 s more makes about 2850 s. Both carrots are done, including the reloaded one, so
            // its time in winter was paused too.
            Assert.False(unloaded);
            Assert.False(crop);
        }

        [Fact]
        public void WinterPreviewPausesACropUntilThePreviewTurnsToSpring()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("skiptime 1000");
            global::Plant crop = Near<global::Plant>("sapling_carrot");
            // 'season test' changes only the shown season, yet the crop still freezes.
            TestHost.Type("season test winter");
            TestHost.Type("wait 11");
            Assert.Contains("Frozen: nothing grows in winter", crop.GetHoverText());
            TestHost.Type("skiptime 20000");
            TestHost.Type("season test spring");
            TestHost.Type("wait 11");
            // The world's own spring began before the preview's winter: the pause still ends now.
            Assert.True(crop);
            TestHost.Type("skiptime 1000");
            // 1000 s more growth finishes it.
            Assert.False(crop);
        }

        [Fact]
        public void FallHarvestGivesTheBonusButNotForSeeds()
        {
            TestHost.NewWorld();
            TestHost.Type("season set fall");
            TestHost.Type("interact Pickable_Carrot");
            TestHost.Type("interact Pickable_SeedCarrot");
            Assert.Contains("[TopLeft] Picked up Carrot x2", global::MessageHud.Shown);
            Assert.Contains("[TopLeft] Picked up CarrotSeeds x1", global::MessageHud.Shown);
            // The bonus goes only to the pick; the pickable's own amount stays 1.
            Assert.Equal(1, Near<global::Pickable>("Pickable_Carrot").m_amount);
        }

        [Fact]
        public void WinterForageHasNoFruitAndComesBackInSpring()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("interact BlueberryBush");
            global::Pickable blue = Near<global::Pickable>("BlueberryBush"), rasp = Near<global::Pickable>("RaspberryBush");
            // The 5 s wait lets the winter change reach the bushes.
            TestHost.Type("season set winter", 5f);
            // In winter the raspberry's fruit object is hidden and picking it is refused, but a
            // stone can still be picked.
            Assert.False(rasp.m_hideWhenPicked.activeSelf);
            Assert.Contains("No fruit in winter", rasp.GetHoverText());
            TestHost.Type("interact RaspberryBush");
            Assert.Contains("[Center] Nothing to pick in winter", global::MessageHud.Shown);
            TestHost.Type("interact Pickable_Stone");
            Assert.Contains("[TopLeft] Picked up Stone x1", global::MessageHud.Shown);
            TestHost.Type("skiptime 60000");
            // 60000 s of winter do not regrow the picked blueberry.
            Assert.True(blue.m_picked);
            // The raspberry bush near (0, -600) still gives fruit in winter.
            TestHost.Type("goto 0 -600");
            TestHost.Type("interact RaspberryBush");
            Assert.Contains("[TopLeft] Picked up Raspberry x1", global::MessageHud.Shown);
            TestHost.Type("goto 0 0");
            TestHost.Type("season set spring", 5f);
            // Spring shows the fruit again and regrows the blueberry.
            Assert.True(rasp.m_hideWhenPicked.activeSelf);
            Assert.False(blue.m_picked);
        }

        [Fact]
        public void BeesWorkAtBeeTimeAndHibernateInWinter()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            global::Beehive hive = Near<global::Beehive>("Beehive");
            TestHost.Type("skiptime 1700");
            // 1700 s of bee time fill the hive to 2, and the interact takes that honey.
            Assert.Equal(2, hive.GetHoneyLevel());
            TestHost.Type("interact Beehive");
            TestHost.Type("season set winter");
            TestHost.Type("skiptime 5000");
            // Winter makes no honey in 5000 s and picking is refused. Spring adds none at once.
            Assert.Equal(0, hive.GetHoneyLevel());
            Assert.Contains("Bees hibernating", hive.GetHoverText());
            TestHost.Type("interact Beehive");
            Assert.Contains("[Center] The bees are hibernating: no honey in winter", global::MessageHud.Shown);
            TestHost.Type("season set spring");
            Assert.Equal(0, hive.GetHoneyLevel());
        }

        [Fact]
        public void CalendarTakesEnglishOrPortugueseNamesAndSkipsEntriesWithoutACrop()
        {
            TestHost.NewWorld();
            string was = Mech.R.CropSeasons;
            try
            {
                // Four entries: carrot in two seasons, turnip with the Portuguese name for fall, x
                // with an unknown season, and one with no crop name.
                Mech.R.CropSeasons = "carrot:spring+fall, turnip:outono, x:foo, :summer";
                var cal = CropCalendar.Calendar();
                // Entries keep their order. x stays with an empty list, and the nameless entry is
                // dropped.
                Assert.Equal(new[] { "carrot", "turnip", "x" }, cal.Keys);
                Assert.Equal(new[] { Season.Spring, Season.Fall }, cal["carrot"]);
                Assert.Equal(new[] { Season.Fall }, cal["turnip"]);
                Assert.Empty(cal["x"]);
            }
            finally { Mech.R.CropSeasons = was; }
        }

        [Fact]
        public void ParseFourKeepsFourSeasonsWithDefaultsAndAFloor()
        {
            // Missing or bad values become 1, values below 0.01 become 0.01, a fifth value is
            // dropped, and null gives four 1s.
            Assert.Equal(new[] { 0.5f, 1f, 1f, 1f }, SeasonMechanics.ParseFour("0.5,x"));
            Assert.Equal(new[] { 0.01f, 0.01f, 3f, 4f }, SeasonMechanics.ParseFour("0,-2,3,4,5"));
            Assert.Equal(new[] { 1f, 1f, 1f, 1f }, SeasonMechanics.ParseFour(null));
        }
    }
}
