/*
 * Keeps story state in the world's global keys, each named rws_ plus a lowercased name. Flags are
 * bare keys, while numbers and texts are stored as the key, a space and the value. Readers return
 * false, 0 or an empty string when ZoneSystem is not up or the key is absent. Writers check the
 * name with Story.GoodName and skip writes that would not change the stored value, so each logged
 * write is a real change. A zero number or empty text removes its key instead of storing it. All,
 * Texts and Clear walk the whole key list, and Clear removes every key of the prefix whatever its
 * kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The game's own memory: the global keys rws_* (ZoneSystem global keys,
    /// a value after a space) hold what happened in the world. They travel
    /// with the world file. Every write is logged with the key count.
    /// </summary>
    internal static class StoryWorld
    {
        internal const string Prefix = "rws_";
        private static int _writes;

        private static string Cost()   // every write costs the save file: count keys and writes
        {
            // Counts the call before reading the key total, so the first logged write shows
            // "writes 1".
            _writes++;
            return " (keys " + (ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys().Count : 0) + ", writes " + _writes + ")";
        }

        /// <summary>
        /// Lowercasing makes names case-insensitive: Flag("Gate") and Flag("gate") read the same
        /// key, and a null name maps to the bare prefix.
        /// </summary>
        private static string K(string name) { return Prefix + (name ?? "").ToLowerInvariant(); }

        internal static bool Flag(string name)
        {
            return ZoneSystem.instance != null && Story.GoodName(name) && ZoneSystem.instance.GetGlobalKey(K(name));
        }

        internal static void SetFlag(string name, bool on)
        {
            if (ZoneSystem.instance == null || !Story.GoodName(name) || Flag(name) == on) return;
            if (on) ZoneSystem.instance.SetGlobalKey(K(name));
            else ZoneSystem.instance.RemoveGlobalKey(K(name));
            Story.Log("world " + (on ? "flag " : "unflag ") + name + Cost());
        }

        internal static int Var(string name)
        {
            string v;
            int n;
            // A missing key or a value that is not a plain integer both read as 0: "rws_gold 12"
            // gives 12 and "rws_gold x" gives 0.
            return ZoneSystem.instance != null && Story.GoodName(name) && ZoneSystem.instance.GetGlobalKey(K(name), out v)
                && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        internal static void SetVar(string name, int v)
        {
            if (ZoneSystem.instance == null || !Story.GoodName(name) || Var(name) == v) return;
            // Var reads an absent key as 0, so storing 0 is done by removing the key.
            if (v == 0) ZoneSystem.instance.RemoveGlobalKey(K(name));
            else ZoneSystem.instance.SetGlobalKey(K(name) + " " + v.ToString(CultureInfo.InvariantCulture));
            Story.Log("world var " + name + " = " + v + Cost());
        }

        internal static void Remove(string name)
        {
            // Removes without checking that the key exists, yet still counts a write. The text
            // Cost returns is not logged here.
            if (ZoneSystem.instance != null && Story.GoodName(name)) { ZoneSystem.instance.RemoveGlobalKey(K(name)); Cost(); }
        }

        internal static string Text(string name)
        {
            string v;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(K(name), out v) ? v : "";
        }

        internal static void SetText(string name, string text)
        {
            // Stored text is lowercased, so the new text is lowercased too before comparing:
            // setting "Open" over "open" writes nothing.
            if (ZoneSystem.instance == null || !Story.GoodName(name) || Text(name) == (text ?? "").ToLowerInvariant()) return;
            if (string.IsNullOrEmpty(text)) ZoneSystem.instance.RemoveGlobalKey(K(name));
            else ZoneSystem.instance.SetGlobalKey(K(name) + " " + text.ToLowerInvariant());
            Story.Log("world text " + name + " = " + text + Cost());
        }

        /// <summary>Every string key of this prefix as (name, value).</summary>
        internal static List<KeyValuePair<string, string>> Texts(string prefix)
        {
            List<KeyValuePair<string, string>> kept = new List<KeyValuePair<string, string>>();
            if (ZoneSystem.instance == null) return kept;
            string want = Prefix + prefix.ToLowerInvariant();
            foreach (string k in ZoneSystem.instance.GetGlobalKeys())
            {
                int cut = k.IndexOf(' ');
                // Only keys with a value after a space count. The name is the part between the
                // prefix and that space, so "rws_door_a shut" with prefix "door_" gives ("door_a",
                // "shut").
                if (cut > 0 && k.StartsWith(want, StringComparison.Ordinal))
                    kept.Add(new KeyValuePair<string, string>(k.Substring(Prefix.Length, cut - Prefix.Length), k.Substring(cut + 1)));
            }
            return kept;
        }

        internal static List<string> All()
        {
            List<string> out_ = new List<string>();
            if (ZoneSystem.instance == null) return out_;
            foreach (string k in ZoneSystem.instance.GetGlobalKeys())
                if (k.StartsWith(Prefix)) out_.Add(k.Substring(Prefix.Length));
            out_.Sort();
            return out_;
        }

        internal static int Clear()
        {
            List<string> all = All();
            foreach (string k in all)
            {
                int cut = k.IndexOf(' ');
                // All returns names with any value still attached. Cutting at the space rebuilds
                // the same bare key name that the other removals in this class pass.
                ZoneSystem.instance.RemoveGlobalKey(Prefix + (cut < 0 ? k : k.Substring(0, cut)));
            }
            if (all.Count > 0) Story.Log("world story cleared (" + all.Count + " keys)");
            return all.Count;
        }
    }
}
