/*
 * Keeps, for each of the local player's ravens, a score towards every other player's raven. The
 * score is stored as a text tag in the raven item's custom data, and the parsed form is cached per
 * item. Tick returns early until five seconds have passed since its last run. Each time it runs,
 * it does the daily drift, publishes this client's raven ids and nearby scores, and advances any
 * visit, tale, quarrel follow-up, fire word or watch, and then may start a friend or foe exchange
 * with a nearby pair. Scores only change through Change and Bump, both clamped to ±100, and
 * StateOf turns a score into a bond kind. Steals pass between clients through two routed RPCs,
 * which Register must hook up first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using ZNetworkPkg = ZPackage;

namespace WeldaVex
{
    /// Bonds between ravens of different players. Stored in item custom data per raven -
    /// one score for each other raven it met, kept by each side. Near each other the pair
    /// sometimes talks (as friends or as foes), a fond raven may fly over for a visit, and
    /// a foe may steal a bit of food.
    internal static class Bonds
    {
        // A pair that meets again after that many game days since their last logged meeting
        // greets (or snarls at) each other, with that chance.
        internal static float ReunionDays=2f, ReunionChance=0.8f;
        // A raven watches other players within WatchRange; when one gets badly hurt or dies
        // it speaks about it, at most once per WatchGap for that player.
        internal static float WatchRange=25f, WatchGap=120f;
        /// <summary>
        /// Keyed by player id: the plight last seen for that player and the earliest time a new
        /// line about them is allowed. The map is emptied once it holds more than 32 players, so
        /// watching then starts afresh.
        /// </summary>
        static readonly Dictionary<long,Watched> WatchOf=new Dictionary<long,Watched>();
        /// <summary>
        /// State holds Plight values, and Next is a Time.time value compared against in Watch.
        /// </summary>
        sealed class Watched { public int State; public float Next; } // state: 0 fine, 1 hurt, 2 down
        // After a quarrel my two ravens sometimes talk it over (PairFoeAfter later); a foe
        // met at a gathering by the fire may get a word (FireFoeAfter later).
        internal static float PairFoeChance=0.4f, PairFoeAfter=20f, FireFoeChance=0.6f, FireFoeAfter=30f;
        /// <summary>
        /// A pending talk between my own two ravens about a foe. At is the earliest start, and
        /// Until is when it is dropped unheard. Only one is kept, so a newer quarrel replaces an
        /// older pending one.
        /// </summary>
        sealed class FoeTalk { public bool Munin; public Player Of; public bool OfMunin; public float At; public float Until; }
        /// <summary>
        /// A pending fire word between my raven A and the foe B. There is no expiry time here;
        /// TalkFire drops it if the gathering has ended.
        /// </summary>
        sealed class FireFoe { public CrossTalk.Who A, B; public float At; }
        /// <summary>
        /// Set by AfterQuarrel, consumed or dropped by TalkFoe, cleared by ResetMoments.
        /// </summary>
        static FoeTalk _foeTalk;
        /// <summary>
        /// Set by AtFire, consumed by TalkFire (always cleared there once due), cleared by
        /// ResetMoments.
        /// </summary>
        static FireFoe _fireFoe;
        /// <summary>
        /// When false, Tick still drifts, publishes, advances a visit, tells a tale and plays due
        /// foe and fire talks. What stops is watching for plights, new own visits, pair talks and
        /// new fire foes.
        /// </summary>
        internal static bool Enabled=true;
        /// <summary>
        /// FriendAt and EnemyAt are the thresholds StateOf and HasFriendOrEnemy use, and FriendAt
        /// is also the minimum fondness for a visit target. Near is the distance in world units
        /// within which pair talk is considered, and twice it bounds a steal.
        /// </summary>
        internal static float FriendAt=40f, EnemyAt=-40f, Near=10f, MomentChance=0.5f, StealChance=0.4f, VisitChance=0.5f, PairTalkChance=0.4f, PairMinutesMin=4f, PairMinutesMax=8f; // chance they talk together while sitting near each other, a conversation every few minutes
        internal static float VisitSeconds=25f, VisitEveryMin=6f, VisitEveryMax=12f, OwnVisitChance=0.35f, VisitRange=25f, LongMin=40f, LongMax=70f; // how long a short visit lasts; how often a raven thinks of going off on its own to see a friend, and how often it actually goes; how far it looks for one; how long a long stay lasts
        internal static float BackLineAfter=5f; // the tale after a long stay comes this long after the return
        /// <summary>
        /// Compared with the hash the host's ZDO holds for its right-hand item, so a long stay
        /// notes "build" while the host swings a hammer.
        /// </summary>
        static readonly int HammerHash="Hammer".GetStableHashCode();
        /// <summary>
        /// Gains are added as they are. EnemyLoss, MockLoss, MockerLoss and StealLoss are
        /// subtracted. DayDrift is the share of the gap to the starting score closed each game day.
        /// </summary>
        internal static float TalkGain=3f, BossGain=8f, FireGain=3f, FriendGain=1f, EnemyLoss=2f, MockLoss=8f, MockerLoss=3f, StealLoss=10f, DayDrift=0.15f;
        internal static float ShareGain=6f, ShareGiverGain=3f, ShareStay=10f; // bigger than chat; the giver's gain; how long the giver sits holding it out
        /// <summary>
        /// Parse cache, keyed by item: the raw tag last read and the Book parsed from it. It is
        /// reused only while the tag text is unchanged, and it is emptied past 8 items. Writers
        /// work on a Copy, so a cached Book always matches its Raw.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData,Parsed> Books=new Dictionary<ItemDrop.ItemData,Parsed>();
        /// <summary>
        /// The tag reads "day;rid=score:start;rid=score:start…", with whole numbers in invariant
        /// culture (see Write and Parse).
        /// </summary>
        internal const string ItemKey="RavenWatch_bonds";
        /// <summary>
        /// ZDO string keys under which Publish puts the ids of the non-munin and the munin raven,
        /// read back by RidOf for other players.
        /// </summary>
        internal const string RidH="RavenWatch_RidH", RidM="RavenWatch_RidM";
        /// <summary>
        /// Routed RPC names: the first asks the victim's client to allow a steal, the second tells
        /// the thief's client that it happened.
        /// </summary>
        const string StealRpc="RavenWatch_BondSteal", StolenRpc="RavenWatch_BondStolen";
        /// <summary>
        /// Throttle for OnTalk, keyed "kind|myMunin|theirRid" with the time of the last counted
        /// talk. It is emptied once it holds more than 64 keys.
        /// </summary>
        static readonly Dictionary<string,float> TalkAt=new Dictionary<string,float>();
        internal static float TalkGap=30f;
        /// <summary>
        /// The last game day Drift handled. -1 makes the first Tick always run it.
        /// </summary>
        static int _driftDay=-1;
        /// <summary>
        /// Keyed "myRid|theirRid", this holds when that pair may next talk. A missing key marks a
        /// first sighting this session. It is emptied past 64 keys, and Cmd clears it when forcing
        /// a score.
        /// </summary>
        static readonly Dictionary<string,float> PairNext=new Dictionary<string,float>();
        internal static float DirtTalk=0.5f;
        /// <summary>
        /// The pending tale after a long stay. While it is set, MaybeVisit starts no new visit.
        /// </summary>
        static Tale _tale;
        /// <summary>
        /// Score is the current value per other raven id. Start is the value Drift pulls it back
        /// towards. Day is the last drifted game day, and -1 means the book has never been stamped.
        /// </summary>
        sealed class Book { public readonly Dictionary<string,float> Score=new Dictionary<string,float>(), Start=new Dictionary<string,float>(); public int Day=-1; }
        sealed class Parsed { public string Raw; public Book B; }

        /// <summary>
        /// Ordered from worst to best. StateOf maps score bands onto these.
        /// </summary>
        internal enum State { Enemy, Wary, Known, Pals, Close }

        // The raven's id as the others see it: my own from the item, another's from their zdo.
        internal static string RidOf(Player p, bool munin)
        {
            // Every failure returns an empty string rather than null, so callers can test Length
            // directly.
            if (p==null) return "";
            if (p==Player.m_localPlayer)
            {
                // For the local player the id comes from the item on the shoulder. For anyone else
                // it is what their own client published under RidH or RidM, so it stays empty
                // until they publish.
                ItemDrop.ItemData item=RavenSeat.On(p,munin);
                return item==null ? "" : Backup.Id(item) ?? "";
            }
            ZDO z=NetFlag.Zdo(p,false);
            return z==null ? "" : z.GetString(munin ? RidM : RidH,"");
        }
        // The starting score of a pair: their characters, plus a fixed spread from the two ids.
        internal static float Base(string charA, string ridA, string charB, string ridB)
        {
            // Adds a character-based part and a spread of ±25 that depends only on the two ids.
            // Because the key concatenates the ids in ordinal order, both clients compute the same
            // spread. For example, "calm" with "fidget" gives 25; if the hash's low 16 bits are
            // 49151, then 49151/65535 ≈ 0.75, so ×2−1 gives 0.5 and ×25 gives +12.5, for a start
            // of 37.5.
            float s=Pair(charA,charB);
            string key=string.CompareOrdinal(ridA,ridB)<0 ? ridA+ridB : ridB+ridA;
            int h=key.GetStableHashCode();
            s+=((h&65535)/65535f*2f-1f)*25f;
            // With the largest character part (±35) plus a full spread of ±25, the sum stays
            // inside ±60, so this clamp to ±90 only matters if the tables grow.
            return Mathf.Clamp(s,-90f,90f);
        }
        static float Pair(string a, string b)
        {
            // An unknown character on either side adds nothing.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0f;
            // Two ravens of the same character: listed characters have their own value, and any
            // other shared character gives +10.
            if (a==b)
            {
                switch (a)
                {
                    case "bold": return -35f;
                    case "proud": return -20f;
                    case "huntsman": return -15f;
                    case "calm": return 20f;
                    case "fidget": case "sweettooth": return 15f;
                    case "watchful": return -5f;
                }
                return 10f;
            }
            // Tender is checked before devoted, so tender with devoted gives 15 and tender with
            // grumpy gives only 5.
            if (a=="tender" || b=="tender") return (a=="grumpy" || b=="grumpy") ? 5f : 15f;
            if (a=="devoted" || b=="devoted") return 15f;
            // The key is built from the two names in ordinal order, so argument order does not
            // matter: Pair("wanderer","fidget") builds "fidget+wanderer" and returns 20.
            string key=string.CompareOrdinal(a,b)<0 ? a+"+"+b : b+"+"+a;
            switch (key)
            {
                case "calm+fidget": return 25f;
                case "fidget+wanderer": return 20f;
                case "calm+homebody": return 20f;
                case "homebody+wanderer": return -15f;
                case "bold+watchful": return -25f;
                case "bold+calm": return -10f;
                case "bold+homebody": return -10f;
                case "curious+wanderer": return 20f;
                case "curious+fidget": return 15f;
                case "curious+watchful": return 10f;
                case "curious+grumpy": return -15f;
                case "bold+proud": return -15f;
                case "calm+proud": return 10f;
                case "bold+huntsman": return 15f;
                case "calm+huntsman": return -5f;
                case "fidget+grumpy": return -20f;
                case "grumpy+sweettooth": return -10f;
                case "homebody+sweettooth": return 10f;
            }
            // Unlisted mixed pairs are neutral, except that any pair including watchful leans −10.
            return (a=="watchful" || b=="watchful") ? -10f : 0f;
        }
        static string CharOn(Player p, bool munin)
        {
            // The character of my own raven is read from the seated item. For another player's
            // raven it is read through Norov.OnPlayer.
            Norov.Character c = p==Player.m_localPlayer ? Norov.CharOf(RavenSeat.On(p,munin)) : Norov.OnPlayer(p,munin);
            return c==null ? "" : c.Id;
        }
        // My raven's score for theirs: stored, else the starting one.
        internal static float Score(Player me, bool myMunin, Player o, bool theirMunin)
        {
            ItemDrop.ItemData item=RavenSeat.On(me,myMunin);
            string mine=RidOf(me,myMunin), theirs=RidOf(o,theirMunin);
            // Returns 0 when my raven is not seated or either id is unknown, so an unpublished
            // stranger reads as neutral.
            if (item==null || mine.Length==0 || theirs.Length==0) return 0f;
            float s;
            if (Read(item).Score.TryGetValue(theirs,out s)) return s;
            // With no stored entry the starting score is computed each time but not saved. The
            // first Change saves it.
            return Base(CharOn(me,myMunin),mine,CharOn(o,theirMunin),theirs);
        }
        /// <summary>
        /// True only when an entry is stored. A stored score without a start entry reports start 0.
        /// </summary>
        internal static bool Stored(ItemDrop.ItemData item, string rid, out float score, out float start)
        {
            score=start=0f;
            if (item==null || string.IsNullOrEmpty(rid)) return false;
            Book b=Read(item);
            if (!b.Score.TryGetValue(rid,out score)) return false;
            b.Start.TryGetValue(rid,out start);
            return true;
        }
        /// <summary>
        /// Only adjusts an entry that already exists, with no breed or habit multiplier and no
        /// BondLog check, unlike Change.
        /// </summary>
        internal static void Bump(ItemDrop.ItemData item, string rid, float by)
        {
            if (item==null || string.IsNullOrEmpty(rid)) return;
            // Works on a copy, because the Book from Read may be the cached instance that belongs
            // to the old raw text.
            Book b=Copy(Read(item));
            float s;
            if (!b.Score.TryGetValue(rid,out s)) return;
            b.Score[rid]=Mathf.Clamp(s+by,-100f,100f);
            Write(item,b);
        }
        internal static bool HasFriendOrEnemy(ItemDrop.ItemData item)
        {
            if (item==null) return false;
            // A single score at or beyond either threshold is enough.
            foreach (float s in Read(item).Score.Values) if (s>=FriendAt || s<=EnemyAt) return true;
            return false;
        }
        internal static bool HasClose(ItemDrop.ItemData item)
        {
            if (item==null) return false;
            foreach (float s in Read(item).Score.Values) if (StateOf(s)==State.Close) return true;
            return false;
        }
        /// <summary>
        /// Reads the current score (stored or starting), scales the step by the breed and habit
        /// multipliers, clamps the result to ±100 and stores it. For example, a score of 30 with a
        /// step of +3 and both multipliers at 1 becomes 33, and 98 + 5 is held at 100.
        /// </summary>
        internal static void Change(Player me, bool myMunin, Player o, bool theirMunin, float by)
        {
            ItemDrop.ItemData item=RavenSeat.On(me,myMunin);
            string rid=RidOf(o,theirMunin);
            // Nothing is recorded until both raven ids are known, so a stranger who has not
            // published cannot gain an entry.
            if (item==null || rid.Length==0 || RidOf(me,myMunin).Length==0) return;
            Book b=Copy(Read(item));
            float s=Score(me,myMunin,o,theirMunin);
            // The starting value is saved only on the first change, which gives Drift a fixed
            // point to pull back to.
            if (!b.Start.ContainsKey(rid)) b.Start[rid]=Base(CharOn(me,myMunin),RidOf(me,myMunin),CharOn(o,theirMunin),rid);
            b.Score[rid]=Mathf.Clamp(s+by*BreedTraits.BondMulOf(item)*Habits.BondMul(item),-100f,100f);
            Write(item,b);
            // BondLog.Check sees the item after the new score is written.
            BondLog.Check(item,o,theirMunin);
        }
        // A bond changed its kind: a message, and the raven's word about it.
        internal static void Told(Player me, bool my, Player o, bool tm, int was, int now)
        {
            // Picks text by the new and old kind values: now 2 gives the friends message, now 0
            // the enemies message, and any other now gives "made up" if was is 0, otherwise
            // "cooled".
            string raven=Nicks.Name(o,tm), owner=o.GetPlayerName(), mine=Plugin.RavenName(my);
            string text, tag;
            if (now==2) { text=Lang.F("{0} і {1} ({2}) тепер друзі",mine,raven,owner); tag="bond_now_friends"; }
            else if (now==0) { text=Lang.F("{0} і {1} ({2}) тепер вороги",mine,raven,owner); tag="bond_now_enemies"; }
            else if (was==0) { text=Lang.F("{0} і {1} ({2}) помирились",mine,raven,owner); tag="bond_made_up"; }
            else { text=Lang.F("{0} і {1} ({2}) уже не друзі",mine,raven,owner); tag="bond_cooled"; }
            // The message always shows. The spoken line below is optional.
            me.Message(MessageHud.MessageType.TopLeft,text,0,RavenItem.Icon(my),false);
            // People hears only about becoming friends (true) or enemies (false), not about the
            // in-between changes.
            if (now!=1) People.OnBondTold(me,my,o,now==2);
            // The raven speaks only if it is free, the player has not hushed it and the Director
            // grants the shoulder voice. Director.Spoke then books the reading time.
            if (!Free(me,my) || RavenSkills.Hushed(me) || !Director.May(Director.Voice.Shoulder)) return;
            string line=Line(WhoOf(me,my),WhoOf(o,tm),tag);
            if (string.IsNullOrEmpty(line)) return;
            RavenSkills.SayFromShoulder(me,my,line);
            Director.Spoke(Director.Voice.Shoulder,RavenSpeech.ReadSeconds(line));
        }

        // The pair's score: my raven's view, averaged with the other's view of mine when
        // they publish one.
        internal static float PairScore(Player me, bool myMunin, Player o, bool theirMunin)
        {
            float s=Score(me,myMunin,o,theirMunin);
            float theirs;
            // Scores another client publishes are rounded to whole numbers. For example, mine at
            // 50 and theirs published as 30 give 40; if they publish nothing for my id, mine
            // stands alone.
            return TheirScore(o,theirMunin,RidOf(me,myMunin),out theirs) ? (s+theirs)*0.5f : s;
        }
        // Which of the other player's ravens on the shoulder my raven counts as a friend
        // (the fonder one, at FriendAt or above).
        internal static bool FriendOf(Player me, bool myMunin, Player o, out bool theirMunin)
        {
            theirMunin=false;
            // Starting best at FriendAt means only pairs at or above it count. With >=, on a tie
            // the munin raven (checked second) wins.
            float best=FriendAt; bool found=false;
            foreach (bool t in new[]{false,true})
            {
                // Only ravens that have a shoulder model on that player are considered.
                if (Shoulder.ModelOf(o,t)==null) continue; // only present ones
                float s=PairScore(me,myMunin,o,t);
                if (s>=best) { best=s; theirMunin=t; found=true; }
            }
            return found;
        }

        // A cross talk was played: each of my ravens in it logs it towards the other ravens
        // and the score moves by the kind of talk, once per TalkGap for the same pair.
        internal static void OnTalk(string kind, List<CrossTalk.Who> whos)
        {
            Player me=Player.m_localPlayer;
            if (me==null || whos==null) return;
            // The step depends on the talk kind. Any kind not listed (apart from "victim", handled
            // per speaker below) moves nothing but is still logged.
            float d=kind=="boss" ? BossGain : kind=="fire" ? FireGain : kind=="bfriend" ? FriendGain : kind=="benemy" ? -EnemyLoss : (kind=="intro" || kind=="greet" || kind=="pals") ? TalkGain : 0f;
            for (int i=0;i<whos.Count;i++)
            {
                // Each client updates only its own ravens' books, so a pair's two views are
                // updated separately on the two clients.
                if (whos[i].P!=me) continue; // only my own ravens' view - the others' clients do theirs
                for (int j=0;j<whos.Count;j++)
                {
                    if (whos[j].P==me || whos[j].P==null) continue;
                    float gain=d;
                    // For "victim" the step depends on position. If my raven is whos[0] it loses
                    // MockerLoss towards every other raven; otherwise it loses MockLoss.
                    if (kind=="victim") gain = i==0 ? -MockerLoss : -MockLoss;
                    // The throttle key holds kind, my raven and their raven's id, so different
                    // kinds between the same pair are counted separately.
                    string key=kind+"|"+whos[i].Munin+"|"+RidOf(whos[j].P,whos[j].Munin);
                    float at;
                    // A talk inside TalkGap is skipped entirely, neither logged nor scored.
                    if (TalkAt.TryGetValue(key,out at) && Time.time-at<TalkGap) continue;
                    // The table is emptied past 64 keys, which also lifts every pending throttle
                    // at once.
                    TalkAt[key]=Time.time; if (TalkAt.Count>64) TalkAt.Clear();
                    BondLog.Note(RavenSeat.On(me,whos[i].Munin),whos[j].P,whos[j].Munin,LogOf(kind,i,j));
                    if (gain!=0f) Change(me,whos[i].Munin,whos[j].P,whos[j].Munin,gain);
                }
            }
            // The quarrel effect plays whenever the kind is "benemy", even when every pair was
            // throttled.
            if (kind=="benemy") Squabble(whos);
        }
        // The log entry for a talk kind.
        static int LogOf(string kind, int me, int them)
        {
            // Codes passed to BondLog.Note. For "victim", my raven as whos[0] gives 10; otherwise
            // 9 if the other raven is whos[0], else 0.
            switch (kind)
            {
                case "fire": return 4;
                case "boss": return 3;
                case "bfriend": return 1;
                case "benemy": return 2;
                case "victim": return me==0 ? 10 : (them==0 ? 9 : 0);
            }
            return 0;
        }
        // Another player's raven mocked mine: both of mine lose on it.
        internal static void OnMocked(string who, bool munin)
        {
            // The mocker is found by player name. Each of my seated ravens then loses MockLoss
            // towards that player's raven on the given side.
            Player me=Player.m_localPlayer;
            Player o=Find(who);
            if (me==null || o==null) return;
            foreach (bool t in new[]{false,true}) if (RavenSeat.On(me,t)!=null) Change(me,t,o,munin,-MockLoss);
            People.OnMocked(o);
        }
        static Player Find(string name)
        {
            // Returns the first player with that exact name, or null.
            foreach (Player p in Player.GetAllPlayers()) if (p!=null && p.GetPlayerName()==name) return p;
            return null;
        }

        // Once a game day every stored score slides a little back towards its starting value.
        static void Drift(Player me)
        {
            // With no EnvMan the day reads as 0, so drift then runs at most once.
            int day=EnvMan.instance!=null ? EnvMan.instance.GetDay() : 0;
            // The day check is shared by both ravens. The per-book Day check below stops a second
            // drift on the same day if the item's tag already carries it.
            if (day==_driftDay) return;
            _driftDay=day;
            foreach (bool t in new[]{false,true})
            {
                ItemDrop.ItemData item=RavenSeat.On(me,t); if (item==null) continue;
                Book b=Read(item); if (b.Day==day) continue;
                // A book that has never been stamped (Day −1) only gets the day written, so a new
                // book does not drift on its first day.
                b=Copy(b); bool first=b.Day<0; b.Day=day;
                // Each score moves DayDrift of the way back to its start. For example, 60 with
                // start 20 becomes 60 + (20 − 60) × 0.15 = 54. An entry with no start drifts
                // towards 0.
                if (!first) foreach (string rid in new List<string>(b.Score.Keys)) { float base0; b.Start.TryGetValue(rid,out base0); b.Score[rid]=Mathf.Lerp(b.Score[rid],base0,DayDrift); }
                Write(item,b);
            }
        }
        // My ravens' ids on my zdo, and their scores for the ravens nearby for the others to read.
        static void Publish(Player me)
        {
            // The ids are written to my ZDO only when they differ, which avoids a ZDO write every
            // five seconds.
            ZDO z=NetFlag.Zdo(me,true);
            if (z==null) return;
            string h=RidOf(me,false), m=RidOf(me,true);
            if (z.GetString(RidH,"")!=h) z.Set(RidH,h);
            if (z.GetString(RidM,"")!=m) z.Set(RidM,m);
            // Builds "h:rid=score,rid=score|m:…", with one segment per seated raven of mine ("m:"
            // for munin). Each segment covers every raven id of players within 40 units, with
            // scores rounded to whole numbers. TheirScore on other clients reads this.
            var sb=new StringBuilder();
            foreach (bool my in new[]{false,true})
            {
                if (RavenSeat.On(me,my)==null) continue;
                if (sb.Length>0) sb.Append('|');
                sb.Append(my ? "m:" : "h:");
                bool first=true;
                foreach (Player o in Player.GetAllPlayers())
                {
                    if (o==null || o==me || Vector3.Distance(o.transform.position,me.transform.position)>40f) continue;
                    foreach (bool t in new[]{false,true})
                    {
                        string rid=RidOf(o,t);
                        if (rid.Length==0) continue;
                        if (!first) sb.Append(',');
                        sb.Append(rid).Append('=').Append(Mathf.RoundToInt(Score(me,my,o,t)).ToString(CultureInfo.InvariantCulture));
                        first=false;
                    }
                }
            }
            // Sent under channel 1 of NearCast. TheirScore reads the same channel.
            NearCast.Tell(me,1,sb.ToString());
        }
        static bool TheirScore(Player o, bool theirMunin, string myRid, out float score)
        {
            score=0f;
            // Reads what the other player published on channel 1 and returns false when nothing is
            // there or my id is unknown.
            string near=NearCast.Of(o,1); if (near.Length==0 || myRid.Length==0) return false;
            string code=theirMunin ? "m:" : "h:";
            foreach (string seg in near.Split('|'))
            {
                if (!seg.StartsWith(code,StringComparison.Ordinal)) continue;
                foreach (string pair in seg.Substring(2).Split(','))
                {
                    int e=pair.IndexOf('=');
                    // Returns on the first entry naming my id; the result is false only if its
                    // number fails to parse.
                    if (e>0 && pair.Substring(0,e)==myRid) return float.TryParse(pair.Substring(e+1),NumberStyles.Float,CultureInfo.InvariantCulture,out score);
                }
            }
            return false;
        }
        /// <summary>
        /// A visit in progress. From is the start time. Until is first the landing deadline and,
        /// after landing, the end of the stay. Saw collects what a long stay noticed, and Hp is the
        /// host's last health share, with −1 meaning not yet sampled.
        /// </summary>
        sealed class Stay { public bool Munin; public Player To; public bool ToMunin; public PerchView Spot; public float Until; public float From; public bool Landed; public bool Long; public bool Share; public readonly List<string> Saw=new List<string>(); public float Hp=-1f; }
        /// <summary>
        /// At most one visit exists at a time, for either raven.
        /// </summary>
        static Stay _visit;

        // Every 5 seconds: drift, publish, visits, tales and moments, then perhaps a talk
        // with a raven nearby.
        static readonly float[] VisitNext=new float[]{-1f,-1f}; // when each of my ravens feels like a visit next
        static float _tickAt;
        internal static void Tick(Player me)
        {
            // Runs its body at most every five seconds of game time.
            if (me==null || Time.time<_tickAt) return;
            _tickAt=Time.time+5f;
            Drift(me);
            Publish(me);
            Visit(me);
            Tell(me);
            Moments(me);
            // The steps above run even when bonds are off or the player is dead. Only new visits
            // and talks stop here.
            if (!Enabled || me.IsDead()) return;
            MaybeVisit(me);
            // No new talks while Victim is busy, or while the senses report a fight or sleep.
            if (Victim.Busy || (Senses.Ready && (Senses.Fight || Senses.Sleeping))) return;
            if (RavenSkills.Hushed(me) || !Director.May(Director.Voice.Fireside)) return;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o==null || o==me || o.IsDead()) continue;
                if (Shadow.Flagged(o)) continue;
                if (Vector3.Distance(o.transform.position,me.transform.position)>Near) continue;
                // Only the client that CrossTalk picks for this pair starts their talk, so the
                // pair's lines are not started twice.
                if (!CrossTalk.Decides(me,o)) continue; // one client tells the pair, so the lines match
                foreach (bool myM in new[]{false,true})
                {
                    if (!Free(me,myM)) continue;
                    foreach (bool theirM in new[]{false,true})
                    {
                        if (!CrossTalk.CanTalk(o,theirM)) continue;
                        string key=RidOf(me,myM)+"|"+RidOf(o,theirM);
                        // With both ids empty the key is only the separator, so that pair is
                        // skipped.
                        if (key.Length<3) continue;
                        float due;
                        // On the first sighting the pair's first regular talk is set one to three
                        // minutes out, and a reunion may play at once; a reunion ends this Tick.
                        if (!PairNext.TryGetValue(key,out due)) { if (PairNext.Count>64) PairNext.Clear(); PairNext[key]=Time.time+UnityEngine.Random.Range(60f,180f); if (Reunion(me,myM,o,theirM)) return; continue; }
                        if (Time.time<due) continue;
                        // The next time is set before the state and chance checks, so a pair that
                        // says nothing still waits a full interval.
                        PairNext[key]=Time.time+UnityEngine.Random.Range(PairMinutesMin,PairMinutesMax)*60f;
                        float s=PairScore(me,myM,o,theirM);
                        State bs=StateOf(s);
                        // Wary and Known pairs are skipped.
                        if (bs!=State.Pals && bs!=State.Close && bs!=State.Enemy) continue; // neither friends nor foes: nothing to say
                        if (UnityEngine.Random.value>MomentChance) continue;
                        // A moment that actually starts ends this Tick, so at most one plays at a
                        // time.
                        if ((bs==State.Enemy ? Quarrel(me,myM,o,theirM) : Friends(me,myM,o,theirM))) return; // one at a time
                    }
                }
            }
        }
        static bool Free(Player me, bool munin)
        {
            ItemDrop.ItemData item=RavenSeat.On(me,munin);
            // A raven is free when it is seated, active in Trust, not a stranger to this player,
            // not away, and able to talk.
            return item!=null && Trust.Active(item) && !Trust.Stranger(item,me) && !Trust.Away(item) && CrossTalk.CanTalk(me,munin);
        }
        static CrossTalk.Who WhoOf(Player p, bool munin)
        {
            // The level is read from Trust for my own ravens and from the shoulder for others,
            // with at least 1.
            return new CrossTalk.Who { P=p, Munin=munin, Level=Mathf.Max(1,p==Player.m_localPlayer ? Trust.LevelWorn(munin) : Shoulder.LevelOn(p,munin)) };
        }
        // A bond line spoken by s to t.
        static string Line(CrossTalk.Who s, CrossTalk.Who t, string tag, Dictionary<string,string> extra=null)
        {
            if (Plugin.Instance==null) return null;
            // The caller's extra map is copied and then overwritten by the fixed keys, so an extra
            // "name" or "raven" does not survive.
            var vars=extra!=null ? new Dictionary<string,string>(extra) : new Dictionary<string,string>();
            vars["name"]=s.P.GetPlayerName();
            vars["friend"]=t.P.GetPlayerName();
            vars["raven"]=Nicks.Name(t.P,t.Munin);
            vars["addr"]=Nicks.Call(t.P,t.Munin);
            vars["me"]=Nicks.Name(s.P,s.Munin);
            vars["kin"]=Plugin.RavenName(t.Munin);
            return Composer.ComposeCross(Plugin.Instance.PhraseDir,s.Munin,tag,s.Level,Grammar.Female(s.P),Grammar.Female(t.P),vars,Voice.CodeOn(s.P,s.Munin),false);
        }
        // When one of the two has been seen dirty, the talk may be about that: the dirtier
        // one becomes the one spoken to.
        static Dictionary<string,string> Dirty(ref CrossTalk.Who a, ref CrossTalk.Who b)
        {
            int dirtA, dirtB;
            int seenA=Bath.Seen(a.P,a.Munin,out dirtA), seenB=Bath.Seen(b.P,b.Munin,out dirtB);
            // Needs at least one of the two seen dirty twice or more, and then a DirtTalk chance.
            // Otherwise it returns null and the normal tags are used.
            if (Mathf.Max(seenA,seenB)<2 || UnityEngine.Random.value>DirtTalk) return null;
            // If a was seen more often the two swap places, so the caller's w1 and w2 change and
            // the other player's raven may become the one who opens. For example, with seenA 3 and
            // seenB 1, b becomes the old a and its dirt level names the word.
            if (seenA>seenB) { CrossTalk.Who t=a; a=b; b=t; dirtB=dirtA; }
            return new Dictionary<string,string>{{"dirt",Bath.DirtWord(dirtB)}};
        }
        static bool Reunion(Player me, bool my, Player o, bool tm)
        {
            // Only friends (Pals or Close) or enemies greet on a reunion.
            State s=StateOf(PairScore(me,my,o,tm));
            bool friend=s==State.Pals || s==State.Close;
            if (!friend && s!=State.Enemy) return false;
            BondLog.Rec rec=BondLog.Find(RavenSeat.On(me,my),RidOf(o,tm));
            int day=EnvMan.instance!=null ? EnvMan.instance.GetDay() : 0;
            // Needs a log record with a last meeting day, at least ReunionDays game days since
            // then, and a ReunionChance roll.
            if (rec==null || rec.Last<0 || day-rec.Last<ReunionDays || UnityEngine.Random.value>ReunionChance) return false;
            CrossTalk.Who w1=WhoOf(me,my), w2=WhoOf(o,tm);
            string base0=friend ? "bond_back_friend" : "bond_back_enemy";
            // Both the opening and the reply must exist, or nothing is played.
            string line1=Line(w1,w2,base0+"_open"), line2=line1!=null ? Line(w2,w1,base0+"_reply") : null;
            if (line2==null) return false;
            string kind=friend ? "bfriend" : "benemy";
            CrossTalk.Script(kind,new List<CrossTalk.Who>{w1,w2},new List<CrossTalk.Line>{ new CrossTalk.Line{Who=0,To=1,Text=line1}, new CrossTalk.Line{Who=1,To=0,Text=line2} });
            return true;
        }
        /// <summary>
        /// 2 means dead, 1 means under 30% health, 0 means otherwise.
        /// </summary>
        static int Plight(Player o) { return o.IsDead() ? 2 : (o.GetHealthPercentage()<0.3f ? 1 : 0); }
        static void Watch(Player me)
        {
            if (me.IsDead()) return;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o==null || o==me || Dummy.Is(o)) continue;
                // Players whose id is still 0 are skipped until it is set.
                if (o.GetPlayerID()==0) continue; // not synced yet
                if (Vector3.Distance(o.transform.position,me.transform.position)>WatchRange) continue;
                long id=o.GetPlayerID(); int now=Plight(o);
                Watched w;
                // The first sighting records the current state without speaking, so a player
                // already hurt when first seen gets no line.
                if (!WatchOf.TryGetValue(id,out w)) { if (WatchOf.Count>32) WatchOf.Clear(); WatchOf[id]=new Watched { State=now }; continue; } // first sight: no line
                int was=w.State; w.State=now;
                // Only a worsening (fine to hurt, fine to down, hurt to down) while the player's
                // gap has passed can lead to a line. Recovery just updates the state.
                if (now<=was || Time.time<w.Next || Shadow.Flagged(o)) continue;
                // The gap starts only when something was actually said, so a refused line can be
                // retried on the next worsening.
                if (Plight(me,o,now==2)) w.Next=Time.time+WatchGap;
            }
        }
        // A player got badly hurt or died: the raven with the strongest bond to one of theirs
        // speaks (friend or foe) - else People decides.
        static bool Plight(Player me, Player o, bool dead)
        {
            if (RavenSkills.Hushed(me) || !Director.May(Director.Voice.Event)) return false;
            // Picks the pair with the largest absolute score. Best starts at 0, so a pair at
            // exactly 0 is never picked. The munin raven is checked first, so on a tie it speaks.
            bool bestMunin=false, otherMunin=false; float best=0f; bool found=false;
            foreach (bool myM in new[]{true,false})
            {
                if (!Free(me,myM)) continue;
                foreach (bool theirM in new[]{false,true})
                {
                    if (RidOf(o,theirM)=="") continue;
                    float s=PairScore(me,myM,o,theirM);
                    if (Mathf.Abs(s)>Mathf.Abs(best)) { best=s; bestMunin=myM; otherMunin=theirM; found=true; }
                }
            }
            // With no free pair, or a Wary or Known bond, kind stays null and People decides
            // below.
            State best2 = found ? StateOf(best) : State.Known;
            string kind=null;
            if (best2==State.Pals || best2==State.Close) kind=dead ? "bond_friend_died" : "bond_friend_hurt";
            else if (best2==State.Enemy) kind=dead ? "bond_enemy_died" : "bond_enemy_hurt";
            if (kind!=null)
            {
                string line=Line(WhoOf(me,bestMunin),WhoOf(o,otherMunin),kind);
                if (string.IsNullOrEmpty(line)) return false;
                RavenSkills.SayFromShoulder(me,bestMunin,line);
                Director.Spoke(Director.Voice.Event,RavenSpeech.ReadSeconds(line));
                return true;
            }
            return People.OnPlight(me,o,dead);
        }

        // After a quarrel, sometimes my two ravens talk it over a little later.
        static void AfterQuarrel(bool my, Player o, bool tm)
        {
            // Rolled once per quarrel. A hit replaces any pending talk, which expires 120 seconds
            // after the quarrel.
            if (UnityEngine.Random.value>PairFoeChance) return;
            _foeTalk=new FoeTalk { Munin=my, Of=o, OfMunin=tm, At=Time.time+PairFoeAfter, Until=Time.time+120f };
        }
        static void TalkFoe(Player me)
        {
            FoeTalk f=_foeTalk; if (f==null || Time.time<f.At) return;
            // The talk is dropped if it has expired, the foe's player is gone, or either of my
            // ravens is not free.
            if (Time.time>f.Until || f.Of==null || !Free(me,f.Munin) || !Free(me,!f.Munin)) { _foeTalk=null; return; }
            // If the player has hushed the ravens, the Director refuses, or a fight is on, the
            // talk is pushed back five seconds without losing it.
            if (RavenSkills.Hushed(me) || !Director.May(Director.Voice.Fireside) || (Senses.Ready && Senses.Fight)) { f.At=Time.time+5f; return; }
            _foeTalk=null;
            CrossTalk.Who w1=WhoOf(me,f.Munin), w2=WhoOf(me,!f.Munin), of=WhoOf(f.Of,f.OfMunin);
            var v=new Dictionary<string,string>{{"raven",Nicks.Name(of.P,of.Munin)},{"friend",of.P.GetPlayerName()}};
            string a=PairLine(w1,"bond_pair_enemy_open",v);
            string b=a!=null ? PairLine(w2,"bond_pair_enemy_reply",v) : null;
            if (b==null) return;
            var lines=new List<TalkBubble.Line>{ new TalkBubble.Line{Munin=w1.Munin,Text=a}, new TalkBubble.Line{Munin=w2.Munin,Text=b} };
            // Played locally as bubbles, and sent on through RavenTalk so others see the same two
            // lines.
            TalkBubble.Play(me,lines,true); RavenTalk.Send(me,lines);
            // The Director is booked for both lines' pace plus two seconds.
            Director.Spoke(Director.Voice.Fireside,TalkBubble.Pace(a)+TalkBubble.Pace(b)+2f);
        }
        // At a gathering by the fire, a foe of my raven's among those there may get a word
        // a little later. The first of my ravens that has a foe there speaks.
        internal static void AtFire(Player me, List<CrossTalk.Who> there)
        {
            // The chance is rolled once per call. The first of my ravens in list order with any
            // enemy there wins, and only the first such enemy.
            if (!Enabled || there==null || UnityEngine.Random.value>FireFoeChance) return;
            foreach (var w in there)
            {
                if (w.P!=me) continue;
                foreach (var o in there)
                {
                    if (o.P==null || o.P==me) continue;
                    if (StateOf(PairScore(me,w.Munin,o.P,o.Munin))!=State.Enemy) continue;
                    _fireFoe=new FireFoe { A=w, B=o, At=Time.time+FireFoeAfter };
                    return;
                }
            }
        }
        static void TalkFire()
        {
            FireFoe f=_fireFoe; if (f==null || Time.time<f.At) return;
            _fireFoe=null;
            // Already cleared, so a gathering that has ended or a vanished pair just loses the
            // word.
            if (!Gathering.Active || f.A.P==null || f.B.P==null || f.B.P.IsDead()) return; // the gathering is over, or the pair is gone
            string l1=Line(f.A,f.B,"bond_fire_enemy_open"), l2=l1!=null ? Line(f.B,f.A,"bond_fire_enemy_reply") : null;
            if (l2==null) return;
            CrossTalk.Script("benemy",new List<CrossTalk.Who>{f.A,f.B},new List<CrossTalk.Line>{ new CrossTalk.Line{Who=0,To=1,Text=l1}, new CrossTalk.Line{Who=1,To=0,Text=l2} });
        }
        static void Moments(Player me)
        {
            TalkFoe(me);
            TalkFire();
            // Pending talks still play when bonds are off. Watching for hurt players does not.
            if (Enabled) Watch(me);
        }
        // A short exchange between two ravens of the same pack.
        internal static bool PackTalk(Player me, bool my, Player o, bool tm)
        {
            CrossTalk.Who w1=WhoOf(me,my), w2=WhoOf(o,tm);
            // Both lines are needed, otherwise the method returns false and nothing is scripted.
            string l1=Line(w1,w2,"bond_pack_open"), l2=l1!=null ? Line(w2,w1,"bond_pack_reply") : null;
            if (l2==null) return false;
            CrossTalk.Script("bfriend",new List<CrossTalk.Who>{w1,w2},new List<CrossTalk.Line>{ new CrossTalk.Line{Who=0,To=1,Text=l1}, new CrossTalk.Line{Who=1,To=0,Text=l2} });
            return true;
        }
        // A quarrel: feathers puff, the ravens on the shoulders bristle and caw.
        static void Squabble(List<CrossTalk.Who> whos)
        {
            foreach (var w in whos)
            {
                if (w.P==null) continue;
                GameObject model=Shoulder.ModelOf(w.P,w.Munin);
                // Without a shoulder model the puff appears 1.6 units above the player's origin.
                Vector3 pos = model!=null ? model.transform.position : w.P.transform.position+Vector3.up*1.6f;
                BeastLook.Puffs(Feathers.Feather(),pos,UnityEngine.ParticleSystemShapeType.Sphere,0.15f,10,0.08f,0.16f,1.6f,1.6f,1.2f,w.Munin ? new Color(0.25f,0.2f,0.2f) : new Color(0.15f,0.17f,0.22f));
                var body=model!=null ? model.GetComponent<ShoulderLife>() : null;
                if (body!=null) body.Act("Наїжачився",0f);
                // Only the local player reacts in person to the quarrel.
                if (ReferenceEquals(w.P,Player.m_localPlayer)) PlayerReact.Quarrel(w.P,w.Munin);
            }
            // The two who spoke caw loudest.
            if (whos.Count>0 && whos[0].P!=null) ScreamFx.Caw(whos[0].P,whos[0].Munin,whos[0].Munin ? 0.9f:1.3f,0.6f);
            if (whos.Count>1 && whos[1].P!=null) ScreamFx.Caw(whos[1].P,whos[1].Munin,whos[1].Munin ? 0.85f:1.25f,0.6f);
        }
        // The peer owning the player's ZDO (0 when none)
        static long PeerOf(Player o)
        {
            // A player without a valid network view gives 0.
            ZNetView v = o!=null ? o.GetComponent<ZNetView>() : null;
            if (v==null || !v.IsValid()) return 0L;
            return v.GetZDO().GetOwner();
        }
        // Asks the victim's client to let my raven steal from them; that client decides.
        static void AskSteal(Player victim, bool thiefMunin)
        {
            // The request goes to the client that owns the victim's ZDO. Nothing is sent if that
            // peer is unknown.
            long peer = PeerOf(victim);
            Player me = Player.m_localPlayer;
            if (peer==0 || me==null || ZRoutedRpc.instance==null) return;
            var pkg = new ZNetworkPkg();
            // Payload: my player name, then whether my munin raven is the thief.
            pkg.Write(me.GetPlayerName()); pkg.Write(thiefMunin);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer,StealRpc,pkg);
        }
        static readonly Dictionary<long,float> StealAt=new Dictionary<long,float>();
        static void OnAskSteal(long sender, ZNetworkPkg pkg)
        {
            // The name is read and dropped. The thief is found from the sender id instead.
            pkg.ReadString();
            bool thiefMunin=pkg.ReadBool();
            Player me=Player.m_localPlayer; Player o=BySender(sender);
            string thiefOwner = o!=null ? o.GetPlayerName() : null;
            // The thief's player must be within twice Near of the victim.
            if (me==null || o==null || Vector3.Distance(o.transform.position,me.transform.position)>Near*2f) return;
            // One steal per sender per 60 seconds. The time is recorded before the foe check, so
            // even a refused request starts the wait.
            float cd; if (StealAt.TryGetValue(sender,out cd) && Time.time-cd<60f) return;
            StealAt[sender]=Time.time; if (StealAt.Count>16) StealAt.Clear();
            // A foe here is any of my seated ravens scoring the thief's raven at or below half of
            // EnemyAt, which is −20 with the defaults.
            bool foe=false; foreach (bool munin in new[]{false,true}) if (RavenSeat.On(me,munin)!=null && Score(me,munin,o,thiefMunin)<=EnemyAt*0.5f) foe=true;
            if (foe) Robbed(me,thiefMunin,thiefOwner,sender); // only a raven that is a foe of one of mine gets away with it
        }
        // The victim loses the best food the thief's raven likes: a message, lower bonds,
        // one of the victim's ravens speaks, and the thief's client is told.
        static void Robbed(Player me, bool thiefMunin, string thiefOwner, long peer)
        {
            Trust.Food best=null;
            // Among the foods the thief's raven likes, the one the victim holds with the highest
            // Class wins, and on equal Class the higher Points wins. If none is held, nothing
            // happens.
            foreach (var f in Trust.Foods(thiefMunin)) if (Trust.Have(me,f.Prefab)>0) { if (best==null || f.Class>best.Class || (f.Class==best.Class && f.Points>best.Points)) best=f; }
            if (best==null) return;
            // Exactly one unit is removed.
            me.GetInventory().RemoveItem(Trust.FindName(me,best.Prefab),1,-1,false);
            string msg=Lang.F("{0} гравця {1} поцупив у тебе: {2}",Plugin.RavenName(thiefMunin),thiefOwner,best.Name);
            RavenMsg.Center(me,msg,1);
            me.Message(MessageHud.MessageType.TopLeft,msg,0,null,false); // without the raven's sprite: it didn't do it
            // The thief's player is found again by name. If not found, there are no bond losses,
            // log or spoken line, but the thief's client is still told below.
            var thiefPlayer=Find(thiefOwner);
            if (thiefPlayer!=null) People.OnStole(thiefPlayer);
            // Each of my seated ravens loses StealLoss towards the thief's raven and logs entry 8.
            if (thiefPlayer!=null) foreach (bool munin in new[]{false,true}) if (RavenSeat.On(me,munin)!=null) { Change(me,munin,thiefPlayer,thiefMunin,-StealLoss); BondLog.Note(RavenSeat.On(me,munin),thiefPlayer,thiefMunin,8); } // both of my ravens remember it
            {
                // Munin speaks if free and either the other raven is not free or a 60% roll
                // passes; otherwise the non-munin raven is chosen, and it must be free too.
                bool my = Free(me,true) && (!Free(me,false) || UnityEngine.Random.value<0.6f);
                if (thiefPlayer!=null && Free(me,my))
                {
                    var vars=new Dictionary<string,string>{{"food",best.Name}};
                    string line=Line(WhoOf(me,my),WhoOf(thiefPlayer,thiefMunin),"bond_robbed",vars);
                    if (line!=null) RavenSkills.SayFromShoulder(me,my,line);
                }
            }
            // The thief's client is told unless the peer is this very session.
            if (ZRoutedRpc.instance!=null && peer!=0 && peer!=ZDOMan.GetSessionID())
            {
                var ok=new ZNetworkPkg(); ok.Write(me.GetPlayerName()); ok.Write(thiefMunin); ok.Write(best.Name);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer,StolenRpc,ok);
            }
        }
        static Player BySender(long sender)
        {
            // Matches other players by the peer JointPlay reports for them.
            foreach (Player p in Player.GetAllPlayers()) if (p!=null && p!=Player.m_localPlayer && JointPlay.PeerOf(p)==sender) return p;
            return null;
        }
        static void OnStolen(long sender, ZNetworkPkg pkg)
        {
            // Read in the order Robbed wrote them: victim name, thief side, food name.
            string victim=pkg.ReadString(); bool my=pkg.ReadBool(); string food=pkg.ReadString();
            Player me=Player.m_localPlayer; Player o=BySender(sender);
            ItemDrop.ItemData item = me!=null ? RavenSeat.On(me,my) : null;
            // Ends when my raven on that side is not seated or the sender's player is not found.
            if (item==null || o==null) return; // not my raven
            // The thief raven's satiety rises by 8.
            Satiety.Change(item,8f);
            Nicks.OnTheft(me,my);
            // Entry 7 is logged towards each of the victim's ravens that has a published id.
            foreach (bool munin in new[]{false,true}) if (RidOf(o,munin).Length>0) BondLog.Note(item,o,munin,7);
            var vars=new Dictionary<string,string>{{"food",food}};
            // The boast always addresses the victim's non-munin raven.
            string line=Line(WhoOf(me,my),WhoOf(o,false),"bond_steal",vars);
            if (line!=null) RavenSkills.SayFromShoulder(me,my,line); // the thief boasts
        }

        // A visit to hand food to a hungry raven.
        internal static bool StartShare(Player me, bool my, Player o, bool tm)
        {
            // A share is a short visit flagged Share, so landing hands food over instead of
            // greeting.
            if (!StartVisit(me,my,o,tm,false)) return false;
            _visit.Share=true; return true;
        }
        static bool StartVisit(Player me, bool my, Player o, bool tm, bool longStay=false)
        {
            // Refused while any visit runs or Victim is busy.
            if (_visit!=null || Victim.Busy) return false;
            // SitOn.Go returns a reason when it cannot send the raven. Null together with a spot
            // means the flight started.
            PerchView spot; string why=SitOn.Go(me,my,o,false,-1,out spot);
            if (why!=null || spot==null) return false;
            // Until is first a 20-second deadline to land; Visit replaces it with the stay length
            // on landing.
            _visit=new Stay { Munin=my, To=o, ToMunin=tm, Spot=spot, From=Time.time, Until=Time.time+20f, Long=longStay };
            return true;
        }
        internal static bool Visiting { get { return _visit!=null; } }
        // Now and then a raven flies on its own to the fondest raven nearby for a long stay.
        static void MaybeVisit(Player me)
        {
            // No own visit while a visit or tale is pending, Victim is busy, or the senses report
            // fighting, sleeping, being underground or swimming.
            if (_visit!=null || _tale!=null || Victim.Busy || (Senses.Ready && (Senses.Fight || Senses.Sleeping || Senses.Underground || Senses.Swimming))) return;
            // Each raven on its own interval.
            foreach (bool my in new[]{false,true})
            {
                int i=my ? 1 : 0;
                // The first check only schedules, so a raven waits VisitEveryMin to VisitEveryMax
                // minutes before it first considers going.
                if (VisitNext[i]<0f) { VisitNext[i]=Time.time+UnityEngine.Random.Range(VisitEveryMin,VisitEveryMax)*60f; continue; }
                if (Time.time<VisitNext[i] || !Free(me,my)) continue;
                // The next check is scheduled before the OwnVisitChance roll, so a failed roll
                // also waits a full interval.
                VisitNext[i]=Time.time+UnityEngine.Random.Range(VisitEveryMin,VisitEveryMax)*60f;
                if (UnityEngine.Random.value>OwnVisitChance) continue;
                // Picks the fondest shoulder raven within VisitRange, at FriendAt or above.
                Player best=null; bool bestMunin=false; float bestS=FriendAt;
                foreach (Player o in Player.GetAllPlayers())
                {
                    if (o==null || o==me || o.IsDead() || Shadow.Flagged(o)) continue;
                    if (Vector3.Distance(o.transform.position,me.transform.position)>VisitRange) continue;
                    foreach (bool t in new[]{false,true})
                    {
                        if (Shoulder.ModelOf(o,t)==null) continue;
                        float s=PairScore(me,my,o,t);
                        if (s>=bestS) { bestS=s; best=o; bestMunin=t; }
                    }
                }
                // Once one raven leaves, the other is not considered this time.
                if (best!=null && StartVisit(me,my,best,bestMunin,true)) break; // at most one
            }
        }
        // While a long stay lasts: note what the host is doing.
        static void Watch(Stay s)
        {
            Player o=s.To; if (o==null) return;
            ZNetView view=o.GetComponent<ZNetView>();
            ZDO z=view!=null && view.IsValid() ? view.GetZDO() : null;
            // The host's right-hand item is read from the host's ZDO.
            if (z!=null && z.GetInt(ZDOVars.s_rightItem,0)==HammerHash) Saw(s,"build");
            if (BaseAI.HaveEnemyInRange(o,o.transform.position,10f)) Saw(s,"fight");
            if (o.InBed()) Saw(s,"sleep");
            float hp=o.GetHealthPercentage();
            // A drop of 0.15 or more in health share between two checks (about five seconds apart)
            // counts as hurt. For example, 0.8 falling to 0.6 counts, and 0.8 to 0.7 does not.
            if (s.Hp>=0f && s.Hp-hp>=0.15f) Saw(s,"hurt");
            s.Hp=hp;
        }
        // Each sight noted once.
        static void Saw(Stay s, string what) { if (!s.Saw.Contains(what)) s.Saw.Add(what); }
        // The visit in progress: landing, the stay, and the way home.
        static void Visit(Player me)
        {
            // Runs every Tick while a visit exists and decides between landing, staying and going
            // home.
            Stay s=_visit; if (s==null) return;
            ItemDrop.ItemData item=RavenSeat.On(me,s.Munin);
            // The visit ends if the item, spot or host is gone, or if the raven is still off the
            // spot more than six seconds after setting out.
            bool gone = item==null || s.Spot==null || !s.Spot.Valid || s.To==null || (!Perches.OnSpot(item) && Time.time-s.From>6f);
            if (!gone && !s.Landed && Perches.OnSpot(item) && s.Spot.Settled(0))
            {
                // On landing the stay length is ShareStay for a share, a random LongMin to LongMax
                // seconds for a long stay, and VisitSeconds otherwise. For example, with defaults
                // a short visit lasts 25 seconds.
                s.Landed=true; s.Until=Time.time+(s.Share ? ShareStay : (s.Long ? UnityEngine.Random.Range(LongMin,LongMax) : VisitSeconds));
                // A share hands food over and returns before the visit log and greeting.
                if (s.Share) { Shared(me,s); return; }
                BondLog.Note(item,s.To,s.ToMunin,11);
                // Half of long stays open with a greeting, if the player has not hushed the ravens
                // and the Director allows it.
                if (s.Long && UnityEngine.Random.value<0.5f && !RavenSkills.Hushed(me) && Director.May(Director.Voice.Fireside)) Hello(me,s);
            }
            if (!gone && s.Landed && s.Long) Watch(s);
            // The raven also leaves early before landing once the 20-second landing deadline set
            // by StartVisit passes.
            if (!gone && Time.time<s.Until && !(Senses.Ready && Senses.Fight)) return; // she stays until her time is up, or a fight calls her back
            _visit=null;
            // The raven is called back quietly whatever ended the visit.
            if (item!=null) Perches.CallQuiet(me,item,s.Munin);
            if (s.Share) return;
            // The tale gets the Saw list itself, is told BackLineAfter seconds later, and expires
            // after 90 seconds.
            if (!gone && s.Landed && s.Long && s.To!=null) { _tale=new Tale { Munin=s.Munin, Of=s.To, OfMunin=s.ToMunin, Saw=s.Saw, At=Time.time+BackLineAfter, Until=Time.time+90f }; return; } // a long stay: the tale comes later
            // Only a landed short visit with its host still present can lead to my two ravens'
            // follow-up talk, on a PairTalkChance roll.
            if (gone || !s.Landed || s.To==null || UnityEngine.Random.value>PairTalkChance) return; // after a short visit my two ravens may talk about it
            bool other=!s.Munin;
            if (!Free(me,other)) return;
            CrossTalk.Who who=WhoOf(me,s.Munin), cheeky=WhoOf(me,other), them=WhoOf(s.To,s.ToMunin);
            var v=new Dictionary<string,string>{{"raven",Nicks.Name(them.P,them.Munin)},{"friend",them.P.GetPlayerName()}};
            string line1=PairLine(who,"bond_pair_open",v), line2=line1!=null ? PairLine(cheeky,"bond_pair_reply",v) : null;
            if (line2==null) return;
            var lines=new List<TalkBubble.Line>{ new TalkBubble.Line{Munin=who.Munin,Text=line1}, new TalkBubble.Line{Munin=cheeky.Munin,Text=line2} };
            TalkBubble.Play(me,lines,true); RavenTalk.Send(me,lines);
            Director.Spoke(Director.Voice.Fireside,TalkBubble.Pace(line1)+TalkBubble.Pace(line2)+2f);
        }
        static void Shared(Player me, Stay s)
        {
            // If the host's raven is not hungry any more, the giver just sits out ShareStay.
            if (s.To==null || !Share.HungryOn(s.To,s.ToMunin)) return; // already fed: she just sits
            Share.Hand(me,s.Munin,s.To,s.ToMunin);
            // Only the giver's side gains here. The receiver's client updates its own book.
            Change(me,s.Munin,s.To,s.ToMunin,ShareGiverGain);
            BondLog.Note(RavenSeat.On(me,s.Munin),s.To,s.ToMunin,5);
            if (RavenSkills.Hushed(me) || !Director.May(Director.Voice.Fireside)) return;
            CrossTalk.Who who=WhoOf(me,s.Munin), them=WhoOf(s.To,s.ToMunin);
            string line1=Line(who,them,"bond_share_give"), line2=line1!=null ? Line(them,who,"bond_share_thanks") : null;
            if (line2==null) return;
            CrossTalk.Script("bfriend",new List<CrossTalk.Who>{who,them},new List<CrossTalk.Line>{ new CrossTalk.Line{Who=0,To=1,Text=line1}, new CrossTalk.Line{Who=1,To=0,Text=line2} });
        }
        static void Hello(Player me, Stay s)
        {
            CrossTalk.Who who=WhoOf(me,s.Munin), them=WhoOf(s.To,s.ToMunin);
            string line1=Line(who,them,"bond_visit_open"), line2=line1!=null ? Line(them,who,"bond_visit_reply") : null;
            if (line2==null) return;
            CrossTalk.Script("bfriend",new List<CrossTalk.Who>{who,them},new List<CrossTalk.Line>{ new CrossTalk.Line{Who=0,To=1,Text=line1}, new CrossTalk.Line{Who=1,To=0,Text=line2} });
        }
        // The greeting of a visit at a perch, logged and counted as a talk.
        internal static bool PerchVisit(Player me, bool my, Player o, bool tm, int level, out string l1, out string l2)
        {
            // The level for the other raven is taken from the caller, with at least 1.
            CrossTalk.Who who=WhoOf(me,my), them=new CrossTalk.Who { P=o, Munin=tm, Level=Mathf.Max(1,level) };
            l1=Line(who,them,"bond_visit_open");
            l2=l1!=null ? Line(them,who,"bond_visit_reply") : null;
            // The visit is logged and counted as a talk even when no lines come back. The return
            // value only says whether both lines exist.
            BondLog.Note(RavenSeat.On(me,my),o,tm,11);
            Change(me,my,o,tm,TalkGain);
            return l2!=null;
        }
        // The line told after a visit at a perch.
        internal static string PerchTale(Player me, bool my, Player o, bool tm)
        {
            if (o==null || Plugin.Instance==null) return null;
            var v=new Dictionary<string,string>();
            // The other raven's gossip fills variables with the "g_their_" prefix for the tale.
            Gossip.Fill(v,o,tm,"g_their_",Plugin.Instance.PhraseDir);
            return Line(WhoOf(me,my),WhoOf(o,tm),"bond_visit_back",v);
        }
        sealed class Tale { public bool Munin; public Player Of; public bool OfMunin; public List<string> Saw; public float At; public float Until; } // Saw: what she got to see with her friend

        // Back from a long stay: the raven tells what it saw there (or just that it was there).
        static void Tell(Player me)
        {
            Tale t=_tale; if (t==null || Time.time<t.At) return;
            // The tale is dropped if it has expired, the host's player is gone, or the raven is
            // not free.
            if (Time.time>t.Until || t.Of==null || !Free(me,t.Munin)) { _tale=null; return; }
            // Pushed back five seconds if the player has hushed the ravens or the Director
            // refuses, so a busy moment delays the tale rather than losing it.
            if (RavenSkills.Hushed(me) || !Director.May(Director.Voice.Shoulder)) { t.At=Time.time+5f; return; } // not now: try again later
            _tale=null;
            var v=new Dictionary<string,string>();
            if (Plugin.Instance!=null) Gossip.Fill(v,t.Of,t.OfMunin,"g_their_",Plugin.Instance.PhraseDir);
            CrossTalk.Who who=WhoOf(me,t.Munin), them=WhoOf(t.Of,t.OfMunin);
            string line=null;
            // With something seen, a 60% roll picks one sight at random and uses its own tag.
            // Otherwise, or if that tag yields nothing, the plain tag is used.
            if (t.Saw.Count>0 && UnityEngine.Random.value<0.6f)
            {
                line=Line(who,them,"bond_visit_back_"+t.Saw[UnityEngine.Random.Range(0,t.Saw.Count)],v); // one of the sights
            }
            if (line==null) line=Line(who,them,"bond_visit_back",v);
            if (line==null) return;
            RavenSkills.SayFromShoulder(me,t.Munin,line);
            Director.Spoke(Director.Voice.Shoulder,RavenSpeech.ReadSeconds(line));
        }

        // A line between my own two ravens about someone else.
        static string PairLine(CrossTalk.Who s, string tag, Dictionary<string,string> v)
        {
            if (Plugin.Instance==null) return null;
            var vars=new Dictionary<string,string>(v);
            vars["name"]=s.P.GetPlayerName();
            // The listener's gender argument is false because the line is between my own ravens
            // and names no listener.
            return Composer.ComposeCross(Plugin.Instance.PhraseDir,s.Munin,tag,s.Level,Grammar.Female(s.P),false,vars,Voice.CodeOn(s.P,s.Munin),false);
        }
        // Console command: list the bonds nearby, set a score, or start a moment.
        internal static string Cmd(Player me, string[] a)
        {
            // With no argument beyond the command, lists bonds. a[1] is a player name, a[2]
            // starting with "m" picks their munin raven, and a[3] sets a score; without a[3] it
            // forces a moment.
            if (me==null) return Lang.T("Нема гравця.");
            if (a.Length<2)
            {
                var sb=new System.Text.StringBuilder();
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p==null || p==me) continue;
                    foreach (bool omunin in new[]{false,true}) foreach (bool tm in new[]{false,true})
                    {
                        if (RavenSeat.On(me,omunin)==null || RidOf(p,tm).Length==0) continue;
                        float mine=Score(me,omunin,p,tm), total=PairScore(me,omunin,p,tm);
                        // Each row shows my raven's own score, then the pair score and its kind.
                        sb.Append(Plugin.RavenName(omunin)).Append(" → ").Append(p.GetPlayerName()).Append(' ').Append(Plugin.RavenName(tm)).Append(": ").Append(Mathf.RoundToInt(mine)).Append(" (разом ").Append(Mathf.RoundToInt(total)).Append(", ").Append(StateOf(total)).Append(")\n");
                    }
                }
                return sb.Length>0 ? sb.ToString().TrimEnd() : Lang.T("Поруч нема чужих воронів (або твої не на плечі).");
            }
            Player o=Find(a[1]);
            if (o==null) return Lang.F("Нема гравця «{0}» поруч.",a[1]);
            bool theirMunin=a.Length>2 && a[2].ToLowerInvariant().StartsWith("m");
            // My munin raven is used only when it is free and the other raven is not.
            bool myMunin = Free(me,true) && !Free(me,false);
            if (a.Length>3)
            {
                string s=a[3].ToLowerInvariant();
                // "friend" means 60 and "enemy" means −60. Any other word is read as a number, or
                // 0 if it does not parse.
                float v= s=="friend" ? 60f : s=="enemy" ? -60f : 0f;
                float parsed;
                if (s!="friend" && s!="enemy" && float.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out parsed)) v=parsed;
                // Each of my seated ravens is given the difference from its current score, passed
                // through Change.
                foreach (bool t in new[]{false,true}) if (RavenSeat.On(me,t)!=null) Change(me,t,o,theirMunin,v-Score(me,t,o,theirMunin));
                // All pairs count as first sightings again, so their talk times and reunions are
                // rolled anew.
                PairNext.Clear();
                return Lang.F("Твої ворони до {0}: {1}.",Plugin.RavenName(theirMunin),Mathf.RoundToInt(v));
            }
            State st=StateOf(PairScore(me,myMunin,o,theirMunin));
            // An Enemy bond forces a quarrel. Any other kind, even Wary or Known, forces a
            // friendly talk.
            bool started= st==State.Enemy ? Quarrel(me,myMunin,o,theirMunin) : Friends(me,myMunin,o,theirMunin);
            return started ? Lang.F("Момент: {0}.",st) : Lang.T("Не вийшло (фраз нема чи ворон зайнятий).");
        }
        static bool Friends(Player me, bool my, Player o, bool tm)
        {
            CrossTalk.Who w1=WhoOf(me,my), w2=WhoOf(o,tm);
            // Dirty may swap w1 and w2, so after this line either player's raven can open.
            Dictionary<string,string> extra=Dirty(ref w1,ref w2);
            string l1=Line(w1,w2,extra!=null ? "bond_dirt_friend" : "bond_friend_open",extra), l2=l1!=null ? Line(w2,w1,extra!=null ? "bond_dirt_friend_reply" : "bond_friend_reply",extra) : null;
            if (l2==null) return false;
            var lines=new List<CrossTalk.Line>{ new CrossTalk.Line{Who=0,To=1,Text=l1}, new CrossTalk.Line{Who=1,To=0,Text=l2} };
            // A closing third line comes only in a talk not about dirt, on a 50% roll.
            if (extra==null && UnityEngine.Random.value<0.5f) { string l3=Line(w1,w2,"bond_friend_close"); if (l3!=null) lines.Add(new CrossTalk.Line{Who=0,To=1,Text=l3}); }
            CrossTalk.Script("bfriend",new List<CrossTalk.Who>{w1,w2},lines);
            // Afterwards, on a VisitChance roll, my raven may fly over for a short visit.
            if (UnityEngine.Random.value<VisitChance) StartVisit(me,my,o,tm); // sometimes off to see them
            return true;
        }
        static bool Quarrel(Player me, bool my, Player o, bool tm)
        {
            CrossTalk.Who w1=WhoOf(me,my), w2=WhoOf(o,tm);
            Dictionary<string,string> extra=Dirty(ref w1,ref w2);
            string l1=Line(w1,w2,extra!=null ? "bond_dirt_enemy" : "bond_enemy_open",extra), l2=l1!=null ? Line(w2,w1,extra!=null ? "bond_dirt_enemy_reply" : "bond_enemy_reply",extra) : null;
            if (l2==null) return false;
            var lines=new List<CrossTalk.Line>{ new CrossTalk.Line{Who=0,To=1,Text=l1}, new CrossTalk.Line{Who=1,To=0,Text=l2} };
            // The opener may add a last word on a 60% roll.
            if (UnityEngine.Random.value<0.6f) { string l3=Line(w1,w2,"bond_enemy_last"); if (l3!=null) lines.Add(new CrossTalk.Line{Who=0,To=1,Text=l3}); } // one side wants the last word
            CrossTalk.Script("benemy",new List<CrossTalk.Who>{w1,w2},lines);
            AfterQuarrel(my,o,tm);
            // On a StealChance roll, half the time my raven asks to steal from them, and the
            // victim's client decides. Otherwise their raven robs me here and their client is
            // told.
            if (UnityEngine.Random.value<StealChance) { if (UnityEngine.Random.value<0.5f) AskSteal(o,my); else Robbed(me,tm,o.GetPlayerName(),PeerOf(o)); } // my raven steals from them, or theirs from me
            return true;
        }
        /// <summary>
        /// Clears the watch table and the pending foe and fire talks. Visits, tales and scores stay
        /// as they are.
        /// </summary>
        internal static void ResetMoments() { WatchOf.Clear(); _foeTalk=null; _fireFoe=null; }

        // Registers the steal RPCs.
        internal static void Register()
        {
            // Needs ZRoutedRpc.instance to exist. Both handlers take a package.
            ZRoutedRpc.instance.Register<ZNetworkPkg>(StealRpc,OnAskSteal);
            ZRoutedRpc.instance.Register<ZNetworkPkg>(StolenRpc,OnStolen);
        }

        // --- Persistence ---------------------------------------------------------
        internal static State StateOf(float s)
        {
            // With the defaults: −40 and below is Enemy, below −10 is Wary, below 40 is Known,
            // below 75 is Pals, and 75 and up is Close. For example, −10 is Known and 40 is Pals.
            if (s<=EnemyAt) return State.Enemy;
            if (s<-10f) return State.Wary;
            if (s<FriendAt) return State.Known;
            return s<75f ? State.Pals : State.Close;
        }
        static Book Read(ItemDrop.ItemData item)
        {
            string raw=null;
            // A missing item, missing data or missing key all read as an empty tag and so an empty
            // book.
            if (item!=null && item.m_customData!=null) item.m_customData.TryGetValue(ItemKey,out raw);
            raw=raw ?? "";
            Parsed hit;
            // A cache hit needs the same item and identical raw text. Any write by another path
            // makes the texts differ and forces a re-parse.
            if (item!=null && Books.TryGetValue(item,out hit) && hit.Raw==raw) return hit.B;
            Book b=Parse(raw);
            // The cache is emptied past 8 items rather than trimmed.
            if (item!=null) { if (Books.Count>8) Books.Clear(); Books[item]=new Parsed { Raw=raw, B=b }; }
            return b;
        }
        static Book Parse(string raw)
        {
            var b=new Book();
            if (String.IsNullOrEmpty(raw)) return b;
            string[] segs=raw.Split(';');
            int day;
            // A first field that is not a number leaves Day at −1, and the next Drift only stamps
            // the day.
            if (segs.Length>0 && Int32.TryParse(segs[0],NumberStyles.Integer,CultureInfo.InvariantCulture,out day)) b.Day=day;
            for (int i=1;i<segs.Length;i++)
            {
                int e=segs[i].IndexOf('=');
                // Entries without "=", or with it at the start, are skipped.
                if (e<=0) continue;
                string rid=segs[i].Substring(0,e);
                string[] f=segs[i].Substring(e+1).Split(':');
                float s;
                // An entry whose score does not parse is dropped. A missing or bad start becomes
                // 0.
                if (!Single.TryParse(f[0],NumberStyles.Float,CultureInfo.InvariantCulture,out s)) continue;
                b.Score[rid]=s;
                float base0;
                b.Start[rid]= f.Length>1 && Single.TryParse(f[1],NumberStyles.Float,CultureInfo.InvariantCulture,out base0) ? base0 : 0f;
            }
            return b;
        }
        static Book Copy(Book b)
        {
            // A deep copy, so changes never reach the cached Book.
            var c=new Book { Day=b.Day };
            foreach (var kv in b.Score) c.Score[kv.Key]=kv.Value;
            foreach (var kv in b.Start) c.Start[kv.Key]=kv.Value;
            return c;
        }
        static void Write(ItemDrop.ItemData item, Book b)
        {
            if (item==null) return;
            var sb=new StringBuilder(b.Day.ToString(CultureInfo.InvariantCulture));
            int n=0; foreach (var kv in b.Score)
            {
                // Only the first 60 entries in dictionary order are written, so any beyond that
                // are lost on this write.
                if (++n>60) break; // a sane cap on the tag
                float start; b.Start.TryGetValue(kv.Key,out start);
                // Values are rounded to whole numbers on write. For example, a drifted 54.4 is
                // stored as 54, and Read then re-parses the new text.
                sb.Append(';').Append(kv.Key).Append('=').Append(Mathf.RoundToInt(kv.Value).ToString(CultureInfo.InvariantCulture))
                  .Append(':').Append(Mathf.RoundToInt(start).ToString(CultureInfo.InvariantCulture));
            }
            item.m_customData[ItemKey]=sb.ToString();
        }
    }
}
