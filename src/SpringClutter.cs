using System.Collections.Generic;
using UnityEngine;

namespace ValheimSeasons
{
    // Seasonal clutter. In spring, summer and fall the Plains' flower tufts also grow in the chosen
    // biomes, denser; in winter the grass and plants of the seasonal biomes are hidden. The clutter's
    // own settings are saved and put back whenever the wanted state changes.
    internal static class SpringClutter
    {
        // Name parts of the grass and plants that winter hides.
        internal static readonly string[] Plants =
            { "grass", "heath", "flower", "ormbunke", "vass", "fern", "shrub", "reed", "cattail",
              "groundcover" };

        private struct Orig
        {
            public Heightmap.Biome Biome;
            public int Amount;
            public bool InForest;
            public float MinAlt;
            public bool Enabled;
        }

        private static readonly Dictionary<ClutterSystem.Clutter, Orig> _orig
            = new Dictionary<ClutterSystem.Clutter, Orig>();
        /// <summary>
        /// The state last applied; null forces a full apply on the next tick.
        /// </summary>
        private static string _key;
        private static float _timer;
        private static bool _logged;
        // The biomes whose grass winter hides.
        private const Heightmap.Biome SeasonalBiomes
            = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest
              | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

        // Checked every two seconds; the clutter is only touched when the wanted state changes.
        internal static void Tick(float dt)
        {
            if (Plugin.Headless) return;
            _timer += dt;
            if (_timer < 2f) return;
            _timer = 0f;
            var cs = ClutterSystem.instance;
            if (cs == null || !SeasonVisuals.InWorld) return;

            var season = SeasonClient.Current;
            var spring = SeasonClient.Active && season == Season.Spring && Plugin.SpringMeadowFlowers.Value;
            var summer = SeasonClient.Active && season == Season.Summer && Plugin.SummerFlowers.Value;
            var fall = SeasonClient.Active && season == Season.Fall && Plugin.FallFlowers.Value;
            var boost = spring || summer || fall;
            // Winter hides the grass unless it is already coming back.
            var hide = SeasonClient.Active && season == Season.Winter
                       && Plugin.WinterHideGrass.Value && !SeasonVisuals.GrassComing;
            // Any change of biomes or density gives a new key, so the clutter is redone.
            var key = boost ? "on|" + Plugin.SpringFlowerBiomes.Value + "|" + Plugin.SpringFlowerDensity.Value
                    : hide ? "winter" : "off";
            if (key == _key) return;
            _key = key;
            // Always undoes the last change first, so amounts and biomes are never applied twice.
            Restore();
            if (boost) Apply(cs);
            else if (hide) HideGrass(cs);
            // A rebuild also runs after a plain restore, so the grass comes back at once.
            Rebuild(cs);
        }

        private static Heightmap.Biome Biomes()
        {
            return ParticleKit.BiomeMask(Plugin.SpringFlowerBiomes.Value)
                   & ~Heightmap.Biome.Plains; // the flowers' own biome
        }

        private static void Apply(ClutterSystem cs)
        {
            var extra = Biomes();
            // Density is clamped to 1 to 4. Example: an amount of 30 at 2.5 gives 75.
            float density = Mathf.Clamp(Plugin.SpringFlowerDensity.Value, 1f, 4f);
            // Nothing to do with no extra biomes and no real boost.
            if (cs.m_clutter == null || (extra == 0 && density <= 1.01f)) return;

            var names = new List<string>();
            var all = new List<string>();
            foreach (var c in cs.m_clutter)
            {
                if (c == null || !c.m_enabled || c.m_prefab == null) continue;
                if ((c.m_biome & Heightmap.Biome.Plains) == 0) continue;
                var name = (c.m_name + " " + c.m_prefab.name).ToLowerInvariant();
                all.Add(c.m_prefab.name);
                if (!name.Contains("flower")) continue; // tufts; grass and bushes stay on the Plains
                // Saved before the change, so Restore can put the original back.
                _orig[c] = Save(c);
                c.m_biome |= extra;
                c.m_amount = Mathf.RoundToInt(c.m_amount * density);
                // In the wooded biomes the tufts also grow in the forest and lower down.
                if ((extra & (Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest | Heightmap.Biome.Mistlands)) != 0)
                {
                    c.m_inForest = true;
                    c.m_minAlt = Mathf.Min(c.m_minAlt, 0.3f);
                }
                names.Add(c.m_prefab.name + " x" + c.m_amount);
            }
            if (_logged) return;
            _logged = true;
            Plugin.Log.LogInfo(names.Count > 0
                ? "Primavera: flores da Planície também em " + extra + ", densidade x" + density
                    + " (" + string.Join(", ", names.ToArray()) + ")."
                : "Primavera: nenhum tufo de flor da Planície encontrado. Clutter da Planície: "
                    + string.Join(", ", all.ToArray()));
        }

        private static Orig Save(ClutterSystem.Clutter c)
        {
            return new Orig { Biome = c.m_biome, Amount = c.m_amount, InForest = c.m_inForest, MinAlt = c.m_minAlt, Enabled = c.m_enabled };
        }

        // Plants in the seasonal biomes lose those biomes; a plant with no biome left is switched off.
        private static void HideGrass(ClutterSystem cs)
        {
            if (cs.m_clutter == null) return;
            var names = new List<string>();
            foreach (var c in cs.m_clutter)
            {
                if (c == null || !c.m_enabled || c.m_prefab == null) continue;
                if ((c.m_biome & SeasonalBiomes) == 0) continue;
                var name = (c.m_name + " " + c.m_prefab.name).ToLowerInvariant();
                var plant = false;
                foreach (var p in Plants) if (name.Contains(p)) { plant = true; break; }
                if (!plant) continue;
                _orig[c] = Save(c);
                var keep = c.m_biome & ~SeasonalBiomes;
                // A plant left with no biome is switched off rather than given none, since an
                // empty mask would mean no biome at all.
                if (keep == 0) c.m_enabled = false;
                else c.m_biome = keep;
                // The names are logged once per session, at the first hide.
                if (!_hideLogged) names.Add(c.m_prefab.name + (keep == 0 ? "" : " (fica em " + keep.ToString() + ")"));
            }
            if (!_hideLogged && names.Count > 0)
            {
                _hideLogged = true;
                Plugin.Log.LogInfo("Inverno: grama escondida: " + string.Join(", ", names.ToArray()));
            }
        }
        private static bool _hideLogged;

        private static void Restore()
        {
            foreach (var kv in _orig)
            {
                // A destroyed Unity object compares equal to null, so it is skipped.
                if (kv.Key == null) continue;
                kv.Key.m_biome = kv.Value.Biome;
                kv.Key.m_amount = kv.Value.Amount;
                kv.Key.m_inForest = kv.Value.InForest;
                kv.Key.m_minAlt = kv.Value.MinAlt;
                kv.Key.m_enabled = kv.Value.Enabled;
            }
            // Emptied so the next Apply or HideGrass saves fresh values.
            _orig.Clear();
        }

        // Redo the grass around the player so the change shows at once.
        private static void Rebuild(ClutterSystem cs)
        {
            var player = Player.m_localPlayer;
            try { cs.ResetGrass(player != null ? player.transform.position : Vector3.zero, 400f); }
            catch (System.Exception e) { Plugin.Log.LogDebug("Grama não refeita: " + e.Message); }
        }

        internal static void Reset()
        {
            Restore();
            // Forces the next Tick to apply again.
            _key = null;
        }
    }
}
