/*
 * Shows the current season on the world's loaded materials and removes it again. Apply starts
 * ApplyRoutine, which scans all loaded materials under a per-frame time budget and gets seasonal
 * textures from SeasonPainter. It swaps main textures, moss textures and colors, and grass
 * terrain-color textures, storing each original in a backup dictionary and marking it in the pass
 * sets. FinishPass then reverts whatever this pass left unmarked, FixLeftovers repairs strays,
 * unused generated textures are released and terrain chunks are rebuilt. A generation counter
 * stops older coroutines at their next yield, and Restore, Sweep and RestoreMaterial undo swaps
 * from the backups or from originals cached by material name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValheimSeasons
{
    /// <summary>
    /// Troca visual por estação: cada material ganha a textura da estação, a original é guardada e
    /// volta quando a estação muda. Também recolore o musgo e o chão de grama. Tudo com backup e restauração.
    /// </summary>
    internal static class SeasonVisuals
    {
        // Materiais trocados de verdade (e em qual textura estão guardados) — a única conta que importa:
        // quando a estação volta ao original, cada um deles volta na mesma hora e pronto.
        private static readonly Dictionary<Material, Dictionary<string, Texture>> _texBackup = new Dictionary<Material, Dictionary<string, Texture>>();
        /// <summary>
        /// Original main texture per material whose main texture is swapped right now, already
        /// passed through SeasonPainter.SourceOf. An entry exists only while the swap is live:
        /// FinishPass, Restore and RestoreMaterial write the value back and drop it.
        /// </summary>
        private static readonly Dictionary<Material, Texture> _mainBackup = new Dictionary<Material, Texture>();
        /// <summary>
        /// Property ids are resolved once so the per-material loops avoid string lookups on the hot
        /// path.
        /// </summary>
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int MossTexId = Shader.PropertyToID("_MossTex");
        private static readonly int TerrainColorTexId = Shader.PropertyToID("_TerrainColorTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// The _Color each swapped material had before AssignMain forced it to white. It is filled
        /// from OriginalColor, so a second pass stores the same original rather than the white it
        /// set.
        /// </summary>
        private static readonly Dictionary<Material, Color> _colorBackup = new Dictionary<Material, Color>();
        // Cor visível do material por nome — o mesmo material (mesmo nome, imagem compartilhada) pode
        // existir de cores diferentes em prefabs distintos; esta captura da última vez que o original aparecia.
        private static readonly Dictionary<string, Color> _colorByName = new Dictionary<string, Color>();

        // Propriedades de cor do musgo que o shader pode ter.
        private static readonly string[] MossColorProps = { "_MossColor", "_MossColour", "_MossTint" };
        /// <summary>
        /// Original moss color per material and property, written only the first time SetMossColor
        /// sees that property. Later passes recolor from this value instead of from an already
        /// changed color.
        /// </summary>
        private static readonly Dictionary<Material, Dictionary<string, Color>> _propColorBackup = new Dictionary<Material, Dictionary<string, Color>>();
        /// <summary>
        /// Same moss originals keyed by Key(mat, prop), which outlive the per-material entries and
        /// let FixLeftovers and Sweep restore colors on materials that have no backup left.
        /// </summary>
        private static readonly Dictionary<string, Color> _propColorByName = new Dictionary<string, Color>();
        // Passe atual: o que foi trocado nesta passada; o resto volta ao original em FinishPass.
        private static readonly HashSet<Material> _passMain = new HashSet<Material>();
        private static readonly HashSet<Material> _passColor = new HashSet<Material>();
        private static readonly HashSet<Material> _passProp = new HashSet<Material>();
        /// <summary>
        /// Per material, the texture properties set through Backup in this pass; FinishPass reverts
        /// only the backed-up properties not listed here.
        /// </summary>
        private static readonly Dictionary<Material, HashSet<string>> _passTex = new Dictionary<Material, HashSet<string>>();

        // Texturas de musgo que nunca são trocadas.
        private static readonly HashSet<string> SkipMoss =
            new HashSet<string> { "Ash_d", "pillar_snow_d2" };

        /// <summary>
        /// Called from Backup, so any property backed up in this pass is kept by FinishPass even
        /// when its backup was made in an earlier pass.
        /// </summary>
        private static void MarkTex(Material mat, string prop)
        {
            HashSet<string> set;
            if (!_passTex.TryGetValue(mat, out set)) _passTex[mat] = set = new HashSet<string>();
            set.Add(prop);
        }

        /// <summary>
        /// Runs at the start of Apply, at the end of FinishPass and in Restore, so marks from an
        /// abandoned or finished pass never protect a material in the next one.
        /// </summary>
        private static void ClearPass()
        {
            _passMain.Clear(); _passColor.Clear(); _passProp.Clear(); _passTex.Clear();
        }

        // A textura ORIGINAL (a que o material usava antes da troca), não a pintada.
        private static Texture OriginalMain(Material mat)
        {
            // With no backup the material is not swapped, so its current texture is used. SourceOf
            // is applied to it the same way FixLeftovers and Sweep apply it to generated textures,
            // so a leftover generated texture still resolves to its source.
            if (!_mainBackup.TryGetValue(mat, out var t)) return SeasonPainter.SourceOf(mat.mainTexture);
            return t;
        }

        private static Texture OriginalTex(Material mat, string prop)
        {
            // Lookup order: the per-material backup first; then, for a snow tile, the original
            // cached by name, since the tile itself carries no source; otherwise SourceOf of the
            // current texture.
            if (_texBackup.TryGetValue(mat, out var props) && props.TryGetValue(prop, out var t)) return t;
            var cur = mat.GetTexture(prop);
            if (SeasonPainter.IsSnowTile(cur) && _origByName.TryGetValue(Key(mat, prop), out var byName))
                return byName;
            return SeasonPainter.SourceOf(cur);
        }

        private static Color OriginalColor(Material mat)
        {
            // Needed because AssignMain sets _Color to white. Reading the live color on a later
            // pass would give white instead of the original tint.
            return _colorBackup.TryGetValue(mat, out var c) ? c : mat.GetColor(ColorId);
        }

        private static void FinishPass()
        {
            // Each backup dictionary is walked in turn. An entry whose material was destroyed, or
            // was not marked in this pass, gets its original written back and is removed. Example:
            // a material painted last pass but skipped or left pending now returns to its original
            // texture. Removals go through the dead list because a dictionary cannot change while
            // it is enumerated.
            var dead = new List<Material>();
            foreach (var kv in _mainBackup)
            {
                // Unity's == treats a destroyed material as null, so such entries are dropped
                // without writing to them.
                if (kv.Key == null || !_passMain.Contains(kv.Key))
                {
                    if (kv.Key != null) kv.Key.mainTexture = kv.Value;
                    dead.Add(kv.Key);
                }
            }
            foreach (var k in dead) _mainBackup.Remove(k);
            dead.Clear();
            foreach (var kv in _colorBackup)
            {
                if (kv.Key == null || !_passColor.Contains(kv.Key))
                {
                    if (kv.Key != null) kv.Key.SetColor(ColorId, kv.Value);
                    dead.Add(kv.Key);
                }
            }
            foreach (var k in dead) _colorBackup.Remove(k);
            dead.Clear();
            foreach (var kv in _propColorBackup)
            {
                if (kv.Key == null || !_passProp.Contains(kv.Key))
                {
                    if (kv.Key != null)
                        foreach (var p in kv.Value) kv.Key.SetColor(p.Key, p.Value);
                    dead.Add(kv.Key);
                }
            }
            foreach (var k in dead) _propColorBackup.Remove(k);
            dead.Clear();
            // Texture backups are reverted per property: only properties marked in _passTex
            // survive, and a material leaves the dictionary once none of its properties remain.
            foreach (var kv in _texBackup)
            {
                if (kv.Key == null) { dead.Add(kv.Key); continue; }
                _passTex.TryGetValue(kv.Key, out var keep);
                // The keys are copied first because properties are removed from the same
                // dictionary inside the loop.
                foreach (var prop in new List<string>(kv.Value.Keys))
                {
                    if (keep != null && keep.Contains(prop)) continue;
                    kv.Key.SetTexture(prop, kv.Value[prop]);
                    kv.Value.Remove(prop);
                }
                if (kv.Value.Count == 0) dead.Add(kv.Key);
            }
            foreach (var k in dead) _texBackup.Remove(k);
            ClearPass();
        }

        // Recolore as propriedades de cor do musgo do material (sem trocar a textura).
        // A cor original é guardada para poder voltar.
        private static void SetMossColor(Material mat, System.Func<Color, Color> change)
        {
            // The material is marked even if it has none of the moss color properties, in which
            // case nothing is recorded or changed.
            _passProp.Add(mat);
            foreach (var prop in MossColorProps)
            {
                if (!mat.HasProperty(prop)) continue;
                if (!_propColorBackup.TryGetValue(mat, out var bag))
                    _propColorBackup[mat] = bag = new Dictionary<string, Color>();
                // The change is always applied to the saved original, so repeating it gives the
                // same color, e.g. GoldMoss on a second pass does not shift the already gold color
                // again.
                var baseColor = bag.TryGetValue(prop, out var saved) ? saved : mat.GetColor(prop);
                if (!bag.ContainsKey(prop))
                {
                    bag[prop] = baseColor;
                    _propColorByName[Key(mat, prop)] = baseColor;
                }
                mat.SetColor(prop, change(baseColor));
            }
        }

        /// <summary>
        /// The world counts as loaded only when the active scene's name is "main"; Apply and
        /// RefreshTerrain do nothing otherwise.
        /// </summary>
        internal static bool InWorld => SceneManager.GetActiveScene().name == "main";

        // Reaplica a estação exibida à força, mesmo sem mudança de estação ou fase.
        internal static void Refresh()
        {
            // Does nothing until an ApplyRoutine has set _applied. _force only bypasses the
            // unchanged-state check in Apply, and Apply clears it.
            if (!_applied) return;
            _force = true;
            Apply();
        }

        /// <summary>Grupo de troca de um material: chão, arbustos ou árvores.</summary>
        private enum Group { Ground, Bush, Tree }

        /// <summary>
        /// Grass, moss and rock surfaces form the ground group, bushes their own group, and every
        /// other kind, including unknown ones, counts as trees. Prefixed names such as "veg:" or
        /// "rock:" reach Classify unchanged.
        /// </summary>
        private static Group GroupOf(string paintName)
        {
            switch (SeasonPainter.Classify(paintName))
            {
                case SurfaceKind.Grass:
                case SurfaceKind.Moss:
                case SurfaceKind.Rock:
                    return Group.Ground;
                case SurfaceKind.Bush:
                    return Group.Bush;
                default:
                    return Group.Tree;
            }
        }

        /// <summary>Quanto desse grupo já trocou neste instante: 0 = ainda a estação atual, 1 = já a próxima,
        /// valor no meio = em transição.</summary>
        private static float MixOf(Group g, int stepIn, Season cur)
        {
            // Clamping keeps 1 <= grassStep <= bushStep <= steps, so bushes never switch before
            // the ground.
            float step = SeasonPhase.LaggedStep(stepIn, cur);
            if (step <= 0f) return 0f;
            int steps = SeasonPhase.Steps;
            int grassStep = Mathf.Clamp(SeasonClient.Rules.GrassStep, 1, steps);
            int bushStep = Mathf.Clamp(SeasonClient.Rules.BushStep, grassStep, steps);
            if (!Plugin.SmoothTransition.Value)
            {
                // Sem transição suave: chão troca na fase grassStep, arbustos na bushStep; árvores não trocam.
                switch (g)
                {
                    case Group.Ground: return step >= grassStep ? 1f : 0f;
                    case Group.Bush:   return step >= bushStep ? 1f : 0f;
                }
                return 0f;
            }
            switch (g)
            {
                case Group.Ground:
                    // Example with steps 4, grassStep 2, bushStep 4 and step 3: ground returns 1,
                    // bushes (3-2+1)/(4-2+1) = 0.67, and trees 3/(4+1) = 0.6. At step 1 the ground
                    // is already at 0.5.
                    return step >= grassStep ? 1f : step / grassStep;
                case Group.Bush:
                    return step >= bushStep ? 1f
                        : step < grassStep ? 0f
                        : (step - grassStep + 1f) / (bushStep - grassStep + 1f);
                default:
                    // Dividing by steps + 1 keeps trees below 1 for any step up to steps.
                    return Mathf.Clamp01(step / (steps + 1f));
            }
        }

        /// <summary>A estação que esse lote está mostrando agora: a de ontem até MixOf passar de 50%.</summary>
        private static Season SeasonOf(Group g, Season cur, Season next, int step)
        {
            // Continuing the MixOf example, trees at 0.6 already show the next season, while
            // bushes at step 2 (0.33) still show the current one.
            return MixOf(g, step, cur) < 0.5f ? cur : next;
        }

        /// <summary>
        /// Decides which seasons let the vegetation fallback in ApplyRoutine paint materials that
        /// are not in the painter's list.
        /// </summary>
        private static bool ColdVeg(Season s) => s == Season.Winter || s == Season.Fall || s == Season.Spring;

        // No inverno, com o chão já passando para a próxima estação.
        internal static bool GrassComing => _applied && _grassComing;

        internal static void Apply()
        {
            // Skipped on a headless instance, outside the world scene, when the client is inactive
            // or when PerfProbe.NoTextures is set.
            if (Plugin.Headless || !SeasonClient.Active || !InWorld || Plugin.Instance == null || PerfProbe.NoTextures) return;
            // Já aplicada e nada mudou (nem a estação nem a fase da dissolução) → não refaz.
            var curSeason = SeasonClient.Current;
            // Fase da dissolução a mostrar AGORA.
            int wanted = SeasonPhase.WantedVegStage;
            // No new pass starts when a running pass already targets this season and stage, or
            // when the last finished pass shows them, unless Refresh forced it.
            if (!_force && ((_applying && _applyingSeason == curSeason && _applyingStage == wanted)
                || (_applied && !_applying && _appliedSeason == curSeason && _appliedStage == wanted))) return;
            _force = false;
            // Raising _gen makes any running ApplyRoutine, and the FixLeftovers it awaits, stop at
            // its next generation check, so only the newest pass writes to materials.
            _gen++;
            ClearPass();
            _applying = true;
            _applyingSeason = curSeason;
            _applyingStage = wanted;
            // The routine keeps this value and compares it with _gen after each yield.
            int g = ++_gen;
            Plugin.Instance.StartCoroutine(ApplyRoutine(curSeason, wanted, g));
        }

        private static IEnumerator ApplyRoutine(Season curSeason, int stage, int gen)
        {
            // These are set as soon as the coroutine starts, so the unchanged check and Refresh
            // already see this season and stage while the scan is still running.
            _applied = true;
            _appliedSeason = curSeason;
            _appliedStage = stage;

            // Seasons cycle through four values, so the last one wraps to 0.
            Season next = (Season)(((int)curSeason + 1) % 4);
            // The season the ground group shows decides snow on rock moss and seasonal terrain
            // moss for the whole pass.
            Season groundSeason = SeasonOf(Group.Ground, curSeason, next, stage);
            // Frame budget in milliseconds, never below 1. lap measures the whole pass for the log
            // line, while sw measures the current frame's slice.
            float budget = Mathf.Max(1f, Plugin.FrameBudgetMs.Value);
            var lap = System.Diagnostics.Stopwatch.StartNew();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var seen = SeasonPainter.MaterialSet();
            var auto = SeasonPainter.AutoPatterns();
            bool dump = Plugin.DumpMaterials.Value;
            // The two flags exclude each other: snow needs ground in Winter and seasonal terrain
            // needs any other season.
            bool snowRocks = groundSeason == Season.Winter && Plugin.SnowOnRocks.Value;
            bool snowTerrain = groundSeason != Season.Winter && Plugin.SeasonalTerrain.Value;
            int swapped = 0, mossed = 0;

            // Protected names must be known before the scan, because protected materials are
            // skipped entirely.
            yield return ProtectedMaterials.Build(budget);
            if (gen != _gen) yield break;
            sw.Restart();

            var materials = Resources.FindObjectsOfTypeAll<Material>();
            var waiting = new List<Waiting>();
            foreach (var mat in materials)
            {
                // When a slice runs over budget, the painter gets up to 1.5 times the budget for
                // queued work, then the routine waits a frame and checks that it is still current.
                if (sw.Elapsed.TotalMilliseconds > budget)
                {
                    SeasonPainter.Pump(sw, budget * 1.5f);
                    yield return null;
                    if (gen != _gen) yield break;
                    sw.Restart();
                }
                if (mat == null) continue;
                // Runtime copies carry the "(Instance)" suffix, and stripping it lets them match
                // the same lists and name caches as their source material.
                string name = mat.name.Replace("(Instance)", "").Trim();
                if (ProtectedMaterials.Contains(name))
                {
                    if (dump) Plugin.Log.LogInfo($"[Protegido] {name} | shader={mat.shader?.name}");
                    continue;
                }
                if (dump && mat.HasProperty(MainTexId) && mat.mainTexture != null)
                    Plugin.Log.LogInfo($"[Dump] {name} | tex={mat.mainTexture.name} | shader={mat.shader?.name}");
                // A material is painted when its name is in the painter's material set, or when it
                // matches an automatic pattern and uses a vegetation shader.
                bool paint = seen.Contains(name)
                             || (SeasonPainter.MatchesAuto(name, auto) && SeasonPainter.IsVegetationShader(mat.shader));
                float vegMix = MixOf(GroupOf("veg:" + name), stage, curSeason);
                // Fallback for vegetation not on the list. The season tested is the current one
                // until the mix reaches 0.999, and a started transition also counts when the next
                // season is cold. Example: Summer to Fall at mix 0.3 fails the first test, but
                // passes the second because Fall is cold.
                bool vegetation = !paint && (ColdVeg(vegMix < 0.999f ? curSeason : next) || (vegMix > 0.001f && ColdVeg(next)))
                    && Plugin.AllVegetationColdSeasons.Value && SeasonPainter.IsVegetationShader(mat.shader)
                    && !SeasonPainter.IsExcludedBiomeName(name) && !SeasonPainter.IsNotNature(name);
                // Runs only when neither of the earlier rules picked the material.
                if (!paint && !vegetation && SeasonPainter.IsSwampTreeName(name) && SeasonPainter.IsRockShader(mat.shader))
                    paint = true; // árvores do pântano com shader de rocha também são pintadas
                // Rocha de Mistlands ganha musgo no outono e no inverno.
                bool cliff = !paint && !vegetation && Plugin.MistlandsCliffMoss.Value
                    && (groundSeason == Season.Fall || groundSeason == Season.Winter)
                    && SeasonPainter.IsMistlandsRockName(name) && SeasonPainter.IsRockShader(mat.shader);
                if ((paint || vegetation || cliff) && mat.HasProperty(MainTexId))
                {
                    var original = OriginalMain(mat);
                    bool hasColor = mat.HasProperty(ColorId);
                    var tint = hasColor ? OriginalColor(mat) : Color.white;
                    // Cada grupo na sua estação, com a mistura do seu próprio ritmo.
                    string paintName = cliff ? "rock:" + name : vegetation ? "veg:" + name : name;
                    var g = GroupOf(paintName);
                    float mix = MixOf(g, stage, curSeason);
                    // The season reported to AssignMain, which uses it for the grass terrain-color
                    // rules; it flips to next at a mix of 0.5.
                    var ss = mix >= 0.5f ? next : curSeason;
                    // Com a grama escondida no inverno, o chão em transição fica do lado sem inverno.
                    if (mix > 0.001f && Plugin.WinterHideGrass.Value && g == Group.Ground)
                    {
                        // Leaving Winter, the ground takes the next season as soon as any mix
                        // starts. Entering Winter, it keeps the current season for any mix above
                        // 0.001, even a full one.
                        if (curSeason == Season.Winter) ss = next;
                        else if (next == Season.Winter) ss = curSeason;
                    }
                    // Ready supplies the texture now. Pending queues the material until the
                    // request finishes. Any other status leaves it unmarked, so FinishPass reverts
                    // an earlier swap.
                    var st = SeasonPainter.RequestMix(paintName, original, curSeason, next, mix, tint, out var tex, out var req);
                    if (st == SeasonPainter.Status.Ready) { AssignMain(mat, original, tex, tint, hasColor, paintName, ss, dump); swapped++; }
                    else if (st == SeasonPainter.Status.Pending) waiting.Add(new Waiting { Mat = mat, Req = req, PaintName = paintName, Tint = tint, HasColor = hasColor, Original = original, Season = ss });
                }
                if (dump && mat.HasProperty(MossTexId))
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var pn in mat.GetTexturePropertyNames()) sb.Append(pn).Append(' ');
                    foreach (var cp in MossColorProps)
                        if (mat.HasProperty(cp)) sb.Append(cp).Append('=').Append(mat.GetColor(cp)).Append(' ');
                    Plugin.Log.LogInfo($"[Musgo] {name} | shader={mat.shader?.name} | {sb}");
                }
                // Backup runs before the snow tile is set, so the first backup of a material holds
                // its real moss texture. The moss colors then turn white with their original
                // alpha.
                if (snowRocks && mat.HasProperty(MossTexId))
                {
                    var moss = OriginalTex(mat, "_MossTex");
                    // OriginalTex resolves the real moss texture even when the material already
                    // shows snow, so the SkipMoss check tests the original name.
                    if (moss != null && !SkipMoss.Contains(moss.name))
                    {
                        Backup(mat, "_MossTex");
                        mat.SetTexture(MossTexId, SeasonPainter.SnowTile());
                        SetMossColor(mat, c => new Color(1f, 1f, 1f, c.a));
                        mossed++;
                    }
                }
                else if (snowTerrain && mat.HasProperty(MossTexId) && !SeasonPainter.IsExcludedBiomeName(name))
                {
                    var moss = OriginalTex(mat, "_MossTex");
                    if (moss != null && !SkipMoss.Contains(moss.name))
                    {
                        // In Fall the moss turns gold at once, before the texture is ready.
                        // AssignMoss repeats this, which gives the same result because
                        // SetMossColor works from the saved original.
                        if (groundSeason == Season.Fall)
                        {
                            SetMossColor(mat, GoldMoss);
                        }
                        var st = SeasonPainter.Request("moss", moss, groundSeason, Color.white, out var tex, out var req);
                        if (st == SeasonPainter.Status.Ready)
                        {
                            AssignMoss(mat, moss, tex, groundSeason);
                            mossed++;
                        }
                        else if (st == SeasonPainter.Status.Pending)
                            waiting.Add(new Waiting { Mat = mat, Req = req, Moss = true, Original = moss, Season = groundSeason });
                    }
                }
            }
            // Pending requests get up to 60 seconds of wall time. Each frame pumps the painter,
            // then walks the list backwards so RemoveAt does not skip entries.
            var spin = System.Diagnostics.Stopwatch.StartNew();
            while (waiting.Count > 0)
            {
                if (spin.Elapsed.TotalSeconds > 60)
                {
                    Plugin.Log.LogWarning($"{waiting.Count} textura(s) não ficaram prontas em 60s — seguindo sem elas.");
                    break;
                }
                SeasonPainter.Pump(sw, budget);
                for (int i = waiting.Count - 1; i >= 0; i--)
                {
                    var w = waiting[i];
                    if (w.Req.Done)
                    {
                        waiting.RemoveAt(i);
                        if (w.Mat == null) continue;
                        // Requests that finish in another state or without a result are dropped.
                        // Their material stays unmarked and FinishPass reverts any earlier swap on
                        // it; the same happens to requests still waiting when the 60 seconds run
                        // out.
                        if (w.Req.State != 7 || w.Req.Result == null) continue;
                        if (w.Moss) { AssignMoss(w.Mat, w.Original, w.Req.Result, w.Season); mossed++; }
                        else { AssignMain(w.Mat, w.Original, w.Req.Result, w.Tint, w.HasColor, w.PaintName, w.Season, dump); swapped++; }
                    }
                }
                if (waiting.Count == 0) break;
                yield return null;
                if (gen != _gen) yield break;
                sw.Restart();
            }
            // Runs only after every assignment of this pass has had its chance, so anything left
            // unmarked reverts.
            FinishPass();
            yield return FixLeftovers(groundSeason, budget, gen);
            if (gen != _gen) yield break;
            // Called after FixLeftovers, so textures it has just taken off materials are no longer
            // counted as in use.
            ReleaseOldTextures();
            _applying = false;
            // True only in Winter once the ground has started moving toward the next season.
            _grassComing = curSeason == Season.Winter && MixOf(Group.Ground, stage, curSeason) > 0f;
            // At stage 0 no transition detail is logged.
            string grass = stage == 0 ? "" : $" (indo pra {SeasonText.Name(next)}: grama {MixOf(Group.Ground, stage, curSeason):P0}, arbustos {MixOf(Group.Bush, stage, curSeason):P0}, árvores {MixOf(Group.Tree, stage, curSeason):P0})";
            Plugin.Log.LogInfo($"Mundo em {SeasonText.Name(curSeason)}{grass}: {swapped} material(is), {mossed} pedra(s) com musgo trocado ({lap.ElapsedMilliseconds}ms em segundo plano).");
            RefreshTerrain();
        }

        private static void AssignMain(Material mat, Texture original, Texture2D seasonal, Color tint, bool hasColor, string paintName, Season season, bool dump)
        {
            // The backup is rewritten each pass, but it is built from OriginalMain, so it keeps
            // holding the source texture, not an earlier seasonal one.
            _mainBackup[mat] = SeasonPainter.SourceOf(original);
            _passMain.Add(mat);
            CopySampler(SeasonPainter.SourceOf(original), seasonal);
            mat.mainTexture = seasonal;
            if (hasColor)
            {
                // tint comes from OriginalColor, so the stored value stays the original even
                // though the material's color is white from an earlier pass.
                _colorBackup[mat] = tint;
                _passColor.Add(mat);
                // Also cached by stripped name, so FixLeftovers and Sweep can put the color back
                // on materials without a backup.
                _colorByName[mat.name.Replace("(Instance)", "").Trim()] = tint;
                mat.SetColor(ColorId, new Color(1f, 1f, 1f, tint.a));
            }
            // Grama no inverno perde o _TerrainColorTex; no outono ganha a mistura com cor de palha.
            bool fallGrassColor = season == Season.Fall && Plugin.FallGrassColor.Value > 0.01f;
            // Applies only to grass materials with a terrain color texture. Winter removes that
            // texture, while Fall with FallGrassColor above 0.01 replaces it with FallGround built
            // from the original. Backup runs first so the original can return.
            if ((season == Season.Winter || fallGrassColor) && SeasonPainter.Classify(paintName) == SurfaceKind.Grass
                && mat.HasProperty(TerrainColorTexId))
            {
                Backup(mat, "_TerrainColorTex");
                mat.SetTexture(TerrainColorTexId, fallGrassColor ? FallGround(OriginalTex(mat, "_TerrainColorTex")) : null);
            }
            if (dump) Plugin.Log.LogInfo($"[Pintado] {mat.name} -> {seasonal.name}");
        }

        // Chão de outono: a textura original misturada com palha, em cache por textura e intensidade;
        // sem mistura, um tile liso cor de palha.
        private static readonly Dictionary<string, Texture2D> _fallMix = new Dictionary<string, Texture2D>();
        private static readonly Color32 Straw = new Color32(196, 156, 84, 255);

        private static Texture2D FallGround(Texture original)
        {
            // The blend is cached per texture instance and per FallGrassGreen formatted to two
            // decimals. Example: 0.5 gives the suffix "@0.50", and values that format alike share
            // one texture.
            float green = Plugin.FallGrassGreen.Value;
            if (green > 0.01f)
            {
                string key = (original ? original.name + original.GetInstanceID() : "none") + "@" + green.ToString("F2");
                if (_fallMix.TryGetValue(key, out var mix) && mix != null) return mix;
                var blended = SeasonPainter.FallGroundMix(original, Straw, green);
                if (blended != null) { _fallMix[key] = blended; return blended; }
            }
            // Used when FallGrassGreen is 0.01 or less or the blend returned null: a 2x2 straw
            // tile with repeat wrap, built once and kept across scene loads.
            if (_fallGround != null) return _fallGround;
            _fallGround = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "valheimseasons_fallground" };
            _fallGround.wrapMode = TextureWrapMode.Repeat;
            _fallGround.SetPixels32(new[] { Straw, Straw, Straw, Straw });
            _fallGround.Apply(false);
            Object.DontDestroyOnLoad(_fallGround);
            return _fallGround;
        }
        private static Texture2D _fallGround;

        /// <summary>Libera as texturas de chão de outono em cache.</summary>
        internal static void ClearFallGround()
        {
            // Only the cached blends are destroyed; the plain straw tile in _fallGround stays.
            foreach (var t in _fallMix.Values) if (t != null) Object.Destroy(t);
            _fallMix.Clear();
        }

        // Confere os materiais que ficaram com textura de outra estação e os volta ao original.
        private static IEnumerator FixLeftovers(Season groundSeason, float budget, int gen)
        {
            // A second full scan after FinishPass catches two cases. Snow moss outside Winter goes
            // back to its original texture and name-cached colors, and its moss backups are
            // forgotten. A generated main texture with no backup goes back to its source and
            // name-cached tint. This scan keeps to the frame budget but does not pump the painter.
            int fixedCount = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (sw.Elapsed.TotalMilliseconds > budget)
                {
                    yield return null;
                    if (gen != _gen) yield break;
                    sw.Restart();
                }
                if (mat == null) continue;
                if (mat.HasProperty(MossTexId) && groundSeason != Season.Winter && SeasonPainter.IsSnowTile(mat.GetTexture(MossTexId)))
                {
                    mat.SetTexture(MossTexId, OriginalTex(mat, "_MossTex"));
                    foreach (var prop in MossColorProps)
                        if (mat.HasProperty(prop) && _propColorByName.TryGetValue(Key(mat, prop), out var saved))
                            mat.SetColor(prop, saved);
                    if (_texBackup.TryGetValue(mat, out var props)) props.Remove("_MossTex");
                    _propColorBackup.Remove(mat);
                    fixedCount++;
                }
                if (mat.HasProperty(MainTexId))
                {
                    var main = mat.mainTexture;
                    if (SeasonPainter.IsGenerated(main) && !_mainBackup.ContainsKey(mat))
                    {
                        mat.mainTexture = SeasonPainter.SourceOf(main);
                        if (mat.HasProperty(ColorId) && _colorByName.TryGetValue(mat.name.Replace("(Instance)", "").Trim(), out var tint))
                            mat.SetColor(ColorId, tint);
                        fixedCount++;
                    }
                }
            }
            if (fixedCount > 0) Plugin.Log.LogInfo($"Verificação: {fixedCount} material(is) com textura de outra estação corrigido(s).");
        }

        // Libera as texturas geradas que nenhum material trocado usa mais.
        private static void ReleaseOldTextures()
        {
            // Collects the textures now shown on materials that still have backups;
            // SeasonPainter.ReleaseUnused gets this set and frees the other generated textures.
            var inUse = new HashSet<Texture>();
            foreach (var kv in _mainBackup)
                if (kv.Key != null && kv.Key.mainTexture != null) inUse.Add(kv.Key.mainTexture);
            foreach (var kv in _texBackup)
            {
                if (kv.Key == null) continue;
                foreach (var prop in kv.Value.Keys)
                {
                    var t = kv.Key.GetTexture(prop);
                    if (t != null) inUse.Add(t);
                }
            }
            SeasonPainter.ReleaseUnused(inUse);
        }

        // Guarda a textura original da propriedade; o original também fica pelo nome, para outras
        // instâncias do mesmo material.
        private static void Backup(Material mat, string prop)
        {
            // The property is marked on every call, but only the first call records a texture, so
            // later passes never overwrite the original. Snow tiles are kept out of the name
            // cache, so it only holds originals.
            MarkTex(mat, prop);
            if (!_texBackup.TryGetValue(mat, out var props)) _texBackup[mat] = props = new Dictionary<string, Texture>();
            if (props.ContainsKey(prop)) return;
            var t = mat.GetTexture(prop);
            props[prop] = t;
            if (t != null && !SeasonPainter.IsSnowTile(t)) _origByName[Key(mat, prop)] = t;
        }

        // Texturas originais por nome de material e propriedade.
        private static readonly Dictionary<string, Texture> _origByName = new Dictionary<string, Texture>();

        private static string Key(Material mat, string prop)
        {
            // Example: a material named "Moss_mat (Instance)" with "_MossTex" gives
            // "Moss_mat#_MossTex", so every instance copy shares one entry.
            return mat.name.Replace("(Instance)", "").Trim() + "#" + prop;
        }

        // Troca a textura de musgo pela da estação; no outono também deixa a cor dourada.
        private static void AssignMoss(Material mat, Texture moss, Texture2D seasonal, Season season)
        {
            // Backup runs before the texture changes, so the first backup of the material holds
            // the unchanged moss texture.
            Backup(mat, "_MossTex");
            CopySampler(SeasonPainter.SourceOf(moss), seasonal);
            mat.SetTexture(MossTexId, seasonal);
            if (season == Season.Fall) SetMossColor(mat, GoldMoss);
        }

        // Cor dourada do musgo no outono: saturação entre 0.6 e 0.8 e brilho mínimo de 0.55.
        private static Color GoldMoss(Color c)
        {
            // Example: a color with saturation 0.3 and brightness 0.4 becomes hue 0.12 at
            // saturation 0.6 and brightness 0.55, keeping its own alpha.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            var gold = Color.HSVToRGB(0.12f, Mathf.Clamp(s, 0.6f, 0.8f), Mathf.Max(v, 0.55f));
            gold.a = c.a;
            return gold;
        }

        // Copia o modo de amostragem da textura original para a da estação.
        private static void CopySampler(Texture from, Texture2D to)
        {
            // Copying the source's wrap, filter, anisotropy and mip bias lets the generated
            // texture tile and filter like the one it replaces.
            if (from == null || to == null) return;
            to.wrapMode = from.wrapMode;
            to.filterMode = from.filterMode;
            to.anisoLevel = from.anisoLevel;
            to.mipMapBias = from.mipMapBias;
        }

        // Volta todos os materiais ao original.
        internal static void Restore()
        {
            // Raising _gen first stops any running pass, so it cannot swap again after the backups
            // are written back below.
            _gen++;
            _applying = false;
            ClearPass();
            foreach (var kv in _mainBackup)
                if (kv.Key != null) kv.Key.mainTexture = kv.Value;
            foreach (var kv in _texBackup)
            {
                if (kv.Key == null) continue;
                foreach (var p in kv.Value) kv.Key.SetTexture(p.Key, p.Value);
            }
            foreach (var kv in _colorBackup)
                if (kv.Key != null) kv.Key.SetColor(ColorId, kv.Value);
            foreach (var kv in _propColorBackup)
            {
                if (kv.Key == null) continue;
                foreach (var p in kv.Value) kv.Key.SetColor(p.Key, p.Value);
            }
            // The name caches are kept on purpose, because Sweep needs them to restore materials
            // that had no backup.
            _propColorBackup.Clear();
            _mainBackup.Clear();
            _texBackup.Clear();
            _colorBackup.Clear();
            _applied = false;
            _grassComing = false;
            // Runs after the backups are cleared, so it only deals with materials still showing
            // generated or snow textures.
            Sweep();
        }

        // Varre todos os materiais e desfaz o que ainda tiver textura gerada ou neve sem backup.
        private static void Sweep()
        {
            // For main textures, a generated one is replaced by its source and the name-cached
            // tint. For moss, a generated or snow texture gets its name-cached colors back, then
            // its source or its name-cached original. A missing terrain color texture comes back
            // only if an original was cached by name.
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat == null) continue;
                if (mat.HasProperty(MainTexId))
                {
                    var main = mat.mainTexture;
                    if (SeasonPainter.IsGenerated(main))
                    {
                        mat.mainTexture = SeasonPainter.SourceOf(main);
                        if (mat.HasProperty(ColorId) && _colorByName.TryGetValue(mat.name.Replace("(Instance)", "").Trim(), out var tint))
                            mat.SetColor(ColorId, tint);
                    }
                }
                if (mat.HasProperty(MossTexId))
                {
                    var moss = mat.GetTexture(MossTexId);
                    if (SeasonPainter.IsGenerated(moss) || SeasonPainter.IsSnowTile(moss))
                    {
                        foreach (var prop in MossColorProps)
                            if (mat.HasProperty(prop) && _propColorByName.TryGetValue(Key(mat, prop), out var saved))
                                mat.SetColor(prop, saved);
                    }
                    if (SeasonPainter.IsGenerated(moss)) mat.SetTexture(MossTexId, SeasonPainter.SourceOf(moss));
                    else if (SeasonPainter.IsSnowTile(moss) && _origByName.TryGetValue(Key(mat, "_MossTex"), out var byName))
                        mat.SetTexture(MossTexId, byName);
                }
                if (mat.HasProperty(TerrainColorTexId) && mat.GetTexture(TerrainColorTexId) == null
                    && _origByName.TryGetValue(Key(mat, "_TerrainColorTex"), out var terrain))
                    mat.SetTexture(TerrainColorTexId, terrain);
            }
        }

        /// <summary>
        /// _force is a one-shot override set by Refresh. _applying stays true from Apply until the
        /// routine finishes. _gen is the pass generation that coroutines compare against.
        /// </summary>
        private static bool _force, _applying;
        private static Season _applyingSeason;
        private static int _gen, _applyingStage, _appliedStage;
        private static bool _grassComing;
        internal static bool IsApplied => _applied;

        /// <summary>
        /// Set when an ApplyRoutine starts and cleared by Restore; Refresh and GrassComing depend
        /// on it.
        /// </summary>
        private static bool _applied;
        private static Season _appliedSeason;

        internal static void RestoreMaterial(Material mat)
        {
            if (mat == null) return;
            // Without a backup, a generated texture left on the material still goes back to its
            // source.
            if (_mainBackup.TryGetValue(mat, out var m)) { mat.mainTexture = m; _mainBackup.Remove(mat); }
            else if (mat.HasProperty(MainTexId) && SeasonPainter.IsGenerated(mat.mainTexture)) mat.mainTexture = SeasonPainter.SourceOf(mat.mainTexture);
            if (_colorBackup.TryGetValue(mat, out var c)) { mat.SetColor(ColorId, c); _colorBackup.Remove(mat); }
            // A per-material backup covers every saved property, including moss and terrain color.
            // Without one, a generated or snow moss texture is undone by its source or name-cached
            // original.
            if (_texBackup.TryGetValue(mat, out var props))
            {
                foreach (var kv in props) mat.SetTexture(kv.Key, kv.Value);
                _texBackup.Remove(mat);
            }
            else if (mat.HasProperty(MossTexId))
            {
                var cur = mat.GetTexture(MossTexId);
                if (SeasonPainter.IsGenerated(cur)) mat.SetTexture(MossTexId, SeasonPainter.SourceOf(cur));
                else if (SeasonPainter.IsSnowTile(cur) && _origByName.TryGetValue(Key(mat, "_MossTex"), out var byName))
                    mat.SetTexture(MossTexId, byName);
            }
            if (_propColorBackup.TryGetValue(mat, out var bag))
            {
                foreach (var p in bag) mat.SetColor(p.Key, p.Value);
                _propColorBackup.Remove(mat);
            }
        }

        // Desliga: restaura tudo e libera as texturas geradas.
        internal static void Shutdown()
        {
            // Materials are restored before the painter releases its textures, so no material
            // still points at a freed texture.
            Restore();
            SeasonPainter.ReleaseAll();
        }

        /// <summary>
        /// Limpa o cache de cor de bioma e refaz os chunks de terreno carregados, do mais perto do
        /// jogador para o mais longe.
        /// </summary>
        internal static void RefreshTerrain()
        {
            // The biome color cache is cleared first so the rebuilt chunks pick up the new colors.
            // The incremented _terrainGen stops any earlier terrain pass.
            if (Plugin.Headless || !InWorld || Plugin.Instance == null) return;
            Heightmap_GetBiomeColor_Patch.Invalidate();
            Plugin.Instance.StartCoroutine(TerrainRoutine(++_terrainGen));
        }
        private static int _terrainGen;

        // As assinaturas do Heightmap variam por versão — bombear respeitando o que existe.
        private static MethodInfo _getAll, _poke, _regenerate, _resetGrass;
        private static FieldInfo _regenRequest;
        private static void Rebuild(Heightmap hm)
        {
            try
            {
                // Poke(0, false) is tried first and ends the call when it exists. Otherwise
                // m_regenRequest is set to 1, as an enum value or a converted number, and
                // Regenerate is invoked.
                _poke = _poke ?? AccessTools.Method(typeof(Heightmap), "Poke", new[] { typeof(int), typeof(bool) });
                if (_poke != null) { _poke.Invoke(hm, new object[] { 0, false }); return; }
                _regenRequest = _regenRequest ?? AccessTools.Field(typeof(Heightmap), "m_regenRequest");
                if (_regenRequest != null) _regenRequest.SetValue(hm,
                    _regenRequest.FieldType.IsEnum ? System.Enum.ToObject(_regenRequest.FieldType, 1) : System.Convert.ChangeType(1, _regenRequest.FieldType));
                // _regenerate is resolved by TerrainRoutine, which stops when it is missing before
                // any chunk reaches this method.
                _regenerate?.Invoke(hm, null);
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Não refez o chunk " + hm.name + ": " + e.Message); }
        }

        private static IEnumerator TerrainRoutine(int gen)
        {
            // Reflection lookups are cached in static fields and resolved only once.
            _getAll = _getAll ?? AccessTools.Method(typeof(Heightmap), "GetAllHeightmaps");
            _regenerate = _regenerate ?? AccessTools.Method(typeof(Heightmap), "Regenerate");
            if (_regenerate == null) yield break;
            var all = new List<Heightmap>();
            IEnumerable list = null;
            // A failing or missing GetAllHeightmaps falls back to a scene search.
            try { list = _getAll?.Invoke(null, null) as IEnumerable; } catch { }
            if (list == null) list = Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None);
            foreach (var o in list)
            {
                if (o is Heightmap h && h != null) all.Add(h);
            }
            var local = Player.m_localPlayer;
            if (local != null)
            {
                var pos = local.transform.position;
                // Sorting by squared distance to the local player rebuilds the nearest chunks
                // first. Without a player the order is left as found.
                all.Sort((a, b) => ((a.transform.position - pos).sqrMagnitude).CompareTo((b.transform.position - pos).sqrMagnitude));
            }

            float budget = Mathf.Max(1f, Plugin.FrameBudgetMs.Value);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var hm in all)
            {
                // A newer RefreshTerrain stops this loop before its next chunk and after each
                // yield.
                if (gen != _terrainGen) yield break;
                if (hm == null) continue;
                Rebuild(hm);
                if (sw.Elapsed.TotalMilliseconds > budget) { yield return null; if (gen != _terrainGen) yield break; sw.Restart(); }
            }

            // Derruba o clutter perto do jogador para ele ser refeito com as cores novas.
            if (gen != _terrainGen || local == null || ClutterSystem.instance == null) yield break;
            // Resets clutter within 300 units of the player through ClutterSystem.ResetGrass when
            // that method exists; errors are ignored.
            _resetGrass = _resetGrass ?? AccessTools.Method(typeof(ClutterSystem), "ResetGrass", new[] { typeof(Vector3), typeof(float) });
            try { _resetGrass?.Invoke(ClutterSystem.instance, new object[] { local.transform.position, 300f }); } catch { }
        }

        /// <summary>
        /// Everything needed to finish a swap once a pending request is done. Moss picks AssignMoss
        /// over AssignMain, and PaintName, Tint and HasColor are used only for main textures.
        /// </summary>
        private struct Waiting
        {
            public Material Mat;
            public SeasonPainter.PaintRequest Req;
            public bool Moss;
            public string PaintName;
            public Color Tint;
            public bool HasColor;
            public Texture Original;
            public Season Season;
        }
    }
}
