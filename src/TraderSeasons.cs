/*
 * Makes traders react to the world's season. A Harmony postfix on Trader.GetAvailableItems
 * replaces the offered list with per-original clones repriced by the season's price rules. It also
 * appends extra offers parsed from the season's stock setting, some gated by a global key, and the
 * trader's own TradeItems are not modified. A postfix on Trader.Start snapshots each trader's talk
 * and greet lists, and Tick reapplies them plus seasonal lines whenever the season or the toggles
 * change. Reset restores the snapshots and clears every cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    /// <summary>
    /// Comerciantes que reagem à estação do mundo (Haldor, Hildir, Bruxa):
    ///  - TraderPrice + TraderStock: preços e estoque por estação (overlay seguro —
    ///    os itens base são clonados, o estoque do jogador não é tocado).
    ///  - TraderTalk: cada comerciante comenta o clima no seu falatório.
    /// </summary>
    internal static class TraderSeasons
    {
        // ---------------- ofertas ----------------

        private static readonly FieldInfo[] ItemFields = typeof(Trader.TradeItem).GetFields(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>clone do TradeItem vanilla (por referência) → entrada base pro preço.</summary>
        private static readonly Dictionary<Trader.TradeItem, Trader.TradeItem> _clones =
            new Dictionary<Trader.TradeItem, Trader.TradeItem>();
        /// <summary>
        /// Price of the original at the moment it was first cloned, keyed by the original.
        /// Repricing always starts from this value, so multipliers never compound across calls.
        /// </summary>
        private static readonly Dictionary<Trader.TradeItem, int> _basePrice =
            new Dictionary<Trader.TradeItem, int>();

        /// <summary>
        /// Both Mech.On and the TraderSeasons setting must be true; the price patch and the
        /// seasonal talk check this.
        /// </summary>
        internal static bool Active =>
            Mech.On && Mech.R.TraderSeasons;

        /// <summary>
        /// Matches on the trader's m_name and GameObject name, lowercased together; "haldor" is
        /// tested first. Any name containing "witch" maps to "bogwitch", and anything unmatched
        /// falls back to the lowercased prefab name.
        /// </summary>
        internal static string Who(Trader t)
        {
            string n = (t.m_name + " " + t.gameObject.name).ToLowerInvariant();
            if (n.Contains("haldor")) return "haldor";
            if (n.Contains("hildir")) return "hildir";
            if (n.Contains("bogwitch") || n.Contains("witch")) return "bogwitch";
            return CreatureSeasons.PrefabName(t.gameObject).ToLowerInvariant();
        }

        /// <summary>
        /// Lets the stock setting use "bruxa" or "witch" for the bog witch; null becomes "", and
        /// other names are only trimmed and lowercased.
        /// </summary>
        private static string NormalizeWho(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s != "bruxa" && s != "witch") return s;
            return "bogwitch";
        }

        /// <summary>
        /// One stock entry from the setting, already built as a TradeItem; Key is lowercased, or ""
        /// if the entry has no gate.
        /// </summary>
        private class Extra { public string Who, Key; public Trader.TradeItem Item; }
        private static List<Extra> _extras = new List<Extra>();
        /// <summary>
        /// Shared buffer returned by Extras. Adjust consumes it straight away, before any later
        /// call clears it.
        /// </summary>
        private static readonly List<Trader.TradeItem> _tmp = new List<Trader.TradeItem>();

        /// <summary>
        /// Any Season value other than Spring, Summer or Fall falls through to the winter setting;
        /// StockRules follows the same pattern.
        /// </summary>
        internal static string PriceRules(Season s)
        {
            SeasonMechanics r = Mech.R;
            switch (s) { case Season.Spring: return r.TraderPriceSpring; case Season.Summer: return r.TraderPriceSummer; case Season.Fall: return r.TraderPriceFall; default: return r.TraderPriceWinter; }
        }
        internal static string StockRules(Season s)
        {
            SeasonMechanics r = Mech.R;
            switch (s) { case Season.Spring: return r.TraderStockSpring; case Season.Summer: return r.TraderStockSummer; case Season.Fall: return r.TraderStockFall; default: return r.TraderStockWinter;}
        }

        /// <summary>multiplicador da primeira regra casada; 0 = item some.</summary>
        private static float Mult(GameObject prefab, List<KeyValuePair<string, float>> rules)
        {
            // A null prefab or an empty rule list leaves the price unchanged (1). Otherwise the
            // first rule, in setting order, whose key matches per SeasonPainter.Glob decides, so
            // an earlier rule hides later ones that also match. AddPriced drops the item when the
            // value is 0 or below.
            if (prefab == null || rules.Count == 0) return 1f;
            string n = prefab.name.ToLowerInvariant();
            foreach (KeyValuePair<string, float> r in rules)
                if (SeasonPainter.Glob(n, r.Key)) return r.Value;
            return 1f;
        }

        /// <summary>Texto do TraderStock já montado em _extras; a key é checada a cada leitura.</summary>
        private static string _extrasSrc;
        /// <summary>
        /// Ok is false for tokens that failed to parse; Raw keeps the trimmed token text.
        /// </summary>
        internal struct StockEntry { public string Who, Item, Key; public int Price, Stack; public bool Ok; public string Raw; }

        /// <summary>Converte as linhas do setting em entradas do estoque estendido
        /// ("haldor:BeerSummer=300x12@meugrupo.temcerva").</summary>
        private static void BuildExtras(string src)
        {
            // Recorded before building so Extras' reference check sees this source as already
            // built.
            _extrasSrc = src;
            _extras = new List<Extra>();
            if (ObjectDB.instance == null) { _extrasSrc = null; return; } // cliente no menu: tenta depois de novo
            foreach (StockEntry se in ParseStock(src))
            {
                if (!se.Ok) continue;
                GameObject pre = ObjectDB.instance.GetItemPrefab(se.Item);
                ItemDrop drop = pre != null ? pre.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                Trader.TradeItem ti = new Trader.TradeItem { m_prefab = drop, m_stack = se.Stack, m_price = se.Price };
                // campos string nulos viram vazios
                foreach (FieldInfo f in ItemFields)
                    if (f.FieldType == typeof(string) && f.GetValue(ti) == null) f.SetValue(ti, "");
                // Makes sure the buy effects list is non-null.
                ti.m_buyPlayerEffects = ti.m_buyPlayerEffects ?? new EffectList();
                _extras.Add(new Extra { Who = se.Who, Key = se.Key, Item = ti });
            }
        }

        /// <summary>parser do texto do TraderStock: quem:Prefab=preço[xStack][@key], separados por vírgula.</summary>
        internal static List<StockEntry> ParseStock(string src)
        {
            List<StockEntry> r = new List<StockEntry>();
            foreach (string tok in (src ?? "").Split(','))
            {
                string t = tok.Trim(); if (t.Length == 0) continue;
                StockEntry se = new StockEntry { Raw = t, Stack = 1, Key = "" };
                // Needs a non-empty trader name before ':' and an '=' after it; other tokens are
                // returned with Ok false and null Who and Item.
                int c = t.IndexOf(':'), eq = t.IndexOf('=');
                if (c > 0 && eq > c)
                {
                    se.Who = NormalizeWho(t.Substring(0, c));
                    se.Item = t.Substring(c + 1, eq - c - 1).Trim();
                    string rest = t.Substring(eq + 1).Trim();
                    int at = rest.IndexOf('@');
                    if (at >= 0) { se.Key = rest.Substring(at + 1).Trim().ToLowerInvariant(); rest = rest.Substring(0, at).Trim(); }
                    // The first 'x' or 'X' splits price from stack, so "300x12" gives price 300
                    // and stack 12; with no 'x', stack stays 1.
                    int x = rest.IndexOfAny(new char[] { 'x', 'X' });
                    string ps = x >= 0 ? rest.Substring(0, x) : rest;
                    // The price must be a positive integer in invariant culture, so "0" or "3.5"
                    // marks the entry invalid.
                    se.Ok = int.TryParse(ps.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out se.Price) && se.Price > 0;
                    if (x >= 0 && !(int.TryParse(rest.Substring(x + 1).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out se.Stack) && se.Stack > 0)) se.Ok = false;
                    se.Ok &= se.Who.Length > 0 && se.Item.Length > 0;
                }
                // Every non-empty token is returned, valid or not; BuildExtras skips those not Ok.
                r.Add(se);
            }
            return r;
        }

        /// <summary>clone do TradeItem (um por original) com o preço base guardado.</summary>
        private static Trader.TradeItem Clone(Trader.TradeItem it)
        {
            // One clone per original reference, reused on every call. Each field value is copied,
            // so reference-typed fields point to the same objects as the original's.
            Trader.TradeItem c;
            if (_clones.TryGetValue(it, out c)) return c;
            c = new Trader.TradeItem();
            foreach (FieldInfo f in ItemFields) f.SetValue(c, f.GetValue(it));
            // The base price is stored only on first cloning, from the original's price at that
            // moment.
            _clones[it] = c; _basePrice[it] = it.m_price;
            return c;
        }

        /// <summary>Oferta clonada com o preço da estação, sem mexer no item original do Trader.</summary>
        private static void AddPriced(List<Trader.TradeItem> outList, Trader.TradeItem it, List<KeyValuePair<string, float>> rules)
        {
            if (it == null || it.m_prefab == null) return;
            float mul = Mult(it.m_prefab.gameObject, rules);
            if (mul <= 0f) return;
            Trader.TradeItem c = Clone(it);
            int basePrice;
            if (!_basePrice.TryGetValue(it, out basePrice)) basePrice = it.m_price;
            // Rounds to an integer and floors at 1. Example: base 120 with multiplier 1.5 gives
            // 180, while base 1 with 0.3 rounds to 0 and becomes 1.
            c.m_price = Mathf.Max(1, Mathf.RoundToInt(basePrice * mul));
            outList.Add(c);
        }

        /// <summary>gate dos estoques com key.</summary>
        private static bool HasKey(string key)
        {
            // With no ZoneSystem, or if the lookup throws, the keyed stock stays hidden.
            try { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key); }
            catch { return false; }
        }

        /// <summary>estoque estendido do comerciante (TraderStock: quem:Prefab=preço[xN][@key],...).</summary>
        private static List<Trader.TradeItem> Extras(string who)
        {
            string src = StockRules(Mech.S) ?? "";
            // Rebuilds when the setting string is a different reference or when nothing was built
            // from a non-empty source. This covers an earlier call made before ObjectDB existed.
            // If every entry is invalid, it rebuilds on each call.
            if (!ReferenceEquals(src, _extrasSrc) || (_extras.Count == 0 && src.Length > 0)) BuildExtras(src);
            _tmp.Clear();
            // Entries with no key are always offered; keyed ones only while that global key is
            // set.
            foreach (Extra e in _extras) if (e.Who == who && (e.Key.Length == 0 || HasKey(e.Key))) _tmp.Add(e.Item);
            return _tmp;
        }
        /// <summary>
        /// Parses the price rules on every call and returns a new list, base items first and then
        /// extras. Both go through AddPriced, so an extra's configured price is also scaled by the
        /// matching multiplier.
        /// </summary>
        internal static List<Trader.TradeItem> Adjust(Trader trader, List<Trader.TradeItem> src)
        {
            List<KeyValuePair<string, float>> prices = SeasonMechanics.ParsePairs(PriceRules(Mech.S));
            List<Trader.TradeItem> l = new List<Trader.TradeItem>(src.Count + 4);

            foreach (Trader.TradeItem it in src) AddPriced(l, it, prices);
            foreach (Trader.TradeItem it in Extras(Who(trader))) AddPriced(l, it, prices);
            return l;
        }

        // ---------------- falatório ----------------

        private class Talk { public List<string> Random, Greets; }
        /// <summary>
        /// Snapshot of each trader's original talk and greet lists, keyed by the Trader component.
        /// </summary>
        private static readonly Dictionary<Trader, Talk> _talkBackup = new Dictionary<Trader, Talk>();

        /// <summary>estação aplicada por último ao falatório ("off" = vanilla).</summary>
        private static string _talkKey;
        /// <summary>
        /// Accumulated seconds since the last talk check in Tick.
        /// </summary>
        private static float _timer;

        /// <summary>
        /// As an expression-bodied property, this builds a new dictionary and calls Lang.T for
        /// every line on each access.
        /// </summary>
        private static Dictionary<string, string[][]> Lines => new Dictionary<string, string[][]>
        {
            // indexados por Season: Spring, Summer, Fall, Winter
            {
                "haldor", new[]
                {
                    new[] { Lang.T("trader.haldor.spring1", "The snow melted and business is back!"),
                            Lang.T("trader.haldor.spring2", "Spring, friend! Time to plant.") },
                    new[] { Lang.T("trader.haldor.summer1", "Good heat for business... and for cold beer."),
                            Lang.T("trader.haldor.summer2", "Plentiful summer, fair prices. Take a look.") },
                    new[] { Lang.T("trader.haldor.fall1", "Harvest time! Food is cheap, enjoy it."),
                            Lang.T("trader.haldor.fall2", "The leaves fall and winter is coming. Stocked up on food yet?") },
                    new[] { Lang.T("trader.haldor.winter1", "Hard winter... food costs double now."),
                            Lang.T("trader.haldor.winter2", "Honey? Jam? I have some, but it's not cheap in this cold.") },
                }
            },
            {
                "hildir", new[]
                {
                    new[] { Lang.T("trader.hildir.spring1", "New clothes for spring? I have a bit of everything."),
                            Lang.T("trader.hildir.spring2", "Spring! Time to take off the heavy coat.") },
                    new[] { Lang.T("trader.hildir.summer1", "So hot! Even I can't stand this many clothes."),
                            Lang.T("trader.hildir.summer2", "In summer even the capes get a rest.") },
                    new[] { Lang.T("trader.hildir.fall1", "Leaves falling... time to stock up the wardrobe."),
                            Lang.T("trader.hildir.fall2", "The cold is coming. Better get ready.") },
                    new[] { Lang.T("trader.hildir.winter1", "This cold calls for thick clothes, viking."),
                            Lang.T("trader.hildir.winter2", "Don't leave here without bundling up, viking.") },
                }
            },
            {
                "bogwitch", new[]
                {
                    new[] { Lang.T("trader.bogwitch.spring1", "The bog blooms again, and so do my ingredients."),
                            Lang.T("trader.bogwitch.spring2", "Spring... everything grows, even the leeches.") },
                    new[] { Lang.T("trader.bogwitch.summer1", "The mosquitoes are fat this summer..."),
                            Lang.T("trader.bogwitch.summer2", "The heat makes the swamp smell even better, hehe.") },
                    new[] { Lang.T("trader.bogwitch.fall1", "Rich harvest, cheap ingredients. Enjoy it, dear."),
                            Lang.T("trader.bogwitch.fall2", "Mushrooms everywhere. My favorite season.") },
                    new[] { Lang.T("trader.bogwitch.winter1", "The swamp froze... the berries I stored are worth gold now."),
                            Lang.T("trader.bogwitch.winter2", "Mushrooms in winter? Only mine, and they cost a lot.") },
                }
            },
        };

        internal static void OnTraderStart(Trader t)
        {
            // Only the first Start of a trader is recorded, so the snapshot holds its lists before
            // any seasonal lines were added.
            if (t == null || _talkBackup.ContainsKey(t)) return;
            _talkBackup[t] = new Talk
            {
                Random = t.m_randomTalk != null ? new List<string>(t.m_randomTalk) : null,
                Greets = t.m_randomGreets != null ? new List<string>(t.m_randomGreets) : null,
            };
            ApplyTalk(t);
        }

        /// <summary>
        /// Checks at most once per 2 accumulated seconds. The key is the season name, or "off" when
        /// the feature or the talk setting is disabled, and traders are rewritten only when the key
        /// changes.
        /// </summary>
        internal static void Tick(float dt)
        {
            _timer += dt;
            if (_timer < 2f) return;
            _timer = 0f;
            string key = Active && Mech.R.TraderTalk ? Mech.S.ToString() : "off";
            if (key == _talkKey) return;
            _talkKey = key;
            List<Trader> gone = null;
            foreach (KeyValuePair<Trader, Talk> kv in _talkBackup)
            {
                // Destroyed Unity objects compare equal to null. They are collected and removed
                // after the loop, because removing from the dictionary during foreach would throw.
                if (kv.Key == null) { (gone ?? (gone = new List<Trader>())).Add(kv.Key); continue; }
                ApplyTalk(kv.Key);
            }
            if (gone != null) foreach (Trader d in gone) _talkBackup.Remove(d);
        }

        /// <summary>
        /// Restores the snapshot first, so seasonal lines never pile up over repeated calls. Then
        /// it adds both of the season's lines to the random talk and the first line to the
        /// greetings.
        /// </summary>
        private static void ApplyTalk(Trader t)
        {
            Talk backup;
            if (!_talkBackup.TryGetValue(t, out backup)) return;
            if (backup.Random != null) { t.m_randomTalk.Clear(); t.m_randomTalk.AddRange(backup.Random); }
            if (backup.Greets != null) { t.m_randomGreets.Clear(); t.m_randomGreets.AddRange(backup.Greets); }
            string[][] seasonal;
            if (!Active || !Mech.R.TraderTalk || !Lines.TryGetValue(Who(t), out seasonal)) return;
            string[] add = seasonal[(int)Mech.S];
            if (t.m_randomTalk != null) t.m_randomTalk.AddRange(add);
            if (t.m_randomGreets != null) t.m_randomGreets.Add(add[0]);
        }

        /// <summary>
        /// Puts the snapshot lists back on every live trader and clears all shared caches. With
        /// _talkKey null, the next key Tick computes counts as a change.
        /// </summary>
        internal static void Reset()
        {
            foreach (KeyValuePair<Trader, Talk> kv in _talkBackup)
            {
                if (kv.Key == null) continue;
                if (kv.Value.Random != null) { kv.Key.m_randomTalk.Clear(); kv.Key.m_randomTalk.AddRange(kv.Value.Random); }
                if (kv.Value.Greets != null) { kv.Key.m_randomGreets.Clear(); kv.Key.m_randomGreets.AddRange(kv.Value.Greets); }
            }
            _talkBackup.Clear();
            _talkKey = null;
            _clones.Clear(); _basePrice.Clear();
            _extrasSrc = null; _extras = new List<Extra>();
        }
    }

    /// <summary>
    /// Prepare skips the patch when Trader has no GetAvailableItems method.
    /// </summary>
    [HarmonyPatch]
    internal static class Trader_GetAvailableItems_Patch
    {
        static MethodBase TargetMethod() =>
            AccessTools.Method(typeof(Trader), "GetAvailableItems");
        static bool Prepare() => TargetMethod() != null;
        static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            if (__result == null || !TraderSeasons.Active) return;
            // If Adjust throws, the warning is logged and the game keeps its own list.
            try { __result = TraderSeasons.Adjust(__instance, __result); }
            catch (Exception e) { Plugin.Log.LogWarning("Comerciante: " + e.Message); }
        }
    }

    [HarmonyPatch]
    internal static class Trader_Start_Patch
    {
        static MethodBase TargetMethod() =>
            AccessTools.Method(typeof(Trader), "Start");
        static bool Prepare() => TargetMethod() != null;
        /// <summary>
        /// Records each trader's talk lists as it starts, so Tick and Reset can restore them.
        /// </summary>
        static void Postfix(Trader __instance) => TraderSeasons.OnTraderStart(__instance);
    }
}
