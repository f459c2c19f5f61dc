/*
 * Keeps this machine's view of the season. Receive stores the state and rules read from a server
 * package, and a local test preview can override which season Current reports. Tick, called with
 * the frame time, compares Current with the season last applied; on a change it rerolls weather,
 * reapplies visuals and terrain, and shows an arrival message. It reapplies spawns whenever the
 * rules object changes, then ticks the status effect. Reset clears all of this, including the
 * transition stage, so the next state counts as the first of a session.
 */
using System.Reflection;
using HarmonyLib;

namespace ValheimSeasons
{
    /// <summary>
    /// The season on this machine: the last state and rules the server sent (a host applies its own
    /// broadcast through Receive), the local test preview, and what changes when the season does.
    /// </summary>
    internal static class SeasonClient
    {
        private static SeasonState _state;
        private static bool _hasState;
        private static SeasonRules _rules = new SeasonRules();
        private static bool _testing;
        private static Season _testSeason;
        // Season last applied to the world; -1 until the first state of the session.
        private static Season _applied = (Season)(-1);
        /// <summary>
        /// The rules SeasonSpawns last ran for. Tick compares it with _rules, and setting it to
        /// null forces SeasonSpawns.Apply on the next Tick.
        /// </summary>
        private static SeasonRules _spawnRules;

        internal static bool HasState => _hasState;
        internal static SeasonState State => _state;
        internal static SeasonRules Rules => _rules;
        internal static bool Testing => _testing;
        /// <summary>
        /// True with a server state or a test preview, so a preview works even before any state has
        /// arrived.
        /// </summary>
        internal static bool Active => _hasState || _testing;
        internal static Season Current => _testing ? _testSeason : _state.Season;

        /// <summary>
        /// Setting _applied back to -1 makes the next Tick treat its season as the first one, so
        /// that season gets no arrival message.
        /// </summary>
        internal static void Reset()
        {
            _state = default;
            _hasState = false;
            _rules = new SeasonRules();
            _testing = false;
            _applied = (Season)(-1);
            _spawnRules = null;
            SeasonPhase.Reset();
        }

        /// <summary>Reads state then rules; only a package read whole replaces them.</summary>
        internal static void Receive(ZPackage pkg)
        {
            // Both reads finish before any field is assigned, so a failure in either keeps the old
            // state and rules. Exceptions other than SeasonProtocolException are not caught here.
            try
            {
                SeasonState st = SeasonState.Read(pkg);
                SeasonRules rules = SeasonRules.Read(pkg);
                // Logs only the first state or a change of season, not each repeat of the same
                // season.
                if (!_hasState || st.Season != _state.Season)
                    Plugin.Log.LogInfo("Season: " + st.Season + " (day " + st.Day + (st.Forced ? ", locked" : "") + ")");
                _state = st;
                _rules = rules;
                _hasState = true;
            }
            catch (SeasonProtocolException e)
            {
                Plugin.Log.LogWarning(e.Message);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, e.Message);
            }
        }

        internal static void RPC_State(long sender, ZPackage pkg) => Receive(pkg);

        internal static void RPC_Reply(long sender, string msg)
        {
            Console.instance?.Print(Lang.Tag + " " + msg);
        }

        internal static void OnLocalSpawn()
        {
            // Asks the server only while no state has arrived; once one has, later spawns send no
            // request.
            if (!_hasState && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Compat.ServerPeerId(), SeasonServer.RpcRequest);
        }

        internal static void Tick(float dt)
        {
            // Headless runs skip the player check; otherwise nothing happens until a local player
            // exists.
            if (!Active || (!Plugin.Headless && Player.m_localPlayer == null)) return;
            Season cur = Current;
            if (cur != _applied)
            {
                // first is true only while _applied still holds -1. For example, joining during
                // Winter applies visuals and terrain but shows no arrival message.
                bool first = (int)_applied < 0;
                _applied = cur;
                if (!first && Plugin.ShowMessages.Value)
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, SeasonText.Arrival(cur));
                Compat.ForceWeatherReroll();
                SeasonVisuals.Apply();
                SeasonVisuals.RefreshTerrain();
                // Forces the spawn block below to run for the new season, even when _rules has not
                // changed.
                _spawnRules = null;
            }
            // New rules may hold new spawn settings; Apply skips when nothing changed.
            if (_spawnRules != _rules)
            {
                _spawnRules = _rules;
                SeasonSpawns.Apply();
            }
            SeasonEffects.Tick(dt);
        }

        /// <summary>
        /// Grow is indexed by the season's int value and needs one entry per season. While testing,
        /// the preview season picks the entry.
        /// </summary>
        internal static float GrowMultiplier() => _rules.Grow[(int)Current];

        // ------------------------------------------------------------------
        // Local test preview (devcommands); the server's season is untouched.
        // ------------------------------------------------------------------

        private static FieldInfo _cheat;

        internal static bool CanTest()
        {
            // The field is looked up once and cached. A static field is read with a null target,
            // an instance one from Console.instance. Any exception returns false.
            try
            {
                _cheat = _cheat ?? AccessTools.Field(typeof(Terminal), "m_cheat");
                return _cheat != null && (bool)_cheat.GetValue(_cheat.IsStatic ? null : Console.instance);
            }
            catch { return false; }
        }

        private static bool Allowed()
        {
            if (CanTest()) return true;
            Console.instance?.Print(Lang.F("cmd.need_dev_test", "{0} You need devcommands on to preview seasons.", Lang.Tag));
            return false;
        }

        internal static void SetTest(bool on, Season season)
        {
            if (!Allowed()) return;
            _testing = on;
            _testSeason = season;
            // Every toggle, on or off, restarts the preview's transition stage at 0.
            SeasonPhase.SetTestStep(0);
            Console.instance?.Print(on
                ? Lang.F("cmd.test_on", "{0} Test preview: {1} (only on this machine).", Lang.Tag, SeasonText.Name(season))
                : Lang.F("cmd.test_off", "{0} Test preview off.", Lang.Tag));
        }

        internal static void CycleTest()
        {
            // Steps from off to Spring, then through each next enum value up to Winter, then off.
            // Turning off also sets Spring, which Current ignores while not testing.
            if (!_testing) SetTest(true, Season.Spring);
            else if (_testSeason == Season.Winter) SetTest(false, Season.Spring);
            else SetTest(true, (Season)((int)_testSeason + 1));
        }

        internal static void SetTestStage(int stage)
        {
            if (!Allowed()) return;
            if (!_testing)
            {
                _testing = true;
                // A stage preview started with no season preview uses the server's season.
                _testSeason = _state.Season;
            }
            SeasonPhase.SetTestStep(stage);
            Console.instance?.Print(Lang.F("cmd.test_stage", "{0} Test preview: {1}, transition stage {2} of {3}.",
                Lang.Tag, SeasonText.Name(_testSeason), SeasonPhase.Step, SeasonPhase.Steps));
        }

        /// <summary>The 'season info' text.</summary>
        internal static string Describe(bool canTest)
        {
            // Without a server state only this line is returned, even while a test preview is on.
            if (!_hasState) return Lang.T("ui.not_loaded", "Seasons haven't loaded yet.");
            string text = Lang.F("info.season", "{0} {1}, day {2}", Lang.Tag, SeasonText.Name(_state.Season), _state.Day)
                + "\n" + SeasonClock.Outlook(canTest ? "hours" : SeasonClock.Timer);
            // Outside a preview, a stage above 0 means the world is moving toward the next season.
            if (_testing)
                text += "\n" + Lang.F("info.testing", "Test preview: {0}, stage {1} (only on this machine).", SeasonText.Name(_testSeason), SeasonPhase.Step);
            else if (SeasonPhase.Step > 0)
                text += "\n" + Lang.F("info.transition", "Turning to {0}: stage {1} of {2}.", SeasonText.Name(SeasonPhase.Next), SeasonPhase.Step, SeasonPhase.Steps);
            return text;
        }
    }
}
