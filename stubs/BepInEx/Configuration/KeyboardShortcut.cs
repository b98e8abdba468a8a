// Stand-in for BepInEx's KeyboardShortcut (no BepInEx here): a main key with modifiers, read against UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        readonly KeyCode[] _mods;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _mods ?? new KeyCode[0];
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _mods = modifiers == null ? new KeyCode[0] : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray(); }

        /// <summary>
        /// Only the listed modifiers are checked; BepInEx also fails the test while keys outside
        /// the shortcut, such as an extra modifier, are held.
        /// </summary>
        bool ModsHeld() => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModsHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModsHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModsHeld();

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string str)
        {
            // Bad text gives Empty silently here; BepInEx also logs an error.
            try
            {
                var keys = (str ?? "").Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception) { return Empty; }
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()));
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
