using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex {
    // === TOUCH — what stands in a place is what you can take hold of ===
    // «touch:» on a location entry names pieces — a weapon rack's blade,
    // a chest, a bench — and walking up to one while its condition holds
    // lets you use it. Using it raises a «use» story event for
    // «<place>.<name>», may show the text written for it under «read:»,
    // and runs the place's fallback actions when no step awaits it.
    internal sealed class LocTouch : MonoBehaviour, Hoverable, Interactable {
        private const float Near = 60f;

        // Where the tell about a missing piece starts.
        private const float TellNear = 25f;
        /// <summary>
        /// This starts well below any Time.time, so nothing reads as just used at startup.
        /// </summary>
        internal static float UsedAt = -100f;
        internal static string UsedKey = "";
        internal bool On;
        internal bool Quiet;
        internal string Place = "";
        internal string Name = "";
        private GameObject _glint;
        private static readonly HashSet<string> _told = new HashSet<string>();
        private static readonly Regex PoolWord = new Regex("\\{pool (\\w+)\\.(\\w+) (\\d+)(?: (\\d+))?\\}", RegexOptions.CultureInvariant);
        internal static void Tick(Loc l, Player me) {
            if (l.Touches.Count == 0) return;
            if (!l.Anchor(out Vector3 o, out Quaternion r)) return;
            Vector3 off = me.transform.position - o;
            // Only horizontal distance counts, so height differences do not push a player out of
            // range.
            off.y = 0f;
            // Squared lengths are compared, which avoids a square root.
            if (off.sqrMagnitude > Near * Near) return;
            // An entry with no condition is always on.
            foreach (KeyValuePair<string, string> e in l.Touches) {
                bool now = e.Value.Length == 0
                    || StoryCond.Holds(me, e.Value, (string m) => l.Log("touch: " + m));
                // A touchable name with no piece behind it is said once,
                // and only close by.
                List<ZNetView> zs = LocParts.Named(l.Id, e.Key);
                // _told is static, so each missing name is reported once per session across all
                // places.
                if (now && zs.Count == 0 && off.sqrMagnitude < TellNear * TellNear
                    && _told.Add(l.Id + "." + e.Key))
                    l.Log("touch «" + e.Key + "»: no piece of that name here, nothing can be touched"
                          + " (its name and its place in the blueprint differ?)");
                foreach (ZNetView z in zs) {
                    LocTouch w = z.GetComponent<LocTouch>();
                    if (w == null) {
                        // Pieces are only wrapped once their condition holds. Pieces that are
                        // already wrapped are still switched off when it fails.
                        if (!now) continue;
                        w = z.gameObject.AddComponent<LocTouch>();
                        w.Place = l.Id;
                        w.Name = e.Key;
                        w.Quiet = l.TouchQuiet.Contains(e.Key);
                    }
                    w.Set(now);
                }
            }
        }
        private void Set(bool on) {
            On = on;
            // A quiet piece shows no glint.
            if (on && _glint == null && !Quiet) {
                // On an item stand the glint goes on the attached item,
                // otherwise on the piece itself.
                ItemStand host = GetComponent<ItemStand>();
                // If the stand holds no item, the glint goes on the stand itself.
                _glint = WsItems.StoryGlint(host != null && host.m_attachOther != null ? host.m_attachOther.gameObject : gameObject);
            }
            // The glint is made once and then only toggled, so turning a piece off hides it
            // without destroying it.
            if (_glint != null && _glint.activeSelf != on) _glint.SetActive(on);
        }
        private void OnDestroy() {
            if (_glint != null) UnityEngine.Object.Destroy(_glint);
        }

        // The title is the attached item's name on an item stand, else the
        // piece's own name, else the entry's name; localized when possible.
        internal string Title() {
            ItemStand i = GetComponent<ItemStand>();
            GameObject a = i != null && i.HaveAttachment() && ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(i.GetAttachedItem()) : null;
            ItemDrop d = a != null ? a.GetComponent<ItemDrop>() : null;
            string s = d != null ? d.m_itemData.m_shared.m_name : "";
            if (s.Length == 0) {
                Piece p = GetComponent<Piece>();
                s = p != null ? p.m_name : Name;
            }
            return Localization.instance == null ? s : Localization.instance.Localize(s);
        }
        public string GetHoverName() { return On ? Title() : ""; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText() {
            if (!On) return "";
            Loc l = Locs.Get(Place);
            // The prompt offers reading when the place has a read entry for this name, otherwise
            // examining.
            string act = Lang.T(l != null && l.Reads.ContainsKey(Name) ? "Прочитати" : "Роздивитися");
            string s = Title() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + act;
            return Localization.instance == null ? s : Localization.instance.Localize(s);
        }
        // A touch is raised as a «use» story event on «<place>.<name>».
        internal static void Touch(string key, Vector3 at) {
            UsedAt = Time.time;
            UsedKey = key;
            StoryBus.Raise("use", key, 1, at);
        }
        public bool Interact(Humanoid user, bool hold, bool alt) {
            Player p = user as Player;
            // Only the local player's tap counts. A held key and other humanoids are refused.
            if (!On || hold || p == null || p != Player.m_localPlayer) return false;
            Loc l = Locs.Get(Place);
            string key = Place + "." + Name;
            if (l != null) Read(l, p);
            // The place's fallback actions run only when no step awaits
            // this piece.
            bool awaiting = StoryQuests.Awaits(p, "use", key);
            Touch(key, transform.position);
            string r;
            if (l != null && !awaiting && l.ElseDo.TryGetValue(Name, out r))
                foreach (string c in r.Split(';'))
                    if (c.Trim().Length > 0) StoryActions.Do(p, null, c.Trim());
            // Whether the use animation plays is the place's call.
            return l != null && l.TouchAnim.Contains(Name);
        }
        private void Read(Loc l, Player p) {
            if (!l.Reads.TryGetValue(Name, out List<KeyValuePair<string, string>> when)
                || TextViewer.instance == null) return;
            // The first entry whose condition holds is shown and flagged, and the rest are
            // skipped.
            for (int i = 0; i < when.Count; i++)
                if (when[i].Key.Length == 0
                    || StoryCond.Holds(p, when[i].Key, (string m) => l.Log("read: " + m))) {
                    TextViewer.instance.ShowText(TextViewer.Style.Rune, Title(), Shown(when[i].Value),
                        true);
                    // Only the entry actually shown is flagged, which lets ReadBy return that
                    // exact text.
                    Story.SetFlag(p, ReadFlag(l.Id, Name, when[i].Key), true);
                    return;
                }
        }

        // A line as the reader sees it: translated first, then each
        // «{pool <place>.<pool> <n> [<per row>]}» tag replaced by the names
        // drawn from that pool.
        internal static string Shown(string raw) {
            string text = Lang.T(raw ?? "");
            // Text without a pool tag skips the regex.
            return text.IndexOf("{pool ", StringComparison.Ordinal) < 0 ? text
                : PoolWord.Replace(text, m => Drawn(m.Groups[1].Value, m.Groups[2].Value,
                    int.Parse(m.Groups[3].Value), m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 3));
        }
        // The names, in the player's tongue, and n of them drawn in a hashed
        // order. A translation with a different count of names falls back
        // to the names as written.
        private static string Drawn(string place, string pool, int n, int row) {
            Loc l = Locs.Get(place);
            if (l == null || !l.Pools.TryGetValue(pool, out string raw)) {
                // Reported once per session, and the tag then shows as nothing.
                if (_told.Add("pool." + place + "." + pool))
                    Story.Log("read: no «pool: " + pool + "» in the place «" + place + "», its names are not shown");
                return "";
            }
            string[] names = raw.Split(',');
            string[] loc = Lang.T(raw).Split(',');
            // Translated and written names are paired by position, so a count mismatch would pair
            // the wrong names. Falling back keeps the draw the same as the written list.
            if (loc.Length != names.Length) {
                if (_told.Add("poollang." + place + "." + pool))
                    l.Log("pool «" + pool + "»: " + names.Length + " names as written, " + loc.Length + " in this language — shown as written");
                loc = names;
            }
            // The draw is the same on every peer and every time asked:
            // the world seed and the place's and pool's names.
            uint seed = (uint)((WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0)
                ^ (place + "." + pool).GetStableHashCode());
            uint[] key = new uint[loc.Length];
            int[] idx = new int[loc.Length];
            for (int i = 0; i < loc.Length; i++) {
                // Each index gets a hash of the seed and its position, so the order depends only
                // on the seed and the pool size, not on the names themselves.
                uint h = seed ^ (uint)((i + 1) * -1640531535);
                h ^= h >> 15; h *= 2246822519U; h ^= h >> 13; h *= 3266489917U; h ^= h >> 16;
                key[i] = h; idx[i] = i;
            }
            // This sorts idx along with key, so idx becomes the name order ranked by hash. With
            // equal seeds and pool sizes every peer lists the same names.
            Array.Sort(key, idx);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // If n exceeds the pool, only the whole pool is shown. A row of 0 or less counts as 1.
            // For example, 5 names with row 3 give "a · b · c\nd · e".
            for (int i = 0; i < idx.Length && i < n; i++)
                sb.Append(i == 0 ? "" : (i % Mathf.Max(1, row) == 0 ? "\n" : " · "))
                    .Append(loc[idx[i]].Trim());
            return sb.ToString();
        }
        private static string ReadFlag(string place, string name, string when)
            => "read." + place + "." + name + "." + (when.Length == 0 ? "0" : ((uint)when.GetStableHashCode()).ToString("x"));
        // The text a player has read off the piece, as recorded by flag.
        internal static string ReadBy(Player p, string piece) {
            int dot = (piece ?? "").IndexOf('.');
            Loc l = dot > 0 ? Locs.Get(piece.Substring(0, dot)) : null;
            // A key without a dot, or starting with one, finds no place and yields "".
            if (p == null || l == null || !l.Reads.TryGetValue(piece.Substring(dot + 1), out List<KeyValuePair<string, string>> when)) return "";
            foreach (KeyValuePair<string, string> w in when)
                if (Story.Flag(p, ReadFlag(l.Id, piece.Substring(dot + 1), w.Key))) return w.Value;
            return "";
        }
        internal static string ReadCheck(string piece) {
            int dot = (piece ?? "").IndexOf('.');
            Loc l = dot > 0 ? Locs.Get(piece.Substring(0, dot)) : null;
            if (l == null) return "read <місце>.<деталь> — нема місця «" + piece + "»";
            if (!l.Reads.ContainsKey(piece.Substring(dot + 1)))
                return "у місця «" + l.Id + "» нема рядка read: для «" + piece.Substring(dot + 1) + "»";
            // null means the key names a place with a read entry.
            return null;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

}
