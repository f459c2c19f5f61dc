// Stand-in for the engine (UnityEngine): shaders, materials, textures that hold their pixels, render textures and
// Blit, renderers, meshes, LOD groups, render settings, system info, sprites, player prefs and scenes.
// Host-facing: SystemInfo.graphicsDeviceType is settable (Null for a headless run), Shader.GetGlobalFloat/Texture
// read what SetGlobal* stored, SceneManager.LoadScene(name) names the active scene (objects are kept).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Material properties and shader globals are keyed by Shader.PropertyToID, which numbers names
    /// from 0 in first-use order. Textures and render textures keep their pixels on the CPU, so
    /// ReadPixels, Blit and the raw data calls copy real Color32 arrays.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();
        private static readonly Dictionary<int, float> GlobalFloats = new Dictionary<int, float>();
        private static readonly Dictionary<int, Texture> GlobalTextures = new Dictionary<int, Texture>();

        private Shader() { }

        // One shader object per name; any name is found.
        public static Shader Find(string name)
        {
            // A name that no shader has still gives a shader here, unlike Unity, where Shader.Find
            // returns null.
            lock (Shaders)
            {
                if (!Shaders.TryGetValue(name, out Shader s) || s == null) Shaders[name] = s = new Shader { name = name };
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) { Ids[name] = id = Names.Count; Names.Add(name); }
                return id;
            }
        }

        internal static string IdToName(int id) { lock (Ids) return Names[id]; }

        public static void SetGlobalFloat(int id, float value) => GlobalFloats[id] = value;
        public static void SetGlobalTexture(int id, Texture value) => GlobalTextures[id] = value;
        public static float GetGlobalFloat(int id) => GlobalFloats.TryGetValue(id, out float v) ? v : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static Texture GetGlobalTexture(int id) => GlobalTextures.TryGetValue(id, out Texture t) ? t : null;
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
    }

    // Named properties in one store by id; a material holds a property once it is set.
    public class Material : Object
    {
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _textures = new Dictionary<int, Texture>(source._textures);
            _colors = new Dictionary<int, Color>(source._colors);
            _floats = new Dictionary<int, float>(source._floats);
        }

        private static int Id(string name) => Shader.PropertyToID(name);

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// A property counts only after it has been set on this material, unlike Unity, where
        /// HasProperty is true for any property the shader declares.
        /// </summary>
        public bool HasProperty(int id) => _textures.ContainsKey(id) || _colors.ContainsKey(id) || _floats.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Id(name));

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            foreach (int id in _textures.Keys) names.Add(Shader.IdToName(id));
            return names.ToArray();
        }

        public void SetTexture(int id, Texture t) => _textures[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Id(name), t);
        public Texture GetTexture(int id) => _textures.TryGetValue(id, out Texture t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Id(name));
        public void SetColor(int id, Color c) => _colors[id] = c;
        public void SetColor(string name, Color c) => SetColor(Id(name), c);
        public Color GetColor(int id) => _colors.TryGetValue(id, out Color c) ? c : default;
        public Color GetColor(string name) => GetColor(Id(name));
        public void SetFloat(int id, float v) => _floats[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Id(name), v);
        public float GetFloat(int id) => _floats.TryGetValue(id, out float v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Id(name));
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        internal int w, h;

        internal Texture() { }

        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        // Level-0 pixels, rows bottom-up.
        internal virtual Color32[] Pixels => new Color32[w * h];
    }

    // Pixels are kept as Color32 per mip level; every format is held as 4 bytes a pixel (RGBA).
    public sealed class Texture2D : Texture
    {
        private readonly Color32[][] _mips;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain ? -1 : 1, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            w = width; h = height;
            format = textureFormat;
            int full = 1;
            for (int m = Math.Max(width, height); m > 1; m >>= 1) full++;
            int n = mipCount < 1 ? full : Math.Min(mipCount, full);
            _mips = new Color32[n][];
            for (int i = 0; i < n; i++) _mips[i] = new Color32[W(i) * H(i)];
        }

        private int W(int mip) => Math.Max(1, w >> mip);
        private int H(int mip) => Math.Max(1, h >> mip);

        public TextureFormat format { get; }
        public int mipmapCount => _mips.Length;
        internal override Color32[] Pixels => _mips[0];

        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel) => (Color32[])_mips[miplevel].Clone();
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors.Length != _mips[miplevel].Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            _mips[miplevel] = (Color32[])colors.Clone();
        }

        public void Apply() => Apply(true);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        // updateMipmaps rebuilds levels 1.. from level 0 (2x2 average); the pixels stay readable.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!updateMipmaps) return;
            for (int m = 1; m < _mips.Length; m++)
            {
                Color32[] src = _mips[m - 1], dst = _mips[m];
                int sw = W(m - 1), sh = H(m - 1), dw = W(m), dh = H(m);
                for (int y = 0; y < dh; y++)
                    for (int x = 0; x < dw; x++)
                    {
                        int r = 0, g = 0, b = 0, a = 0;
                        for (int k = 0; k < 4; k++)
                        {
                            Color32 c = src[Math.Min(y * 2 + (k >> 1), sh - 1) * sw + Math.Min(x * 2 + (k & 1), sw - 1)];
                            r += c.r; g += c.g; b += c.b; a += c.a;
                        }
                        dst[y * dw + x] = new Color32((byte)(r / 4), (byte)(g / 4), (byte)(b / 4), (byte)(a / 4));
                    }
            }
        }

        /// <summary>
        /// The body is empty: format stays RGBA32 and the pixels are unchanged, unlike Unity, which
        /// converts the texture to a compressed format.
        /// </summary>
        public void Compress(bool highQuality) { }

        // All mip levels, level 0 first, RGBA bytes.
        public byte[] GetRawTextureData()
        {
            var data = new byte[RawSize];
            int i = 0;
            foreach (Color32[] level in _mips)
                foreach (Color32 c in level) { data[i++] = c.r; data[i++] = c.g; data[i++] = c.b; data[i++] = c.a; }
            return data;
        }

        private int RawSize
        {
            get
            {
                int size = 0;
                foreach (Color32[] level in _mips) size += level.Length * 4;
                return size;
            }
        }

        public void LoadRawTextureData(byte[] data)
        {
            int size = RawSize;
            if (data == null || data.Length != size)
                throw new ArgumentException("LoadRawTextureData: wrong amount of data (" + (data?.Length ?? 0) + " bytes, texture needs " + size + ")");
            int i = 0;
            foreach (Color32[] level in _mips)
                for (int p = 0; p < level.Length; p++, i += 4) level[p] = new Color32(data[i], data[i + 1], data[i + 2], data[i + 3]);
        }

        // Copies a block of RenderTexture.active into level 0 at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture nothing is copied, unlike Unity, which then reads from
            // the screen.
            if (rt == null) return;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int rx = sx + x, ry = sy + y, tx = destX + x, ty = destY + y;
                    if (rx < 0 || ry < 0 || rx >= rt.w || ry >= rt.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    _mips[0][ty * w + tx] = rt.pixels[ry * rt.w + rx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        internal readonly Color32[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            w = width; h = height;
            pixels = new Color32[width * height];
        }

        internal override Color32[] Pixels => pixels;

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores format and readWrite, unlike Unity, which
        /// reuses textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public sealed class Graphics
    {
        // Copies source's level 0 into dest, scaled bilinearly to dest's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left as it was, unlike Unity, where Blit makes dest the
            // active render target.
            Color32[] src = source.Pixels;
            int sw = source.width, sh = source.height;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                {
                    float u = Mathf.Clamp((x + 0.5f) * sw / dest.w - 0.5f, 0f, sw - 1), v = Mathf.Clamp((y + 0.5f) * sh / dest.h - 0.5f, 0f, sh - 1);
                    int x0 = (int)u, y0 = (int)v, x1 = Math.Min(x0 + 1, sw - 1), y1 = Math.Min(y0 + 1, sh - 1);
                    float fx = u - x0, fy = v - y0;
                    Color c = Color.Lerp(Color.Lerp(src[y0 * sw + x0], src[y0 * sw + x1], fx),
                        Color.Lerp(src[y1 * sw + x0], src[y1 * sw + x1], fx), fy);
                    dest.pixels[y * dest.w + x] = c;
                }
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private Bounds? _local;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        // Local box; when not set, the MeshFilter's mesh bounds.
        public Bounds localBounds
        {
            get
            {
                if (_local.HasValue) return _local.Value;
                MeshFilter mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.2f);
            }
            set => _local = value;
        }

        // World box: the local box through the transform.
        public Bounds bounds => localBounds.Transformed(transform.localToWorldMatrix);

        internal override void Cloned() => _materials = (Material[])_materials.Clone();
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];
        private readonly Dictionary<int, Vector2[]> _uvs = new Dictionary<int, Vector2[]>();

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])value.Clone(); }
        public int vertexCount => _vertices.Length;

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
        /// <summary>
        /// The submesh index is ignored and the whole triangle list is replaced, unlike Unity,
        /// which sets only that submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => _triangles = triangles.ToArray();
        /// <summary>
        /// Both recalculate calls do nothing here; Unity computes normals and tangents from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public sealed class RenderSettings : Object
    {
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
    }

    public sealed class SystemInfo
    {
        // Settable by the host (Null for a headless run).
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory and are lost when the process ends, unlike Unity, which saves
        /// PlayerPrefs to disk.
        /// </summary>
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => Strings.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => Strings[key] = value;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Vulkan = 21 }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public class SceneManager
    {
        private static string _active = "";

        public static Scene GetActiveScene() => new Scene { name = _active };

        // Only names the active scene; no object is unloaded.
        public static void LoadScene(string sceneName) => _active = sceneName;
    }
}
