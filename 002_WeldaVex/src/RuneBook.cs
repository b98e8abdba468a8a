using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeldaVex
{
    /// <summary>
    /// A book of runes: the Elder Futhark, twenty-four in all.
    ///
    /// Notches gathered by the player open the next unknown rune, picked at
    /// random. Each rune comes with an effect of its school drawn from the
    /// catalog, and putting it on a raven puts the effect on the bird, until
    /// it is taken off again. Notches, runes, gilded runes and known bindings
    /// live in the player's custom data as one string.
    /// </summary>
    internal static class RuneBook
    {
        internal const string Key = "RavenWatch_runes";
        internal const int Format = 1;

        private static string _raw;
        private static Data _cache;
        /// <summary>Counts every change of the book.</summary>
        internal static int Version;
        private static Data _keptFor;

        internal static RuneDef Def(string id)
        {
            foreach (RuneDef d in All)
                if (d.Id == id) return d;
            return null;
        }

        /// <summary>
        /// Of returns the book of player. The parsed book is cached on the
        /// stored value.
        /// </summary>
        internal static Data Of(Player p)
        {
            string raw;
            if (p == null || !p.m_customData.TryGetValue(Key, out raw)) raw = "";
            // The cache is reused only while the stored string is unchanged. A different value, or
            // a different player whose string differs, parses again. Callers get the cached
            // instance itself, so changes they make to it show up for other readers even before
            // Save.
            if (_cache != null && raw == _raw) return _cache;
            _raw = raw;
            _cache = Data.Parse(raw);
            return _cache;
        }

        internal static void Save(Player p, Data d)
        {
            if (p == null) return;
            string code = d.Code();
            p.m_customData[Key] = code;
            _raw = code;
            _cache = d;
            Version++;
        }

        // ---- gilded chance -------------------------------------------------

        /// <summary>
        /// GoldChance returns the chance of a gilded rune, in the range 0..1:
        /// 15% from the third opened rune on, 2% more for each one after the
        /// sixth. opened is the number of runes found already.
        /// </summary>
        internal static float GoldChance(int opened)
        {
            if (opened < GoldFrom) return 0f;
            // With the defaults, 2 opened gives 0. From 3 to 6 opened it is 15%. At 8 opened it is
            // 15 + 2·2 = 19%. The result is clamped so it never goes past 1.
            float p = GoldBase + Mathf.Max(0, opened - GoldGrowFrom) * GoldStep;
            return Mathf.Clamp01(p / 100f);
        }

        // ---- notches and opening ------------------------------------------

        /// <summary>
        /// AddNotches adds n notches to the book of player and opens a rune
        /// for every NotchesPerRune gathered. Every opened rune is reported in
        /// the center of player.
        /// </summary>
        internal static List<string> AddNotches(Player p, int n)
        {
            return AddNotches(p, n, false);
        }

        // `settle` runs the opening even when no notch comes: settling what
        // already gathered happens on log-in.
        private static List<string> AddNotches(Player p, int n, bool settle)
        {
            List<string> opened = new List<string>();
            // Zero or negative n is ignored unless settling. FillWaiting passes 0 with settle set,
            // so notches already at or above the threshold still open runes.
            if (p == null || (n <= 0 && !settle)) return opened;
            Data d = Of(p);
            d.Notches += n;
            // Each pass spends NotchesPerRune notches. With 5 per rune, 12 notches open two runes
            // and leave 2. A big n opens several runes in one call, and all of them are saved
            // before any is reported.
            while (d.Notches >= NotchesPerRune)
            {
                string rune = OpenOne(d);
                // Once every rune is open, the surplus is cut to one short of a rune. Without this
                // the loop would never end, and notches would pile up past the point where a rune
                // could open.
                if (rune == null) { d.Notches = NotchesPerRune - 1; break; }
                d.Notches -= NotchesPerRune;
                opened.Add(rune);
            }
            // The book is saved before TellOpened runs, so a message or sound that fails cannot
            // lose the opened runes.
            Save(p, d);
            foreach (string rune in opened)
                TellOpened(p, d, rune);
            return opened;
        }

        internal static int NotchesPerRune = 5;

        /// <summary>
        /// OpenOne opens a random unknown rune of d, adds it to Order, draws
        /// its effect of the rune's school and marks it new. Null is returned
        /// when all the runes are open.
        /// </summary>
        private static string OpenOne(Data d)
        {
            List<RuneDef> left = new List<RuneDef>();
            foreach (RuneDef r in All)
                if (!d.Has(r.Id)) left.Add(r);
            if (left.Count == 0) return null;
            RuneDef pick = left[Random.Range(0, left.Count)];
            string wear = PickWear(d, pick.Kind);
            d.Order.Add(pick.Id);
            d.WearOf[pick.Id] = wear;
            if (!d.New.Contains(pick.Id))
                d.New.Add(pick.Id);
            Log("rune " + pick.Id + " opened with «" + d.WearFor(pick.Id) + "» (" + d.Opened + " of " + All.Length + ")");
            return pick.Id;
        }

        /// <summary>
        /// Get returns a random effect of kind not taken by any opened rune yet,
        /// every effect only once. Empty effect is returned when all the effects
        /// of the school are gone already.
        /// </summary>
        private static string PickWear(Data d, WearKind kind)
        {
            // The effects already taken in this school are those carried by opened runes of the
            // same kind. An empty effect is never counted as taken.
            HashSet<string> used = new HashSet<string>();
            foreach (string id in d.Order)
            {
                RuneDef r = Def(id);
                if (r != null && r.Kind == kind && d.WearFor(id).Length > 0)
                    used.Add(d.WearFor(id));
            }
            List<WearDef> free = new List<WearDef>();
            foreach (WearDef w in WearCatalog.Of(kind))
                if (!used.Contains(w.Id))
                    free.Add(w);
            if (free.Count == 0)
            {
                Log("no free " + WearCatalog.KindNames[(int)kind] + " effect in the catalog: the rune waits for one");
                // An empty id means the rune waits. FillWaiting tries again on the next log-in,
                // when the catalog may hold more effects.
                return "";
            }
            return free[Random.Range(0, free.Count)].Id;
        }

        /// <summary>
        /// FillWaiting gives an effect to every opened rune that has none yet
        /// or whose effect has left the catalog. Called on log-in.
        /// </summary>
        internal static void FillWaiting(Player p)
        {
            Data d = Of(p);
            // Notches left over by an old book are settled at once.
            if (d.Notches >= NotchesPerRune)
            {
                // Settling may open runes and save a new book. Of is read again after it, so the
                // loop below works on the saved instance.
                AddNotches(p, 0, true);
                d = Of(p);
            }
            bool changed = false;
            foreach (string id in d.Order)
            {
                RuneDef r = Def(id);
                if (r == null) continue;
                string w = d.WearFor(id);
                // A rune keeps its effect only while the catalog still lists it under the rune's
                // school. Otherwise it gets a fresh draw.
                if (w.Length > 0 && WearCatalog.Find(r.Kind, w) != null) continue;
                string fresh = PickWear(d, r.Kind);
                // When nothing is free, the rune keeps its old id, even if that id has left the
                // catalog.
                if (fresh.Length == 0) continue;
                if (w.Length > 0) Log("rune " + id + ": its effect «" + w + "» is no longer in the catalog, takes «" + fresh + "»");
                d.WearOf[id] = fresh;
                changed = true;
            }
            // The book is saved only when some rune changed, so an idle log-in does not bump
            // Version.
            if (changed) Save(p, d);
        }

        private static void TellOpened(Player p, Data d, string rune)
        {
            RuneDef r = Def(rune);
            WearDef w = WearCatalog.Find(r.Kind, d.WearFor(rune));
            RavenMsg.Center(p, Lang.F("Руна загорілась: {0} — {1}", Lang.T(r.Name), w != null ? w.Name : Lang.T("її сила ще проявиться")), 1);
            RavenFx.Play("sfx_raven_kaw", p.transform.position, Quaternion.identity);
        }

        // ---- gilded runes and bindings -------------------------------------

        /// <summary>
        /// AddGold adds n gilded runes to the book of player and says so.
        /// </summary>
        internal static void AddGold(Player p, int n)
        {
            if (p == null || n <= 0) return;
            Data d = Of(p);
            d.Gold += n;
            d.GoldEver += n;
            Save(p, d);
            RavenMsg.Center(p, Lang.T("Одін дав тобі золоту руну. Вклади її в дар у книзі воронів, вкладка «Руни»."), 1);
            RavenFx.Play("sfx_raven_kaw", p.transform.position, Quaternion.identity);
        }

        /// <summary>
        /// KnowsBind tells whether the book of player holds the binding id.
        /// </summary>
        internal static bool KnowsBind(Player p, string id)
        {
            return Of(p).Binds.Contains(id);
        }

        internal static void AddBind(Player p, string id)
        {
            Data d = Of(p);
            if (d.Binds.Contains(id)) return;
            d.Binds.Add(id);
            Save(p, d);
        }

        /// <summary>
        /// Get puts the known binding id on a raven: munin picks Munin over
        /// Hugin, and the other raven sheds the same binding if it wears it.
        /// Null or an error is returned.
        /// </summary>
        internal static string PutBind(Player p, string id, bool munin)
        {
            WearDef w = WearCatalog.FindBind(id);
            if (w == null || !KnowsBind(p, id)) return Lang.T("Цієї в'язі ти ще не знаєш.");
            // The target raven must be on the shoulder before anything changes. An early return
            // leaves both ravens as they were.
            string gone = Shoulder.NotOnShoulder(p, munin);
            if (gone != null) return gone;
            ItemDrop.ItemData item = Trust.Worn(munin);
            ItemDrop.ItemData other = Trust.Worn(!munin);
            // A binding lies on only one raven at a time, so it is lifted from the other raven
            // first. That raven must also be on the shoulder.
            if (other != null && RavenWear.Of(other)[w.Kind] == id)
            {
                string lost = Shoulder.NotOnShoulder(p, !munin);
                if (lost != null) return Lang.F("Ця в'язь зараз на {0}, а він не на плечі.", munin ? Lang.T("Хугіні") : Lang.T("Муніні"));
                RavenWear.Set(other, w.Kind, "");
            }
            RavenWear.Set(item, w.Kind, id);
            Changed(p);
            return null;
        }

        /// <summary>
        /// Get takes the binding id off whichever raven wears it.
        /// Null or an error is returned.
        /// </summary>
        internal static string TakeOffBind(Player p, string id)
        {
            WearDef w = WearCatalog.FindBind(id);
            if (w == null) return null;
            // Hugin is checked first, then Munin. If Munin is away after Hugin was already
            // cleared, Hugin stays cleared and Changed is skipped.
            foreach (bool munin in new bool[] { false, true })
            {
                ItemDrop.ItemData item = Trust.Worn(munin);
                if (item == null || RavenWear.Of(item)[w.Kind] != id) continue;
                string gone = Shoulder.NotOnShoulder(p, munin);
                if (gone != null) return gone;
                RavenWear.Set(item, w.Kind, "");
            }
            Changed(p);
            return null;
        }

        /// <summary>
        /// Get tells on which raven lies the binding id: 1 on Hugin, 2 on
        /// Munin, 0 on neither.
        /// </summary>
        internal static int BindOn(Player p, string id)
        {
            WearDef w = WearCatalog.FindBind(id);
            if (w == null) return 0;
            if (RavenWear.Of(Trust.Worn(false))[w.Kind] == id) return 1;
            if (RavenWear.Of(Trust.Worn(true))[w.Kind] == id) return 2;
            return 0;
        }

        // ---- gilded runes and rune effects ---------------------------------

        /// <summary>
        /// Get removes one gilded rune from the book of player.
        /// </summary>
        internal static void SpendGold(Player p)
        {
            Data d = Of(p);
            if (d.Gold <= 0) return;
            d.Gold--;
            Save(p, d);
        }

        /// <summary>
        /// Get drops the sign that the player has opened a rune.
        /// </summary>
        internal static void Seen(Player p)
        {
            Data d = Of(p);
            if (d.New.Count == 0) return;
            d.New.Clear();
            Save(p, d);
        }

        /// <summary>
        /// Get returns the effect the rune of the save holds, or null while
        /// none has been drawn yet.
        /// </summary>
        internal static WearDef EffectOf(Data d, string rune)
        {
            RuneDef r = Def(rune);
            string id;
            if (r == null || !d.WearOf.TryGetValue(rune, out id)) return null;
            return WearCatalog.Find(r.Kind, id);
        }

        /// <summary>
        /// Get tells where the effect of the rune lies: 1 on Hugin, 2 on Munin,
        /// 0 on neither.
        /// </summary>
        internal static int WornBy(Player p, string rune)
        {
            Data d = Of(p);
            RuneDef r = Def(rune);
            string id;
            if (r == null || !d.WearOf.TryGetValue(rune, out id) || id.Length == 0) return 0;
            if (RavenWear.Of(Trust.Worn(false))[r.Kind] == id) return 1;
            if (RavenWear.Of(Trust.Worn(true))[r.Kind] == id) return 2;
            return 0;
        }

        /// <summary>
        /// Get gives the effect of the rune to munin or hugin by turn, moving
        /// it out of the other raven if it lies there. The raven must be on the
        /// shoulder. Null or an error is returned.
        /// </summary>
        internal static string PutOn(Player p, string rune, bool munin)
        {
            Data d = Of(p);
            RuneDef r = Def(rune);
            if (r == null || !d.Has(rune)) return Lang.T("Ця руна ще не відкрита.");
            string id = d.WearFor(rune);
            if (id.Length == 0 || WearCatalog.Find(r.Kind, id) == null) return Lang.T("Сила цієї руни ще не проявилась.");
            ItemDrop.ItemData item = Trust.Worn(munin);
            ItemDrop.ItemData other = Trust.Worn(!munin);
            string gone = Shoulder.NotOnShoulder(p, munin);
            if (gone != null) return gone;
            // As with bindings, an effect is moved, not copied. If the other raven is away,
            // nothing is changed and an error is returned.
            bool lifted = other != null && RavenWear.Of(other)[r.Kind] == id;
            if (lifted)
            {
                string lost = Shoulder.NotOnShoulder(p, !munin);
                if (lost != null) return Lang.F("Ця руна зараз на {0}, а він не на плечі. Перевісиш, коли сяде.", munin ? Lang.T("Хугіні") : Lang.T("Муніні"));
                RavenWear.Set(other, r.Kind, "");
            }
            RavenWear.Set(item, r.Kind, id);
            Changed(p);
            return null;
        }

        /// <summary>
        /// Get takes the effect of the rune off whichever raven wears it.
        /// Null or an error is returned.
        /// </summary>
        internal static string TakeOff(Player p, string rune)
        {
            return TakeOff(p, rune, false);
        }

        // anywhere takes the effect off without checking that the raven is on
        // the shoulder.
        private static string TakeOff(Player p, string rune, bool anywhere)
        {
            Data d = Of(p);
            RuneDef r = Def(rune);
            string id;
            if (r == null || !d.WearOf.TryGetValue(rune, out id) || id.Length == 0) return null;
            foreach (bool munin in new bool[] { false, true })
            {
                ItemDrop.ItemData item = Trust.Worn(munin);
                if (item == null || RavenWear.Of(item)[r.Kind] != id) continue;
                // With anywhere set, the shoulder check is skipped, so a reset can strip effects
                // from ravens that are away.
                string gone = anywhere ? null : Shoulder.NotOnShoulder(p, munin);
                if (gone != null) return gone;
                RavenWear.Set(item, r.Kind, "");
            }
            Changed(p);
            return null;
        }

        private static void Changed(Player p)
        {
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            RavenWear.Publish(p, h, m);
            RavenWear.Dress(Shoulder.LocalModel(false), false, RavenWear.Code(h));
            RavenWear.Dress(Shoulder.LocalModel(true), true, RavenWear.Code(m));
            // Wearing changes also move Version. That drops the KeepOwn approvals, even though the
            // book itself did not change.
            Version++;
        }

        // ---- the check for effects without a rune --------------------------

        // Effects already approved on a raven, checked again only when they change.
        private static readonly Dictionary<ItemDrop.ItemData, string> _kept = new Dictionary<ItemDrop.ItemData, string>();
        private static int _keptAt = -1;

        /// <summary>
        /// Get takes off every effect on item that neither a known binding nor
        /// an opened rune of the player gives. The approved code of item is
        /// remembered until the book changes.
        /// </summary>
        internal static void KeepOwn(Player p, ItemDrop.ItemData item)
        {
            if (p == null || item == null || Outfits.Tuning) return;
            string code = RavenWear.Code(item);
            if (code.Length == 0) return;
            Data d = Of(p);
            // Approvals are dropped whenever the book instance changes or Version moves. Either
            // can change which effects are owned, so an earlier approval could let a lost effect
            // stay.
            if (!ReferenceEquals(_keptFor, d) || _keptAt != Version)
            {
                _kept.Clear();
                _keptFor = d;
                _keptAt = Version;
            }
            string once;
            // Skips the check when this item was last approved with exactly the same code. A new
            // code on the item always gets checked again.
            if (_kept.TryGetValue(item, out once) && once == code) return;
            Wear w = RavenWear.Of(item);
            // Slots 0..2 line up with WearKind cast to int, the same way the comparison with
            // r.Kind below does.
            for (int k = 0; k < 3; k++)
            {
                string id = w.Ids[k];
                if (id.Length == 0) continue;
                // A binding counts only while the book knows it and the catalog still has it. A
                // known binding that has left the catalog is taken off.
                bool owned = d.Binds.Contains(id) && WearCatalog.FindBind(id) != null;
                if (!owned)
                {
                    foreach (string rune in d.Order)
                    {
                        RuneDef r = Def(rune);
                        if (r != null && (int)r.Kind == k && d.WearFor(rune) == id) { owned = true; break; }
                    }
                }
                if (owned) continue;
                RavenWear.Set(item, (WearKind)k, "");
                bool munin;
                RavenItem.IsRaven(item, out munin);
                Log(Plugin.RavenName(munin) + " took off «" + id + "»: no rune of yours gives it");
            }
            // Keeps the cache small. Once more than 8 items are held, all approvals are dropped,
            // and the item is recorded again just after.
            if (_kept.Count > 8) _kept.Clear();
            // The code is read again after any removals, so what is stored is what the item now
            // wears.
            _kept[item] = RavenWear.Code(item);
        }

        private static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Runes: " + s);
        }

        /// <summary>
        /// Get serves raven runes. The debug commands first, the book
        /// otherwise: its effect of every rune, the notches and the gilded
        /// chance.
        /// </summary>
        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
            string arg = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            int num = 1;
            // A second argument that is not a number leaves num at 0 after the failed parse. The
            // callers below then raise it to at least 1.
            if (a.Length > 2) int.TryParse(a[2], out num);

            Data d = Of(p);
            switch (arg)
            {
                case "notch":
                {
                    List<string> ids = AddNotches(p, Mathf.Max(1, num));
                    return "Зарубок +" + Mathf.Max(1, num) + (ids.Count > 0 ? ", відкрито: " + string.Join(", ", ids.ToArray()) : "") + ". Різа " + Of(p).Notches + "/" + NotchesPerRune + ".";
                }
                case "open":
                {
                    // Adds just enough notches to reach the threshold, so exactly one rune opens
                    // if any is left. If d.Notches is already at or above it, n is not positive
                    // and nothing happens.
                    List<string> ids = AddNotches(p, NotchesPerRune - d.Notches);
                    return ids.Count > 0 ? "Відкрито: " + ids[0] + "." : "Усі руни вже відкриті.";
                }
                case "gold":
                    d.Gold += Mathf.Max(1, num);
                    d.GoldEver += Mathf.Max(1, num);
                    Save(p, d);
                    return "Золотих рун: " + d.Gold + " (усього " + d.GoldEver + ").";
                case "reset":
                    // Effects are stripped before the book is removed, while WearOf still names
                    // them. A copy of Order is walked because TakeOff reads the book again.
                    foreach (string rune in new List<string>(d.Order))
                        TakeOff(p, rune, true);
                    p.m_customData.Remove(Key);
                    // Both cache fields are cleared, so the next Of parses the now missing key as
                    // an empty book.
                    _cache = null;
                    _raw = null;
                    Version++;
                    return "Руни скинуто.";
            }
            // The status view settles waiting runes first, so the list shows the effects as they
            // are after log-in.
            FillWaiting(p);
            d = Of(p);
            StringBuilder sb = new StringBuilder();
            sb.Append("Різа ").Append(d.Notches).Append('/').Append(NotchesPerRune)
                .Append(", відкрито ").Append(d.Opened).Append('/').Append(All.Length)
                .Append(", шанс золотого ").Append(Mathf.RoundToInt(GoldChance(d.Opened) * 100f)).Append("%")
                .Append(", золотих ").Append(d.Gold).Append(" (усього ").Append(d.GoldEver).Append(")");
            foreach (string rune in d.Order)
            {
                RuneDef r = Def(rune);
                int on = WornBy(p, rune);
                sb.Append("\n  ").Append(r != null ? r.Glyph + " " + r.Id : rune)
                  .Append(" → ").Append(d.WearFor(rune).Length > 0 ? d.WearFor(rune) : "(чекає)")
                  .Append(on == 2 ? " · на Муніні" : on == 1 ? " · на Хугіні" : "");
            }
            sb.Append("\nraven runes notch [n] | open | gold [n] | reset");
            return sb.ToString();
        }

        // ---- tables ---------------------------------------------------------

        internal static readonly RuneDef[] All = new RuneDef[]
        {
            // Freya
            new RuneDef("fehu",     "ᚠ", Lang.K("Феху"),      WearKind.Freya),
            new RuneDef("uruz",     "ᚢ", Lang.K("Уруз"),      WearKind.Freya),
            new RuneDef("thurisaz", "ᚦ", Lang.K("Турисаз"),   WearKind.Freya),
            new RuneDef("ansuz",    "ᚨ", Lang.K("Ансуз"),     WearKind.Freya),
            new RuneDef("raido",    "ᚱ", Lang.K("Райдо"),     WearKind.Freya),
            new RuneDef("kenaz",    "ᚲ", Lang.K("Кеназ"),     WearKind.Freya),
            new RuneDef("gebo",     "ᚷ", Lang.K("Гебо"),      WearKind.Freya),
            new RuneDef("wunjo",    "ᚹ", Lang.K("Вуньо"),     WearKind.Freya),
            // Baldr
            new RuneDef("hagalaz",  "ᚺ", Lang.K("Хагалаз"),  WearKind.Baldr),
            new RuneDef("naudiz",   "ᚾ", Lang.K("Наутіз"),   WearKind.Baldr),
            new RuneDef("isa",      "ᛁ", Lang.K("Іса"),      WearKind.Baldr),
            new RuneDef("jera",     "ᛃ", Lang.K("Єра"),      WearKind.Baldr),
            new RuneDef("eihwaz",   "ᛇ", Lang.K("Ейваз"),   WearKind.Baldr),
            new RuneDef("perthro",  "ᛈ", Lang.K("Перто"),   WearKind.Baldr),
            new RuneDef("algiz",    "ᛉ", Lang.K("Альгіз"),  WearKind.Baldr),
            new RuneDef("sowilo",   "ᛊ", Lang.K("Совіло"),  WearKind.Baldr),
            // Heimdall
            new RuneDef("tiwaz",    "ᛏ", Lang.K("Тейваз"),   WearKind.Heimdall),
            new RuneDef("berkano",  "ᛒ", Lang.K("Беркана"),  WearKind.Heimdall),
            new RuneDef("ehwaz",    "ᛖ", Lang.K("Еваз"),     WearKind.Heimdall),
            new RuneDef("mannaz",   "ᛗ", Lang.K("Манназ"),   WearKind.Heimdall),
            new RuneDef("laguz",    "ᛚ", Lang.K("Лагуз"),    WearKind.Heimdall),
            new RuneDef("ingwaz",   "ᛜ", Lang.K("Інгваз"),   WearKind.Heimdall),
            new RuneDef("dagaz",    "ᛞ", Lang.K("Дагаз"),    WearKind.Heimdall),
            new RuneDef("othala",   "ᛟ", Lang.K("Отала"),    WearKind.Heimdall)
        };

        internal static readonly string[] KindTitles = Lang.Keys("Руни Фреї", "Руни Бальдра", "Руни Геймдаля");
        internal static readonly string[] KindOne = Lang.Keys("руна Фреї", "руна Бальдра", "руна Геймдаля");
        internal static readonly string[] KindWhat = Lang.Keys("колір пір'я, очі й полиск", "сталий ефект навколо ворона", "слід у польоті");

        internal static float GoldBase = 15f;
        internal static float GoldStep = 2f;
        internal static int GoldFrom = 3;
        internal static int GoldGrowFrom = 6;

        // ======================================================================
        //  Data
        //
        // The book of one player. Kept as a custom data value of
        // semicolon-separated keys, all parsed defensively:
        //
        //   v=1;n=<notches>;r=<rune>:<wear>,...;new=<rune>,...;b=<bind>,...;g=<gold>;gt=<gold ever>
        //
        // r lists the opened runes in the order opened, with the id of the
        // effect each of them carries. Unknown keys are kept verbatim, so a
        // book written by a newer version survives a trip through this one.
        // ======================================================================

        internal sealed class Data
        {
            public readonly List<string> Order = new List<string>();
            public readonly Dictionary<string, string> WearOf = new Dictionary<string, string>();
            public readonly List<string> New = new List<string>();
            public readonly List<string> Binds = new List<string>();
            public readonly List<KeyValuePair<string, string>> Other = new List<KeyValuePair<string, string>>();
            public int Notches;
            public int Gold;
            public int GoldEver;

            internal int Opened { get { return Order.Count; } }

            internal string WearFor(string rune)
            {
                string id;
                return rune != null && WearOf.TryGetValue(rune, out id) ? id ?? "" : "";
            }

            /// <summary>
            /// A rune is open exactly when it has an entry in WearOf. Order and WearOf are always
            /// filled together.
            /// </summary>
            internal bool Has(string rune) { return WearOf.ContainsKey(rune); }

            internal static Data Parse(string raw)
            {
                Data d = new Data();
                if (string.IsNullOrEmpty(raw)) return d;
                // Parts without '=', or with an empty key, are skipped. Unknown keys go to Other
                // and are written back by Code, in their original order.
                foreach (string part in raw.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = part.Substring(0, eq);
                    string val = part.Substring(eq + 1);
                    switch (key)
                    {
                        case "v": break;
                        case "n":
                            d.Notches = Int(val);
                            break;
                        case "g":
                            d.Gold = Int(val);
                            break;
                        case "gt":
                            d.GoldEver = Int(val);
                            break;
                        case "new":
                            foreach (string rune in val.Split(','))
                                if (rune.Length > 0 && !d.New.Contains(rune)) d.New.Add(rune);
                            break;
                        case "b":
                            foreach (string id in val.Split(','))
                                if (id.Length > 0 && !d.Binds.Contains(id)) d.Binds.Add(id);
                            break;
                        case "r":
                            foreach (string entry in val.Split(','))
                            {
                                int colon = entry.IndexOf(':');
                                string rune = colon < 0 ? entry : entry.Substring(0, colon);
                                string wear = colon < 0 ? "" : entry.Substring(colon + 1);
                                // A rune listed twice keeps its first entry. An entry with no
                                // colon opens the rune with no effect.
                                if (rune.Length == 0 || d.WearOf.ContainsKey(rune)) continue;
                                d.Order.Add(rune);
                                d.WearOf[rune] = wear;
                            }
                            break;
                        default:
                            d.Other.Add(new KeyValuePair<string, string>(key, val));
                            break;
                    }
                }
                return d;
            }

            internal string Code()
            {
                // The keys g and gt are written only when positive. Parse reads a missing key as
                // 0, so the value survives the round trip.
                StringBuilder sb = new StringBuilder("v=").Append(Format).Append(";n=").Append(Notches);
                if (Order.Count > 0)
                {
                    sb.Append(";r=");
                    for (int i = 0; i < Order.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(Order[i]).Append(':').Append(WearFor(Order[i]));
                    }
                }
                if (New.Count > 0) sb.Append(";new=").Append(string.Join(",", New.ToArray()));
                if (Binds.Count > 0) sb.Append(";b=").Append(string.Join(",", Binds.ToArray()));
                if (Gold > 0) sb.Append(";g=").Append(Gold);
                if (GoldEver > 0) sb.Append(";gt=").Append(GoldEver);
                foreach (KeyValuePair<string, string> p in Other)
                    sb.Append(';').Append(p.Key).Append('=').Append(p.Value);
                return sb.ToString();
            }

            private static int Int(string s)
            {
                int n;
                // Values that are negative or cannot be read count as 0, so a broken book never
                // holds negative notches or gold.
                return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? Mathf.Max(0, n) : 0;
            }
        }
    }
}
