// Stand-in for the loader (BepInEx): a key with optional modifier keys, as a config value.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Holds a key plus modifiers as the text "Mod + Key". IsDown here ignores other modifier keys
    /// being held, whereas BepInEx does not report the shortcut as down while a modifier outside it
    /// is held.
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        // The main key went down this frame while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        // "F8", "LeftControl + F8" (modifiers first); empty for None.
        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Append(MainKey));

        public static KeyboardShortcut Deserialize(string str) => TryParse(str, out KeyboardShortcut k) ? k : Empty;

        internal static bool TryParse(string str, out KeyboardShortcut shortcut)
        {
            shortcut = Empty;
            var keys = new List<KeyCode>();
            foreach (string part in (str ?? "").Split('+'))
            {
                if (part.Trim().Length == 0) continue;
                if (!Enum.TryParse(part.Trim(), true, out KeyCode k)) return false;
                keys.Add(k);
            }
            if (keys.Count > 0) shortcut = new KeyboardShortcut(keys[keys.Count - 1], keys.Take(keys.Count - 1).ToArray());
            return true;
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
        public override string ToString() => Serialize();
    }
}
