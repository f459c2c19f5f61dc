using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ValheimSeasons
{
    // Depois do cálculo vanilla, troca o grupo de itens sazonais pelo da estação do mod.
    [HarmonyPatch(typeof(Player), "UpdateCurrentSeason")]
    static class Player_UpdateCurrentSeason_Patch
    {
        /// <summary>
        /// Errors are swallowed so a failed swap never breaks the vanilla season update.
        /// </summary>
        static void Postfix(Player __instance) { try { SeasonalItems.Apply(__instance); } catch { } }
    }

    // Grupos de itens sazonais vanilla (por data) ligados à estação do mod quando a opção está
    // ativa; sem ela fica a rotina vanilla.
    internal static class SeasonalItems
    {
        static string _applied;
        static float _timer;
        static bool _logged;

        internal static bool On => SeasonClient.Active && Mech.R.VanillaSeasonalItems;

        internal static void Reset() { _applied = null; _logged = false; }

        // A cada 2 s refaz as listas do jogador se o jogador, o modo ou a estação mudou.
        internal static void Tick(float dt)
        {
            // Pays off only every 2 s; leftover time past 2 s is discarded.
            _timer += dt; if (_timer < 2f) return; _timer = 0;
            var p = Player.m_localPlayer;
            if (p == null || Plugin.Headless) return;
            // The instance ID in the key forces a refresh after respawn or a character change.
            string key = p.GetInstanceID() + (On ? "|season:" + SeasonClient.Current : "|vanilla");
            if (key == _applied) return;
            _applied = key;
            Refresh(p);
        }

        static readonly AccessTools.FieldRef<Player, List<SeasonalItemGroup>> Groups =
            AccessTools.FieldRefAccess<Player, List<SeasonalItemGroup>>("m_seasonalItemGroups");
        static readonly AccessTools.FieldRef<Player, SeasonalItemGroup> CurrentGroup =
            AccessTools.FieldRefAccess<Player, SeasonalItemGroup>("m_currentSeason");

        static void Refresh(Player p)
        {
            try
            {
                // Invoking UpdateCurrentSeason also runs the Postfix, which installs the mod's
                // group before the recipe and piece lists are rebuilt.
                AccessTools.Method(typeof(Player), "UpdateCurrentSeason")?.Invoke(p, null);
                AccessTools.Method(typeof(Player), "UpdateKnownRecipesList")?.Invoke(p, null);
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(p, null);
                var g = CurrentGroup(p);
                Plugin.Log.LogInfo("Vanilla seasonal items: " + (g != null ? g.name : "none") + " unlocked.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Vanilla seasonal items: " + e.Message); }
        }

        // Mês da janela do grupo (o meio do tempo dela).
        internal static Season SeasonOf(SeasonalItemGroup g)
        {
            var a = g.GetStartDate(); var b = g.GetEndDate();
            // An end date before the start collapses to the start date, so the midpoint is the
            // start.
            if (b < a) b = a;
            // Midpoint month: a window from Dec 20 to Jan 10 lands on Dec 31, month 12, so Winter.
            int m = a.AddTicks((b - a).Ticks / 2).Month;
            return m == 12 || m <= 2 ? Season.Winter : m <= 5 ? Season.Spring : m <= 8 ? Season.Summer : Season.Fall;
        }

        internal static void Apply(Player p)
        {
            // With the option off nothing is touched, so the vanilla group stays.
            if (!On || p == null) return;
            var groups = Groups(p);
            if (groups == null) return;
            Season cur = SeasonClient.Current;
            SeasonalItemGroup pick = null;
            foreach (var g in groups)
            {
                if (g == null) continue;
                Season s;
                // A group whose dates cannot be read is skipped, never picked.
                try { s = SeasonOf(g); } catch { continue; }
                if (!_logged) Plugin.Log.LogInfo($"Vanilla seasonal items: group {g.name} -> {s}.");
                if (s != cur) continue;
                // Entre grupos da mesma estação, prefere o que está em época pela data vanilla.
                if (pick == null || (!SafeInSeason(pick) && SafeInSeason(g))) pick = g;
            }
            _logged = true;
            // Set even when null: no group for the current season leaves no seasonal items
            // unlocked.
            CurrentGroup(p) = pick;
        }

        static bool SafeInSeason(SeasonalItemGroup g) { try { return g.IsInSeason(); } catch { return false; } }
    }
}
