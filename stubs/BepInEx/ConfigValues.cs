// Stand-in for the loader (BepInEx): how config values are written to and read from the file.
using System;
using System.Globalization;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Writes config values as text and reads them back for strings, bools, ints, floats, colours,
    /// shortcuts and enums. Any other type fails in TryParse here, which returns false. BepInEx
    /// also converts other numeric types such as long and double.
    /// </summary>
    internal static class ConfigValues
    {
        internal static string Serialize(object value, Type type)
        {
            if (type == typeof(string)) return ((string)value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(Color)) return ColorToHex((Color)value);
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = (text ?? "").Trim();
            if (type == typeof(string)) value = Unescape(text);
            else if (type == typeof(bool)) { if (bool.TryParse(text, out bool b)) value = b; }
            else if (type == typeof(int)) { if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i; }
            else if (type == typeof(float)) { if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f; }
            else if (type == typeof(Color)) { if (TryParseHex(text, out Color c)) value = c; }
            else if (type == typeof(KeyboardShortcut)) { if (KeyboardShortcut.TryParse(text, out KeyboardShortcut k)) value = k; }
            else if (type.IsEnum) { if (Enum.TryParse(type, text, true, out object e)) value = e; }
            return value != null;
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[i + 1];
                    if (n == '\\' || n == 'n' || n == 'r')
                    {
                        sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : '\\');
                        i++;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // RRGGBBAA
        private static string ColorToHex(Color c) => Byte(c.r) + Byte(c.g) + Byte(c.b) + Byte(c.a);

        private static string Byte(float v) => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("X2");

        private static bool TryParseHex(string text, out Color c)
        {
            c = default;
            text = text.TrimStart('#');
            if ((text.Length != 6 && text.Length != 8)
                || !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (text.Length == 6) v = (v << 8) | 0xFF;
            c = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }
}
