/*
 * Winter blocks picking of plants whose names match the configured lists, but only where the
 * mechanics rules enable it and only in biomes that the season covers. Harmony patches on
 * CanBePicked, Interact, ShouldRespawn and GetHoverText all consult Blocked. The Awake postfix
 * registers each client-side pickable for a Tick every four seconds. That Tick hides the fruit
 * object of blocked forage and restores it when blocking stops. Name classification is cached per
 * instance ID and rebuilt whenever the configured list strings change. Reset restores hidden fruit
 * before it clears the tracking state.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons;

// Winter: berries and wild plants can't be picked in seasonal biomes.
internal static class WinterForage
{
    // Pickable.Awake postfix: track client-side pickables so winter can hide their fruit.
    // Register every pickable that has a hide object; Tick narrows to forage later.
    internal static void Register(Pickable p) { if (p != null && p.m_hideWhenPicked != null) _forage.Add(p); }

    /// <summary>
    /// Accumulates frame time so that Tick does its work only once every four seconds.
    /// </summary>
    private static float _timer;
    internal static bool Active => Mech.On && Mech.S == Season.Winter && Mech.R.WinterNoForage;

    /// <summary>
    /// This is a substring match, so an entry matches any name that contains it. An empty parsed
    /// list gives false.
    /// </summary>
    private static bool NameIn(string n, string csv)
    {
        foreach (var k in SeasonMechanics.ParseList(csv))
            if (n.Contains(k)) return true;
        return false;
    }

    // One canonical fruit/plant name matcher, shared by the harvest check and the visual hide.
    // Cached per pickable: the prefabs never rename, so the name work happens once, not every frame.
    private const byte KForage = 1, KNoPick = 2, KMushroom = 4, KKnown = 128;
    /// <summary>
    /// These hold the list strings the cache was built from, and Kind compares them by reference.
    /// </summary>
    private static string _kindForage, _kindNoPick;

    /// <summary>
    /// Returns bit flags and always sets KKnown. For example, a name that contains "mushroom" and
    /// matches neither list gives 128|4 = 132.
    /// </summary>
    private static byte Kind(Pickable p)
    {
        var r = Mech.R;
        // Clears the cache when either list string is a different instance or the cache passes
        // 20000 entries. The size limit bounds stale IDs left by destroyed pickables.
        if (!ReferenceEquals(r.ForageNames, _kindForage) || !ReferenceEquals(r.WinterNoPickNames, _kindNoPick) || _kind.Count > 20000)
        {
            _kind.Clear(); _kindForage = r.ForageNames; _kindNoPick = r.WinterNoPickNames;
        }
        int id = p.GetInstanceID();
        if (_kind.TryGetValue(id, out var k)) return k;
        // Names are matched in lowercase.
        string n = p.name.ToLowerInvariant();
        k = KKnown;
        if (NameIn(n, r.ForageNames)) k |= KForage;
        if (NameIn(n, r.WinterNoPickNames)) k |= KNoPick;
        if (n.Contains("mushroom")) k |= KMushroom;
        _kind[id] = k;
        return k;
    }

    internal static bool IsMushroom(Pickable p) => p != null && (Kind(p) & KMushroom) != 0;
    internal static bool IsForage(Pickable p) => p != null && (Kind(p) & KForage) != 0;
    /// <summary>
    /// IsPlant covers both lists and drives blocking. IsForage covers only the forage list and
    /// drives the fruit hiding.
    /// </summary>
    internal static bool IsPlant(Pickable p) => p != null && (Kind(p) & (KForage | KNoPick)) != 0;

    // Biome at the pickable itself, not at the player.
    private static bool SeasonalBiome(Vector3 pos)
    {
        // A missing world generator or a failed lookup counts as seasonal, so blocking still
        // applies.
        try { return WorldGenerator.instance == null || !SeasonBiomes.Excluded(WorldGenerator.instance.GetBiome(pos)); }
        catch { return true; }
    }

    /// <summary>
    /// The biome is checked at the pickable's own position.
    /// </summary>
    internal static bool Blocked(Pickable p) => Active && IsPlant(p) && SeasonalBiome(p.transform.position);

    // Client-side: hide the fruit of blocked forage, and restore it once winter no longer blocks it.
    internal static void Tick(float dt)
    {
        if (Plugin.Headless) return;
        _timer += dt;
        if (_timer < 4f) return;
        _timer = 0f;
        // Prunes pickables that Unity has destroyed.
        _forage.RemoveAll(x => x == null);
        if (!Active || !SeasonVisuals.InWorld)
        {
            // Puts back every hidden fruit once winter blocking ends or the player leaves the
            // world.
            if (_hidden.Count > 0) RestoreAll();
            return;
        }
        foreach (var p in _forage)
        {
            // Plants on the no-pick list only are blocked from picking, but they keep their
            // visuals.
            if (p.m_hideWhenPicked == null || !IsForage(p)) continue;
            if (Blocked(p))
            {
                if (p.m_hideWhenPicked.activeSelf) p.m_hideWhenPicked.SetActive(false);
                // Hidden pickables are recorded in a set, so repeated ticks add no duplicates and
                // Restore can undo the hiding later.
                _hidden.Add(p);
            }
            else if (_hidden.Remove(p)) Restore(p);
        }
    }

    private static readonly System.Reflection.FieldInfo PickedField = AccessTools.Field(typeof(Pickable), "m_picked");

    private static void Restore(Pickable p)
    {
        if (p == null || p.m_hideWhenPicked == null) return;
        // An already-picked pickable stays bare and an unpicked one regains its fruit. If the
        // field is missing, the pickable is treated as unpicked.
        bool picked = PickedField != null && (bool)PickedField.GetValue(p);
        p.m_hideWhenPicked.SetActive(!picked);
    }

    internal static void RestoreAll()
    {
        foreach (var p in _hidden) Restore(p);
        _hidden.Clear();
    }

    private static readonly System.Collections.Generic.HashSet<Pickable> _hidden = new();
    private static readonly System.Collections.Generic.List<Pickable> _forage = new();
    private static readonly System.Collections.Generic.Dictionary<int, byte> _kind = new();

    internal static void Reset()
    {
        // Restores fruit before tracking is cleared, so nothing is left hidden.
        RestoreAll();
        _forage.Clear();
        _kind.Clear();
    }
}

[HarmonyPatch]
internal static class Pickable_Awake_Register_Patch
{
    private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Pickable), "Awake");
    private static bool Prepare() => TargetMethod() != null;
    /// <summary>
    /// Swallows exceptions so that a failed registration never breaks Awake.
    /// </summary>
    private static void Postfix(Pickable __instance) { try { if (!Plugin.Headless) WinterForage.Register(__instance); } catch { } }
}

[HarmonyPatch]
internal static class Pickable_CanBePicked_Patch
{
    private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Pickable), "CanBePicked");
    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix(Pickable __instance, ref bool __result)
    {
        // This only turns true into false and never enables picking.
        if (__result && WinterForage.Blocked(__instance)) __result = false;
    }
}

[HarmonyPatch]
internal static class Pickable_Interact_Patch
{
    private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Pickable), "Interact");
    private static bool Prepare() => TargetMethod() != null;

    private static bool Prefix(Pickable __instance, ref bool __result)
    {
        // When blocked, the original Interact is skipped and a centre message is shown instead.
        // The wording differs for forage and for no-pick plants.
        if (!WinterForage.Blocked(__instance)) return true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, WinterForage.IsForage(__instance) ? Lang.T("forage.nothing", "Nothing to pick in winter") : Lang.T("forage.frozen", "Frozen: nothing to pick in winter"));
        __result = false;
        return false;
    }
}

[HarmonyPatch]
internal static class Pickable_ShouldRespawn_Patch
{
    private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Pickable), "ShouldRespawn");
    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix(Pickable __instance, ref bool __result)
    {
        // Stops a blocked pickable from respawning its fruit during winter.
        if (__result && WinterForage.Blocked(__instance)) __result = false;
    }
}

[HarmonyPatch]
internal static class Pickable_GetHoverText_Patch
{
    private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Pickable), "GetHoverText");
    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix(Pickable __instance, ref string __result)
    {
        if (!WinterForage.Blocked(__instance)) return;
        // Keeps the first line of the original hover text and replaces the rest with the winter
        // note.
        string head = string.IsNullOrEmpty(__result) ? "" : __result.Split('\n')[0];
        __result = head + (WinterForage.IsForage(__instance)
            ? "\n" + Lang.T("forage.no_fruit_hover", "<color=#9fd3ff>No fruit in winter</color>")
            : "\n" + Lang.T("forage.frozen_hover", "<color=#9fd3ff>Frozen: nothing to pick in winter</color>"));
    }
}
