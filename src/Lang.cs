using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    /// <summary>
    /// Translations, read from config/ValheimSeasons/translations/&lt;Language&gt;.txt
    /// (next to the config file, made to be edited: one key=text per line).
    ///
    /// "Language" can be auto (= the game's language, e.g. Portuguese_Brazilian),
    /// English, or the name of any *.txt file inside translations/ — so a community
    /// can add a whole new language by copying English.txt and translating it.
    ///
    /// With auto, the texts are re-read every time the game sets up its language,
    /// and the config descriptions are relabelled to match.
    /// </summary>
    internal static class Lang
    {
        /// <summary>
        /// Parsed translation texts keyed by the text key; emptied at the start of every Load, so a
        /// missing or unreadable file leaves only the English fallbacks.
        /// </summary>
        static readonly Dictionary<string, string> _map = new Dictionary<string, string>();
        internal static string Current { get; private set; } = "English";
        static string _setting = "auto";
        static string _cfgLang;                                  // language the cfg.* labels are in
        /// <summary>
        /// English label per option name, filled by Cfg; Relabel only touches options registered
        /// here.
        /// </summary>
        static readonly Dictionary<string, string> _cfgEn = new Dictionary<string, string>();
        static Type _locType;

        internal static string Folder => Path.Combine(Paths.ConfigPath, "ValheimSeasons", "translations");

        internal static void Init(string setting)
        {
            // A failure to write the shipped files is only logged, so Load still runs and falls
            // back to English or to files already on disk.
            try { WriteShipped(); }
            catch (Exception e) { Plugin.Log.LogWarning("Translations: could not write the language files (" + e.Message + ")"); }
            Load(setting);
        }

        /// <summary>Shipped languages, written to the translations folder when missing
        /// (or when their version header differs from this mod's).</summary>
        static readonly string[] Shipped = { "English", "Portuguese_Brazilian" };

        internal static void Load(string setting)
        {
            _setting = setting;
            _map.Clear();
            // Null, blank or "auto" (any case) all mean follow the game's language.
            string lang = (setting ?? "").Trim();
            if (lang.Length == 0 || lang.Equals("auto", StringComparison.OrdinalIgnoreCase))
                lang = GameLanguage();
            Current = lang;
            // English is served by the fallback texts in code, so no file is read for it even when
            // English.txt exists.
            if (lang.Equals("English", StringComparison.OrdinalIgnoreCase)) return;
            string file = Path.Combine(Folder, lang + ".txt");
            if (!File.Exists(file))
            {
                Plugin.Log.LogInfo("Translations: no file for '" + lang + "' (" + file + "), using English. Copy English.txt to " + lang + ".txt and translate it!");
                return;
            }
            try
            {
                foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    // Blank lines and lines starting with # are skipped, which also skips the
                    // "#version" header written by WriteShipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    int i = line.IndexOf('=');
                    // No '=' or an empty key (line starting with '=') is ignored.
                    if (i <= 0) continue;
                    string key = line.Substring(0, i).Trim();
                    string val = line.Substring(i + 1).Trim();
                    // One pair of surrounding quotes is stripped so leading or trailing spaces can
                    // be kept; a lone quote character is left as is.
                    if (val.Length >= 2 && val[0] == '"' && val[val.Length - 1] == '"')
                        val = val.Substring(1, val.Length - 2);
                    // The two-character sequence backslash-n in the file becomes a real line
                    // break.
                    val = val.Replace("\\n", "\n");
                    // Empty values are not stored, so T returns the English text for them instead
                    // of a blank.
                    if (val.Length > 0) _map[key] = val;
                }
                Plugin.Log.LogInfo(string.Format("Translations: {0} ({1} texts).", lang, _map.Count));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Translations: could not read " + file + ": " + e.Message); }
        }

        /// <summary>Text for key, or the given English text when unavailable.</summary>
        internal static string T(string key, string en)
            => _map.TryGetValue(key, out string v) ? v : en;

        /// <summary>Text with {0},{1}... placeholders; falls back to the English pattern.</summary>
        internal static string F(string key, string en, params object[] args)
        {
            string pat = T(key, en);
            // A translated pattern with bad placeholders (e.g. {2} when only two args are given)
            // falls back to the English pattern, and then to the raw English text.
            try { return string.Format(pat, args); }
            catch { try { return string.Format(en, args); } catch { return en; } }
        }

        /// <summary>Config label wrapper: registers the English label (for re-labelling when the
        /// language changes) and forwards to T. Option names stay put (config compatibility).</summary>
        internal static string Cfg(string option, string en)
        {
            // Recorded on every call so Relabel can later rebuild the label from English in
            // another language.
            _cfgEn[option] = en;
            return T("cfg." + option, en);
        }

        // ---------------------------------------------------------------
        internal static Type LocType => _locType != null ? _locType : (_locType = AccessTools.TypeByName("Localization"));

        /// <summary>The game's current language.</summary>
        static string GameLanguage()
        {
            string lang = null;
            // Three sources are tried in order; each one only runs while the previous left the
            // language null or empty.
            try                                 // 1: the game's own localization instance
            {
                var lt = LocType;
                object inst = lt != null ? AccessTools.Field(lt, "m_instance")?.GetValue(null) : null;
                var m = lt != null ? AccessTools.Method(lt, "GetSelectedLanguage") : null;
                if (inst != null && m != null) lang = m.Invoke(inst, null) as string;
            }
            catch { }
            if (string.IsNullOrEmpty(lang))      // 2: persisted platform preference
            {
                try
                {
                    var plat = AccessTools.TypeByName("PlatformPrefs");
                    var m = plat != null ? AccessTools.Method(plat, "GetString", new[] { typeof(string), typeof(string) }) : null;
                    if (m != null) lang = m.Invoke(null, new object[] { "language", "" }) as string;
                }
                catch { }
            }
            if (string.IsNullOrEmpty(lang))      // 3: plain PlayerPrefs
            {
                try { lang = PlayerPrefs.GetString("language", ""); } catch { }
            }
            // Nothing found anywhere means English.
            return string.IsNullOrEmpty(lang) ? "English" : lang;
        }

        /// <summary>Called by the Harmony patch every time the game sets up its language.</summary>
        internal static void OnGameLanguage()
        {
            // Reuses the last setting, so a fixed language (not auto) stays fixed when the game
            // changes language.
            Reload(_setting);
        }

        /// <summary>Re-reads the translation file (config "auto" follows the game's language)
        /// and re-labels the config descriptions.</summary>
        internal static void Reload(string setting)
        {
            string before = Current;
            Load(setting);
            if (Current != before) Plugin.Log.LogInfo("Translations: game language is " + Current + ".");
            Relabel();
        }

        /// <summary>Updates this mod's config descriptions to the current language;
        /// the option names and sections keep their English keys.</summary>
        static void Relabel()
        {
            var cfg = Plugin.Cfg;
            // Skipped when the labels are already in the current language, which avoids rewriting
            // the config file on every language setup.
            if (cfg == null || _cfgLang == Current) return;
            _cfgLang = Current;                  // re-read after language changes (possibly several times per session)
            try
            {
                // The description has no public setter, so the compiler-generated backing field is
                // written directly.
                var field = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
                if (field == null) return;
                foreach (var def in cfg.Keys)
                {
                    if (!_cfgEn.TryGetValue(def.Key, out string en)) continue;   // other mods' options stay as they are
                    var entry = cfg[def];
                    var d = entry.Description;
                    // Acceptable values and tags are carried over so only the text changes.
                    field.SetValue(entry, new ConfigDescription(T("cfg." + def.Key, en), d?.AcceptableValues, d?.Tags ?? new object[0]));
                }
                cfg.Save();
                // Saving changes the file's write time; re-reading it here keeps ConfigWatcher
                // from treating this save as a user edit and reloading.
                ConfigWatcher.Init();
            }
            catch (Exception e) { Plugin.Log.LogDebug("Translations: config descriptions not updated (" + e.Message + ")"); }
        }

        /// <summary>Marks the config labels as already in the current language.</summary>
        internal static void MarkConfigWritten() { _cfgLang = Current; }

        // tag shown before chat/console messages
        internal static string Tag => T("ui.tag", "[Seasons]");

        // ---------------------------------------------------------------
        /// <summary>Writes the shipped translations next to the config file when
        /// missing, or when the file's version header differs from this mod's.</summary>
        static void WriteShipped()
        {
            Directory.CreateDirectory(Folder);
            foreach (string lang in Shipped)
            {
                string resource = "ValheimSeasons.translations." + lang + ".txt";
                string body;
                using (Stream s = typeof(Lang).Assembly.GetManifestResourceStream(resource))
                {
                    // A language not embedded in the assembly is skipped.
                    if (s == null) continue;
                    using (var r = new StreamReader(s, Encoding.UTF8)) body = r.ReadToEnd();
                }
                string path = Path.Combine(Folder, lang + ".txt");
                const string head = "#version 1.8.1";
                if (File.Exists(path))
                {
                    string first = "";
                    using (var r = new StreamReader(path, Encoding.UTF8)) first = r.ReadLine() ?? "";
                    // Only an exact header match keeps the file; any other first line, including
                    // an older version, gets the file overwritten, so local edits to shipped
                    // languages are lost on a version change.
                    if (first.Trim() == head) continue;
                }
                // Written without a byte order mark, so the first line compares equal to the
                // header on the next start.
                File.WriteAllText(path, head + "\n" + body, new UTF8Encoding(false));
            }
        }
    }

    /// <summary>Re-reads the translations every time the game sets up its language.</summary>
    [HarmonyPatch]
    internal static class Localization_SetupLanguage_Patch
    {
        static MethodBase TargetMethod()
            => Lang.LocType != null ? AccessTools.Method(Lang.LocType, "SetupLanguage") : null;
        /// <summary>
        /// Without a Localization type or SetupLanguage method the patch is not applied at all.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;

        static void Postfix()
        {
            // Exceptions are swallowed so a translation problem cannot break the game's own
            // language setup.
            try { Lang.OnGameLanguage(); } catch { }
        }
    }
}
