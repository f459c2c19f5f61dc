/*
 * Turns the current season's creature rule string into CreatureRule entries and reparses only when
 * that string changes. Each creature is matched to a rule by the longest rule key contained in its
 * lowercased prefab name. RuleFor adds the exclusions: players, bosses, tamed creatures, exempt
 * biomes, and day-only rules at night. A Character.Damage prefix scales hits by the attacker's
 * damage and the victim's toughness. Tick rescales speed fields from saved originals every two
 * seconds, and a drop-list postfix enlarges tamed creatures' drops in fall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons;

/// <summary>
/// Regras de criatura por estação: multiplicador de dano causado/recebido, de velocidade e
/// ativação só de dia. Fonte: SeasonMechanics.CreatureSpring/Summer/Fall/Winter. Formato:
/// "lobo:dano2 vel0.8,fulling_bigdraugr:dia,deathsquito:dano1.5". O dano é aplicado
/// em Character.Damage(HitData) como MULTIPLICADOR final. Cache por prefab com invalidação pela string.
/// </summary>
internal class CreatureRule
{
    public string Key;
    /// <summary>
    /// A value of 1 means no change; Hp divides incoming damage rather than changing health.
    /// </summary>
    public float Dmg = 1f, Spd = 1f, Hp = 1f;
    /// <summary>
    /// Used only by SpawnString here.
    /// </summary>
    public float Spawn = 1f;
    public bool DayOnly;
}

internal static class CreatureSeasons
{
    /// <summary>
    /// Source string of the cached rules; Reset sets it to null so the next Rules call always
    /// reparses.
    /// </summary>
    static string _src;
    static float _timer;
    static List<CreatureRule> _rules = new List<CreatureRule>();
    /// <summary>
    /// Lowercased prefab name to matched rule, null results included; it is cleared on every
    /// reparse.
    /// </summary>
    static readonly Dictionary<string, CreatureRule> _byName = new Dictionary<string, CreatureRule>();
    static readonly Dictionary<int, string> _prefabOf = new Dictionary<int, string>();
    /// <summary>Velocidade original por criatura (multiplicada em Tick).</summary>
    class Speeds { public float[] Values; }
    /// <summary>
    /// Saved speeds are stored per character; _touched lists the same characters so Tick and Reset
    /// can visit them.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, Speeds> _orig
        = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, Speeds>();
    static readonly HashSet<Character> _touched = new HashSet<Character>();
    static FieldInfo[] _speedFields;

    internal static string Source(Season s)
    {
        SeasonMechanics r = Mech.R;
        switch (s)
        {
            case Season.Spring: return r.CreatureSpring;
            case Season.Summer: return r.CreatureSummer;
            case Season.Fall:   return r.CreatureFall;
            default:            return r.CreatureWinter;
        }
    }

    internal static List<CreatureRule> Rules()
    {
        // An empty source when the mechanic is off gives an empty rule list, so nothing matches.
        string src = (Mech.On && Mech.R.CreatureSeasons) ? (Source(Mech.S) ?? "") : "";
        if (src == _src) return _rules;
        _src = src;
        _rules = Parse(src);
        _byName.Clear();
        return _rules;
    }

    internal static List<CreatureRule> Parse(string src)
    {
        var list = new List<CreatureRule>();
        string[] parts = (src ?? "").Split(',');
        foreach (string raw in parts)
        {
            int colon = raw.IndexOf(':');
            // Skips entries with no colon or nothing before it. An entry with a key but no valid
            // tokens is still added, with every multiplier at 1.
            if (colon <= 0) continue;
            var r = new CreatureRule { Key = raw.Substring(0, colon).Trim().ToLowerInvariant() };
            if (r.Key.Length == 0) continue;
            // Tokens split on space, ';' or '|'; unknown tokens are ignored. E.g. "lobo:dano2
            // vel0.8" gives Key "lobo", Dmg 2, Spd 0.8.
            foreach (string tok in raw.Substring(colon + 1).Split(new[] { ' ', ';', '|' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string t = tok.Trim().ToLowerInvariant();
                if (t == "dia" || t == "day") { r.DayOnly = true; continue; }
                float v;
                if (Tok(t, "dano", out v) || Tok(t, "dmg", out v)) r.Dmg = Mathf.Clamp(v, 0.1f, 10f);
                else if (Tok(t, "vel", out v) || Tok(t, "spd", out v)) r.Spd = Mathf.Clamp(v, 0.1f, 5f);
                else if (Tok(t, "vida", out v) || Tok(t, "hp", out v)) r.Hp = Mathf.Clamp(v, 0.1f, 10f);
                else if (Tok(t, "spawn", out v)) r.Spawn = Mathf.Clamp(v, 0f, 20f);
            }
            list.Add(r);
        }
        return list;
    }

    static bool Tok(string t, string prefix, out float v)
    {
        v = 0f;
        if (!t.StartsWith(prefix)) return false;
        // Accepts "dano2", "dano=2", "dmgx2" or "hp:1.5", parsing with the invariant culture so
        // '.' is the decimal point.
        return float.TryParse(t.Substring(prefix.Length).TrimStart('=', 'x', ':'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>Busca a regra cuja chave está contida no nome do prefab (em minúsculas; a chave mais longa vence).</summary>
    internal static CreatureRule Find(string prefab)
    {
        List<CreatureRule> rs = Rules();
        if (rs.Count == 0 || string.IsNullOrEmpty(prefab)) return null;
        string key = prefab.ToLowerInvariant();
        if (_byName.TryGetValue(key, out CreatureRule cached)) return cached;
        CreatureRule best = null;
        // Strict > keeps the first of equally long keys. E.g. keys "draugr" and "bigdraugr" both
        // match "fulling_bigdraugr", and "bigdraugr" wins.
        foreach (CreatureRule r in rs)
            if (key.Contains(r.Key))
                if (best == null || r.Key.Length > best.Key.Length) best = r;
        // Cache is dropped whole past 512 names to bound its size.
        if (_byName.Count > 512) _byName.Clear();
        _byName[key] = best;
        return best;
    }

    internal static string PrefabName(GameObject go)
    {
        int id = go.GetInstanceID();
        if (_prefabOf.TryGetValue(id, out string cached)) return cached;
        string n = go.name;
        int paren = n.IndexOf('(');
        // Cuts at the first '(', e.g. "Wolf(Clone)" becomes "Wolf"; a name starting with '(' is
        // kept whole.
        n = (paren > 0 ? n.Substring(0, paren) : n).Trim();
        if (_prefabOf.Count > 4096) _prefabOf.Clear();
        _prefabOf[id] = n;
        return n;
    }

    /// <summary>Regra da criatura, ou null (jogadores, bosses, domesticados e biomas isentos não entram).</summary>
    internal static CreatureRule RuleFor(Character c)
    {
        if (c == null || !Mech.On || !Mech.R.CreatureSeasons) return null;
        try
        {
            if (c.IsPlayer() || c.IsBoss() || c.IsTamed()) return null;
            CreatureRule r = Find(PrefabName(c.gameObject));
            if (r == null) return null;
            if (WorldGenerator.instance != null && SeasonBiomes.Excluded(WorldGenerator.instance.GetBiome(c.transform.position))) return null;
            // A day-only creature gets no rule at night, so its multipliers revert to 1.
            if (r.DayOnly && SeasonPhase.IsNight()) return null;
            return r;
        }
        catch { return null; }
    }

    /// <summary>Multiplicadores de spawn em "nome1*:mult,nome2*:mult".</summary>
    internal static string SpawnString()
    {
        var sb = new System.Text.StringBuilder();
        foreach (CreatureRule r in Rules())
        {
            if (Mathf.Approximately(r.Spawn, 1f)) continue;
            if (sb.Length > 0) sb.Append(',');
            // E.g. a rule "lobo" with spawn 2 becomes "lobo*:2"; rules at 1 are omitted.
            sb.Append(r.Key).Append("*:").Append(r.Spawn.ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    static FieldInfo[] SpeedFields
    {
        get
        {
            if (_speedFields != null) return _speedFields;
            var l = new List<FieldInfo>();
            // Only fields that exist and are float are kept, in a fixed order that Speeds.Values
            // indexes by.
            foreach (string n in new[] { "m_speed", "m_walkSpeed", "m_runSpeed",
                "m_crouchSpeed", "m_swimSpeed", "m_flySlowSpeed", "m_flyFastSpeed" })
            {
                FieldInfo f = AccessTools.Field(typeof(Character), n);
                if (f != null && f.FieldType == typeof(float)) l.Add(f);
            }
            return _speedFields = l.ToArray();
        }
    }

    /// <summary>Aplica o multiplicador de velocidade das regras (ex.: Winter "lobo:vel0.5").</summary>
    internal static void Tick(float dt)
    {
        _timer += dt;
        if (_timer < 2f) return;
        _timer = 0;
        if (ZNet.instance == null) return;
        // Skips the scan when no character holds saved speeds and no rule changes speed.
        if (_touched.Count == 0 && !AnySpeedRule()) return;
        List<Character> all = Character.GetAllCharacters();
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (c == null) continue;
            CreatureRule r = RuleFor(c);
            float want = r != null ? r.Spd : 1f;
            bool had = _orig.TryGetValue(c, out Speeds s);
            if (!had && Mathf.Approximately(want, 1f)) continue;
            // Originals are captured once, the first time a character needs a change.
            if (!had)
            {
                s = new Speeds { Values = new float[SpeedFields.Length] };
                for (int k = 0; k < SpeedFields.Length; k++) s.Values[k] = (float)SpeedFields[k].GetValue(c);
                _orig.Add(c, s);
                _touched.Add(c);
            }
            // Always scales from the originals, so repeated ticks don't compound: vel0.5 stays
            // half the original speed, not a quarter.
            for (int k = 0; k < SpeedFields.Length; k++) SpeedFields[k].SetValue(c, s.Values[k] * want);
            // Once the wanted factor is back to 1, the originals have just been written back, so
            // the saved copy is dropped.
            if (Mathf.Approximately(want, 1f)) { _orig.Remove(c); _touched.Remove(c); }
        }
        // Past 256 entries, prunes characters Unity reports as destroyed.
        if (_touched.Count > 256) _touched.RemoveWhere(x => x == null);
    }

    static bool AnySpeedRule()
    {
        foreach (CreatureRule r in Rules())
            if (!Mathf.Approximately(r.Spd, 1f)) return true;
        return false;
    }

    /// <summary>Restaura a velocidade original e limpa (troca de mundo).</summary>
    internal static void Reset()
    {
        // Writes every saved original back before the caches are cleared.
        foreach (Character c in _touched)
        {
            if (c == null) continue;
            if (_orig.TryGetValue(c, out Speeds s))
            {
                for (int k = 0; k < SpeedFields.Length; k++) SpeedFields[k].SetValue(c, s.Values[k]);
                _orig.Remove(c);
            }
        }
        _touched.Clear();
        _src = null;
        _byName.Clear();
        _prefabOf.Clear();
    }
}

/// <summary>Dano por estação: multiplica o ataque da criatura atacante e divide pela resistência
/// (vida) da criatura atingida.</summary>
[HarmonyPatch]
internal static class Character_Damage_Season_Patch
{
    static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
    /// <summary>
    /// Returning false skips the patch when Damage(HitData) isn't found.
    /// </summary>
    static bool Prepare() => TargetMethod() != null;

    static void Prefix(Character __instance, HitData hit)
    {
        if (hit == null || !Mech.On || !Mech.R.CreatureSeasons) return;
        float mult = 1f;

        // Both sides are checked: e.g. an attacker with dano2 hitting a creature with vida4 gives
        // 2 / 4 = 0.5.
        CreatureRule ra = CreatureSeasons.RuleFor(hit.GetAttacker());        // cria→você: dano do ataque
        if (ra != null) mult *= ra.Dmg;

        CreatureRule rv = CreatureSeasons.RuleFor(__instance);               // → criatura: resistência
        if (rv != null && rv.Hp > 0) mult /= rv.Hp;

        if (!Mathf.Approximately(mult, 1f)) hit.m_damage.Modify(mult);
    }
}

/// <summary>No outono, criaturas domesticadas (fora dos biomas isentos) soltam mais itens.</summary>
[HarmonyPatch]
internal static class CharacterDrop_GenerateDropList_Patch
{
    static MethodBase TargetMethod()
        => AccessTools.Method(typeof(CharacterDrop), "GenerateDropList");
    static bool Prepare() => TargetMethod() != null;

    static bool TamedFall(Character ch, out float mult)
    {
        mult = 1f;
        try
        {
            if (ch == null || !Mech.On || Mech.S != Season.Fall || ch.IsPlayer() || !ch.IsTamed()) return false;
            mult = Mathf.Clamp(Mech.R.TamedFallDrop, 1f, 10f);
            // Factors up to 1.001 count as no bonus.
            if (mult <= 1.001f) return false;
            return WorldGenerator.instance == null || !SeasonBiomes.Excluded(WorldGenerator.instance.GetBiome(ch.transform.position));
        }
        catch { return false; }
    }

    static void Postfix(CharacterDrop __instance, object __result)
    {
        var drops = __result as List<KeyValuePair<GameObject, int>>;
        if (drops == null || drops.Count == 0) return;
        if (!TamedFall(__instance.GetComponent<Character>(), out float mult)) return;
        for (int i = 0; i < drops.Count; i++)
            if (drops[i].Key != null)
                drops[i] = new KeyValuePair<GameObject, int>(drops[i].Key, Mathf.Max(1, Mathf.RoundToInt(drops[i].Value * mult)));
    }
}
