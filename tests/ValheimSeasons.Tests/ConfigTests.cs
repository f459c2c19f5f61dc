/*
 * These tests check where the plugin's config file lives, how older files are migrated, and how
 * edits are reloaded and sent. They also cover how orphaned or outdated options are rewritten and
 * what the validator warns about. Reflection swaps the plugin's Config for a ConfigFile at a
 * chosen path and calls the private MoveConfigIntoFolder. Logged captures Console output so log
 * lines can be asserted. Plugin.Cfg, its file and Paths.ConfigPath are shared across tests, so
 * each test that changes them restores them in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace ValheimSeasons.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Config is read-only, so the tests write the field behind it to hand the plugin another
        /// ConfigFile.
        /// </summary>
        private static readonly FieldInfo ConfigField = AccessTools.Field(typeof(BaseUnityPlugin), "<Config>k__BackingField");

        [Fact]
        public void LoadPutsTheConfigInItsFolderWithEverySection()
        {
            TestHost.NewWorld();
            string path = Path.Combine(TestHost.ConfigDir, "ValheimSeasons", "ValheimSeasons.cfg");
            // The live file must sit in the ValheimSeasons subfolder and be the same object as the
            // plugin's Config. No GUID-named file may be left at the config root.
            Assert.Equal(path, Plugin.Cfg.ConfigFilePath);
            Assert.Same(Plugin.Cfg, Plugin.Instance.Config);
            Assert.False(File.Exists(Path.Combine(TestHost.ConfigDir, Plugin.Guid + ".cfg")));
            string text = File.ReadAllText(path);
            foreach (string s in new[] { "0 - Language (each player)", "1 - General (server)", "2 - Visual (each player)",
                                         "7 - Animals and creatures (server)", "8 - Traders (server)", "9 - Other (each player)" })
                Assert.Contains("[" + s + "]", text);
            Assert.Contains("DaysPerSeason = 10", text);
        }

        [Fact]
        public void OldFilesAreMovedOrCopiedIntoTheFolder()
        {
            TestHost.NewWorld();
            // A fresh temporary root per run, named with 32 hex digits, keeps runs from sharing
            // files.
            string root = Path.Combine(Path.GetTempPath(), "vs-move-" + Guid.NewGuid().ToString("N"));
            string old = Path.Combine(root, Plugin.Guid + ".cfg"), target = Path.Combine(root, "ValheimSeasons", "ValheimSeasons.cfg");
            string oldDir = Path.Combine(root, "IxnodorSeasons"), saved = Paths.ConfigPath;
            try
            {
                Paths.ConfigPath = root;
                Directory.CreateDirectory(Path.Combine(oldDir, "worlds"));
                File.WriteAllText(old, Days(7));
                // With only the GUID-named file present, it is moved, so the target reads 7 and
                // the old file is gone.
                Move(old);
                Assert.False(File.Exists(old));
                Assert.Contains("DaysPerSeason = 7", File.ReadAllText(target));

                // With both files the folder's wins and the old one goes; the old name's folder fills in only what is missing.
                File.WriteAllText(old, Days(8));
                File.WriteAllText(Path.Combine(oldDir, "IxnodorSeasons.cfg"), Days(9));
                File.WriteAllText(Path.Combine(oldDir, "worlds", "Dev.txt"), "forced=3");
                Move(old);
                Assert.False(File.Exists(old));
                Assert.Contains("DaysPerSeason = 7", File.ReadAllText(target));
                // The worlds subfolder of the old-name folder is copied over along with the
                // config.
                Assert.Equal("forced=3", File.ReadAllText(Path.Combine(root, "ValheimSeasons", "worlds", "Dev.txt")));

                // The GUID-named file was removed in the step above, so with the target deleted,
                // only the old-name folder's file can supply it. The target then reads 9.
                File.Delete(target);
                Move(old);
                Assert.Contains("DaysPerSeason = 9", File.ReadAllText(target));
            }
            finally
            {
                Paths.ConfigPath = saved;
                // Move left the plugin on a throwaway ConfigFile, so its Config is pointed back at
                // Plugin.Cfg.
                ConfigField.SetValue(Plugin.Instance, Plugin.Cfg);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void SavingTheFileReloadsItAndSendsTheNewRules()
        {
            TestHost.NewWorld();
            // The connected peer records every RPC it receives, which lets the test inspect what
            // the server sent after the reload.
            ZNetPeer peer = ZNet.instance.ConnectPeer("peer");
            string path = Plugin.Cfg.ConfigFilePath;
            try
            {
                File.WriteAllText(path, File.ReadAllText(path).Replace("DaysPerSeason = 10", "DaysPerSeason = 2")
                    .Replace("GrowTimeSpring = 0.8", "GrowTimeSpring = 0.5"));
                // The file is edited on disk, and the six-second wait gives the plugin time to
                // notice and reload it.
                Assert.Contains("Config recarregada", Logged(() => TestHost.Type("wait 6")));
                Assert.Contains("Summer in 50min", TestHost.Type("season info"));
                // The last state package sent must be read in order: SeasonState first, which
                // leaves the package at the rules. Grow[0] is then the spring grow time of 0.5.
                ZPackage sent = (ZPackage)peer.m_received.Last(r => r.Key == SeasonServer.RpcState).Value[0];
                SeasonState.Read(sent);
                Assert.Equal(0.5f, SeasonRules.Read(sent).Grow[0]);
            }
            finally
            {
                // Restores the two values the test changed on disk, so later tests see the
                // defaults again.
                Plugin.DaysPerSeason.Value = 10;
                Plugin.GrowSpring.Value = 0.8f;
            }
        }

        [Fact]
        public void AnOptionUnderAnOldSectionKeepsItsValueAndAnUnknownOneGoes()
        {
            TestHost.NewWorld();
            string path = Plugin.Cfg.ConfigFilePath;
            try
            {
                // An unknown section holds one known key and one unknown key. Reload loads it into
                // the orphaned entries that OrphanCleanup then sorts.
                File.AppendAllText(path, "\n[Old]\nDaysPerSeason = 20\nBogus = 1\n");
                Plugin.Cfg.Reload();
                string log = Logged(() => OrphanCleanup.Run(Plugin.Cfg));
                Assert.Equal(20, Plugin.DaysPerSeason.Value);
                // The known key counts as one option that changed section and keeps its 20. The
                // unknown one is logged by its full Section.Key name and removed from the file.
                Assert.Contains("1 opção(ões) mudaram de seção", log);
                Assert.Contains("Old.Bogus", log);
                string text = File.ReadAllText(path);
                Assert.DoesNotContain("[Old]", text);
                Assert.DoesNotContain("Bogus", text);
                Assert.Contains("DaysPerSeason = 20", text);
            }
            finally { Plugin.DaysPerSeason.Value = 10; }
        }

        [Fact]
        public void OldDefaultsAndMeatRulesAreRewrittenButHandEditsKept()
        {
            TestHost.NewWorld();
            ConfigEntryBase fall = Entry("TraderPriceFall"), winter = Entry("TraderPriceWinter"), spring = Entry("CreatureSpring");
            try
            {
                // An old list of default prices must be replaced by the current default, while the
                // hand-edited winter value stays.
                fall.BoxedValue = "honey:0.75, raspberry:0.75, blueberries:0.75, cloudberry:0.75, mushroom*:0.75, carrot:0.75, turnip:0.75, onion:0.75, *seeds:0.75, queensjam:0.75, boarjerky:0.75";
                winter.BoxedValue = "honey:3";
                spring.BoxedValue = "Boar:meat2;dmg1.2, Deer:carne1.5";
                // Meat rules are dropped before old defaults are updated. Boar keeps only dmg1.2,
                // and Deer, which had nothing but a meat rule, disappears.
                SeasonMechanics.DropMeatRules();
                SeasonMechanics.UpdateOldDefaults();
                Assert.Equal(fall.DefaultValue, fall.BoxedValue);
                Assert.Equal("honey:3", winter.BoxedValue);
                Assert.Equal("Boar:dmg1.2", spring.BoxedValue);
            }
            finally
            {
                foreach (ConfigEntryBase e in new[] { fall, winter, spring }) e.BoxedValue = e.DefaultValue;
            }
        }

        [Fact]
        public void TheValidatorWarnsOfABadTimerAndAnUnknownPrefabOnly()
        {
            TestHost.NewWorld();
            ConfigEntryBase timer = Entry("SeasonTimer"), spawn = Entry("SpawnWinter");
            try
            {
                timer.BoxedValue = "weekly";
                spawn.BoxedValue = "Dear:0.5";
                // A few seconds of game time let the validator run on the changed values and log
                // both warnings.
                string log = Logged(() => TestHost.Type("wait 3"));
                Assert.Contains("SeasonTimer = 'weekly'", log);
                Assert.Contains("SpawnWinter: no prefab in the game matches 'Dear'", log);
            }
            finally
            {
                timer.BoxedValue = timer.DefaultValue;
                spawn.BoxedValue = spawn.DefaultValue;
            }
            // With the defaults back, a Validate run preceded by Reset must log no line tagged
            // [Config].
            ConfigValidator.Reset();
            Assert.DoesNotContain("[Config]", Logged(() => ConfigValidator.Validate(SeasonMechanics.FromConfig())));
        }

        /// <summary>
        /// Builds a config holding only the General section with the given DaysPerSeason.
        /// </summary>
        private static string Days(int n) => "[1 - General (server)]\nDaysPerSeason = " + n + "\n";

        // The load job again, from the loader's file at the default path in the staged folder.
        private static void Move(string defaultPath)
        {
            // The second argument turns off saving on creation, so a missing old file is not
            // created here. The last Move relies on this.
            ConfigField.SetValue(Plugin.Instance, new ConfigFile(defaultPath, false));
            AccessTools.Method(typeof(Plugin), "MoveConfigIntoFolder").Invoke(Plugin.Instance, null);
        }

        /// <summary>
        /// Finds the entry by key alone, so the key must appear in exactly one section or Single
        /// throws.
        /// </summary>
        private static ConfigEntryBase Entry(string key) => Plugin.Cfg[Plugin.Cfg.Keys.Single(d => d.Key == key)];

        /// <summary>
        /// Only output written through Console is captured. The original writer is put back even if
        /// the action throws.
        /// </summary>
        private static string Logged(Action a)
        {
            TextWriter was = System.Console.Out;
            StringWriter sw = new StringWriter();
            System.Console.SetOut(sw);
            try { a(); }
            finally { System.Console.SetOut(was); }
            return sw.ToString();
        }
    }
}
