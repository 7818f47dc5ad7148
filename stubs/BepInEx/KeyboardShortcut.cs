// Stand-in for the BepInEx mod loader: KeyboardShortcut (a main key plus held modifiers, read from UnityEngine.Input).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // The main key first, then the modifiers (distinct, sorted).
        readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Length > 0)
                throw new ArgumentException("Can't set modifiers without a main key.");
            var mods = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k);
            _allKeys = new[] { mainKey }.Concat(mods).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _allKeys == null ? Enumerable.Empty<KeyCode>() : _allKeys.Skip(1);

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>
        /// In this stub, other keys held alongside are ignored, unlike BepInEx, where IsDown is
        /// false while any key outside the shortcut is held.
        /// </summary>
        bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        /// <summary>"F8" or "F8 + LeftControl", as in the .cfg file.</summary>
        public string Serialize() => _allKeys == null ? "" : string.Join(" + ", _allKeys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            var parts = (str ?? "").Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0) return Empty;
            // In this stub, a part that names no KeyCode makes Enum.Parse throw out of
            // Deserialize, unlike BepInEx, which logs the failed keybind and returns Empty.
            var keys = parts.Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
