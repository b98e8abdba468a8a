/*
 * Stores mixes of up to three raven effects or looks, turns a mix into concrete effect parts or a
 * blended look, and builds mixes from bind ids. Saved mixes are text files under Dir, merged with
 * any built-in texts into a list that All caches until Version changes. Temporary mixes such as
 * the draft live only in memory and are appended after the sorted list. Parts and LookOf both skip
 * sources that cannot be found or whose weight is at most 0.001 before combining the rest by Mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal static class FxMix
    {
        internal const int MaxSources = 3;
        static readonly string[] Builtin = new string[0];

        internal static readonly string[] FxModes = { "Разом", "Ядро й оболонка", "Рознести по тілу" };
        internal static readonly string[] FxModeTips =
        {
            "в одному місці, кожен трохи менший за попередній — вкладаються один в одного",
            "перший малий і густий посередині, другий широкий і рідкий довкола",
            "кожен на своєму місці: слід — хвіст / обидва кінчики крил / спина; аура — спина / обидва крила / голова"
        };
        internal static readonly string[] LookModes = { "Навпіл", "Тіло / крила", "Перехід" };
        internal static readonly string[] LookModeTips =
        {
            "кольори кожної зони змішані за вагами",
            "голова, дзьоб, очі, тіло, лапи — від першого; крила, кінчики, хвіст — від другого (з трьома: хвіст і кінчики — від третього)",
            "перший на голові, плавно перетікає в другий на хвості"
        };

        static readonly string[][] SpreadTrail =
        { new[] { "tail" }, new[] { "tipl", "tipr" }, new[] { "back" } };
        static readonly string[][] SpreadAura =
        { new[] { "back" }, new[] { "wingl", "wingr" }, new[] { "head" } };

        /// <summary>
        /// Per-zone tables indexed by zone number: SplitOf names the source a zone copies in mode
        /// 1, and FlowOf gives its position from head (0) to tail (1) in mode 2.
        /// </summary>
        static readonly int[] SplitOf = { 0, 0, 0, 0, 0, 1, 2, 2, 0 };
        static readonly float[] FlowOf = { 0f, 0.4f, 0f, 0f, 0f, 0.65f, 1f, 1f, 0.3f };

        /// <summary>
        /// Bumped on every temp, save or delete change; All rebuilds its list when this differs
        /// from the stamp it cached.
        /// </summary>
        internal static int Version;
        internal const string DraftId = "mx_draft";
        internal const string BindPrefix = "x~";
        internal static MixDef Draft
        {
            get { return GetTemp(DraftId); }
            set { SetTemp(DraftId, value); }
        }
        static readonly Dictionary<string, MixDef> Temp = new Dictionary<string, MixDef>();
        internal static MixDef GetTemp(string id)
        {
            MixDef m;
            return Temp.TryGetValue(id, out m) ? m : null;
        }
        internal static void SetTemp(string id, MixDef m)
        {
            // Passing null removes the entry; otherwise the mix's Id is overwritten with the key
            // it is stored under.
            if (m == null) Temp.Remove(id);
            else { m.Id = id; Temp[id] = m; }
            Version++;
        }
        internal static bool IsTemp(string id)
        {
            return id == DraftId || (id ?? "").StartsWith("mx_solo_", StringComparison.Ordinal);
        }

        internal static string Dir
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "mixes"); }
        }

        static List<MixDef> _all;
        static int _allAt = -1;

        internal static List<MixDef> All()
        {
            if (_all != null && _allAt == Version) return _all;
            _allAt = Version;
            var had = new Dictionary<string, MixDef>();
            foreach (string txt in Builtin)
            {
                var id = "";
                foreach (string ln in txt.Split('\n'))
                    if (ln.StartsWith("id:")) id = ln.Substring(3).Trim();
                had[id] = MixDef.Parse(txt, id);
            }
            if (RavenLooks.FromFiles && Directory.Exists(Dir))
                foreach (string file in Directory.GetFiles(Dir, "*.txt"))
                    try
                    {
                        var m = MixDef.Parse(File.ReadAllText(file, Encoding.UTF8), Path.GetFileNameWithoutExtension(file));
                        m.SavedAt = File.GetLastWriteTimeUtc(file);
                        // A file whose parsed Id repeats an earlier one replaces it, and a file
                        // that fails to read or parse is logged and skipped.
                        had[m.Id] = m;
                    }
                    catch (Exception e) { Perches.Log("mix " + file + ": " + e.Message); }
            _all = new List<MixDef>(had.Values);
            _all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
            foreach (var kv in Temp) _all.Add(kv.Value); // чорнетка і хвіст — ПІСЛЯ сортування
            return _all;
        }

        internal static MixDef Find(string id)
        {
            foreach (MixDef m in All()) if (m.Id == id) return m;
            return null;
        }

        internal static void Save(MixDef m)
        {
            Directory.CreateDirectory(Dir);
            if (string.IsNullOrEmpty(m.Id) || IsTemp(m.Id))
            {
                // Unsaved or temporary mixes get a fresh id from the name, with _2, _3 and so on
                // added until no file of that name exists in Dir.
                var basei = "mx_" + Perches.IdFor(m.Name);
                var id = basei;
                var n = 2;
                while (File.Exists(Path.Combine(Dir, id + ".txt"))) id = basei + "_" + (n++);
                m.Id = id;
            }
            File.WriteAllText(Path.Combine(Dir, m.Id + ".txt"), m.Code(), Encoding.UTF8);
            Version++;
        }

        internal static void Delete(MixDef m)
        {
            var path = Path.Combine(Dir, m.Id + ".txt");
            if (File.Exists(path)) File.Delete(path);
            Version++;
        }

        internal static List<RavenFxDef> Parts(MixDef m)
        {
            var list = new List<RavenFxDef>();
            var w = new List<float>();
            for (int i = 0; i < m.Of.Count; i++)
            {
                RavenFxDef d = FxLib.Find(m.Of[i]);
                if (d == null || m.W(i) <= 0.001f) continue;
                list.Add(d);
                w.Add(m.W(i));
            }
            var outv = new List<RavenFxDef>();
            if (list.Count == 0) return outv;
            // A lone source is copied with its amount scaled by its weight and keeps its own kind,
            // bone and position.
            if (list.Count == 1)
            {
                RavenFxDef e = list[0].Copy();
                e.Amount *= w[0];
                outv.Add(e);
                return outv;
            }
            // Several sources share a gain of 0.7 for two or 0.55 for three or more, times each
            // one's weight; e.g. two sources at weight 1 each keep 70% of their amount.
            float g = list.Count == 2 ? 0.7f : 0.55f;
            Color avg = Color.black;
            int tinted = 0;
            foreach (RavenFxDef d in list)
                if (d.Tinted) { avg += d.Tint; tinted++; }
            if (tinted > 0) avg /= tinted;
            bool trail = m.Kind == WearKind.Heimdall;
            bool lit = false;

            for (int i = 0; i < list.Count; i++)
            {
                RavenFxDef e = list[i].Copy();
                e.Kind = trail ? "trail" : "aura";
                e.Amount *= g * w[i];
                // With Harmony on and at least two tinted sources, each tint moves 40% toward
                // their average tint.
                if (m.Harmony && e.Tinted && tinted > 1) e.Tint = Color.Lerp(e.Tint, avg, 0.4f);
                string[] at = null;
                switch (m.Mode)
                {
                    case 0: // together
                        e.Bone = list[0].Bone; e.At = list[0].At;
                        // Each later source sits at the first one's bone and offset and is 12%
                        // smaller per step, so the third is at 0.76 of its size.
                        e.Size *= 1f - 0.12f * i;
                        break;
                    case 1: // solid + shell
                        // The first becomes a small dense core and the second a wide thin shell; a
                        // third keeps its values and only takes the first one's place.
                        if (i == 0) { e.Size *= 0.7f; e.Life *= 0.85f; e.Amount *= 1.15f; }
                        else if (i == 1) { e.Size *= 1.35f; e.Life *= 1.2f; e.Speed *= 0.85f; e.Amount *= 0.65f; }
                        e.Bone = list[0].Bone; e.At = list[0].At;
                        break;
                    default: // spread
                        // Source i goes to group i mod 3; groups naming two bones are duplicated
                        // below.
                        at = (trail ? SpreadTrail : SpreadAura)[i % 3];
                        e.At = Vector3.zero; // окреме місце — не зсуває кожну зі спільної точки
                        break;
                }
                if (at == null) at = new[] { e.Bone };
                bool lit2 = false;
                for (int ai = 0; ai < at.Length; ai++)
                {
                    RavenFxDef o = ai == 0 ? e : e.Copy();
                    o.Bone = at[ai];
                    // Each copy in a two-bone group gets half the amount and 0.8 of the size.
                    if (at.Length > 1)
                    {
                        o.Amount *= 0.5f;
                        o.Size *= 0.8f;
                    }
                    // Only the first source whose base has a light keeps it, on all of its copies;
                    // every effect built from later sources gets NoLight.
                    o.NoLight = lit;
                    outv.Add(o);
                    if (!lit && FxLib.HasLight(o.Base)) lit2 = true;
                }
                if (lit2) lit = true;
            }
            return outv;
        }

        internal static Look LookOf(MixDef m)
        {
            var src = new List<Look>();
            var wg = new List<float>();
            for (int i = 0; i < m.Of.Count; i++)
            {
                Look L = FindLook(m.Of[i]);
                if (L == null || m.W(i) <= 0.001f) continue;
                src.Add(L);
                wg.Add(m.W(i));
            }
            if (src.Count == 0) return null;
            // The result starts as a reparse of the first source with the mix's id passed, with
            // its things and effects cleared; zone 0 stays the first source's, and only zones from
            // 1 upward are mixed.
            Look f = Look.Parse(src[0].Code(false), m.Id);
            f.Name = m.Name; f.For = "mix"; f.Desc = m.Desc;
            f.Things.Clear(); f.Fx.Clear();
            if (src.Count == 1) return f;
            int n = src.Count;
            for (int j = 1; j < f.Zones.Length; j++)
            {
                if (m.Mode == 1)
                {
                    // Mode 1 copies the whole zone from the SplitOf source, clamped to the last
                    // source, and Pick falls back to the first source whose zone is on.
                    CopyZone(f.Zones[j], Pick(src, Mathf.Min(SplitOf[j], n - 1), j));
                    continue;
                }
                // k holds each source's share of this zone; mode 0 and any other mode besides 1
                // and 2 use the raw weights.
                var k = new float[n];
                if (m.Mode == 2)
                {
                    // E.g. three sources and FlowOf 0.65 give t = 1.3, so the second source gets
                    // 0.7 and the third 0.3, each then scaled from 0.5 at weight 0 up to 1 at
                    // weight 1.
                    float t = FlowOf[j] * (n - 1);
                    int lo = Mathf.Clamp(Mathf.FloorToInt(t), 0, n - 1), hi = Mathf.Min(lo + 1, n - 1);
                    k[lo] += 1f - (t - lo);
                    k[hi] += t - lo;
                    for (int i = 0; i < n; i++) k[i] *= Mathf.Lerp(0.5f, 1f, wg[i]);
                }
                else
                    for (int i = 0; i < n; i++) k[i] = wg[i];
                Blend(f.Zones[j], src, k, j);
            }
            var main = new float[n];
            for (int i = 0; i < n; i++) main[i] = wg[i];
            if (m.Mode == 1)
            {
                // Mode 1 takes eyes from the first source if it has them, glow only from the
                // first, and sheen and sparks from the second if it has them, else the first.
                Look a = src[0], b = src[Mathf.Min(1, n - 1)];
                f.EyesOn = a.EyesOn || b.EyesOn;
                Look eL = a.EyesOn ? a : b;
                f.Eyes = eL.Eyes; f.EyePower = eL.EyePower;
                f.GlowOn = a.GlowOn;
                f.Glow = a.Glow; f.GlowPower = a.GlowPower;
                f.SheenOn = b.SheenOn || a.SheenOn;
                Look shL = b.SheenOn ? b : a;
                f.Sheen = shL.Sheen; f.Metal = shL.Metal; f.MetalGloss = shL.MetalGloss; f.Gloss = shL.Gloss;
                f.SparksOn = b.SparksOn || a.SparksOn;
                Look spL = b.SparksOn ? b : a;
                f.Sparks = spL.Sparks; f.SparkPower = spL.SparkPower; f.SparkSize = spL.SparkSize; f.SparkEdge = spL.SparkEdge;
                return f;
            }
            float s = 0, pwaxis = 0, sz = 0, ed = 0;
            Color c = Color.black;
            for (int i = 0; i < n; i++)
                if (src[i].EyesOn) { s += main[i]; c += src[i].Eyes * main[i]; pwaxis += src[i].EyePower * main[i]; }
            f.EyesOn = s > 0;
            if (s > 0) { f.Eyes = c / s; f.EyePower = pwaxis / s; }
            s = 0; c = Color.black; pwaxis = 0;
            float gs = 0;
            for (int i = 0; i < n; i++) { gs += main[i];
                if (src[i].GlowOn) { s += main[i]; c += src[i].Glow * main[i]; pwaxis += src[i].GlowPower * main[i]; }
            }
            f.GlowOn = s > 0;
            // Glow and spark power are divided by the weight of all sources, not just those with
            // the feature, so one glowing source of two equal ones gives half its power.
            if (s > 0) { f.Glow = c / s; f.GlowPower = pwaxis / gs; }
            s = 0; c = Color.black; ed = 0; float mt = 0, gl2 = 0;
            for (int i = 0; i < n; i++)
                if (src[i].SheenOn)
                {
                    s += main[i]; c += src[i].Sheen * main[i]; mt += src[i].Metal * main[i]; gl2 += src[i].MetalGloss * main[i]; ed += src[i].Gloss * main[i];
                }
            f.SheenOn = s > 0;
            if (s > 0) { f.Sheen = c / s; f.Metal = mt / s; f.MetalGloss = gl2 / s; f.Gloss = ed / s; }
            s = 0; c = Color.black; ed = sz = pwaxis = 0;
            for (int i = 0; i < n; i++)
                if (src[i].SparksOn)
                {
                    s += main[i]; c += src[i].Sparks * main[i]; pwaxis += src[i].SparkPower * main[i];
                    sz += src[i].SparkSize * main[i]; ed += src[i].SparkEdge * main[i];
                }
            f.SparksOn = s > 0;
            if (s > 0) { f.Sparks = c / s; f.SparkPower = pwaxis / gs; f.SparkSize = sz / s; f.SparkEdge = ed / s; }
            return f;
        }

        internal static Look FindLook(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (Look L in RavenLooks.AllLooks()) if (L.Id == id) return L;
            return null;
        }

        static Look.Part Pick(List<Look> src, int i, int z)
        {
            if (src[i].Zones[z].On) return src[i].Zones[z];
            foreach (Look L in src) if (L.Zones[z].On) return L.Zones[z];
            return src[i].Zones[z]; // і тут пусто — колишній вигляд
        }

        static void CopyZone(Look.Part to, Look.Part from)
        {
            to.On = from.On;
            to.Dark = from.Dark; to.Light = from.Light;
            to.Mix = from.Mix; to.Relief = from.Relief;
        }

        static void Blend(Look.Part to, List<Look> src, float[] k, int z)
        {
            // main totals every weight, while sum counts only sources whose zone is on.
            float sum = 0, main = 0, mix = 0, relief = 0;
            Color dk = Color.black, lt = Color.black;
            for (int i = 0; i < src.Count; i++)
            {
                main += k[i];
                Look.Part p = src[i].Zones[z];
                if (!p.On || k[i] <= 0f) continue;
                sum += k[i];
                dk += p.Dark * k[i]; lt += p.Light * k[i];
                mix += p.Mix * k[i];
                relief += p.Relief * k[i];
            }
            // If no weighted source has the zone on, the zone is turned off.
            if (sum <= 0f) { to.On = false; return; }
            to.On = true;
            to.Dark = dk / sum;
            to.Light = lt / sum;
            to.Dark.a = 1; to.Light.a = 1;
            // Mix is divided by the larger of sum and main, so sources with the zone off dilute
            // it, while colours and relief average over the on ones only.
            to.Mix = mix / Mathf.Max(sum, main);
            to.Relief = relief / sum;
        }

        internal static int ModeForTree(int treeKind)
        {
            // Tree kind 1 maps to mode 0, kind 0 to mode 1 and anything else to mode 2.
            return treeKind == 1 ? 0 : treeKind == 0 ? 1 : 2;
        }

        internal static string BindId(WearKind k, int mode, List<string> wearIds)
        {
            var ids = new List<string>(wearIds);
            // Sorting makes the same set of ids give the same bind id in any order; the mode is
            // clamped to a single digit.
            ids.Sort(StringComparer.Ordinal);
            return BindPrefix + WearCatalog.KindIds[(int)k] +
                Mathf.Clamp(mode, 0, 2) + "~" + string.Join("~", ids.ToArray());
        }
        internal static readonly string[] BindFx = { "сплетені разом", "одне в серці, друге довкола", "розплетені по тілу ворона" };
        internal static readonly string[] BindLook = { "кольори злиті навпіл", "тіло від однієї руни, крила від другої", "кольори перетікають від голови до хвоста" };

        internal static MixDef FromBind(string id)
        {
            if (string.IsNullOrEmpty(id) || !id.StartsWith(BindPrefix, StringComparison.Ordinal)) return null;
            string[] p = id.Split('~');
            // A bind id splits into the prefix, a two-character kind-and-mode part and two or
            // three wear ids, e.g. four parts for two ids.
            if (p.Length < 4 || p.Length > 5 || p[1].Length != 2) return null;
            WearKind kind;
            int mode;
            if (!WearCatalog.Kind(p[1].Substring(0, 1), out kind) ||
                !int.TryParse(p[1].Substring(1), out mode)) return null;
            var m = new MixDef {Id = id, Kind = kind, Mode = Mathf.Clamp(mode, 0, 2),
                Harmony = kind != WearKind.Freya};
            var titles = new List<string>();
            for (int i = 2; i < p.Length; i++)
            {
                string t = null;
                if (kind == WearKind.Freya)
                {
                    Look L = FindLook(p[i]);
                    if (L != null) t = L.Name;
                }
                else
                {
                    RavenFxDef f = FxLib.Find(p[i]);
                    if (f != null) t = f.Name;
                }
                // Any id not found in the matching library rejects the whole bind.
                if (t == null) return null;
                m.Of.Add(p[i]);
                m.Weight.Add(1f);
                titles.Add(Lang.T(t));
            }
            // Two titles are joined with one pattern, three with the other.
            m.Name = titles.Count == 2 ? Lang.F("{0} і {1}", titles[0], titles[1])
                : Lang.F("{0}, {1} і {2}", titles[0], titles[1], titles[2]);
            m.Desc = Lang.T((kind == WearKind.Freya ? BindLook : BindFx)[m.Mode]);
            return m;
        }

        internal static string ModeName(MixDef m)
        {
            string[] names = m.Kind == WearKind.Freya ? LookModes : FxModes;
            // Out-of-range modes are clamped to the nearest name.
            return names[Mathf.Clamp(m.Mode, 0, names.Length - 1)];
        }
    }
}
