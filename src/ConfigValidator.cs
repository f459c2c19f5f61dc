/*
 * Validates the seasons config held in a SeasonMechanics object and writes each problem as a log
 * warning, followed by a count. Validate joins the option strings into a signature and skips the
 * work when it matches the previous run, unless a world has loaded since a run that had no prefab
 * data. With a loaded ZNetScene it gathers lowercase prefab names, plus the subset carrying a
 * Character component, and the checkers compare names against these; without a world only the
 * syntax is checked. Every checker appends to one shared problem list, and Reset clears the cached
 * state so the next Validate runs in full.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValheimSeasons
{
    /// <summary>Checks the config against the game's prefab names and the syntax.
    /// Something wrong becomes a warning in the log instead of silently not
    /// working. Creature:/Spawn:/TraderPrice:/TraderStock: are checked against the
    /// game's prefabs (when the world is loaded); syntax and CropSeasons/
    /// EventSeasons/SeasonTimer always run.</summary>
    internal static class ConfigValidator
    {
        /// <summary>
        /// Signature of the option strings at the last validation; it is null until the first run
        /// or after Reset, so the first Validate never matches it.
        /// </summary>
        static string _lastKey;
        /// <summary>
        /// Whether the last validation had a loaded world, so a later call with the same signature
        /// still reruns once prefabs become available.
        /// </summary>
        static bool _prefabsChecked;

        /// <summary>
        /// Clearing both fields forces the next Validate to run in full; ConfigWatcher calls this
        /// after it reloads the file.
        /// </summary>
        internal static void Reset() { _lastKey = null; _prefabsChecked = false; }

        /// <summary>Re-validates only when the config changes relative to the last validation.</summary>
        internal static void Validate(SeasonMechanics m)
        {
            if (m == null) return;
            bool haveWorld = ZNetScene.instance != null;
            string key = Signature(m);
            // Returns early when the signature is unchanged and prefabs were either already
            // checked or still cannot be. Example: a first call at the main menu checks syntax and
            // leaves _prefabsChecked false. The same config after the world loads runs again to
            // add the prefab checks, and later calls return here.
            if (key == _lastKey && (_prefabsChecked || !haveWorld)) return;      // nothing new to check
            _lastKey = key;
            // Both fields are recorded before checking, so a run that finds problems is not
            // repeated until the config or the world state changes.
            _prefabsChecked = haveWorld;

            HashSet<string> prefabs = null, creatures = null;
            // Without a world both sets stay null, and each checker reads null as a reason to skip
            // its name checks.
            if (haveWorld) prefabs = PrefabNames(out creatures);

            var problems = new List<string>();

            // Creature:effects
            foreach (var s in new[] { ("CreatureSpring", m.CreatureSpring), ("CreatureSummer", m.CreatureSummer),
                                      ("CreatureFall", m.CreatureFall), ("CreatureWinter", m.CreatureWinter) })
                CheckCreatures(s.Item1, s.Item2, creatures, problems);

            // Prefab:multiplier
            foreach (var s in new[] { ("SpawnSpring", m.SpawnSpring), ("SpawnSummer", m.SpawnSummer),
                                      ("SpawnFall", m.SpawnFall), ("SpawnWinter", m.SpawnWinter) })
                CheckPairs(s.Item1, s.Item2, prefabs, problems);

            // trader price: Prefab:multiplier
            foreach (var s in new[] { ("TraderPriceSpring", m.TraderPriceSpring), ("TraderPriceSummer", m.TraderPriceSummer),
                                      ("TraderPriceFall", m.TraderPriceFall), ("TraderPriceWinter", m.TraderPriceWinter) })
                CheckPairs(s.Item1, s.Item2, prefabs, problems);

            // trader stock: Trader:Item=price xAmount
            foreach (var s in new[] { ("TraderStockSpring", m.TraderStockSpring), ("TraderStockSummer", m.TraderStockSummer),
                                      ("TraderStockFall", m.TraderStockFall), ("TraderStockWinter", m.TraderStockWinter) })
                CheckStock(s.Item1, s.Item2, prefabs, problems);

            // 4 numbers
            CheckFour("PickableRegrow", m.PickableRegrow, problems);
            CheckFour("BeeTime", m.BeeTime, problems);
            CheckFour("MushroomRegrow", m.MushroomRegrow, problems);

            // fases do calor de verão
            foreach (var w in (m.SummerHeatPhases ?? "").Split(','))
            {
                // Each comma-separated entry must be exactly one of the digits 1 to 4. Blanks from
                // extra commas or an empty option are skipped, so '1, 3,' passes while '5' or
                // '1-2' is reported.
                string ph = w.Trim();
                if (ph.Length == 0) continue;
                bool valid = ph == "1" || ph == "2" || ph == "3" || ph == "4";
                if (!valid) problems.Add(Lang.F("val.heat_phase", "SummerHeatPhases: '{0}' is not a phase (use 1 to 4, comma separated; empty = whole summer).", ph));
            }

            // Calendário e eventos
            CheckCalendar(m.CropSeasons, problems);
            CheckEvents(m.EventSeasons, problems);

            // SeasonTimer
            string t = (m.SeasonTimer ?? "").Trim().ToLowerInvariant();
            // Only the first letter is tested after trimming and lowercasing, so 'Days' or 'hrs'
            // passes. An empty or null value fails, because an empty string does not start with
            // any letter.
            if (!t.StartsWith("h") && !t.StartsWith("d") && !t.StartsWith("i"))
                problems.Add(Lang.F("val.timer", "SeasonTimer = '{0}': use hours, days or immersive (using 'hours').", m.SeasonTimer));

            // Each problem is logged on its own line with a [Config] prefix, and the summary count
            // follows only when at least one problem was found.
            foreach (var p in problems) Plugin.Log.LogWarning("[Config] " + p);
            if (problems.Count > 0)
                Plugin.Log.LogWarning(Lang.F("val.count", "[Config] {0} problem(s) in the config. The broken parts are ignored; the rest works.", problems.Count));
        }

        /// <summary>
        /// Joins every validated option string with '|' into one key; string.Join writes null
        /// options as empty text. A change to any listed option changes the key and triggers a new
        /// validation.
        /// </summary>
        static string Signature(SeasonMechanics m) =>
            string.Join("|", m.CreatureSpring, m.CreatureSummer, m.CreatureFall, m.CreatureWinter,
                m.SpawnSpring, m.SpawnSummer, m.SpawnFall, m.SpawnWinter,
                m.PickableRegrow, m.BeeTime, m.CropSeasons, m.EventSeasons, m.SeasonTimer, m.MushroomRegrow,
                m.SummerHeatPhases,
                m.TraderPriceSpring, m.TraderPriceSummer, m.TraderPriceFall, m.TraderPriceWinter,
                m.TraderStockSpring, m.TraderStockSummer, m.TraderStockFall, m.TraderStockWinter);

        /// <summary>
        /// TraderSeasons.ParseStock does the splitting and parsing; entries it marks not Ok are
        /// reported with their raw text and skip the other checks. The trader name is compared as
        /// given against three lowercase names, and an unknown trader only warns. The item is
        /// looked up lowercased, and only when prefab names are available.
        /// </summary>
        static void CheckStock(string opt, string src, HashSet<string> prefabs, List<string> problems)
        {
            foreach (var e in TraderSeasons.ParseStock(src))
            {
                if (!e.Ok) { problems.Add(Lang.F("val.stock", "{0}: '{1}' ignored (format: Trader:Item=price xAmount @globalkey, e.g. Haldor:Honey=20x5).", opt, e.Raw)); continue; }
                if (e.Who != "haldor" && e.Who != "hildir" && e.Who != "bogwitch")
                    problems.Add(Lang.F("val.trader", "{0}: trader '{1}' in '{2}' is not Haldor, Hildir or BogWitch (fine if it comes from another mod).", opt, e.Who, e.Raw));
                if (prefabs != null && !prefabs.Contains(e.Item.ToLowerInvariant()))
                    problems.Add(Lang.F("val.item", "{0}: item '{1}' doesn't exist in the game (check the prefab name).", opt, e.Item));
            }
        }

        /// <summary>
        /// Recognised effect prefixes, tested in this order with StartsWith; the first one that
        /// fits decides where the number begins.
        /// </summary>
        static readonly string[] Tokens = { "dano", "dmg", "vel", "spd", "vida", "hp", "spawn" };

        static void CheckCreatures(string opt, string src, HashSet<string> creatures, List<string> problems)
        {
            foreach (var raw in (src ?? "").Split(','))
            {
                string item = raw.Trim();
                if (item.Length == 0) continue;
                int c = item.IndexOf(':');
                // c <= 0 covers both a missing colon and an empty name in front of it.
                if (c <= 0) { problems.Add(Hint(opt, item, Lang.T("val.need_creature", "missing 'Creature:' before the effects"))); continue; }
                string name = item.Substring(0, c).Trim();
                // Effects after the colon may be separated by spaces, semicolons or pipes; empty
                // pieces are dropped.
                string[] parts = item.Substring(c + 1).Split(new[] { ' ', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string p0 in parts)
                {
                    string part = p0.Trim().ToLowerInvariant();
                    // 'dia' and 'day' are bare flags with no number, so they are accepted before
                    // the prefix search.
                    if (part == "dia" || part == "day") continue;
                    string token = null;
                    foreach (string tk in Tokens) if (part.StartsWith(tk)) { token = tk; break; }
                    if (token == null)
                    { problems.Add(Lang.F("val.effect", "{0}: unknown effect '{1}' in '{2}' (use dmg, spd, hp, spawn or day).", opt, p0, item)); continue; }
                    // Example: 'dmg=1.5' matches 'dmg', then loses any leading '=', 'x' or ':'
                    // from the rest, and '1.5' is parsed; 'hpx2' parses '2'. A prefix with nothing
                    // after it leaves an empty string, which fails to parse and is reported.
                    string num = part.Substring(token.Length).TrimStart('=', 'x', ':');
                    if (!float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        problems.Add(Lang.F("val.num_effect", "{0}: invalid number in '{1}' ('{2}'). Use a dot: {3}1.2", opt, p0, item, token));
                }
                // Names match by substring against creature prefabs, so a partial name found
                // inside any creature's name passes.
                if (creatures != null && !AnyContains(creatures, name.ToLowerInvariant()))
                    problems.Add(Lang.F("val.creature", "{0}: no creature in the game has '{1}' in its name (check the prefab spelling).", opt, name));
            }
        }

        /// <summary>
        /// Checks comma-separated Prefab:multiplier entries. Unlike CheckCreatures, a bad number
        /// does not skip the name check, so one entry can yield two problems. Names are matched
        /// against all prefabs through SeasonPainter.Glob, which accepts '*' patterns.
        /// </summary>
        static void CheckPairs(string opt, string src, HashSet<string> prefabs, List<string> problems)
        {
            foreach (var raw in (src ?? "").Split(','))
            {
                string item = raw.Trim();
                if (item.Length == 0) continue;
                int c = item.IndexOf(':');
                // Example: 'Boar:1,5' is split on the comma into 'Boar:1', which passes, and '5'.
                // Having no colon, '5' goes to Hint, which sees a leading digit and reports a
                // likely decimal comma.
                if (c <= 0) { problems.Add(Hint(opt, item, Lang.T("val.fmt_prefab", "format is Prefab:multiplier"))); continue; }
                string name = item.Substring(0, c).Trim();
                if (!float.TryParse(item.Substring(c + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    problems.Add(Lang.F("val.num", "{0}: invalid number in '{1}'. Use a dot: {2}:1.5", opt, item, name));
                if (prefabs != null && !AnyGlob(prefabs, name.ToLowerInvariant()))
                    problems.Add(Lang.F("val.prefab", "{0}: no prefab in the game matches '{1}' (accepts *, e.g. Fish*).", opt, name));
            }
        }

        static void CheckFour(string opt, string src, List<string> problems)
        {
            // Exactly four comma-separated values are required; a null or empty option gives one
            // part and is reported. Only the first non-number is reported, because the method
            // returns after it.
            string[] parts = (src ?? "").Split(',');
            if (parts.Length != 4)
            { problems.Add(Lang.F("val.four", "{0} = '{1}': needs 4 numbers (spring,summer,fall,winter), with dots. E.g.: 0.5,1,1,3", opt, src)); return; }
            foreach (var v in parts)
                if (!float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                { problems.Add(Lang.F("val.nan", "{0}: '{1}' is not a number (use a dot: 0.5).", opt, v.Trim())); return; }
        }

        /// <summary>
        /// Season names accepted in CropSeasons and EventSeasons, compared after trimming and
        /// lowercasing; the set holds English and Portuguese spellings.
        /// </summary>
        static readonly HashSet<string> SeasonWords = new HashSet<string> {
            "spring","primavera","summer","verao","verão","fall","outono","autumn","winter","inverno" };

        /// <summary>
        /// Each entry needs a name before the colon and one or more '+'-joined season words after
        /// it; the name itself is not checked against prefabs. A trailing '+', as in 'x:spring+',
        /// leaves an empty piece that is reported as an unknown season.
        /// </summary>
        static void CheckCalendar(string src, List<string> problems)
        {
            foreach (var raw in (src ?? "").Split(','))
            {
                string item = raw.Trim();
                if (item.Length == 0) continue;
                int c = item.IndexOf(':');
                if (c <= 0) { problems.Add(Hint("CropSeasons", item, Lang.T("val.fmt_crop", "format is crop:season+season"))); continue; }
                foreach (var s in item.Substring(c + 1).Split('+'))
                    if (!SeasonWords.Contains(s.Trim().ToLowerInvariant()))
                        problems.Add(Lang.F("val.crop_season", "CropSeasons: unknown season '{0}' in '{1}' (spring, summer, fall, winter).", s.Trim(), item));
            }
        }

        /// <summary>
        /// Follows the same rules as CheckCalendar; event names are not checked against anything.
        /// </summary>
        static void CheckEvents(string src, List<string> problems)
        {
            foreach (var raw in (src ?? "").Split(','))
            {
                string item = raw.Trim();
                if (item.Length == 0) continue;
                int c = item.IndexOf(':');
                if (c <= 0) { problems.Add(Hint("EventSeasons", item, Lang.T("val.fmt_event", "format is event:season+season"))); continue; }
                foreach (var s in item.Substring(c + 1).Split('+'))
                    if (!SeasonWords.Contains(s.Trim().ToLowerInvariant()))
                        problems.Add(Lang.F("val.event_season", "EventSeasons: unknown season '{0}' in '{1}' (spring, summer, fall, winter).", s.Trim(), item));
            }
        }

        /// <summary>Separator/missing-colon problems get a friendlier message when the part looks like a loose number.</summary>
        static string Hint(string opt, string part, string why)
            => (part.Length > 0 && char.IsDigit(part[0]))
                ? Lang.F("val.comma", "{0}: '{1}' looks like a loose number — probably a comma instead of a dot (use 1.2, not 1,2).", opt, part)
                : Lang.F("val.ignored", "{0}: '{1}' ignored ({2}).", opt, part, why);

        /// <summary>Substring match, so one name also covers its variants.</summary>
        static bool AnyContains(HashSet<string> names, string key)
        {
            // Scans every name in turn; the caller lowercases key and the names are stored
            // lowercase, so the match ignores case.
            foreach (var n in names) if (n.Contains(key)) return true;
            return false;
        }

        static bool AnyGlob(HashSet<string> names, string pattern)
        {
            // Stops at the first prefab that matches; the caller passes the pattern in lowercase
            // to match the stored names.
            foreach (var n in names) if (SeasonPainter.Glob(n, pattern)) return true;
            return false;
        }

        /// <summary>Names of all prefabs (lowercase) + the subset that are creatures.</summary>
        static HashSet<string> PrefabNames(out HashSet<string> creatures)
        {
            var all = new HashSet<string>();
            creatures = new HashSet<string>();
            // An exception while reading prefabs is swallowed, leaving the names gathered up to
            // that point; both sets are still returned non-null.
            try
            {
                foreach (var pf in ZNetScene.instance.m_prefabs)
                {
                    if (pf == null) continue;
                    string n = pf.name.ToLowerInvariant();
                    all.Add(n);
                    // A prefab counts as a creature when it has a Character component; these names
                    // feed the substring check for the Creature options.
                    if (pf.GetComponent<Character>() != null) creatures.Add(n);
                }
            }
            catch { }
            return all;
        }
    }
}
