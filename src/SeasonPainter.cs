/*
 * Produces seasonal versions of vegetation, grass, rock and moss textures at runtime and hands
 * them to callers through a polling API. Request and RequestMix build a key from the source
 * texture, season, surface kind, tint and name flags, then return a finished texture, report a
 * skip, or queue a PaintRequest in _pending. Pump must run on the main thread because it reads and
 * creates textures. It moves each request through numbered states: disk cache load, GPU readback,
 * pixel work on a background task in Paint or MixPixels, mip building, and upload. Finished
 * textures go to _generated with a reverse link in _source, and failed or unchanged ones go to
 * _skip. ReleaseAll clears this shared state and bumps _epoch, so tasks still running discard
 * their output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace ValheimSeasons;

/// <summary>
/// Gera, em runtime, versões das texturas de vegetação pras estações.
///
/// Foto limpa de cada material é lida da GPU e é trabalhada em thread de fundo (Task.Run) pra não
/// travar o jogo; a textura de estação vai para um cache leve no disco (textura comprimida com mipmaps),
/// reaproveitado entre execuções.
/// </summary>
static class SeasonPainter
{
    /// <summary>
    /// Comma-separated material names, in the same format MaterialSet and AutoPatterns split and
    /// trim.
    /// </summary>
    internal const string DefaultMaterials =
        "Pine_tree, Pine_tree_small, Pine_tree_small_dead, PineTree_01, branch_particle, branch_dead_particle, " +
        "beech_leaf, beech_leaf_small, beech_bark, beech_particle, birch_leaf, birch_leaf_aut, birch_particle, oak_leaf, oak_particle, " +
        "swamptree1_branch, Shoot_Leaf_mat, shoot_leaf_particle, yggdrasil_branch_leafs, grasscross_forest, grasscross_heath, " +
        "grasscross_heath_flower, grasscross_meadows, grasscross_meadows_short, grasscross_mistlands_short, clutter_shrub, " +
        "clutter_waterlilies, mistlands_rockplants, ormbunke, ormbunke_yellow, vass, Bush01, Bush01_blueberry, Bush01_raspberry, " +
        "Bush02_en, Vines_Mat, cloudberry, shrub, shrub2_leafparticle, shrub_heath";

    /// <summary>
    /// One queued texture job, shared between the main thread and the task working on it. It
    /// carries the inputs copied by Request or RequestMix and the buffers produced along the way.
    /// Each buffer is dropped once the next stage no longer needs it: DiskBytes after FromCache,
    /// Src after painting, Out after upload, and Mips inside Upload.
    /// </summary>
    internal sealed class PaintRequest
    {
        /// <summary>
        /// Key indexes _pending, _generated and _skip. CachePath and SkipPath are only set by
        /// Request, so mix requests never read or write cache files.
        /// </summary>
        public string Key, CachePath, SkipPath, MatName, TexName;
        public Texture Original;
        public Season Season;
        public SurfaceKind Kind;
        public Color Tint;
        /// <summary>
        /// Painting flags taken from the material name, and for BerryBush also from the texture
        /// name. Paint copies them into static fields that its helper methods read.
        /// </summary>
        public bool SwampMat, PlainsMat, NamedBush, GenericVeg, BerryBush;
        /// <summary>
        /// For mixes, HideA or HideB make that side fully transparent. KeyA and KeyB name a side
        /// that is still pending and are cleared by Resolve. TexA and TexB hold a finished side, or
        /// stay null so the tinted original is used instead.
        /// </summary>
        public bool Mix, HideA, HideB;
        public Season SeasonB;
        public float MixT;
        public string KeyA, KeyB;
        public Texture2D TexA, TexB;
        /// <summary>
        /// Progress code, volatile because background tasks write it and Pump reads it. 0 means a
        /// cache file exists, 1 reading it, 6 bytes read, 2 needs GPU readback, 3 task running, 4
        /// pixels ready to upload, 5 nothing worth changing, 7 finished, 8 failed, 10 mix waiting
        /// for both sides.
        /// </summary>
        public volatile int State;
        public byte[] DiskBytes;
        /// <summary>
        /// Src holds the read-back source, Out the painted or mixed pixels, and Mips the prebuilt
        /// chain whose first level is Out. W and H give the size of all three.
        /// </summary>
        public Color32[] Src, Out;
        public Color32[][] Mips;
        public int W, H;
        public Texture2D Result;
        /// <summary>
        /// Terminal states: 7 finished, 5 no visible change, 8 failed. Pump removes a request from
        /// _pending as soon as this turns true.
        /// </summary>
        public bool Done { get { return State == 7 || State == 5 || State == 8; } }
    }

    /// <summary>
    /// Part of SettingsHash, so changing it gives every cache file a new name and old files are
    /// simply no longer found.
    /// </summary>
    private const int AlgorithmVersion = 47;
    private static readonly object _mixGridLock = new object();
    /// <summary>
    /// Rank-normalised noise, built once by MixGrid and then only read by mix tasks.
    /// </summary>
    private static float[] _mixGrid;
    private const int MixGridSize = 64;
    private static readonly Dictionary<string, Texture2D> _generated = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Reverse map from each generated texture to the texture it was painted from. SourceOf and
    /// IsGenerated depend on it.
    /// </summary>
    private static readonly Dictionary<Texture, Texture> _source =
        new Dictionary<Texture, Texture>();
    /// <summary>
    /// Keys known to produce no texture this session. Filled by Pump and by .skip markers on disk;
    /// emptied by ReleaseAll and ReleaseUnused.
    /// </summary>
    private static readonly HashSet<string> _skip = new HashSet<string>();
    /// <summary>
    /// Requests still in progress. Only Request, RequestMix and Pump read or write it; background
    /// tasks only update the PaintRequest they were handed.
    /// </summary>
    private static readonly Dictionary<string, PaintRequest> _pending = new Dictionary<string, PaintRequest>();
    /// <summary>
    /// Serialises Paint, which stores per-request flags in the static fields below before calling
    /// helpers that read them.
    /// </summary>
    private static readonly object _paintLock = new object();
    private static Texture2D _snowTile;
    /// <summary>
    /// Incremented by ReleaseAll. Tasks compare it with the value Pump captured when they were
    /// started and mark themselves failed if it changed.
    /// </summary>
    private static int _epoch;
    /// <summary>
    /// Written first in every cache file and checked by FromCache. A file starting with any other
    /// value is rejected.
    /// </summary>
    private const int CacheMagic = 0x31435347;

    // ---------- API pública ----------

    private static bool _swampTex, _swampMaterial, _plainsMaterial, _namedBush, _berryBush, _genericVeg;

    /// <summary>
    /// True only for winter grass while WinterHideGrass is on, when the lowered name contains one
    /// of SpringClutter.Plants and no excluded-biome word. RequestMix uses it to fade such grass to
    /// transparent rather than skip it.
    /// </summary>
    private static bool Hidden(Season s, SurfaceKind k, string matName)
    {
        if (s != Season.Winter || k != SurfaceKind.Grass || !Plugin.WinterHideGrass.Value) return false;
        string low = matName.ToLowerInvariant();
        if (IsExcludedBiomeName(low)) return false;
        foreach (string t in SpringClutter.Plants) if (low.Contains(t)) return true;
        return false;
    }

    /// <summary>Textura misturada entre as estações a e b na proporção t. t &lt;= 0 resolve como estação a,
    /// t &gt;= 1 como estação b.</summary>
    internal static Status RequestMix(string materialName, Texture original,
        Season a, Season b, float t, Color tint,
        out Texture2D tex, out PaintRequest req)
    {
        tex = null; req = null;
        // Near-zero t is just season a, so the plain single-season request and its cache are
        // reused.
        if (t <= 0.001f) return Request(materialName, original, a, tint, out tex, out req);
        SurfaceKind kind = Classify(materialName);
        // Near-one t is season b, except when b hides the material. In that case the code goes on
        // to build a mix whose b side has alpha 0, so the texture fades out instead of returning
        // Skip.
        if (t >= 0.999f && !Hidden(b, kind, materialName)) return Request(materialName, original, b, tint, out tex, out req);
        t = Mathf.Min(t, 1f);
        original = SourceOf(original);
        if (original == null || original.width < 4 || original.height < 4) return Status.Skip;
        string tp = ColorUtility.ToHtmlStringRGB(tint);
        // t is rounded to whole percent in the key. For example, 0.496 and 0.504 both give "@50"
        // and share one texture, which caps each season pair at about 99 distinct mixes per
        // texture.
        string key = original.name + "@mix" + a + ">" + b + "@" + Mathf.RoundToInt(t * 100f) + "@" + kind + "@" + tp + NameTag(materialName);
        Texture2D mem;
        if (_generated.TryGetValue(key, out mem) && mem != null) { tex = mem; return Status.Ready; }
        if (_skip.Contains(key)) return Status.Skip;
        if (_pending.TryGetValue(key, out req)) return Status.Pending;
        req = new PaintRequest
        {
            Key = key, MatName = materialName, TexName = original.name, Original = original,
            Season = a, SeasonB = b, MixT = t, Kind = kind, Tint = tint, Mix = true,
            State = 10, HideA = Hidden(a, kind, materialName), HideB = Hidden(b, kind, materialName)
        };
        // Each visible side queues or fetches its own single-season texture. Hidden sides need
        // none, because their pixels are copied from the other side with alpha 0.
        if (!req.HideA) Side(materialName, original, a, tint, out req.TexA, out req.KeyA);
        if (!req.HideB) Side(materialName, original, b, tint, out req.TexB, out req.KeyB);
        // The mix starts in state 10 and waits in Pump until Resolve reports both sides settled.
        _pending[key] = req;
        return Status.Pending;
    }

    /// <summary>
    /// Ready leaves tex set and key null. Pending keeps the side's key so Resolve can pick up the
    /// result later. Skip leaves both null, and MixPixels then uses the original texture with the
    /// tint applied.
    /// </summary>
    private static void Side(string matName, Texture original, Season s, Color tint,
        out Texture2D tex, out string key)
    {
        key = null;
        PaintRequest r;
        if (Request(matName, original, s, tint, out tex, out r) == Status.Pending) key = r.Key;
    }

    /// <summary>Mistura as duas estações em thread de fundo quando os dois lados estiverem prontos.</summary>
    private static void PumpMix(PaintRequest r, int epoch)
    {
        if (r.State != 10) return;
        // Either side still pending makes this call return, and the mix stays in state 10 until a
        // later Pump call.
        if (!Resolve(ref r.KeyA, ref r.TexA) || !Resolve(ref r.KeyB, ref r.TexB)) return;
        if (r.TexA == null && r.TexB == null && !r.HideA && !r.HideB) { r.State = 5; return; } // nenhuma das versões é pintável
        Color32[] pa, pb;
        int wa, ha, wb, hb;
        try
        {
            // Rock textures may be read back at up to 2048 on the longer side even if
            // MaxTextureSize is smaller. ReadBack never enlarges, so small textures keep their
            // size.
            int mx = r.Kind == SurfaceKind.Rock ? Mathf.Max(2048, Plugin.MaxTextureSize.Value) : Plugin.MaxTextureSize.Value;
            // A side without a generated texture reads the original, so a finished side is blended
            // against the unpainted source.
            pa = ReadBack(r.TexA != null ? r.TexA : r.Original, mx, out wa, out ha);
            pb = ReadBack(r.TexB != null ? r.TexB : r.Original, mx, out wb, out hb);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Falha lendo " + r.TexName + " pra mistura: " + e.Message); r.State = 8; return; }
        // Output size follows side A, and MixPixels resamples B to it. State 3 is set before the
        // task starts so later Pump calls ignore this request while it runs.
        r.W = wa; r.H = ha; r.State = 3;
        // Painted sides already have the tint multiplied in by Paint. Sides that fall back to the
        // original do not, so MixPixels multiplies the tint into those pixels.
        bool tintA = r.TexA == null, tintB = r.TexB == null;
        Task.Run(() =>
        {
            try
            {
                var res = MixPixels(pa, wa, ha, pb, wb, hb, r, tintA, tintB);
                // A ReleaseAll since this mix started means its result belongs to cleared state
                // and is thrown away.
                if (epoch != _epoch) { r.State = 8; return; }
                // If mip building fails, Mips stays null and Upload falls back to engine-generated
                // mips plus PreserveCoverage.
                try { r.Mips = BuildMips(res, r.W, r.H, 0.5f); } catch { r.Mips = null; }
                r.Out = res; r.State = 4;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Falha misturando " + r.TexName + ": " + e.Message); r.State = 8; }
        });
    }

    /// <summary>Resolve um lado da mistura: false enquanto o pedido desse lado ainda estiver pendente.</summary>
    private static bool Resolve(ref string key, ref Texture2D tex)
    {
        // A null key means this side was settled already: ready at request time, skipped, hidden,
        // or resolved on an earlier call.
        if (key == null) return true;
        PaintRequest r;
        // If the key is no longer in _pending, r comes back null, so the side finished on an
        // earlier Pump and is looked up in _generated below.
        if (_pending.TryGetValue(key, out r) && !r.Done) return false;
        // A side that ended as skipped or failed sets no texture. The mix then uses the original
        // for that side.
        if (r != null && r.State == 7 && r.Result != null) tex = r.Result;
        else if (_generated.TryGetValue(key, out var hidden) && hidden != null) tex = hidden;
        key = null;
        return true;
    }

    private static Color32[] MixPixels(Color32[] pa, int wa, int ha, Color32[] pb, int wb, int hb,
        PaintRequest r, bool tintA, bool tintB)
    {
        // Each pixel gets a threshold, keep, in roughly 0..1 from the shared noise grid. As t
        // rises, pixels whose keep is below t switch from a to b first, so the change spreads in
        // patches rather than as a uniform crossfade.
        float[] grid = MixGrid();
        int h0 = StableHash(r.TexName);
        // The low two bytes of the texture hash pick a grid offset. This way different textures
        // sample different parts of the same tileable noise.
        float ou = (h0 & 255) / 255f * MixGridSize, ov = ((h0 >> 8) & 255) / 255f * MixGridSize;
        // Across the texture width the sample covers two grid tiles, or one tile for rock and
        // moss, whose patches are therefore twice as large.
        float step = r.Kind == SurfaceKind.Rock || r.Kind == SurfaceKind.Moss ? 0.5f : 1f;
        // The factor 1.3 leaves room for the 0.3 soft edge. At MixT 1, t is 1.3 and (1.3 - keep) /
        // 0.3 is at least 1 for every keep up to 1, so all pixels are fully b. At MixT 0 every
        // pixel stays a.
        float t = r.MixT * 1.3f;
        Color tint = r.Tint;
        Color32[] res = new Color32[wa * ha];
        for (int y = 0; y < ha; y++)
        {
            // Nearest-neighbour row mapping for side B when its size differs, clamped to B's last
            // row.
            int yb = hb == ha ? y : Math.Min(hb - 1, y * hb / ha);
            for (int x = 0; x < wa; x++)
            {
                int ia = y * wa + x;
                int xb = wb == wa ? x : Math.Min(wb - 1, x * wb / wa);
                Color32 ca = pa[ia], cb = pb[yb * wb + xb];
                if (tintA) ca = Tinted(ca, tint);
                if (tintB) cb = Tinted(cb, tint);
                // A hidden side takes the other side's colour with alpha 0, so the lerp below only
                // changes alpha and the visible colour never shifts toward black.
                if (r.HideA) { ca = cb; ca.a = 0; }
                if (r.HideB) { cb = ca; cb.a = 0; }
                float keep = Sample(grid, ou + x * step * MixGridSize / wa * 2f, ov + y * step * MixGridSize / ha * 2f);
                // Integer bit mixing of x, y and the texture hash gives a per-pixel value that is
                // the same on every run.
                uint hv = (uint)(x * 73856093) ^ (uint)(y * 19349663) ^ (uint)h0; hv ^= hv >> 13; hv *= 0x5bd1e995U; hv ^= hv >> 15;
                // 12% per-pixel jitter roughens the patch edges so the boundary is not a smooth
                // contour.
                keep = keep * 0.88f + (hv & 1023u) / 1023f * 0.12f;
                // Smoothstep over a 0.3 window. With MixT 0.5, t is 0.65: a pixel with keep 0.5
                // gets q 0.5 (half blend), keep 0.35 gets q 1 (fully b), and keep 0.65 gets q 0
                // (still a).
                float q = Mathf.Clamp01((t - keep) / 0.3f); q = q * q * (3 - 2 * q);
                res[ia] = Color32.Lerp(ca, cb, q);
            }
        }
        return res;
    }

    private static Color32 Tinted(Color32 c, Color tint)
    {
        // Byte channels are multiplied by float tint factors and clamped to 0..255. Alpha is kept.
        return new Color32((byte)Mathf.Clamp(c.r * tint.r, 0, 255), (byte)Mathf.Clamp(c.g * tint.g, 0, 255),
            (byte)Mathf.Clamp(c.b * tint.b, 0, 255), c.a);
    }

    /// <summary>
    /// Built once on first use. The check outside the lock keeps later calls lock-free, and the
    /// check inside it stops two tasks from both building the grid.
    /// </summary>
    private static float[] MixGrid()
    {
        if (_mixGrid != null) return _mixGrid;
        lock (_mixGridLock)
        {
            if (_mixGrid != null) return _mixGrid;
            int n = MixGridSize;
            float[] raw = new float[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    raw[j * n + i] = TileableFbm(i / (float)n, j / (float)n, 6f, 3);
            // ranking dos valores: distribuição uniforme entre 0 e 1
            int[] idx = new int[raw.Length];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            // Sorts a copy of the values and carries the indices along, so idx lists grid cells
            // from lowest to highest noise.
            Array.Sort(raw.Clone() as float[], idx);
            float[] rank = new float[raw.Length];
            // Each cell's value becomes its rank over (count - 1). The 4096 cells then span 0..1
            // evenly, so a threshold t switches about a fraction t of them regardless of how the
            // noise values cluster.
            for (int i = 0; i < idx.Length; i++) rank[idx[i]] = i / (float)(idx.Length - 1);
            _mixGrid = rank;
            return _mixGrid;
        }
    }

    /// <summary>
    /// Bilinear sample with wraparound in both axes. For example, x = -0.5 gives x0 = 63 and x1 = 0
    /// with fx = 0.5.
    /// </summary>
    private static float Sample(float[] g, float x, float y)
    {
        int n = MixGridSize, x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        float fx = x - x0, fy = y - y0;
        // Double modulo maps negative cell indices into 0..n-1, which a single % would leave
        // negative.
        x0 = ((x0 % n) + n) % n; y0 = ((y0 % n) + n) % n;
        int x1 = (x0 + 1) % n, y1 = (y0 + 1) % n;
        float a = g[y0 * n + x0], b = g[y0 * n + x1], c = g[y1 * n + x0], d = g[y1 * n + x1];
        // First interpolates along x in both rows, then between the two rows along y.
        return (a + (b - a) * fx) + ((c + (d - c) * fx) - (a + (b - a) * fx)) * fy;
    }

    // ---------- estado do mod ----------
    private static string RootFolder { get { return Path.Combine(Paths.ConfigPath, "ValheimSeasons"); } }
    private static string CacheFolder { get { return Path.Combine(RootFolder, "cache"); } }

    internal static bool IsRockShader(Shader sh)
    {
        if (sh == null) return false;
        string sn = sh.name.ToLowerInvariant();
        // Null gives false. Otherwise any shader name without one of these substrings counts as a
        // rock shader, so unknown shaders fall on the rock side.
        return sn.Contains("veg") || sn.Contains("grass") || sn.Contains("piece") || sn.Contains("creature") || sn.Contains("player") || sn.Contains("particle") || sn.Contains("ui") || sn.Contains("water") || sn.Contains("skin") || sn.Contains("sprite") ? false : true;
    }

    internal static List<string> AutoPatterns()
    {
        List<string> list = new List<string>();
        // Splits the AutoMaterials setting on commas, trims and lowercases each entry, and drops
        // empty ones, matching the lowercase name MatchesAuto compares against.
        foreach (string p in Plugin.AutoMaterials.Value.Split(','))
        {
            string s = p.Trim().ToLowerInvariant();
            if (s.Length > 0) list.Add(s);
        }
        return list;
    }

    internal static bool IsVegetationShader(Shader sh)
    {
        if (sh == null) return false;
        string sn = sh.name.ToLowerInvariant();
        // Null gives false; otherwise a substring test on the lowered shader name.
        return sn.Contains("veg") || sn.Contains("grass") || sn.Contains("leaf") || sn.Contains("tree");
    }

    internal static bool IsMistlandsRockName(string name)
    {
        string sn = name.ToLowerInvariant(); return sn.Contains("mistland") && !IsNotNature(sn);
    }

    // Pixel genuinamente verde: base da máscara das rochas, mais rígida que Leafiness.
    private static float StrictGreen(Px p)
    {
        // Hue is a triangle centred on 0.24 that reaches zero 0.13 away. Saturation and value are
        // smoothstepped ramps from 0.30 to 0.55 and from 0.12 to 0.27. Hue 0.24 at full saturation
        // and value scores 1, while pure green at hue 0.333 scores only about 0.28.
        float h, s, v; Color.RGBToHSV(new Color(p.r, p.g, p.b), out h, out s, out v);
        float hi = Mathf.Clamp01(1f - Mathf.Abs(h - 0.24f) / 0.13f);
        float sa = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((s - 0.30f) / 0.25f));
        float va = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((v - 0.12f) / 0.15f));
        return hi * sa * va;
    }

    /// <summary>Folhagem de pântano: árvores, folhas, galhos e agulhas com "swamp" no nome.</summary>
    internal static bool IsSwampTreeName(string name)
    {
        string n = name.ToLowerInvariant();
        // Both "swamp" and one of the foliage words must be present.
        if (!n.Contains("swamp")) return false;
        return n.Contains("tree") || n.Contains("leaf") || n.Contains("leaves") || n.Contains("branch") || n.Contains("pine") || n.Contains("fir") || n.Contains("needle");
    }

    internal static bool IsExcludedBiomeName(string name)
    {
        string n = name.ToLowerInvariant();
        // Substring test on the lowered name.
        return n.Contains("ash") || n.Contains("lava") || n.Contains("charred") || n.Contains("mountain")
            || n.Contains("deepnorth") || n.Contains("frost") || n.Contains("ice") || n.Contains("snow");
    }

    internal static bool MatchesAuto(string name, List<string> patterns)
    {
        // With no patterns configured nothing matches.
        if (patterns.Count == 0) return false;
        string s = name.ToLowerInvariant();
        foreach (string p in patterns) if (Glob(s, p)) return true;
        return false;
    }

    internal static bool Glob(string text, string pattern)
    {
        // The pattern is split on '*' and each piece must occur in the text in order. The first
        // piece must start at index 0 unless the pattern starts with '*'. For example,
        // "grass*forest" matches "grasscross_forest".
        string[] parts = pattern.Split('*');
        int pos = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            // Empty pieces come from leading, trailing or doubled '*' and match anything.
            if (part.Length == 0) continue;
            int at = text.IndexOf(part, pos, StringComparison.Ordinal);
            if (at < 0) return false;
            if (i == 0 && !pattern.StartsWith("*") && at != 0) return false;
            pos = at + part.Length;
        }
        // Without a trailing '*', the text must also end with the last piece. So a pattern with no
        // '*' at all must be both a prefix and a suffix: "oak" does not match "oak_leaf". An empty
        // pattern matches anything.
        return pattern.EndsWith("*") || parts[parts.Length - 1].Length == 0 ||
               text.EndsWith(parts[parts.Length - 1]);
    }

    internal static HashSet<string> MaterialSet()
    {
        // Entries are trimmed but keep their case, and comparison is ordinal, so membership is
        // case-sensitive.
        HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
        foreach (string m in Plugin.Materials.Value.Split(','))
        {
            string t = m.Trim();
            if (t.Length > 0) set.Add(t);
        }
        return set;
    }

    internal static void InvalidateAndRefresh()
    {
        // Whether visuals were applied is read before Restore, so only a state that was applied is
        // reapplied.
        bool reapply = SeasonVisuals.IsApplied;
        SeasonVisuals.Restore();
        // Restore runs first, then ReleaseAll destroys every generated texture and bumps the
        // epoch, and then Apply starts over with empty caches.
        ReleaseAll();
        if (reapply) SeasonVisuals.Apply();
    }

    internal static Texture SourceOf(Texture t)
    {
        // Returns the texture a generated one was painted from, or the argument itself. Requests
        // made with an already seasonal texture are thereby keyed and painted from the clean
        // source.
        return t != null && _source.TryGetValue(t, out var original) ? original : t;
    }

    internal static bool IsGenerated(Texture t)
    {
        return t != null && _source.ContainsKey(t);
    }

    internal static bool IsSnowTile(Texture t) { return t != null && t == _snowTile; }

    internal static void ReleaseAll()
    {
        // Destroys every finished texture, then empties all lookups.
        foreach (var v in _generated.Values) if (v != null) UnityEngine.Object.Destroy(v);
        _generated.Clear(); _source.Clear(); _skip.Clear(); _pending.Clear();
        // Tasks still painting see a changed epoch and mark themselves failed, and their requests
        // are already gone from _pending.
        _epoch++;
        if (_snowTile != null) UnityEngine.Object.Destroy(_snowTile);
        _snowTile = null;
    }

    internal static void ReleaseUnused(HashSet<Texture> inUse)
    {
        // Stale keys are collected first, because removing from _generated while enumerating it
        // would throw.
        List<string> stale = new List<string>();
        foreach (var kvp in _generated)
            if (kvp.Value == null || !inUse.Contains(kvp.Value)) stale.Add(kvp.Key);
        foreach (string key in stale)
        {
            Texture2D t = _generated[key];
            _generated.Remove(key);
            // The reverse link is removed together with the texture, so IsGenerated no longer
            // recognises the destroyed object.
            if (t != null) { _source.Remove(t); UnityEngine.Object.Destroy(t); }
        }
        // Skipped keys are forgotten too, so they are checked again on the next Request. Disk
        // .skip markers still short-circuit them while disk caching is on.
        _skip.Clear();
    }

    internal static int GeneratedCount { get { return _generated.Count; } }

    // ---------- geração ----------

    internal static Status Request(string materialName, Texture original, Season season,
        Color tint, out Texture2D tex, out PaintRequest req)
    {
        tex = null;
        req = null;
        // Always works from the unpainted source. Textures under 4 pixels on a side are skipped.
        original = SourceOf(original);
        if (original == null || original.width < 4 || original.height < 4) return Status.Skip;
        SurfaceKind kind = Classify(materialName);
        // Swamp and plains are detected from the material or the texture name. These flags only
        // decide whether summer paints; the flags stored on the request use the material name for
        // most fields.
        bool swamp = materialName.ToLowerInvariant().Contains("swamp") || original.name.ToLowerInvariant().Contains("swamp");
        bool plains = IsPlainsName(materialName) || IsPlainsName(original.name);
        // Summer is skipped for everything except deciduous or conifer trees, swamp or plains
        // materials, and grass while golden grass is above 0.01 or flowers are on.
        if (season == Season.Summer && kind != SurfaceKind.Deciduous && kind != SurfaceKind.Conifer && !swamp && !plains &&
            (kind != SurfaceKind.Grass || (Plugin.SummerGoldenGrass.Value <= 0.01f && !Plugin.SummerFlowers.Value)))
            return Status.Skip;
        // Winter skips bark, all grass while WinterHideGrass is on (RequestMix handles the
        // fade-out), and moss.
        if (season == Season.Winter && kind == SurfaceKind.Bark) return Status.Skip;
        if (season == Season.Winter && kind == SurfaceKind.Grass && Plugin.WinterHideGrass.Value) return Status.Skip;
        if (kind == SurfaceKind.Moss && season == Season.Winter) return Status.Skip;
        string tintTag = ColorUtility.ToHtmlStringRGB(tint);
        // The in-memory key holds texture, season, kind, tint and the flags taken from the material
        // name, but not the settings. Changing settings requires ReleaseAll, which
        // InvalidateAndRefresh performs. The disk path below adds SettingsHash for that reason.
        string key = original.name + "@" + season + "@" + kind + "@" + tintTag + NameTag(materialName);
        Texture2D mem;
        if (_generated.TryGetValue(key, out mem) && mem != null) { tex = mem; return Status.Ready; }
        if (_skip.Contains(key)) return Status.Skip;
        if (_pending.TryGetValue(key, out req)) return Status.Pending;

        // The file name repeats the key parts except kind and adds SettingsHash, which includes
        // both kind and every painting setting. Textures with the same name but different kinds or
        // settings therefore never share a file.
        string diskPath = Path.Combine(CacheFolder, Sanitize(original.name) + "_" + season + "_" + tintTag + NameTag(materialName) + "_" + SettingsHash(kind) + ".gsc");
        string skipPath = diskPath + ".skip";
        bool useDisk = Plugin.CacheToDisk.Value;
        // An earlier run found nothing to change, so the same skip is reused without reading back
        // the texture.
        if (useDisk && File.Exists(skipPath)) { _skip.Add(key); return Status.Skip; }

        req = new PaintRequest
        {
            Key = key,
            CachePath = diskPath, SkipPath = skipPath, MatName = materialName,
            TexName = original.name, Original = original,
            Season = season, Kind = kind, Tint = tint,
            SwampMat = materialName.ToLowerInvariant().Contains("swamp"),
            PlainsMat = IsPlainsName(materialName), NamedBush = IsBushName(materialName),
            BerryBush = IsBerryName(materialName) || IsBerryName(original.name),
            GenericVeg = materialName.StartsWith("veg:") || materialName.StartsWith("rock:"),
            State = useDisk && File.Exists(diskPath) ? 0 : 2,
        };
        _pending[key] = req;
        return Status.Pending;
    }

    /// <summary>Avança as texturas pendentes por, no máximo, o orçamento de tempo (stopwatch).
    /// Retorna true se ainda houver trabalho.</summary>
    internal static bool Pump(Stopwatch sw, float budgetMs)
    {
        if (_pending.Count == 0) return false;
        // Every task started in this call compares against this epoch.
        int epoch = _epoch;
        List<string> done = null;
        foreach (var kvp in _pending)
        {
            // The budget is checked only between requests. A single readback, upload or cache
            // decode can run past it, and if the budget is already spent on entry, nothing
            // advances.
            if (sw.Elapsed.TotalMilliseconds > budgetMs) break;
            PaintRequest r = kvp.Value;
            switch (r.State)
            {
                case 10:
                    PumpMix(r, epoch);
                    break;
                case 0:
                    // State 1 is set before the read starts, so later Pump calls leave the request
                    // alone while the file loads. A read error falls back to painting.
                    r.State = 1;
                    Task.Run(() =>
                    {
                        try { r.DiskBytes = File.ReadAllBytes(r.CachePath); r.State = 6; }
                        catch { r.State = 2; }
                    });
                    break;
                case 6:
                    // Texture creation happens here on the main thread. An invalid file yields
                    // null, and the request is painted as if there were no cache.
                    r.Result = FromCache(r.DiskBytes, r.TexName + "_" + r.Season);
                    r.DiskBytes = null;
                    r.State = r.Result != null ? 7 : 2;
                    break;
                case 2:
                    try
                    {
                        int mx = r.Kind == SurfaceKind.Rock ? Mathf.Max(2048, Plugin.MaxTextureSize.Value) : Plugin.MaxTextureSize.Value;
                        // ReadBack draws to a render texture, so it runs here on the main thread.
                        // Only the pixel work is moved to a task.
                        r.Src = ReadBack(r.Original, mx, out r.W, out r.H);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Falha lendo " + r.TexName + ": " + e.Message);
                        r.State = 8;
                        break;
                    }
                    r.State = 3;
                    Task.Run(() =>
                    {
                        try
                        {
                            Color32[] painted;
                            // Paint runs under the lock because it stores per-request flags in
                            // static fields that its helpers read. Concurrent paints would read
                            // each other's flags.
                            lock (_paintLock) painted = Paint(r);
                            if (epoch != _epoch) { r.State = 8; return; }
                            if (painted != null)
                            {
                                try { r.Mips = BuildMips(painted, r.W, r.H, 0.5f); } catch { r.Mips = null; }
                            }
                            r.Out = painted;
                            r.Src = null;
                            // A null result from Paint means too little would change or the
                            // texture was not green enough, which becomes state 5.
                            r.State = painted != null ? 4 : 5;
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogWarning("Falha pintando " + r.TexName + ": " + e.Message);
                            r.State = 8;
                        }
                    });
                    break;
                case 4:
                    // Upload needs the main thread too. A missing texture ends in state 8.
                    r.Result = Upload(r);
                    r.Out = null;
                    r.State = r.Result != null ? 7 : 8;
                    break;
                case 5:
                    // Only single-season requests get a skip marker. Mix requests have no SkipPath
                    // and are skipped only in memory.
                    if (Plugin.CacheToDisk.Value && !r.Mix)
                    {
                        string sp = r.SkipPath;
                        // The empty marker file is enough: Request only checks that it exists.
                        Task.Run(() => { try { Directory.CreateDirectory(Path.GetDirectoryName(sp)); File.WriteAllText(sp, ""); } catch { } });
                    }
                    break;
            }
            // Finished keys are gathered first, because _pending cannot be changed while it is
            // being enumerated.
            if (r.Done) { if (done == null) done = new List<string>(); done.Add(kvp.Key); }
        }
        if (done != null)
        {
            foreach (string key in done)
            {
                PaintRequest r = _pending[key];
                _pending.Remove(key);
                // Successes become reusable and map back to their source. Every other terminal
                // outcome is remembered in _skip, so that key is not repainted until _skip is
                // cleared.
                if (r.State == 7 && r.Result != null) { _generated[key] = r.Result; _source[r.Result] = r.Original; }
                else _skip.Add(key);
            }
        }
        return _pending.Count > 0;
    }

    private static Texture2D Upload(PaintRequest r)
    {
        // The name has the texture name, season and, for mixes, the second season and percent. For
        // example "oak_leaf_fall_winter50".
        Texture2D tex = new Texture2D(r.W, r.H, TextureFormat.RGBA32, true)
        {
            name = r.TexName + "_" + r.Season.ToString().ToLowerInvariant() +
                (r.Mix ? "_" + r.SeasonB.ToString().ToLowerInvariant() + Mathf.RoundToInt(r.MixT * 100f) : "")
        };
        // The prebuilt chain is used only when its level count equals the texture's. For example,
        // 1024x512 gives 11 levels in BuildMips and in the texture.
        if (r.Mips != null && r.Mips.Length == tex.mipmapCount)
        {
            for (int i = 0; i < r.Mips.Length; i++) tex.SetPixels32(r.Mips[i], i);
            tex.Apply(false, false);
        }
        else
        {
            tex.SetPixels32(r.Out);
            // Fallback path: the engine generates the mips, and PreserveCoverage then restores
            // alpha-test coverage on them.
            tex.Apply(true);
            PreserveCoverage(tex, 0.5f); // alpha test: sem isso as folhas finas somem de longe
        }
        r.Mips = null;
        // Block compression needs both sides to be multiples of 4, so other sizes stay
        // uncompressed RGBA32.
        if (r.W % 4 == 0 && r.H % 4 == 0) tex.Compress(false);
        if (Plugin.CacheToDisk.Value && !r.Mix)
        {
            // Raw bytes are taken here, after compression, while the texture is still readable.
            // Only the file write runs in the task.
            byte[] raw = tex.GetRawTextureData();
            int w = r.W, h = r.H, fmt = (int)tex.format, mips = tex.mipmapCount;
            string path = r.CachePath;
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The temporary name includes the writing thread's id, and the file is moved
                    // into place only after a complete write. A reader never sees a half-written
                    // cache file under the final name.
                    string tmp = path + "." + Thread.CurrentThread.ManagedThreadId + ".tmp";
                    using (FileStream st = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    using (BinaryWriter bw = new BinaryWriter(st))
                    {
                        // Header of six ints (magic, width, height, format, mip count, data
                        // length), 24 bytes in all, followed by the raw texture data. FromCache
                        // reads the same layout.
                        bw.Write(CacheMagic); bw.Write(w); bw.Write(h); bw.Write(fmt); bw.Write(mips);
                        bw.Write(raw.Length); bw.Write(raw);
                    }
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Não salvou cache " + path + ": " + e.Message); }
            });
        }
        // Uploads and drops the CPU copy. It must come after GetRawTextureData and Compress, which
        // need a readable texture.
        tex.Apply(false, true);
        // Survives scene loads. Only ReleaseAll and ReleaseUnused destroy it.
        UnityEngine.Object.DontDestroyOnLoad(tex);
        return tex;
    }

    private static void PreserveCoverage(Texture2D tex, float cutoff)
    {
        // Without mips there is nothing to correct.
        if (tex.mipmapCount <= 1) return;
        Color32[] level0 = tex.GetPixels32(0);
        // The alpha-test cutoff as a byte: 0.5 gives 128, clamped to 1..254 so a pixel can always
        // pass or fail.
        byte thr = (byte)Mathf.Clamp(Mathf.RoundToInt(cutoff * 255f), 1, 254);
        int covered = 0, origTransparent = 0;
        for (int i = 0; i < level0.Length; i++)
        {
            if (level0[i].a >= thr) covered++;
            if (level0[i].a < 250) origTransparent++;
        }
        // A fully opaque level 0 (no alpha below 250), or one with no pixel at the cutoff, needs
        // no correction.
        if (origTransparent == 0 || covered == 0) return;
        // Target is level 0's share of pixels at or above the cutoff. Each smaller mip is pushed
        // back to that share.
        float target = (float)covered / level0.Length;
        for (int m = 1; m < tex.mipmapCount; m++)
        {
            Color32[] px = tex.GetPixels32(m);
            if (px.Length == 0) break;
            // Binary search for an alpha multiplier between 0.5 and 8. Twelve halvings narrow the
            // range from 7.5 to about 0.002. For example, a mip where averaging cut coverage from
            // 30% to 18% gets a multiplier that raises it back to 30%.
            float lo = 0.5f, hi = 8f;
            for (int it = 0; it < 12; it++)
            {
                float mid = (lo + hi) * 0.5f;
                int c = 0;
                for (int i = 0; i < px.Length; i++)
                    if (px[i].a * mid >= thr) c++;
                // The upper bound hi always gives coverage at or above the target, so applying hi
                // errs toward keeping thin leaves visible.
                if ((float)c / px.Length < target) lo = mid;
                else hi = mid;
            }
            for (int i = 0; i < px.Length; i++)
                px[i].a = (byte)Mathf.Min(255, Mathf.RoundToInt(px[i].a * hi));
            tex.SetPixels32(px, m);
        }
        tex.Apply(false, false);
    }

    private static Color32[][] BuildMips(Color32[] m0, int w, int h, float cutoff)
    {
        // Level 0 is the input array itself, not a copy. The alpha correction below starts at
        // level 1, so the painted pixels stay unchanged.
        List<Color32[]> levels = new List<Color32[]> { m0 };
        int cw = w, ch = h;
        Color32[] cur = m0;
        // Halves each side down to 1x1, clamping at 1. For example, 5x3 gives 2x1 and then 1x1,
        // three levels in all.
        while (cw > 1 || ch > 1)
        {
            int nw = Math.Max(1, cw / 2), nh = Math.Max(1, ch / 2);
            Color32[] next = new Color32[nw * nh];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    // Source coordinates are clamped, so on odd sizes the last column or row is
                    // averaged with itself.
                    int x0 = Math.Min(cw - 1, x * 2), x1 = Math.Min(cw - 1, x * 2 + 1);
                    int y0 = Math.Min(ch - 1, y * 2), y1 = Math.Min(ch - 1, y * 2 + 1);
                    Color32 a = cur[y0 * cw + x0], b = cur[y0 * cw + x1], c = cur[y1 * cw + x0], d = cur[y1 * cw + x1];
                    // 2x2 box average with rounding: the +2 before the shift by 2 rounds to
                    // nearest instead of down.
                    next[y * nw + x] = new Color32((byte)((a.r + b.r + c.r + d.r + 2) >> 2),
                        (byte)((a.g + b.g + c.g + d.g + 2) >> 2), (byte)((a.b + b.b + c.b + d.b + 2) >> 2), (byte)((a.a + b.a + c.a + d.a + 2) >> 2));
                }
            levels.Add(next);
            cur = next;
            cw = nw; ch = nh;
        }
        byte thr = (byte)Mathf.Clamp(Mathf.RoundToInt(cutoff * 255f), 1, 254);
        int covered0 = 0, origT = 0;
        for (int i = 0; i < m0.Length; i++)
        {
            if (m0[i].a >= thr) covered0++;
            if (m0[i].a < 250) origT++;
        }
        // Same coverage correction as PreserveCoverage, but on plain arrays, so it can run on the
        // background task without any texture calls.
        if (origT > 0 && covered0 > 0)
        {
            float target = (float)covered0 / m0.Length;
            for (int m = 1; m < levels.Count; m++)
            {
                Color32[] px = levels[m];
                float lo = 0.5f, hi = 8f;
                for (int it = 0; it < 12; it++)
                {
                    float mid = (lo + hi) * 0.5f;
                    int c = 0;
                    for (int i = 0; i < px.Length; i++) if (px[i].a * mid >= thr) c++;
                    if ((float)c / px.Length < target) lo = mid; else hi = mid;
                }
                for (int i = 0; i < px.Length; i++) px[i].a = (byte)Math.Min(255, (int)Math.Round(px[i].a * hi));
            }
        }
        return levels.ToArray();
    }

    private static Texture2D FromCache(byte[] bytes, string name)
    {
        // Shorter than the 24-byte header means the file is unusable.
        if (bytes == null || bytes.Length < 24) return null;
        try
        {
            using (MemoryStream st = new MemoryStream(bytes))
            using (BinaryReader br = new BinaryReader(st))
            {
                if (br.ReadInt32() != CacheMagic) return null;
                int w = br.ReadInt32(), h = br.ReadInt32(), fmt = br.ReadInt32(), mips = br.ReadInt32();
                int len = br.ReadInt32();
                // Rejects non-positive sizes and a length larger than the whole file before
                // allocating.
                if (w <= 0 || h <= 0 || len <= 0 || len > bytes.Length) return null;
                byte[] data = br.ReadBytes(len);
                // ReadBytes returns fewer bytes on a truncated file, and that is rejected too.
                if (data.Length != len) return null;
                // The stored format and mip count are used as written. If the data does not fit
                // them, LoadRawTextureData throws, and the catch turns that into null.
                Texture2D tex = new Texture2D(w, h, (TextureFormat)fmt, mips, false) { name = name };
                tex.LoadRawTextureData(data);
                // Uploads and frees the CPU copy right away, since cached textures are never read
                // back.
                tex.Apply(false, true);
                UnityEngine.Object.DontDestroyOnLoad(tex);
                return tex;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Cache inválido (" + name + "): " + e.Message); return null; }
    }

    internal static Texture2D SnowTile()
    {
        // Built once and reused. Its colour comes from SnowColor at build time, so a new colour
        // needs ReleaseAll first.
        if (_snowTile != null) return _snowTile;
        const int n = 256;
        Color32[] px = new Color32[n * n];
        Color baseCol = Plugin.SnowColor.Value;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = x / (float)n, v = y / (float)n;
                // Both noise layers use TileableFbm over u and v in 0..1, so the tile repeats
                // without seams under Repeat wrapping.
                float grain = TileableFbm(u, v, 6f, 4);
                float caps = TileableFbm(u, v, 48f, 1);
                // Brightness varies from 0.8 to 1 with the grain, and the sparse high-frequency
                // peaks above 0.78 get an extra 0.05 sparkle.
                float c = Mathf.Lerp(0.8f, 1f, grain) + (caps > 0.78f ? 0.05f : 0f);
                Color col = baseCol * c;
                // Darker grain gets up to 0.04 more blue.
                col.b = Mathf.Min(1f, col.b + (1f - grain) * 0.04f);
                col.a = 1f;
                px[y * n + x] = col;
            }
        _snowTile = new Texture2D(n, n, TextureFormat.RGBA32, true)
        {
            name = "valheimseasons_snow_tile",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4
        };
        _snowTile.SetPixels32(px);
        _snowTile.Apply(true);
        UnityEngine.Object.DontDestroyOnLoad(_snowTile);
        return _snowTile;
    }

    internal static bool IsBerryName(string n)
    {
        // Substring test on the lowered name.
        n = n.ToLowerInvariant(); return n.Contains("berry") || n.Contains("raspberr") || n.Contains("blueberr");
    }

    private static float StrictGreenFraction(Color32[] src)
    {
        int t = 0, s = 0;
        // Only every third pixel is sampled, and pixels below half alpha are ignored. No opaque
        // samples gives 0.
        for (int i = 0; i < src.Length; i += 3) // amostra: só decide se vale a pena gerar
        {
            Color32 c = src[i];
            if (c.a < 128) continue;
            t++;
            // A sample counts as green when StrictGreen exceeds 0.4.
            if (StrictGreen(new Px { r = c.r / 255f, g = c.g / 255f, b = c.b / 255f, a = 1f }) > 0.4f) s++;
        }
        return t == 0 ? 0f : s / (float)t;
    }

    private static float GreenFraction(Color32[] src)
    {
        int t = 0, g = 0;
        for (int i = 0; i < src.Length; i += 3)
        {
            Color32 c = src[i];
            if (c.a < 128) continue;
            t++;
            Px p = new Px { r = c.r / 255f, g = c.g / 255f, b = c.b / 255f, a = 1f };
            // A sample counts when any of leaf, needle or sand scores exceeds 0.3. Paint skips
            // generic vegetation with under 4% such samples.
            if (Mathf.Max(Leafiness(p), Needle(p), Sand(p)) > 0.3f) g++;
        }
        return t == 0 ? 0f : g / (float)t;
    }

    internal static bool IsNotNature(string name)
    {
        string n = name.ToLowerInvariant();
        // Substring test on the lowered name against the list below.
        foreach (string t in NotNature) if (n.Contains(t)) return true;
        return false;
    }

    private static readonly string[] NotNature =
        "banner,flag,cloth,rug,curtain,tapestry,sail,tent,pennant,sign,piece,item,armor,cape,helmet,player,beard,hair,body,wall,floor,roof,door,gate,chest,table,chair,bed,throne,statue,trophy,portal,build,craft,forge,workbench,station,carpet,hide,leather,fabric,linen".Split(',');

    internal static bool IsBushName(string n)
    {
        // The "veg:" prefix is removed before the substring test.
        n = n.ToLowerInvariant(); if (n.StartsWith("veg:")) n = n.Substring(4);
        return n.Contains("bush") || n.Contains("shrub") || n.Contains("cloudberry") || n.Contains("vines");
    }

    // The painting flags that Request takes from a material's name, one letter each.
    private static string NameTag(string m)
        => (m.ToLowerInvariant().Contains("swamp") ? "s" : "") + (IsPlainsName(m) ? "p" : "") + (IsBushName(m) ? "b" : "")
           + (IsBerryName(m) ? "r" : "") + (m.StartsWith("veg:") || m.StartsWith("rock:") ? "v" : "");

    internal static bool IsPlainsName(string n)
    {
        // Substring test on the lowered name.
        n = n.ToLowerInvariant(); return n.Contains("heath") || n.Contains("bush02") || n.Contains("plains");
    }

    /// <summary>
    /// Red blossom colours that PaintSpring uses near foliage edges.
    /// </summary>
    private static readonly Color[] Crimson =
    {
        new Color(0.85f, 0.05f, 0.20f), new Color(0.75f, 0.04f, 0.32f), new Color(0.95f, 0.15f, 0.35f),
    };

    /// <summary>Planície, versão verão: as partes quase sem cor ganham tom de palha e a folhagem verde vira âmbar.</summary>
    private static void PaintPlainsDry(Px[] px, int w, float seed, float gold)
    {
        for (int i = 0; i < px.Length; i++)
        {
            // Transparent pixels are left alone.
            if (px[i].a <= 0.01f) continue;
            float h, s, v; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out h, out s, out v);
            int x = i % w, ys = i / w;
            // Low-frequency noise, clamped from (fbm - 0.28) x 3, decides where the drying is
            // strong. Scaled by gold it gives g in 0..1.
            float yw = Mathf.Clamp01((Fbm(x / (float)w * 3f + seed, ys / (float)w * 3f - seed, 2) - 0.28f) * 3f);
            float g = gold * yw;
            // Near-grey pixels get a straw cast: red up 4 to 14%, blue down 15 to 32% as g rises.
            if (s < 0.12f)
            {
                px[i].r *= Mathf.Lerp(1.04f, 1.14f, g); px[i].g *= Mathf.Lerp(0.99f, 1f, g); px[i].b *= Mathf.Lerp(0.85f, 0.68f, g);
            }
            else
            {
                // Weight for hues near 0.2, falling to zero 0.16 away. Pixels outside that band
                // keep their colour.
                float cur = Mathf.Clamp01(1f - Mathf.Abs(h - 0.2f) / 0.16f);
                if (cur <= 0.01f) continue;
                // With g = 1 and full weight, hue 0.25 moves 75% toward 0.11 and ends near 0.145.
                h = Mathf.Lerp(h, Mathf.Lerp(0.12f, 0.11f, g), Mathf.Lerp(0.35f, 0.75f, g) * cur); // âmbar rasteiro da planície
                s = Mathf.Clamp01(s * Mathf.Lerp(1f, Mathf.Lerp(0.85f, 0.95f, g), cur));
                v = Mathf.Clamp01(v * Mathf.Lerp(1f, Mathf.Lerp(1.04f, 1.12f, g), cur));
                Color c = Color.HSVToRGB(h, s, v);
                px[i].r = c.r; px[i].g = c.g; px[i].b = c.b;
            }
        }
    }

    private static void PaintPlainsGreen(Px[] px, bool dark)
    {
        // Dark mode shifts hue to 0.29, raises saturation more and darkens; light mode targets hue
        // 0.25 and brightens by up to 5%.
        float target = dark ? 0.29f : 0.25f, sBoost = dark ? 1.25f : 1.15f, vCut = dark ? 0.68f : 1.05f;
        Color para = dark ? new Color(0.62f, 0.82f, 0.55f) : new Color(0.82f, 1f, 0.72f);
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a <= 0.01f) continue;
            float h, s, v; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out h, out s, out v);
            // Near-grey pixels are multiplied by a pale green so they do not stay neutral next to
            // the recoloured foliage.
            if (s < 0.12f)
            {
                px[i].r *= para.r; px[i].g *= para.g; px[i].b *= para.b;
                continue;
            }
            float cur = Mathf.Clamp01(1f - Mathf.Abs(h - 0.2f) / 0.16f);
            if (cur <= 0.01f) continue;
            h = Mathf.Lerp(h, target, 0.85f * cur);                          // vira verde-planície
            s = Mathf.Clamp01(s * Mathf.Lerp(1f, sBoost, cur));
            v = Mathf.Clamp01(v * Mathf.Lerp(1f, vCut, cur));
            Color c = Color.HSVToRGB(h, s, v);
            px[i].r = c.r; px[i].g = c.g; px[i].b = c.b;
        }
    }

    // ---------- tinta os pixels ----------
    private static Color32[] Paint(PaintRequest r)
    {
        Color32[] src = r.Src;
        int w = r.W, h = r.H;
        SurfaceKind kind = r.Kind;
        Season season = r.Season;
        Color tint = r.Tint;
        // Per-request flags go into the static fields the helpers read. Pump holds _paintLock
        // around this call.
        _swampMaterial = r.SwampMat;
        _plainsMaterial = r.PlainsMat;
        _namedBush = r.NamedBush;
        _berryBush = r.BerryBush;
        _genericVeg = r.GenericVeg;
        // Rocks with under 1% strict-green samples, and generic vegetation with under 4% green
        // samples, return null, which Pump turns into state 5.
        if (kind == SurfaceKind.Rock) { if (StrictGreenFraction(src) < 0.01f) return null; }
        else if (_genericVeg && GreenFraction(src) < 0.04f) return null;
        Px[] px = new Px[src.Length];
        for (int i = 0; i < src.Length; i++)
        {
            Color32 c = src[i];
            // The tint is multiplied in here, so every later step works on tinted colours.
            px[i] = new Px { r = (c.r / 255f) * tint.r, g = (c.g / 255f) * tint.g, b = (c.b / 255f) * tint.b, a = c.a / 255f };
        }

        // The low 16 bits of the texture hash, times 0.0137, give a noise offset between 0 and
        // about 898. The same texture always gets the same pattern.
        float seed = (StableHash(r.TexName) & 0xFFFF) * 0.0137f;
        // Set after the green checks above, together with the plains flag; both also look at the
        // texture name.
        _swampTex = r.TexName.ToLowerInvariant().Contains("swamp") || _swampMaterial;
        bool plainsTex = IsPlainsName(r.TexName) || _plainsMaterial;
        switch (season)
        {
            case Season.Winter:
                // Rock and moss in every season go through GroundShift, which only touches the
                // green and sandy parts. Rock uses the strict green mask.
                if (kind == SurfaceKind.Rock || kind == SurfaceKind.Moss) GroundShift(px, w, h, season, seed, kind == SurfaceKind.Rock);
                else PaintWinter(px, w, h, kind, seed);
                break;
            case Season.Fall:
                if (kind == SurfaceKind.Rock || kind == SurfaceKind.Moss) GroundShift(px, w, h, season, seed, kind == SurfaceKind.Rock);
                else PaintFall(px, w, h, kind, seed);
                // Fall grass gets three layers in order: base recolour, red flowers turned to
                // pink-red hues, then dry tips on top.
                if (kind == SurfaceKind.Grass)
                {
                    FallGrassBase(px, w, h, seed, Plugin.FallGrassColor.Value);
                    FlowersRecolor(px, w, h, seed, 0.965f, 0.995f, 0.95f);
                    FallTips(px, w, h, seed, Plugin.FallGrassColor.Value);
                }
                break;
            case Season.Spring:
                if (kind == SurfaceKind.Rock || kind == SurfaceKind.Moss) GroundShift(px, w, h, season, seed, kind == SurfaceKind.Rock);
                else
                {
                    // Plains foliage is first pushed to plains green, then gets the general spring
                    // treatment.
                    if (plainsTex) PaintPlainsGreen(px, false);
                    PaintSpring(px, w, h, kind, seed, r.TexName);
                }
                break;
            case Season.Summer:
                if (kind == SurfaceKind.Rock || kind == SurfaceKind.Moss) GroundShift(px, w, h, season, seed, kind == SurfaceKind.Rock);
                else
                {
                    // Plains drying takes priority over swamp; plain darkening is the fallback.
                    if (plainsTex) PaintPlainsDry(px, w, seed, Plugin.PlainsGoldenGrass.Value);
                    else if (_swampTex && Plugin.SwampSummerOn.Value) PaintSwampSummer(px);
                    else PaintSummer(px);
                    if (kind == SurfaceKind.Grass)
                    {
                        // Summer turns red flowers orange to yellow (hue 0.09 to 0.15) and
                        // brightens them by 10%.
                        if (Plugin.SummerFlowers.Value) FlowersRecolor(px, w, h, seed, 0.09f, 0.15f, 1.1f);
                        GoldenTips(px, w, h, seed, Plugin.SummerGoldenGrass.Value);
                    }
                }
                break;
        }

        // só devolve se mudou algo
        Color32[] result = new Color32[px.Length];
        int changed = 0;
        for (int i = 0; i < px.Length; i++)
        {
            result[i] = new Color32(ToByte(px[i].r), ToByte(px[i].g), ToByte(px[i].b), ToByte(px[i].a));
            Color32 o = src[i];
            // A pixel counts as changed when any channel differs by more than 4 from the tinted
            // source.
            if (Math.Abs(result[i].r - o.r * tint.r) > 4 || Math.Abs(result[i].g - o.g * tint.g) > 4 ||
                Math.Abs(result[i].b - o.b * tint.b) > 4 || Math.Abs(result[i].a - o.a) > 4) changed++;
        }
        // Fewer than 0.5% changed pixels returns null. For example, a 512x512 texture needs at
        // least 1311 changed pixels to be kept.
        return changed < px.Length * 0.005f ? null : result;
    }

    // hash determinístico (String.GetHashCode não é estável entre execuções no .NET novo)
    private static int StableHash(string s)
    {
        // Non-negative result from a base-31 polynomial over the characters; overflow wraps inside
        // unchecked.
        unchecked { int h = 23; foreach (char c in s) h = h * 31 + c; return h & 0x7fffffff; }
    }

    // -------------------------------------------------------- inverno
    private static void PaintWinter(Px[] px, int w, int h, SurfaceKind kind, float seed)
    {
        if (kind == SurfaceKind.Rock) { PaintRockWinter(px, Plugin.SnowColor.Value); return; }
        // Swamp trees keep their foliage: a light frost weighted by needle or swamp-leaf score,
        // patchy snow at 85% of the coverage setting, and snow caps on upper edges.
        if (_swampTex && (kind == SurfaceKind.Conifer || kind == SurfaceKind.Deciduous))
        {
            Color snowS = Plugin.SnowColor.Value;
            for (int i = 0; i < px.Length; i++)
            {
                if (px[i].a <= 0.01f) continue;
                Frost(ref px[i], 0.2f * Mathf.Max(Needle(px[i]), SwampLeaf(px[i])));
            }
            SnowPatches(px, w, h, snowS, Mathf.Clamp01(Plugin.SnowCoverage.Value * 0.85f), -0.05f, 6f, seed, true);
            SnowCaps(px, w, h, snowS, 0.7f);
            return;
        }
        float cover = Plugin.SnowCoverage.Value;
        Color snow = Plugin.SnowColor.Value;
        switch (kind)
        {
            case SurfaceKind.Deciduous:
                if (Plugin.WinterBareTrees.Value)
                {
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x;
                            if (px[i].a <= 0.01f) continue;
                            // The leaf score combines broadleaf and needle measures, so mixed
                            // textures lose both.
                            float leaf = Mathf.Max(Leafiness(px[i]), Needle(px[i]));
                            if (leaf <= 0.05f) continue;
                            // About a fifth of leafy pixels by noise turn into brown bark of
                            // similar brightness. The rest lose alpha: a leaf score of 0.25 or
                            // more removes them completely.
                            if (Fbm(x / (float)w * 9f + seed, y / (float)h * 9f - seed, 2) > 0.8f)
                            {
                                Color bark = Color.HSVToRGB(0.07f, 0.45f, Lum(px[i]) * 0.8f);
                                px[i].r = bark.r; px[i].g = bark.g; px[i].b = bark.b;
                            }
                            else px[i].a *= Mathf.Clamp01(1f - leaf * 4f);
                        }
                }
                else SnowPatches(px, w, h, snow, cover, 0.05f, 7f, seed, true);
                break;
            case SurfaceKind.Conifer:
                if (Plugin.WinterBareTrees.Value)
                {
                    // miolo sólido do tronco fica sem alteração
                    bool[] core = SolidCore(px, w, h);
                    float dry = Plugin.WinterDryBranches.Value;
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x;
                            if (px[i].a <= 0.01f) continue;
                            if (core[i]) continue;
                            float needle = Needle(px[i]);
                            if (needle <= 0.02f) continue;
                            if (dry > 0.01f)
                            {
                                // parte das agulhas fica como galho seco marrom em vez de sumir
                                float gap = Mathf.Clamp01((Fbm(x / (float)w * 22f + seed, y / (float)h * 22f - seed, 2) - (0.62f - dry * 0.22f)) * 12f);
                                if (gap > 0.01f)
                                {
                                    float lum = Lum(px[i]);
                                    float bv = Fbm(x / (float)w * 6f - seed, y / (float)h * 6f + seed, 1);
                                    Color dead = Color.HSVToRGB(Mathf.Lerp(0.06f, 0.09f, bv), Mathf.Lerp(0.22f, 0.38f, bv), Mathf.Clamp01(lum * 0.75f + 0.08f));
                                    px[i].r = Mathf.Lerp(px[i].r, dead.r, needle);
                                    px[i].g = Mathf.Lerp(px[i].g, dead.g, needle);
                                    px[i].b = Mathf.Lerp(px[i].b, dead.b, needle);
                                    // Brown needles keep their alpha where gap is 1 and fade
                                    // toward the removal value as gap falls.
                                    px[i].a *= Mathf.Lerp(Mathf.Clamp01(1f - needle * 6f), 1f, gap);
                                    continue;
                                }
                            }
                            // Needles not turned brown are removed; a needle score of 1/6 or more
                            // clears the pixel.
                            px[i].a *= Mathf.Clamp01(1f - needle * 6f);
                        }
                    // Snow caps are added only when brown branches remain to carry them.
                    if (dry > 0.01f) SnowCaps(px, w, h, snow, 0.55f);
                }
                break;
            case SurfaceKind.Bush:
                // Berry bushes keep their leaves under heavier frost, extra snow coverage and
                // strong caps. Named non-swamp bushes lose their leaves when bare trees are on.
                // All other bushes get frost and snow.
                if (_berryBush)
                {
                    for (int i = 0; i < px.Length; i++)
                        if (px[i].a > 0.01f) Frost(ref px[i], 0.45f * Mathf.Max(Leafiness(px[i]), Needle(px[i])));
                    SnowPatches(px, w, h, snow, Mathf.Clamp01(cover + 0.1f), 0.1f, 5f, seed, true);
                    SnowCaps(px, w, h, snow, 0.9f);
                }
                else if (_namedBush && Plugin.WinterBareTrees.Value && !_swampTex)
                    for (int i = 0; i < px.Length; i++)
                    {
                        if (px[i].a <= 0.01f) continue;
                        float leaf = Mathf.Max(Leafiness(px[i]), Needle(px[i]));
                        px[i].a *= Mathf.Clamp01(1f - leaf * 5f);
                    }
                else
                {
                    for (int i = 0; i < px.Length; i++)
                        if (px[i].a > 0.01f) Frost(ref px[i], 0.7f);
                    SnowPatches(px, w, h, snow, cover, 0.2f, 5f, seed, false);
                }
                break;
            case SurfaceKind.Grass:
                for (int y = 0; y < h; y++)
                {
                    float v = y / (float)h;
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * w + x;
                        if (px[i].a <= 0.01f) continue;
                        // Noise stretched along x (38 cycles across the width, 1.5 along y) makes
                        // vertical streaks. Each streak either keeps the grass blade or fades it
                        // to 15% alpha.
                        float n = Noise.Perlin(x / (float)w * 38f + seed, v * 1.5f);
                        float spot = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((n - 0.42f) * 5f));
                        px[i].a *= Mathf.Lerp(0.15f, 1f, spot);
                        float lum = Lum(px[i]);
                        float luma = 0.75f + 0.25f * lum;
                        // Colour blends from a beige toward snow, from 55% on the first row to
                        // nearly 100% on the last, scaled by brightness so shading survives.
                        Color c = Color.Lerp(new Color(0.86f, 0.82f, 0.72f), snow, 0.55f + 0.45f * v) * luma;
                        px[i].r = c.r; px[i].g = c.g; px[i].b = c.b;
                    }
                }
                break;
        }
    }

    private static void Whiten(ref Px p, Color snow, float amount)
    {
        float lum = Lum(p);
        // Snow brightness follows the pixel's luminance, clamped to 0..1. For example, luminance
        // 0.2 gives luma 0.70, and blue gets 0.024 extra so shaded snow stays slightly blue.
        float luma = Mathf.Clamp01(0.55f + 0.75f * lum);
        float sr = snow.r * luma, sg = snow.g * luma, sb = Mathf.Min(1f, snow.b * luma + (1f - luma) * 0.08f);
        p.r = Mathf.Lerp(p.r, sr, amount);
        p.g = Mathf.Lerp(p.g, sg, amount);
        p.b = Mathf.Lerp(p.b, sb, amount);
    }

    private static float Sand(Px p)
    {
        Color.RGBToHSV(new Color(p.r, p.g, p.b), out float h, out float s, out float v);
        // Hue is a triangle around 0.09 with half-width 0.07; saturation ramps from 0.28 and
        // reaches 1 at 0.53. Very dark pixels score 0.
        float hue = Mathf.Clamp01(1f - Mathf.Abs(h - 0.09f) / 0.07f);
        float sat = Mathf.Clamp01((s - 0.28f) * 4f);
        if (v < 0.08f) return 0f;
        return hue * sat;
    }

    private static void SnowPatches(Px[] px, int w, int h, Color snow, float coverage, float bias, float scale, float seed, bool favorLeaves)
    {
        for (int y = 0; y < h; y++)
        {
            float v = y / (float)h;
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (px[i].a <= 0.01f) continue;
                float lum = Lum(px[i]);
                // Coverage shifts the noise by up to 0.8 either way, and brighter pixels catch
                // more snow. For example, coverage 0.5, bias 0, luminance 0.4 and noise 0.6 give
                // 0.2, then 0.44 after scaling, and a blend of about 0.41.
                float noise = Fbm(x / (float)w * scale + seed, v * scale + seed * 0.7f, 3)
                    + (coverage - 0.5f) * 1.6f + bias + lum * 0.25f - 0.5f;
                // Leafy pixels get up to 0.1 extra, so snow settles on foliage before branches.
                if (favorLeaves) noise += Leafiness(px[i]) * 0.1f;
                noise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(noise * 2.2f));
                // Snow keeps 78 to 100% of its colour depending on the pixel's brightness, so
                // texture detail still shows through.
                float l = 0.78f + 0.22f * lum;
                px[i].r = Mathf.Lerp(px[i].r, snow.r * l, noise);
                px[i].g = Mathf.Lerp(px[i].g, snow.g * l, noise);
                px[i].b = Mathf.Lerp(px[i].b, snow.b * l, noise);
            }
        }
    }

    /// <summary>Terreno e rochas: neve no inverno, tons da estação nas outras, só nas partes verdes (e arenosas).</summary>
    private static void GroundShift(Px[] px, int w, int h, Season season, float seed, bool strictRock = false)
    {
        Color snow = Plugin.SnowColor.Value;
        float fall = Mathf.Clamp01(Plugin.FallIntensity.Value * 1.15f);
        float dark = Plugin.SummerDarkness.Value;
        for (int y = 0; y < h; y++)
        {
            float v = y / (float)h;
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (px[i].a <= 0.01f) continue;
                // Strict rock mode uses only StrictGreen and ignores sand. Other ground uses leaf
                // or needle scores boosted 1.5x.
                float solid = strictRock ? StrictGreen(px[i]) : Mathf.Clamp01(Mathf.Max(Needle(px[i]), Leafiness(px[i])) * 1.5f);
                float sand = strictRock ? 0f : Mathf.Clamp01(Sand(px[i]) * 1.3f);
                // Pixels that are neither green nor sandy are left unchanged in every season.
                if (solid <= 0.02f && sand <= 0.02f) continue;
                if (season == Season.Winter)
                {
                    float folhagem = Mathf.Max(solid, sand);
                    Whiten(ref px[i], snow, folhagem);
                }
                else
                {
                    float hu, sat, val; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out hu, out sat, out val);
                    float vn = Fbm(x / (float)w * 5f + seed, v * 5f - seed, 2);
                    Color c;
                    if (season == Season.Spring)
                    {
                        // Spring greens sand strongly (90%) and existing green lightly (30%),
                        // toward hue 0.23 to 0.27. Sand also darkens by up to 5%.
                        float amt = Mathf.Max(sand * 0.9f, solid * 0.3f);
                        hu = Mathf.Lerp(hu, Mathf.Lerp(0.23f, 0.27f, vn), amt);
                        sat = Mathf.Clamp01(sat * Mathf.Lerp(1f, 1.05f, amt));
                        val = Mathf.Clamp01(val * Mathf.Lerp(1f, 0.95f, sand));
                    }
                    else if (season == Season.Fall)
                    {
                        // Fall shifts only green parts toward yellow-orange; sand is left as it
                        // is.
                        float amt = solid * fall;
                        hu = Mathf.Lerp(hu, Mathf.Lerp(0.09f, 0.14f, vn), amt);
                        sat = Mathf.Clamp01(sat * Mathf.Lerp(1f, 1.15f, amt));
                        val = Mathf.Clamp01(val * Mathf.Lerp(1f, 1.08f, amt));
                    }
                    else // Summer
                    {
                        // Summer deepens green toward hue 0.27 to 0.31 and darkens it by up to 35%
                        // at full SummerDarkness. Sand-only pixels are skipped.
                        if (solid <= 0.02f) continue;
                        float amt = solid * 0.5f;
                        hu = Mathf.Lerp(hu, Mathf.Lerp(0.27f, 0.31f, vn), amt);
                        sat = Mathf.Clamp01(sat * Mathf.Lerp(1f, 1.15f, amt));
                        val = Mathf.Clamp01(val * Mathf.Lerp(1f, 1f - 0.35f * dark, amt));
                    }
                    c = Color.HSVToRGB(hu, sat, val);
                    px[i].r = c.r; px[i].g = c.g; px[i].b = c.b;
                }
            }
        }
    }

    private static void PaintRockWinter(Px[] px, Color snow)
    {
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a <= 0.01f) continue;
            float leaf = Mathf.Max(Needle(px[i]), Leafiness(px[i]));
            if (leaf <= 0.02f) continue;
            // Foliage scores of 0.625 and above are fully whitened.
            float amt = Mathf.Clamp01(leaf * 1.6f);
            Whiten(ref px[i], snow, amt);
        }
    }

    private static void PaintRockFall(Px[] px, int w, int h, float seed)
    {
        float fall = Mathf.Clamp01(Plugin.FallIntensity.Value * 1.15f);
        for (int y = 0; y < h; y++)
        {
            float v = y / (float)h;
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (px[i].a <= 0.01f) continue;
                float leaf = Mathf.Max(Needle(px[i]), Leafiness(px[i]));
                if (leaf <= 0.02f) continue;
                float hu, s, bv; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out hu, out s, out bv);
                float vn = Fbm(x / (float)w * 5f + seed, v * 5f - seed, 2);
                float yellow = Mathf.Lerp(0.09f, 0.14f, vn);
                // The foliage score is boosted 1.5x and scaled by fall intensity; the hue target
                // varies with noise between 0.09 and 0.14.
                float amt = Mathf.Clamp01(leaf * 1.5f) * fall;
                Color c = Color.HSVToRGB(
                    Mathf.Lerp(hu, yellow, amt),
                    Mathf.Clamp01(s * Mathf.Lerp(1f, 1.15f, amt)),
                    Mathf.Clamp01(bv * Mathf.Lerp(1f, 1.08f, amt)));
                px[i].r = c.r; px[i].g = c.g; px[i].b = c.b;
            }
        }
    }

    // -------------------------------------------------------- verão: folhas mais escuras
    private static void PaintSummer(Px[] px)
    {
        float dark = Plugin.SummerDarkness.Value;
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a <= 0.01f) continue;
            float leaf = Leafiness(px[i]);
            if (leaf <= 0.01f) continue;
            float h, s, v; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out h, out s, out v);
            // At SummerDarkness 1 and full leaf score, value drops to 65%. Swamp foliage moves
            // further toward a bluer green (60% toward 0.27), non-swamp only 35% toward 0.31.
            float amt = leaf * dark;
            h = Mathf.Lerp(h, _swampTex ? 0.27f : 0.31f, (_swampTex ? 0.6f : 0.35f) * amt);
            if (_swampTex) s = Mathf.Clamp01(s * (1f + 0.25f * amt));
            s = Mathf.Clamp01(s * (1f + 0.15f * amt));
            v = Mathf.Clamp01(v * (1f - 0.35f * amt));
            Color c = Color.HSVToRGB(h, s, v);
            px[i].r = c.r; px[i].g = c.g; px[i].b = c.b;
        }
    }

    /// <summary>Pântano: o verde da folhagem vira verde-limão no verão.</summary>
    private static void PaintSwampSummer(Px[] px)
    {
        for (int i = 0; i < px.Length; i++)
        {
            // Only pixels where green is at least 95% of red and 90% of blue are changed, which
            // keeps bark and flowers out.
            if (px[i].a <= 0.01f || px[i].g < px[i].r * 0.95f || px[i].g < px[i].b * 0.9f) continue;
            float h, s, v; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out h, out s, out v);
            // Less saturated pixels get the stronger shift; leafy ranges from 0.5 to 1. For
            // example, saturation 0.2 gives leafy 0.95.
            float leafy = Mathf.Clamp01(1.2f - s * 1.5f) * 0.5f + 0.5f;
            h = Mathf.Lerp(h, 0.29f, 0.65f * leafy);
            // Saturation becomes at least 1.5 times the original.
            s = Mathf.Clamp01(Mathf.Max(s * 1.5f, 0.38f * leafy + s * (1f - leafy)));
            v = Mathf.Clamp01(v * (1f + 0.1f * leafy));
            Color c = Color.HSVToRGB(h, s, v);
            px[i].r = c.r; px[i].g = c.g; px[i].b = c.b;
        }
    }

    private static void Frost(ref Px p, float amount)
    {
        float lum = Lum(p);
        Color fr = new Color(0.8f, 0.85f, 0.95f) * (0.55f + 0.6f * lum);
        // The pixel is first pulled halfway to its own grey, with a small blue lift, then blended
        // toward a pale ice blue scaled by brightness.
        float fr2 = Mathf.Lerp(p.r, lum, 0.5f);
        float fg = Mathf.Lerp(p.g, lum, 0.5f);
        float fb = Mathf.Lerp(p.b, lum, 0.5f) + 0.03f;
        p.r = Mathf.Lerp(fr2, fr.r, amount);
        p.g = Mathf.Lerp(fg, fr.g, amount);
        p.b = Mathf.Lerp(fb, fr.b, amount);
    }

    private static void SnowCaps(Px[] px, int w, int h, Color snow, float strength)
    {
        // Search depth grows with texture height: 1.5 rows per 128, clamped to 1..6. For example,
        // 256 rows gives 3 and 512 rows gives 6.
        int drop = Mathf.Clamp(Mathf.RoundToInt(h / 128f * 1.5f), 1, 6);
        var al = new float[px.Length];
        // Alpha is copied first, so edges are found from the alpha before this pass.
        for (int i = 0; i < px.Length; i++) al[i] = px[i].a;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (al[i] <= 0.3f) continue;
                int top = -1;
                for (int k = 1; k <= drop; k++)
                {
                    int yy = y + k;
                    if (yy >= h) break;
                    // Looks in increasing y for the first transparent pixel. Pixels just before an
                    // edge on that side get snow.
                    if (al[yy * w + x] < 0.3f) { top = k; break; }
                }
                if (top < 0) continue;
                // Fade drops linearly with distance from the edge. With drop 3, distance 1 gets
                // full strength and distance 3 gets a third.
                float fade = strength * (1f - (top - 1f) / drop);
                float lum = Lum(px[i]);
                float luma = 0.85f + 0.15f * lum;
                Color c = snow * luma;
                px[i].r = Mathf.Lerp(px[i].r, c.r, fade);
                px[i].g = Mathf.Lerp(px[i].g, c.g, fade);
                px[i].b = Mathf.Lerp(px[i].b, c.b, fade);
            }
    }

    // -------------------------------------------------------- outono
    private static void PaintFall(Px[] px, int w, int h, SurfaceKind kind, float seed)
    {
        if (kind == SurfaceKind.Rock) { PaintRockFall(px, w, h, seed); return; }
        if (kind == SurfaceKind.Bark) { return; }
        float fall = Plugin.FallIntensity.Value;
        // Only conifers protect the solid trunk core from recolouring.
        bool[] core = kind == SurfaceKind.Conifer ? SolidCore(px, w, h) : null;

        float hueA, hueB, satMul, valMul, mul, drop;
        switch (kind)
        {
            case SurfaceKind.Conifer:
                // Per-kind settings: hue range, saturation and value factors, strength multiplier,
                // and how much leaf drop punches holes. Only the default (deciduous) case drops
                // leaves.
                hueA = 0.11f; hueB = 0.15f; satMul = 1.15f; valMul = 1.1f; mul = Plugin.FallConiferYellow.Value; drop = 0f; break;
            case SurfaceKind.Bush:
                hueA = 0.06f; hueB = 0.14f; satMul = 1.1f; valMul = 0.95f; mul = 0.9f; drop = 0f; break;
            case SurfaceKind.Grass:
                hueA = 0.08f; hueB = 0.13f; satMul = 0.9f; valMul = 1.05f; mul = 1f; drop = 0f; break;
            case SurfaceKind.Moss:
                hueA = 0.09f; hueB = 0.13f; satMul = 1f; valMul = 1.1f; mul = 1.1f; drop = 0f; break;
            default:
                hueA = 0.01f; hueB = 0.12f; satMul = 1.3f; valMul = 0.95f; mul = 1f; drop = 0.18f;
                break;
        }
        // Swamp overrides every kind with a redder, more saturated range. Only swamp deciduous
        // trees also lose leaves.
        if (_swampTex)
        {
            hueA = 0.04f; hueB = 0.1f; satMul = 1.35f; valMul = 1.1f; mul = 1.2f;
            drop = kind == SurfaceKind.Deciduous ? 0.12f : 0f;
        }
        for (int y = 0; y < h; y++)
        {
            float v = y / (float)h;
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (px[i].a <= 0.01f) continue;
                if (core != null && core[i]) continue;
                // Conifers and moss are measured by needle score, deciduous by needle or leaf, and
                // everything else by leaf score only.
                float leaf = kind == SurfaceKind.Conifer || kind == SurfaceKind.Moss ? Needle(px[i])
                    : kind == SurfaceKind.Deciduous ? Mathf.Max(Leafiness(px[i]), Needle(px[i]))
                    : Leafiness(px[i]);
                if (leaf <= 0.02f)
                {
                    // Non-leafy grass pixels still warm slightly: red up to 12%, blue down to 62%,
                    // at 55% of fall intensity.
                    if (kind == SurfaceKind.Grass)
                    {
                        float z = 0.55f * fall;
                        px[i].r = Mathf.Lerp(px[i].r, px[i].r * 1.12f, z);
                        px[i].g = Mathf.Lerp(px[i].g, px[i].g * 0.95f, z);
                        px[i].b = Mathf.Lerp(px[i].b, px[i].b * 0.62f, z);
                    }
                    continue;
                }
                float hu, s, bv; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out hu, out s, out bv);
                float vn = Fbm(x / (float)w * 4f + seed, v * 4f - seed, 2);
                float yellow = Mathf.Lerp(hueA, hueB, vn);
                // Full recolour needs leaf score x fall intensity x multiplier to reach 1.
                float amt = Mathf.Clamp01(leaf * fall * mul);
                Color c = Color.HSVToRGB(
                    Mathf.Lerp(hu, yellow, amt),
                    Mathf.Clamp01(s * Mathf.Lerp(1f, satMul, amt)),
                    Mathf.Clamp01(bv * Mathf.Lerp(1f, valMul, amt)));
                px[i].r = c.r; px[i].g = c.g; px[i].b = c.b;
                if (drop > 0f)
                {
                    // folhas caindo: buracos esparsos na copa
                    float nd = Fbm(x / (float)w * 11f - seed, v * 11f + seed, 2);
                    // Holes appear where noise exceeds 1 - drop. With drop 0.18, noise 0.9 and
                    // full leaf score, alpha falls to 36%.
                    if (nd > 1f - drop) px[i].a *= Mathf.Clamp01(1f - (nd - (1f - drop)) * 8f * leaf);
                }
            }
        }
    }

    // ---------------- primavera
    private static void PaintSpring(Px[] px, int w, int h, SurfaceKind kind, float seed, string texName)
    {
        if (kind == SurfaceKind.Bark) { return; }
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a <= 0.01f) continue;
            float leaf = Leafiness(px[i]);
            if (leaf <= 0.01f) continue;
            float hu, s, v; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out hu, out s, out v);
            // Conifers get 60% of the saturation and darkening change. Hue moves toward 0.28 at
            // full leaf weight for every kind.
            float f = kind == SurfaceKind.Conifer ? 0.6f : 1f;
            s = Mathf.Clamp01(s * (1f + 0.7f * leaf * f) + 0.08f * leaf * f);
            v = Mathf.Clamp01(v * (1f - 0.28f * leaf * f));
            hu = Mathf.Lerp(hu, 0.28f, (_swampTex ? 0.6f : 0.5f) * leaf);
            if (_swampTex)
            {
                s = Mathf.Clamp01(s * (1f + 0.3f * leaf));
                v = Mathf.Clamp01(v * (1f + 0.1f * leaf));
            }
            Color c = Color.HSVToRGB(hu, s, v);
            px[i].r = c.r; px[i].g = c.g; px[i].b = c.b;
        }
        // Conifers get no recoloured flowers, lighter edges or blossoms.
        if (kind == SurfaceKind.Conifer) return;
        bool isGrass = kind == SurfaceKind.Grass;
        if (isGrass) FlowersRecolor(px, w, h, seed, 0.76f, 0.9f, 1.05f);
        // bordas da folhagem mais claras
        bool[] edge = isGrass ? null : EdgeMask(px, w, h, Mathf.Max(1, w / 400));
        if (edge != null)
            for (int i = 0; i < px.Length; i++)
                if (edge[i] && Leafiness(px[i]) > 0.15f)
                {
                    px[i].r = Mathf.Clamp01(px[i].r * 1.18f);
                    px[i].g = Mathf.Clamp01(px[i].g * 1.18f);
                    px[i].b = Mathf.Clamp01(px[i].b * 1.18f);
                }

        if (!Plugin.SpringBlossoms.Value) return;
        float blossom = Mathf.Clamp01(Plugin.BlossomAmount.Value);
        float mix = Mathf.Clamp01(Plugin.SpringColorMix.Value);
        string low = texName.ToLowerInvariant();
        Color[] colors;
        int density;
        float thr;
        Color[] redCols = null; float redChance = 0f;
        if (kind == SurfaceKind.Bush)
        {
            // Bushes use sparser cells (width/28) and more candidates pass; trees use width/24.
            density = Mathf.Max(8, w / 28);
            thr = 0.10f + 0.30f * blossom;
            colors = new Color[] { new Color(1.0f, 0.72f, 0.84f), new Color(1.0f, 0.96f, 0.98f) };
            redCols = Crimson; redChance = 0.6f * mix;
        }
        else if (isGrass)
            return;
        else
        {
            density = Mathf.Max(8, w / 24);
            thr = 0.06f + 0.20f * blossom;
            if (_swampTex)
            {
                // pântano: branco/rosa + lilás
                colors = new Color[]
                {
                    new Color(1.0f, 0.98f, 0.96f), // pétala quase branca
                    new Color(1.0f, 0.78f, 0.88f), // rosa claro
                    new Color(0.85f, 0.7f, 1.0f)   // lilás
                };
            }
            else if (low.Contains("oak"))
                colors = new Color[] { new Color(1f, 0.97f, 0.98f), new Color(1f, 0.82f, 0.9f) };
            else
                colors = new Color[] { new Color(1f, 1f, 1f), new Color(1f, 0.8f, 0.88f) };
            redCols = Crimson; redChance = Mathf.Clamp01(mix * 1.4f) * 0.8f;
        }
        // Red blossoms can appear only near transparent edges, within max(2, round(w/512 x 8))
        // pixels; 1024 wide gives 16.
        bool[] redMask = redCols != null ? EdgeMask(px, w, h, Mathf.Max(2, Mathf.RoundToInt(w / 512f * 8f))) : null;
        // Seeded from the texture name, so the same texture gets the same blossoms on every run
        // and the cache stays consistent.
        var rng = new System.Random(StableHash(texName) ^ 0x51ED); // determinístico por textura
        for (int gy = 0; gy < h; gy += density)
            for (int gx = 0; gx < w; gx += density)
            {
                // One candidate per density x density cell at a random position. For example, 1024
                // wide with density 42 gives 25 x 25 = 625 candidates.
                int x = gx + rng.Next(density), y = gy + rng.Next(density);
                // All four random values are drawn before any rejection, so every cell uses the
                // same amount of the sequence and later cells do not shift.
                double rAmt = rng.NextDouble(), rSize = rng.NextDouble(), rAng = rng.NextDouble() * 6.283, rPick = rng.NextDouble();
                if (x >= w || y >= h || (isGrass && (float)y / h < 0.45f)) continue;
                int i = y * w + x;
                if (px[i].a <= 0.3f) continue;
                if (!isGrass && Leafiness(px[i]) <= 0.15f) continue;
                bool red = redMask != null && redMask[i];
                // Candidates near edges use the red chance, others the blossom threshold. A
                // candidate is drawn only if its random value is at or below that.
                if (rAmt > (red ? redChance : thr)) continue;
                Color[] pool = red ? redCols : colors;
                Color flower = pool[(int)(rPick * pool.Length) % pool.Length];
                // Radius is 42% of the cell size, randomly scaled by 0.75 to 1.25.
                Flower(px, w, h, x, y, density * 0.42f * (0.75f + 0.5f * (float)rSize), (float)rAng, flower, isGrass);
            }
    }

    /// <summary>Recolore os pixels de flor (vermelhos e roxos saturados) para a faixa de matiz dada.</summary>
    private static void FlowersRecolor(Px[] px, int w, int h, float seed, float hueLo, float hueHi, float bright)
    {
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a <= 0.01f) continue;
            float hu, s, v; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out hu, out s, out v);
            if (s < 0.3f) continue;
            if (v < 0.12f) continue;
            // Weight 1 at hue 0 or at 0.94 and above, fading to 0 at 0.08 and 0.86. Hue 0.04 or
            // 0.90 gets a 50% blend.
            float near = hu < 0.5f ? Mathf.Clamp01(1f - hu / 0.08f) : Mathf.Clamp01((hu - 0.860f) / 0.08f);
            if (near <= 0.01f) continue;
            int x = i % w, y = i / w;
            float vn = Fbm(x / (float)w * 3f + seed, y / (float)h * 3f - seed, 2);
            Color c = Color.HSVToRGB(Mathf.Lerp(hueLo, hueHi, vn), Mathf.Clamp01(s * 1.05f), Mathf.Clamp01(v * bright));
            px[i].r = Mathf.Lerp(px[i].r, c.r, near);
            px[i].g = Mathf.Lerp(px[i].g, c.g, near);
            px[i].b = Mathf.Lerp(px[i].b, c.b, near);
        }
    }

    /// <summary>Pontas douradas na grama de verão, em faixas verticais.</summary>
    private static void GoldenTips(Px[] px, int w, int h, float seed, float strength)
    {
        if (strength <= 0.01f) return;
        var ridge = new float[w];
        // Each column gets a ridge weight from 1D noise, so tips form vertical bands rather than a
        // flat gradient.
        for (int x = 0; x < w; x++) ridge[x] = Mathf.Clamp01((Fbm(x / (float)w * 7f + seed, seed * 0.5f, 2) - 0.35f) * 2.5f);
        for (int i = (int)(h * 0.45f) * w; i < px.Length; i++)
        {
            if (px[i].a <= 0.01f) continue;
            int x = i % w; float y = i / w / (float)h;
            if (y < 0.45f) continue;
            float r = ridge[x];
            if (r <= 0f) continue;
            float hu, s, v; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out hu, out s, out v);
            // Saturated pixels outside hue 0.15 to 0.45, such as flowers, are left alone.
            if (s > 0.3f && (hu < 0.15f || hu > 0.45f)) continue;
            // Strength rises smoothly from 45% of the height to 95%. Red goes up to 22%, blue down
            // to half.
            float amt = Mathf.SmoothStep(0f, 1f, (y - 0.45f) / 0.5f) * r * strength;
            if (amt <= 0.01f) continue;
            px[i].r = Mathf.Clamp01(px[i].r * Mathf.Lerp(1f, 1.22f, amt));
            px[i].g = Mathf.Clamp01(px[i].g * Mathf.Lerp(1f, 1.04f, amt));
            px[i].b = px[i].b * Mathf.Lerp(1f, 0.5f, amt);
        }
    }

    /// <summary>Cor de base da grama no outono: mistura de verde, claro, palha e marrom.</summary>
    private static void FallGrassBase(Px[] px, int w, int h, float seed, float strength)
    {
        if (strength <= 0.01f) return;
        Color pale = new Color(1f, 1f, 1f);
        Color straw = new Color(1f, 0.92f, 0.62f);
        Color brown = new Color(0.72f, 0.58f, 0.5f);
        Color green = new Color(0.68f, 0.88f, 0.62f);
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a <= 0.01f) continue;
            float hu, s, v; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out hu, out s, out v);
            if (s > 0.3f && (hu < 0.09f || hu > 0.45f)) continue;
            int x = i % w, y = i / w;
            float n = Fbm(x / (float)w * 2.5f + seed, y / (float)h * 2.5f - seed, 2);
            // Noise picks a target along green, pale, straw, brown, with breaks at 0.3 and 0.6.
            // For example, n = 0.45 lands halfway between pale and straw.
            Color target = n < 0.3f ? Color.Lerp(green, pale, n / 0.3f)
                : n < 0.6f ? Color.Lerp(pale, straw, (n - 0.3f) / 0.3f)
                : Color.Lerp(straw, brown, Mathf.Clamp01((n - 0.6f) / 0.3f));
            // The target is scaled by the pixel's average brightness x 1.1, so blade shading
            // survives.
            float lum = Mathf.Clamp01((px[i].r + px[i].g + px[i].b) / 3f * 1.1f);
            // Strength 0.59 or more replaces the colour fully.
            float amt = Mathf.Clamp01(strength * 1.7f);
            px[i].r = Mathf.Lerp(px[i].r, target.r * lum, amt);
            px[i].g = Mathf.Lerp(px[i].g, target.g * lum, amt);
            px[i].b = Mathf.Lerp(px[i].b, target.b * lum, amt);
        }
    }

    /// <summary>Pontas secas da grama no outono, com base levemente escurecida.</summary>
    private static void FallTips(Px[] px, int w, int h, float seed, float strength)
    {
        if (strength <= 0.01f) return;
        var ridge = new float[w];
        var dry = new bool[w];
        for (int x = 0; x < w; x++)
        {
            ridge[x] = Mathf.Clamp01((Fbm(x / (float)w * 7f + seed, seed * 0.5f, 2) - 0.30f) * 2.5f);
            // Columns where this separate noise exceeds 0.55 get reddish-brown dry tips (green x
            // 0.62); the others turn yellowish (green x 0.9).
            dry[x] = Fbm(x / (float)w * 5f - seed, seed, 1) > 0.55f;
        }
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a <= 0.01f) continue;
            int x = i % w;
            float y = i / w / (float)h;
            float hu, s, v; Color.RGBToHSV(new Color(px[i].r, px[i].g, px[i].b), out hu, out s, out v);
            if (s > 0.3f && (hu < 0.09f || hu > 0.45f)) continue;
            // The first 40% of rows darken slightly by noise, green and blue more than red, and
            // get no tips.
            if (y < 0.4f)
            {
                float seco = Mathf.Clamp01((Fbm(x / (float)w * 3f + seed, y * 3f, 2) - 0.45f) * 3f) * strength * 0.6f;
                px[i].r *= Mathf.Lerp(1f, 0.95f, seco);
                px[i].g *= Mathf.Lerp(1f, 0.82f, seco);
                px[i].b *= Mathf.Lerp(1f, 0.65f, seco);
                continue;
            }
            // Tip strength rises smoothly from 40% to 95% of the height, scaled by the column
            // ridge.
            float amt = Mathf.SmoothStep(0f, 1f, (y - 0.4f) / 0.55f) * ridge[x] * strength;
            if (amt <= 0.01f) continue;
            px[i].r = Mathf.Clamp01(px[i].r * Mathf.Lerp(1f, dry[x] ? 1.3f : 1.28f, amt));
            px[i].g = Mathf.Clamp01(px[i].g * Mathf.Lerp(1f, dry[x] ? 0.62f : 0.9f, amt));
            px[i].b = px[i].b * Mathf.Lerp(1f, dry[x] ? 0.45f : 0.4f, amt);
        }
    }

    /// <summary>Desenha uma flor de cinco pétalas com miolo claro.</summary>
    private static void Flower(Px[] px, int w, int h, int fx, int fy, float radius, float rot, Color col, bool grow)
    {
        int r = Mathf.CeilToInt(radius) + 1;
        for (int y = Mathf.Max(0, fy - r); y < Mathf.Min(h, fy + r + 1); y++)
            for (int x = Mathf.Max(0, fx - r); x < Mathf.Min(w, fx + r + 1); x++)
            {
                int i = y * w + x;
                // Without grow, petals are painted only on already visible pixels. With grow they
                // may cover transparent ones and raise their alpha.
                if (!grow && px[i].a <= 0.3f) continue;
                float dx = x - fx, dy = y - fy;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / radius;
                if (d > 1f) continue;
                // Petal shape: the cosine of 5 x angle gives five lobes whose edge swings between
                // 42% and 100% of the radius.
                float petal = 0.5f + 0.5f * Mathf.Cos(5f * Mathf.Atan2(dy, dx) + rot);
                float edge = 0.42f + 0.58f * Mathf.Pow(petal, 0.7f);
                if (d > edge) continue;
                // Alpha ramps to 1 within about one pixel inside the petal edge, which softens the
                // outline.
                float alpha = Mathf.Clamp01((edge - d) * radius * 0.9f);
                float bright = 0.85f + 0.3f * (1f - d);
                // The inner 22% of the radius is a fixed pale-yellow centre; petals brighten
                // toward it by up to 30%.
                float col_r = (d < 0.22f) ? 1f : col.r * bright;
                float col_g = (d < 0.22f) ? 0.95f : col.g * bright;
                float col_b = (d < 0.22f) ? 0.8f : col.b * bright;
                px[i].r = Mathf.Lerp(px[i].r, Mathf.Clamp01(col_r), alpha);
                px[i].g = Mathf.Lerp(px[i].g, Mathf.Clamp01(col_g), alpha);
                px[i].b = Mathf.Lerp(px[i].b, Mathf.Clamp01(col_b), alpha);
                if (grow && px[i].a < alpha) px[i].a = alpha;
            }
    }

    /// <summary>Pixels opacos a até r pixels de um pixel transparente.</summary>
    private static bool[] EdgeMask(Px[] px, int w, int h, int r)
    {
        var m = new bool[w * h];
        // horizontal
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            int near = 0;
            // Sliding window of width 2r+1 along each row, counting transparent pixels in it.
            // Pixels past the image edge are not counted as transparent.
            for (int x = -r; x < w; x++)
            {
                int add = x + r, drop = x - r - 1;
                if (add < w && px[row + add].a <= 0.3f) near++;
                if (drop >= 0 && px[row + drop].a <= 0.3f) near--;
                // Pixels with a transparent pixel within r columns are marked in this pass.
                if (x >= 0) m[row + x] = near > 0;
            }
        }
        // vertical
        var outMask = new bool[w * h];
        for (int x = 0; x < w; x++)
        {
            int near = 0;
            for (int y = -r; y < h; y++)
            {
                int add2 = y + r, drop2 = y - r - 1;
                if (add2 < h && m[add2 * w + x]) near++;
                if (drop2 >= 0 && m[drop2 * w + x]) near--;
                // The same window down each column over the first pass gives a square
                // neighbourhood. With r = 1, any transparent pixel in the surrounding 3x3 marks
                // the pixel. Only opaque pixels are kept.
                if (y >= 0) outMask[y * w + x] = near > 0 && px[y * w + x].a > 0.3f;
            }
        }
        return outMask;
    }

    internal static SurfaceKind Classify(string name)
    {
        string n = name.ToLowerInvariant();
        // Order matters: "moss" must be the exact name, prefixes come next, and bark words win
        // over grass, conifer and bush words. For example, "Pine_tree_small_dead" is Bark.
        if (n == "moss") return SurfaceKind.Moss;
        if (n.StartsWith("rock:")) return SurfaceKind.Rock;
        // "veg:" names are classified without the prefix, and deciduous results become Bush. For
        // example, "veg:oak_leaf" is Bush.
        if (n.StartsWith("veg:")) { SurfaceKind k = Classify(n.Substring(4)); return k == SurfaceKind.Deciduous || k == SurfaceKind.Bush ? SurfaceKind.Bush : k; }
        if (n.Contains("bark") || n.Contains("dead") || n.Contains("log") || n.Contains("trunk") ||
            n.Contains("stump") || n.Contains("root")) return SurfaceKind.Bark;
        if (n.StartsWith("grass") || n.Contains("grass") || n.StartsWith("clutter") || n.Contains("reed") ||
            n.Contains("cattail") || n.StartsWith("ormbunke") || n == "vass" || n.Contains("rockplants")) return SurfaceKind.Grass;
        // "branch_particle" has to be matched exactly, because other branch names contain "dead"
        // or are swamp branches.
        if (n.Contains("pine") || n.Contains("fir") || n == "branch_particle") return SurfaceKind.Conifer;
        if (n.Contains("bush") || n.Contains("shrub") || n.Contains("cloudberry") || n.Contains("vines")) return SurfaceKind.Bush;
        // Anything unmatched is treated as a broadleaf tree, such as "birch_leaf".
        return SurfaceKind.Deciduous;
    }

    private static float Leafiness(Px p)
    {
        // Swamp foliage uses the wider swamp and needle measures instead.
        if (_swampTex) return Mathf.Max(Needle(p), SwampLeaf(p));
        Color.RGBToHSV(new Color(p.r, p.g, p.b), out float h, out float s, out float v);
        // Hue is a triangle around 0.27 with half-width 0.19. Saturation is scaled by 4 above 0.12
        // and value by 6 above 0.06, each clamped to 0..1.
        float hue = Mathf.Clamp01(1f - Mathf.Abs(h - 0.27f) / 0.19f);
        float sat = Mathf.Clamp01((s - 0.12f) * 4f);
        float val = Mathf.Clamp01((v - 0.06f) * 6f);
        return hue * sat * val;
    }

    /// <summary>Miolo sólido do tronco: trechos opacos largos em cada linha, expandidos e com furos preenchidos.</summary>
    private static bool[] SolidCore(Px[] px, int w, int h)
    {
        var core = new bool[px.Length];
        // A row run counts as trunk when it spans at least 45% of the width. Transparent gaps
        // shorter than about 1% of the width are bridged. For example, 512 wide needs 231 pixels,
        // with gaps of up to 4 bridged.
        int needW = Mathf.CeilToInt(w * 0.45f);
        int gap = Mathf.Max(1, Mathf.RoundToInt(w * 0.01f));
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            int x = 0;
            while (x < w)
            {
                if (px[row + x].a < 0.5f) { x++; continue; }
                int start = x, last = x;
                while (x < w)
                {
                    if (px[row + x].a >= 0.5f) { last = x; x++; continue; }
                    int e = x;
                    while (e < w && px[row + e].a < 0.5f && (e - x) < gap) e++;
                    if (e < w && px[row + e].a >= 0.5f && (e - x) < gap) { x = e; continue; }
                    break;
                }
                // Only visible pixels of a long enough run are marked, so bridged transparent
                // pixels stay outside the core.
                if (last + 1 - start >= needW) for (int sx = start; sx <= last; sx++) if (px[row + sx].a > 0.01f) core[row + sx] = true;
            }
        }
        // Growth runs before the fill, so the gaps filled afterwards include those between grown
        // areas.
        GrowCore(px, w, h, core);
        FillEnclosed(px, w, h, core);
        return core;
    }

    /// <summary>Preenche os vãos curtos entre pixels do miolo, na horizontal e na vertical.</summary>
    private static void FillEnclosed(Px[] px, int w, int h, bool[] core)
    {
        // Gaps up to 15% of the width in a row, or 15% of the height in a column, are filled, but
        // only where pixels are visible.
        int maxRow = Mathf.Max(2, Mathf.RoundToInt(w * 0.15f));
        int maxCol = Mathf.Max(2, Mathf.RoundToInt(h * 0.15f));
        var add = new List<int>();
        for (int y = 0; y < h; y++)
        {
            int row = y * w, prev = -1;
            for (int x = 0; x < w; x++)
            {
                if (!core[row + x]) continue;
                if (prev >= 0 && x - prev > 1 && x - prev <= maxRow)
                    for (int k = prev + 1; k < x; k++) if (px[row + k].a > 0.01f) add.Add(row + k);
                prev = x;
            }
        }
        for (int x = 0; x < w; x++)
        {
            int prev = -1;
            for (int y = 0; y < h; y++)
            {
                if (!core[y * w + x]) continue;
                if (prev >= 0 && y - prev > 1 && y - prev <= maxCol)
                    for (int k = prev + 1; k < y; k++) if (px[k * w + x].a > 0.01f) add.Add(k * w + x);
                prev = y;
            }
        }
        // Both passes read the core as it was before filling, because additions are applied only
        // here.
        foreach (int i in add) core[i] = true;
    }

    /// <summary>Expande o miolo para pixels opacos vizinhos que não são agulha, perto das linhas onde ele já existe.</summary>
    private static void GrowCore(Px[] px, int w, int h, bool[] core)
    {
        var inBand = new bool[h];
        // Growth is limited to rows within 8% of the height of a row that already has core.
        int band = Mathf.Max(2, Mathf.RoundToInt(h * 0.08f));
        bool any = false;
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
                if (core[row + x])
                {
                    any = true;
                    // The first core pixel in a row is enough to mark that row's band.
                    for (int j = Mathf.Max(0, y - band); j <= Mathf.Min(h - 1, y + band); j++)
                        inBand[j] = true;
                    break;
                }
        }
        if (!any) return;
        var q = new Queue<int>();
        for (int i = 0; i < core.Length; i++) if (core[i]) q.Enqueue(i);
        while (q.Count > 0)
        {
            int i = q.Dequeue();
            int x = i % w, y = i / w;
            for (int k = 0; k < 4; k++)
            {
                int nx = x + (k == 0 ? 1 : k == 1 ? -1 : 0);
                int ny = y + (k == 2 ? 1 : k == 3 ? -1 : 0);
                if (nx < 0 || ny < 0 || nx >= w || ny >= h || !inBand[ny]) continue;
                int j = ny * w + nx;
                // Breadth-first growth in four directions into opaque neighbours. Strong needle
                // pixels (score 0.8 or more) stop it, so branches are not swallowed into the
                // trunk.
                if (core[j] || px[j].a < 0.5f) continue;
                if (Needle(px[j]) >= 0.8f) continue;
                core[j] = true;
                q.Enqueue(j);
            }
        }
    }

    private static float SwampLeaf(Px p)
    {
        Color.RGBToHSV(new Color(p.r, p.g, p.b), out float h, out float s, out float v);
        // Hue is a triangle around 0.20 with half-width 0.14; saturation reaches 1 at about 0.23.
        // Near-black pixels score 0.
        float hue = Mathf.Clamp01(1f - Mathf.Abs(h - 0.20f) / 0.14f);
        float sat = Mathf.Clamp01((s - 0.06f) * 6f);
        if (v < 0.03f) return 0f;
        return hue * sat;
    }

    private static float Needle(Px p)
    {
        Color.RGBToHSV(new Color(p.r, p.g, p.b), out float h, out float s, out float v);
        // Hue is a triangle around 0.32 scaled by 1.8: within about 0.098 of 0.32 it scores 1, and
        // it reaches 0 at 0.22 away. Saturation reaches 1 at 0.28.
        float hue = Mathf.Clamp01((1f - Mathf.Abs(h - 0.32f) / 0.22f) * 1.8f);
        float sat = Mathf.Clamp01((s - 0.08f) * 5f);
        if (v < 0.02f) return 0f;
        return hue * sat;
    }

    /// <summary>
    /// Luminance with the standard Rec. 601 weights.
    /// </summary>
    private static float Lum(Px p) { return p.r * 0.299f + p.g * 0.587f + p.b * 0.114f; }

    // ---------- leitura da GPU ----------
    private static Color32[] ReadBack(Texture src, int maxSize, out int w, out int h)
    {
        w = src.width; h = src.height;
        // Scale factor limits the longer side to maxSize and never enlarges. For example,
        // 4096x2048 with 1024 gives 1024x512. Each side is kept at 4 or more.
        float s = Mathf.Min(1f, maxSize / (float)Mathf.Max(w, h));
        w = Mathf.Max(4, Mathf.RoundToInt(w * s));
        h = Mathf.Max(4, Mathf.RoundToInt(h * s));
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture prev = RenderTexture.active;
        // Blitting into a temporary render texture lets compressed or unreadable source textures
        // be read back.
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
        tex.Apply(false);
        // The previous active render texture is restored and the temporary one released, leaving
        // render state as it was.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Color32[] px = tex.GetPixels32();
        UnityEngine.Object.Destroy(tex);
        return px;
    }

    /// <summary>Textura de chão que mistura a cor original com palha, na proporção dada por green.</summary>
    internal static Texture2D FallGroundMix(Texture original, Color32 straw, float green)
    {
        try
        {
            Color32[] src = null;
            int sw = 0, sh = 0;
            if (original != null && original.width >= 2)
                src = ReadBack(original, 128, out sw, out sh);
            Color32 fallback = new Color32(112, 138, 62, 255);
            const int size = 128;
            float[] raw = new float[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    raw[y * size + x] = TileableFbm(x / (float)size, y / (float)size, 3f, 3);
            var idx = new int[raw.Length];
            for (int i = 0; i < idx.Length; i++)
                idx[i] = i;
            // Same rank normalisation as MixGrid, so noise ranks are spread evenly from 0 to 1.
            Array.Sort(raw.Clone() as float[], idx);
            var rank = new float[raw.Length];
            for (int i = 0; i < idx.Length; i++)
                rank[idx[i]] = i / (float)(idx.Length - 1);
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    // Nearest-neighbour sampling from the read-back size into the 128x128 tile.
                    Color32 o = src != null
                        ? src[Math.Min(sh - 1, y * sh / size) * sw + Math.Min(sw - 1, x * sw / size)]
                        : fallback;
                    // Pixels ranked below green - 0.08 keep the original colour, those above green
                    // + 0.08 become straw, with a smoothstep between. For example, green 0.7 keeps
                    // about 70% of the tile original.
                    float q = Mathf.Clamp01((rank[i] - (green - 0.08f)) / 0.16f);
                    Color32 c = Color32.Lerp(o, straw, q * q * (3 - 2 * q));
                    c.a = 255;
                    px[i] = c;
                }
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "valheimseasons_fallground_mix",
                wrapMode = original != null ? original.wrapMode : TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            tex.SetPixels32(px);
            // Builds mips and drops the CPU copy.
            tex.Apply(true, true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return tex;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("FallGrassGreen: could not mix the grass ground color (" + e.Message + ")");
            return null;
        }
    }

    /// <summary>Hash das definições que afetam a pintura; entra no nome do arquivo de cache.</summary>
    private static string SettingsHash(SurfaceKind kind)
    {
        Color snow = Plugin.SnowColor.Value;
        // Fields are formatted to two decimals, so settings that differ by less than that can
        // round to the same hash. Kind and AlgorithmVersion are included too.
        string key = $"{AlgorithmVersion}|{kind}|{Plugin.SnowCoverage.Value:F2}|{snow.r:F2},{snow.g:F2},{snow.b:F2}|"
            + $"{Plugin.FallIntensity.Value:F2}|{Plugin.FallConiferYellow.Value:F2}|{Plugin.MaxTextureSize.Value}|"
            + $"{Plugin.WinterBareTrees.Value}|{Plugin.SummerDarkness.Value:F2}|{Plugin.SpringBlossoms.Value}|{Plugin.BlossomAmount.Value:F2}|{Plugin.SpringColorMix.Value:F2}|"
            + $"{Plugin.SummerGoldenGrass.Value:F2}|{Plugin.SummerFlowers.Value}|{Plugin.SwampSummerOn.Value}|{Plugin.PlainsGoldenGrass.Value:F2}|{Plugin.FallGrassColor.Value:F2}|{Plugin.WinterDryBranches.Value:F2}";
        unchecked
        {
            int h = 17; foreach (char c in key) h = h * 31 + c;
            // Eight hex digits of a base-31 polynomial hash, kept non-negative.
            return (h & 0x7fffffff).ToString("x8");
        }
    }

    private static string Sanitize(string s)
    {
        // Every character not allowed in a file name becomes '_'.
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    // ---------- utilitários de cor ----------
    private static byte ToByte(float f) { return (byte)Mathf.Clamp(Mathf.RoundToInt(f * 255f), 0, 255); }

    private static float Fbm(float x, float y, int octaves)
    {
        // Each octave doubles the frequency (x 2.03) and halves the weight. The sum is divided by
        // the total weight, so the result is a weighted average of the octave samples.
        float v = 0f, a = 0.5f, n = 0f;
        for (int o = 0; o < octaves; o++)
        {
            v += Noise.Perlin(x, y) * a;
            n += a; x *= 2.03f; y *= 2.03f; a *= 0.5f;
        }
        return v / n;
    }

    private static float TileableFbm(float u, float v, float freq, int octaves)
    {
        // Four copies offset by one period are blended by u and v. At u = 0 and u = 1, and
        // likewise for v, the blend evaluates the same points, so the noise repeats across 0..1
        // without seams.
        float n00 = Fbm(u * freq, v * freq, octaves);
        float n10 = Fbm((u - 1f) * freq, v * freq, octaves);
        float n01 = Fbm(u * freq, (v - 1f) * freq, octaves);
        float n11 = Fbm((u - 1f) * freq, (v - 1f) * freq, octaves);
        float a = Mathf.Lerp(n00, n10, u), b = Mathf.Lerp(n01, n11, u);
        return Mathf.Lerp(a, b, v);
    }

    // ---------- tipos ----------
    private struct Px { public float r, g, b, a; }

    /// <summary>
    /// Result of Request and RequestMix: Ready returns a texture now, Skip means nothing will be
    /// produced, Pending means to call Pump and ask again.
    /// </summary>
    internal enum Status { Ready, Skip, Pending }
}
