using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Іскри Одіна на руні, що висить на вороні, і сума того, що дають руни воронів.
    // Руна Фреї діє на самого ворона, руни Бальдра й Хеймдалля — на тебе, поки ворон у тебе на плечі.
    // У в'язі руна сама не діє, зате кожна її іскра підсилює в'язь.
    // Older copy; 003_WeldaVex/src/StarPassive.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class StarPassive
    {
        public string Id = "";
        public WearKind Kind;
        public string Stat = ""; // strike hunger fly trust cool night blood range dmg armor atkstam regen poison noise leech run dodge speed stamregen crouch fall carry jump
        public float[] V;        // [0]=I [1]=II [2]=III — повна сила на одному ворону
        public bool Flat;        // false → V множиться ×100 і в рядку пишеться "%"

        // Що вона ще вміє на повній силі (3 іскри). Кожна зі своїми словами.
        public string Extra = "";  // ignite·starvefree·homefast·fedheal·cave·steal·fireres·frostres·sneak
        public string Words = "";       // «удар ворона +{0}%»
        public string ExtraWords = "";
    }
#endif

    internal static class RuneStars
    {
        internal const int Max = 3;

        internal static float SparkChance = 30;
        internal static float SparkGolden = 40;
        internal static float SameStatCap = 0.25f; // кілька рун з одним статом разом — не більше цього (або найсильнішої з них)
        internal static float BindPerStar = 0.10f; // 10% сили в'язі за кожну іскру її рун
        internal static float IgniteShare = 0.20f; // частка удару ворона, що йде вогнем
        internal static float StealShare = 0.10f; // частка шкоди, якою удар ворона лікує тебе
        internal static float HomeExtra = 0.20f; // і 20% на додачу, коли ворон повертається на плече
        internal static float FedHealPct = 0.01f; // 1% здоров'я за раз
        internal static float FedHealEvery = 10f;
        internal static float SneakMul = 1.10f; // +10% до ударів із-за спини, поки не помітили

        internal static readonly Dictionary<string, StarPassive> All = new Dictionary<string, StarPassive>();

        // --- сила руни Фреї, що висить на вороні ---
        // Звіряє wear-код, а не лише наявність руни у грі: інакше візерунок на іншому вороні «горітиме» на своєму.
        private sealed class FreyaOf { public string Code; public RuneBook.Data D; public int Ver; public StarPassive S; public int Stars; }
        private static readonly Dictionary<ItemDrop.ItemData, FreyaOf> _freya = new Dictionary<ItemDrop.ItemData, FreyaOf>();

        // --- общий пересчет: звезды → один SE на игрока ---
        private static float _next;
        private static float _healAt;
        private static string _key = "";
        private static Player _for;
        private static readonly StringBuilder _sb = new StringBuilder();
        private static readonly Dictionary<string, float> _sum = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> _top = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> _n = new Dictionary<string, int>();
        private static readonly List<string> _extras = new List<string>();
        private static readonly List<string> _lines = new List<string>();
        internal static float Leech;   // частка завданої шкоди, що лікує тебе
        internal static bool Sneak; // +10% к ударам со спины, пока не заметили

        internal static readonly int SeHash = "RavenWatch_Runes".GetStableHashCode();
        private static SE_RavenRunes _tpl;

        private static void P(string id, WearKind kind, string stat, float one, float two, float three, string words, string extra, string extraWords)
        {
            All[id] = new StarPassive
            {
                Id = id,
                Kind = kind,
                Stat = stat,
                V = new[] { one, two, three },
                Words = words,
                Extra = extra ?? "",
                ExtraWords = extraWords ?? "",
                Flat = stat == "carry"
            };
        }

        static RuneStars()
        {
            WearKind freya = WearKind.Freya;
            WearKind baldr = WearKind.Baldr;
            WearKind heimdall = WearKind.Heimdall;

            P("f_sontse", freya, "strike", 0.08f, 0.16f, 0.25f, Lang.K("удар ворона +{0}%"), "ignite", Lang.K("п'ята частина удару — вогнем, ціль горить"));
            P("f_inii", freya, "hunger", 0.1f, 0.2f, 0.3f, Lang.K("ворон голодніє на {0}% повільніше"), "starvefree", Lang.K("голодуючи, б'є на повну силу"));
            P("f_burya", freya, "fly", 0.1f, 0.2f, 0.3f, Lang.K("ворон літає на {0}% швидше"), "homefast", Lang.K("на плече повертається ще на 20% швидше"));
            P("f_moh", freya, "trust", 0.1f, 0.2f, 0.3f, Lang.K("довіра росте на {0}% швидше"), "fedheal", Lang.K("ситий ворон на плечі лікує тебе на 1% здоров'я кожні 10 с"));
            P("f_popil", freya, "cool", 0.05f, 0.1f, 0.15f, Lang.K("дари ворона перезаряджаються на {0}% швидше"), null, null);
            P("f_nich", freya, "night", 0.1f, 0.2f, 0.3f, Lang.K("уночі дари ворона на {0}% сильніші"), "cave", Lang.K("і в печерах та підземеллях теж"));
            P("f_krov", freya, "blood", 0.15f, 0.3f, 0.45f, Lang.K("удар ворона +{0}%, але голодніє на 20% швидше"), "steal", Lang.K("удар лікує тебе на 10% завданої шкоди"));
            P("f_zoloto", freya, "range", 0.15f, 0.3f, 0.45f, Lang.K("дальність удару й розвідки ворона +{0}%"), null, null);
            P("b_zharyny", baldr, "dmg", 0.04f, 0.08f, 0.12f, Lang.K("шкода твоєї зброї +{0}%"), "fireres", Lang.K("опір вогню"));
            P("b_inii", baldr, "armor", 0.03f, 0.06f, 0.09f, Lang.K("броня +{0}%"), "frostres", Lang.K("опір морозу"));
            P("b_iskry", baldr, "atkstam", 0.05f, 0.1f, 0.15f, Lang.K("атака забирає на {0}% менше витривалості"), null, null);
            P("b_svitliachky", baldr, "regen", 0.1f, 0.2f, 0.3f, Lang.K("здоров'я відновлюється на {0}% швидше"), null, null);
            P("b_spory", baldr, "poison", 0.25f, 0.5f, 0.75f, Lang.K("отрута шкодить на {0}% менше"), null, null);
            P("b_dym", baldr, "noise", 0.15f, 0.3f, 0.45f, Lang.K("ти шумиш на {0}% тихіше"), "sneak", Lang.K("удар зі скритності +10%"));
            P("b_tuman", baldr, "leech", 0.01f, 0.02f, 0.03f, Lang.K("твої удари лікують на {0}% завданої шкоди"), null, null);
            P("b_runy", baldr, "armor", 0.04f, 0.08f, 0.12f, Lang.K("броня +{0}%"), null, null);
            P("h_vohon", heimdall, "run", 0.05f, 0.1f, 0.15f, Lang.K("біг забирає на {0}% менше витривалості"), null, null);
            P("h_snih", heimdall, "dodge", 0.1f, 0.2f, 0.3f, Lang.K("перекат дешевший на {0}%"), null, null);
            P("h_blyskavka", heimdall, "speed", 0.03f, 0.06f, 0.09f, Lang.K("ти рухаєшся на {0}% швидше"), null, null);
            P("h_svitliachky", heimdall, "stamregen", 0.1f, 0.2f, 0.3f, Lang.K("витривалість відновлюється на {0}% швидше"), null, null);
            P("h_dym", heimdall, "crouch", 0.1f, 0.2f, 0.3f, Lang.K("у присяді ти швидший на {0}%"), null, null);
            P("h_bile_pirya", heimdall, "fall", 0.25f, 0.5f, 0.75f, Lang.K("падіння шкодить на {0}% менше"), null, null);
            P("h_runy", heimdall, "carry", 15f, 30f, 50f, Lang.K("вантаж +{0}"), null, null);
            P("h_pirya", heimdall, "jump", 0.1f, 0.2f, 0.3f, Lang.K("стрибок вищий на {0}%"), null, null);
        }

        internal static float At(StarPassive s, int stars)
        {
            if (s == null || stars <= 0) return 0f;
            // Star counts above Max read the third value; zero or fewer, or a null passive, give
            // 0.
            return s.V[Mathf.Clamp(stars, 1, Max) - 1];
        }

        internal static string SparkWord(int n)
        {
            if (n <= 0) return "";
            return Lang.N(Mathf.Clamp(n, 1, Max), "іскра|іскри|іскор");
        }

        private static string Num(StarPassive s, int stars)
        {
            float v = At(s, stars);
            // Flat values are shown as they are (carry 50 → "50"); others are fractions shown as
            // percent (0.25 → "25").
            if (s.Flat) return Mathf.RoundToInt(v).ToString();
            return Mathf.RoundToInt(v * 100f).ToString();
        }

        internal static string Words(StarPassive s, int stars)
        {
            return Lang.F(s.Words, Num(s, stars));
        }

        internal static string Plain(string s)
        {
            // Strips rich-text tags so the text can be shown without formatting.
            return Regex.Replace(s ?? "", "<[^>]+>", "");
        }

        internal static int ForEffect(RuneBook.Data d, WearKind kind, string effect)
        {
            if (d == null || string.IsNullOrEmpty(effect)) return 0;
            // Returns the stars of the first rune in order whose kind and wear match; later
            // matches are ignored.
            foreach (string rune in d.Order)
            {
                RuneDef def = RuneBook.Def(rune);
                if (def != null && def.Kind == kind && d.WearFor(rune) == effect)
                    return d.StarsOf(rune);
            }
            return 0;
        }

        internal static StarPassive OfRune(RuneBook.Data d, string rune)
        {
            RuneDef def = RuneBook.Def(rune);
            // The rune's wear must map to a passive of the same kind as the rune itself; a
            // mismatch counts as a look-only rune.
            if (def == null || !All.TryGetValue(d.WearFor(rune), out StarPassive s) || s.Kind != def.Kind) return null;
            return s;
        }

        internal static string Describe(RuneBook.Data d, string rune)
        {
            StarPassive s = OfRune(d, rune);
            if (s == null) return Lang.T("Сили від іскор ця руна не має: лише вигляд.");

            int stars = d.StarsOf(rune);
            var sb = new StringBuilder();
            if (stars <= 0)
                sb.Append(Lang.T("Без іскор — лише вигляд. Іскри Одіна з доручень дадуть їй силу:"));
            else
                sb.Append("<color=#C9A227>").Append(SparkWord(stars)).Append(":</color> ").Append(Words(s, stars));

            sb.Append("\n<size=85%>");
            for (int i = 1; i <= Max; i++)
            {
                if (i > 1) sb.Append("  ·  ");
                bool cur = i == stars;
                sb.Append(cur ? "<b>" : "").Append(SparkWord(i)).Append(' ')
                  .Append(s.Flat ? "+" : "").Append(Num(s, i)).Append(s.Flat ? "" : "%")
                  .Append(cur ? "</b>" : "");
            }
            if (s.Extra.Length > 0)
                sb.Append('\n').Append(Lang.F("З {0} іскрами ще й: {1}", Max, Lang.T(s.ExtraWords)));

            sb.Append("</size>\n").Append(s.Kind == WearKind.Freya
                ? Lang.T("Діє, коли руна висить на вороні: на нього самого.")
                : Lang.T("Діє, коли руна висить на вороні, а він сидить у тебе на плечі."));
            if (stars > 0)
                sb.Append('\n').Append(Lang.F("У в'язі сама не діє, зате кожна її іскра дає в'язі +{0}% сили.", Mathf.RoundToInt(BindPerStar * 100f)));
            return sb.ToString();
        }

        // Іскра Одіна на випадкову руну, що ще може рости. Повертає руну або null.
        internal static string Spark(Player p)
        {
            if (p == null) return null;
            RuneBook.Data d = RuneBook.Of(p);
            var pool = new List<string>();
            foreach (string rune in d.Order)
            {
                if (Grows(d, rune))
                    pool.Add(rune);
            }
            if (pool.Count == 0) return null;
            return SparkOn(p, pool[UnityEngine.Random.Range(0, pool.Count)], null);
        }

        // A rune below Max grows by a spark when it has a passive of its own, or is bound with a
        // wear (its sparks strengthen the bind).
        static bool Grows(RuneBook.Data d, string rune) => d.StarsOf(rune) < Max && (OfRune(d, rune) != null || (d.InBind(rune) && d.WearFor(rune).Length > 0));
        internal static bool CanSpark(Player p) { if (p == null) return false; RuneBook.Data d = RuneBook.Of(p); return d.Order.Exists(r => Grows(d, r)); }
        internal static bool CanSparkOn(Player p, string rune) { return p != null && Grows(RuneBook.Of(p), rune); }

        // One spark on that rune, from Odin (from null) or from what 'from' names. The rune, or
        // null when it can take no more.
        internal static string SparkOn(Player p, string pick, string from)
        {
            RuneBook.Data d = p != null ? RuneBook.Of(p) : null;
            if (d == null || !Grows(d, pick)) return null;
            int stars = d.StarsOf(pick) + 1;
            // Stars only ever rise by one here and never past Max, since full runes are excluded
            // from the pool.
            d.Stars[pick] = stars;
            RuneBook.Save(p, d);

            RuneDef def = RuneBook.Def(pick);
            StarPassive s = OfRune(d, pick);
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Runes: a spark of Odin on " + pick + " → " + stars + " star(s)");

            string msg = Lang.F(from == null ? "Іскра Одіна впала на руну {0} — тепер у неї {1}{2}" : from + ": руна {0} — тепер у неї {1}{2}",
                def != null ? Lang.T(def.Name) : pick, SparkWord(stars), s != null ? ": " + Words(s, stars) : "");
            RavenMsg.Center(p, msg, 1);
            p.Message(MessageHud.MessageType.TopLeft, msg);
            RavenFx.Play("vfx_offering", p.transform.position + Vector3.up, Quaternion.identity);
            return pick;
        }

        internal static int BindStars(Bind b)
        {
            Player me = Player.m_localPlayer;
            if (b == null || me == null) return 0;
            RuneBook.Data d = RuneBook.Of(me);
            int sum = 0;
            foreach (BindPart part in b.Parts)
                sum += ForEffect(d, part.Kind, part.Wear);
            return sum;
        }

        private static StarPassive Freya(ItemDrop.ItemData item, out int stars)
        {
            stars = 0;
            Player me = Player.m_localPlayer;
            if (item == null || me == null) return null;
            string code = RavenWear.Code(item);
            if (code.Length == 0) return null;

            RuneBook.Data d = RuneBook.Of(me);
            // The cache entry is reused only if the wear code, the rune book instance and the rune
            // book version all still match; any change rebuilds it.
            if (!_freya.TryGetValue(item, out FreyaOf f) || f.Code != code || !ReferenceEquals(f.D, d) || f.Ver != RuneBook.Version)
            {
                // Bounds the cache: once it holds more than eight items it is emptied rather than
                // trimmed.
                if (_freya.Count > 8) _freya.Clear();
                f = new FreyaOf { Code = code, D = d, Ver = RuneBook.Version };
                // A raven that counts as a stranger gets an entry with no passive, so its runes
                // give nothing while the entry is cached.
                if (!Trust.Stranger(item, me))
                {
                    string id = RavenWear.Of(item)[WearKind.Freya];
                    if (id.Length > 0 && All.TryGetValue(id, out StarPassive s) && s.Kind == WearKind.Freya)
                    {
                        f.S = s;
                        f.Stars = ForEffect(d, WearKind.Freya, id);
                    }
                }
                _freya[item] = f;
            }
            stars = f.Stars;
            // Zero stars returns null even when a matching passive was found, so callers treat it
            // as no rune.
            return f.Stars > 0 ? f.S : null;
        }

        private static float Raven(ItemDrop.ItemData item, string stat)
        {
            StarPassive s = Freya(item, out int stars);
            if (s == null || s.Stat != stat) return 0f;
            return At(s, stars);
        }

        internal static bool Has(ItemDrop.ItemData item, string extra)
        {
            StarPassive s = Freya(item, out int stars);
            return s != null && stars >= Max && s.Extra == extra;
        }

        /// <summary>
        /// Strike and blood both add to the raven's strike, as a percent: 0.25 + 0.45 gives 70.
        /// </summary>
        internal static float StrikePct(ItemDrop.ItemData item) => (Raven(item, "strike") + Raven(item, "blood")) * 100f;
        /// <summary>
        /// Blood makes the raven hunger 20% faster on top of any hunger slowdown: hunger 0.3 with
        /// blood gives 0.7 × 1.2 = 0.84.
        /// </summary>
        internal static float HungerMul(ItemDrop.ItemData item) => (1f - Raven(item, "hunger")) * (Raven(item, "blood") > 0f ? 1.2f : 1f);
        internal static float TrustMul(ItemDrop.ItemData item) => 1f + Raven(item, "trust");
        internal static float CooldownMul(ItemDrop.ItemData item) => 1f - Raven(item, "cool");
        internal static float RangeMul(ItemDrop.ItemData item) => 1f + Raven(item, "range");
        internal static float FireShare(ItemDrop.ItemData item) => Has(item, "ignite") ? IgniteShare : 0f;
        internal static float Steal(ItemDrop.ItemData item) => Has(item, "steal") ? StealShare : 0f;
        internal static bool StarveFree(ItemDrop.ItemData item) => Has(item, "starvefree");

        internal static float NightMul(ItemDrop.ItemData item)
        {
            float v = Raven(item, "night");
            if (v <= 0f) return 1f;
            Player me = Player.m_localPlayer;
            bool dark = (EnvMan.instance != null && EnvMan.IsNight())
                || (Has(item, "cave") && me != null && me.InInterior());
            return dark ? 1f + v : 1f;
        }

        internal static float CooldownMulOf(string gift)
        {
            RavenAbility ab = RavenAbilities.Find(gift);
            if (ab == null) return 1f;
            return CooldownMul(Trust.Worn(ab.Munin));
        }

        internal static float FlyMul(Player owner, bool munin, bool home)
        {
            // Only the local player's ravens get the fly bonus; any other owner gets 1.
            if (owner == null || !ReferenceEquals(owner, Player.m_localPlayer)) return 1f;
            ItemDrop.ItemData item = Trust.Worn(munin);
            float v = Raven(item, "fly");
            if (v <= 0f) return 1f;
            // The homeward extra applies only when returning and only at three sparks: fly 0.3
            // plus 0.2 gives 1.5.
            return 1f + v + (home && Has(item, "homefast") ? HomeExtra : 0f);
        }

        internal static string WhyLine(ItemDrop.ItemData item)
        {
            StarPassive s = Freya(item, out int stars);
            // Only strike and blood runes add a line to the strike explanation; all others give an
            // empty string.
            if (s == null || (s.Stat != "strike" && s.Stat != "blood")) return "";
            WearDef def = WearCatalog.Find(WearKind.Freya, s.Id);
            return Lang.F("+ руна «{0}» ({1}): +{2}%\n", def != null ? def.Name : s.Id, SparkWord(stars), Mathf.RoundToInt(At(s, stars) * 100f));
        }

        internal static void Tick(Player p)
        {
            if (p == null || Time.time < _next) return;
            // Throttled to run at most every half second.
            _next = Time.time + 0.5f;

            RuneBook.Data d = RuneBook.Of(p);
            _sum.Clear();
            _top.Clear();
            _n.Clear();
            _extras.Clear();
            _lines.Clear();
            _sb.Length = 0;
            bool fed = false;

            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                ItemDrop.ItemData item = Trust.Worn(munin);
                // Skips a raven that is not worn, counts as a stranger, or is not on the shoulder,
                // so its Baldr and Heimdall runes give nothing.
                if (item == null || Trust.Stranger(item, p) || Shoulder.NotOnShoulder(p, munin) != null) continue;

                Wear wear = RavenWear.Of(item);
                for (int k = 1; k <= 2; k++)
                {
                    string id = wear.Ids[k];
                    // Slots 1 and 2 of the wear are read as Baldr and Heimdall by casting the
                    // index to WearKind; the passive's kind must equal that slot.
                    if (id.Length == 0 || !All.TryGetValue(id, out StarPassive s) || (int)s.Kind != k) continue;
                    int stars = ForEffect(d, (WearKind)k, id);
                    if (stars <= 0) continue;

                    bool full = stars >= Max && s.Extra.Length > 0;
                    Add(s.Stat, At(s, stars));
                    _lines.Add(SparkWord(stars) + ": " + Words(s, stars) + (full ? "; " + Lang.T(s.ExtraWords) : ""));
                    if (full) _extras.Add(s.Extra);
                    // The key records each rune id with its star count, so a new spark or a
                    // changed rune forces a rebuild.
                    _sb.Append(id).Append(stars).Append(';');
                }

                if (Has(item, "fedheal"))
                {
                    int zone = Satiety.Zone(item);
                    // Satiety zones 3 and 4 count as fed for the healing perk.
                    fed |= zone == 3 || zone == 4;
                }
            }

            if (fed && !p.IsDead() && Time.time >= _healAt)
            {
                // The heal timer is set before healing, so it fires at most once per FedHealEvery
                // seconds whichever raven triggered it.
                _healAt = Time.time + FedHealEvery;
                p.Heal(p.GetMaxHealth() * FedHealPct, true);
            }

            Leech = Get("leech");
            Sneak = _extras.Contains("sneak");

            string key = _sb.ToString();
            SEMan se = p.GetSEMan();
            bool have = se.HaveStatusEffect(SeHash);
            // Rebuilds the status effect only when the rune-and-star key changes, the player
            // object changes, or the effect's presence no longer matches whether any rune counts;
            // otherwise the existing effect is left alone every half second.
            if (key == _key && ReferenceEquals(p, _for) && have == (key.Length > 0)) return;

            _key = key;
            _for = p;
            // The old effect is removed before adding, so only one rune effect exists on the
            // player at a time.
            if (have) se.RemoveStatusEffect(SeHash, true);
            if (key.Length == 0) return;
            se.AddStatusEffect(Make(), true, 0, 0f, -1);
        }

        private static void Add(string stat, float v)
        {
            _sum[stat] = (_sum.TryGetValue(stat, out float sum) ? sum : 0f) + v;
            _top[stat] = Mathf.Max(_top.TryGetValue(stat, out float top) ? top : 0f, v);
            _n[stat] = (_n.TryGetValue(stat, out int n) ? n : 0) + 1;
        }

        private static float Get(string stat)
        {
            if (!_sum.TryGetValue(stat, out float v)) return 0f;
            if (_n.TryGetValue(stat, out int n) && n >= 2)
                v = Mathf.Min(v, Mathf.Max(SameStatCap, _top[stat]));
            return v;
        }

        private static HitData.DamageModifier Resist(float v)
        {
            // Poison resistance steps with the summed value: 0.75 or more is very resistant, 0.5
            // or more resistant, anything lower slightly resistant.
            if (v >= 0.75f) return HitData.DamageModifier.VeryResistant;
            if (v >= 0.5f) return HitData.DamageModifier.Resistant;
            return HitData.DamageModifier.SlightlyResistant;
        }

        private static SE_RavenRunes Make()
        {
            if (_tpl == null)
            {
                _tpl = ScriptableObject.CreateInstance<SE_RavenRunes>();
                _tpl.name = "RavenWatch_Runes";
                _tpl.hideFlags = HideFlags.HideAndDontSave;
            }
            // The one template instance is reused and overwritten on every rebuild rather than
            // creating a new asset each time.
            SE_RavenRunes se = _tpl;
            se.m_name = Lang.W("Руни");
            se.m_tooltip = Lang.T("Що дають руни з іскрами на воронах у тебе на плечі:") + "\n" + string.Join("\n", _lines.ToArray());
            se.m_icon = AbilityIcons.Get("stone");
            se.m_ttl = 0f;

            float dmg = Get("dmg");
            // Attack skill is only modified when there is a damage bonus.
            se.m_modifyAttackSkill = dmg > 0f ? Skills.SkillType.All : Skills.SkillType.None;
            se.m_damageModifier = 1f + dmg;
            se.m_armorMultiplier = Get("armor");
            se.m_attackStaminaUseModifier = -Get("atkstam");
            se.m_healthRegenMultiplier = 1f + Get("regen");
            se.m_noiseModifier = -Get("noise");
            se.m_runStaminaDrainModifier = -Get("run");
            se.m_dodgeStaminaUseModifier = -Get("dodge");
            se.m_speedModifier = Get("speed");
            se.m_staminaRegenMultiplier = 1f + Get("stamregen");
            se.Crouch = Get("crouch");
            // Fall reduction is capped at 100% so it never turns into negative damage.
            se.m_fallDamageModifier = -Mathf.Min(1f, Get("fall"));
            se.m_addMaxCarryWeight = Get("carry");
            se.m_jumpModifier = new Vector3(0f, Get("jump"), 0f);

            se.m_mods = new List<HitData.DamageModPair>();
            float poison = Get("poison");
            if (poison > 0f)
                se.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = Resist(poison) });
            if (_extras.Contains("fireres"))
                se.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant });
            if (_extras.Contains("frostres"))
                se.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
            return se;
        }
    }

    // Один SE на гравця: сумарна сила рун з іскрами.
    // Older copy; 003_WeldaVex/src/StatusEffects.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class SE_RavenRunes : SE_Stats
    {
        internal const string Id = "RavenWatch_Runes";
        public float Crouch; // у присяді: + частка базової швидкості
        public override string GetTooltipString() => m_tooltip;

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            base.ModifySpeed(baseSpeed, ref speed, character, dir);
            // Crouch adds a share of base speed after the base modifiers run: base 4 with Crouch
            // 0.2 adds 0.8.
            if (Crouch > 0 && m_character != null && m_character.IsCrouching())
                speed += baseSpeed * Crouch;
        }
    }
#endif

    // Удари гравця: лікування від завданої шкоди і посилення удару зі скритності.
    // Older copy; 003_WeldaVex/src/StatusEffects.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class RuneStarsHitPatch
    {
        static int _leechFrame = -1;

        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Returns early when neither leech nor sneak is active, so ordinary hits pay no
                // cost.
                if (RuneStars.Leech <= 0 && !RuneStars.Sneak) return;
                if (hit == null || BindRun.Ours) return; // це удар самої в'язі
                Player me = Player.m_localPlayer;
                if (me == null || ReferenceEquals(__instance, me) || hit.m_attacker != me.GetZDOID()) return;
                // Hits with a skill raise of -1 or lower are skipped.
                if (hit.m_skillRaiseAmount <= -1f) return;
                if (__instance.IsPlayer() || __instance.IsTamed()) return; // своїх не крадемо
                if (RuneStars.Sneak && hit.m_backstabBonus > 1f)
                {
                    var rai = __instance.GetBaseAI();
                    // The sneak bonus needs both a backstab hit and an unalerted target.
                    if (rai != null && !rai.IsAlerted()) hit.m_damage.Modify(RuneStars.SneakMul);
                }
                // Leech heals at most once per frame, so several hits landing in one frame heal
                // only once.
                if (RuneStars.Leech <= 0 || me.IsDead() || Time.frameCount == _leechFrame) return;

                // Лише та шкода, що реально проходить опір цілі.
                HitData h = hit.Clone();
                // Chop and pickaxe damage are zeroed on a clone, so only damage that passes the
                // target's resistances is counted and the real hit stays unchanged.
                h.m_damage.m_chop = 0;
                h.m_damage.m_pickaxe = 0;
                h.ApplyResistance(__instance.GetDamageModifiers(), out _);
                float d = h.m_damage.GetTotalDamage();
                if (d <= 0) return;

                // Example: 100 damage through resistance with leech 0.03 heals 3.
                me.Heal(d * RuneStars.Leech, true);
                _leechFrame = Time.frameCount;
            }
            catch (Exception e) { PatchGuard.Fail("RuneStarsHitPatch", e); }
        }
    }
#endif
}
