/*
 * Scans BepInEx's loaded plugins for other seasons mods and caches the matches. Found does the
 * scan and logs one warning per match on its first call, and ShowOnce also shows a single centre
 * message and console line to the local player. Entries carrying this mod's own GUID are skipped,
 * and so is anything whose name or GUID contains 'menu'.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace ValheimSeasons
{
    /// <summary>Checks whether this mod is running alongside another seasons mod (by
    /// plugin GUID / name). Both write to the live materials, so using two at once
    /// ends up with messy textures and mechanics. Warns in the log and,
    /// once per session, in chat.</summary>
    internal static class ConflictCheck
    {
        /// <summary>
        /// Entries here match as substrings of the GUID or the flattened name, while KnownNames
        /// match only as whole flattened names.
        /// </summary>
        static readonly string[] Known = { "seasonality" };                    // other seasons mods (lowercase)
        static readonly HashSet<string> KnownNames = new HashSet<string> { "seasons", "seasonsmod", "worldseasons", "valheimseasonsmod" };
        static List<string> _found;
        static bool _shown;

        internal static List<string> Found()
        {
            // Because the list is cached, the scan and its log warnings run at most once; a failed
            // scan still caches whatever was collected, possibly an empty list.
            if (_found != null) return _found;
            _found = new List<string>();
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var meta = kv.Value?.Metadata;
                    if (meta == null || meta.GUID == "ixnodor.valheimseasons") continue;   // ourselves
                    string g = (meta.GUID ?? "").ToLowerInvariant();
                    string n = (meta.Name ?? "").ToLowerInvariant();
                    if (n.Contains("menu") || g.Contains("menu")) continue;
                    // Removing spaces, underscores and hyphens makes 'World Seasons' and
                    // 'world_seasons' both flatten to 'worldseasons', which KnownNames contains.
                    string flat = n.Replace(" ", "").Replace("_", "").Replace("-", "");
                    bool match = KnownNames.Contains(flat);
                    foreach (string k in Known) if (g.Contains(k) || flat.Contains(k)) match = true;
                    if (match) _found.Add(meta.Name + " (" + meta.GUID + ")");
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Checagem de conflito falhou: " + e.Message); }
            foreach (var f in _found)
                Plugin.Log.LogWarning(Lang.F("warn.conflict_log", "Another seasons mod is installed: {0}. Using both together can mess up textures, weather and mechanics. Keeping only one is recommended.", f));
            return _found;
        }

        internal static void ShowOnce()
        {
            // _shown is set only after a local player exists, so calls made before the player
            // spawns still leave the message for a later call.
            if (_shown || Plugin.Headless || Player.m_localPlayer == null) return;
            _shown = true;
            var found = Found();
            if (found.Count == 0) return;
            string msg = Lang.F("warn.conflict", "ValheimSeasons: another seasons mod is installed ({0}). Using only one is recommended.", string.Join(", ", found));
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
            Console.instance?.Print("<color=#ffb36b>" + Lang.Tag + "</color> " + msg);
        }
    }
}
