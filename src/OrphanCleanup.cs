using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValheimSeasons
{
    /// <summary>Tidies up the config when the options are reorganised: an option
    /// that moved to another section keeps its old value (reported to the log) and
    /// a removed one is dropped. Option names stay put; only the .cfg file sections
    /// are dealt with.</summary>
    internal static class OrphanCleanup
    {
        internal static void Run(ConfigFile cfg)
        {
            try
            {
                var orphanProp = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                var orphans = orphanProp?.GetValue(cfg) as IDictionary;          // fonte: reorganizações anteriores
                var known = new Dictionary<string, ConfigEntryBase>();           // opções atuais, pelo nome
                foreach (var def in cfg.Keys)
                {
                    // Current options indexed by name only, so an option found under a different
                    // section still matches.
                    known[def.Key] = cfg[def];
                }
                // Nothing to do when there are no orphans or the property cannot be read.
                if (orphans == null || orphans.Count == 0) return;

                bool savedFlag = cfg.SaveOnConfigSet;
                // Autosave is off during migration so the file is written once, not per migrated
                // value.
                cfg.SaveOnConfigSet = false;

                var migrated = new List<string>();
                var dropped = new List<string>();
                if (orphans != null)
                    foreach (DictionaryEntry e in orphans)
                {
                    var def = e.Key as ConfigDefinition;
                    // The old value moves over only when an option of the same name still exists;
                    // if setting it fails, it is counted as dropped.
                    if (def != null && known.TryGetValue(def.Key, out var entry))
                    {
                        try
                        {
                            // A opção existe com outra seção: leva o valor antigo para ela.
                            entry.SetSerializedValue(e.Value as string ?? "");
                            migrated.Add(def.Key);
                            continue;
                        }
                        catch { }
                    }
                    dropped.Add(e.Key.ToString());
                }
                // Clearing before Save keeps the old section entries out of the rewritten file.
                orphans?.Clear();
                // The previous autosave setting is put back before the single save.
                cfg.SaveOnConfigSet = savedFlag;
                cfg.Save();

                if (migrated.Count > 0)
                    Plugin.Log.LogInfo(string.Format("Config reorganizada: {0} opção(ões) mudaram de seção (seus valores foram mantidos).", migrated.Count));
                if (dropped.Count > 0)
                    Plugin.Log.LogInfo(string.Format("Config: removidas {0} opção(ões) antiga(s) que não existem mais: {1}",
                        dropped.Count, string.Join(", ", dropped)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Limpeza da config antiga falhou: " + e.Message);
            }
        }
    }
}
