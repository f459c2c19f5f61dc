using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    // Classes dos materiais que a estação não troca, tirados da PREFAB: todo Piece (o jogador
    // erguer no mundo não muda o material da prefab), WearNTear, ItemDrop/Character/Ship/Door,
    // Container. Vegetação vanilla vai pela lista do ZoneSystem (colunas, rochas e troncos caídos,
    // que não são Destructible).
    internal static class ProtectedMaterials
    {
        /// <summary>
        /// Material names of Location scenery that stays original; cleared on Reset so each save
        /// rescans its own scene.
        /// </summary>
        private static readonly HashSet<string> _sceneNames = new HashSet<string>();
        /// <summary>
        /// Prefab catalogs are built once per session; null means Build has not finished the prefab
        /// pass yet.
        /// </summary>
        private static HashSet<string> _manMade;
        private static HashSet<string> _nature;

        // Materiais do StartTemple: seguem a estação.
        private static readonly HashSet<string> _seasonal = new HashSet<string>();
        // Materiais vanilla só de Montanha/Ashlands/Deep North: nunca recebem a cena de estação.
        private static HashSet<string> _noSeason;
        /// <summary>
        /// Scene materials from Locations standing in seasonless biomes; cleared on Reset along
        /// with _sceneNames.
        /// </summary>
        private static readonly HashSet<string> _noSeasonScene = new HashSet<string>();
        private static readonly int MossTexId = Shader.PropertyToID("_MossTex");

        // Os mesmos biomas sem estação de SeasonBiomes.Excluded.
        private const Heightmap.Biome ExcludedBiomes = Heightmap.Biome.Mountain
            | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth;

        /// <summary>
        /// Counts only protected names; nature and noSeason entries are not included.
        /// </summary>
        internal static int Count => (_manMade?.Count ?? 0) + _sceneNames.Count;

        /// <summary>
        /// Order matters: StartTemple materials always follow the season, even if also listed as
        /// seasonless, natural or man-made.
        /// </summary>
        internal static bool Contains(string name)
        {
            if (_seasonal.Contains(name)) return false;
            // Seasonless-biome materials win over the nature check, so vegetation found only in
            // Mountain/Ashlands/Deep North is protected.
            if (_noSeason != null && _noSeason.Contains(name) || _noSeasonScene.Contains(name)) return true;
            // Natural materials follow the season even when a man-made prefab or Location shares
            // them.
            if (_nature != null && _nature.Contains(name)) return false;
            return _manMade != null && _manMade.Contains(name) || _sceneNames.Contains(name);
        }

        /// <summary>
        /// Strips the "(Instance)" suffix Unity adds to material copies, so shared and instanced
        /// materials match by name.
        /// </summary>
        internal static string Clean(string n) => n.Replace("(Instance)", "").Trim();

        // Levanta os catálogos das prefabs uma vez por sessão, depois varre os Locations da cena,
        // cedendo o quadro sempre que passa do orçamento.
        internal static IEnumerator Build(float budgetMs)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The catalogs are assigned only after both loops end, so Contains sees either none or
            // all of them while this coroutine yields.
            if (_manMade == null && ZNetScene.instance != null)
            {
                var manMade = new HashSet<string>();
                var nature = new HashSet<string>();
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    // Nature is tested first: a prefab with both a Destructible and a Piece counts
                    // as nature, not man-made.
                    if (IsNaturePrefab(prefab)) AddAll(prefab, nature);
                    else if (IsManMade(prefab)) AddAll(prefab, manMade);
                    // Yields one frame once the budget is spent; e.g. with budgetMs 2 a pass over
                    // thousands of prefabs spreads across many frames.
                    if (sw.Elapsed.TotalMilliseconds > budgetMs) { yield return null; sw.Restart(); }
                }
                // Vegetação nos biomas COM estação não pode virar "nunca troca" só porque outro
                // prefab de bioma sem estação usa o mesmo material: se o prefab nasce num bioma
                // ativo, ela segue o ciclo e não vai pro catálogo noSeason.
                var inSeasonal = new HashSet<string>();
                var inExcluded = new HashSet<string>();
                foreach (var pair in WorldVegetationPrefabs())
                {
                    if (pair.Key == null) continue;
                    AddAll(pair.Key, nature);
                    // Excluded only when every biome bit is Mountain, AshLands or DeepNorth; None
                    // (0) counts as seasonal, as does Meadows|Mountain.
                    bool excluded = (pair.Value & ~ExcludedBiomes) == 0 && pair.Value != 0;
                    AddAll(pair.Key, excluded ? inExcluded : inSeasonal);
                    if (sw.Elapsed.TotalMilliseconds > budgetMs) { yield return null; sw.Restart(); }
                }
                // A material used by any vegetation in a seasonal biome is removed from the
                // seasonless set.
                inExcluded.ExceptWith(inSeasonal);
                _noSeason = inExcluded;
                _manMade = manMade;
                _nature = nature;
                Plugin.Log.LogInfo($"Materiais: {manMade.Count} de construção/itens protegidos, {nature.Count} naturais, "
                    + $"{_noSeason.Count} só de Montanha/Ashlands/Deep North (sem estação).");
            }
            // Locations da cena: StartTemple segue a estação, em bioma sem estação fica fora dela,
            // o resto vai pela cena. Varre sempre (cena renovada entre saves).
            foreach (var loc in Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
            {
                if (loc == null) continue;
                // Location materials are only ever added; names left over from an earlier scan
                // stay until Reset.
                if (FollowsSeasons(loc)) AddAll(loc.gameObject, _seasonal);
                else if (InExcludedBiome(loc.transform.position)) AddExcludedLocation(loc.gameObject, null);
                else AddLocation(loc.gameObject, null);
                if (sw.Elapsed.TotalMilliseconds > budgetMs) { yield return null; sw.Restart(); }
            }
        }

        internal static void Reset()
        {
            _sceneNames.Clear();
            _noSeasonScene.Clear();
        }

        // Location recém-spawnado: o material que entrou agora no catálogo volta ao original.
        internal static void OnLocationSpawned(Location loc)
        {
            // A headless server renders nothing, so it skips both the catalogs and the repaint.
            if (loc == null || Plugin.Headless) return;
            // StartTemple segue a estação: repinta só se ganhou material novo.
            if (FollowsSeasons(loc))
            {
                int before = _seasonal.Count;
                AddAll(loc.gameObject, _seasonal);
                // A full refresh only when the set grew, since a StartTemple usually brings
                // materials already known.
                if (_seasonal.Count != before) SeasonVisuals.Refresh();
            }
            else if (InExcludedBiome(loc.transform.position))
                AddExcludedLocation(loc.gameObject, m => SeasonVisuals.RestoreMaterial(m));
            else AddLocation(loc.gameObject, m => SeasonVisuals.RestoreMaterial(m));
        }

        private static bool InExcludedBiome(Vector3 p)
        {
            // Any exception from the world generator counts as a seasonal biome.
            try { return WorldGenerator.instance != null && SeasonBiomes.Excluded(WorldGenerator.instance.GetBiome(p)); }
            catch { return false; }
        }

        private static void AddExcludedLocation(GameObject root, System.Action<Material> onAdded)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped here and in AddAll, so particle materials never
                // enter a catalog.
                if (r == null || r is ParticleSystemRenderer) continue;
                foreach (var sm in r.sharedMaterials)
                {
                    if (sm == null) continue;
                    string n = Clean(sm.name);
                    // Vegetação natural fica de fora, a não ser que seja só de bioma sem estação.
                    if (_nature != null && _nature.Contains(n) && !(_noSeason != null && _noSeason.Contains(n))) continue;
                    // The callback runs only for names new to the set, so each material is
                    // restored once.
                    if (_noSeasonScene.Add(n)) onAdded?.Invoke(sm);
                }
            }
        }

        /// <summary>
        /// Matched by name, case-insensitive, anywhere in the Location's object name.
        /// </summary>
        private static bool FollowsSeasons(Location loc) =>
            loc.gameObject.name.ToLowerInvariant().Contains("starttemple");

        private static bool IsManMade(GameObject go) =>
               go.GetComponent<Piece>() != null
            || go.GetComponent<WearNTear>() != null
            || go.GetComponent<ItemDrop>() != null
            || go.GetComponent<Character>() != null
            || go.GetComponent<Ship>() != null
            || go.GetComponent<Door>() != null
            || go.GetComponent<Container>() != null;

        // Pai de toda a vegetação vanilla: árvore (TreeBase/TreeLog), pickable ou pé (Plant) e
        // rocha/minério Destructible. Destructible com WearNTear não conta como natural.
        private static bool IsNaturePrefab(GameObject go) =>
               go.GetComponent<TreeBase>() != null
            || go.GetComponent<TreeLog>() != null
            || go.GetComponent<Pickable>() != null
            || go.GetComponent<Plant>() != null
            || go.GetComponent<MineRock>() != null
            || go.GetComponent<MineRock5>() != null
            || (go.GetComponent<Destructible>() != null && go.GetComponent<WearNTear>() == null);

        private static void AddAll(GameObject root, HashSet<string> set)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                foreach (var sm in r.sharedMaterials)
                    if (sm != null) set.Add(Clean(sm.name));
            }
        }

        // Cena da Location: adiciona o que não é natural; folha, grama e afins ficam de fora.
        private static void AddLocation(GameObject root, System.Action<Material> onAdded)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that look natural are skipped whole, even their non-natural materials.
                if (r == null || r is ParticleSystemRenderer || IsNatureRenderer(r)) continue;
                foreach (var sm in r.sharedMaterials)
                {
                    if (sm == null) continue;
                    string n = Clean(sm.name);
                    if (_nature != null && _nature.Contains(n)) continue;
                    // Restores only on first sight of a name; later Locations that share it are
                    // already covered.
                    if (_sceneNames.Add(n)) onAdded?.Invoke(sm);
                }
            }
        }

        // Natural: shader de vegetação, material com musgo, ou pai pickable, árvore, tronco caído,
        // rocha/minério.
        private static bool IsNatureRenderer(Renderer r)
        {
            foreach (var sm in r.sharedMaterials)
            {
                if (sm == null) continue;
                if (SeasonPainter.IsVegetationShader(sm.shader)) return true;
                // A material with a moss texture property counts as natural, whatever its shader.
                if (sm.HasProperty(MossTexId)) return true;
            }
            var t = r.transform;
            return t.GetComponentInParent<Pickable>() != null || t.GetComponentInParent<TreeBase>() != null
                || t.GetComponentInParent<TreeLog>() != null || t.GetComponentInParent<MineRock>() != null
                || t.GetComponentInParent<MineRock5>() != null
                || (t.GetComponentInParent<Destructible>() != null && t.GetComponentInParent<WearNTear>() == null);
        }

        // Vegetação vanilla do ZoneSystem com o bioma em que nasce.
        private static List<KeyValuePair<GameObject, Heightmap.Biome>> WorldVegetationPrefabs()
        {
            var list = new List<KeyValuePair<GameObject, Heightmap.Biome>>();
            try
            {
                if (ZoneSystem.instance == null) return list;
                // Read by reflection; any failure logs a warning and returns what was gathered so
                // far, possibly empty.
                var field = AccessTools.Field(typeof(ZoneSystem), "m_vegetation");
                if (!(field?.GetValue(ZoneSystem.instance) is IEnumerable items)) return list;
                FieldInfo fPrefab = null, fBiome = null;
                foreach (var item in items)
                {
                    if (item == null) continue;
                    // The field lookups are cached from the first element, assuming every entry is
                    // of the same type.
                    fPrefab ??= AccessTools.Field(item.GetType(), "m_prefab");
                    fBiome ??= AccessTools.Field(item.GetType(), "m_biome");
                    if (fPrefab?.GetValue(item) is GameObject go)
                    {
                        // Without an m_biome field the biome is None, which Build treats as
                        // seasonal.
                        var biome = fBiome != null ? (Heightmap.Biome)fBiome.GetValue(item) : Heightmap.Biome.None;
                        list.Add(new KeyValuePair<GameObject, Heightmap.Biome>(go, biome));
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Não leu a vegetação do mundo: " + e.Message); }
            return list;
        }
    }

    // Location que nasce com a estação já aplicada entra nos catálogos na hora.
    [HarmonyPatch]
    internal static class Location_Awake_Patch
    {
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(Location), "Awake");

        /// <summary>
        /// Harmony skips this patch when Location has no Awake method.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(Location __instance)
        {
            // Only after the seasonal look is applied; before that Build scans the scene itself.
            if (SeasonVisuals.IsApplied) ProtectedMaterials.OnLocationSpawned(__instance);
        }
    }
}
