/*
 * Lists the wearable runes by kind and turns what one raven wears into a single code string.
 * WearCatalog rebuilds its lists from looks, rune effects and saved mixes whenever their combined
 * Stamp changes. RavenWear keeps each raven item's code in its custom data and publishes Hugin's
 * and Munin's codes to the player's ZDO. Dress reads a code and applies the look, effects and
 * breed extras to a raven body. A WearState on that body records everything applied, so TakeOff
 * can undo it before the next dress.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{

    /// <summary>
    /// The catalog of wearable runes by kind, rebuilt whenever the looks, effects or saved mixes change.
    /// </summary>
    internal static class WearCatalog
    {
        internal const int Kinds = 3;
        /// <summary>
        /// The position of each id is cast straight to WearKind, here and in Build and Dress, so
        /// this order must match the enum's values.
        /// </summary>
        internal static readonly string[] KindIds = { "f", "b", "h" };
        internal static readonly string[] KindNames = Lang.Keys(new[] { "Фрея", "Бальдр", "Геймдаль" });
        private static int _stamp = -1;
        /// <summary>
        /// One number that moves when any source version or the files flag moves, used by Build and
        /// Dress to tell the catalog has changed; e.g. looks 2, effects 3, mixes 1, from files:
        /// ((2*7919+3)*31+1)*2+1 = 982145.
        /// </summary>
        internal static int Stamp { get { return ((RavenLooks.Version * 7919 + FxLib.Version) * 31 + FxMix.Version) * 2 + (RavenLooks.FromFiles ? 1 : 0); } }

        /// <summary>
        /// The separators of the wear code and of the surrounding wire format; an id holding one
        /// would split wrongly when parsed.
        /// </summary>
        private static readonly char[] Bad = { ',', ':', ';', '=', '|', '\n', ' ' };
        private static bool GoodId(string id)
        {                  // an id the wire format could not carry is left out, and says so
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Bad) >= 0)
            { if (Plugin.Instance != null) Plugin.Instance.Log("Raven wear catalog: «" + id + "» left out (no , : ; = | or spaces in a file name)"); return false; }
            return true;
        }
        /// <summary>
        /// One list per kind, indexed by (int)WearKind; null until the first Build.
        /// </summary>
        private static List<WearDef>[] _by;
        private static List<WearDef> _mixes = new List<WearDef>();      // saved mixes

        /// <summary>
        /// Returns the live list for the current stamp; a rebuild swaps in new lists, so a kept
        /// reference goes stale.
        /// </summary>
        internal static List<WearDef> Of(WearKind k) { Build(); return _by[(int)k]; }
        /// <summary>
        /// Searches the kind's catalog first, then the saved mixes of that kind; woven "x~" ids are
        /// not found here, only through Woven.
        /// </summary>
        internal static WearDef Find(WearKind k, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (WearDef d in Of(k)) if (d.Id == id) return d;
            foreach (WearDef m in _mixes) if (m.Kind == k && m.Id == id) return m;
            return null;
        }
        internal static List<WearDef> Mixes() { Build(); return _mixes; }
        // The binds a raven tree can weave: the saved mixes.
        internal static List<WearDef> Binds() { return Mixes(); }

        /// <summary>
        /// Caches woven definitions by id, null results included, and is emptied by every rebuild.
        /// </summary>
        private static readonly Dictionary<string, WearDef> _woven = new Dictionary<string, WearDef>();
        // A woven id ("x~…") is built from its bind once and remembered until the catalog is rebuilt.
        internal static WearDef Woven(string id)
        {
            if (string.IsNullOrEmpty(id) || !id.StartsWith("x~", StringComparison.Ordinal)) return null;
            Build();
            WearDef d;
            if (_woven.TryGetValue(id, out d)) return d;   // null too: an id that cannot be built is not re-read
            MixDef m = FxMix.FromBind(id);
            d = null;
            if (m != null)
            {
                d = new WearDef { Id = id, Name = m.Name, Desc = m.Desc, Kind = m.Kind, Mix = m };
                if (m.Kind == WearKind.Freya) { d.Look = FxMix.LookOf(m); if (d.Look == null) d = null; }   // its looks are gone
            }
            _woven[id] = d;
            return d;
        }
        // A bind id resolves to its woven definition.
        internal static WearDef FindBind(string id) { return Woven(id); }

        /// <summary>
        /// Case-insensitive, with null read as empty; e.g. "B" is at index 1 and gives Baldr. On
        /// failure k is left at Freya and false is returned.
        /// </summary>
        internal static bool Kind(string s, out WearKind k)
        {
            k = WearKind.Freya;
            int i = Array.IndexOf(KindIds, (s ?? "").ToLowerInvariant());
            if (i < 0) return false;
            k = (WearKind)i;
            return true;
        }

        /// <summary>
        /// Rebuilds only when there is no list yet or the stamp differs from the one recorded last
        /// time.
        /// </summary>
        private static void Build()
        {
            int stamp = Stamp;
            if (_by != null && _stamp == stamp) return;
            _stamp = stamp;
            _by = new List<WearDef>[Kinds];
            for (int i = 0; i < Kinds; i++) _by[i] = new List<WearDef>();
            _mixes = new List<WearDef>();
            // Woven definitions point at looks and mixes of the old catalog, so they are built
            // again on demand.
            _woven.Clear();
            try
            {
                foreach (Look l in RavenLooks.AllLooks())
                {
                    if (l.For != "rune" || !GoodId(l.Id)) continue;
                    _by[(int)WearKind.Freya].Add(new WearDef { Id = l.Id, Name = Lang.T(l.Name), Desc = Lang.T(l.Desc), Kind = WearKind.Freya, Look = l });
                }
                foreach (RavenFxDef f in FxLib.All())
                {
                    if (!f.Rune || !GoodId(f.Id)) continue;
                    // A rune effect with a trail counts as Heimdall's kind, any other as Baldr's.
                    WearKind k = f.Trail ? WearKind.Heimdall : WearKind.Baldr;
                    WearDef d = new WearDef { Id = f.Id, Name = Lang.T(f.Name), Desc = Lang.T(f.Desc), Kind = k, Fx = f };
                    _by[(int)k].Add(d);
                }
                foreach (MixDef m in FxMix.All())
                {
                    if (!GoodId(m.Id)) continue;
                    WearDef d = new WearDef { Id = m.Id, Name = Lang.T(m.Name), Desc = Lang.T(m.Desc), Kind = m.Kind, Mix = m };
                    if (m.Kind == WearKind.Freya)                 // one look
                    {
                        d.Look = FxMix.LookOf(m);
                        if (d.Look == null) continue;                // the save lost its breed
                    }
                    _mixes.Add(d);
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogError("Raven wear catalog: " + e.Message);
            }
        }
    }

    /// <summary>
    /// One wearable entry. Which of Look, Fx or Mix is set depends on where it came from: a rune
    /// look, a rune effect or a saved mix.
    /// </summary>
    internal sealed class WearDef
    {
        public WearKind Kind;
        public string Id = "";            // unique within its kind
        public string Name = "";          // shown to the player
        public string Desc = "";          // the lore line
        public Look Look;                  // kind == Freya
        public RavenFxDef Fx;             // kind == Baldr / Heimdall
        public MixDef Mix;                 // a saved mix
    }

    /// <summary>What a raven wears, as one code string: the format mark, then k=id pairs, one per
    /// kind, e.g. <c>v=1;f=eye-y;b=smoke-haze</c>. Unknown pairs are kept as they are.</summary>
    internal sealed class Wear
    {
        /// <summary>
        /// Written as the leading "v=1" pair; Parse skips that pair on read.
        /// </summary>
        internal const int Format = 1;
        /// <summary>
        /// One id per kind, indexed by (int)WearKind. An entry is never null, because both the
        /// setter and Parse only ever store strings.
        /// </summary>
        public readonly string[] Ids = { "", "", "" };

        /// <summary>Leftover key=value pairs the parse cannot read (unknown slots):
        /// carried untouched so saving keeps them.</summary>
        private readonly List<KeyValuePair<string, string>> _other = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The getter returns what is stored. The setter cleans the value first, so ids set through
        /// it hold no separators.
        /// </summary>
        internal string this[WearKind k] { get { return Ids[(int)k]; } set { Ids[(int)k] = Clean(value); } }
        /// <summary>
        /// Looks only at the kind slots, so a wear that carries only a breed or unknown pairs still
        /// counts as empty.
        /// </summary>
        internal bool Empty { get { foreach (string s in Ids) if (s.Length > 0) return false; return true; } }

        /// <summary>The breed, carried under the key r; a wear with no breed codes as before.</summary>
        internal string Breed { get { foreach (var kv in _other) if (kv.Key == "r") return kv.Value; return ""; } set { _other.RemoveAll(kv => kv.Key == "r"); string c = Clean(value); if (c.Length > 0) _other.Add(new KeyValuePair<string, string>("r", c)); } }

        /// <summary>
        /// For example, "v=1;f=eye-y;b=smoke-haze;r=crow" gives Ids f="eye-y", b="smoke-haze" and
        /// keeps r=crow among the other pairs. A part with no '=' or one that starts with '=' is
        /// skipped. A repeated kind key keeps its last value. Values read here are not cleaned.
        /// </summary>
        internal static Wear Parse(string code)
        {
            Wear w = new Wear();
            if (string.IsNullOrEmpty(code)) return w;
            foreach (string part in code.Split(';'))
            {
                int at = part.IndexOf('=');
                if (at <= 0) continue;
                string k = part.Substring(0, at), v = part.Substring(at + 1);
                if (k == "v" || k == "x") continue;                     // the format mark, and its reserve
                int i = Array.IndexOf(WearCatalog.KindIds, k);
                if (i >= 0) w.Ids[i] = v; else w._other.Add(new KeyValuePair<string, string>(k, v));       // own slots parse, everything else is carried, not dropped
            }
            return w;
        }

        /// <summary>
        /// An empty string means nothing is worn. Otherwise the format mark comes first, then the
        /// filled kind slots in kind order, then the other pairs in parsed order; e.g. f="eye-y"
        /// with r=crow gives "v=1;f=eye-y;r=crow".
        /// </summary>
        internal string Code()
        {
            if (Empty && _other.Count == 0) return "";
            StringBuilder sb = new StringBuilder("v=").Append(Format);
            for (int i = 0; i < Ids.Length; i++)
                if (Ids[i].Length > 0) sb.Append(';').Append(WearCatalog.KindIds[i]).Append('=').Append(Ids[i]);
            foreach (var kv in _other) sb.Append(';').Append(kv.Key).Append('=').Append(kv.Value);
            return sb.ToString();
        }

        // the wire format cannot carry these inside a value
        private static string Clean(string s) { return (s ?? "").Replace(";", "").Replace("=", "").Replace("|", "").Replace("\n", "").Trim(); }
    }

    /// <summary>
    /// Bridges items and the network. Codes live in an item's custom data under ItemKey, and the
    /// player's ZDO carries Hugin's under KeyH and Munin's under KeyM.
    /// </summary>
    internal static class RavenWear
    {
        internal const string ItemKey = "RavenWatch_wear";
        internal const string KeyH = "RavenWatch_WearH";
        internal const string KeyM = "RavenWatch_WearM";

        internal static string Code(ItemDrop.ItemData item)
        {
            string code;
            // A missing item, missing data or missing key all read as "", which parses to an empty
            // wear.
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(ItemKey, out code)) return "";
            return code ?? "";
        }

        internal static Wear Of(ItemDrop.ItemData item) { return Wear.Parse(Code(item)); }

        /// <summary>
        /// Reads the current wear, changes one slot and writes the whole code back. When nothing is
        /// left, the key is removed, so a bare item carries no entry.
        /// </summary>
        internal static void Set(ItemDrop.ItemData item, WearKind k, string id)
        {
            if (item == null) return;
            Wear w = Of(item);
            w[k] = id;
            string code = w.Code();
            if (code.Length == 0) { item.m_customData.Remove(ItemKey); return; }
            item.m_customData[ItemKey] = code;
        }

        /// <summary>
        /// Like Set, but replaces the whole wear at once, unknown pairs included.
        /// </summary>
        internal static void Rewrite(ItemDrop.ItemData item, Wear w)
        {
            if (item == null || w == null) return;
            string code = w.Code();
            if (code.Length == 0) { item.m_customData.Remove(ItemKey); return; }
            item.m_customData[ItemKey] = code;
        }

        /// <summary>
        /// Without a ZDO nothing is tracked or published.
        /// </summary>
        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            RuneBook.Track(p, hugin, munin);
            RuneBook.KeepOwn(p, hugin);
            RuneBook.KeepOwn(p, munin);
            if (hugin != null && munin != null)
            {
                Wear h = Of(hugin), m = Of(munin);
                // Clearing Munin's slot writes Munin's item too, so the codes read after this loop
                // already have the duplicate removed.
                for (int i = 0; i < WearCatalog.Kinds; i++)           // a rune worn by both stays on Hugin only
                    if (h.Ids[i].Length > 0 && h.Ids[i] == m.Ids[i]) Set(munin, (WearKind)i, "");
            }
            string hc = Code(hugin), mc = Code(munin);
            // Each key is written only when its value differs, so an unchanged code does not write
            // the ZDO again.
            if (zdo.GetString(KeyH, "") != hc) zdo.Set(KeyH, hc);
            if (zdo.GetString(KeyM, "") != mc) zdo.Set(KeyM, mc);
        }

        internal static string OnPlayer(Player p, bool munin)
        {
            ZDO zdo = NetFlag.Zdo(p, false);
            // Gives "" when the player has no ZDO, the same as a raven that wears nothing.
            return zdo == null ? "" : zdo.GetString(munin ? KeyM : KeyH, "");
        }

        /// <summary>
        /// Dressing an empty code on a body that was never dressed adds nothing, so no WearState is
        /// created.
        /// </summary>
        internal static void Dress(GameObject body, bool munin, string code)
        {
            if (body == null) return;
            if (code == null) code = "";
            WearState st = body.GetComponent<WearState>();
            if (st == null)
            {
                if (code.Length == 0) return;
                st = body.AddComponent<WearState>();
            }
            int stamp = WearCatalog.Stamp;
            // Skips work when the same code was already applied to the same raven under the
            // current catalog. A catalog rebuild changes the stamp and forces a redress.
            if (st.Code == code && st.Stamp == stamp && st.Munin == munin) return;
            // While the body is fading, nothing is changed and the state is not updated, so a
            // later call with the same code still dresses it.
            if (Shadow.Fading(body)) return;
            long slow = Slow.Start();
            try
            {
                // Runs before the state fields are overwritten, because TakeOff needs the previous
                // raven in st.Munin to turn its odd eye off.
                TakeOff(body, st);
                st.Code = code;
                st.Stamp = stamp;
                st.Munin = munin;
                Wear w = Wear.Parse(code);
                // An empty Freya slot finds nothing, and the breed alone may still give a composed
                // look.
                WearDef rune = WearCatalog.Find(WearKind.Freya, w[WearKind.Freya]);
                Look breed = Breeds.Find(w.Breed);
                Look look = Breeds.Compose(rune != null ? rune.Look : null, breed);
                if (look != null) Paint(body, st, look, munin);
                if (breed != null)
                {
                    foreach (string fxId in breed.Fx)
                    {
                        RavenFxDef def = FxLib.Find(fxId);
                        FxOn fx = def != null ? FxLib.Put(body, def, munin, body.layer) : null;
                        if (fx != null) { fx.Worn = true; st.Fx.Add(fx); }
                    }
                    // The flags are set here so that TakeOff knows it has these extras to undo.
                    if (breed.Things.Count > 0) { LookThings.Hang(body, breed, munin, body.layer); st.Things = true; }
                    if (breed.OddEyeOn) { OddEye.Set(body, munin, true, breed.OddEye, breed.OddEyeSize); st.OddEye = true; }
                }
                // Walks the kinds from Baldr to Heimdall, so it relies on those two being adjacent
                // in the enum.
                for (int k = (int)WearKind.Baldr; k <= (int)WearKind.Heimdall; k++)
                {
                    WearDef d = WearCatalog.Find((WearKind)k, w.Ids[k]);
                    if (d == null) continue;
                    // A mix supplies its part effects, and a single effect becomes a one-item
                    // list.
                    List<RavenFxDef> parts = d.Mix != null ? FxMix.Parts(d.Mix)
                                           : d.Fx != null ? new List<RavenFxDef> { d.Fx } : null;
                    if (parts == null) continue;
                    foreach (RavenFxDef part in parts)
                    {
                        FxOn fx = FxLib.Put(body, part, munin, body.layer);
                        if (fx == null) continue;
                        fx.OnlyFlying = k == (int)WearKind.Heimdall && !st.Stage;     // trails show in flight only, except on stage
                        fx.Worn = true;
                        st.Fx.Add(fx);
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogError("Raven wear: " + e);
            }
            // Runs after the try even when dressing failed, followed by the timing report.
            ShoulderLife life = body.GetComponent<ShoulderLife>();
            if (life != null) life.EyesAgain();
            Slow.End(slow, "raven wear");
        }

        // the raven's own renderers: not particles, effects, outfit pieces or what it carries
        private static bool Own(Renderer r)
        {
            return r != null && !(r is ParticleSystemRenderer)
                && r.GetComponentInParent<FxOn>() == null
                && r.GetComponentInParent<Outfits.Piece>() == null
                && r.GetComponentInParent<RavenFetch.Carried>() == null;
        }

        /// <summary>
        /// When the look cannot be painted, the reason is logged and the body keeps its own
        /// materials.
        /// </summary>
        private static void Paint(GameObject body, WearState st, Look look, bool munin)
        {
            RavenLooks.Painted painted = RavenLooks.Use(look, munin);
            if (painted == null)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven wear: look " + look.Id + " not painted (" + RavenLooks.Problem + ")");
                return;
            }
            st.Paint = painted;
            List<Renderer> rs = new List<Renderer>();
            List<Material[]> orig = new List<Material[]>();
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
            {
                if (!Own(r)) continue;
                Material[] mats = r.sharedMaterials;
                Material[] plain = new Material[mats.Length];
                bool isBody = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Each material is first passed through EyeGlow.Original, and that result is
                    // what gets stored and later restored.
                    plain[i] = EyeGlow.Original(mats[i]);
                    isBody |= RavenLooks.IsBody(plain[i]);
                }
                // Only renderers carrying at least one body material are repainted. The others
                // keep their materials and are not recorded.
                if (!isBody) continue;
                rs.Add(r);
                orig.Add(plain);
                r.sharedMaterials = RavenLooks.Dress(painted, plain);
            }
            // Rs and Orig are parallel arrays: Orig[i] holds the materials to give back to Rs[i].
            st.Rs = rs.ToArray();
            st.Orig = orig.ToArray();
        }

        /// <summary>
        /// Undoes everything recorded in the state, in any combination, and leaves it with nothing
        /// applied. Renderers already destroyed are skipped.
        /// </summary>
        private static void TakeOff(GameObject body, WearState st)
        {
            if (st.Rs != null)
                for (int i = 0; i < st.Rs.Length; i++)
                    if (st.Rs[i] != null) st.Rs[i].sharedMaterials = st.Orig[i];
            st.Rs = null;
            st.Orig = null;
            RavenLooks.Drop(st.Paint);
            st.Paint = null;
            foreach (FxOn fx in st.Fx) if (fx != null) fx.Off();
            st.Fx.Clear();
            if (st.Things) { LookThings.Unhang(body); st.Things = false; }
            if (st.OddEye) { OddEye.Set(body, st.Munin, false, Color.clear, 0f); st.OddEye = false; }
        }

        /// <summary>
        /// "ui" toggles panel 14 and "list" prints every kind's ids. Otherwise an optional raven
        /// word may come first, then a kind and an id, where "-" clears the slot.
        /// </summary>
        internal static string Cmd(Player p, string[] args)
        {
            if (args.Length > 1 && args[1].ToLowerInvariant() == "ui")
            {
                DevPanel.Toggle(14);
                return DevPanel.Said();
            }
            if (args.Length > 1 && args[1].ToLowerInvariant() == "list")
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < WearCatalog.Kinds; i++)
                {
                    List<WearDef> defs = WearCatalog.Of((WearKind)i);
                    sb.Append(WearCatalog.KindNames[i]).Append(" (").Append(WearCatalog.KindIds[i]).Append(", ").Append(defs.Count).Append("): ");
                    for (int j = 0; j < defs.Count; j++)
                    {
                        if (j > 0) sb.Append(", ");
                        sb.Append(defs[j].Id);
                    }
                    sb.Append('\n');
                }
                return sb.ToString().TrimEnd();
            }
            int at = 1;
            bool munin = false;
            if (args.Length > at)
            {
                string who = args[at].ToLowerInvariant();
                // && binds before ||, so a word starting with m, or with h and longer than one
                // letter, picks the raven. For example, with args "wear","h","eye" the bare "h"
                // stays as the Heimdall kind and Hugin is used.
                if (who.StartsWith("h") && args[at].Length > 1 || who.StartsWith("m"))      // a bare "h" is Heimdall's kind
                {
                    munin = who.StartsWith("m");
                    at++;
                }
            }
            WearKind kind;
            // Needs both a kind and an id after the optional raven word. Anything shorter falls
            // through to the summary.
            if (args.Length > at + 1 && WearCatalog.Kind(args[at], out kind))
            {
                ItemDrop.ItemData item = Trust.Worn(munin);
                if (item == null) return Plugin.RavenName(munin) + " не на плечі.";
                string id = args[at + 1] == "-" ? "" : args[at + 1];
                // An unknown id is rejected before anything is written; clearing is always
                // allowed.
                if (id.Length > 0 && WearCatalog.Find(kind, id) == null)
                    return "Нема «" + id + "» серед рун " + WearCatalog.KindNames[(int)kind] + " (raven wear list).";
                Set(item, kind, id);
                ItemDrop.ItemData hugin, muninItem;
                RavenItem.Worn(p, out hugin, out muninItem);
                // Publishing may clear a slot on Munin that duplicates Hugin's, so the code is
                // read again from the item after this, when dressing the local model.
                Publish(p, hugin, muninItem);
                Dress(Shoulder.LocalModel(munin), munin, Code(item));
                return Plugin.RavenName(munin) + ": " + WearCatalog.KindNames[(int)kind] + " — " + (id.Length > 0 ? id : "зняв") + ".";
            }
            // With no set command, reports what each raven wears and how many runes each kind has.
            ItemDrop.ItemData h = Trust.Worn(false);
            ItemDrop.ItemData m = Trust.Worn(true);
            int freya = WearCatalog.Of(WearKind.Freya).Count;
            int baldr = WearCatalog.Of(WearKind.Baldr).Count;
            int heimdall = WearCatalog.Of(WearKind.Heimdall).Count;
            return "Хугін: " + Say(h) + "\nМунін: " + Say(m)
                + "\nУ каталозі: Фрея " + freya + ", Бальдр " + baldr + ", Геймдаль " + heimdall
                + ".\nraven wear list · raven wear [hugin|munin] f|b|h <id>|-";
        }

        private static string Say(ItemDrop.ItemData item)
        {
            if (item == null) return "не на плечі";
            Wear w = Of(item);
            if (w.Empty) return "нічого";
            List<string> said = new List<string>();
            for (int i = 0; i < WearCatalog.Kinds; i++)
            {
                if (w.Ids[i].Length == 0) continue;
                // An id no longer found in the catalog or among the mixes is still listed, with a
                // marker added.
                said.Add(WearCatalog.KindNames[i] + " " + w.Ids[i] + (WearCatalog.Find((WearKind)i, w.Ids[i]) == null ? " (згасла)" : ""));
            }
            return string.Join(", ", said.ToArray());
        }
    }

    /// <summary>
    /// Sits on a dressed body and records what Dress applied, so that TakeOff or destruction can
    /// undo it. Stage is read by Dress to keep trails visible outside flight.
    /// </summary>
    internal sealed class WearState : MonoBehaviour
    {
        internal string Code = "";
        internal int Stamp = -1;
        internal bool Things;
        internal bool OddEye;
        internal bool Munin;
        internal bool Stage;
        internal Renderer[] Rs;
        internal Material[][] Orig;
        internal RavenLooks.Painted Paint;
        internal readonly List<FxOn> Fx = new List<FxOn>();

        /// <summary>
        /// Releases the painted look and turns off the worn effects when the body goes away.
        /// </summary>
        private void OnDestroy()
        {
            RavenLooks.Drop(Paint);
            Paint = null;
            foreach (FxOn fx in Fx) if (fx != null) fx.Off();
            Fx.Clear();
        }
    }
}
