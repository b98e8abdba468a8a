using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Ravens know people. Each raven keeps a list of up to forty people, written on the bird (customData).
    /// Every deed seen moves a score (-100..100); the score places a person in one of five rungs — hate,
    /// dislike, tolerate, respect, adore — and the rung decides what the bird does
    /// (phrases: people_now_hated / people_now_liked / people_peck / people_jab / people_alarm / people_warm / …).
    /// What the bird remembers is told by <see cref="Story"/>.
    /// The first impression comes from the bird's character and the person's style; every in-game day the score
    /// drifts back toward that first impression.
    /// </summary>
    internal static class People
    {
        internal const float HateAt = -70f, DislikeAt = -40f, RespectAt = 40f, AdoreAt = 75f;
        internal enum State { Hate, Dislike, Tolerate, Respect, Adore }

        internal const string Key = "RavenWatch_people";
        internal const string StyleKey = "RavenWatch_Style";
        private const string PeckRpc = "RavenWatch_PeoplePeck", ShookRpc = "RavenWatch_PeopleShook";
        private const int Most = 40;

        // counters, order FIXED: it is the record layout.
        internal const int Fought = 0, Boss = 1, Fire = 2, Travel = 3, Ship = 4, Friendly = 5, Guarded = 6, FedUs = 7,
                           Hit = 8, Grave = 9, Shook = 10, Mocked = 11, Stole = 12, Rude = 13, PeckedUs = 14, Pecked = 15,
                           Thought = 16, Counters = 17;

        // styles: FIXED.
        internal const int Warrior = 0, Builder = 1, Roamer = 2, Keeper = 3, Daredevil = 4;

        internal const int Hostile = 0, Neither = 1, Liked = 2;

        // config
        internal static bool Enabled = true;
        internal static float LookEvery = 5f, Near = 25f, PeckRange = 8f, PeckDamage = 10f;
        internal static float PeckMinMinutes = 10f, PeckMaxMinutes = 20f;
        internal static float PeckChanceHate = 0.6f, PeckChanceDislike = 0.3f;
        internal static float JabHateMin = 6f, JabHateMax = 12f, JabDislikeMin = 12f, JabDislikeMax = 20f;
        internal static float WarmMin = 15f, WarmMax = 25f;
        internal static float GrudgeChance = 0.35f, AlarmGap = 180f, DayDrift = 0.15f;
        internal static float PeckReach = RespectAt;

        private static readonly string[] StyleSrc =
            Lang.Keys(new[] { "Вояк", "Будівничий", "Блукач", "Господар", "Шибайголова" });

        internal sealed class Rec
        {
            public long Pid;
            public string Name = "";
            public int Style = -1;
            public bool Female;
            public int First = -1, Last = -1;
            public readonly int[] N = new int[Counters];
            /// <summary>The score. Written in the record as a whole number.</summary>
            public float Score;
            /// <summary>First impression, from the bird's character and the person's style.</summary>
            public float Start;
            public int Told = -1, ToldDay = -1, Day = -1;
            /// <summary>A change the bird has announced but the owner has not yet looked at; cleared via <see cref="Seen"/>.</summary>
            public bool Fresh;
            /// <summary>The person has at least one counted deed.</summary>
            internal bool Shown { get { for (int i = 0; i < Counters; i++) if (N[i] > 0) return true; return false; } }
        }

        private sealed class Parsed { public string Raw; public List<Rec> L; }
        private static readonly Dictionary<ItemDrop.ItemData, Parsed> Cache = new Dictionary<ItemDrop.ItemData, Parsed>();
        private static float _styleAt;

        /// <summary>Style by the number, for speech; out of range — empty line.</summary>
        internal static string StyleName(int s) { return s >= 0 && s < StyleSrc.Length ? Lang.T(StyleSrc[s]) : ""; }

        internal static State StateOf(float s)
        {
            if (s <= HateAt) return State.Hate;
            if (s <= DislikeAt) return State.Dislike;
            if (s < RespectAt) return State.Tolerate;
            return s < AdoreAt ? State.Respect : State.Adore;
        }
        /// <summary>Hate and dislike share a group, as do respect and adore; what is announced is the group.</summary>
        internal static int Group(State s) { return s <= State.Dislike ? Hostile : (s < State.Respect ? Neither : Liked); }

        /// <summary>
        /// The list as written on the bird.
        /// <para>
        /// Record: <c>ID|Name|Style|Sex|First|Last|Score|Start|Told|ToldDay|Fresh|Day|n,n,…17</c> (missing counter — 0).
        /// </para>
        /// </summary>
        internal static List<Rec> Of(ItemDrop.ItemData item)
        {
            string raw = null;
            if (item != null && item.m_customData != null) item.m_customData.TryGetValue(Key, out raw);
            raw = raw ?? "";
            Parsed p;
            if (item != null && Cache.TryGetValue(item, out p) && p.Raw == raw) return p.L;

            List<Rec> rec = new List<Rec>();
            CultureInfo i = CultureInfo.InvariantCulture;
            if (raw.Length > 0)
                foreach (string part in raw.Split(';'))
                {
                    string[] f = part.Split('|');
                    if (f.Length < Rude) continue;
                    Rec r = new Rec { Name = f[1], Female = f[3] == "1", Fresh = f[Shook] == "1" };
                    if (!long.TryParse(f[0], NumberStyles.Integer, i, out r.Pid)) continue;
                    int.TryParse(f[2], NumberStyles.Integer, i, out r.Style);
                    int.TryParse(f[4], NumberStyles.Integer, i, out r.First);
                    int.TryParse(f[5], NumberStyles.Integer, i, out r.Last);
                    float.TryParse(f[6], NumberStyles.Float, i, out r.Score);
                    float.TryParse(f[7], NumberStyles.Float, i, out r.Start);
                    int.TryParse(f[8], NumberStyles.Integer, i, out r.Told);
                    int.TryParse(f[9], NumberStyles.Integer, i, out r.ToldDay);
                    int.TryParse(f[Mocked], NumberStyles.Integer, i, out r.Day);
                    string[] c = f[Stole].Split(',');
                    for (int k = 0; k < c.Length && k < Counters; k++) int.TryParse(c[k], NumberStyles.Integer, i, out r.N[k]);
                    rec.Add(r);
                }
            if (item != null)
            {
                if (Cache.Count > 8) Cache.Clear();
                Cache[item] = new Parsed { Raw = raw, L = rec };
            }
            return rec;
        }

        private static void Write(ItemDrop.ItemData item, List<Rec> l)
        {
            CultureInfo i = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            for (int n = 0; n < l.Count && n < Most; n++)
            {
                Rec r = l[n];
                if (sb.Length > 0) sb.Append(';');
                sb.Append(r.Pid.ToString(i)).Append('|').Append(r.Name.Replace("|", "").Replace(";", "")).Append('|')
                  .Append(r.Style.ToString(i)).Append('|').Append(r.Female ? '1' : '0').Append('|')
                  .Append(r.First.ToString(i)).Append('|').Append(r.Last.ToString(i)).Append('|')
                  .Append(Mathf.RoundToInt(r.Score).ToString(i)).Append('|')
                  .Append(Mathf.RoundToInt(r.Start).ToString(i)).Append('|')
                  .Append(r.Told.ToString(i)).Append('|').Append(r.ToldDay.ToString(i)).Append('|').Append(r.Fresh ? '1' : '0').Append('|')
                  .Append(r.Day.ToString(i)).Append('|');
                for (int k = 0; k < Counters; k++) { if (k > 0) sb.Append(','); sb.Append(r.N[k].ToString(i)); }
            }
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[Key] = sb.ToString();
        }

        private static Rec Copy(Rec a)
        {
            Rec n = new Rec
            {
                Pid = a.Pid, Name = a.Name, Style = a.Style, Female = a.Female, First = a.First, Last = a.Last,
                Told = a.Told, ToldDay = a.ToldDay, Day = a.Day, Score = a.Score, Start = a.Start, Fresh = a.Fresh
            };
            Array.Copy(a.N, n.N, Counters);
            return n;
        }
        /// <summary>In-game day; zero when there is no environment.</summary>
        private static int Today { get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } }

        /// <summary>The record of the person with this id, or null.</summary>
        internal static Rec Find(ItemDrop.ItemData item, long pid)
        {
            foreach (Rec r in Of(item)) if (r.Pid == pid) return r;
            return null;
        }

        // ---------------------------------------------------------------
        // first impression — of the bird's character
        // ---------------------------------------------------------------

        /// <summary>
        /// The first impression: +25 if the character likes the person's style, -25 if it dislikes it, a small offset
        /// of the character itself, and -15..+15 from a stable hash of bird and person; the total is limited to -60..+60.
        /// </summary>
        private static float Base(string ch, int style, string rid, long pid)
        {
            float b = 0f;
            int like = -1, dis = -1;
            switch (ch)
            {
                case "homebody": like = Builder; dis = Roamer; break;
                case "wanderer": like = Roamer; dis = Builder; break;
                case "fidget": like = Daredevil; dis = Keeper; break;
                case "calm": like = Keeper; dis = Daredevil; break;
                case "watchful": like = Warrior; dis = Daredevil; b -= 10f; break;
                case "bold": like = Warrior; dis = Keeper; break;
                case "devoted": b -= 5f; break;
                case "curious": like = Roamer; dis = Keeper; break;
                case "proud": like = Builder; dis = Daredevil; break;
                case "tender": like = Keeper; b += 10f; break;
                case "grumpy": like = Keeper; dis = Daredevil; b -= 10f; break;
                case "huntsman": like = Warrior; dis = Builder; break;
                case "sweettooth": like = Builder; dis = Roamer; break;
            }
            if (style >= 0 && style == like) b += 25f;
            if (style >= 0 && style == dis) b -= 25f;
            int h = (rid + "/" + pid.ToString(CultureInfo.InvariantCulture)).GetStableHashCode();
            b += (((h & 0xFFFF) / (float)0xFFFF) * 2f - 1f) * 15f;   // -15..+15
            return Mathf.Clamp(b, -60f, 60f);
        }
        /// <summary>A delta amplifier depending on the character — same deeds, different emotion.</summary>
        private static float Mul(string ch, float by, int what)
        {
            if (by > 0f)
            {
                if (ch == "fidget") return 1.3f;
                if (ch == "watchful") return 0.7f;
                if (ch == "bold" && what == Fought) return 1.5f;
                if (ch == "devoted" && (what == Fought || what == Guarded)) return 2f;
                if (ch == "tender") return 1.3f;
                if (ch == "grumpy") return 0.8f;
                if (ch == "huntsman" && what == Fought) return 1.5f;
                if (ch == "sweettooth") return 1.2f;
                return 1f;
            }
            if (ch == "fidget") return 1.3f;
            if (ch == "calm") return 0.6f;
            if (ch == "watchful") return 1.5f;
            if (ch == "grumpy") return 1.3f;
            if (ch == "tender" || ch == "proud") return 1.2f;
            return 1f;
        }
        private static string CharId(ItemDrop.ItemData item)
        {
            Norov.Character ch = Norov.CharOf(item);
            return ch != null ? ch.Id : "";
        }

        // ---------------------------------------------------------------
        // deeds — a score change and a counted deed
        // ---------------------------------------------------------------

        /// <summary>
        /// A person did something seen by this bird: the score shifts (scaled by the bird's character), the deed is counted,
        /// the record moves to the top of the list, then — see <see cref="Check"/>.
        /// </summary>
        internal static void Change(ItemDrop.ItemData mine, bool myMunin, Player o, float by, int what)
        {
            Player me = Player.m_localPlayer;
            if (!Enabled || mine == null || o == null || me == null || o == me || Dummy.Is(o)) return;
            if (!Trust.Active(mine) || Trust.Stranger(mine, me)) return;
            long pid = o.GetPlayerID();
            if (pid == 0L) return;

            List<Rec> l = new List<Rec>(Of(mine));
            int at = l.FindIndex(x => x.Pid == pid);
            Rec r = at >= 0 ? Copy(l[at]) : null;   // counters copied, record replaced
            if (at >= 0) l.RemoveAt(at);
            string ch = CharId(mine);
            int style = StyleOf(o);
            if (r == null)
            {
                r = new Rec { Pid = pid, First = Today, Day = Today };
                r.Start = Base(ch, style, Backup.Id(mine) ?? "", pid);
                r.Score = r.Start;
            }
            else if (style != r.Style)   // the style changed: the first impression is worked out again
                r.Start = Base(ch, style, Backup.Id(mine) ?? "", pid);
            r.Name = o.GetPlayerName();
            r.Style = style;
            r.Female = Grammar.Female(o);
            r.Last = Today;
            if (r.Day != Today)
            {
                // without new deeds the score drifts toward the first impression, for at most five days at a time
                r.Score = Mathf.Lerp(r.Score, r.Start, DayDrift * Mathf.Clamp(Today - r.Day, 1, 5));
                r.Day = Today;
            }
            if (by != 0f) r.Score = Mathf.Clamp(r.Score + by * Mul(ch, by, what), -100f, 100f);
            if (what >= 0 && what < Counters) r.N[what] = Mathf.Min(r.N[what] + 1, 9999);
            l.Insert(0, r);
            Write(mine, l);
            Check(me, myMunin, mine, o);
        }
        /// <summary>A deed both birds of the local player see: <see cref="Change"/> on each.</summary>
        internal static void ChangeAll(Player o, float by, int what)
        {
            Player me = Player.m_localPlayer;
            if (me == null || o == null) return;
            foreach (bool my in new[] { false, true }) Change(RavenSeat.On(me, my), my, o, by, what);
        }
        /// <summary>The bird's score for the person; 0 when it has no record.</summary>
        internal static float ScoreOf(Player me, bool munin, Player o)
        {
            Rec r = o != null ? Find(RavenSeat.On(me, munin), o.GetPlayerID()) : null;
            return r != null ? r.Score : 0f;
        }
        /// <summary>The bird's rung for the person; tolerate when it knows no deed of them.</summary>
        internal static State StateTo(Player me, bool munin, Player o)
        {
            Rec r = o != null ? Find(RavenSeat.On(me, munin), o.GetPlayerID()) : null;
            return r == null || !r.Shown ? State.Tolerate : StateOf(r.Score);
        }

        /// <summary>
        /// Crossing into another group is announced at most once per in-game day: a message and a phrase.
        /// Reaching the neutral group the first time is recorded silently.
        /// </summary>
        private static void Check(Player me, bool myMunin, ItemDrop.ItemData mine, Player o)
        {
            List<Rec> l = Of(mine);
            int at = l.FindIndex(x => x.Pid == o.GetPlayerID());
            if (at < 0 || !l[at].Shown) return;
            Rec r = l[at];
            int now = Group(StateOf(r.Score));
            if (now == r.Told) return;
            if (r.Told < 0 && now == Neither) { Set(mine, at, now, false); return; }
            if (r.ToldDay == Today) return;
            int was = r.Told;
            Set(mine, at, now, true);
            string raven = Plugin.RavenName(myMunin), who = o.GetPlayerName(), line, tag;
            if (now == Liked) { line = Lang.F("{0} тепер поважає гравця {1}", raven, who); tag = "people_now_liked"; }
            else if (now == Hostile) { line = Lang.F("{0} терпіти не може гравця {1}", raven, who); tag = "people_now_hated"; }
            else if (was == Hostile) { line = Lang.F("{0} більше не тримає зла на гравця {1}", raven, who); tag = "people_made_up"; }
            else { line = Lang.F("{0} охолов до гравця {1}", raven, who); tag = "people_cooled"; }
            me.Message(MessageHud.MessageType.TopLeft, line, 0, RavenItem.Icon(myMunin));
            Say(me, myMunin, o, tag, Director.Voice.Shoulder);
            RavenBook.Refresh();
        }
        private static void Set(ItemDrop.ItemData mine, int at, int g, bool told)
        {
            List<Rec> l = new List<Rec>(Of(mine));
            Rec r = Copy(l[at]);
            r.Told = g;
            if (told) { r.ToldDay = Today; r.Fresh = true; }
            l[at] = r;
            Write(mine, l);
        }

        // ---------------------------------------------------------------
        // fresh changes
        // ---------------------------------------------------------------

        /// <summary>The list holds at least one announced change the owner has not looked at yet.</summary>
        internal static bool AnyFresh(ItemDrop.ItemData item)
        {
            foreach (Rec r in Of(item)) if (r.Fresh) return true;
            return false;
        }

        /// <summary>
        /// Marks every record as seen. The list is written again only if there was something fresh.
        /// </summary>
        internal static void Seen(ItemDrop.ItemData item)
        {
            if (!AnyFresh(item)) return;
            List<Rec> l = new List<Rec>();
            foreach (Rec r in Of(item)) { Rec c = Copy(r); c.Fresh = false; l.Add(c); }
            Write(item, l);
        }
        private static bool Say(Player me, bool munin, Player o, string tag, Director.Voice voice)
        {
            if (Plugin.Instance == null || RavenSkills.Hushed(me) || !Director.May(voice)) return false;
            ItemDrop.ItemData item = RavenSeat.On(me, munin);
            if (item == null) return false;
            Dictionary<string, string> meta = new Dictionary<string, string>();
            meta["name"] = me.GetPlayerName();
            meta["friend"] = o.GetPlayerName();
            string line = Composer.ComposeCross(Plugin.Instance.PhraseDir, munin, tag, Mathf.Max(1, Trust.LevelWorn(munin)),
                Grammar.Female(me), Grammar.Female(o), meta, Voice.Code(item), false);
            if (string.IsNullOrEmpty(line)) return false;
            RavenSkills.SayFromShoulder(me, munin, line);
            Director.Spoke(voice, RavenSpeech.ReadSeconds(line));
            return true;
        }

        // ---------------------------------------------------------------
        // the person's style — worked out from their own stats
        // ---------------------------------------------------------------

        /// <summary>The index of the person's style, -1 if unknown; from their object, key <c>RavenWatch_Style</c>.</summary>
        internal static int StyleOf(Player o)
        {
            ZDO zdo = NetFlag.Zdo(o, false);
            return zdo != null ? zdo.GetInt(StyleKey, -1) : -1;
        }
        /// <summary>Writes the local player's style onto their object, at most every two minutes.</summary>
        private static void PublishStyle(Player me)
        {
            if (Time.time < _styleAt) return;
            _styleAt = Time.time + 120f;
            PlayerProfile p = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            ZDO zdo = NetFlag.Zdo(me, true);
            if (p == null || zdo == null) return;
            float[] w = {
                Stats.Get(p, (PlayerStatType)6) / 150f,                                                // Warrior
                Stats.Get(p, (PlayerStatType)168) / 400f,                                              // Builder
                (Stats.Get(p, (PlayerStatType)Thought) + Stats.Get(p, (PlayerStatType)19)) / 25000f,   // Roamer
                (Stats.Get(p, (PlayerStatType)1) + Stats.Get(p, (PlayerStatType)124) / 4f
                    + Stats.Get(p, (PlayerStatType)123) / 2f + Stats.Get(p, (PlayerStatType)160)) / 150f,      // Keeper
                Stats.Get(p, (PlayerStatType)0) / 12f                                                  // Daredevil
            };
            int best = -1;
            float bw = 0.3f;
            for (int i = 0; i < w.Length; i++) if (w[i] > bw) { bw = w[i]; best = i; }
            if (zdo.GetInt(StyleKey, -1) != best) zdo.Set(StyleKey, best);
        }
        // ---------------------------------------------------------------
        // people near us — shared time, emotes, jabs, pecks, alarms
        // ---------------------------------------------------------------

        private sealed class Neighbour
        {
            public float Fight, Fire, Travel, Ship;
            public Vector3 Was;
            public bool Seen;
            public int FoughtToday, Emote = -1;
            public float GuardNext;
            public int TravelDay = -1, ShipDay = -1, FoughtDay = -1;
            public float EmoteNext, AlarmNext;
            public int GrudgeDay = -1;         // the grudge is rolled once a day
            public float PeckNext = -1f, JabNext = -1f, WarmNext = -1f;   // next peck / jab / greeting, in seconds of gameplay
        }
        /// <summary>What the local player's birds noticed about people nearby, by player id.</summary>
        private static readonly Dictionary<long, Neighbour> Neighbours = new Dictionary<long, Neighbour>();
        private static float _emoteAt, _lookAt;
        private static readonly HashSet<string> Kindly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "wave", "bow", "kneel", "thumbsup", "cheer", "blowkiss", "loveyou", "toast" };
        private static readonly HashSet<string> RudeEmotes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "roar", "challenge", "nonono", "point" };

        private static Neighbour NeighbourOf(Player o)
        {
            long pid = o.GetPlayerID();
            Neighbour n;
            if (!Neighbours.TryGetValue(pid, out n))
            {
                if (Neighbours.Count > 32) Neighbours.Clear();
                n = new Neighbour();
                Neighbours[pid] = n;
            }
            return n;
        }

        internal static void Tick(Player me)
        {
            if (me == null) return;
            PeckRun(me);
            if (!Enabled || me.IsDead()) return;
            PublishStyle(me);
            float now = Time.time;
            if (now >= _emoteAt) { _emoteAt = now + 1f; Emotes(me); }
            if (now < _lookAt) return;
            _lookAt = now + LookEvery;
            if (RavenSeat.On(me, false) == null && RavenSeat.On(me, true) == null) return;

            Ship ship = me.GetStandingOnShip();
            bool driving = me.GetVelocity().magnitude > 2f;
            int today = Today;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == me || o.IsDead() || Dummy.Is(o) || o.GetPlayerID() == 0L) continue;
                float d = Vector3.Distance(o.transform.position, me.transform.position);
                if (d > Near) continue;
                Neighbour n = NeighbourOf(o);
                if (!n.Seen) Back(me, o);
                if (Senses.Ready && Senses.Fight && d <= 15f)
                {
                    n.Fight += LookEvery;
                    if (n.FoughtDay != today) { n.FoughtDay = today; n.FoughtToday = 0; }
                    if (n.Fight >= 30f && n.FoughtToday < 5) { n.Fight = 0f; n.FoughtToday++; ChangeAll(o, 2f, Fought); }
                    if (Senses.Health01 < 0.3f && d <= 10f && now >= n.GuardNext) { n.GuardNext = now + 120f; ChangeAll(o, 4f, Guarded); }
                }
                if (Cozy.Cosy && d <= 8f)
                {
                    n.Fire += LookEvery;
                    if (n.Fire >= 600f) { n.Fire = 0f; ChangeAll(o, 2f, Fire); }
                }
                // traveling together — both of us are moving
                bool traveling = n.Seen && Vector3.Distance(o.transform.position, n.Was) > 2f * LookEvery;
                n.Was = o.transform.position;
                n.Seen = true;
                if (driving && traveling && d <= 20f && n.TravelDay != today)
                {
                    n.Travel += LookEvery;
                    if (n.Travel >= 600f) { n.Travel = 0f; n.TravelDay = today; ChangeAll(o, 3f, Travel); }
                }
                if (ship != null && o.GetStandingOnShip() == ship && n.ShipDay != today)
                {
                    n.Ship += LookEvery;
                    if (n.Ship >= 300f) { n.Ship = 0f; n.ShipDay = today; ChangeAll(o, 3f, Ship); }
                }
                if (!Shadow.On(me) && !Shadow.Flagged(o)) Act(me, o, n, d);
            }
        }

        /// <summary>
        /// Emotes of people close by: a kind one (wave, bow, cheer…) warms the birds up a little, a rude one (roar,
        /// challenge, point…) cools them down. At most once every three minutes per person.
        /// </summary>
        private static void Emotes(Player me)
        {
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == me || o.GetPlayerID() == 0L) continue;
                float d = Vector3.Distance(o.transform.position, me.transform.position);
                if (d > Near) continue;
                ZDO zdo = NetFlag.Zdo(o, false);
                if (zdo == null) continue;
                Neighbour n = NeighbourOf(o);
                int now = zdo.GetInt(ZDOVars.s_emoteID, 0);
                if (n.Emote < 0) { n.Emote = now; continue; }
                if (now == n.Emote) continue;
                n.Emote = now;
                if (d > 6f || Time.time < n.EmoteNext) continue;
                string em = zdo.GetString(ZDOVars.s_emote, "");
                bool warm = Kindly.Contains(em), cool = RudeEmotes.Contains(em);
                if (!warm && !cool) continue;
                n.EmoteNext = Time.time + 180f;
                ChangeAll(o, warm ? 2f : -2f, warm ? Friendly : Rude);
            }
        }

        /// <summary>
        /// For a disliked or hated person now and then a peck, a grudge or a jab; for a respected one an alarm when
        /// they are nearly dead, or a warm word. At most one bird acts per look.
        /// </summary>
        private static void Act(Player me, Player o, Neighbour n, float d)
        {
            float now = Time.time;
            foreach (bool my in new[] { true, false })
            {
                ItemDrop.ItemData mine = RavenSeat.On(me, my);
                Rec r = mine != null ? Find(mine, o.GetPlayerID()) : null;
                if (r == null || !r.Shown || !Free(me, my)) continue;
                State s = StateOf(r.Score);
                if (s <= State.Dislike)
                {
                    bool hate = s == State.Hate;
                    // no peck while the person sleeps or a boss is near
                    if (n.PeckNext < 0f) n.PeckNext = now + UnityEngine.Random.Range(60f, 240f);
                    if (d <= PeckRange && now >= n.PeckNext && _peck == null && !o.InBed() && !BossNear(me))
                    {
                        n.PeckNext = now + UnityEngine.Random.Range(PeckMinMinutes, PeckMaxMinutes) * 60f;
                        if (UnityEngine.Random.value < (hate ? PeckChanceHate : PeckChanceDislike)) { Peck(me, my, o); break; }
                    }
                    if (hate && n.GrudgeDay != Today && !Victim.Busy && d <= Victim.Range)
                    {
                        n.GrudgeDay = Today;
                        if (UnityEngine.Random.value < GrudgeChance && Victim.Grudge(me, o)) break;
                    }
                    if (n.JabNext < 0f) n.JabNext = now + UnityEngine.Random.Range(60f, 300f);
                    if (d <= 12f && now >= n.JabNext)
                    {
                        n.JabNext = now + UnityEngine.Random.Range(hate ? JabHateMin : JabDislikeMin, hate ? JabHateMax : JabDislikeMax) * 60f;
                        if (Say(me, my, o, "people_jab", Director.Voice.Shoulder)) break;
                    }
                    continue;
                }
                if (s < State.Respect) continue;
                if (o.GetHealthPercentage() < 0.3f && now >= n.AlarmNext)
                {
                    n.AlarmNext = now + AlarmGap;
                    ScreamFx.CawAll(me, my, my ? 0.85f : 1.3f, 0.7f);
                    me.Message(MessageHud.MessageType.TopLeft,
                        Lang.F("{0} тривожиться: {1} ледь тримається", Plugin.RavenName(my), o.GetPlayerName()), 0, RavenItem.Icon(my));
                    Say(me, my, o, "people_alarm", Director.Voice.Event);
                    break;
                }
                if (n.WarmNext < 0f) n.WarmNext = now + UnityEngine.Random.Range(120f, 600f);
                if (d <= 10f && now >= n.WarmNext)
                {
                    n.WarmNext = now + UnityEngine.Random.Range(WarmMin, WarmMax) * 60f;
                    if (Say(me, my, o, "people_warm", Director.Voice.Shoulder)) break;
                }
            }
        }
        /// <summary>The bird is active and trusted, at home, not perched, settled on the shoulder and not sulking.</summary>
        private static bool Free(Player me, bool munin)
        {
            ItemDrop.ItemData mine = RavenSeat.On(me, munin);
            return mine != null && Trust.Active(mine) && !Trust.Stranger(mine, me) && !Trust.Away(mine)
                && !Perches.On(mine) && Shoulder.Settled(me, munin, 3f) && Quirks.Sulk(me, munin) == null;
        }
        private static bool BossNear(Player me)
        {
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && c.IsBoss() && !c.IsDead() && Vector3.Distance(c.transform.position, me.transform.position) < 50f) return true;
            return false;
        }

        // the peck: the raven flies onto the person, pecks, and is called back.
        private static readonly Dictionary<long, float> PeckedAt = new Dictionary<long, float>();
        private static _Run _peck;
        private sealed class _Run { public bool Munin; public Player To; public PerchView Spot; public float From; public bool Done; public float Until = -1f; }

        private static void Peck(Player me, bool munin, Player o)
        {
            ScreamFx.CawAll(me, munin, munin ? 0.8f : 1.25f, 0.7f);
            PerchView v;
            string r = SitOn.Go(me, munin, o, false, 0, out v);
            if (r == null && v != null) { _peck = new _Run { Munin = munin, To = o, Spot = v, From = Time.time }; return; }
            ShoulderLife l = Shoulder.LifeOf(me, munin);
            if (l != null) l.Act("Штурхає", 0f);
            Hand(me, munin, o);
        }
        /// <summary>The peck's clock: once the raven has settled on the target it pecks, stays a moment and is called back; after 15 s without landing it gives up.</summary>
        private static void PeckRun(Player me)
        {
            _Run r = _peck;
            if (r == null) return;
            ItemDrop.ItemData mine = RavenSeat.On(me, r.Munin);
            bool on = mine != null && Perches.OnSpot(mine);
            if (!r.Done && r.To != null && on && r.Spot != null && r.Spot.Valid && r.Spot.Settled(0)) { r.Done = true; r.Until = Time.time + 2.5f; Hand(me, r.Munin, r.To); return; }
            if (r.Done ? Time.time < r.Until : (Time.time - r.From < 15f && r.To != null && !r.To.IsDead())) return;
            _peck = null;
            if (mine != null && on) Perches.CallQuiet(me, mine, r.Munin);
        }

        /// <summary>The peck itself: damage sent to the pecked person's client, the deed counted, a message and a phrase.</summary>
        /// <param name="me">The local player, owner of the pecking raven.</param>
        private static void Hand(Player me, bool munin, Player o)
        {
            long sender = JointPlay.PeerOf(o);
            if (sender != 0L && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(PeckDamage);
                pkg.Write(munin);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, PeckRpc, pkg);
            }
            Change(RavenSeat.On(me, munin), munin, o, 0f, Pecked);
            me.Message(MessageHud.MessageType.TopLeft,
                Lang.F("{0} дзьобнув гравця {1}", Plugin.RavenName(munin), o.GetPlayerName()), 0, RavenItem.Icon(munin));
            Say(me, munin, o, "people_peck", Director.Voice.Event);
        }

        /// <summary>One RPC for being pecked and one for a raven being shaken off — handled at the recipient's client.</summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(PeckRpc, OnPeck);
            ZRoutedRpc.instance.Register<ZPackage>(ShookRpc, OnShook);
        }
        private static Player BySender(long sender)
        {
            foreach (Player o in Player.GetAllPlayers())
                if (o != null && o != Player.m_localPlayer && JointPlay.PeerOf(o) == sender) return o;
            return null;
        }
        /// <summary>Damage from another player's raven; only within <see cref="PeckReach"/> of the sender, at most once a minute per sender, never lethal.</summary>
        private static void OnPeck(long sender, ZPackage pkg)
        {
            float dmg = Mathf.Clamp(pkg.ReadSingle(), 0f, PeckDamage);
            bool munin = pkg.ReadBool();
            Player me = Player.m_localPlayer;
            Player o = BySender(sender);
            if (me == null || o == null || me.IsDead() || Vector3.Distance(o.transform.position, me.transform.position) > PeckReach) return;
            float at;
            if (PeckedAt.TryGetValue(sender, out at) && Time.time - at < 60f) return;
            PeckedAt[sender] = Time.time;
            if (PeckedAt.Count > 16) PeckedAt.Clear();
            float h = me.GetHealth();
            float hit = Mathf.Min(dmg, h - 1f);   // a peck does not kill
            if (hit > 0f)
            {
                me.SetHealth(h - hit);
                if (DamageText.instance != null) DamageText.instance.ShowText(HitData.DamageModifier.Normal, me.GetTopPoint(), hit, true);
            }
            me.Message(MessageHud.MessageType.TopLeft,
                Lang.F("{0} гравця {1} дзьобнув тебе", Plugin.RavenName(munin), o.GetPlayerName()), 0, RavenItem.Icon(munin));
            ChangeAll(o, -5f, PeckedUs);
        }

        /// <summary>Tells the owner of a raven that it was shaken off.</summary>
        internal static void SendShook(Perches.Occupant o)
        {
            if (o == null || ZRoutedRpc.instance == null || o.Uid == 0L) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(o.Munin);
            ZRoutedRpc.instance.InvokeRoutedRPC(o.Uid, ShookRpc, pkg);
        }
        private static void OnShook(long sender, ZPackage pkg)
        {
            bool munin = pkg.ReadBool();
            Player me = Player.m_localPlayer;
            Player o = BySender(sender);
            if (me == null || o == null || _peck != null && _peck.To == o) return;   // shaken off during our own peck
            Change(RavenSeat.On(me, munin), munin, o, -4f, Shook);
        }

        /// <summary>The person hit the local player; at most once per three seconds per attacker.</summary>
        internal static void OnHit(Player attacker)
        {
            if (attacker == null) return;
            float at;
            long pid = attacker.GetPlayerID();
            if (HitAt.TryGetValue(pid, out at) && Time.time - at < 3f) return;
            HitAt[pid] = Time.time;
            if (HitAt.Count > 16) HitAt.Clear();
            ChangeAll(attacker, -8f, Hit);
        }

        /// <summary>The owner asked the bird what it thinks of the person; the theme of the answer nudges the score.</summary>
        internal static void OnThought(Player o, bool munin, string theme)
        {
            Player me = Player.m_localPlayer;
            if (me == null || o == null) return;
            float d;
            switch (theme)
            {
                case "about_hityou": case "about_envy": case "about_hate": case "about_dislike": d = -3f; break;
                case "about_pals": case "about_bond_friend": case "about_since": case "about_respect":
                case "about_adore": case "about_chase_lead": d = 2f; break;
                default: float score = ScoreOf(me, munin, o); d = score > 10f ? 1f : (score < -10f ? -1f : 0f); break;
            }
            Change(RavenSeat.On(me, munin), munin, o, d, Thought);
        }
        /// <summary>The dialogue theme for the bird's opinion of the person; null when it knows no deed or merely tolerates them.</summary>
        internal static string AboutTheme(Player me, bool munin, Player o)
        {
            Rec r = o != null ? Find(RavenSeat.On(me, munin), o.GetPlayerID()) : null;
            if (r == null || !r.Shown) return null;
            switch (StateOf(r.Score))
            {
                case State.Hate: return "about_hate";
                case State.Dislike: return "about_dislike";
                case State.Respect: return "about_respect";
                case State.Adore: return "about_adore";
                default: return null;   // tolerate — there is no "about_tolerate"
            }
        }

        /// <summary>The worst thing the bird knows: the person was digging in the owner's grave.</summary>
        internal static void OnGrave(Player thief) { ChangeAll(thief, -25f, Grave); }
        /// <summary>Someone's raven laughed at the owner.</summary>
        internal static void OnMocked(Player o) { ChangeAll(o, -6f, Mocked); }
        /// <summary>Someone's raven stole food from the owner.</summary>
        internal static void OnStole(Player o) { ChangeAll(o, -8f, Stole); }
        /// <summary>Someone's raven fed this bird.</summary>
        internal static void OnFed(ItemDrop.ItemData mine, bool munin, Player o) { Change(mine, munin, o, 4f, FedUs); }
        /// <summary>The bird told of friendship or rivalry between the owner and the person: the score moves, no deed is counted.</summary>
        internal static void OnBondTold(Player me, bool my, Player o, bool friends)
        {
            Change(RavenSeat.On(me, my), my, o, friends ? 5f : -5f, -1);
        }

        /// <summary>A boss fell near us: +10 to everyone alive within 30 m.</summary>
        internal static void OnBoss()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            foreach (Player o in Player.GetAllPlayers())
                if (o != null && o != me && !o.IsDead() && Vector3.Distance(o.transform.position, me.transform.position) <= 30f) ChangeAll(o, 10f, Boss);
        }

        /// <summary>The word that names the rung.</summary>
        internal static string StateWord(State s)
        {
            switch (s) { case State.Hate: return Lang.T("ненавидить"); case State.Dislike: return Lang.T("не терпить");
                         case State.Respect: return Lang.T("поважає"); case State.Adore: return Lang.T("обожнює");
                         default: return Lang.T("терпить"); }
        }
        /// <summary>What the raven remembers of the person: name, style, first/last meeting, counted deeds and the main reason.</summary>
        internal static string Story(ItemDrop.ItemData mine, bool myMunin, Rec r)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<b>").Append(r.Name).Append("</b>");
            if (r.Style >= 0) sb.Append(" · ").Append(StyleName(r.Style));
            sb.Append('\n');
            if (r.First >= 0) { sb.Append(Lang.F("Уперше поруч {0}, востаннє {1}.", BondLog.When(r.First), BondLog.When(r.Last))).Append('\n'); }
            sb.Append('\n');
            L(sb, r.N[Fought], Lang.T("Бились поруч"));
            L(sb, r.N[Boss], Lang.T("Разом бачили, як падає бос"));
            L(sb, r.N[Guarded], Lang.T("Стояли поруч, коли ти ледь жи{в|ла}"));
            L(sb, r.N[Fire], Lang.T("Сиділи біля одного вогню"));
            L(sb, r.N[Travel], Lang.T("Мандрували разом"));
            L(sb, r.N[Ship], Lang.T("Пливли одним кораблем"));
            L(sb, r.N[Friendly], Lang.F("Привітно махали {0}", Plugin.RavenNameDat(myMunin)));
            L(sb, r.N[FedUs], Lang.F("Їхній ворон приносив {0} поїсти", Plugin.RavenNameDat(myMunin)));
            L(sb, r.N[Hit], Lang.T("Били тебе"));
            L(sb, r.N[Grave], Lang.T("Нишпорили в твоїй могилі"));
            L(sb, r.N[Shook], Lang.F("Струшували {0} з себе", Plugin.RavenNameGen(myMunin)));
            L(sb, r.N[Mocked], Lang.T("Їхній ворон глузував із тебе"));
            L(sb, r.N[Stole], Lang.T("Їхній ворон цупив у тебе їжу"));
            L(sb, r.N[Rude], Lang.F("Гарчали чи тицяли на {0}", Plugin.RavenNameGen(myMunin)));
            L(sb, r.N[PeckedUs], Lang.T("Їхній ворон дзьобав тебе"));
            L(sb, r.N[Pecked], Lang.F("{0} дзьобав їх", Plugin.RavenName(myMunin)));
            L(sb, r.N[Thought], Lang.F("Ти пита{{в|ла}} {0} думки про цю людину", Plugin.RavenNameGen(myMunin)));
            string why = Why(mine, r);
            if (why != null) sb.Append('\n').Append("<i>").Append(why).Append("</i>");
            return Grammar.Fix(sb.ToString().TrimEnd(), Player.m_localPlayer);
        }
        private static void L(StringBuilder sb, int n, string what) { if (n > 0) sb.Append(what).Append(": ").Append(Lang.N(n, "")).Append('\n'); }
        /// <summary>The strongest reason on the side of the score — why the bird thinks so; null if none weighs enough.</summary>
        private static string Why(ItemDrop.ItemData mine, Rec r)
        {
            if (!r.Shown) return null;
            bool good = r.Score >= 0f;
            string best = null;
            float bw = 4f;
            Norov.Character ch = Norov.CharOf(mine);
            string like = StyleName(r.Style);
            // the first impression, from the bird's character and the person's style
            if (ch != null && like.Length > 0)
                Pick(ref best, ref bw, good, r.Start, r.Start >= 0f
                    ? Lang.F("{0} до вподоби такі, як {1}: {2}.", ch.Name, r.Name, like)
                    : Lang.F("{0} не до вподоби такі, як {1}: {2}.", ch.Name, r.Name, like));
            Pick(ref best, ref bw, good, r.N[Fought] * 2 + r.N[Boss] * 10 + r.N[Guarded] * 4, Lang.T("Бились пліч-о-пліч. Таке зближує."));
            Pick(ref best, ref bw, good, r.N[Fire] * 2 + r.N[Travel] * 3 + r.N[Ship] * 3, Lang.T("Багато часу провели разом."));
            Pick(ref best, ref bw, good, r.N[Friendly] * 2 + r.N[FedUs] * 4, Lang.T("Ця людина добра до ворона."));
            Pick(ref best, ref bw, good, -(r.N[Hit] * 8 + r.N[Grave] * 25), Lang.T("Підняти руку на свого — такого не забувають."));
            Pick(ref best, ref bw, good, -(r.N[Shook] * 4 + r.N[Rude] * 2), Lang.T("Ганяє ворона й не поважає."));
            Pick(ref best, ref bw, good, -(r.N[Mocked] * 6 + r.N[Stole] * 8 + r.N[PeckedUs] * 5), Lang.T("Їхній ворон — паскуда, і людина така ж."));
            return best;
        }
        private static void Pick(ref string best, ref float bw, bool good, float weight, string text)
        {
            float w = good ? weight : -weight;   // for a bad score we look for the reasons with minus signs
            if (w > bw) { bw = w; best = text; }
        }

        /// <summary>/raven people [Name [h|m] [score]] — without a name the own style and both lists.</summary>
        internal static string Cmd(Player me, string[] a)
        {
            if (me == null) return "No player.";
            if (a.Length < 2)
            {
                StringBuilder lb = new StringBuilder("Your manner: " + StyleName(StyleOf(me)) + "\n");
                foreach (bool my in new[] { false, true })
                    foreach (Rec r in Of(RavenSeat.On(me, my)))
                        lb.Append(Plugin.RavenName(my)).Append(" → ").Append(r.Name).Append(": ")
                          .Append(Mathf.RoundToInt(r.Score)).Append(" (").Append(StateOf(r.Score)).Append(", start ").Append(Mathf.RoundToInt(r.Start)).Append(")\n");
                return lb.ToString().TrimEnd();
            }
            Player o = null;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p != me && p.GetPlayerName().Equals(a[1], StringComparison.OrdinalIgnoreCase)) o = p;
            if (o == null) return "No player «" + a[1] + "» near.";
            bool munin = a.Length > 2 && a[2].ToLowerInvariant().StartsWith("m");
            float v;
            if (a.Length > 3 && float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                float was = ScoreOf(me, munin, o);
                ItemDrop.ItemData mine = RavenSeat.On(me, munin);
                Rec r = Find(mine, o.GetPlayerID());
                Change(mine, munin, o, 0f, Guarded);   // nothing, but the counters and the first impression are created
                r = Find(mine, o.GetPlayerID());
                if (r != null) Change(mine, munin, o, (v - r.Score) / Mathf.Max(0.1f, Mul(CharId(mine), v - r.Score, -1)), -1);
                Neighbours.Clear();
                return Plugin.RavenName(munin) + " → " + o.GetPlayerName() + ": " + Mathf.RoundToInt(ScoreOf(me, munin, o)) + " (was " + Mathf.RoundToInt(was) + ")";
            }
            return Plugin.RavenName(munin) + " → " + o.GetPlayerName() + ": " + Mathf.RoundToInt(ScoreOf(me, munin, o)) + " (" + StateTo(me, munin, o) + ")";
        }

        /// <summary>Clears the caches, the nearby state and a running peck.</summary>
        internal static void Reset()
        {
            Cache.Clear();
            Neighbours.Clear();
            _peck = null;
            _styleAt = 0f;
        }

        /// <summary>The person is hurt or dead: a bird that hates or dislikes them gloats (<c>people_hate_died</c> /
        /// <c>people_hate_hurt</c>), one that respects them mourns their death (<c>people_respect_died</c>).
        /// Returns true if a bird spoke.</summary>
        internal static bool OnPlight(Player me, Player o, bool dead)
        {
            if (!Enabled) return false;
            foreach (bool my in new[] { true, false })
            {
                if (!Free(me, my)) continue;
                State s = StateTo(me, my, o);
                string tag = s <= State.Dislike ? (dead ? "people_hate_died" : "people_hate_hurt")
                           : (s >= State.Respect && dead ? "people_respect_died" : null);
                if (tag != null && Say(me, my, o, tag, Director.Voice.Event)) return true;
            }
            return false;
        }
        internal static float BackDays = 2f, BackChance = 0.7f;
        private static readonly Dictionary<long, float> HitAt = new Dictionary<long, float>();
        /// <summary>A known person shows up again after at least <see cref="BackDays"/> days: a hated one is met with a jab, a respected one with a greeting.</summary>
        private static void Back(Player me, Player o)
        {
            if (UnityEngine.Random.value > BackChance) return;
            foreach (bool my in new[] { true, false })
            {
                ItemDrop.ItemData mine = RavenSeat.On(me, my);
                Rec r = mine != null ? Find(mine, o.GetPlayerID()) : null;
                if (r == null || !r.Shown || r.Last < 0 || Today - r.Last < BackDays || !Free(me, my)) continue;
                State s = StateOf(r.Score);
                string tag = s <= State.Dislike ? "people_hate_back" : (s >= State.Respect ? "people_respect_back" : null);
                if (tag != null && Say(me, my, o, tag, Director.Voice.Shoulder)) return;
            }
        }
    }
}
