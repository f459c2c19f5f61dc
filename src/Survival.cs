/*
 * Runs the local player's seasonal survival effects and the hot-food warmth. Tick acts about every
 * 3 seconds: it first strips effects that are out of season, then adds extra Freezing damage in
 * winter, swaps Wet for Chilled or Refreshed, and adds or clears Heat on the summer Plains. Each
 * effect is one SE_Stats object, created on first use and kept across scene loads. Chilled and
 * Refreshed re-read their settings from Mech.R every time they are requested. Shelter and outfit
 * lookups are cached for one second. A Harmony postfix on Player.EatFood grants Warmed when a
 * winter meal matches the configured hot-food names.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons;

/// <summary>Winter/summer survival: Freezing ticks, hot-food warmth, summer heat.</summary>
internal static class Survival
{
    /// <summary>
    /// Collects frame time so that Tick does its work only after 3 seconds have built up; any
    /// remainder past 3 is dropped.
    /// </summary>
    private static float _timer;
    private static readonly int FreezingHash = "Freezing".GetStableHashCode();
    private static readonly int WetHash      = "Wet".GetStableHashCode();
    /// <summary>
    /// Each hash is built from the same string that is set as the name of the matching effect
    /// object below, so HaveStatusEffect and RemoveStatusEffect can find the effects made here.
    /// </summary>
    internal static readonly int WarmHash    = "ValheimSeason_Warm".GetStableHashCode();
    internal static readonly int RefreshHash = "ValheimSeason_Refresh".GetStableHashCode();
    internal static readonly int ChillHash   = "ValheimSeason_Chill".GetStableHashCode();
    private static readonly int HeatHash     = "ValheimSeason_Heat".GetStableHashCode();

    /// <summary>Getting wet in winter outside excluded biomes chills the local
    /// player: reduced move speed until it wears off.</summary>
    internal static bool ChillActive(Player p)
    {
        // Any player other than the local one, or mechanics switched off, gives false.
        if (!Mech.On || p == null || p != Player.m_localPlayer) return false;
        return Mech.R.WinterChill && Mech.S == Season.Winter
            && !SeasonBiomes.Excluded(p.GetCurrentBiome());
    }

    /// <summary>
    /// The object is made once, but its ttl, modifiers and tooltip are rewritten on every call, so
    /// changed settings apply the next time the effect is added.
    /// </summary>
    private static SE_Stats _chill;
    internal static SE_Stats ChillEffect()
    {
        if (_chill == null)
        {
            _chill = ScriptableObject.CreateInstance<SE_Stats>();
            _chill.name = "ValheimSeason_Chill";
            _chill.m_name = Lang.T("se.chill", "Chilled");
            _chill.m_icon = SeasonIcons.Load("Chill") ?? SeasonIcons.Make("Winter", new Color(0.55f, 0.75f, 1f));
            Object.DontDestroyOnLoad(_chill);
        }
        var r = Mech.R;
        // The clamp keeps the effect from speeding the player up or stopping movement entirely.
        // For example, WinterChillSpeed 0.6 gives both modifiers -0.4 and a tooltip of "Speed
        // -40%".
        float sp = Mathf.Clamp(r.WinterChillSpeed, 0.1f, 1f);
        // The minutes setting has a floor of 0.1, so a setting of 0 still gives a 6 second effect.
        _chill.m_ttl = Mathf.Max(0.1f, r.WinterChillMinutes) * 60f;
        _chill.m_speedModifier = sp - 1f;
        _chill.m_swimSpeedModifier = sp - 1f;
        _chill.m_tooltip = Lang.T("se.chill_tip", "The icy water locked up your muscles.")
            + (sp < 1f ? "\n" + Lang.F("se.speed", "Speed -{0}%", new object[] { Mathf.RoundToInt((1f - sp) * 100f) }) : "");
        return _chill;
    }

    /// <summary>Getting wet on the Plains in summer refreshes the local player
    /// (no heat, changed stamina regen).</summary>
    internal static bool RefreshActive(Player p)
    {
        if (!Mech.On || p == null || p != Player.m_localPlayer) return false;
        return Mech.R.SummerRefresh && Mech.S == Season.Summer
            && p.GetCurrentBiome() == Heightmap.Biome.Plains;
    }

    private static SE_Stats _refresh;
    internal static SE_Stats RefreshEffect()
    {
        if (_refresh == null)
        {
            _refresh = ScriptableObject.CreateInstance<SE_Stats>();
            _refresh.name = "ValheimSeason_Refresh";
            _refresh.m_name = Lang.T("se.refresh", "Refreshed");
            _refresh.m_icon = SeasonIcons.Load("Refresh") ?? SeasonIcons.Make("Summer", new Color(0.45f, 0.8f, 1f));
            Object.DontDestroyOnLoad(_refresh);
        }
        var r = Mech.R;
        // Clamped to 0.1–5. A value of 1.5 shows "+50%". A value of 0.8 shows "-20%", with the
        // minus coming from the rounded number itself. A value close to 1 adds no line at all.
        float m = Mathf.Clamp(r.SummerRefreshStamina, 0.1f, 5f);
        _refresh.m_ttl = Mathf.Max(0.1f, r.SummerRefreshMinutes) * 60f;
        _refresh.m_staminaRegenMultiplier = m;
        _refresh.m_tooltip = Lang.T("se.refresh_tip", "The cool water eases the Plains sun.\nNo heat")
            + (Mathf.Approximately(m, 1f) ? ""
               : "\n" + Lang.F("se.stamina_regen", "Stamina regen {0}{1}%",
                   new object[] { (m >= 1f ? "+" : ""), Mathf.RoundToInt((m - 1f) * 100f) }));
        return _refresh;
    }

    /// <summary>
    /// Unlike Chilled and Refreshed, these two are set up only once. The EatFood postfix later
    /// overwrites Warmed's ttl.
    /// </summary>
    private static SE_Stats _warm, _heat;

    // Shelter and outfit checks are cached for one second.
    private static float _shelterAt = -10f, _dressedAt = -10f;
    private static bool  _sheltered, _dressed;

    internal static bool LocalSheltered()
    {
        var p = Player.m_localPlayer;
        if (p == null) return false;
        if (Time.time - _shelterAt < 1f) return _sheltered;
        _shelterAt = Time.time;
        // Counts as sheltered if the game's own InShelter check (reached through reflection) or
        // Mech.InInterior says so.
        return _sheltered = InShelter(p) || Mech.InInterior(p);
    }

    /// <summary>Whether the local player wears a chest or leg item.</summary>
    private static FieldInfo _chest, _legs;
    internal static bool LocalDressed()
    {
        var p = Player.m_localPlayer;
        if (p == null) return false;
        if (Time.time - _dressedAt < 1f) return _dressed;
        _dressedAt = Time.time;
        try
        {
            if (_chest == null)
            {
                _chest = AccessTools.Field(typeof(Humanoid), "m_chestItem");
                _legs  = AccessTools.Field(typeof(Humanoid), "m_legItem");
            }
            return _dressed = (_chest != null && _chest.GetValue(p) != null)
                           || (_legs  != null && _legs.GetValue(p)  != null);
        }
        catch { return _dressed = false; }
    }

    /// <summary>
    /// Not cached. It asks the status manager for Warmed directly on each call.
    /// </summary>
    internal static bool LocalWarm()
    {
        var p = Player.m_localPlayer;
        return p != null && p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(WarmHash);
    }

    internal static void Tick(float dt)
    {
        _timer += dt;
        if (_timer < 3f) return;
        _timer = 0f;

        // Runs before the LocalOk gate, so off-season effects are removed even when the rest of
        // the tick is skipped.
        ClearOffSeason(Player.m_localPlayer);

        if (!Mech.LocalOk(out var p)) return;
        var r = Mech.R;
        var se = p.GetSEMan();

        // winter: while Freezing, add the configured damage on top of vanilla
        if (r.NightFreeze && Mech.S == Season.Winter && se.HaveStatusEffect(FreezingHash)
            && p.GetHealth() > p.GetMaxHealth() * 0.1f && r.FreezeDamage > 0f)
        {
            // Extra damage is added only while health is above 10% of max. For example, with 100
            // max health it stops once health is 10 or lower.
            var hit = new HitData();
            hit.m_damage.m_damage = r.FreezeDamage;
            hit.m_point = p.transform.position;
            p.Damage(hit);
        }

        // wet: swap it for the matching duration-limited effect
        if (se.HaveStatusEffect(WetHash))
        {
            // Refreshed is checked first. The two conditions need different seasons, so at most
            // one can match. When neither matches, Wet is left as it is. Wet is removed before the
            // replacement is added.
            StatusEffect target = RefreshActive(p) ? RefreshEffect() : ChillActive(p) ? ChillEffect() : null;
            if (target != null)
            {
                se.RemoveStatusEffect(WetHash, true);
                se.AddStatusEffect(target, true, 0, 0f, -1);
            }
        }

        // summer: exposed by day on the Plains = Heat; any shade/night clears it.
        if (r.SummerHeat && Mech.S == Season.Summer && HeatPhase(r) && p.GetCurrentBiome() == Heightmap.Biome.Plains
            && !SeasonPhase.IsNight() && !se.HaveStatusEffect(WetHash) && !se.HaveStatusEffect(RefreshHash) && !InShelter(p) && !Mech.InInterior(p))
            se.AddStatusEffect(HeatEffect(), true, 0, 0f, -1);
        else if (se.HaveStatusEffect(HeatHash))
            se.RemoveStatusEffect(HeatHash, true);
    }

    /// <summary>True when the current phase is in the configured heat phases
    /// (an empty list means every phase).</summary>
    private static bool HeatPhase(SeasonMechanics r)
    {
        // The setting is parsed on every call, which means every tick.
        var phases = SeasonMechanics.ParseList(r.SummerHeatPhases);
        if (phases.Count == 0) return true;
        // Phase numbers in the setting are one-based, so a Phase() of 0 matches the entry "1".
        string cur = (SeasonClock.Phase() + 1).ToString();
        foreach (var x in phases) if (x == cur) return true;
        return false;
    }

    /// <summary>Removes Chilled and Warmed outside winter, Refreshed and Heat
    /// outside summer, and Heat outside the configured heat phases.</summary>
    internal static void ClearOffSeason(Player p)
    {
        // Does nothing when Plugin.Headless is set or there is no player.
        if (p == null || Plugin.Headless) return;
        var se = p.GetSEMan();
        if (se == null) return;
        // When Mech.On is false, both flags are false, so all four seasonal effects are removed.
        bool winter = Mech.On && Mech.S == Season.Winter;
        bool summer = Mech.On && Mech.S == Season.Summer;
        if (!winter)
        {
            if (se.HaveStatusEffect(ChillHash)) se.RemoveStatusEffect(ChillHash, true);
            if (se.HaveStatusEffect(WarmHash)) se.RemoveStatusEffect(WarmHash, true);
        }
        if (!summer)
        {
            if (se.HaveStatusEffect(RefreshHash)) se.RemoveStatusEffect(RefreshHash, true);
            if (se.HaveStatusEffect(HeatHash)) se.RemoveStatusEffect(HeatHash, true);
        }
        else if (!HeatPhase(Mech.R) && se.HaveStatusEffect(HeatHash))
            se.RemoveStatusEffect(HeatHash, true);
    }

    /// <summary>
    /// The flag makes the reflection lookup happen only once, even when the method is not found and
    /// _inShelter stays null.
    /// </summary>
    private static MethodInfo _inShelter;
    private static bool _inShelterLooked;
    private static bool InShelter(Player p)
    {
        try
        {
            if (!_inShelterLooked)
            {
                _inShelterLooked = true;
                _inShelter = AccessTools.Method(typeof(Player), "InShelter");
            }
            return _inShelter != null && (bool)_inShelter.Invoke(p, null);
        }
        catch { return false; }
    }

    internal static SE_Stats WarmEffect()
    {
        // Returns the shared instance. Its ttl is set by the EatFood postfix before each use.
        if (_warm != null) return _warm;
        _warm = ScriptableObject.CreateInstance<SE_Stats>();
        _warm.name = "ValheimSeason_Warm";
        _warm.m_name = Lang.T("se.warm", "Warmed");
        _warm.m_tooltip = Lang.T("se.warm_tip", "A hot meal protects you from the cold.\nNo cold or freezing.");
        _warm.m_icon = SeasonIcons.Load("Warm") ?? SeasonIcons.Make("Summer", new Color(1f, 0.55f, 0.2f));
        Object.DontDestroyOnLoad(_warm);
        return _warm;
    }

    private static SE_Stats HeatEffect()
    {
        if (_heat != null) return _heat;
        _heat = ScriptableObject.CreateInstance<SE_Stats>();
        _heat.name = "ValheimSeason_Heat";
        _heat.m_name = Lang.T("se.heat", "Heat");
        _heat.m_tooltip = Lang.T("se.heat_tip", "The Plains sun is merciless.\nStamina regen -30%\nGet wet or find shade.");
        _heat.m_icon = SeasonIcons.Load("Heat") ?? SeasonIcons.Make("Summer", new Color(1f, 0.35f, 0.15f));
        // The 5 second ttl outlasts the 3 second tick, so re-adding it each tick keeps Heat
        // continuous while exposed. The else branch in Tick removes it as soon as the conditions
        // stop holding.
        _heat.m_ttl = 5f;
        // 0.7 matches the "-30%" in the tooltip.
        _heat.m_staminaRegenMultiplier = 0.7f;
        Object.DontDestroyOnLoad(_heat);
        return _heat;
    }
}

/// <summary>A hot meal in winter gives a duration-limited Warmth (cold protection).</summary>
[HarmonyPatch]
internal static class Player_EatFood_Patch
{
    private static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Player), "EatFood");
    /// <summary>
    /// When EatFood cannot be found, Prepare returns false and the patch is skipped instead of
    /// failing.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix(Player __instance, ItemDrop.ItemData __0, bool __result)
    {
        // A false __result means the food was not eaten, so no warmth is given.
        if (!__result || __instance != Player.m_localPlayer || __0 == null || !Mech.On) return;
        var r = Mech.R;
        if (!r.HotFood || Mech.S != Season.Winter) return;

        // The shared name and the drop prefab name are joined and lowercased. Each configured
        // entry then only needs to appear somewhere in that text.
        string name = (__0.m_shared?.m_name + " "
            + (__0.m_dropPrefab != null ? __0.m_dropPrefab.name : "")).ToLowerInvariant();
        bool hot = false;
        foreach (var part in SeasonMechanics.ParseList(r.HotFoodNames))
            if (name.Contains(part)) { hot = true; break; }
        if (!hot) return;

        var effect = Survival.WarmEffect();
        // HotFoodMinutes has a floor of 1, so 5 gives 300 seconds. This changes the one shared
        // Warmed object.
        effect.m_ttl = Mathf.Max(1, r.HotFoodMinutes) * 60f;
        var se = __instance.GetSEMan();
        // Re-eating: explicitly replace (one entry, refreshed ttl).
        if (se.HaveStatusEffect(Survival.WarmHash))
            se.RemoveStatusEffect(Survival.WarmHash, true);
        // Adding after the removal leaves a single Warmed entry that runs for the full new ttl.
        se.AddStatusEffect(effect, true, 0, 0f, -1);
    }
}
