/*
 * Builds a catalog of wearable ids in three kinds from looks, effects and mixes, stores each
 * raven's choices as a short key=value code on its item, shares both ravens' codes on the player's
 * zdo, and applies a code to a raven body. WearCatalog rebuilds its lists lazily whenever the
 * combined version stamp of its three sources changes. It resolves an id through the kind's list,
 * then the mixes, then woven "x~" binds. Wear reads and writes the code and keeps keys it does not
 * know, while WearState records what Dress put on a body so the next Dress can undo it first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // His things — the runes and the raven clothes, disjoint by Id — and how his body wears them.
    // Hugin and Munin are two characters, so each carries his own wear on his own item.

    // One of the things he can wear: a look, an effect, or a mix of several put together.
    // A look brings its paint, an effect its particles.
    internal sealed class WearDef
    {
        /// <summary>
        /// The lookup key in Find and the value written into the wear code; catalog entries must
        /// pass GoodId, but woven ids are built in Woven without that check.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Desc = "";
        /// <summary>
        /// Which slot this fills: entries from looks are Freya, effects are Baldr or Heimdall, and
        /// a Freya mix also gets a Look.
        /// </summary>
        public WearKind Kind;
        public Look Look;
        public RavenFxDef Fx;
        /// <summary>
        /// Set for mixes and woven binds; Dress expands it through FxMix.Parts instead of reading
        /// Fx.
        /// </summary>
        public MixDef Mix;
    }

    internal static class WearCatalog
    {
        /// <summary>
        /// A kind's index here is its WearKind value and its key letter in the wear code; KindNames
        /// and the per-kind lists follow the same order.
        /// </summary>
        internal static readonly string[] KindIds = { "f", "b", "h" };
        internal static readonly string[] KindNames = { "Фрея", "Бальдр", "Геймдаль" };
        internal const int Kinds = 3;

        // The versions the catalog was last built from.
        private static int _stamp = -1;

        /// <summary>
        /// Mixes the three source versions so that a change to any one of them alone always changes
        /// the value, for example versions 2, 5 and 3 give (2*7919+5)*31+3 = 491136.
        /// </summary>
        internal static int Stamp
        {
            get { return (RavenLooks.Version * 7919 + FxLib.Version) * 31 + FxMix.Version; }
        }

        // , : ; = | break the record the wear is stored in — an id with one of them is left out
        // rather than worn as something its own record cannot read back.
        private static readonly char[] Bad = new[] { ',', ':', ';', '=', '|', '\n', ' ' };

        /// <summary>
        /// Null or empty ids are rejected too, and each rejection is logged when a plugin instance
        /// exists.
        /// </summary>
        private static bool GoodId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Bad) >= 0)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven wear catalog: «" + id + "» left out (no , : ; = | or spaces in a file name)");
                }
                return false;
            }
            return true;
        }

        // One list per kind.
        private static List<WearDef>[] _by;

        /// <summary>
        /// Rebuilds first if a source version moved; the caller gets the catalog's own list, not a
        /// copy.
        /// </summary>
        internal static List<WearDef> Of(WearKind k)
        {
            Build();
            return _by[(int)k];
        }

        /// <summary>
        /// Mixes of every kind share this one list instead of going into _by, so Of and the list
        /// command show only looks and effects while Find still reaches mixes.
        /// </summary>
        private static List<WearDef> _mixes = new List<WearDef>();

        /// <summary>
        /// Tries the kind's list, then mixes of that kind, then a woven bind; the first match wins,
        /// so a list entry shadows a mix with the same id.
        /// </summary>
        internal static WearDef Find(WearKind k, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            foreach (WearDef d in Of(k))
            {
                if (d.Id == id)
                {
                    return d;
                }
            }
            foreach (WearDef m in _mixes)
            {
                if (m.Kind == k && m.Id == id)
                {
                    return m;
                }
            }
            // A woven id is its own definition, built from its bind
            WearDef w = Woven(id);
            // A woven id whose bind names another kind is treated as not found for this kind.
            return w != null && w.Kind == k ? w : null;
        }

        /// <summary>
        /// Maps woven ids to their built definition, or to null when the bind could not be built;
        /// Build clears it.
        /// </summary>
        private static readonly Dictionary<string, WearDef> _woven = new Dictionary<string, WearDef>();

        // A woven id ("x~…") is built from its bind once and remembered until the catalog is rebuilt.
        internal static WearDef Woven(string id)
        {
            if (string.IsNullOrEmpty(id) || !id.StartsWith("x~", StringComparison.Ordinal))
            {
                return null;
            }
            Build();
            WearDef d;
            if (_woven.TryGetValue(id, out d))
            {
                return d; // null too — an id that cannot be built is not re-read every time
            }
            MixDef m = FxMix.FromBind(id);
            d = null;
            if (m != null)
            {
                // Unlike Build, the woven name and description are taken as they are, without
                // Lang.T.
                d = new WearDef { Id = id, Name = m.Name, Desc = m.Desc, Kind = m.Kind, Mix = m };
                if (m.Kind == WearKind.Freya)
                {
                    // A Freya mix needs a look to paint; without one the id is cached as null.
                    d.Look = FxMix.LookOf(m);
                    if (d.Look == null)
                    {
                        d = null; // its looks are gone
                    }
                }
            }
            _woven[id] = d;
            return d;
        }

        // Every mix the catalog knows.
        internal static List<WearDef> Mixes()
        {
            Build();
            return _mixes;
        }

        // A bind id resolves to its woven definition.
        internal static WearDef FindBind(string id)
        {
            return Woven(id);
        }

        /// <summary>
        /// Matches the letter case-insensitively, so "B" gives Baldr; null or an unknown letter
        /// returns false and leaves k as Freya.
        /// </summary>
        internal static bool Kind(string s, out WearKind k)
        {
            k = WearKind.Freya;
            int i = Array.IndexOf(KindIds, (s ?? "").ToLowerInvariant());
            if (i < 0)
            {
                return false;
            }
            k = (WearKind)i;
            return true;
        }

        // Looks first, then effects, then mixes.
        private static void Build()
        {
            // Nothing is rebuilt while the lists exist and the stamp is unchanged.
            int stamp = Stamp;
            if (_by != null && _stamp == stamp)
            {
                return;
            }
            // The stamp is recorded before filling, so if a source throws partway, the partial
            // lists stay until some version changes.
            _stamp = stamp;
            _by = new List<WearDef>[Kinds];
            for (int i = 0; i < Kinds; ++i)
            {
                _by[i] = new List<WearDef>();
            }
            _mixes = new List<WearDef>();
            _woven.Clear();
            try
            {
                foreach (Look l in RavenLooks.AllLooks())
                {
                    // Only looks meant for runes with a usable id become Freya entries.
                    if (l.For != "rune" || !GoodId(l.Id))
                    {
                        continue;
                    }
                    _by[(int)WearKind.Freya].Add(new WearDef { Id = l.Id, Name = Lang.T(l.Name), Desc = Lang.T(l.Desc), Kind = WearKind.Freya, Look = l });
                }
                foreach (RavenFxDef d in FxLib.All())
                {
                    if (!d.Rune || !GoodId(d.Id))
                    {
                        continue;
                    }
                    // A rune effect with a trail goes to Heimdall; every other rune effect goes to
                    // Baldr.
                    WearKind k = d.Trail ? WearKind.Heimdall : WearKind.Baldr;
                    _by[(int)k].Add(new WearDef { Id = d.Id, Name = Lang.T(d.Name), Desc = Lang.T(d.Desc), Kind = k, Fx = d });
                }
                foreach (MixDef m in FxMix.All())
                {
                    if (!GoodId(m.Id))
                    {
                        continue;
                    }
                    WearDef d = new WearDef { Id = m.Id, Name = Lang.T(m.Name), Desc = Lang.T(m.Desc), Kind = m.Kind, Mix = m };
                    // A Freya mix with no look is skipped entirely rather than listed.
                    if (m.Kind == WearKind.Freya)
                    {
                        d.Look = FxMix.LookOf(m);
                        if (d.Look == null)
                        {
                            continue;
                        }
                    }
                    _mixes.Add(d);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and the catalog keeps whatever was added before the throw.
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.LogError("Raven wear catalog: " + e.Message);
                }
            }
        }
    }

    // A raven's wear — one id per kind, stored as "v=1;f=…;b=…;h=…".
    internal sealed class Wear
    {
        internal const int Format = 1;

        /// <summary>
        /// One id per kind in KindIds order; "" means that slot is empty.
        /// </summary>
        public readonly string[] Ids = { "", "", "" };

        // What it said that this world has no word for — carried through, put back where it was found.
        private readonly List<KeyValuePair<string, string>> _other = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Only the setter cleans the value; ids read by Parse are stored as written.
        /// </summary>
        internal string this[WearKind k]
        {
            get { return Ids[(int)k]; }
            set { Ids[(int)k] = Clean(value); }
        }

        /// <summary>
        /// True when all three slots are empty, whatever unknown keys are carried.
        /// </summary>
        internal bool Empty
        {
            get
            {
                foreach (string id in Ids)
                {
                    if (id.Length > 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// For example "v=1;f=moss;q=7" gives Freya "moss" and keeps q=7; null or "" gives an empty
        /// wear.
        /// </summary>
        internal static Wear Parse(string code)
        {
            Wear w = new Wear();
            if (string.IsNullOrEmpty(code))
            {
                return w;
            }
            foreach (string part in code.Split(';'))
            {
                int at = part.IndexOf('=');
                // Parts with no '=' or with '=' first, such as "" or "=x", are dropped.
                if (at <= 0)
                {
                    continue;
                }
                // Only the first '=' splits, so "f=a=b" stores "a=b".
                string t = part.Substring(0, at), v = part.Substring(at + 1);
                // The stored version is read past and not checked; Code always writes Format.
                if (t == "v")
                {
                    continue;
                }
                // Keys are matched case-sensitively here, unlike WearCatalog.Kind; a repeated kind
                // key keeps its last value, while every unknown pair is kept in order.
                int kind = Array.IndexOf(WearCatalog.KindIds, t);
                if (kind >= 0)
                {
                    w.Ids[kind] = v;
                }
                else
                {
                    w._other.Add(new KeyValuePair<string, string>(t, v));
                }
            }
            return w;
        }

        /// <summary>
        /// Writes the version, then the non-empty ids in f, b, h order, then the unknown pairs;
        /// Freya "moss" plus q=7 gives "v=1;f=moss;q=7".
        /// </summary>
        internal string Code()
        {
            // An empty result lets Set remove the item's key instead of storing a bare version.
            if (Empty && _other.Count == 0)
            {
                return "";
            }
            StringBuilder b = new StringBuilder("v=").Append(Format);
            for (int i = 0; i < Ids.Length; ++i)
            {
                if (Ids[i].Length > 0)
                {
                    b.Append(';').Append(WearCatalog.KindIds[i]).Append('=').Append(Ids[i]);
                }
            }
            foreach (KeyValuePair<string, string> p in _other)
            {
                b.Append(';').Append(p.Key).Append('=').Append(p.Value);
            }
            return b.ToString();
        }

        /// <summary>
        /// Removes ; = | and newlines anywhere, then trims, so " a|b " becomes "ab" and null
        /// becomes "".
        /// </summary>
        private static string Clean(string s)
        {
            return (s ?? "").Replace(";", "").Replace("=", "").Replace("|", "").Replace("\n", "").Trim();
        }
    }

    // The wear on a raven's shoulder — CustomData on the item, the zdo keys on the player, and
    // the one dress both copies of a raven are put in.
    internal static class RavenWear
    {
        /// <summary>
        /// Key in the item's CustomData; KeyH and KeyM hold Hugin's and Munin's codes on the
        /// player's zdo.
        /// </summary>
        internal const string ItemKey = "RavenWatch_wear";
        internal const string KeyH = "RavenWatch_WearH";
        internal const string KeyM = "RavenWatch_WearM";

        /// <summary>
        /// Gives "" for a null item, no CustomData, a missing key or a null value.
        /// </summary>
        internal static string Code(ItemDrop.ItemData item)
        {
            string s;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(ItemKey, out s) ? s ?? "" : "";
        }

        internal static Wear Of(ItemDrop.ItemData item)
        {
            return Wear.Parse(Code(item));
        }

        /// <summary>
        /// Read, change one slot, write back, so the other slots and any unknown keys survive.
        /// </summary>
        internal static void Set(ItemDrop.ItemData item, WearKind k, string id)
        {
            if (item == null)
            {
                return;
            }
            Wear w = Of(item);
            w[k] = id;
            string code = w.Code();
            if (code.Length == 0)
            {
                item.m_customData.Remove(ItemKey);
            }
            else
            {
                item.m_customData[ItemKey] = code;
            }
        }

        // A thing Hugin already wears is taken off Munin, then both codes go up on the player's zdo.
        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            // Without a zdo nothing is changed, not even Munin's item.
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null)
            {
                return;
            }
            RuneBook.KeepOwn(p, hugin);
            RuneBook.KeepOwn(p, munin);
            // Hugin keeps a shared id: any slot where both hold the same non-empty id is cleared
            // on Munin's item before the codes are read.
            if (hugin != null && munin != null)
            {
                Wear h = Of(hugin), m = Of(munin);
                for (int i = 0; i < WearCatalog.Kinds; ++i)
                {
                    if (h.Ids[i].Length > 0 && h.Ids[i] == m.Ids[i])
                    {
                        Set(munin, (WearKind)i, "");
                    }
                }
            }
            string h2 = Code(hugin), m2 = Code(munin);
            // Each key is written only when its value differs, so an unchanged code does not
            // trigger a write.
            if (z.GetString(KeyH, "") != h2)
            {
                z.Set(KeyH, h2);
            }
            if (z.GetString(KeyM, "") != m2)
            {
                z.Set(KeyM, m2);
            }
        }

        /// <summary>
        /// Reads Munin's or Hugin's published code, or "" when there is no zdo.
        /// </summary>
        internal static string OnPlayer(Player p, bool munin)
        {
            ZDO z = NetFlag.Zdo(p, false);
            return z == null ? "" : z.GetString(munin ? KeyM : KeyH, "");
        }

        // Puts a wear code on a raven body: takes off what it wore, paints the look and puts on the effects.
        // Nothing changes when the code, catalog and raven are the same as last time.
        internal static void Dress(GameObject body, bool munin, string code)
        {
            if (body == null)
            {
                return;
            }
            if (code == null)
            {
                code = "";
            }
            // WearState is created only when there is something to put on; an empty code on a bare
            // body needs no undo record.
            WearState st = body.GetComponent<WearState>();
            if (st == null)
            {
                if (code.Length == 0)
                {
                    return;
                }
                st = body.AddComponent<WearState>();
            }
            int stamp = WearCatalog.Stamp;
            // The stamp is part of the check, so a catalog rebuild re-dresses bodies even with the
            // same code.
            if (st.Code == code && st.Stamp == stamp && st.Munin == munin)
            {
                return;
            }
            // Returning here records nothing, so the next call with the same code tries again.
            if (Shadow.Fading(body))
            {
                return;
            }
            // Slow.Start and Slow.End bracket the dressing under the label "raven wear".
            long t = Slow.Start();
            try
            {
                TakeOff(body, st);
                // The new key is stored before painting, so a throw during painting is not retried
                // until the code, stamp or raven changes.
                st.Code = code;
                st.Stamp = stamp;
                st.Munin = munin;
                Wear w = Wear.Parse(code);
                WearDef lk = WearCatalog.Find(WearKind.Freya, w[WearKind.Freya]);
                if (lk != null && lk.Look != null)
                {
                    Paint(body, st, lk.Look, munin);
                }
                // Covers Baldr and Heimdall, which sit right after Freya in KindIds.
                for (int i = (int)WearKind.Baldr; i <= (int)WearKind.Heimdall; ++i)
                {
                    WearDef d = WearCatalog.Find((WearKind)i, w.Ids[i]);
                    if (d == null)
                    {
                        continue;
                    }
                    // A mix expands into its parts, a plain effect becomes a one-item list, and
                    // anything with neither is skipped.
                    List<RavenFxDef> parts = d.Mix != null ? FxMix.Parts(d.Mix) : (d.Fx == null ? null : new List<RavenFxDef> { d.Fx });
                    if (parts == null)
                    {
                        continue;
                    }
                    foreach (RavenFxDef p in parts)
                    {
                        FxOn f = FxLib.Put(body, p, munin, body.layer);
                        if (f != null)
                        {
                            // Heimdall effects show only in flight unless the state is marked
                            // Stage; each one is recorded so TakeOff can turn it off.
                            f.OnlyFlying = d.Kind == WearKind.Heimdall && !st.Stage;
                            f.Worn = true;
                            st.Fx.Add(f);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.LogError("Raven wear: " + e);
                }
            }
            finally
            {
                // Runs even when dressing threw, as long as the early returns were passed.
                ShoulderLife sl = body.GetComponent<ShoulderLife>();
                if (sl != null)
                {
                    sl.EyesAgain();
                }
                Slow.End(t, "raven wear");
            }
        }

        // Our own recolourable body and nothing else — not particles, worn effects, outfit pieces
        // or what the raven carries.
        private static bool Own(Renderer r)
        {
            // Renderers under a worn effect, an outfit piece or a carried thing are left
            // unpainted, as are all particle renderers.
            return r != null && !(r is ParticleSystemRenderer)
                && r.GetComponentInParent<FxOn>() == null
                && r.GetComponentInParent<Outfits.Piece>() == null
                && r.GetComponentInParent<RavenFetch.Carried>() == null;
        }

        private static void Paint(GameObject body, WearState st, Look look, bool munin)
        {
            // When the look cannot be painted, the reason is logged, st.Paint stays null and the
            // body keeps its materials.
            RavenLooks.Painted pl = RavenLooks.Use(look, munin);
            if (pl == null)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Raven wear: look " + look.Id + " not painted (" + RavenLooks.Problem + ")");
                }
                return;
            }
            st.Paint = pl;
            List<Renderer> rs = new List<Renderer>();
            List<Material[]> origin = new List<Material[]>();
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
            {
                if (!Own(r))
                {
                    continue;
                }
                // Each material is first mapped through EyeGlow.Original, and a renderer is
                // painted only if at least one mapped material is body.
                Material[] s = r.sharedMaterials;
                bool isBody = false;
                Material[] og = new Material[s.Length];
                for (int j = 0; j < s.Length; ++j)
                {
                    og[j] = EyeGlow.Original(s[j]);
                    isBody |= RavenLooks.IsBody(og[j]);
                }
                if (!isBody)
                {
                    continue;
                }
                rs.Add(r);
                origin.Add(og);
                // The mapped materials are what TakeOff restores, not the array read from the
                // renderer.
                r.sharedMaterials = RavenLooks.Dress(pl, og);
            }
            // Rs and Orig are parallel: Orig[i] belongs to Rs[i].
            st.Rs = rs.ToArray();
            st.Orig = origin.ToArray();
        }

        private static void TakeOff(GameObject body, WearState st)
        {
            // Renderers destroyed since painting are skipped rather than restored.
            if (st.Rs != null)
            {
                for (int i = 0; i < st.Rs.Length; ++i)
                {
                    if (st.Rs[i] != null)
                    {
                        st.Rs[i].sharedMaterials = st.Orig[i];
                    }
                }
            }
            st.Rs = null;
            st.Orig = null;
            // The paint and the effects are released after the materials are put back, and the
            // lists are emptied so a second call has nothing left to undo.
            RavenLooks.Drop(st.Paint);
            st.Paint = null;
            foreach (FxOn f in st.Fx)
            {
                if (f != null)
                {
                    f.Off();
                }
            }
            st.Fx.Clear();
        }

        // "raven wear [hugin|munin] f|b|h <id>|-" · "raven wear list" · "raven wear ui".
        internal static string Cmd(Player p, string[] a)
        {
            // "ui" toggles DevPanel entry 14 and returns what the panel reports.
            if (a.Length > 1 && a[1].ToLowerInvariant() == "ui")
            {
                DevPanel.Toggle(14);
                return DevPanel.Said();
            }
            if (a.Length > 1 && a[1].ToLowerInvariant() == "list")
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < WearCatalog.Kinds; ++i)
                {
                    List<WearDef> l = WearCatalog.Of((WearKind)i);
                    // One line per kind: its name, letter and count, then its ids; the trailing
                    // newline is trimmed.
                    sb.Append(WearCatalog.KindNames[i]).Append(" (").Append(WearCatalog.KindIds[i]).Append(", ").Append(l.Count).Append("): ");
                    for (int j = 0; j < l.Count; ++j)
                    {
                        if (j > 0)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(l[j].Id);
                    }
                    sb.Append('\n');
                }
                return sb.ToString().TrimEnd();
            }
            int i0 = 1;
            bool munin = false;
            // A raven token starts with "m", or with "h" and is longer than one letter, so "raven
            // wear h moss" sets Heimdall on Hugin while "raven wear hugin h moss" shifts the kind
            // to the next argument.
            if (a.Length > i0 && (a[i0].ToLowerInvariant().StartsWith("h") && a[i0].Length > 1 || a[i0].ToLowerInvariant().StartsWith("m")))
            {
                munin = a[i0].ToLowerInvariant().StartsWith("m");
                ++i0;
            }
            WearKind k;
            // A kind letter counts only when an id follows it.
            if (a.Length > i0 + 1 && WearCatalog.Kind(a[i0], out k))
            {
                ItemDrop.ItemData item = Trust.Worn(munin);
                if (item == null)
                {
                    return Plugin.RavenName(munin) + " не на плечі.";
                }
                // "-" clears the slot; any other id must be found in the catalog for that kind.
                string id = a[i0 + 1] == "-" ? "" : a[i0 + 1];
                if (id.Length > 0 && WearCatalog.Find(k, id) == null)
                {
                    return "Нема «" + id + "» серед рун " + WearCatalog.KindNames[(int)k] + " (raven wear list).";
                }
                // The item changes first, then both worn items are published, then the local model
                // is dressed from the new code.
                Set(item, k, id);
                ItemDrop.ItemData hugin, mun; RavenItem.Worn(p, out hugin, out mun);
                Publish(p, hugin, mun);
                Dress(Shoulder.LocalModel(munin), munin, Code(item));
                return Plugin.RavenName(munin) + ": " + WearCatalog.KindNames[(int)k] + " — " + (id.Length > 0 ? id : "зняв") + ".";
            }
            // Without a valid kind and id, the command reports both ravens' wear and the catalog
            // counts.
            ItemDrop.ItemData hg = Trust.Worn(false), mn = Trust.Worn(true);
            int cf = WearCatalog.Of(WearKind.Freya).Count, cb = WearCatalog.Of(WearKind.Baldr).Count, ch = WearCatalog.Of(WearKind.Heimdall).Count;
            return "Хугін: " + Say(hg) + "\nМунін: " + Say(mn) + "\nУ каталозі: Фрея " + cf + ", Бальдр " + cb + ", Геймдаль " + ch + ".\nraven wear list · raven wear [hugin|munin] f|b|h <id>|-";
        }

        private static string Say(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return "не на плечі";
            }
            Wear w = Of(item);
            if (w.Empty)
            {
                return "нічого";
            }
            List<string> xs = new List<string>();
            for (int i = 0; i < WearCatalog.Kinds; ++i)
            {
                if (w.Ids[i].Length > 0)
                {
                    // An id the catalog no longer finds is still shown, with a marker after it.
                    xs.Add(WearCatalog.KindNames[i] + " " + w.Ids[i] + (WearCatalog.Find((WearKind)i, w.Ids[i]) == null ? " (згасла)" : ""));
                }
            }
            return string.Join(", ", xs.ToArray());
        }
    }

    // What is on a raven's body right now, and what it takes to undo it: the painted renderers with
    // their original materials, the paint and the worn effects.
    internal sealed class WearState : MonoBehaviour
    {
        /// <summary>
        /// Code, Stamp and Munin are the key of the last dress; Dress skips work when all three
        /// match.
        /// </summary>
        internal string Code = "";
        internal int Stamp = -1;
        internal bool Munin;
        /// <summary>
        /// When set, Heimdall effects put on by Dress are not limited to flight.
        /// </summary>
        internal bool Stage;
        internal readonly List<FxOn> Fx = new List<FxOn>();
        /// <summary>
        /// Painted renderers and, at the same index in Orig, the materials to restore.
        /// </summary>
        internal Renderer[] Rs;
        internal Material[][] Orig;
        internal RavenLooks.Painted Paint;

        /// <summary>
        /// Releases the paint and turns the effects off when the body goes away; materials are not
        /// put back here.
        /// </summary>
        private void OnDestroy()
        {
            RavenLooks.Drop(Paint);
            Paint = null;
            foreach (FxOn f in Fx)
            {
                if (f != null)
                {
                    f.Off();
                }
            }
            Fx.Clear();
        }
    }

    // One thing either raven can wear — the id, the sign, the name and its kind.
    internal sealed class RuneDef
    {
        /// <summary>
        /// Stores the four values unchanged; nothing here links Id to the catalog's lists.
        /// </summary>
        internal RuneDef(string id, string glyph, string name, WearKind kind)
        {
            Id = id;
            Glyph = glyph;
            Name = name;
            Kind = kind;
        }

        public string Id;
        public string Glyph;
        public string Name;
        public WearKind Kind;
    }
}
