/*
 * Tests winter sea ice: floes float only on the open sea in winter and go in spring; a ship
 * breaks, pushes or is hurt by them depending on its speed and the floe's kind; broken floes
 * return and are remembered across a refreeze; generated floes take a late-loading material. Each
 * test starts a fresh world, locks winter through the season command and reads the live floes from
 * Floe.All. SailInto drives the console to put a Karve south of a floe and sail it north, then
 * hands back that ship's WearNTear so callers can read hull health.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ValheimSeasons.Tests
{
    public class SeaIceTests
    {
        /// <summary>
        /// Unity's overloaded null check also drops destroyed floes, so counts and Assert.All see
        /// only live ones.
        /// </summary>
        private static List<Floe> Floes() => Floe.All.Where(f => f != null).ToList();

        /// <summary>
        /// Passing true searches inactive children too, so a hidden floe still yields its renderer
        /// and tests can check its enabled flag.
        /// </summary>
        private static Renderer Look(Floe f) => f.GetComponentInChildren<Renderer>(true);

        /// <summary>
        /// Matches on the key alone, whatever the section; First throws if no entry has that key.
        /// </summary>
        private static ConfigEntryBase Entry(string key) => Plugin.Cfg[Plugin.Cfg.Keys.First(d => d.Key == key)];

        // The player stands `back` m south of the floe, a metre to its east; the ship comes 3 m ahead and sails north into it.
        private static WearNTear SailInto(Floe f, string speed, float back = 15f)
        {
            Vector3 p = f.transform.position;
            // Zero seconds means the teleport does not wait; the later ship command carries the 10
            // s run.
            TestHost.Type($"goto {p.x + 1f} {p.z - back}", 0f);
            TestHost.Type("spawn Karve", 0f);
            TestHost.Type("ship " + speed, 10f);
            // Ships from earlier calls in the same test stay in the world, so the one now nearest
            // the floe's centre is taken.
            return Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)
                .OrderBy(s => (s.transform.position - p).sqrMagnitude).First().GetComponent<WearNTear>();
        }

        [Fact]
        public void WinterFloatsFloesOnTheOpenSeaOnlyAndSpringMeltsThem()
        {
            TestHost.NewWorld();
            TestHost.Type("season set winter");
            List<Floe> floes = Floes();
            Assert.NotEmpty(floes);
            // The Deep North and Ashlands seas and the too-shallow lake hold none.
            Assert.All(floes, f => Assert.Equal("WaterVolume_sea", f.transform.parent.name));
            Assert.All(floes, f => Assert.Equal("ValheimSeasons_IceFloe", f.name));
            Assert.All(floes, f => Assert.Equal(30f, f.transform.position.y, 2));

            TestHost.Type("season set spring");
            // Spring takes every floe away, so no live floe is left.
            Assert.Empty(Floes());
        }

        [Fact]
        public void ShipBreaksSmallFloeWhenFastPushesItWhenSlowAndLeavesIcebergs()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("season set winter");
            // The connected peer keeps the RPCs it receives, which lets the test check the break
            // broadcast.
            ZNetPeer peer = ZNet.instance.ConnectPeer("friend");
            // Sorted by radius, small[0] is the smallest non-berg floe and small[1] the next, so
            // at least two are needed.
            List<Floe> small = Floes().Where(f => !f.Berg).OrderBy(f => f.Radius).ToList();
            Floe berg = Floes().First(f => f.Berg);
            Vector3 bergAt = berg.transform.position;

            WearNTear hull = SailInto(small[0], "4");
            // 1000 is the full hull, as the slow run's equality assertion shows; hitting the floe
            // at speed 4 costs some of it.
            Assert.True(hull.m_health < 1000f);
            Assert.True(small[0].Broken);
            Assert.False(Look(small[0]).enabled);
            // The broadcast names the broken floe by its Home position, passed as the first
            // argument.
            Assert.Contains(peer.m_received, r => r.Key == "ValheimSeasons_FloeBreak" && (Vector3)r.Value[0] == small[0].Home);

            Vector3 before = small[1].transform.position;
            hull = SailInto(small[1], "1");
            Assert.Equal(1000f, hull.m_health);
            Assert.False(small[1].Broken);
            // At speed 1 the floe moves more than a metre, with no break and no hull loss.
            Assert.True((small[1].transform.position - before).magnitude > 1f);

            SailInto(berg, "4");
            // A berg does not move at all, even when struck at speed 4.
            Assert.Equal(bergAt, berg.transform.position);

            // Back after its time, once the camera is away.
            TestHost.Type("goto 0 0", 0f);
            // After 240 s of waiting, the broken floe is whole again and its renderer is back on.
            TestHost.Type("wait 240");
            Assert.False(small[0].Broken);
            Assert.True(Look(small[0]).enabled);
        }

        [Fact]
        public void ShipHittingAnIcebergLosesHullOnceAndAScrapeDoesNothing()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("season set winter");
            Floe berg = Floes().First(f => f.Berg);
            // The berg's bounds reach 12.4 m from its centre, so both ships start clear of it.
            // IceFloeShipDamage 12 per m/s above 0.5: (4 - 0.5) * 12.
            Assert.Equal(958f, SailInto(berg, "4", 30f).m_health, 1);
            // At 0.5, the threshold itself, the damage is (0.5 - 0.5) * 12 = 0.
            Assert.Equal(1000f, SailInto(berg, "0.5", 21f).m_health);
        }

        [Fact]
        public void RefreezeGivesTheSamePlacesAndRemembersBreaks()
        {
            TestHost.NewWorld();
            TestHost.Type("season set winter");
            // Sorting by x makes the comparison independent of the order of Floe.All.
            List<Vector3> places = Floes().Select(f => f.Home).OrderBy(p => p.x).ToList();
            Floe broken = Floes().First(f => !f.Berg);
            broken.Break();

            TestHost.Type("season set spring");
            TestHost.Type("season set winter");
            Assert.Equal(places, Floes().Select(f => f.Home).OrderBy(p => p.x).ToList());
            // Single also asserts that exactly one refrozen floe sits at that home.
            Floe again = Floes().Single(f => f.Home == broken.Home);
            Assert.True(again.Broken);
            Assert.False(Look(again).enabled);
        }

        [Fact]
        public void GeneratedFloesAllTakeTheGameMaterialOnceItLoads()
        {
            TestHost.NewWorld();
            ConfigEntryBase prefabs = Entry("IceFloePrefabs"), material = Entry("IceMaterial");
            Material late = null;
            try
            {
                // Generated floes are asked for a material named "ice_late" that does not exist
                // yet.
                prefabs.BoxedValue = "generated";
                material.BoxedValue = "ice_late";
                TestHost.Type("season set winter");
                // Until that material exists, every floe uses the plugin's own
                // "valheimseasons_ice".
                Assert.All(Floes(), f => Assert.Equal("valheimseasons_ice", Look(f).sharedMaterial.name));

                late = new Material(Shader.Find("Standard")) { name = "ice_late" };
                TestHost.Type("devcommands");
                // Going 1500 m east and waiting 150 s lets floes spawn there after the material
                // has appeared.
                TestHost.Type("goto 1500 0", 150f);
                Assert.True(Floes().Count > 1);
                // Once the material is found, its name is added after the plugin's, and every
                // floe, old or new, carries it.
                Assert.All(Floes(), f => Assert.Equal("valheimseasons_ice_ice_late", Look(f).sharedMaterial.name));
            }
            finally
            {
                prefabs.BoxedValue = "auto";
                material.BoxedValue = "ice";
                if (late != null) Object.Destroy(late);
            }
        }
    }
}
