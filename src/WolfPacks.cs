/*
 * Handles winter wolf packs in two ways: an entry in the game's spawn system, and direct spawns
 * near a player. Every 2 seconds Tick works out whether packs are on, which needs mechanics on,
 * the WolfPacks setting, winter, and all required global keys. Apply then copies the settings into
 * a single SpawnData, but only when a settings signature changes; on first need it creates that
 * entry and adds it to the first SpawnSystemList found. While packs are off, Cleanup runs every 20
 * seconds to delete untamed wolves far from players. Spawn places a pack 35–55 m from a player and
 * marks each wolf's ZDO. Shutdown takes the entry out and clears state, so a later Apply builds it
 * again.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons;

/// <summary>
/// Winter wolf packs. One runtime SpawnSystem.SpawnData is registered into the
/// first spawner list and toggled by mechanic state and settings.
/// </summary>
internal static class WolfPacks
{
    /// <summary>
    /// Spawn sets this key to true on the ZDO of each wolf it creates.
    /// </summary>
    private const string Tag = "vs_pack";
    internal const string SpawnName = "ValheimSeasons_WinterWolves";

    /// <summary>
    /// System.Random picks pack sizes and star levels, while UnityEngine.Random picks positions and
    /// rotations.
    /// </summary>
    private static readonly System.Random Rng = new();

    /// <summary>
    /// Biomes where the registered spawn entry may place wolves. Direct spawns check
    /// SeasonBiomes.Excluded instead.
    /// </summary>
    private static readonly Heightmap.Biome SeasonalBiomes =
        Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest
        | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

    private static SpawnSystem.SpawnData _data;
    private static SpawnSystemList       _list;
    /// <summary>
    /// The last applied settings signature. Null forces the next Apply to push values again.
    /// </summary>
    private static string                _applied;
    private static float _timer, _cleanTimer;

    internal static void Tick(float dt)
    {
        _timer += dt;
        if (_timer < 2f) return;
        _timer = 0f;
        if (ZNetScene.instance == null || ZoneSystem.instance == null) return;

        var r    = Mech.R;
        bool on  = Mech.On && r.WolfPacks && Mech.S == Season.Winter && Unlocked(r);
        Apply(on, r);

        // This code runs only after the 2 second gate, so it adds 2 per pass. Cleanup therefore
        // runs on every tenth pass, and only while packs are off.
        _cleanTimer += 2f;
        if (_cleanTimer >= 20f)
        {
            _cleanTimer = 0f;
            if (!on) Cleanup();
        }
    }

    private static void Apply(bool on, SeasonMechanics r)
    {
        // The interval has a floor of 30 seconds, so smaller settings become 30.
        int check = Mathf.Max(30, r.WolfCheckSeconds);
        string sig = on + "|" + r.WolfChance + "|" + check + "|" + r.PackMin + "|" + r.PackMax
                   + "|" + r.WolfMaxStars + "|" + r.WolfDay;
        // Skips only when nothing changed and either the entry exists or packs are off. If packs
        // are on and Create failed, the check fails, so creation is tried again on the next tick.
        if (sig == _applied && (_data != null || !on)) return;
        _applied = sig;

        if (_data == null)
        {
            // When packs are off and no entry exists, the signature is stored but nothing is
            // created.
            if (!on) return;
            if (!Create()) return;
        }
        // max is raised to at least min, so PackMin 6 with PackMax 4 gives groups of exactly 6.
        int min = Mathf.Max(1, r.PackMin), max = Mathf.Max(min, r.PackMax);
        _data.m_enabled       = on;
        // WolfChance is a fraction that becomes a percentage, so 0.25 gives 25.
        _data.m_spawnChance   = Mathf.Clamp(r.WolfChance * 100f, 0f, 100f);
        // For example, a check of 60 gives an interval of 60.37 seconds.
        _data.m_spawnInterval = check + 0.37f;   // never in phase with the 2s timer
        _data.m_groupSizeMin  = min;
        _data.m_groupSizeMax  = max;
        _data.m_maxSpawned    = max;
        _data.m_minLevel      = 1;
        // WolfMaxStars is clamped to 0–2, so levels run from 1 to 3.
        _data.m_maxLevel      = 1 + Mathf.Clamp(r.WolfMaxStars, 0, 2);
        _data.m_spawnAtNight  = true;
        _data.m_spawnAtDay    = r.WolfDay;
        Plugin.Log.LogInfo(on
            ? $"Alcateias de inverno ligadas (chance {_data.m_spawnChance:F0}% a cada {check}s, {min}-{max} lobos)."
            : "Alcateias de inverno desligadas.");
    }

    /// <summary>Registers the pack spawn in the first spawner list found.</summary>
    private static bool Create()
    {
        // Without the Wolf prefab, Create returns false and _data stays null.
        GameObject wolf = ZNetScene.instance.GetPrefab("Wolf");
        if (wolf == null) return false;

        foreach (var list in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
            if (list != null && list.m_spawners != null)
            {
                _list = list;  // first found is fine
                break;
            }
        if (_list == null) return false;

        _data = new SpawnSystem.SpawnData
        {
            m_name       = SpawnName,
            m_enabled    = false,
            m_prefab     = wolf,
            m_biome      = SeasonalBiomes,
            m_biomeArea  = Heightmap.BiomeArea.Everything,
            m_groupRadius = 4f,
            m_huntPlayer = true,
            m_insidePlayerBase = false,
            m_canSpawnCloseToPlayer = false,
            m_minAltitude = 1f, m_maxAltitude = 1000f,
            m_minTilt = 0f,   m_maxTilt = 35f,
            m_inForest = true, m_outsideForest = true,
            m_outsideLava = true, m_inLava = false,
            m_spawnDistance = 64f,
            m_spawnRadiusMin = 0f, m_spawnRadiusMax = 0f,
            m_groundOffset = 0.5f
        };
        // The entry goes into a list the game also uses. Shutdown removes this same object by
        // reference.
        _list.m_spawners.Add(_data);
        return true;
    }

    internal static void Shutdown()
    {
        if (_list != null && _data != null) _list.m_spawners.Remove(_data);
        _data = null;
        _list = null;
        _applied = null;
    }

    internal static bool Unlocked(SeasonMechanics r)
    {
        // Every listed key must be set. An empty list counts as unlocked, while a missing
        // ZoneSystem counts as locked.
        var keys = SeasonMechanics.ParseList(r.WolfRequiredKey);
        if (keys.Count == 0) return true;
        if (ZoneSystem.instance == null) return false;
        try
        {
            foreach (string key in keys)
                if (!ZoneSystem.instance.GetGlobalKey(key)) return false;
            return true;
        }
        catch { return true; }    // key system differs across versions: don't strand packs
    }

    /// <summary>
    /// Logs only when the DumpMaterials setting is on.
    /// </summary>
    private static void Debug(string why)
        { if (Plugin.DumpMaterials.Value) Plugin.Log.LogInfo("[Lobos] sem alcateia: " + why); }

    /// <summary>
    /// Returns a localized status text in both cases, success or the reason it failed. Setting
    /// force skips the check on nearby wolves.
    /// </summary>
    internal static string Spawn(Player p, bool force)
    {
        var r   = Mech.R;
        // As in Apply, max is raised to at least the minimum, so PackMin 6 and PackMax 4 give 6-6.
        int max = Mathf.Max(Mathf.Max(1, r.PackMin), r.PackMax);
        // The count includes every living character whose name starts with "Wolf" within 80 m, not
        // only pack wolves.
        if (!force && WolvesNear(p.transform.position, 80f) >= max)
        { Debug("too many wolves nearby"); return Lang.T("wolves.too_many", "too many wolves nearby already"); }

        var prefab = ZNetScene.instance?.GetPrefab("Wolf");
        if (prefab == null) { Plugin.Log.LogWarning("[Lobos] prefab 'Wolf' não encontrado"); return Lang.T("wolves.no_prefab", "Wolf prefab not found"); }

        Vector3 spot;
        if (!FindSpot(p.transform.position, out spot))
        { Debug("no valid spot (water/base/excluded biome)"); return Lang.T("wolves.no_spot", "no valid spot nearby (water, base or excluded biome)"); }

        // The upper bound of Rng.Next is exclusive, so adding 1 includes max. Settings of 3 and 5
        // can give 3, 4 or 5 wolves.
        int n = Rng.Next(Mathf.Max(1, r.PackMin), max + 1);
        for (int i = 0; i < n; i++)
        {
            // Each wolf is offset by up to 4 m from the chosen spot, the same radius the spawn
            // entry uses for its groups.
            Vector2 off = Random.insideUnitCircle * 4f;
            Vector3 pos = spot + new Vector3(off.x, 0f, off.y);
            pos.y = Ground(pos) + 0.5f;

            var go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var ch = go.GetComponent<Character>();
            if (ch != null)
            {
                // The star roll includes its upper bound. With WolfMaxStars 2, levels 1, 2 and 3
                // are all possible.
                int star = Rng.Next(0, Mathf.Clamp(r.WolfMaxStars, 0, 2) + 1);
                ch.SetLevel(1 + star);
            }
            // The null-conditional calls let a wolf without a ZNetView or ZDO still spawn, just
            // without the marker.
            go.GetComponent<ZNetView>()?.GetZDO()?.Set(Tag, true);
            SetHunt(go);
        }
        if (Plugin.ShowMessages.Value)
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Lang.T("wolves.howl", "Howls echo in the darkness..."));
        Plugin.Log.LogInfo($"Alcateia de {n} lobos perto de {p.GetPlayerName()}.");
        return Lang.F("wolves.spawned", "pack of {0} wolves ~{1:F0}m away",
            new object[] { n, (spot - p.transform.position).magnitude });
    }

    /// <summary>Calls BaseAI.SetHuntPlayer(true) on the spawned wolf, if present.</summary>
    private static void SetHunt(GameObject go)
    {
        var ai = go.GetComponent<BaseAI>();
        if (ai == null) return;
        try
        {
            // The method is looked up on every call. If it is missing, nothing is invoked, and any
            // exception is swallowed.
            AccessTools
                .Method(typeof(BaseAI), "SetHuntPlayer", new[] { typeof(bool) })
                ?.Invoke(ai, new object[] { true });
        }
        catch { }
    }

    private static bool FindSpot(Vector3 center, out Vector3 spot)
    {
        // Uses 30 as the water level when there is no ZoneSystem.
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // Makes up to 12 random attempts on a ring 35–55 m from the center. The first spot that is
        // dry, in an allowed biome and outside a base is used.
        for (int i = 0; i < 12; i++)
        {
            float a = Random.Range(0f, Mathf.PI * 2f);
            float d = Random.Range(35f, 55f);
            Vector3 pos = center + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
            pos.y = Ground(pos);
            // Rejects ground lower than half a meter above the water level.
            if (pos.y < water + 0.5f) continue;
            // The biome check is skipped entirely when WorldGenerator is missing.
            if (WorldGenerator.instance != null &&
                SeasonBiomes.Excluded(WorldGenerator.instance.GetBiome(pos))) continue;
            if (InBase(pos)) continue;
            spot = pos;
            return true;
        }
        spot = default;
        return false;
    }

    private static float Ground(Vector3 p)
    {
        // If the height lookup throws, the point's own y is kept.
        try { return ZoneSystem.instance.GetGroundHeight(p); }
        catch { return p.y; }
    }

    private static bool InBase(Vector3 p)
    {
        try { return EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 10f) != null; }
        catch { return false; }
    }

    private static int WolvesNear(Vector3 p, float radius)
    {
        int n = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead()) continue;
            if (!c.name.StartsWith("Wolf")) continue;
            // Compares squared distances, so a radius of 80 is checked against 6400.
            if ((c.transform.position - p).sqrMagnitude < radius * radius) n++;
        }
        return n;
    }

    /// <summary>Outside winter, deletes untamed wolves owned here that stand on a
    /// non-excluded biome with no player within 50m.</summary>
    private static void Cleanup()
    {
        var players = Player.GetAllPlayers();
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead()) continue;
            if (!c.name.StartsWith("Wolf") || c.IsTamed()) continue;

            var zn = c.GetComponent<ZNetView>();
            // Only the peer that owns a wolf destroys it, which keeps peers from deleting the same
            // object twice.
            if (zn == null || !zn.IsValid() || !zn.IsOwner()) continue;

            Vector3 pos = c.transform.position;
            // Wolves in excluded biomes, or every wolf when WorldGenerator is missing, are kept.
            if (WorldGenerator.instance == null ||
                SeasonBiomes.Excluded(WorldGenerator.instance.GetBiome(pos))) continue;

            bool seen = false;
            foreach (var pl in players)
            {
                if (pl == null) continue;
                if ((pl.transform.position - pos).sqrMagnitude < 50f * 50f) { seen = true; break; }
            }
            // Only wolves with no player within 50 m are destroyed; any player, not just the local
            // one, protects them.
            if (!seen) zn.Destroy();
        }
    }
}
