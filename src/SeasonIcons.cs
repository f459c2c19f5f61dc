/*
 * Produces 32x32 status effect sprites. Load turns an embedded raw RGBA resource into a sprite.
 * Make draws a flat tinted shape and caches it by season name plus tint, so repeated calls share
 * one sprite.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValheimSeasons
{
    /// <summary>Status effect icons: art the plugin carries (none ships today), or one drawn at run time.</summary>
    internal static class SeasonIcons
    {
        private const int Size = 32;
        private static readonly Dictionary<string, Sprite> _made = new Dictionary<string, Sprite>();

        /// <summary>The embedded icon ValheimSeasons.icons.&lt;name&gt;.rgba (32x32 raw RGBA), or null.</summary>
        internal static Sprite Load(string name)
        {
            using (Stream s = typeof(SeasonIcons).Assembly.GetManifestResourceStream("ValheimSeasons.icons." + name + ".rgba"))
            {
                if (s == null) return null;
                var data = new byte[Size * Size * 4];
                // A single Read must return all 4096 bytes (32 x 32 x 4); a shorter read gives
                // null instead of a partly filled texture.
                if (s.Read(data, 0, data.Length) != data.Length) return null;
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(data);
                tex.Apply(false);
                return Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
            }
        }

        /// <summary>Draws a small tinted icon: a sun with rays for summer, a six-armed flake for winter,
        /// a round disc otherwise.</summary>
        internal static Sprite Make(string season, Color tint)
        {
            string key = season + ColorUtility.ToHtmlStringRGB(tint);
            // A cached sprite whose Unity object was destroyed compares equal to null, so it is
            // drawn again.
            if (_made.TryGetValue(key, out Sprite made) && made != null) return made;
            var px = new Color32[Size * Size];
            // c is 15.5: the centre between pixels 15 and 16, and the radius of the filled shapes.
            float c = (Size - 1) / 2f;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float dx = x - c, dy = y - c, r = Mathf.Sqrt(dx * dx + dy * dy);
                    float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                    bool on;
                    // Winter keeps a 12-degree spoke every 60 degrees, six arms. For example,
                    // angle 62 gives Repeat(77, 60) = 17, and 17 - 15 = 2, under 6, so the pixel
                    // is on. Summer is a core of radius c/2 plus eight 12-degree rays, where the
                    // angle mod 45 is below 12.
                    if (season == "Winter") on = r < c && Mathf.Abs(Mathf.Repeat(angle + 15f, 60f) - 15f) < 6f;
                    else if (season == "Summer") on = r < c * 0.5f || (r < c && Mathf.Repeat(angle, 45f) < 12f);
                    else on = r < c * 0.8f;
                    Color col = tint;
                    // Pixels off the shape keep the tint but get alpha 0, so they are transparent.
                    col.a = on ? 1f : 0f;
                    px[y * Size + x] = col;
                }
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.SetPixels32(px);
            tex.Apply(false);
            return _made[key] = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
        }
    }
}
