using System.Collections.Generic;
using Xunit;

namespace ValheimSeasons.Tests
{
    /// <summary>
    /// Tests how SeasonWeather.Adjust changes biome weather lists: winter turns meadow rain to
    /// snow, lists with their own snow or freezing sky come back as the same instance, and lists
    /// are kept when the game has no snow environment. It also checks that late fall blends rain
    /// with snow. List builds entries of weight 1 bound to the game's environments, and Share gives
    /// one name's fraction of the total weight.
    /// </summary>
    public class WeatherTests
    {
        private static List<EnvEntry> List(params string[] names)
        {
            var list = new List<EnvEntry>();
            // Each entry weighs 1 and is bound to the game's environment of that name.
            foreach (string n in names) list.Add(new EnvEntry { m_environment = n, m_weight = 1f, m_env = EnvMan.instance.GetEnv(n) });
            return list;
        }

        private static float Share(List<EnvEntry> list, string name)
        {
            float part = 0f, total = 0f;
            foreach (EnvEntry e in list)
            {
                total += e.m_weight;
                if (e.m_environment == name) part += e.m_weight;
            }
            // With Rain 1, Snow 1 and Clear 2 in the list, Rain's share is 1 / 4 = 0.25; an empty
            // list gives 0 / 0, which is NaN.
            return part / total;
        }

        [Fact]
        public void WinterTurnsRainyMeadowsToSnow()
        {
            TestHost.NewWorld();
            EnvMan.instance.m_biomes.Find(b => b.m_biome == Heightmap.Biome.Meadows).m_environments = List("Rain");
            EnvMan.instance.m_environmentPeriod = -1;
            Assert.Contains("weather: Rain |", TestHost.Type("season weather"));
            TestHost.Type("season set winter");
            Assert.Contains("weather: Snow |", TestHost.Type("season weather"));
        }

        [Fact]
        public void ListsWithTheirOwnSnowOrFreezingSkyAreLeftAlone()
        {
            TestHost.NewWorld();
            TestHost.Type("season set winter");
            var snowy = List("Rain", "Snow");
            // Assert.Same shows Adjust gave back the input list itself, untouched.
            Assert.Same(snowy, SeasonWeather.Adjust(snowy));
            var frost = List("Rain");
            // A freezing environment counts like snow even though its name does not start with
            // "Snow".
            frost.Add(new EnvEntry { m_environment = "Frost", m_env = new EnvSetup { m_name = "Frost", m_isFreezing = true } });
            Assert.Same(frost, SeasonWeather.Adjust(frost));
        }

        [Fact]
        public void WinterWithoutSnowKeepsTheList()
        {
            TestHost.NewWorld();
            TestHost.Type("season set winter");
            // Every environment whose name starts with "Snow" is removed, so winter has nothing to
            // swap rain for.
            EnvMan.instance.m_environments.RemoveAll(e => e.m_name.StartsWith("Snow"));
            var adjusted = SeasonWeather.Adjust(List("Rain", "ThunderStorm"));
            Assert.Equal(new[] { "Rain", "ThunderStorm" }, adjusted.ConvertAll(e => e.m_environment));
        }

        [Fact]
        public void LastDaysOfFallBlendTowardWinter()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("skiptime 50400"); // day 29: fall, in its transition to winter
            var blended = SeasonWeather.Adjust(List("Clear", "Rain"));
            // Both shares lie strictly between 1% and 99%, so the list holds a blend and not only
            // one of them.
            Assert.InRange(Share(blended, "Rain"), 0.01f, 0.99f);
            Assert.InRange(Share(blended, "Snow"), 0.01f, 0.99f);
        }
    }
}
