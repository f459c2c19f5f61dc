/*
 * Tests seasonal trader changes and the vanilla seasonal item groups. Prices and extra stock are
 * read from console text after "interact Haldor"; Haldor reaches the trader object to check that
 * its base prices and greetings come back in spring. The stock-string parser is tested on its own.
 * A last test maps each plugin season to the game's seasonal group and falls back to the real date
 * when that option is off. Options changed here are set back in finally blocks.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ValheimSeasons.Tests
{
    /// <summary>Traders' prices, stock and talk by season, and the game's seasonal items by the plugin's season.</summary>
    public class TraderTests
    {
        private static ConfigEntryBase Option(string section, string key) => Plugin.Cfg[new ConfigDefinition(section, key)];

        private static Trader Haldor() =>
            System.Array.Find(Object.FindObjectsByType<Trader>(FindObjectsSortMode.None), t => t.gameObject.name == "Haldor");

        /// <summary>
        /// A player with no current seasonal group shows as "none".
        /// </summary>
        private static string Season(Player p) => p.m_currentSeason != null ? p.m_currentSeason.name : "none";

        [Fact]
        public void WinterRaisesFoodDropsSeedsAndAddsExtrasThenSpringRestores()
        {
            TestHost.NewWorld();
            TestHost.Type("season set winter");
            string store = TestHost.Type("interact Haldor");
            Assert.Contains("Haldor: Hard winter... food costs double now.", store);
            // Winter doubles food: Honey x1 goes from 20 coins in spring to 40. The x5 stack at 40
            // is an extra stock entry.
            Assert.Contains("Honey x1 - 40 coins", store);
            Assert.Contains("Honey x5 - 40 coins", store);
            Assert.Contains("BoarJerky x5 - 45 coins", store);
            // Seeds leave the stock in winter, and QueensJam stays hidden until its key is set.
            Assert.DoesNotContain("Seeds", store);
            Assert.DoesNotContain("QueensJam", store);
            TestHost.Type("devcommands");
            // Setting defeated_eikthyr unlocks the QueensJam entry that needs that key.
            TestHost.Type("setkey defeated_eikthyr");
            Assert.Contains("QueensJam x5 - 60 coins", TestHost.Type("interact Haldor"));

            TestHost.Type("season set spring");
            store = TestHost.Type("interact Haldor");
            Assert.Contains("Honey x1 - 20 coins", store);
            Assert.DoesNotContain("BoarJerky", store);
            Trader haldor = Haldor();
            // After spring the item prices are the base values again, in stock order.
            Assert.Equal(new[] { 20, 30, 50, 40 }, haldor.m_items.ConvertAll(i => i.m_price));
            Assert.Equal(new[] { "Welcome, traveller! Take a look.", "The snow melted and business is back!" }, haldor.m_randomGreets);
        }

        [Fact]
        public void PricesDoNotCompoundAcrossSeasons()
        {
            TestHost.NewWorld();
            TestHost.Type("season set winter");
            TestHost.Type("interact Haldor");
            TestHost.Type("season set fall");
            // Fall prices come from the base of 20, not from winter's 40, which gives 15.
            Assert.Contains("Honey x1 - 15 coins", TestHost.Type("interact Haldor"));
            TestHost.Type("season set winter");
            string store = TestHost.Type("interact Haldor");
            // Going back to winter again gives 40, not 80, so the markups do not pile up.
            Assert.Contains("Honey x1 - 40 coins", store);
            Assert.Contains("Honey x5 - 40 coins", store);
        }

        [Fact]
        public void BadStockEntryIsSkippedAndTheValidOnesApply()
        {
            TestHost.NewWorld();
            ConfigEntryBase stock = Option("8 - Traders (server)", "TraderStockWinter");
            object old = stock.BoxedValue;
            try
            {
                // The Honey entry's price cannot be read, so it is skipped, and the valid
                // BoarJerky entry still applies.
                stock.BoxedValue = "Haldor:Honey=abc, Haldor:BoarJerky=30x5";
                TestHost.Type("season set winter");
                string store = TestHost.Type("interact Haldor");
                Assert.Contains("BoarJerky x5 - 45 coins", store);
                Assert.DoesNotContain("Honey x1 - 1 coins", store);
            }
            finally { stock.BoxedValue = old; }
        }

        [Fact]
        public void ParseStockReadsTraderItemPriceStackAndKey()
        {
            // Names are trimmed and lower-cased, "Bruxa" and "witch" both become "bogwitch", the
            // key is lower-cased, and a missing stack defaults to 1 with no key.
            var e = TraderSeasons.ParseStock(" Bruxa :Mushroom=10x10@Defeated_Eikthyr, witch:Raspberry=8, Haldor:Honey=20x5")
                .ConvertAll(s => (s.Ok, s.Who, s.Item, s.Price, s.Stack, s.Key));
            Assert.Equal(new[]
            {
                (true, "bogwitch", "Mushroom", 10, 10, "defeated_eikthyr"),
                (true, "bogwitch", "Raspberry", 8, 1, ""),
                (true, "haldor", "Honey", 20, 5, ""),
            }, e);
        }

        [Theory]
        [InlineData("Haldor:Honey=abc")]
        [InlineData("Haldor:Honey=20x0")]
        [InlineData(":Honey=20")]
        [InlineData("Haldor:=20")]
        public void ParseStockMarksBadEntriesNotOk(string entry)
        {
            // The trailing ", ," makes no entries, so Single also checks that empty items are
            // dropped. Raw keeps the bad entry exactly as written.
            TraderSeasons.StockEntry e = Assert.Single(TraderSeasons.ParseStock(entry + ", ,"));
            Assert.False(e.Ok);
            Assert.Equal(entry, e.Raw);
        }

        [Fact]
        public void SeasonalItemGroupsFollowThePluginSeasonOrTheDateWhenOff()
        {
            TestHost.NewWorld();
            Player p = Player.m_localPlayer;
            // Winter, summer and fall each pick their vanilla group, and spring picks none.
            foreach (var (season, group) in new[] { ("winter", "Yule"), ("summer", "Midsummer"), ("fall", "Halloween"), ("spring", "none") })
            {
                TestHost.Type("season set " + season);
                Assert.Equal(group, Season(p));
            }
            ConfigEntryBase on = Option("1 - General (server)", "VanillaSeasonalItems");
            // byDate is the group that is in season by today's date, or null if none is.
            SeasonalItemGroup byDate = p.m_seasonalItemGroups.Find(g => g.IsInSeason());
            try
            {
                // A season whose group differs from today's, so the switch shows.
                TestHost.Type(byDate == null ? "season set winter" : "season set spring");
                on.BoxedValue = false;
                // The new rules come with the next state (2 s), the groups are redone every 2 s.
                TestHost.Type("wait 5");
                Assert.Same(byDate, p.m_currentSeason);
            }
            finally { on.BoxedValue = true; }
        }
    }
}
