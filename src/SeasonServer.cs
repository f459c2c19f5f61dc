/*
 * Runs on the server. Every 2 s it computes the season from the world day, the day offset and the
 * season length, rereads rules from config every 60 s or after ConfigChanged, and broadcasts state
 * plus rules when either has changed. A broadcast is applied locally first and then routed to all
 * peers. Peers can ask for the last broadcast, and admins can lock or unlock the season by RPC.
 * The lock is kept per world in a small key=value file under the BepInEx config folder and loaded
 * once per network session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace ValheimSeasons
{
    internal static class SeasonServer
    {
        /// <summary>
        /// These RPC names must match on every peer; RegisterRpcs binds the state and reply
        /// handlers to SeasonClient.
        /// </summary>
        internal const string RpcState = "ValheimSeasons_State";
        internal const string RpcRequest = "ValheimSeasons_Request";
        internal const string RpcAdmin = "ValheimSeasons_Admin";
        internal const string RpcReply = "ValheimSeasons_Reply";

        private static ZNet _znet;
        private static bool _loaded;
        private static string _statePath;
        /// <summary>
        /// A value of -1 runs the automatic cycle; 0..3 locks that season.
        /// </summary>
        private static int _forced = -1;

        private static float _timer;
        private static bool _hasSent;
        private static SeasonState _lastSent;
        private static SeasonRules _lastRules;
        private static SeasonRules _rules;
        private static float _rulesAge;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        internal static void ConfigChanged()
        {
            _rules = null;
        }

        internal static void Reset()
        {
            _znet = null;
            _loaded = false;
            _hasSent = false;
            _lastRules = null;
            _rules = null;
            _timer = 0f;
        }

        internal static void Tick(float dt)
        {
            if (!IsServer || EnvMan.instance == null || ZRoutedRpc.instance == null) return;

            // A new ZNet instance starts a new session, so the cached state and rules are dropped
            // and the lock file is read again on the next run.
            if (_znet != ZNet.instance)
            {
                Reset();
                _znet = ZNet.instance;
            }

            _timer += dt;
            if (_timer < 2f) return;
            _timer = 0f;

            EnsureLoaded();
            SeasonState st = Compute(Compat.CurrentDay());

            _rulesAge += 2f;
            // _rulesAge grows by 2 per run, so rules are reread every 30 runs (60 s), or at once
            // after ConfigChanged nulls them.
            bool force = _rules == null || _rulesAge >= 60f;
            if (force)
            {
                _rules = SeasonRules.FromConfig();
                _rulesAge = 0f;
            }

            // Rules are compared only on runs that reread them; on other runs only the first send
            // or a changed state triggers a broadcast.
            bool changed = !_hasSent || !st.SameAs(_lastSent) || (force && !_rules.SameAs(_lastRules));
            if (!changed) return;
            Broadcast(st, _rules);
        }

        /// <summary>
        /// With 10-day seasons, offset 0 and day 25: d = 24, the season index is 24 / 10 % 4 = 2,
        /// and DaysLeft = 9 - 4 = 5. A negative d is clamped to 0. A locked season sets DaysLeft to
        /// -1, which SeasonPhase.Progress treats as no transition.
        /// </summary>
        private static SeasonState Compute(int day)
        {
            int len = Math.Max(1, Plugin.DaysPerSeason.Value);
            int d = day - 1 + Plugin.DayOffset.Value;
            if (d < 0) d = 0;

            SeasonState st = new SeasonState { Day = day, Season = (Season)((d / len) % 4), DaysLeft = (len - 1) - (d % len) };
            if (_forced >= 0 && _forced <= 3)
            {
                st.Season = (Season)_forced;
                st.Forced = true;
                st.DaysLeft = -1;
            }
            return st;
        }

        // ------------------------------------------------------------------
        // RPCs
        // ------------------------------------------------------------------

        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcState, SeasonClient.RPC_State);
            ZRoutedRpc.instance.Register(RpcRequest, RPC_Request);
            ZRoutedRpc.instance.Register<string, string>(RpcAdmin, RPC_Admin);
            ZRoutedRpc.instance.Register<string>(RpcReply, SeasonClient.RPC_Reply);
        }

        /// <summary>
        /// The state is written before the rules in the same package.
        /// </summary>
        private static ZPackage Pack(SeasonState st, SeasonRules rules)
        {
            ZPackage pkg = new ZPackage();
            st.Write(pkg);
            rules.Write(pkg);
            return pkg;
        }

        private static void Broadcast(SeasonState st, SeasonRules rules)
        {
            // The state and rules are recorded before sending, so RPC_Request can resend them and
            // Tick can compare against them.
            _hasSent = true;
            _lastSent = st;
            _lastRules = rules;

            ConfigValidator.Validate(rules.Mech);

            // Aplica localmente (server + client no mesmo processo = host/offline)
            ZPackage local = Pack(st, rules);
            // Rewinds so Receive reads from the first byte; a separate package is packed for the
            // network send.
            local.SetPos(0);
            SeasonClient.Receive(local);

            if (ZNet.instance.GetConnectedPeers().Count > 0)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcState, Pack(st, rules));
            }
        }

        private static void RPC_Request(long sender)
        {
            // Stays silent until the first broadcast, because there is nothing to send yet.
            if (!IsServer || !_hasSent) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcState, Pack(_lastSent, _lastRules));
        }

        private static void RPC_Admin(long sender, string cmd, string arg)
        {
            if (!IsServer) return;

            if (!IsAdmin(sender))
            {
                Reply(sender, Lang.T("srv.admin_only", "Only an admin can change the season."));
                return;
            }

            EnsureLoaded();

            string msg;
            switch ((cmd ?? "").ToLowerInvariant())
            {
                case "set":
                    // "auto" is checked before parsing, ignoring case and surrounding spaces.
                    if ((arg ?? "").Trim().ToLowerInvariant() == "auto")
                    {
                        _forced = -1;
                        msg = Lang.T("srv.auto", "The season is back on the automatic cycle.");
                    }
                    else if (SeasonText.TryParse(arg, out Season s))
                    {
                        _forced = (int)s;
                        msg = Lang.F("srv.locked", "Season locked on {0} (use 'season set auto' to go back to the cycle).", SeasonText.Name(s));
                    }
                    else
                    {
                        msg = Lang.T("srv.invalid", "Invalid season: spring | summer | fall | winter | auto");
                    }
                    break;

                default:
                    msg = Lang.T("srv.unknown", "Unknown command.");
                    break;
            }

            // Saves after every admin command, including invalid or unknown ones, which rewrite
            // the current lock unchanged.
            Save();
            _timer = 99f; // reavalia e envia no próximo tick
            Reply(sender, msg);
            Plugin.Log.LogInfo(string.Format("[Admin {0}] {1} {2} -> {3}", sender, cmd, arg, msg));
        }

        private static void Reply(long target, string msg)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcReply, msg);
        }

        /// <summary>
        /// The listen-server host's own session counts as admin. Otherwise the peer's socket host
        /// name is checked through ZNet.IsAdmin(string) if it exists, else through m_adminList with
        /// ListContainsId, else through the list's own Contains(string). A missing peer, name or
        /// list, or any exception, means not admin.
        /// </summary>
        private static bool IsAdmin(long sender)
        {
            // Host listen/offline: o "cliente" é o próprio dono do servidor
            try
            {
                if (!ZNet.instance.IsDedicated() && sender == ZDOMan.GetSessionID()) return true;

                string id = ZNet.instance.GetPeer(sender)?.m_socket?.GetHostName();
                if (string.IsNullOrEmpty(id)) return false;

                MethodInfo isAdmin = AccessTools.Method(typeof(ZNet), "IsAdmin", new Type[] { typeof(string) });
                if (isAdmin != null) return (bool)isAdmin.Invoke(ZNet.instance, new object[] { id });

                object list = AccessTools.Field(typeof(ZNet), "m_adminList")?.GetValue(ZNet.instance);
                if (list == null) return false;

                MethodInfo contains = AccessTools.Method(typeof(ZNet), "ListContainsId");
                if (contains != null) return (bool)contains.Invoke(ZNet.instance, new object[] { list, id });

                MethodInfo cm = AccessTools.Method(list.GetType(), "Contains", new Type[] { typeof(string) });
                return cm != null && (bool)cm.Invoke(list, new object[] { id });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Falha checando admin: " + e.Message);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Persistência (por mundo)
        // ------------------------------------------------------------------

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            _forced = -1;

            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimSeasons", "worlds");
            Directory.CreateDirectory(dir);
            _statePath = Path.Combine(dir, Sanitize(WorldName()) + ".txt");

            // No file means no lock, so the automatic cycle applies.
            if (!File.Exists(_statePath)) return;

            try
            {
                Dictionary<string, string> kv = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(_statePath))
                {
                    int eq = line.IndexOf('=');
                    // Lines without '=' or starting with it are skipped, including the header line
                    // Save writes; a repeated key keeps its last value.
                    if (eq <= 0) continue;
                    kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                // A missing or non-numeric value gives -1; numbers outside 0..3 are ignored by
                // Compute.
                _forced = GetInt(kv, "forced", -1);
                Plugin.Log.LogInfo("Estado das estações carregado: " + _statePath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Falha lendo " + _statePath + ": " + e.Message);
            }
        }

        private static void Save()
        {
            // There is no path until EnsureLoaded has run, and until then nothing is written.
            if (string.IsNullOrEmpty(_statePath)) return;
            try
            {
                File.WriteAllLines(_statePath, new string[]
                {
                    "# ValheimSeasons - estado deste mundo (pode apagar pra resetar)",
                    "forced=" + _forced
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Falha salvando " + _statePath + ": " + e.Message);
            }
        }

        private static int GetInt(Dictionary<string, string> kv, string key, int def)
        {
            if (!kv.TryGetValue(key, out string v)) return def;
            return int.TryParse(v, out int i) ? i : def;
        }

        private static string WorldName()
        {
            try
            {
                // Tries GetWorldName first, then the world object's m_name, and falls back to
                // "world" when both give nothing or throw.
                MethodInfo gw = AccessTools.Method(typeof(ZNet), "GetWorldName");
                if (gw != null)
                {
                    object v = gw.Invoke(ZNet.instance, null);
                    if (v is string s && s.Length > 0) return s;
                }

                object world = AccessTools.Field(typeof(ZNet), "m_world")?.GetValue(ZNet.instance);
                if (world != null)
                {
                    object v = AccessTools.Field(world.GetType(), "m_name")?.GetValue(world);
                    if (v is string s && s.Length > 0) return s;
                }
            }
            catch
            {
            }
            return "world";
        }

        private static string Sanitize(string s)
        {
            // Each character not allowed in file names becomes '_', so any world name yields a
            // usable file name.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }
    }
}
