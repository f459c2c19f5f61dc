/*
 * Tests the season cycle as days pass, the ways it can be pinned (day offset, world lock file,
 * admin command), the time-left formats, the device-only preview, and a client refusing a state
 * package of another version. Each test starts a fresh world, moves time with skiptime or wait,
 * and reads results from console output, the centre messages in MessageHud.Shown and the local
 * player's season status effect. Locking writes a file for the world under the temporary config
 * directory. NewWorld deletes that file between tests, and changed options are set back in finally
 * blocks because the plugin stays loaded.
 */
using System.IO;
using BepInEx.Configuration;
using Example;
using Xunit;

namespace ValheimSeasons.Tests
{
    /// <summary>The season cycle, its sync to the client and the 'season' console command.</summary>
    public class SeasonCycleTests
    {
        /// <summary>
        /// The world "Dev" keeps its lock here as a "forced=" line: winter writes 3 and auto writes
        /// -1.
        /// </summary>
        private static string WorldFile => Path.Combine(TestHost.ConfigDir, "ValheimSeasons", "worlds", "Dev.txt");

        /// <summary>
        /// Each season has its own status effect, looked up by the hash SeasonEffects.Hash gives.
        /// </summary>
        private static bool HasEffect(Season s) => global::Player.m_localPlayer.GetSEMan().HaveStatusEffect(SeasonEffects.Hash(s));

        [Fact]
        public void DaysTurnSpringIntoSummer()
        {
            TestHost.NewWorld();
            Assert.True(HasEffect(Season.Spring));
            TestHost.Type("devcommands");
            // The hint about warmer days comes while Spring still holds, at day 8, stage 1 of the
            // 6-stage turn to Summer.
            TestHost.Type("skiptime 12600");
            Assert.Contains("[Center] The days grow warmer", global::MessageHud.Shown);
            Assert.Contains("Spring, day 8\nSummer in 1h 20min\nTurning to Summer: stage 1 of 6.", TestHost.Type("season info"));
            // The Spring effect's tooltip shows the same time-left text as season info.
            Assert.Equal("Summer in 1h 20min", global::Player.m_localPlayer.GetSEMan().GetStatusEffect(SeasonEffects.Hash(Season.Spring)).m_tooltip);
            TestHost.Type("skiptime 1800");
            Assert.Contains("stage 3 of 6", TestHost.Type("season info"));
            // After 12600 + 1800 + 3600 = 18000 s in all, the world is on Summer, day 11, and the
            // Summer effect has replaced Spring's.
            TestHost.Type("skiptime 3600");
            Assert.Contains("Summer, day 11", TestHost.Type("season info"));
            Assert.Contains("[Center] Summer warms the fields", global::MessageHud.Shown);
            Assert.True(HasEffect(Season.Summer));
            Assert.False(HasEffect(Season.Spring));
        }

        [Fact]
        public void DayOffsetAndALockedWorldFileChooseTheSeason()
        {
            TestHost.NewWorld();
            try
            {
                // A day offset of 15 puts the cycle at Summer, day 1; wait gives it 3 s to take
                // hold.
                Plugin.DayOffset.Value = 15;
                TestHost.Type("wait 3");
                Assert.Contains("Summer, day 1", TestHost.Type("season info"));
            }
            finally { Plugin.DayOffset.Value = 0; }

            Host.StopWorld();
            // The file is written while the world is stopped, so the next start reads it; with
            // Spring 0 through Winter 3, 2 locks Fall.
            File.WriteAllText(WorldFile, "forced=2\n");
            Host.StartWorld();
            Assert.Contains("Fall, day 1\nLocked by an admin", TestHost.Type("season info"));
        }

        [Fact]
        public void SeasonInfoShowsTheTimeLeftAsSeasonTimerSays()
        {
            TestHost.NewWorld();
            // The option is looked up by both its section and its key.
            ConfigEntryBase timer = Plugin.Cfg[new ConfigDefinition("1 - General (server)", "SeasonTimer")];
            try
            {
                timer.BoxedValue = "days";
                TestHost.Type("wait 3");
                Assert.Contains("Spring, day 1\nSummer in 10 days", TestHost.Type("season info"));
                timer.BoxedValue = "immersive";
                TestHost.Type("wait 3");
                // Immersive shows a phrase in place of a number until devcommands is on; with it
                // on, the exact hours appear.
                Assert.Contains("Spring, day 1\nThaw - ", TestHost.Type("season info"));
                TestHost.Type("devcommands");
                Assert.Contains("Spring, day 1\nSummer in 4h 5", TestHost.Type("season info"));
            }
            finally { timer.BoxedValue = "hours"; }
        }

        [Fact]
        public void SeasonSetLocksTheWorldAndAutoFreesIt()
        {
            TestHost.NewWorld();
            Assert.Contains("Season locked on Winter", TestHost.Type("season set winter"));
            Assert.Contains("forced=3", File.ReadAllText(WorldFile));
            Assert.Contains("Winter, day 1\nLocked by an admin", TestHost.Type("season info"));
            // "estacao" works as the command as well, and auto writes -1 to the file.
            Assert.Contains("back on the automatic cycle", TestHost.Type("estacao set auto"));
            Assert.Contains("forced=-1", File.ReadAllText(WorldFile));
            Assert.Contains("Spring, day 1\nSummer in", TestHost.Type("season info"));
        }

        [Fact]
        public void SeasonSetRefusesABadSeasonNoSeasonAndANonAdmin()
        {
            TestHost.NewWorld();
            Assert.Contains("Invalid season: spring | summer | fall | winter | auto", TestHost.Type("season set foo"));
            Assert.Contains("Usage: season set <spring|summer|fall|winter|auto>", TestHost.Type("season set"));

            // The peer's id is not on the admin list at first, so its request is refused.
            global::ZNetPeer peer = global::ZNet.instance.ConnectPeer("76561190000000042");
            // The RPC is routed from the peer to this host, as a remote player's admin command
            // would be.
            global::ZRoutedRpc.instance.InvokeRoutedRPCFrom(peer.m_uid, global::ZNet.GetUID(), SeasonServer.RpcAdmin, "set", "winter");
            // The answer travels back on RpcReply; FindLast reads the newest one the peer got.
            Assert.Equal("Only an admin can change the season.", (string)peer.m_received.FindLast(r => r.Key == SeasonServer.RpcReply).Value[0]);
            Assert.Contains("Spring, day 1", TestHost.Type("season info"));

            // With the same id on the admin list, the same request now locks Winter.
            global::ZNet.instance.m_adminList.Add("76561190000000042");
            global::ZRoutedRpc.instance.InvokeRoutedRPCFrom(peer.m_uid, global::ZNet.GetUID(), SeasonServer.RpcAdmin, "set", "winter");
            Assert.Contains("Season locked on Winter", (string)peer.m_received.FindLast(r => r.Key == SeasonServer.RpcReply).Value[0]);
        }

        [Fact]
        public void SeasonTestPreviewsOnlyOnThisMachineWithDevcommands()
        {
            TestHost.NewWorld();
            // Without devcommands, preview is refused.
            Assert.Contains("You need devcommands on to preview seasons.", TestHost.Type("season test fall"));
            TestHost.Type("devcommands");
            Assert.Contains("Test preview: Fall (only on this machine).", TestHost.Type("season test fall"));
            Assert.Contains("[Center] Fall paints the forests", global::MessageHud.Shown);
            // The preview changes only this machine's look; the world's season and countdown stay
            // as they were.
            Assert.Contains("Spring, day 1\nSummer in", TestHost.Type("season info"));
            Assert.Contains("Test preview: Fall, transition stage 3 of 6.", TestHost.Type("season test transition 3"));
            Assert.Contains("Test preview off.", TestHost.Type("season test off"));
            Assert.DoesNotContain("Test preview", TestHost.Type("season info"));
        }

        [Fact]
        public void TestKeyCyclesThePreview()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            foreach (string shown in new[] { "Spring", "Summer", "Fall", "Winter" })
                Assert.Contains("Test preview: " + shown + " (only", TestHost.Type("key F8"));
            Assert.Contains("Test preview off.", TestHost.Type("key F8"));
        }

        [Theory]
        [InlineData(SeasonState.Protocol + 1, 0)]
        [InlineData(SeasonState.Protocol, 1)]
        public void APackageFromAnotherVersionLeavesTheClientInactive(int protocol, int schemaShift)
        {
            TestHost.NewWorld();
            // Clearing the client first means the state the new world already sent cannot leave it
            // active.
            SeasonClient.Reset();
            var pkg = new global::ZPackage();
            pkg.Write(protocol);
            pkg.Write(SeasonMechanics.Schema + schemaShift);
            // The package is routed to this host's own UID, so it reaches the client handler.
            global::ZRoutedRpc.instance.InvokeRoutedRPC(global::ZNet.GetUID(), SeasonServer.RpcState, pkg);
            Assert.False(SeasonClient.Active);
            Assert.Contains("[Center] ValheimSeasons: your mod version is different from the server's. Update the mod for seasons to work.", global::MessageHud.Shown);
        }
    }
}
