using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    /// Altera os spawners que o JOGO usa (SpawnSystemList). Multiplica os
    /// que batem com o glob da época em Spawn* e no ajuste por criatura. Restore devolve os valores originais.
    internal static class SeasonSpawns
    {
        // MULTIPLICA a partir da chance ORIGINAL (guardada), não do valor já aplicado.
        private class Orig { public float Chance; public int Max; }
        private static readonly Dictionary<object, Orig> _orig = new Dictionary<object, Orig>();
        private static string _appliedKey; // avalia só quando a estação ou a config muda

        internal static void Apply()
        {
            // The key joins the season and the full spawn config, so any change to either forces a
            // reapply. When mechanics are off, the "off" key runs one pass with an empty list,
            // resetting every saved spawner to factor 1.
            var key = Mech.On ? Mech.S + "|" + AllSpawns() : "off";
            if (key == _appliedKey) return;
            _appliedKey = key;
            var list = Mech.On ? SeasonMechanics.ParsePairs(AllSpawns()) : new List<KeyValuePair<string, float>>();
            int changed = 0;
            foreach (var sl in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
            {
                if (sl == null || sl.m_spawners == null) continue;
                foreach (var e in sl.m_spawners)
                {
                    if (e == null || e.m_prefab == null) continue;
                    if (e.m_name == "ValheimSeasons_WinterWolves") continue; // lobos artificiais fora do controle
                    // Saves each spawner's original values only the first time it is seen. Later
                    // passes always multiply from these, so repeated season changes never compound
                    // (0.5 then 2 gives 2x the original, not 1x).
                    if (!_orig.TryGetValue(e, out var o))
                    {
                        _orig[e] = o = new Orig { Chance = e.m_spawnChance, Max = e.m_maxSpawned };
                    }
                    float f = 1f; string name = e.m_prefab.name.ToLowerInvariant();
                    // The first matching glob wins, so general season entries take priority over
                    // per-creature entries appended after them. A spawner that no pattern matches
                    // keeps factor 1, which writes back its original values.
                    foreach (var kv in list) if (SeasonPainter.Glob(name, kv.Key)) { f = kv.Value; break; }
                    // The chance is clamped to 0..100, so an original of 80 with factor 2 stays at
                    // 100.
                    e.m_spawnChance = Mathf.Clamp(o.Chance * f, 0f, 100f);
                    // Max spawned only grows, never shrinks. With an original max of 3 and a
                    // factor of 1.5 it becomes ceil(4.5) = 5, while a factor of 0.5 leaves it at 3
                    // and only the chance drops.
                    e.m_maxSpawned = f > 1f ? Mathf.CeilToInt(o.Max * f) : o.Max; // ceil: máx SEMPRE sobe no multiplicador
                    if (f != 1f) changed++;
                }
            }
            if (changed > 0) Plugin.Log.LogInfo("Spawns ajustados pra " + SeasonText.Name(Mech.S) + ": " + changed + " spawner(s).");
        }

        internal static void Restore()
        {
            // Restores every spawner touched since the last Restore and forgets the saved values,
            // so the next Apply captures the game's values again. Clearing _appliedKey makes that
            // next Apply run even if the season and config are unchanged.
            foreach (var kv in _orig) { var e = kv.Key as SpawnSystem.SpawnData; if (e != null) { e.m_spawnChance = kv.Value.Chance; e.m_maxSpawned = kv.Value.Max; } }
            _orig.Clear();
            _appliedKey = null;
        }

        private static string AllSpawns()
        {
            string a = SpawnString() ?? "";
            string b = CreatureSeasons.SpawnString();
            return a.Length == 0 ? b : (b.Length == 0 ? a : a + "," + b); // mecânica GERAL + por-criatura
        }

        private static string SpawnString()
        {
            var r = Mech.R;
            switch (Mech.S)
            {
                case Season.Spring: return r.SpawnSpring;
                case Season.Summer: return r.SpawnSummer;
                case Season.Fall: return r.SpawnFall;
                default: return r.SpawnWinter;
            }
        }
    }

    /// Filtra os eventos possíveis do RandEventSystem pelas estações configuradas para cada um.
    [HarmonyPatch]
    internal static class RandEventSystem_GetPossibleRandomEvents_Patch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(RandEventSystem), "GetPossibleRandomEvents");
        }

        private static bool Prepare() { return TargetMethod() != null; }

        private static void Postfix(object __result)
        {
            if (!(__result is IList list) || !Mech.On) { return; }
            var map = new Dictionary<string, string>();
            foreach (var pair in (Mech.R.EventSeasons ?? "").Split(','))
            {
                int c = pair.IndexOf(':');
                // Entries without a colon, or with nothing before it, are ignored. Later
                // duplicates of a name overwrite earlier ones.
                if (c > 0) { map[pair.Substring(0, c).Trim().ToLowerInvariant()] = pair.Substring(c + 1).ToLowerInvariant(); }
            }
            if (map.Count == 0) { return; } // sem config: eventos vanilla
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                object entry = list[i];
                // Entries are read through reflection as key/value pairs whose Key holds the
                // event. An unreadable entry ends up with an empty name, matches no config and is
                // kept.
                object prefab = entry?.GetType().GetProperty("Key")?.GetValue(entry);
                string name = prefab == null ? "" : (AccessTools.Field(prefab.GetType(), "m_name")?.GetValue(prefab) as string) ?? "";
                // Events missing from EventSeasons are always kept. A listed event is removed
                // unless one of its seasons ("spring+summer" or "spring summer", in any language
                // SeasonText knows, as the validator accepts) is the current one.
                if (map.TryGetValue(name.ToLowerInvariant(), out var seasons)
                    && !Array.Exists(seasons.Split('+', ' '), w => SeasonText.TryParse(w, out Season s) && s == Mech.S))
                {
                    list.RemoveAt(i);
                }
            }
        }
    }

    /// Multiplica o tempo de respawn dos pickables pela estação durante o UpdateRespawn
    /// (cogumelos usam MushroomRegrow, o resto PickableRegrow); o valor original volta no Postfix.
    [HarmonyPatch]
    internal static class Pickable_UpdateRespawn_Patch
    {
        private static readonly FieldInfo F = AccessTools.Field(typeof(Pickable), "m_respawnTimeMinutes");

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Pickable), "UpdateRespawn");
        }

        private static bool Prepare() { return TargetMethod() != null && F != null; }

        private static void Prefix(Pickable __instance, out object __state)
        {
            // The original value is captured before the On check, so the Postfix always restores
            // it, even when nothing was changed.
            __state = F.GetValue(__instance);
            if (!Mech.On) { return; }
            var mult = SeasonMechanics.ParseFour(WinterForage.IsMushroom(__instance) ? Mech.R.MushroomRegrow : Mech.R.PickableRegrow)[(int)Mech.S];
            float v = Convert.ToSingle(__state) * mult;
            // The field may be int or float. The result never drops below 1 minute for an int, or
            // 0.1 for a float, so a zero multiplier cannot make regrowth instant.
            F.SetValue(__instance, F.FieldType == typeof(int) ? (object)Mathf.Max(1, Mathf.RoundToInt(v)) : (object)Mathf.Max(0.1f, v));
        }

        private static void Postfix(Pickable __instance, object __state)
        {
            F.SetValue(__instance, __state);
        }
    }

    /// Ritmo do honey pelo multiplicador da estação (< 1 = mais rápido).
    [HarmonyPatch]
    internal static class Beehive_UpdateBees_Patch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Beehive), "UpdateBees");
        }

        private static bool Prepare() { return TargetMethod() != null; }

        private static void Prefix(Beehive __instance, out float __state)
        {
            __state = __instance.m_secPerUnit;
            if (!Mech.On) { return; }
            // Inverno sem mel: abelha adormecida = mel nunca cresce (aqui pausamos a geração)
            __instance.m_secPerUnit = BeeWinter.Asleep(__instance) ? 1e9f : __state * SeasonMechanics.ParseFour(Mech.R.BeeTime)[(int)Mech.S];
        }

        private static void Postfix(Beehive __instance, float __state)
        {
            __instance.m_secPerUnit = __state;
        }
    }

    internal static class BeeWinter
    {
        internal static bool Asleep(Beehive b)
        {
            if (b == null || !Mech.On || !Mech.R.WinterNoHoney || Mech.S != Season.Winter) { return false; }
            // When no world generator exists the bees count as asleep, and any failure while
            // reading the biome also counts as asleep. Excluded biomes keep producing honey.
            try { return WorldGenerator.instance == null || !SeasonBiomes.Excluded(WorldGenerator.instance.GetBiome(b.transform.position)); }
            catch { return true; }
        }
    }

    /// Qualquer interação com um beehive: sem mel algum no inverno (fora dos biomas excluídos).
    [HarmonyPatch]
    internal static class Beehive_Interact_Winter_Patch
    {
        private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Beehive), "Interact"); }
        private static bool Prepare() { return TargetMethod() != null; }

        private static bool Prefix(Beehive __instance, ref bool __result)
        {
            if (!BeeWinter.Asleep(__instance)) { return true; }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Lang.T("bees.asleep_msg", "The bees are hibernating: no honey in winter"));
            __result = false;
            return false;
        }
    }

    /// Segunda trava no RPC de extração (sem honey no inverno).
    [HarmonyPatch]
    internal static class Beehive_RPCExtract_Winter_Patch
    {
        private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Beehive), "RPC_Extract"); }
        private static bool Prepare() { return TargetMethod() != null; }
        /// <summary>
        /// Blocks the extraction RPC itself, so honey cannot be taken through a path that skips
        /// Interact.
        /// </summary>
        private static bool Prefix(Beehive __instance) { return !BeeWinter.Asleep(__instance); }
    }

    /// Hover do beehive: acrescenta a linha de aviso na estação em que o mel não cresce.
    [HarmonyPatch]
    internal static class Beehive_GetHoverText_Winter_Patch
    {
        private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Beehive), "GetHoverText"); }
        private static bool Prepare() { return TargetMethod() != null; }

        private static void Postfix(Beehive __instance, ref string __result)
        {
            if (!BeeWinter.Asleep(__instance)) { return; }
            // Keeps only the first hover line and drops the rest, then adds the sleep notice below
            // it.
            string firstLine = string.IsNullOrEmpty(__result) ? "" : __result.Split('\n')[0]; // só a primeira linha do hover
            __result = firstLine + "\n" + Lang.T("bees.asleep_hover", "<color=#9fd3ff>Bees hibernating: no honey in winter</color>");
        }
    }

    /// Gestação na Primavera: o tempo de gestação e o intervalo de atualização
    /// são divididos por SpringBreed (mínimo 1) e restaurados depois.
    [HarmonyPatch]
    internal static class Procreation_Procreate_Patch
    {
        private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Procreation), "Procreate"); }
        private static bool Prepare() { return TargetMethod() != null; }

        private struct St { public float Dur; public float Interval; }

        private static void Prefix(Procreation __instance, out St __state)
        {
            __state = new St { Dur = __instance.m_pregnancyDuration, Interval = __instance.m_updateInterval };
            if (!Mech.On || Mech.S != Season.Spring) { return; }
            // Clamped to at least 1, so a config below 1 never slows breeding. Both the duration
            // and the update interval shrink by the same factor.
            float b = Mathf.Max(1f, Mech.R.SpringBreed);
            __instance.m_pregnancyDuration = __state.Dur / b;
            __instance.m_updateInterval = __state.Interval / b;
        }

        private static void Postfix(Procreation __instance, St __state)
        {
            __instance.m_pregnancyDuration = __state.Dur;
            __instance.m_updateInterval = __state.Interval;
        }
    }

    /// Colheita no OUTONO: bônus de itens ao colher pickables cujo nome contém um dos
    /// HarvestCrops. Sementes NÃO contam (filtra o nome).
    [HarmonyPatch]
    internal static class Pickable_RPC_Pick_Patch
    {
        private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Pickable), "RPC_Pick"); }
        private static bool Prepare() { return TargetMethod() != null; }

        private static void Prefix(Pickable __instance, out int __state)
        {
            __state = __instance.m_amount;
            if (!Mech.On || Mech.S != Season.Fall || Mech.R.HarvestBonus <= 0) { return; }
            var n = __instance.name.ToLowerInvariant();
            // Any name containing "seed" is skipped before the crop list is checked, even if it
            // also matches a crop.
            if (n.Contains("seed")) { return; }
            foreach (var c in SeasonMechanics.ParseList(Mech.R.HarvestCrops))
            {
                if (!n.Contains(c)) { continue; }
                // The bonus is added to the original amount only once, on the first crop that
                // matches. The Postfix puts the original amount back.
                __instance.m_amount = __state + Mech.R.HarvestBonus;
                return;
            }
        }

        private static void Postfix(Pickable __instance, int __state)
        {
            __instance.m_amount = __state;
        }
    }

    /// Ao aplicar Wet, troca pelo efeito Refresh ou Chilled quando um deles está ativo para o jogador.
    [HarmonyPatch]
    internal static class SEMan_AddStatusEffect_Refresh_Patch
    {
        private static readonly FieldInfo CharField = AccessTools.Field(typeof(SEMan), "m_character");
        private static readonly int Wet = "Wet".GetStableHashCode();

        private static MethodBase TargetMethod()
        {
            MethodBase best = null;
            foreach (var mi in AccessTools.GetDeclaredMethods(typeof(SEMan)))
            {
                // Picks the AddStatusEffect overload whose first parameter is an int hash,
                // choosing the one with the most parameters so that the Prefix's __0 is that hash.
                if (mi.Name != "AddStatusEffect" || mi.ReturnType != typeof(StatusEffect)) { continue; }
                var ps = mi.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(int)) { continue; }
                if (best == null || ps.Length > best.GetParameters().Length) { best = mi; }
            }
            return best;
        }

        private static bool Prepare() { return TargetMethod() != null && CharField != null; }

        private static bool Prefix(SEMan __instance, int __0, ref StatusEffect __result)
        {
            if (__0 != Wet) { return true; }
            var player = CharField.GetValue(__instance) as Player;
            var alt = Survival.RefreshActive(player) ? Survival.RefreshEffect()
                : Survival.ChillActive(player) ? Survival.ChillEffect() : null;
            if (alt == null) { return true; }
            // Calls a different overload, one that takes a StatusEffect, so the Prefix does not
            // run again on it. Refresh is checked before Chill.
            __result = __instance.AddStatusEffect(alt, true, 0, 0f, -1);
            return false;
        }
    }
}
