/*
 * Holds the settings for one place: who it is, how far it may sit from others, the words for its
 * states, its storage keys and the rules tied to each state. States count from 1, and each state
 * can have numbered sub-states listed in Subs. Word lookups give back the number itself when it is
 * out of range. Every storage key is KeyBase with a suffix. LitAt checks a prefab against the
 * state thresholds in LitFrom.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx;

namespace WeldaVex
{
    internal class LocDef
    {
        internal string Id, Title;
        internal Heightmap.Biome Biome = Heightmap.Biome.Meadows;
        internal string Near = "";
        internal System.Collections.Generic.Dictionary<string, float> Apart =
            new System.Collections.Generic.Dictionary<string, float>();
        internal float Min = 300f, Max = 1500f, Far = 3000f, Clear = 40f,
                       NoBuild = 30f, BareRound = 0f;
        internal string[] Words = {"закинута"};
        internal string[][] Subs = { new string[0] };
        /// <summary>
        /// Since states count from 1, this is the highest state that WordOf can name; the default
        /// Words gives 1.
        /// </summary>
        internal int Last { get { return Words.Length; } }
        /// <summary>
        /// Matches the Id or any alias by exact string equality, so case and spelling must match.
        /// </summary>
        internal bool Is(string word) { return Id == word || Array.IndexOf(Aliases, word) >= 0; }
        internal int RuinTo = 1;
        internal string[] Aliases = new string[0];
        internal string KeyBase;
        internal string KeySpot { get { return KeyBase; } }
        /// <summary>
        /// When KeyBase is null, C# concatenation still gives a key, here just "_built", so places
        /// that leave KeyBase unset end up sharing their suffixed keys.
        /// </summary>
        internal string KeyBuilt { get { return KeyBase + "_built"; } }
        internal string KeyNo { get { return KeyBase + "_no"; } }
        internal string KeyAgain { get { return KeyBase + "_again"; } }
        internal string KeyWild { get { return KeyBase + "_wild"; } }
        internal string KeyTight { get { return KeyBase + "_tight"; } }
        internal string Gate = "";
        internal string FogWhile = "";
        internal string ColdWhile = "";
        internal string HearthShut = "Попіл не займається. Тут ще замкнено.";
        internal string HearthWait = "";
        internal string HearthWaitWords = "";
        internal string MapMark = "";
        internal Rule Follow;
        internal List<Rule> Becomes = new List<Rule>();
        internal Dictionary<string, List<KeyValuePair<string, string>>> Reads =
            new Dictionary<string, List<KeyValuePair<string, string>>>();
        internal Dictionary<string, string> Pools = new Dictionary<string, string>();
        internal Dictionary<string, string> ElseDo = new Dictionary<string, string>();
        internal string[] RuinLit = new string[0];
        internal List<KeyValuePair<string, string>> LitWhile = new List<KeyValuePair<string, string>>();
        internal List<KeyValuePair<string, string>> HideWhile = new List<KeyValuePair<string, string>>();
        internal List<KeyValuePair<string, string>> StateWhile = new List<KeyValuePair<string, string>>();
        internal string KeyFire { get { return KeyBase + "_fire"; } }
        /// <summary>
        /// A threshold: it applies at its own State and Sub and at every later pair.
        /// </summary>
        internal struct LitStep { internal int State, Sub; internal string[] Prefabs; }
        internal sealed class Rule { internal int State, Sub; internal string When = ""; }
        internal List<LitStep> LitFrom = new List<LitStep>();
        internal bool LitAt(string prefab, int state, int sub)
        {
            foreach (LitStep s in LitFrom)
            {
                // Skips steps not reached yet. With a step at State 2, Sub 1, the pair (2,0) is
                // skipped, while (2,1) and (3,0) pass. Any passing step that lists the prefab
                // gives true, so the order of LitFrom does not matter.
                if (!(state > s.State || (state == s.State && sub >= s.Sub))) continue;
                if (Array.IndexOf(s.Prefabs, prefab) >= 0) return true;
            }
            return false;
        }
        /* The word for a state, counted from 1; out of range it is the number itself. */
        internal string WordOf(int s)
        {
            if (s < 1 || s > Words.Length) return s.ToString();
            return Words[s - 1];
        }
        internal int SubsOf(int s)
        {
            // A state outside Subs counts as having no sub-states. With the default single empty
            // array, SubsOf(1) is 0, so SubWord(1,1) gives "1".
            if (s < 1 || s > Subs.Length) return 0;
            return Subs[s - 1].Length;
        }
        internal string SubWord(int s, int sub)
        {
            if (sub < 1 || sub > SubsOf(s)) return sub.ToString();
            return Subs[s - 1][sub - 1];
        }
        internal string WordOf(int s, int sub)
        {
            // A sub above zero is joined to the state word with a middle dot, for example the
            // second state word, " · ", then the third sub word; a sub of zero or less gives the
            // state word alone.
            if (sub > 0) return WordOf(s) + " · " + SubWord(s, sub);
            return WordOf(s);
        }
        internal List<KeyValuePair<string, string>> Touches = new List<KeyValuePair<string, string>>();
        internal HashSet<string> TouchAnim = new HashSet<string>();
        internal HashSet<string> TouchQuiet = new HashSet<string>();
        internal string LockDoors = "", ShutDoors = "";
        internal string[] OpenDoors = new string[0];
        internal bool LockChests, LockStations, LockBeds;
        internal float RoomAlong, RoomAcross;
        internal bool Edge;
        internal float Sink;
        internal bool Fog;
        internal bool Refuge;
        /* The one tint a place is ever shown in. */
        internal Dictionary<string, Color> Tints = new Dictionary<string, Color>();
        internal bool Grass;
        internal string KeyNext { get { return KeyBase + "_next"; } }
        internal string KeySub { get { return KeyBase + "_sub"; } }
        internal string KeyState { get { return KeyBase + "_state"; } }
        internal string KeyGate { get { return KeyBase + "_gate"; } }
        /// <summary>
        /// Builds a new array on every call, so changing it does not change the place.
        /// </summary>
        internal string[] StoryKeys { get { return new[] { KeyState, KeyNext, KeySub, KeyGate, KeyFire }; } }
        internal string MarkKey { get { return "loc_" + Id; } }
        /// <summary>
        /// Putting Id in the name gives each place its own names; Id "a" with what "b" gives
        /// "RavenWatch_Loc_a_b".
        /// </summary>
        protected string Rpc(string what) { return "RavenWatch_Loc_" + Id + "_" + what; }
    }
}
