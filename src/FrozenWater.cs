/*
 * Spreads solid ice floes over water volumes in winter and removes them when it ends. Tick drives
 * everything: each frame it drains a destroy queue and a build queue, and once per second it
 * decides whether to freeze, melt, rebuild or only prune dead zones. FreezeAll sorts the loaded
 * water volumes by distance and queues them. Pump then calls Add per volume, which places floes
 * from copies of game vegetation prefabs (Templates) or from generated meshes (MakeFloe), seeded
 * per 64 m cell. Colliders of small floes are collected so registered ships ignore them, and
 * MeltAll hands floes to the trash queue instead of destroying them at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    /// <summary>
    /// Inverno: a água ganha placas de gelo. Para cada volume de água nas zonas carregadas, espalha placas sólidas
    /// separadas umas das outras, criadas aos poucos e orçadas por frame (não trava ao girar a câmera).
    /// O Extremo Norte e a Cinzelândia NÃO recebem gelo.
    /// </summary>
    internal static class FrozenWater
    {
        /// <summary>
        /// Floes spawned for each water volume. A key present means the volume is already handled,
        /// even with an empty list, so Add and OnWaterVolumeCreated skip it.
        /// </summary>
        private static readonly Dictionary<WaterVolume, List<GameObject>> _zones =
            new Dictionary<WaterVolume, List<GameObject>>();
        /// <summary>
        /// Colliders of floes below Floe.BergRadius, in spawn order; Pump relies on that order to
        /// hand only the tail added this frame to known ships.
        /// </summary>
        private static readonly List<Collider> _colliders = new List<Collider>();
        /// <summary>
        /// True between FreezeAll and MeltAll; while false, Pump drops its queue and
        /// OnWaterVolumeCreated ignores new volumes.
        /// </summary>
        private static bool _frozen;
        /// <summary>
        /// Density the current floes were built with, -1 before the first FreezeAll; Tick compares
        /// it with the live setting to decide on a rebuild.
        /// </summary>
        private static float _density = -1f;
        /// <summary>
        /// _timer accumulates frame time for the one-second decision step; _lastIceScan starts far
        /// in the past so the 30 s throttle in IceMaterial never holds back its first check.
        /// </summary>
        private static float _timer, _lastIceScan = -999f;

        /// <summary>
        /// Water volumes waiting for Add, nearest first after FreezeAll; entries destroyed while
        /// waiting come out as null and are skipped.
        /// </summary>
        private static readonly Queue<WaterVolume> _queue = new Queue<WaterVolume>();
        /// <summary>
        /// Mode string from the last decision; a change forces the freeze or melt to apply at once
        /// instead of waiting for night.
        /// </summary>
        private static string _lastMode = "auto";
        /// <summary>
        /// False until the first decision after start or Shutdown, so that first decision applies
        /// immediately.
        /// </summary>
        private static bool _decided;
        /// <summary>
        /// Ships seen by OnShip, kept so floes built later can also be made to ignore their
        /// colliders.
        /// </summary>
        private static readonly List<Ship> _ships = new List<Ship>();

        // destruição gradual: o Destroy de muitos objetos num frame também engasga; o degelo sai do
        // mundo primeiro e só depois é destruído, um pouco por frame.
        private static readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// Floes already dropped from the zone lists, destroyed at most 40 per frame by PumpTrash.
        /// </summary>
        private static readonly Queue<GameObject> _trash = new Queue<GameObject>();

        internal static bool Frozen => _frozen;
        /// <summary>
        /// Configured density clamped to 0..4; at 0 Wanted is false, at 4 Add aims for 28 floes per
        /// zone (7 × 4).
        /// </summary>
        private static float Density => Mathf.Clamp(SeasonClient.Rules.Mech.IceFloes, 0f, 4f);

        internal static bool Wanted
        {
            get
            {
                // All conditions must hold: a client with rendering, seasons active, freezing
                // enabled, winter, both world singletons present and a positive density. Add and
                // GoodSpot dereference ZoneSystem and WorldGenerator, so their presence is part of
                // the test.
                return !Plugin.Headless && SeasonClient.Active && SeasonClient.Rules.FreezeWater &&
                    SeasonClient.Current == Season.Winter &&
                    ZoneSystem.instance != null && WorldGenerator.instance != null && Density > 0f;
            }
        }

        /// <summary>
        /// Called every frame; the two queue pumps run on every call, the freeze and melt decision
        /// only once per elapsed second.
        /// </summary>
        internal static void Tick(float dt)
        {
            FloeNet.Tick(dt);
            // Trash is drained even when not frozen, so melted floes keep disappearing after
            // winter ends.
            PumpTrash();
            Pump();

            _timer += dt;
            // The reset to zero below discards any overshoot past one second.
            if (_timer < 1f) return;
            _timer = 0f;

            // With seasons inactive, existing floes are left as they are.
            if (!SeasonClient.Active || ZoneSystem.instance == null) return;
            bool wanted = Wanted;
            // A density or IceFloePrefabs change while frozen rebuilds at once, ignoring the night
            // rule; e.g. density 1 → 2 melts every floe and re-queues all volumes at twice the
            // count.
            if (wanted && _frozen && (!Mathf.Approximately(_density, Density) || TemplatesKey() != _templatesKey))
            {
                MeltAll();
                FreezeAll();
                return;
            }

            // no modo automático o gelo troca à noite (se SwapAtNight); ao mudar o modo,
            // em teste ou sem SwapAtNight, troca de imediato.
            string mode = SeasonClient.Testing ? "teste:" + SeasonClient.Current :
                (SeasonClient.State.Forced ? "admin:" + SeasonClient.Current : "auto");
            // Mode is "auto", "teste:<season>" or "admin:<season>", so a season change while
            // testing or forced also counts as a mode change.
            bool modeChanged = mode != _lastMode;
            _lastMode = mode;
            // Applies on the first decision, a mode change, with SwapAtNight off, while testing,
            // or at night; otherwise a pending freeze or melt waits for a later second that meets
            // one of these.
            bool apply = !_decided || modeChanged || !SeasonClient.Rules.SwapAtNight ||
                SeasonClient.Testing || SeasonPhase.IsNight();
            _decided = true;
            // When no switch applies but ice exists, only forget zones whose water volume was
            // destroyed.
            if (wanted && !_frozen && apply) FreezeAll();
            else if (!wanted && _frozen && apply) MeltAll();
            else if (_frozen) Cleanup();
        }

        /// <summary>
        /// Melts, then destroys everything still queued in one go, ignoring the per-frame limit,
        /// and resets the decision state so the next Tick decides afresh.
        /// </summary>
        internal static void Shutdown()
        {
            MeltAll();
            // esvazia mesmo o que ainda não foi destruído, pois o controller é recriado a cada
            // personagem e o lixo não pode ficar preso no singleton antigo.
            while (_trash.Count > 0)
            {
                GameObject g = _trash.Dequeue();
                if (g != null) UnityEngine.Object.Destroy(g);
            }
            // The next decision after this applies immediately, as on startup.
            _decided = false;
            _lastMode = "auto";
            _ships.Clear();
        }

        /// <summary>
        /// Builds queued zones until half the frame budget has passed. The stopwatch has just
        /// restarted when the loop is first tested, so at least one volume is handled per call.
        /// </summary>
        private static void Pump()
        {
            if (_queue.Count == 0) return;
            // Anything left after a melt is dropped rather than built.
            if (!_frozen)
            {
                _queue.Clear();
                return;
            }
            // Half the configured budget, never below 0.5 ms; e.g. FrameBudgetMs 4 gives 2 ms, 0.6
            // gives 0.5 ms.
            float budget = Mathf.Max(0.5f, Plugin.FrameBudgetMs.Value * 0.5f);
            _sw.Restart();
            // Marks where this frame's new colliders start in _colliders.
            int before = _colliders.Count;
            int added = 0;
            while (_queue.Count > 0 && _sw.Elapsed.TotalMilliseconds < budget)
            {
                WaterVolume wv = _queue.Dequeue();
                if (wv != null) added += Add(wv);
            }

            // os navios já conhecidos passam a ignorar os colisores das placas novas
            if (_colliders.Count > before && _ships.Count > 0)
            {
                // Only the new tail is sent: ships registered earlier already ignore the older
                // colliders. Destroyed ships are removed first.
                List<Collider> fresh = _colliders.GetRange(before, _colliders.Count - before);
                _ships.RemoveAll(s => s == null);
                foreach (Ship s in _ships) IgnoreShip(s, fresh);
            }

            // Logs the total once, when the queue empties after a frame that added floes and
            // DumpMaterials is on.
            if (_queue.Count == 0 && added > 0 && Plugin.DumpMaterials.Value)
                Plugin.Log.LogInfo(string.Format("Placas de gelo: {0} no total.", CountAll()));
        }

        /// <summary>
        /// Sums the floe lists of all zones.
        /// </summary>
        private static int CountAll()
        {
            int n = 0;
            foreach (var kv in _zones) n += kv.Value.Count;
            return n;
        }

        // ---------------------------------------------------------------- congelar / descongelar

        // templates do jogo: vegetação da água, só os modelos de gelo
        private static List<Template> _templates;   // lista vazia = sem templates (gerados)
        /// <summary>
        /// Setting key the cached templates were built from; Templates rebuilds them when
        /// TemplatesKey() differs, and Tick then rebuilds the floes.
        /// </summary>
        private static string _templatesKey;
        /// <summary>
        /// Inactive root kept across scene loads; template copies live under it so they stay out of
        /// the world until instantiated.
        /// </summary>
        private static GameObject _templateRoot;
        private const float Thickness = 0.8f;
        private const float Freeboard = 0.15f;  // quanto da placa fica acima da água (evita z-fighting)
        /// <summary>
        /// Target per water zone, multiplied by density; rejected spots are not retried, so fewer
        /// may appear.
        /// </summary>
        private const int BaseFloesPerZone = 7; // placas por zona de água a Densidade 1

        /// <summary>
        /// Starts a freeze: records the density, warms the template cache and queues every loaded
        /// water volume; the floes themselves are built later by Pump.
        /// </summary>
        private static void FreezeAll()
        {
            _frozen = true;
            _density = Density;
            // Called here so each Add finds the cache ready and the log below can list template
            // names.
            Templates();
            _queue.Clear();
            // cada volume é dono de uma zona de 64 m; os mais perto da câmera vêm primeiro.
            List<WaterVolume> volumes = new List<WaterVolume>(UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None));
            // Viewer falls back from camera to local player to the origin, so sorting works before
            // either exists.
            Vector3 viewer = GameCamera.instance != null ? GameCamera.instance.transform.position :
                Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            volumes.Sort((a, b) =>
            {
                // Squared distances give the same order as distances without square roots.
                float da = (a.transform.position - viewer).sqrMagnitude;
                float db = (b.transform.position - viewer).sqrMagnitude;
                return da.CompareTo(db);
            });
            foreach (WaterVolume wv in volumes) _queue.Enqueue(wv);
            Plugin.Log.LogInfo($"Inverno: placas de gelo em {volumes.Count} zona(s) de água " +
                (_templates.Count > 0
                    ? "(do jogo: " + string.Join(", ", _templates.ConvertAll(t => t.Name)) + ")"
                    : "(geradas)"));
        }

        /// <summary>
        /// Marks not frozen, drops pending builds and hands every live floe to the trash queue. The
        /// lists and collider set are cleared at once, so the floes are no longer tracked while
        /// they wait for PumpTrash.
        /// </summary>
        internal static void MeltAll()
        {
            _frozen = false;
            _queue.Clear();
            foreach (var kv in _zones)
                foreach (GameObject g in kv.Value)
                    if (g != null) _trash.Enqueue(g);
            _zones.Clear();
            _colliders.Clear();
        }

        private static void PumpTrash()
        {
            // At most 40 per call; e.g. 300 melted floes take 8 frames.
            for (int i = 0; i < 40 && _trash.Count > 0; i++)
            {
                GameObject g = _trash.Dequeue();
                if (g != null) UnityEngine.Object.Destroy(g);
            }
        }

        private static void Cleanup()
        {
            // Zones whose WaterVolume tests as null under Unity's check are removed, then
            // destroyed colliders are dropped.
            List<WaterVolume> dead = null;
            foreach (var kv in _zones)
                if (kv.Key == null) (dead ?? (dead = new List<WaterVolume>())).Add(kv.Key);
            if (dead == null) return;
            foreach (WaterVolume wv in dead) _zones.Remove(wv);
            _colliders.RemoveAll(c => c == null);
        }

        /// <summary>Uma nova zona de água carregou: só ela entra na fila.</summary>
        internal static void OnWaterVolumeCreated(WaterVolume wv)
        {
            // Ignored while not frozen, since FreezeAll scans all loaded volumes itself, or when
            // the volume was already built.
            if (!_frozen || wv == null || _zones.ContainsKey(wv)) return;
            _queue.Enqueue(wv);
        }

        /// <summary>
        /// Builds the floes for one water volume and returns how many were placed, 0 when skipped.
        /// It uses the surface renderer's bounds, or a 64 × 64 m box at the volume when none is
        /// found, and a generator seeded by the 64 m cell, so a zone gets the same floes on every
        /// rebuild.
        /// </summary>
        private static int Add(WaterVolume wv)
        {
            if (wv == null || _zones.ContainsKey(wv)) return 0;
            Reflect();

            // Falls back to the first child MeshRenderer when the reflected surface field is
            // missing or empty.
            Renderer surface = _surfaceField?.GetValue(wv) as Renderer ?? wv.GetComponentInChildren<MeshRenderer>();
            Bounds b = surface != null ? surface.bounds : new Bounds(wv.transform.position, new Vector3(64f, 1f, 64f));
            // Every floe sits at the global water level, not at the volume's own height.
            float level = ZoneSystem.instance.m_waterLevel; // nível oficial da água

            List<GameObject> list = new List<GameObject>();
            // Registered before placement, so the volume counts as done even if every candidate is
            // rejected.
            _zones[wv] = list;

            // Cell index of the bounds center: the +32 rounds to the nearest multiple of 64; e.g.
            // center x 64 → 96/64 = 1.5 → 1, center x −64 → −0.5 → −1.
            int cx = Mathf.FloorToInt((b.center.x + 32f) / 64f);
            int cz = Mathf.FloorToInt((b.center.z + 32f) / 64f);
            Rng rng = new Rng(Hash(cx, cz));
            // Densidade: mais ou menos placas por zona de água; a fração vira chance de uma a mais,
            // determinística por zona.
            float want = BaseFloesPerZone * Density;
            // e.g. density 1.5: want 10.5, so 10 floes plus an 11th when the first draw is below
            // 0.5.
            int count = Mathf.FloorToInt(want) + (rng.Next01() < want - Mathf.Floor(want) ? 1 : 0);
            // Half-extents minus a 4 m margin, never below 4 m; a 64 m zone gives ±28 m around the
            // center.
            float xr = Mathf.Max(4f, b.extents.x - 4f);
            float zr = Mathf.Max(4f, b.extents.z - 4f);
            List<Template> tpls = Templates();
            for (int i = 0; i < count; i++)
            {
                // The product of two uniform draws leans toward 0; e.g. 0.5 × 0.5 = 0.25, so sizes
                // are mostly small.
                float r01 = rng.Next01() * rng.Next01(); // empurra para as placas menores
                float px = b.center.x + rng.Range(-xr, xr);
                float pz = b.center.z + rng.Range(-zr, zr);
                float pick = rng.Next01();
                float rot = rng.Next01() * 360f;
                // All draws for a candidate are taken before any rejection, so a rejected spot
                // never shifts the numbers of the candidates after it.
                int seed = (int)(rng.Next01() * 2147483647f);

                if (tpls.Count > 0)
                {
                    // template do jogo: o raio dele vezes a escala sorteada entre a mínima e a máxima
                    Template t = tpls[Mathf.Min(tpls.Count - 1, (int)(pick * tpls.Count))];
                    float scale = Mathf.Lerp(t.ScaleMin, t.ScaleMax, r01);
                    float radius = t.Radius * scale;
                    // Rejected candidates are skipped, not retried.
                    if (!GoodSpot(px, pz, radius, level)) continue;
                    if (TooClose(list, px, pz, radius)) continue;
                    list.Add(SpawnTemplate(wv, t, new Vector3(px, level, pz), rot, scale));
                }
                else
                {
                    // Generated floes range 2.2 to 7.5 m; sides are 6, 7 or 8 from pick, e.g. pick
                    // 0.5 → 6 + 1 = 7.
                    float radius = Mathf.Lerp(2.2f, 7.5f, r01);
                    int sides = 6 + (int)(pick * 3f);
                    if (!GoodSpot(px, pz, radius, level)) continue;
                    if (TooClose(list, px, pz, radius)) continue;
                    list.Add(MakeFloe(wv, new Vector3(px, level, pz), radius, sides, rot, seed));
                }
            }
            return list.Count;
        }

        /// <summary>
        /// Só gelo no mar: pula o Extremo Norte e a Cinzelândia pelo mapa do jogo.
        /// O centro e quatro pontos da borda ficam ≥1,5 m abaixo da água: nada de gelo virando ilha.
        /// </summary>
        private static bool GoodSpot(float x, float z, float r, float level)
        {
            // Excluded seas are rejected before any height sampling.
            if (IsExcludedSea(x, z)) return false;
            WorldGenerator g = WorldGenerator.instance;
            // Seabed must be at or below water level minus 1.5 m at the center and at four rim
            // points; e.g. level 30 needs heights ≤ 28.5.
            float need = level - 1.5f;
            if (g.GetHeight(x, z) > need) return false;
            for (int k = 0; k < 4; k++)
            {
                // Rim points at 0°, 90°, 180° and 270°, one radius out.
                float a = k * (Mathf.PI * 0.5f);
                if (g.GetHeight(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r) > need) return false;
            }
            return true;
        }

        /// <summary>Distância entre placas: a soma dos raios mais um metro, nada se sobrepõe.</summary>
        private static bool TooClose(List<GameObject> list, float x, float z, float r)
        {
            foreach (GameObject g in list)
            {
                if (g == null) continue;
                Floe f = g.GetComponent<Floe>();
                // Uses the stored Floe radius, or 4 m if the object has none; e.g. radii 3 and 5
                // need centers at least 9 m apart.
                float min = r + (f != null ? f.Radius : 4f) + 1f;
                var p = g.transform.position;
                // Horizontal distance only, compared squared.
                if ((p.x - x) * (p.x - x) + (p.z - z) * (p.z - z) < min * min) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- placa de gelo

        private static GameObject MakeFloe(WaterVolume wv, Vector3 pos, float radius, int sides, float rot, int seed)
        {
            var go = new GameObject("ValheimSeasons_IceFloe");
            // Parented to the volume keeping world position, then placed and yawed by rot.
            go.transform.SetParent(wv.transform, true);
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, rot, 0f));
            // Falls back to layer 0 when the named layer doesn't exist.
            int solid = LayerMask.NameToLayer("static_solid");
            go.layer = solid >= 0 ? solid : 0;

            Mesh mesh = BuildMesh(radius, sides, seed);

            // Kinematic and without gravity, so physics never pushes the floe; interpolation
            // smooths any movement set on it from code.
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true; rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            // placas pequenas entram na lista de colisores que os navios ignoram
            var mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = mesh;
            mc.convex = true;
            // Only floes below Floe.BergRadius are registered; larger ones still collide with
            // ships.
            if (radius < Floe.BergRadius) _colliders.Add(mc);

            // In headless mode the floe gets collision only, no renderer.
            if (!Plugin.Headless)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = IceMaterial();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
            }
            var floe = go.AddComponent<Floe>();
            // Offset 0 and true mark a generated floe; SpawnTemplate passes its template offset
            // and false.
            floe.Init(wv, radius, rb, 0f, true);

            return go;
        }

        // ---------------------------------------------------------------- templates do jogo

        private static string TemplatesKey()
        {
            // A null setting counts as "auto"; trimming and lowercasing keep case or spaces from
            // forcing a rebuild.
            return (SeasonClient.Rules.Mech.IceFloePrefabs ?? "auto").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Modelos de gelo do próprio jogo, lidos da vegetação da água. Sem eles a lista fica
        /// vazia e o gelo é gerado.
        /// Configuração IceFloePrefabs: "auto", "gerado", ou partes de nomes separadas por vírgula.
        /// </summary>
        private static List<Template> Templates()
        {
            string key = TemplatesKey();
            // Cached until the key changes; a change destroys the old template copies first.
            if (_templates != null && key == _templatesKey) return _templates;
            ClearTemplates();
            _templatesKey = key;
            _templates = new List<Template>();
            try
            {
                // These keys return the empty list, which Add treats as "build meshes".
                if (key == "gerado" || key == "generated" || key == "none") return _templates;
                // específico: prefabs cujo nome contém uma das palavras; "auto": vegetação ativa
                // do Extremo Norte que encaixa na água.
                List<string> only = key == "auto" || key.Length == 0 ? null : SeasonMechanics.ParseList(key);
                // The vegetation list is read by reflection; a missing field or null value leaves
                // the list empty.
                var field = AccessTools.Field(typeof(ZoneSystem), "m_vegetation");
                var list = field?.GetValue(ZoneSystem.instance) as IEnumerable;
                if (list == null) return _templates;
                // Each prefab name is considered once, even when several vegetation entries share
                // it.
                var seen = new HashSet<string>();
                int only_biome = (int)Heightmap.Biome.DeepNorth;
                foreach (object v in list)
                {
                    if (v == null) continue;
                    Traverse tv = Traverse.Create(v);
                    GameObject prefab = tv.Field("m_prefab").GetValue<GameObject>();
                    if (prefab == null || !seen.Add(prefab.name)) continue;
                    string name = prefab.name.ToLowerInvariant();
                    bool use;
                    if (only != null)
                    {
                        use = false;
                        foreach (string s in only) if (name.Contains(s)) { use = true; break; }
                    }
                    else
                    {
                        bool enabled = tv.Field("m_enable").GetValue<bool>();
                        int biome = Convert.ToInt32(tv.Field("m_biome").GetValue());
                        bool water = tv.Field("m_snapToWater").GetValue<bool>();
                        // In auto mode an entry must be enabled and snapped to water, with
                        // DeepNorth's bit set in its biome mask.
                        use = enabled && water && (biome & only_biome) != 0;
                    }
                    if (!use) continue;
                    Template t = BuildTemplate(prefab);
                    if (t == null) continue;
                    // Offset and scale range come from the same entry; min is kept ≥ 0.1 and max ≥
                    // min, e.g. 0 and 0 become 0.1 and 0.1.
                    t.Offset = tv.Field("m_groundOffset").GetValue<float>();
                    t.ScaleMin = Mathf.Max(0.1f, tv.Field("m_scaleMin").GetValue<float>());
                    t.ScaleMax = Mathf.Max(t.ScaleMin, tv.Field("m_scaleMax").GetValue<float>());
                    _templates.Add(t);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Não achei as placas de gelo do jogo: " + e.Message); }
            // After an exception, templates added before it are kept; with none, generated floes
            // are used.
            if (_templates.Count == 0)
                Plugin.Log.LogInfo($"Placas de gelo do jogo não encontradas (IceFloePrefabs = {key}): usando as geradas.");
            return _templates;
        }

        /// <summary>
        /// Destroys the template copies; floes already spawned from them are separate instances.
        /// </summary>
        private static void ClearTemplates()
        {
            if (_templates != null)
                foreach (Template t in _templates)
                    if (t.Go != null) UnityEngine.Object.Destroy(t.Go);
            _templates = null;
        }

        /// <summary>Cópia inativa do prefab do jogo (malhas e colisores, só o LOD mais detalhado), modelo de spawn.</summary>
        private static Template BuildTemplate(GameObject prefab)
        {
            // Created inactive once and kept across scene loads, so copies under it never show or
            // simulate.
            if (_templateRoot == null)
            {
                _templateRoot = new GameObject("ValheimSeasons_FloeTemplates");
                _templateRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_templateRoot);
            }
            // em prefab com LOD só entram os renderers do LOD0 (o mais detalhado).
            HashSet<Renderer> allowed = null;
            // The LOD search includes inactive children; with LODs, only LOD0 renderers may be
            // copied.
            LODGroup lod = prefab.GetComponentInChildren<LODGroup>(true);
            if (lod != null)
            {
                LOD[] lods = lod.GetLODs();
                if (lods.Length > 0)
                {
                    allowed = new HashSet<Renderer>();
                    foreach (Renderer r in lods[0].renderers) if (r != null) allowed.Add(r);
                }
            }
            var go = new GameObject("ValheimSeasons_IceFloe_" + prefab.name);
            go.transform.SetParent(_templateRoot.transform, false);
            go.layer = prefab.layer;
            int n = CopyParts(prefab.transform, go.transform, allowed);
            // No part copied means nothing visible or solid, so the copy is discarded and the
            // prefab skipped.
            if (n == 0) { UnityEngine.Object.Destroy(go); return null; }

            // raio = a maior meia-largura em x/z dos bounds do molde inteiro
            bool any = false;
            Bounds b = new Bounds();
            // Each part's bounds are mapped into the template's own local space before merging.
            Matrix4x4 to = go.transform.worldToLocalMatrix;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null) Encap(ref b, ref any, mf.sharedMesh.bounds, to * mf.transform.localToWorldMatrix);
            foreach (MeshCollider mc in go.GetComponentsInChildren<MeshCollider>(true))
                if (mc.sharedMesh != null) Encap(ref b, ref any, mc.sharedMesh.bounds, to * mc.transform.localToWorldMatrix);
            foreach (BoxCollider bc in go.GetComponentsInChildren<BoxCollider>(true))
                Encap(ref b, ref any, new Bounds(bc.center, bc.size), to * bc.transform.localToWorldMatrix);
            // The larger horizontal half-extent, at least 1 m, or 4 m if nothing was measured;
            // e.g. extents 3 × 0.5 × 6 give 6.
            float radius = any ? Mathf.Max(new[] { b.extents.x, b.extents.z, 1f }) : 4f;

            // The footprint radius is capped at 30 m.
            return new Template { Go = go, Name = prefab.name, Radius = Mathf.Min(radius, 30f) };
        }

        /// <summary>Encaixa no Bounds os oito cantos de um bounds local transformados por m.</summary>
        private static void Encap(ref Bounds bb, ref bool any, Bounds local, Matrix4x4 m)
        {
            // Corner i takes −e or +e per axis from bits 0, 1 and 2 of i, covering all eight
            // corners; the first point seeds the bounds so the origin is not included.
            var c = local.center; var e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                if (!any) { bb = new Bounds(p, Vector3.zero); any = true; }
                else bb.Encapsulate(p);
            }
        }

        /// <summary>Copia malhas visíveis ativas e colisores do prefab (árvore preservada, ramos vazios descartados).</summary>
        private static int CopyParts(Transform src, Transform dst, HashSet<Renderer> allowed)
        {
            // Returns the number of renderers and colliders copied in this subtree; callers
            // destroy a branch that returns zero.
            int count = 0;
            var dstGo = dst.gameObject;

            MeshFilter mf = src.GetComponent<MeshFilter>();
            MeshRenderer rr = src.GetComponent<MeshRenderer>();
            // Renderers are skipped in headless mode, when disabled, or when not in the allowed
            // LOD0 set.
            if (!Plugin.Headless && mf != null && mf.sharedMesh != null && rr != null && rr.enabled
                && (allowed == null || allowed.Contains(rr)))
            {
                dstGo.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var mr = dstGo.AddComponent<MeshRenderer>();
                mr.sharedMaterials = rr.sharedMaterials;
                mr.shadowCastingMode = rr.shadowCastingMode;
                mr.receiveShadows = rr.receiveShadows;
                count++;
            }

            foreach (Collider col in src.GetComponents<Collider>())
            {
                // Triggers and disabled colliders are skipped; collider types not listed below are
                // not copied or counted.
                if (col == null || col.isTrigger || !col.enabled) continue;
                switch (col)
                {
                    case MeshCollider mc:
                        if (mc.sharedMesh == null) break;
                        var nm = dstGo.AddComponent<MeshCollider>();
                        // Copied mesh colliders are made convex.
                        nm.sharedMesh = mc.sharedMesh; nm.convex = true; nm.sharedMaterial = mc.sharedMaterial;
                        count++;
                        break;
                    case BoxCollider bc:
                        var nb = dstGo.AddComponent<BoxCollider>();
                        nb.center = bc.center; nb.size = bc.size; nb.sharedMaterial = bc.sharedMaterial;
                        count++;
                        break;
                    case SphereCollider sc:
                        var ns = dstGo.AddComponent<SphereCollider>();
                        ns.center = sc.center; ns.radius = sc.radius; ns.sharedMaterial = sc.sharedMaterial;
                        count++;
                        break;
                    case CapsuleCollider cc:
                        var nc = dstGo.AddComponent<CapsuleCollider>();
                        nc.center = cc.center; nc.radius = cc.radius; nc.height = cc.height;
                        nc.direction = cc.direction; nc.sharedMaterial = cc.sharedMaterial;
                        count++;
                        break;
                }
            }

            foreach (Transform child in src)
            {
                // Inactive children are skipped; each kept child copies its local pose so the
                // hierarchy lines up.
                if (!child.gameObject.activeSelf) continue;
                var go = new GameObject(child.name);
                go.layer = child.gameObject.layer;
                go.transform.SetParent(dst, false);
                go.transform.localPosition = child.localPosition;
                go.transform.localRotation = child.localRotation;
                go.transform.localScale = child.localScale;
                int n = CopyParts(child, go.transform, allowed);
                if (n == 0) UnityEngine.Object.Destroy(go);
                count += n;
            }
            return count;
        }

        /// <summary>Instancia um template do jogo como placa de gelo (com a física igual à gerada).</summary>
        private static GameObject SpawnTemplate(WaterVolume wv, Template t, Vector3 pos, float rot, float scale)
        {
            // Instantiated under the volume at the given world pose, raised by the vegetation
            // ground offset.
            var go = UnityEngine.Object.Instantiate(t.Go, pos + Vector3.up * t.Offset,
                Quaternion.Euler(0f, rot, 0f), wv.transform);
            go.name = "ValheimSeasons_IceFloe";
            // compensa, por eixo, a escala do pai (a zona de água)
            var ws = wv.transform.lossyScale;
            go.transform.localScale = new Vector3(
                scale / Mathf.Max(0.0001f, Mathf.Abs(ws.x)),
                scale / Mathf.Max(0.0001f, Mathf.Abs(ws.y)),
                scale / Mathf.Max(0.0001f, Mathf.Abs(ws.z)));

            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true; rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // The whole floe's radius decides; all child colliders of a small floe go to the
            // ship-ignore list.
            if (t.Radius * scale < Floe.BergRadius)
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) _colliders.Add(c);

            var floe = go.AddComponent<Floe>();
            floe.Init(wv, t.Radius * scale, rb, t.Offset, false);
            // Activated last, after the Rigidbody and Floe are in place.
            go.SetActive(true);
            return go;
        }

        /// <summary>Prisma achatado de borda irregular: topo pouco acima da água, fundo afundado.</summary>
        private static Mesh BuildMesh(float radius, int sides, int seed)
        {
            // Each floe has its own seed, so its shape is reproducible.
            Rng rng = new Rng(seed);
            Vector3[] rim = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                // Each rim vertex gets an angle jittered by up to a quarter step and 78–100 % of
                // the radius; e.g. with 6 sides, i = 2 lies between 1.75 and 2.25 sixths of a
                // turn.
                float a = (i + rng.Range(-0.25f, 0.25f)) / sides * (Mathf.PI * 2f);
                float r = radius * rng.Range(0.78f, 1f);
                rim[i] = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            }
            // Top at the freeboard, bottom 0.65 m below water level.
            float ty = Freeboard, by = -0.65f;
            float tile = 0.125f; // a textura repete a cada 8 m
            // Random texture offset within one 8 m repeat, so neighbouring floes don't show the
            // same pattern.
            Vector2 off = new Vector2(rng.Next01() * 8f, rng.Next01() * 8f);
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            int c;

            // topo: plano, um pouco menor que o aro
            c = v.Count; v.Add(new Vector3(0f, ty, 0f)); uv.Add(off);
            for (int i = 0; i < sides; i++)
            {
                Vector3 p = rim[i] * 0.94f; p.y = ty; v.Add(p);
                uv.Add(new Vector2(p.x, p.z) * tile + off);
            }
            for (int i = 0; i < sides; i++)
            {
                // Fan from the center over the 94 % rim; the bottom fan below uses the opposite
                // winding so it faces the other way.
                tri.Add(c); tri.Add(c + 1 + (i + 1) % sides); tri.Add(c + 1 + i);
            }

            // paredes: do topo ao aro largo logo abaixo, e dele ao fundo mais estreito
            for (int i = 0; i < sides; i++)
            {
                // Upper band bevels from the 94 % top rim out to the full rim 0.12 m lower; the
                // next loop tapers from there to 90 % at the bottom.
                int j = (i + 1) % sides;
                Vector3 t0 = rim[i] * 0.94f, t1 = rim[j] * 0.94f; t0.y = t1.y = ty;
                Vector3 b0 = rim[i], b1 = rim[j]; b0.y = b1.y = ty - 0.12f;
                Quad(v, uv, tri, t0, t1, b1, b0, tile, off);
            }
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                Vector3 t0 = rim[i], t1 = rim[j]; t0.y = t1.y = ty - 0.12f;
                Vector3 b0 = rim[i] * 0.9f, b1 = rim[j] * 0.9f; b0.y = b1.y = by;
                Quad(v, uv, tri, t0, t1, b1, b0, tile, off);
            }

            // Bottom cap at 90 % of the rim, matching the lower wall edge.
            c = v.Count; v.Add(new Vector3(0f, by, 0f)); uv.Add(off);
            for (int i = 0; i < sides; i++)
            {
                Vector3 p = rim[i] * 0.9f; p.y = by; v.Add(p);
                uv.Add(new Vector2(p.x, p.z) * tile + off);
            }
            for (int i = 0; i < sides; i++)
            {
                tri.Add(c); tri.Add(c + 1 + i); tri.Add(c + 1 + (i + 1) % sides);
            }

            var mesh = new Mesh { name = "valheimseasons_floe" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            // Every wall quad owns its four vertices, so the computed normals keep edges between
            // faces sharp.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Appends one quad as triangles (a0, a1, b1) and (a0, b1, b0); u runs along the edge, v
        /// down the wall.
        /// </summary>
        private static void Quad(List<Vector3> v, List<Vector2> uv, List<int> tri,
            Vector3 a0, Vector3 a1, Vector3 b1, Vector3 b0, float s, Vector2 off)
        {
            int i = v.Count;
            v.Add(a0); v.Add(a1); v.Add(b1); v.Add(b0);
            // UV pelo comprimento da aresta e pela queda da parede
            float len = (a1 - a0).magnitude;
            // Vertical drop plus half the slanted distance; e.g. a 0.12 m step with 0.2 m between
            // a0 and b0 gives 0.22.
            float drop = Mathf.Abs(a0.y - b0.y) + (a0 - b0).magnitude * 0.5f;
            Vector2 u0 = off + new Vector2(a0.x, a0.z) * s;
            uv.Add(u0);
            uv.Add(u0 + new Vector2(len * s, 0f));
            uv.Add(u0 + new Vector2(len * s, -drop * s));
            uv.Add(u0 + new Vector2(0f, -drop * s));
            tri.Add(i); tri.Add(i + 1); tri.Add(i + 2); tri.Add(i); tri.Add(i + 2); tri.Add(i + 3);
        }

        // ---------------------------------------------------------------- navios

        internal static void OnShip(Ship ship)
        {
            // Registers a ship once, makes it ignore every small floe collider that exists now,
            // and adds one ShipIceBump if it has none.
            if (ship == null) return;
            if (!_ships.Contains(ship)) _ships.Add(ship);
            IgnoreShip(ship, _colliders);
            // componente de impacto no gelo, um por barco
            if (ship.GetComponent<ShipIceBump>() == null) ship.gameObject.AddComponent<ShipIceBump>();
        }

        private static void IgnoreShip(Ship ship, List<Collider> floes)
        {
            // Ship colliders include inactive children and skip triggers; each floe and ship
            // collider pair is ignored separately.
            if (ship == null || floes.Count == 0) return;
            Collider[] cols = ship.GetComponentsInChildren<Collider>(true);
            foreach (Collider f in floes)
            {
                if (f == null) continue;
                foreach (Collider c in cols)
                    if (c != null && !c.isTrigger) Physics.IgnoreCollision(c, f, true);
            }
        }

        // ---------------------------------------------------------------- onde não congela

        private static FieldInfo _surfaceField;
        private static MethodInfo _isAshlands;
        private static Func<float, float, bool> _isAshlandsFast; private static bool _reflected;

        private static void Reflect()
        {
            // Resolved once; missing members stay null and callers fall back.
            if (_reflected) return;
            _reflected = true;
            _surfaceField = AccessTools.Field(typeof(WaterVolume), "m_waterSurface");
            _isAshlands = AccessTools.Method(typeof(WorldGenerator), "IsAshlands", new[] { typeof(float), typeof(float) });
            // A fast delegate only for a static bool(float, float) method; anything else keeps the
            // Invoke path.
            if (_isAshlands != null && _isAshlands.IsStatic && _isAshlands.ReturnType == typeof(bool))
            {
                try { _isAshlandsFast = (Func<float, float, bool>)Delegate.CreateDelegate(typeof(Func<float, float, bool>), _isAshlands); }
                catch (Exception) { _isAshlandsFast = null; }
            }
        }

        /// <summary>Extremo Norte (GetBiome) ou Cinzelândia (IsAshlands por reflexão, senão pelo bioma).</summary>
        internal static bool IsExcludedSea(float x, float z)
        {
            // DeepNorth by biome first, then Ashlands by the fastest available path; any exception
            // counts as not excluded, so ice may be placed.
            Reflect();
            try
            {
                if (WorldGenerator.instance != null &&
                    WorldGenerator.instance.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.DeepNorth)
                    return true;
                if (_isAshlandsFast != null) return _isAshlandsFast(x, z);
                // Non-static methods are invoked on the WorldGenerator instance.
                if (_isAshlands != null) return (bool)_isAshlands.Invoke(_isAshlands.IsStatic ? null : WorldGenerator.instance, new object[] { x, z });
                return WorldGenerator.instance != null &&
                    WorldGenerator.instance.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.AshLands;
            }
            catch (Exception) { return false; }
        }

        private static int Hash(int x, int z)
        {
            // Mixes the two cell indices into one seed with wrapping multiplications and
            // xor-shifts; equal cells always give equal seeds.
            unchecked
            {
                int h = (x * 73856093) ^ (z * 19349663) ^ 795548221;
                h = (h ^ (h >> 13)) * 1540483477;
                return h ^ (h >> 15);
            }
        }

        // ---------------------------------------------------------------- material

        /// <summary>
        /// Material do jogo achado pelo nome em toda a app (Resources.FindObjectsOfTypeAll) e copiado;
        /// enquanto não existe, um material gerado, e a busca é refeita a cada 30 s.
        /// </summary>
        private static Material _iceMat; private static bool _iceIsFallback; private static bool _warnedIce;
        private static Texture2D _iceTex;

        /// <summary>
        /// Returns the cache unless it is the fallback and 30 s have passed since the last scan. A
        /// scan looks for a loaded material whose name equals the setting, copies it and keeps it;
        /// otherwise a generated material is built and reused.
        /// </summary>
        private static Material IceMaterial()
        {
            if (_iceMat != null)
            {
                // o cache do fallback é re-checado a cada 30 s (o material do jogo costuma
                // chegar depois, ao visitar o Deep North); achado o do jogo, fica.
                if (!_iceIsFallback || Time.time - _lastIceScan < 30f) return _iceMat;
            }
            _lastIceScan = Time.time;

            string want = (Plugin.IceMaterial.Value ?? "").Trim();
            // An empty setting means "ice"; "gerado" or "generated" skip the search and make the
            // generated material final.
            if (want.Length == 0) want = "ice";
            bool generated = want.Equals("gerado", StringComparison.OrdinalIgnoreCase) ||
                want.Equals("generated", StringComparison.OrdinalIgnoreCase);

            if (!generated)
            {
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    // Exact, case-sensitive name match after removing "(Instance)".
                    if (m == null || m.name.Replace("(Instance)", "").Trim() != want) continue;
                    _iceMat = new Material(m) { name = "valheimseasons_ice_" + want };
                    UnityEngine.Object.DontDestroyOnLoad(_iceMat);
                    _iceIsFallback = false;
                    Plugin.Log.LogInfo("Gelo usando o material do jogo: " + want + " (shader " + m.shader?.name + ")");
                    return _iceMat;
                }
                if (!_warnedIce)
                {
                    _warnedIce = true;
                    Plugin.Log.LogInfo("Material de gelo '" + want + "' ainda não carregado " +
                        "(o jogo carrega ao passar perto do Deep North). Usando o gelo gerado por enquanto.");
                }
                // Not found but a fallback exists: keep it and retry after another 30 s.
                if (_iceMat != null) return _iceMat;
            }

            Shader sh = null;
            // The first shader found in this order wins; if none is, loaded shaders are searched
            // for Custom/Piece.
            foreach (string s in new[] { "Custom/Piece", "Standard", "Legacy Shaders/Diffuse", "Sprites/Default" })
            {
                sh = Shader.Find(s);
                if (sh != null) break;
            }
            if (sh == null)
                foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                    if (s != null && s.name == "Custom/Piece") { sh = s; break; }
            // The texture is built once and reused by every generated material.
            _iceTex = _iceTex != null ? _iceTex : MakeIceTexture(512);
            // True only when a named game material was wanted, which keeps the rescans going; in
            // generated mode the cache is final.
            _iceIsFallback = !generated;
            _iceMat = new Material(sh) { name = "valheimseasons_ice", mainTexture = _iceTex };
            if (_iceMat.HasProperty("_Color")) _iceMat.SetColor("_Color", Color.white);
            if (_iceMat.HasProperty("_Glossiness")) _iceMat.SetFloat("_Glossiness", 0.75f);
            UnityEngine.Object.DontDestroyOnLoad(_iceMat);
            return _iceMat;
        }

        /// <summary>
        /// Forgets the material and warning so the next IceMaterial call searches again; existing
        /// floes are rebuilt to use it.
        /// </summary>
        internal static void ResetMaterial()
        {
            _iceMat = null;
            _iceIsFallback = false;
            _warnedIce = false;
            if (_frozen) { MeltAll(); FreezeAll(); }
        }

        /// <summary>Re-checado a cada vista (troca o gelo gerado pelo do jogo quando este carrega).</summary>
        internal static void RefreshMaterial(Renderer r)
        {
            // Only renderers still on the generated material are touched; the copied game material
            // has a different name, so once swapped they are left alone.
            if (r == null || r.sharedMaterial == null || r.sharedMaterial.name != "valheimseasons_ice") return;
            var mat = IceMaterial();
            if (r.sharedMaterial != mat) r.sharedMaterial = mat;
        }

        /// <summary>
        /// Per pixel, tileable noise blends a blue shadow into a light tint, frost brightens where
        /// a fine noise exceeds 0.55, and cracks appear where another noise is within 0.018 of 0.5;
        /// e.g. a distance of 0.009 gives crack strength 0.5.
        /// </summary>
        private static Texture2D MakeIceTexture(int size)
        {
            var pix = new Color32[size * size];
            Color shadow = new Color(0.62f, 0.76f, 0.88f), lit = new Color(0.9f, 0.95f, 1f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (float)x / size, v = (float)y / size;
                    float n = Tile(u, v, 4f, 4);
                    float cr = Mathf.Abs(Tile(u, v, 9f, 2) - 0.5f);
                    float crack = cr < 0.018f ? 1f - cr / 0.018f : 0f;
                    float frost = Tile(u, v, 24f, 2);
                    Color base_ = Color.Lerp(shadow, lit, Mathf.SmoothStep(0.25f, 0.8f, n));
                    base_ = Color.Lerp(base_, Color.white, Mathf.Clamp01((frost - 0.55f) * 2f) * 0.6f);
                    base_ = Color.Lerp(base_, new Color(0.97f, 0.99f, 1f), crack * 0.8f);
                    base_.a = 1f;
                    pix[y * size + x] = base_;
                }
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "valheimseasons_ice_tex" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.SetPixels32(pix);
            // Mipmaps are built here to match the mip-enabled texture and trilinear filtering.
            tex.Apply(true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return tex;
        }

        private static float Fbm(float x, float y, int oct)
        {
            // Octaves at ×2.03 frequency and half amplitude, divided by the summed amplitude; e.g.
            // 2 octaves weigh 0.5 and 0.25 over 0.75.
            float total = 0f, amp = 0.5f, max = 0f;
            for (int i = 0; i < oct; i++)
            {
                total += Noise.Perlin(x, y) * amp;
                max += amp;
                x *= 2.03f; y *= 2.03f; amp *= 0.5f;
            }
            return total / max;
        }

        /// <summary>Ruído que repete canto a canto (textura sem emenda).</summary>
        private static float Tile(float u, float v, float f, int oct)
        {
            // Blends samples shifted by one period, so the edges match; e.g. at u = 0 and at u = 1
            // the result uses the same Fbm(0, v·f).
            float a = Fbm(u * f, v * f, oct), b = Fbm((u - 1f) * f, v * f, oct);
            float c = Fbm(u * f, (v - 1f) * f, oct), d = Fbm((u - 1f) * f, (v - 1f) * f, oct);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        /// <summary>
        /// Inactive prefab copy plus placement data from its vegetation entry; Radius is the
        /// horizontal footprint at scale 1.
        /// </summary>
        private class Template
        {
            public GameObject Go;
            public string Name;
            public float Radius;
            public float Offset;
            public float ScaleMin = 1f;
            public float ScaleMax = 1f;
        }

        /// <summary>
        /// Small shift-xor generator held by value; a copy continues independently of the original.
        /// </summary>
        private struct Rng
        {
            private uint _s;
            /// <summary>
            /// The seed is mixed with a constant and forced non-zero, since a zero state would stay
            /// zero forever.
            /// </summary>
            public Rng(int seed) { _s = unchecked((uint)seed) ^ 0x9E3779B9u; if (_s == 0) _s = 1; }
            public float Next01()
            {
                _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5;
                // Low 24 bits over 2^24 give a float in [0, 1) that is exactly representable.
                return (_s & 0xFFFFFF) / 16777216f;
            }
            public float Range(float a, float b) { return a + (b - a) * Next01(); }
        }
    }
}
