/*
 * Keeps a player's raven at a perch, either at home or on guard, across three roles: the owner's
 * client, the client that runs HolderTick for the perch, and every client that replays what
 * happens at a seat. Leave and Flying queue a Commit, and Tick pushes it forward until the perch's
 * seat holds the raven's packed data; then the item leaves the inventory and a packed Note is
 * written into the player's custom data. HolderTick keeps one cached item per seat in Seats, runs
 * Live every five seconds for feeding, hunting, growth, pair training, neglect and finds, and runs
 * Guard for strikes, writing changes back to the perch ZDO. Strikes and meals are published as
 * serial-stamped strings under the seat's "a" and "f" keys, which WatchBlow and WatchMeal replay,
 * while two routed RPCs tell an owner that a perch broke or raised an alarm. TakeBack, Takes and
 * Back rebuild the item from the seat's data, and the counters gathered in the tally become the
 * report shown on return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// All state is static, so there is one set of pending commits, takes and seat caches per game
    /// client, whichever player or perch they concern.
    /// </summary>
    internal static class Home
    {
        // ===== what the raven at a perch keeps in its item =====
        internal const string AtHome = "h";
        internal const string OnGuard = "g";
        /// <summary>
        /// Keys inside the raven item's custom data while it sits at a perch; Strip removes all of
        /// them except StoreKey when the raven comes back, so the guard store stays with the raven.
        /// </summary>
        internal const string StoreKey = "RavenWatch_guardStore";
        internal const string SinceKey = "RavenWatch_homeSince";
        /// <summary>
        /// Holds "lastTime|day|count" as written by Spar: the world second of the last pair
        /// training, the day it fell on and how many were done that day.
        /// </summary>
        internal const string PairKey = "RavenWatch_homePair";
        /// <summary>
        /// Day number of the last meal; Neglect measures missed days from it, and Live rewrites it
        /// with today whenever the raven counts as fed.
        /// </summary>
        internal const string FedDayKey = "RavenWatch_homeFed";
        internal const string FavDayKey = "RavenWatch_homeFav";
        internal const string NeglectKey = "RavenWatch_homeNeglect";
        internal const string HomeKey = "RavenWatch_home";
        internal const string SimKey = "RavenWatch_homeAt"; // double: last world second simulated
        internal const string LogKey = "RavenWatch_homeLog"; // counts joined by ',', then '/', then finds joined by ';'
        internal const string FindKey = "RavenWatch_homeFind"; // day of the last find
        internal const string HuntKey = "RavenWatch_homeHunt";
        /// <summary>
        /// Player custom data key for one note is this prefix plus the note's token; Notes finds
        /// every note by scanning for the prefix.
        /// </summary>
        const string NotePrefix = "RavenWatch_home_";
        /// <summary>
        /// Both RPCs are sent to every peer with the owner's player id inside, and only the client
        /// whose local player has that id acts on them.
        /// </summary>
        const string RpcGone = "RavenWatch_HomeGone";
        const string RpcAlarm = "RavenWatch_HomeAlarm";

        // the tally's columns: 0 kills, 1 strikes, 2 finds, 3 hunts, 4 feeder meals, 5 guard store spent,
        // 6 strength gained, 7 alarms, 8 guard store gained, 9 neglected days, 10 pair trainings
        const int Slots = 11;

        /// <summary>
        /// Base strike reach for each mode; Guard multiplies it by Habits.GuardMul, while Hover
        /// shows only the base value.
        /// </summary>
        internal static float HomeRadius = 12f;
        internal static float GuardRadius = 25f;
        /// <summary>
        /// Guard store spent per strike; Guard does nothing while Store is below the cost, so with
        /// 20 in store at home cost 15 one strike leaves 5 and the next waits for growth.
        /// </summary>
        internal static float HomeCost = 15f;
        internal static float GuardCost = 10f;
        /// <summary>
        /// Mode factors in Live's growth formula; both at 0.5 halve what the perch's PerDay rate
        /// would otherwise give.
        /// </summary>
        internal static float HomePace = 0.5f;
        internal static float GuardPace = 0.5f;
        /// <summary>
        /// StoreCap is Trust.Strength times this share, rounded; at strength 30 the store holds at
        /// most 15.
        /// </summary>
        internal static float StoreShare = 0.5f;
        internal static float SettleSeconds = 600f; // a newly seated raven does not strike for 10 minutes
        internal static float FightNear = 30f;    // a foe 30 m off is a fight
        internal static float AttackGap = 8f;     // no second swing sooner than this
        internal static float FeederReach = 8f;
        /// <summary>
        /// Live sets HuntKey to now plus this many world seconds; until then the raven counts as
        /// away and neither eats, spars nor strikes.
        /// </summary>
        internal static float HuntSeconds = 360f; // out and back
        /// <summary>
        /// Satiety restored by one hunt, drawn at random from this range each time.
        /// </summary>
        internal static float HuntFillMin = 10f, HuntFillMax = 15f;
        internal static float HungryPace = 0.5f;
        internal static float NeglectLoss = 5f;   // per day without ever being fed
        internal static float FavFindChance = 0.75f;
        /// <summary>
        /// Pair training needs this many game hours between sessions and at most PairPerDay
        /// sessions per game day.
        /// </summary>
        internal static float PairHours = 2f;
        internal static int PairPerDay = 4;
        internal static float AlarmGap = 300f;    // no more than one alarm from the same seat in 5 min
        internal static float AlarmFar = 60f;
        internal static float BackNear = 60f;
        /// <summary>
        /// Find picks a good find with the given chance, and then coins with FindCoinShare,
        /// otherwise one valuable.
        /// </summary>
        internal static int FindCoins = 50;
        internal static float FindGoodChance = 0.5f;
        internal static float FindCoinShare = 0.5f;
        /// <summary>
        /// Prefab names; Find appends ":1", while the Junk entries already carry "name:count" and
        /// ItemName shows the count as "×n".
        /// </summary>
        internal static readonly string[] Valuables = { "Amber", "AmberPearl", "Ruby", "SilverNecklace" };
        internal static readonly string[] Junk = { "Feathers:3", "Resin:2", "Flint:1", "Stone:3", "BoneFragments:2", "LeatherScraps:2", "Wood:3" };
        /// <summary>
        /// Seconds that Looked keeps treating the last hovered perch as looked at after the hover
        /// moves off it.
        /// </summary>
        internal static float HoverGrace = 0.3f;
        /// <summary>
        /// Longest wait in Commits before Send goes ahead even though the seat has not reported
        /// itself settled.
        /// </summary>
        internal static float SettleWait = 12f;
        /// <summary>
        /// World-clock gap, in Time.time seconds, that the owner must stay out of 10 m before Tick
        /// greets and reports again.
        /// </summary>
        internal static float AwayFor = 300f;
        /// <summary>
        /// Delays Guard sets before its next check: LookBusy when it could strike, LookQuiet when
        /// no foe is near, LookIdle when it cannot strike at all.
        /// </summary>
        internal static float LookBusy = 1f;
        internal static float LookQuiet = 3f;
        internal static float LookIdle = 5f;
        /// <summary>
        /// Seconds between ZDO writes of a dirty seat unless Soon or Guard asks for an earlier one.
        /// </summary>
        internal static float WriteEvery = 30f;
        internal static float PairNear = 10f;

        /// <summary>
        /// Raised whenever a note is added, removed or changes its Shape, so readers can rebuild
        /// only when it moves.
        /// </summary>
        internal static int Version;
        /// <summary>
        /// Key stamps HideMark with the unscaled time unless HideEaten already equals the current
        /// frame number.
        /// </summary>
        internal static float HideMark;
        internal static int HideEaten = -1;
        /// <summary>
        /// Last leavable perch passed to Hovered and when; the -10 start keeps the grace window
        /// closed until a perch has been hovered.
        /// </summary>
        static PerchView _lastPerch;
        static float _lastPerchAt = -10f;
        /// <summary>
        /// HideLeaked logs at most five times per session.
        /// </summary>
        static int _leakTold;
        /// <summary>
        /// Next Time.time at which Tick refreshes notes (every 5 s); _gonePass is the next backup
        /// pass (every 60 s).
        /// </summary>
        static float _noteAt;
        static float _gonePass;
        /// <summary>
        /// Frame and perch for which _near was last gathered, so seats of the same perch share one
        /// scan per frame.
        /// </summary>
        static PerchView _nearFor;
        static int _nearFrame = -1;
        /// <summary>
        /// Next time HolderTick drops destroyed perches from Seats.
        /// </summary>
        static float _prune;
        /// <summary>
        /// Leaves in progress; Flying removes any entry for the same raven first, so each raven has
        /// at most one.
        /// </summary>
        static readonly List<Commit> _commits = new List<Commit>(2);
        static readonly List<Take> _takes = new List<Take>(2);
        /// <summary>
        /// Token to the Time.time the owner was last within 10 m of that raven's perch.
        /// </summary>
        static readonly Dictionary<string, float> _nearAt = new Dictionary<string, float>();
        /// <summary>
        /// Token to the number of back-to-back note passes in which the seat could not be found.
        /// </summary>
        static readonly Dictionary<string, int> _missing = new Dictionary<string, int>();
        /// <summary>
        /// Parallel lists: hostiles and their squared distances, kept in ascending order by Near.
        /// </summary>
        static readonly List<Character> _near = new List<Character>(8);
        static readonly List<float> _nearD = new List<float>(8);
        /// <summary>
        /// Alarm map pins; OnAlarm removes the old ones before adding one, so at most one stays
        /// listed.
        /// </summary>
        static readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();
        /// <summary>
        /// Seat key strings per seat index, built once by Key and grown on demand.
        /// </summary>
        static string[] _kb = new string[0];
        static string[] _ka = new string[0];
        static string[] _kx = new string[0];
        static string[] _kf = new string[0];
        /// <summary>
        /// Per perch, one Seen per seat; SeenAt replaces the array when the perch's seat count
        /// changes, which discards the old state.
        /// </summary>
        static readonly Dictionary<PerchView, Seen[]> Seats = new Dictionary<PerchView, Seen[]>();
        /// <summary>
        /// Entries "token|day" so the missing-feeder log fires once per raven per game day.
        /// </summary>
        static readonly HashSet<string> _noFeederTold = new HashSet<string>();

        internal static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log("Home: " + s); }

        /// <summary>
        /// True for an item that carries HomeKey in its custom data, that is, raven data prepared
        /// by Send.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(HomeKey);
        }

        /// <summary>
        /// Removes the home-only keys from data in place; StoreKey is deliberately absent from the
        /// list.
        /// </summary>
        internal static void Strip(Dictionary<string, string> data)
        {
            if (data == null) return;
            foreach (string k in new[] { HomeKey, SimKey, LogKey, HuntKey, SinceKey, FedDayKey,
                FavDayKey, NeglectKey, FindKey, PairKey }) data.Remove(k);
        }

        internal static string ModeWord(string mode)
        {
            return mode == OnGuard ? Lang.T("на варті") : Lang.T("вдома");
        }

        // ===== the note, read at a distance =====
        static string World { get { return ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : ""; } }

        /// <summary>
        /// Invariant format with at most two decimals: 2.456 becomes "2.46" and 3 becomes "3".
        /// </summary>
        static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Failed or empty parses give zero, so a missing key reads as 0 in every numeric check
        /// built on PF or PD.
        /// </summary>
        static float PF(string s) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f; }
        static double PD(string s) { double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0; }

        // The player behind a sender: the local one by session, else any player whose character it owns.
        internal static long PidOf(long sender)
        {
            Player me = Player.m_localPlayer;
            // The local player is matched by session id first, then loaded players by the user
            // part of their ZDOID.
            if (me != null && sender == ZDOMan.GetSessionID()) return me.GetPlayerID();
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null && pl.GetZDOID().UserID == sender) return pl.GetPlayerID();
            if (ZNet.instance == null || ZDOMan.instance == null) return 0L;
            // For players not loaded here, the player list gives the character's ZDOID, and the
            // player id is read from that ZDO; 0 when nothing matches.
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_characterID.UserID != sender) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(info.m_characterID);
                return zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            }
            return 0L;
        }

        /// <summary>
        /// Sixteen fields joined by '|': flag, raven id, world, x, y, z, mode, perch name, state,
        /// floored strength, max, rounded satiety, level, tally, since and floored store. Pipes
        /// inside the perch name and tally become '/' so the split stays aligned.
        /// </summary>
        static string Pack(Note n)
        {
            return (n.Munin ? "1" : "0") + "|" + n.Rid + "|" + n.World + "|" + F(n.Pos.x) + "|" + F(n.Pos.y) + "|" + F(n.Pos.z)
                   + "|" + n.Mode + "|" + n.Perch.Replace("|", "/") + "|" + n.State + "|" + F(Mathf.Floor(n.Strength))
                   + "|" + F(n.Max) + "|" + F(Mathf.Round(n.Sat)) + "|" + n.Level + "|" + n.Log.Replace("|", "/")
                   + "|" + n.Since.ToString("R", CultureInfo.InvariantCulture) + "|" + F(Mathf.Floor(n.Store));
        }

        /// <summary>
        /// Fewer than nine fields gives null; shorter blobs still load, with the later stats left
        /// at their defaults, since fields 9-13, 14 and 15 are each read only when present.
        /// </summary>
        static Note Unpack(string token, string raw)
        {
            string[] a = (raw ?? "").Split('|');
            if (a.Length < 9) return null;
            Note n = new Note { Token = token, Munin = a[0] == "1", Rid = a[1], World = a[2], Mode = a[6], Perch = a[7], State = a[8] };
            n.Pos = new Vector3(PF(a[3]), PF(a[4]), PF(a[5]));
            if (a.Length > 13)
            {
                n.Strength = PF(a[9]);
                n.Max = PF(a[10]);
                n.Sat = PF(a[11]);
                // A level that fails to parse stays 0.
                int.TryParse(a[12], out n.Level);
                n.Log = a[13];
            }
            if (a.Length > 14) n.Since = PD(a[14]);
            if (a.Length > 15) n.Store = PF(a[15]);
            return n;
        }

        /// <summary>
        /// Collects every packed note of the player whose prefix matches, skipping unreadable ones.
        /// </summary>
        internal static List<Note> Notes(Player p)
        {
            List<Note> list = new List<Note>();
            if (p == null) return list;
            foreach (KeyValuePair<string, string> kv in p.m_customData)
            {
                if (!kv.Key.StartsWith(NotePrefix, StringComparison.Ordinal)) continue;
                Note n = Unpack(kv.Key.Substring(NotePrefix.Length), kv.Value);
                if (n != null) list.Add(n);
            }
            // Notes with Munin false come before those with Munin true.
            list.Sort((x, y) => x.Munin.CompareTo(y.Munin));
            return list;
        }

        /// <summary>
        /// Writes the packed note only when it differs from what is stored; Version moves only for
        /// a new note or a changed Shape, so Tick's five-second stat updates leave it alone.
        /// </summary>
        static void Save(Player p, Note n)
        {
            if (p == null || n == null) return;
            string blob = Pack(n);
            string old;
            if (p.m_customData.TryGetValue(NotePrefix + n.Token, out old) && old == blob) return;
            Note was = old != null ? Unpack(n.Token, old) : null;
            p.m_customData[NotePrefix + n.Token] = blob;
            if (was == null || Shape(was) != Shape(n)) Version++;
        }

        static void Drop(Player p, string token)
        {
            // Version moves only when a note was actually removed.
            if (p != null && p.m_customData.Remove(NotePrefix + token)) Version++;
        }

        // The persisted shape of a note: changes to it are what the menu rows depend on.
        static string Shape(Note n)
        {
            // The tally contributes only whether it is empty, so counts changing inside it do not
            // bump Version.
            return n.Munin + "|" + n.Mode + "|" + n.State + "|" + n.Level + "|" + n.World + "|" + n.Rid + "|" + (n.Log.Length > 0);
        }

        internal static Note NoteOf(Player p, string token)
        {
            string s;
            return p != null && p.m_customData.TryGetValue(NotePrefix + token, out s) ? Unpack(token, s) : null;
        }

        /// <summary>
        /// Also true for a raven still in a Commit, whose note Done has not written yet.
        /// </summary>
        internal static bool Noted(Player p, string token)
        {
            if (p == null || string.IsNullOrEmpty(token)) return false;
            foreach (Commit c in _commits) if (c.Token == token) return true; // in flight, not yet written
            return p.m_customData.ContainsKey(NotePrefix + token);
        }

        /// <summary>
        /// Adds the raven id of every note still at a perch, skipping those gone to Odin and those
        /// without an id.
        /// </summary>
        internal static void Ids(Player p, HashSet<string> here)
        {
            foreach (Note n in Notes(p))
                if (!n.Odin && n.Rid.Length > 0) here.Add(n.Rid);
        }

        /// <summary>
        /// Drops every note that carries this raven id.
        /// </summary>
        internal static void Forget(Player p, string rid)
        {
            foreach (Note n in Notes(p))
                if (n.Rid == rid) Drop(p, n.Token);
        }

        // ===== leaving a raven at a perch =====
        internal static bool LookingAtPerch(Player p)
        {
            return Looked(p) != null;
        }

        /// <summary>
        /// Only regular perches accept a raven: spots, nests and trees are excluded, as are invalid
        /// views.
        /// </summary>
        static bool Leavable(PerchView v)
        {
            return v != null && v.Valid && !v.IsSpot && !v.IsNest && !v.IsTree;
        }

        internal static void Hovered(PerchView v)
        {
            if (!Leavable(v)) return;
            _lastPerch = v;
            _lastPerchAt = Time.time;
        }

        /// <summary>
        /// A direct hover on a perch decides alone. Otherwise, if the hover is not on another
        /// hoverable or interactable object, the last perch still counts when seen under HoverGrace
        /// seconds ago and within 6 m; glancing 0.2 s onto bare ground keeps it, a chest does not.
        /// </summary>
        static PerchView Looked(Player p)
        {
            if (p == null) return null;
            GameObject hover = p.GetHoverObject();
            PerchView v = hover != null ? hover.GetComponentInParent<PerchView>() : null;
            if (v != null) return Leavable(v) ? v : null;
            bool other = hover != null && (hover.GetComponentInParent<Hoverable>() != null || hover.GetComponentInParent<Interactable>() != null);
            if (!other && Leavable(_lastPerch) && Time.time - _lastPerchAt < HoverGrace
                && Vector3.Distance(p.transform.position, _lastPerch.transform.position) < 6f)
                return _lastPerch;
            return null;
        }

        /// <summary>
        /// Diagnostic only: logs when the key reached the game within 1 s of hovering a perch, at
        /// most five times.
        /// </summary>
        internal static void HideLeaked(Player p, KeyboardShortcut k)
        {
            if (_leakTold >= 5 || p == null || _lastPerch == null || Time.time - _lastPerchAt > 1f) return;
            _leakTold++;
            GameObject hover = p.GetHoverObject();
            Log("R at a perch went to the game (weapons hide): key " + k + " held " + RavenKeys.Held(k.MainKey)
                + ", hover " + (hover != null ? hover.name : "none")
                + ", perch seen " + (Time.time - _lastPerchAt).ToString("0.00") + " s ago, "
                + Vector3.Distance(p.transform.position, _lastPerch.transform.position).ToString("0.0") + " m");
        }

        /// <summary>
        /// True whenever a leavable perch is looked at, even if Leave only shows a refusal, so the
        /// caller treats the key as used.
        /// </summary>
        internal static bool Key(Player p, bool munin)
        {
            PerchView v = Looked(p);
            if (v == null) return false;
            if (HideEaten != Time.frameCount) HideMark = Time.unscaledTime;
            Leave(p, v, munin);
            return true;
        }

        /// <summary>
        /// Decides what leaving means. A raven already at home here only gets a message. When
        /// WhyNot refuses but the raven item is perched on this very perch at its own seat, that
        /// seat is switched to home or guard through Flying. Otherwise the refusal, a fight nearby,
        /// a missing backup id or a full perch each stop it, and only then does Perches.Sit seat
        /// the raven.
        /// </summary>
        internal static void Leave(Player p, PerchView v, bool munin)
        {
            // The mode comes from the perch, not the player: a guard perch always gives OnGuard.
            string mode = v.IsGuard ? OnGuard : AtHome;
            int seat = v.SeatOf(p.GetPlayerID(), munin);
            Perches.Occupant o = seat >= 0 ? v.At(seat) : null;
            if (o != null && o.Home)
            {
                RavenMsg.Center(p, Lang.F("{0} і так тут {1}.", new object[] { Plugin.RavenName(munin), ModeWord(o.Mode) }), 1);
                return;
            }
            ItemDrop.ItemData item;
            string why = Perches.WhyNot(p, munin, out item);
            if (why != null && item != null && Perches.On(item) && Perches.MineOn(p, v, munin) == item && o != null)
            {
                string fight = Fighting(v, munin);
                if (fight != null)
                {
                    RavenMsg.Center(p, fight, 1);
                    return;
                }
                Flying(p, item, munin, v, seat, o.Token, mode);
                return;
            }
            if (why != null)
            {
                RavenMsg.Center(p, why, 1);
                return;
            }
            string busy = Fighting(v, munin);
            if (busy != null)
            {
                RavenMsg.Center(p, busy, 1);
                return;
            }
            // The backup id becomes the note's raven id and is written into the seat data by Send,
            // so a raven without one cannot be left.
            if (string.IsNullOrEmpty(Backup.Id(item)))
            {
                RavenMsg.Center(p, Lang.F("{0} ще не освоївся — зачекай хвилину.", new object[] { Plugin.RavenName(munin) }), 1);
                return;
            }
            int free = v.FreeSeat();
            if (free < 0)
            {
                RavenMsg.Center(p, Lang.T("На жердині нема вільного місця."), 1);
                return;
            }
            Perches.Sit(p, v, munin, free, mode);
        }

        /// <summary>
        /// Queues the switch and tells the player; the item stays on the player until Done, and
        /// Since starts the SettleWait clock.
        /// </summary>
        internal static void Flying(Player p, ItemDrop.ItemData item, bool munin, PerchView v, int seat, string token, string mode)
        {
            _commits.RemoveAll(c => c.Munin == munin);
            _commits.Add(new Commit { Item = item, Munin = munin, View = v, Seat = seat, Token = token, Mode = mode, Since = Time.time });
            p.Message(MessageHud.MessageType.TopLeft, mode == OnGuard
                    ? Lang.F("{0} летить на варту. Звідти він не повернеться, доки ти не прийдеш по нього.", new object[] { Plugin.RavenName(munin) })
                    : Lang.F("{0} летить додому, на жердину. Там і лишиться, доки не забереш.", new object[] { Plugin.RavenName(munin) }),
                0, RavenItem.Icon(munin), false);
        }

        /// <summary>
        /// Walks backwards so entries can be removed while looping. A commit is dropped when its
        /// perch or perching is gone, silently when its seat token changed; unsent commits Send
        /// once the seat settles or SettleWait passes; sent ones finish in Done when the seat shows
        /// the new mode and a non-empty data blob, and give up 6 s after sending.
        /// </summary>
        static void Commits(Player p)
        {
            for (int i = _commits.Count - 1; i >= 0; i--)
            {
                Commit c = _commits[i];
                if (c.View == null || !c.View.Valid || !Perches.On(c.Item) || RavenSeat.On(p, c.Munin) != c.Item)
                {
                    _commits.RemoveAt(i);
                    // The failure message is shown only for a commit already sent, since before
                    // that the player has not been told anything beyond the flight.
                    if (c.Sent > 0f)
                        RavenMsg.Center(p, Lang.F("{0} не лишився на жердині.", new object[] { Plugin.RavenName(c.Munin) }), 1);
                    continue;
                }
                Perches.Occupant o = c.View.At(c.Seat);
                if (o == null || o.Token != c.Token)
                {
                    _commits.RemoveAt(i);
                }
                else if (c.Sent < 0f)
                {
                    if (c.View.Settled(c.Seat) || Time.time - c.Since >= SettleWait) Send(p, c, o);
                }
                else if (o.Mode == c.Mode && c.View.Zdo.GetString(KeyB(c.Seat), "").Length > 0)
                {
                    _commits.RemoveAt(i);
                    Done(p, c);
                }
                else if (Time.time - c.Sent > 6f)
                {
                    _commits.RemoveAt(i);
                    RavenMsg.Center(p, Lang.F("Жердина не відповіла — {0} просто сидить на ній.", new object[] { Plugin.RavenName(c.Munin) }), 1);
                }
            }
        }

        /// <summary>
        /// Builds the seat's new record. The item's data is copied without its perch keys, stamped
        /// with mode, the current world time for both SimKey and SinceKey, and today as the fed day
        /// so neglect counts from the day of placing, and its old tally is cleared.
        /// </summary>
        static void Send(Player p, Commit c, Perches.Occupant o)
        {
            Perches.Charge(c.Item);
            Dictionary<string, string> data = new Dictionary<string, string>(c.Item.m_customData);
            foreach (string k in new[] { "RavenWatch_perch", "RavenWatch_perchAt", "RavenWatch_perchGot", "RavenWatch_perchMul", "RavenWatch_worn" })
                data.Remove(k);
            data[HomeKey] = c.Mode;
            data[SimKey] = WorldTime.Now.ToString("R", CultureInfo.InvariantCulture);
            data[SinceKey] = data[SimKey];
            data[FedDayKey] = (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0).ToString();
            data.Remove(LogKey);
            // The occupant record is padded or cut to 13 fields; field 8 defaults to "-1", and
            // fields 9-12 are overwritten with mode, backup id, voice timbre and character id.
            string[] was = o.Raw.Split('|');
            string[] parts = new string[13];
            for (int i = 0; i < 13; i++) parts[i] = i < was.Length ? was[i] : "";
            if (parts[8].Length == 0) parts[8] = "-1";
            parts[9] = c.Mode;
            parts[10] = Backup.Id(c.Item) ?? "";
            parts[11] = RavenVoice.KeptTimbre(c.Item).ToString();
            parts[12] = Norov.CharIdOf(c.Item);
            // Four lines joined by '\n': the occupant fields, the seat's outfit, the seat's "w"
            // value and the packed item data.
            c.View.Send(c.Seat, string.Join("|", parts) + "\n" + c.View.Outfit(c.Seat) + "\n"
                                + c.View.Zdo.GetString(Perches.SeatKey(c.Seat) + "w", "") + "\n" + Backup.Pack(data));
            // Marks the commit as sent and starts the 6-second wait in Commits.
            c.Sent = Time.time;
        }

        /// <summary>
        /// Finishes a leave after the perch holds the data: backs the item up before removing it,
        /// speaks the leave line at the seat, writes the note with the raven's current stats,
        /// strips the perch keys and takes the raven off the player.
        /// </summary>
        static void Done(Player p, Commit c)
        {
            ItemDrop.ItemData item = c.Item;
            Backup.Save(p, item);
            string line = Satiety.Say(p, c.Munin, c.Mode == OnGuard ? "guard_leave" : "home_leave", new string[0]);
            if (!string.IsNullOrEmpty(line)) c.View.SayHere(c.Seat, line);
            Note n = new Note
            {
                Token = c.Token, Rid = Backup.Id(item) ?? "", Munin = c.Munin, World = World, Mode = c.Mode,
                Pos = c.View.transform.position, Perch = c.View.Name, Since = WorldTime.Now
            };
            n.Strength = Power.Get(item);
            n.Max = Trust.Strength(item);
            n.Sat = Satiety.Value(item);
            n.Level = Trust.Level(item);
            Save(p, n);
            foreach (string k in new[] { "RavenWatch_perch", "RavenWatch_perchAt", "RavenWatch_perchGot", "RavenWatch_perchMul" })
                item.m_customData.Remove(k);
            RavenSeat.Forget(item, "forgotten: left at home on a perch");
            if (p.GetInventory().ContainsItem(item)) p.GetInventory().RemoveItem(item);
            RavenItem.ForgetWorn();
            RavenSkills.SyncSoon();
            RavenMsg.Center(p, c.Mode == OnGuard
                ? Lang.F("{0} на варті на «{1}».\nЗабрати його можна лише тут (E).", new object[] { Plugin.RavenName(c.Munin), c.View.Name })
                : Lang.F("{0} лишився вдома на «{1}».\nЗабрати його можна лише тут (E).", new object[] { Plugin.RavenName(c.Munin), c.View.Name }), 1);
        }

        // ===== taking a raven back =====
        static string NoRoom(Player p, bool munin)
        {
            if (RavenSeat.On(p, munin) == null && !RavenSeat.Waiting(p, munin)) return null;
            if (!p.GetInventory().HaveEmptySlot())
                return Lang.F("У сумці нема місця для {0}.", new object[] { Plugin.RavenNameGen(munin) });
            return null;
        }

        /// <summary>
        /// Only the owner of a home occupant can take it, and only once per token at a time. The
        /// seat's data blob must exist; it is kept in a Take with a 5-second deadline before the
        /// perch is asked to release the seat.
        /// </summary>
        internal static void TakeBack(Player p, PerchView v, int seat)
        {
            Perches.Occupant o = v != null ? v.At(seat) : null;
            if (p == null || o == null || !o.Home || o.Pid != p.GetPlayerID()) return;
            foreach (Take t in _takes) if (t.Token == o.Token) return;
            string full = NoRoom(p, o.Munin);
            if (full != null)
            {
                RavenMsg.Center(p, full, 1);
                return;
            }
            string blob = v.Zdo.GetString(KeyB(seat), "");
            if (blob.Length == 0)
            {
                RavenMsg.Center(p, Lang.T("Жердина ще не відповіла — спробуй за мить."), 1);
                return;
            }
            _takes.Add(new Take { View = v, Seat = seat, Token = o.Token, Blob = blob, Munin = o.Munin, Until = Time.time + 5f });
            v.Release(seat, o.Token);
        }

        /// <summary>
        /// While the seat still holds the token, the stored blob keeps being refreshed until the
        /// deadline, then the take fails with a message. A vanished perch drops the take silently;
        /// a released seat hands the latest blob to Back.
        /// </summary>
        static void Takes(Player p)
        {
            for (int i = _takes.Count - 1; i >= 0; i--)
            {
                Take t = _takes[i];
                Perches.Occupant o = t.View != null && t.View.Valid ? t.View.At(t.Seat) : null;
                if (o != null && o.Token == t.Token)
                {
                    if (Time.time < t.Until)
                    {
                        string blob = t.View.Zdo.GetString(KeyB(t.Seat), "");
                        if (blob.Length > 0) t.Blob = blob;
                    }
                    else
                    {
                        _takes.RemoveAt(i);
                        RavenMsg.Center(p, Lang.T("Жердина не відпустила ворона — спробуй ще раз."), 1);
                    }
                }
                else if (t.View == null || !t.View.Valid)
                {
                    _takes.RemoveAt(i);
                }
                else
                {
                    _takes.RemoveAt(i);
                    Back(p, t.Munin, t.Token, Backup.Unpack(t.Blob), Lang.F("{0} знову з тобою.", new object[] { Plugin.RavenName(t.Munin) }));
                }
            }
        }

        /// <summary>
        /// Default speech tag for an ordinary take.
        /// </summary>
        static void Back(Player p, bool munin, string token, Dictionary<string, string> data, string said)
        {
            Back(p, munin, token, data, said, "home_take");
        }

        /// <summary>
        /// Turns seat or backup data into a raven item again. Data from an older generation, or a
        /// raven already with the player under the same id, only drops the note. The mode, time
        /// away and tally are read before Strip removes them; the item is cloned from the raven
        /// prefab and placed on the shoulder, else in the bag, else dropped at the player's feet.
        /// </summary>
        static void Back(Player p, bool munin, string token, Dictionary<string, string> data, string said, string tag)
        {
            Note note = null;
            foreach (Note n in Notes(p)) if (n.Token == token) note = n;
            string id;
            data.TryGetValue("RavenWatch_id", out id);
            if (Backup.Stale(data) || Backup.With(p, id) != null)
            {
                Drop(p, token);
                Log(Plugin.RavenName(munin) + " taken from a perch is with you already ("
                    + (Backup.Stale(data) ? "an older generation" : "the same raven in the bag") + "): only its echo sat there");
                RavenMsg.Center(p, Lang.F("{0} уже з тобою.\nНа жердині сиділо лише його відлуння.", new object[] { Plugin.RavenName(munin) }), 1);
                return;
            }
            string log = data.ContainsKey(LogKey) ? data[LogKey] : "";
            string mode, since;
            bool guard = data.TryGetValue(HomeKey, out mode) && mode == OnGuard;
            // World seconds since the raven was placed, or 0 without SinceKey; Habits.FromPerch
            // receives it together with the guard flag.
            double away = data.TryGetValue(SinceKey, out since) ? WorldTime.Now - PD(since) : 0d;
            Strip(data);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(munin ? "RavenWatch_Munin" : "RavenWatch_Hugin") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                // Without the prefab nothing changes and the note stays in place.
                Log("no raven prefab: " + token + " kept in the note");
                return;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_equipped = false;
            item.m_customData = data;
            Habits.FromPerch(p, item, munin, guard, away);
            bool shoulderFree = RavenSeat.On(p, munin) == null;
            if (!shoulderFree || !RavenSeat.OntoShoulder(p, item))
            {
                if (!p.GetInventory().AddItem(item))
                {
                    ItemDrop.DropItem(item, 1, p.transform.position + Vector3.up, Quaternion.identity);
                    said += Lang.T("\nСумка повна — він сів поруч на землю.");
                }
            }
            // The note is dropped only after the item exists, then a fresh backup is saved for it.
            Drop(p, token);
            Backup.Save(p, item);
            RavenItem.ForgetWorn();
            RavenSkills.SyncSoon();
            // The tally gathered at the perch is appended to the message under the spoken line.
            string report = Report(log, munin, note != null ? note.Mode : AtHome);
            RavenMsg.Center(p, said + (report.Length > 0 ? "\n" + report : ""), 1);
            // The delayed spoken line is started only when the raven ended up on the shoulder.
            if (RavenSeat.On(p, munin) == item && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(SayLater(p, munin, tag));
        }

        /// <summary>
        /// Waits 3.5 s and speaks only if the player is still alive and the raven is still with
        /// them.
        /// </summary>
        static IEnumerator SayLater(Player p, bool munin, string tag)
        {
            yield return new WaitForSeconds(3.5f);
            if (p == null || p.IsDead() || RavenSeat.On(p, munin) == null) yield break;
            string line = Satiety.Say(p, munin, tag, new string[0]);
            if (!string.IsNullOrEmpty(line)) RavenSkills.SayFromShoulder(p, munin, line);
        }

        // ===== the owner's side: notes kept up to date =====
        internal static void Tick(Player p)
        {
            if (p == null || p.IsDead()) return;
            if (_commits.Count > 0) Commits(p);
            if (_takes.Count > 0) Takes(p);
            if (Perches.Ready) Guests.Tick(p);
            if (Time.time < _noteAt || !Perches.Ready) return;
            _noteAt = Time.time + 5f;
            bool backup = Time.time >= _gonePass;
            if (backup) _gonePass = Time.time + 60f;
            foreach (Note n in Notes(p))
            {
                if (n.Odin || !n.Here) continue;
                // The global key left by Broken catches a broken perch even when OnGone did not
                // bring the raven back here, since both OnGone and ToOdin clear it.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GoneKey(n.Token)))
                {
                    ToOdin(p, n, null);
                    continue;
                }
                PerchView v;
                int seat;
                if (!Find(n.Token, out v, out seat))
                {
                    Missing(p, n);
                    continue;
                }
                _missing.Remove(n.Token);
                // The note mirrors the seat's cached item, so strength, satiety, level, tally and
                // store in the menu follow the perch without visiting it.
                ItemDrop.ItemData item = Cache(v, seat);
                if (item == null) continue;
                n.Strength = Power.Get(item);
                n.Max = Trust.Strength(item);
                n.Sat = Satiety.Value(item);
                n.Level = Trust.Level(item);
                n.Log = Read(item, LogKey);
                n.Store = Store(item);
                Save(p, n);
                if (backup) Backup.SaveData(p, n.Rid, n.Munin, item.m_customData);
                // Example: the owner is away 6 minutes, past AwayFor's 300 s, then comes within 10
                // m: greet is true once, and staying near keeps refreshing the time so it does not
                // repeat.
                bool near = Vector3.Distance(p.transform.position, v.transform.position) < 10f;
                float seenAt;
                bool greet = near && (!_nearAt.TryGetValue(n.Token, out seenAt) || Time.time - seenAt > AwayFor);
                if (near) _nearAt[n.Token] = Time.time;
                if (greet) Greet(v, seat, item, n.Log);
                if (n.Log.Length > 0 && greet)
                {
                    string report = Report(n.Log, n.Munin, n.Mode);
                    if (report.Length > 0)
                        p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(n.Munin) + ": " + report, 0, RavenItem.Icon(n.Munin), false);
                    // After the report is shown, '#' and the token are sent to the seat.
                    v.Send(seat, "#" + n.Token);
                }
            }
        }

        /// <summary>
        /// One line per greeting, chosen in order: hungry when not fed, forgotten when tally column
        /// 9 (neglected days) is above zero, a report when any tally exists, else nothing.
        /// </summary>
        static void Greet(PerchView v, int seat, ItemDrop.ItemData item, string log)
        {
            Perches.Occupant o = v.At(seat);
            if (o == null || Plugin.Instance == null) return;
            string tag = !Fed(item) ? "home_hungry" : LogCount(log, 9) > 0 ? "home_forgotten" : log.Length > 0 ? "home_report" : null;
            if (tag == null) return;
            string line = Composer.ComposePerch(Plugin.Instance.PhraseDir, o.Munin, tag, o.Level, o.Name, o.Female, null, o.Voice);
            if (!string.IsNullOrEmpty(line)) v.SayHere(seat, line);
        }

        /// <summary>
        /// Reads one rounded count from the part before '/', giving 0 for an empty tally or a
        /// missing column.
        /// </summary>
        static int LogCount(string raw, int slot)
        {
            if (string.IsNullOrEmpty(raw)) return 0;
            int cut = raw.IndexOf('/');
            string[] cols = (cut >= 0 ? raw.Substring(0, cut) : raw).Split(',');
            if (slot >= cols.Length) return 0;
            return Mathf.RoundToInt(PF(cols[slot]));
        }

        /// <summary>
        /// Counts a miss only while the owner stands within 25 m and the area is loaded; elsewhere
        /// the count resets. After four misses in a row, about 20 s at the 5-second pace, and with
        /// room for the raven, it is rebuilt from its backup copy; without a copy the note is
        /// dropped.
        /// </summary>
        static void Missing(Player p, Note n)
        {
            if (Vector3.Distance(p.transform.position, n.Pos) > 25f || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(n.Pos))
            {
                _missing.Remove(n.Token);
                return;
            }
            int misses;
            _missing.TryGetValue(n.Token, out misses);
            _missing[n.Token] = ++misses;
            if (misses < 4 || NoRoom(p, n.Munin) != null) return;
            _missing.Remove(n.Token);
            ItemDrop.ItemData copy = Backup.FromCopy(p, n.Rid);
            if (copy == null)
            {
                Log("no copy for " + n.Rid + ": its note dropped");
                Drop(p, n.Token);
                return;
            }
            // Lists perches within 30 m of the note's spot for the log, to show what was there
            // when the seat was not found.
            int count = 0;
            string seen = "";
            foreach (PerchView v in PerchView.All)
            {
                if (v == null) continue;
                float dist = Vector3.Distance(v.transform.position, n.Pos);
                if (dist >= 30f) continue;
                count++;
                seen += " «" + v.Name + "» " + dist.ToString("0.0") + " m valid " + v.Valid + " seats " + v.Count + ";";
            }
            Log(Plugin.RavenName(n.Munin) + " not found on any perch where it lived («" + n.Perch + "», token " + n.Token
                + "): back from its copy; perches within 30 m: " + count + seen);
            Back(p, n.Munin, n.Token, copy.m_customData,
                Lang.F("Жердини, де жив {0}, тут уже нема.\nВін прилетів до тебе.", new object[] { Plugin.RavenName(n.Munin) }));
        }

        /// <summary>
        /// Returns the first valid perch and seat holding the token, scanning every known perch.
        /// </summary>
        static bool Find(string token, out PerchView view, out int seat)
        {
            view = null;
            seat = -1;
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.Valid) continue;
                for (int i = 0; i < v.Count; i++)
                {
                    Perches.Occupant o = v.At(i);
                    if (o != null && o.Token == token)
                    {
                        view = v;
                        seat = i;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lowercased so set, get and remove all use the same string for a token.
        /// </summary>
        static string GoneKey(string token)
        {
            return ("rw_hg_" + token).ToLowerInvariant();
        }

        /// <summary>
        /// Marks the note as gone to Odin, first saving the seat data as a backup when it was
        /// received, then tells RuneBook, clears the gone key and explains where the raven can be
        /// recovered.
        /// </summary>
        static void ToOdin(Player p, Note n, Dictionary<string, string> data)
        {
            if (data != null) Backup.SaveData(p, n.Rid, n.Munin, data);
            n.State = "odin";
            Save(p, n);
            RuneBook.Lost(p, n.Rid);
            if (ZoneSystem.instance != null) ZoneSystem.instance.RemoveGlobalKey(GoneKey(n.Token));
            RavenMsg.Center(p, Lang.F("Жердину «{0}», де {1} {2}, зламали.\nТебе не було поруч — {3} полетів до Одіна.\nПовернути його можна біля Жертовних каменів.",
                new object[] { n.Perch, Plugin.RavenName(n.Munin), n.Mode == OnGuard ? Lang.T("стояв на варті") : Lang.T("жив"), Plugin.RavenName(n.Munin) }), 1);
        }

        // ===== a broken perch =====
        internal static void Broken(PerchView v)
        {
            if (v == null || !v.Valid) return;
            for (int i = 0; i < v.Count; i++)
            {
                Perches.Occupant o = v.At(i);
                if (o == null || !o.Home) continue;
                string blob = v.Zdo.GetString(KeyB(i), "");
                if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(GoneKey(o.Token));
                if (ZRoutedRpc.instance == null) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(o.Pid);
                pkg.Write(o.Munin);
                pkg.Write(o.Token);
                pkg.Write(blob);
                pkg.Write(v.transform.position);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcGone, new object[] { pkg });
            }
        }

        /// <summary>
        /// A bird at a lost perch: when it belongs to the local living player within BackNear,
        /// Perches.NoteLeft receives it; otherwise, when puff is set, only the raven template's
        /// despawn effect plays.
        /// </summary>
        internal static void PerchLost(GameObject bird, long pid, bool munin, bool puff)
        {
            if (bird == null) return;
            Player me = Player.m_localPlayer;
            if (me != null && me.GetPlayerID() == pid && !me.IsDead()
                && Vector3.Distance(me.transform.position, bird.transform.position) < BackNear)
            {
                Perches.NoteLeft(pid, munin, bird.transform.position, bird.transform.rotation, null);
                return;
            }
            if (!puff) return;
            Raven template = Shoulder.Template(munin);
            if (template != null && template.m_despawnEffect != null)
                RavenFx.Own(template.m_despawnEffect, bird.transform.position, bird.transform.rotation, null, 0.6f, -1);
        }

        internal static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcGone, OnGone);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAlarm, OnAlarm);
        }

        /// <summary>
        /// All fields are read before any check. Only the owner with a live, non-Odin note reacts:
        /// with data, alive, within BackNear and with room, the raven comes back at once and the
        /// gone key is cleared; in every other case it goes to Odin.
        /// </summary>
        static void OnGone(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            long pid = pkg.ReadLong();
            bool munin = pkg.ReadBool();
            string token = pkg.ReadString();
            string blob = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            if (me == null || me.GetPlayerID() != pid) return;
            Note note = null;
            foreach (Note n in Notes(me)) if (n.Token == token) note = n;
            if (note == null || note.Odin) return;
            Dictionary<string, string> data = blob.Length > 0 ? Backup.Unpack(blob) : null;
            if (data != null && !me.IsDead() && Vector3.Distance(me.transform.position, at) < BackNear && NoRoom(me, munin) == null)
            {
                if (ZoneSystem.instance != null) ZoneSystem.instance.RemoveGlobalKey(GoneKey(token));
                Back(me, munin, token, data, Lang.F("Жердину зламали — {0} перелетів до тебе.", new object[] { Plugin.RavenName(munin) }), "home_broken");
                return;
            }
            ToOdin(me, note, data);
        }

        // ===== guarding =====
        internal static float Radius(string mode)
        {
            return mode == OnGuard ? GuardRadius : HomeRadius;
        }

        internal static float Cost(string mode)
        {
            return mode == OnGuard ? GuardCost : HomeCost;
        }

        /// <summary>
        /// A fight is an active random event within 96 m of the perch, or any hostile, aware
        /// character within FightNear; it returns the refusal text, or null when calm.
        /// </summary>
        internal static string Fighting(PerchView v, bool munin)
        {
            Vector3 at = v.transform.position;
            RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            bool fight = ev != null && Vector3.Distance(at, ev.m_pos) < 96f;
            if (!fight)
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (Hostile(c) && Angry(c) && Vector3.Distance(c.transform.position, at) < FightNear)
                    {
                        fight = true;
                        break;
                    }
                }
            }
            if (!fight) return null;
            return Lang.F("{0} не сяде — довкола бій.\nВорона лишають стерегти заздалегідь, а не посеред бою.", new object[] { Plugin.RavenName(munin) });
        }

        internal static bool Angry(Character c)
        {
            return !Strike.Unaware(c);
        }

        /// <summary>
        /// Excludes dead characters, players, tamed ones, the Players, PlayerSpawned, Dverger and
        /// AnimalsVeg factions, anything without base AI or being tamed, and anything without a
        /// valid net view.
        /// </summary>
        internal static bool Hostile(Character c)
        {
            if (c == null || c.IsDead() || c is Player || c.IsTamed()) return false;
            Character.Faction f = c.GetFaction();
            if (f == Character.Faction.Players || f == Character.Faction.PlayerSpawned
                || f == Character.Faction.Dverger || f == Character.Faction.AnimalsVeg) return false;
            if (c.GetBaseAI() == null || Strike.BeingTamed(c)) return false;
            ZNetView nview = c.GetComponent<ZNetView>();
            return nview != null && nview.IsValid();
        }

        // Hostiles around a perch, nearest first, gathered once per frame.
        static List<Character> Near(PerchView v)
        {
            if (_nearFor == v && _nearFrame == Time.frameCount) return _near;
            _nearFor = v;
            _nearFrame = Time.frameCount;
            _near.Clear();
            _nearD.Clear();
            Vector3 at = v.transform.position;
            float reach = GuardRadius * 1.3f + 3f;
            float reach2 = reach * reach;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                float d2 = (c.transform.position - at).sqrMagnitude;
                if (d2 > reach2 || !Hostile(c) || !Angry(c)) continue;
                int i = 0;
                while (i < _nearD.Count && _nearD[i] <= d2) i++;
                _near.Insert(i, c);
                _nearD.Insert(i, d2);
            }
            return _near;
        }

        /// <summary>
        /// Holder-side strike check for one seat. NextBlow starts at LookIdle and is shortened only
        /// once the raven is active, not hunting, settled, fed and has enough store. The target is
        /// the nearest hostile within the mode radius times GuardMul, measured from just above the
        /// seat, that Strike.SeenFromAny can see.
        /// </summary>
        static void Guard(PerchView v, int seat, Perches.Occupant o, ItemDrop.ItemData item, Seen s)
        {
            s.NextBlow = Time.time + LookIdle;
            if (!Trust.Active(item) || Hunting(v, seat) || Settling(item) > 0f || !Fed(item)) return;
            float cost = Cost(o.Mode);
            if (Store(item) < cost) return;
            s.NextBlow = Time.time + LookBusy;
            if (v.Busy(seat)) return;
            List<Character> near = Near(v);
            if (near.Count == 0)
            {
                s.NextBlow = Time.time + LookQuiet;
                return;
            }
            Vector3 eye = v.SeatT(seat).position + Vector3.up * 0.15f;
            float r = Radius(o.Mode) * Habits.GuardMul(item);
            float r2 = r * r;
            Character target = null;
            foreach (Character c in near)
            {
                if (c == null || c.IsDead()) continue;
                if ((c.transform.position - eye).sqrMagnitude <= r2 && Strike.SeenFromAny(eye, c))
                {
                    target = c;
                    break;
                }
            }
            if (target == null) return;
            // A strike costs store, satiety equal to cost × GiftShare, and tallies one strike plus
            // the store spent, then may raise an alarm.
            s.NextBlow = Time.time + AttackGap;
            SetStore(item, Store(item) - cost);
            Satiety.Change(item, -cost * Satiety.GiftShare);
            Tally(item, 1, 1f);
            Tally(item, 5, cost);
            Alarm(v, seat, o, target, item, s);
            // The serial makes each published strike string differ even at the same target, so
            // WatchBlow sees every new strike.
            s.Serial++;
            ZDOID id = target.GetZDOID();
            v.Zdo.Set(KeyA(seat), s.Serial + "|" + id.UserID + ":" + id.ID);
            s.Dirty = true;
            // WriteAt 0 makes HolderTick write the seat data on this same pass.
            s.WriteAt = 0f;
            // On a dedicated server the damage is applied here directly.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) Hit(v, seat, target);
        }

        /// <summary>
        /// Replays a strike published under the seat's "a" key once per change. A value first seen
        /// within 2 s of the perch's Born is taken as already past and not replayed. The bird's
        /// windup, keyed by serial × 7 + seat, delays the launch by 85% of it.
        /// </summary>
        internal static void WatchBlow(PerchView v, int seat)
        {
            string blow = v.Zdo.GetString(KeyA(seat), "");
            Seen s = SeenAt(v, seat);
            if (blow == s.Blow) return;
            bool first = s.Blow.Length == 0 && Time.time - v.Born < 2f;
            s.Blow = blow;
            if (first || blow.Length == 0) return;
            string[] parts = blow.Split('|');
            string[] id = parts.Length > 1 ? parts[1].Split(':') : new string[0];
            long user;
            uint num;
            if (id.Length < 2 || !long.TryParse(id[0], out user) || !uint.TryParse(id[1], out num)) return;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(new ZDOID(user, num)) : null;
            Character target = go != null ? go.GetComponent<Character>() : null;
            if (target == null) return;
            GameObject bird = v.BirdAt(seat);
            PerchLife life = bird != null ? bird.GetComponent<PerchLife>() : null;
            int serial;
            int.TryParse(parts[0], out serial);
            float windup = life != null ? life.Windup(serial * 7 + seat) : 0f;
            if (windup > 0.05f && Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(LaunchAfter(v, seat, target, windup * 0.85f));
                return;
            }
            // When HomeStrike.Launch returns false, the perch owner applies the damage itself.
            if (!HomeStrike.Launch(v, seat, target) && v.Owner) Hit(v, seat, target);
        }

        static IEnumerator LaunchAfter(PerchView v, int seat, Character c, float wait)
        {
            yield return new WaitForSeconds(wait);
            if (v == null || !v.Valid || c == null || c.IsDead()) yield break;
            if (!HomeStrike.Launch(v, seat, c) && v.Owner) Hit(v, seat, c);
        }

        /// <summary>
        /// Damage is applied only by the perch owner, from the seat's cached item. Strike.Blow
        /// gives the damage, a percent-chance crit doubles it, and bosses are capped at a share of
        /// their max health: Blow 30 with a crit is 60. Munin deals slash with more push and
        /// stagger; the other raven deals pierce.
        /// </summary>
        internal static void Hit(PerchView v, int seat, Character t)
        {
            if (v == null || !v.Owner || t == null || t.IsDead()) return;
            Perches.Occupant o = v.At(seat);
            ItemDrop.ItemData item = Cache(v, seat);
            if (o == null || item == null) return;
            bool munin = o.Munin;
            float dmg = Strike.Blow(munin, item);
            bool crit = UnityEngine.Random.value * 100f < Strike.CritChance(munin, item);
            if (crit) dmg *= 2f;
            if (t.IsBoss()) dmg = Mathf.Min(dmg, t.GetMaxHealth() * (munin ? Strike.BossCapMunin : Strike.BossCapHugin));
            HitData hit = new HitData();
            if (munin) hit.m_damage.m_slash = dmg;
            else hit.m_damage.m_pierce = dmg;
            hit.m_point = Body.Center(t);
            Vector3 dir = Body.Center(t) - v.SeatT(seat).position;
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : t.transform.forward;
            hit.m_pushForce = munin ? 12f : 4f;
            hit.m_staggerMultiplier = munin ? 1.2f : 0.4f;
            // The hit cannot be blocked or dodged, counts as ranged and names no skill.
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_ranged = true;
            hit.m_skill = Skills.SkillType.None;
            hit.m_skillRaiseAmount = -1f - dmg;
            t.Damage(hit);
            Strike.AddFlight(item);
            SeenAt(v, seat).Dirty = true;
            if (crit && DamageText.instance != null)
                DamageText.instance.ShowText(DamageText.TextType.Weak, hit.m_point + Vector3.up * 0.6f, Lang.T("КРИТ ×2"), false);
            // The kill is checked separately because death may come later than this hit.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(KillCheck(v, seat, t));
        }

        /// <summary>
        /// After 1.5 s, a target that is destroyed or dead counts as a kill in tally column 0.
        /// </summary>
        static IEnumerator KillCheck(PerchView v, int seat, Character t)
        {
            yield return new WaitForSeconds(1.5f);
            if (v == null || !v.Owner) yield break;
            if (t != null && !t.IsDead()) yield break;
            ItemDrop.ItemData item = Cache(v, seat);
            if (item == null) yield break;
            Tally(item, 0, 1f);
            SeenAt(v, seat).Dirty = true;
        }

        /// <summary>
        /// At most one alarm per seat every AlarmGap seconds. When the owner is loaded here and
        /// within AlarmFar, no alarm goes out and the gap is not started.
        /// </summary>
        static void Alarm(PerchView v, int seat, Perches.Occupant o, Character target, ItemDrop.ItemData item, Seen s)
        {
            if (Time.time < s.AlarmAt || ZRoutedRpc.instance == null) return;
            Player owner = PerchView.PlayerOf(o.Pid);
            if (owner != null && Vector3.Distance(owner.transform.position, v.transform.position) < AlarmFar) return;
            s.AlarmAt = Time.time + AlarmGap;
            Tally(item, 7, 1f);
            ZPackage pkg = new ZPackage();
            pkg.Write(o.Pid);
            pkg.Write(o.Munin);
            pkg.Write(v.transform.position);
            pkg.Write(target.m_name ?? "");
            pkg.Write(v.Name);
            pkg.Write(o.Token);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAlarm, new object[] { pkg });
        }

        static void OnAlarm(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            long pid = pkg.ReadLong();
            bool munin = pkg.ReadBool();
            Vector3 at = pkg.ReadVector3();
            string foe = pkg.ReadString();
            string perch = pkg.ReadString();
            // The token is read only when bytes remain, so a package without it still parses and
            // the level falls back to 1.
            string token = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
            if (me == null || me.GetPlayerID() != pid) return;
            string foeName = Localization.instance != null ? Lang.Game(foe) : foe;
            int level = 1;
            foreach (Note n in Notes(me))
                if (n.Token == token) level = Mathf.Max(1, n.Level);
            Dictionary<string, string> args = new Dictionary<string, string>();
            args["foe"] = foeName;
            string line = Plugin.Instance != null
                ? Composer.ComposePerch(Plugin.Instance.PhraseDir, munin, "home_alarm", level, me.GetPlayerName(), Grammar.Female(me), args, -1)
                : null;
            me.Message(MessageHud.MessageType.Center,
                (string.IsNullOrEmpty(line)
                    ? Lang.F("{0}: на хаті гості — {1}!", new object[] { Plugin.RavenName(munin), foeName })
                    : Plugin.RavenName(munin) + ": " + line)
                + Lang.F("\nВін б'ється біля «{0}».", new object[] { perch }), 0, null, false);
            // Replaces any earlier alarm pin with a shout pin at the perch, removed after 180 s.
            if (Minimap.instance == null) return;
            foreach (Minimap.PinData pin in _pins)
                if (pin != null) Minimap.instance.RemovePin(pin);
            _pins.Clear();
            _pins.Add(Minimap.instance.AddPin(at, Minimap.PinType.Shout, Plugin.RavenName(munin) + ": " + foeName, false, false, 0L, default(Splatform.PlatformUserID)));
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(PinOff(_pins[0]));
        }

        static IEnumerator PinOff(Minimap.PinData pin)
        {
            yield return new WaitForSeconds(180f);
            if (Minimap.instance != null && pin != null) Minimap.instance.RemovePin(pin);
            _pins.Remove(pin);
        }

        // ===== per-seat state, keyed by the perch =====
        static string Key(ref string[] keys, int i, string end)
        {
            if (i >= keys.Length)
            {
                string[] grown = new string[Mathf.Max(i + 1, 4)];
                Array.Copy(keys, grown, keys.Length);
                keys = grown;
            }
            return keys[i] ?? (keys[i] = Perches.SeatKey(i) + end);
        }

        /// <summary>
        /// Per-seat ZDO keys: "b" packed item data, "a" strike event, "x" hunt return time, "f"
        /// meal event.
        /// </summary>
        internal static string KeyB(int i) { return Key(ref _kb, i, "b"); }
        internal static string KeyA(int i) { return Key(ref _ka, i, "a"); }
        internal static string KeyX(int i) { return Key(ref _kx, i, "x"); }
        internal static string KeyF(int i) { return Key(ref _kf, i, "f"); }

        static Seen SeenAt(PerchView v, int seat)
        {
            Seen[] seats;
            if (!Seats.TryGetValue(v, out seats) || seats.Length != v.Count)
            {
                seats = new Seen[v.Count];
                Seats[v] = seats;
            }
            if (seats[seat] == null) seats[seat] = new Seen();
            return seats[seat];
        }

        /// <summary>
        /// Returns the holder's working copy of a home raven, or null for a bad seat, a non-home
        /// occupant or no data. The item is built from the packed data, with shared data from the
        /// raven prefab when one exists.
        /// </summary>
        internal static ItemDrop.ItemData Cache(PerchView v, int seat)
        {
            if (v == null || !v.Valid || seat < 0 || seat >= v.Count) return null;
            Perches.Occupant o = v.At(seat);
            if (o == null || !o.Home) return null;
            Seen s = SeenAt(v, seat);
            string raw = v.Zdo.GetString(KeyB(seat), "");
            if (raw.Length == 0) return null;
            // The cached item is rebuilt when another raven holds the seat, or when the perch's
            // blob differs and no unsaved local change is pending; while Dirty, the local copy wins
            // over whatever the ZDO holds, so edits made here are never overwritten before Write
            // sends them.
            if (s.Item == null || s.Token != o.Token || !object.ReferenceEquals(raw, s.Raw) && raw != s.Raw && !s.Dirty)
            {
                s.Token = o.Token;
                s.Dirty = false;
                s.Raw = raw;
                s.Item = new ItemDrop.ItemData { m_customData = Backup.Unpack(raw) };
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(o.Munin ? "RavenWatch_Munin" : "RavenWatch_Hugin") : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) s.Item.m_shared = drop.m_itemData.m_shared;
            }
            return s.Item;
        }

        /// <summary>
        /// Stores the new raw string in the cache first, so Cache sees its own write as current and
        /// does not rebuild.
        /// </summary>
        static void Write(PerchView v, int seat, Seen s)
        {
            string raw = Backup.Pack(s.Item.m_customData);
            s.Raw = raw;
            s.Dirty = false;
            s.WriteAt = Time.time + WriteEvery;
            v.Zdo.Set(KeyB(seat), raw);
        }

        /// <summary>
        /// Marks the seat dirty and moves the write to within 1 s, never later than an already
        /// earlier write time.
        /// </summary>
        static void Soon(Seen s)
        {
            s.Dirty = true;
            s.WriteAt = Mathf.Min(s.WriteAt, Time.time + 1f);
        }

        /// <summary>
        /// Empty string for a missing key or a null item.
        /// </summary>
        static string Read(ItemDrop.ItemData item, string key)
        {
            string v;
            return item != null && item.m_customData.TryGetValue(key, out v) ? v : "";
        }

        // ===== the perch holder's side: the ravens' life =====
        internal static void HolderTick(PerchView v)
        {
            if (Time.time > _prune)
            {
                _prune = Time.time + 30f;
                List<PerchView> dead = null;
                foreach (PerchView pv in Seats.Keys)
                {
                    // Unity's null comparison also matches destroyed perches, which is what makes
                    // them prunable here.
                    if (pv != null) continue;
                    if (dead == null) dead = new List<PerchView>();
                    dead.Add(pv);
                }
                if (dead != null)
                    foreach (PerchView pv in dead) Seats.Remove(pv);
            }
            for (int seat = 0; seat < v.Count; seat++)
            {
                Perches.Occupant o = v.At(seat);
                if (o == null || !o.Home) continue;
                ItemDrop.ItemData item = Cache(v, seat);
                if (item == null) continue;
                Seen s = SeenAt(v, seat);
                if (Time.time >= s.SimAt)
                {
                    s.SimAt = Time.time + 5f;
                    // Data from an older generation frees the seat and skips the seat's simulation
                    // on this pass.
                    if (Backup.Stale(item.m_customData))
                    {
                        v.ClearIf(seat, o.Token);
                        Log(Plugin.RavenName(o.Munin) + " at home was an echo (called back from its copy): its seat freed");
                        continue;
                    }
                    StaleRunes(v, seat, o, item, s);
                    Live(v, seat, o, item, s);
                }
                if (Time.time >= s.NextBlow) Guard(v, seat, o, item, s);
                if (s.Dirty && Time.time >= s.WriteAt) Write(v, seat, s);
            }
        }

        /// <summary>
        /// Runs only on the owner's client: when RuneBook shows a different rune code than the
        /// raven wears, the item's wear key and the seat's "w" key follow it.
        /// </summary>
        static void StaleRunes(PerchView v, int seat, Perches.Occupant o, ItemDrop.ItemData item, Seen s)
        {
            Player me = Player.m_localPlayer;
            if (me == null || o.Pid != me.GetPlayerID()) return;
            string worn = RavenWear.Code(item);
            string shown = RuneBook.ShownCode(item, o.Pid);
            if (shown == worn) return;
            if (shown.Length == 0) item.m_customData.Remove("RavenWatch_wear");
            else item.m_customData["RavenWatch_wear"] = shown;
            Soon(s);
            v.Zdo.Set(Perches.SeatKey(seat) + "w", shown);
            Log(Plugin.RavenName(o.Munin) + " at home took off a rune that hangs on another raven now");
        }

        static double Now { get { return WorldTime.Now; } }

        /// <summary>
        /// Advances one seat's life by the world time since SimKey. dt is capped at ten game days,
        /// and a missing or future stamp gives 0. The stamp and dirty flag are set before the
        /// Trust.Active check, so an inactive raven only moves its clock.
        /// </summary>
        static void Live(PerchView v, int seat, Perches.Occupant o, ItemDrop.ItemData item, Seen s)
        {
            double now = Now;
            double last = PD(Read(item, SimKey));
            if (last <= 0d || last > now) last = now;
            float daySeconds = Power.GameDaySeconds();
            float dt = (float)Math.Min(now - last, daySeconds * 10d);
            item.m_customData[SimKey] = now.ToString("R", CultureInfo.InvariantCulture);
            s.Dirty = true;
            if (!Trust.Active(item)) return;
            bool munin = o.Munin;

            double huntUntil = PD(Read(item, HuntKey));
            // A hunt whose return time has passed ends here: both copies of the time are cleared,
            // satiety rises by 10-15 and a hunt is tallied.
            if (huntUntil > 0d && huntUntil <= now)
            {
                item.m_customData.Remove(HuntKey);
                v.Zdo.Set(KeyX(seat), "");
                Satiety.Change(item, UnityEngine.Random.Range(HuntFillMin, HuntFillMax));
                Tally(item, 3, 1f);
            }
            bool away = huntUntil > now;
            if (Satiety.SyncNow(item) > 0f)
            {
                Satiety.Change(item, UnityEngine.Random.Range(HuntFillMin, HuntFillMax));
                Tally(item, 3, 1f);
            }

            Feeder.Meal shown = null;
            if (!away)
            {
                // Up to four meals while satiety is 40 or less: from 30, a meal of 8 gives 38, a
                // second gives 46 and stops the loop. Each meal marks fed day, favourite day and a
                // tally count.
                for (int meals = 0; Satiety.Value(item) <= 40f && meals < 4; meals++)
                {
                    Feeder.Meal meal = Feeder.Take(v.transform.position, munin, item);
                    if (meal == null) break;
                    if (shown == null) shown = meal;
                    Satiety.Change(item, meal.Fill);
                    int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
                    item.m_customData[FedDayKey] = day.ToString();
                    if (meal.Fav) item.m_customData[FavDayKey] = day.ToString();
                    Tally(item, 4, 1f);
                    Soon(s);
                }
            }
            if (shown != null)
            {
                ShowMeal(v, seat, shown, s);
            }
            else if (!away && v.BirdAt(seat) != null && !v.Busy(seat))
            {
                string junk;
                FeederView from = Feeder.TossJunk(v.transform.position, out junk);
                if (from != null)
                {
                    ShowMeal(v, seat, new Feeder.Meal { From = from }, s);
                    Dictionary<string, string> args = new Dictionary<string, string>();
                    args["item"] = junk;
                    v.Say(seat, "home_junk", args, 1f);
                    Log(Plugin.RavenName(o.Munin) + " of " + o.Name + " threw " + junk + " out of a feeder");
                }
            }

            // At 15 or less the raven hunts. When dt exceeds three hunt lengths (1080 s) the hunt
            // is counted as already done; otherwise it leaves for HuntSeconds and is away from now
            // on.
            if (!away && Satiety.Value(item) <= 15f)
            {
                if (dt > HuntSeconds * 3f)
                {
                    Satiety.Change(item, UnityEngine.Random.Range(HuntFillMin, HuntFillMax));
                    Tally(item, 3, 1f);
                }
                else
                {
                    string back = (now + HuntSeconds).ToString("R", CultureInfo.InvariantCulture);
                    item.m_customData[HuntKey] = back;
                    v.Zdo.Set(KeyX(seat), back);
                    away = true;
                    Soon(s);
                }
            }

            // Growth runs only above the lowest satiety zone. gain = PerDay / max(60, day length)
            // × mul × pace × mode pace × dt; with PerDay 20, a 1800 s day, mul 1, hungry pace 0.5,
            // home pace 0.5 and dt 5 this is about 0.014. Guard mode never lets mul drop below 1.
            if (!away && Satiety.Zone(item) > 1 && dt > 0f)
            {
                int zone = Satiety.Zone(item);
                float pace = zone == 3 ? Satiety.FedGainMul : zone == 2 ? HungryPace : 1f;
                float mul = o.Mode == OnGuard ? Mathf.Max(1f, v.Mul()) : v.Mul();
                float gain = v.PerDay / Mathf.Max(60f, daySeconds) * mul * pace * (o.Mode == OnGuard ? GuardPace : HomePace) * dt;
                float store = Store(item);
                // The guard store fills first, up to StoreCap; only what is left raises strength,
                // up to Trust.Strength.
                float toStore = Mathf.Min(gain, StoreCap(item) - store);
                if (toStore > 0f)
                {
                    SetStore(item, store + toStore);
                    Tally(item, 8, toStore);
                    gain -= toStore;
                }
                float power = Power.Get(item);
                float toPower = Mathf.Min(gain, Trust.Strength(item) - power);
                if (toPower > 0f)
                {
                    Power.SetValue(item, power + toPower);
                    Tally(item, 6, toPower);
                }
            }

            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            if (!away) Spar(v, seat, o, item, s, now, today);
            // A fed raven has today as its fed day before Neglect runs, so it never counts missed
            // days.
            if (Fed(item)) item.m_customData[FedDayKey] = today.ToString();
            Neglect(item, today);
            // Finds need the top satiety zone and the raven at home. The first day only records
            // the day; after that one find per day, more likely to be good on a day the favourite
            // food was eaten.
            if (away || Satiety.Zone(item) < 3) return;

            int foundDay;
            bool known = int.TryParse(Read(item, FindKey), out foundDay);
            if (known && foundDay >= today) return;
            if (!known)
            {
                item.m_customData[FindKey] = today.ToString();
                return;
            }
            string spec = Feeder.PutFind(v.transform.position, Find(Read(item, FavDayKey) == today.ToString() ? FavFindChance : FindGoodChance));
            if (spec != null)
            {
                item.m_customData[FindKey] = today.ToString();
                Tally(item, 2, 1f, spec);
                Soon(s);
                Log(Plugin.RavenName(o.Munin) + " of " + o.Name + " brought " + spec + " into a feeder (day " + today + ")");
                return;
            }
            // When no feeder took the find, the absence of a nearby feeder is logged once per
            // raven and day.
            if (_noFeederTold.Add(o.Token + "|" + today) && Feeder.Near(v.transform.position).Count == 0)
                Log(Plugin.RavenName(o.Munin) + " of " + o.Name + " has a find but no feeder within " + FeederReach + " m");
        }

        /// <summary>
        /// One pair training per call when fed, settled and with a partner. The count resets on a
        /// new day, caps at PairPerDay and needs PairHours game hours between sessions: with a 1800
        /// s day that is 1800 / 24 × 2 = 150 s.
        /// </summary>
        static void Spar(PerchView v, int seat, Perches.Occupant o, ItemDrop.ItemData item, Seen s, double now, int today)
        {
            if (!Fed(item) || Settling(item) > 0f || !Partner(v, o)) return;
            string[] a = Read(item, PairKey).Split('|');
            double last = a.Length > 0 ? PD(a[0]) : 0d;
            int day = -1;
            int count = 0;
            if (a.Length > 2)
            {
                int.TryParse(a[1], out day);
                int.TryParse(a[2], out count);
            }
            if (day != today) count = 0;
            if (count >= PairPerDay || last > 0d && now - last < Power.GameDaySeconds() / 24f * PairHours) return;
            item.m_customData[PairKey] = now.ToString("R", CultureInfo.InvariantCulture) + "|" + today + "|" + (count + 1);
            Strike.AddFlight(item);
            Tally(item, 10, 1f);
            Soon(s);
            v.Say(seat, "home_pair", null, 0.35f);
        }

        // The other raven of the same owner, fed and at home nearby.
        static bool Partner(PerchView v, Perches.Occupant o)
        {
            foreach (PerchView pv in PerchView.All)
            {
                // Any perch within PairNear counts, including this same perch.
                if (pv == null || !pv.Valid || Vector3.Distance(pv.transform.position, v.transform.position) > PairNear) continue;
                for (int i = 0; i < pv.Count; i++)
                {
                    Perches.Occupant other = pv.At(i);
                    if (other == null || !other.Home || other.Pid != o.Pid || other.Munin == o.Munin || Hunting(pv, i)) continue;
                    ItemDrop.ItemData item = Cache(pv, i);
                    if (item != null && Fed(item)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reserves a feeder spot for the eating time plus slack and publishes
        /// "serial|user:id|spot" under the seat's "f" key for WatchMeal.
        /// </summary>
        static void ShowMeal(PerchView v, int seat, Feeder.Meal meal, Seen s)
        {
            if (meal.From == null || meal.From.Spots == 0 || v.Busy(seat) || v.BirdAt(seat) == null) return;
            int spot = meal.From.TakeSpot(HomeMeal.EatSeconds + HomeMeal.GiveUp + 4f);
            ZNetView nview = meal.From.GetComponent<ZNetView>();
            if (spot < 0 || nview == null || !nview.IsValid()) return;
            ZDOID id = nview.GetZDO().m_uid;
            s.Serial++;
            v.Zdo.Set(KeyF(seat), s.Serial + "|" + id.UserID + ":" + id.ID + "|" + spot);
        }

        /// <summary>
        /// Replays a published meal once per change, with the same first-read rule as WatchBlow;
        /// malformed values are ignored.
        /// </summary>
        internal static void WatchMeal(PerchView v, int seat)
        {
            string meal = v.Zdo.GetString(KeyF(seat), "");
            Seen s = SeenAt(v, seat);
            if (object.ReferenceEquals(meal, s.Meal) || meal == s.Meal) return;
            bool first = s.Meal.Length == 0 && Time.time - v.Born < 2f;
            s.Meal = meal;
            if (first || meal.Length == 0) return;
            string[] parts = meal.Split('|');
            string[] id = parts.Length > 2 ? parts[1].Split(':') : new string[0];
            long user;
            uint num;
            int spot;
            if (id.Length < 2 || !long.TryParse(id[0], out user) || !uint.TryParse(id[1], out num) || !int.TryParse(parts[2], out spot)) return;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(new ZDOID(user, num)) : null;
            FeederView feeder = go != null ? go.GetComponent<FeederView>() : null;
            if (feeder != null) HomeMeal.Launch(v, seat, feeder, spot);
        }

        /// <summary>
        /// Runs at most once per game day. A missing fed day is set to today; otherwise missed =
        /// today − fedDay − 1, so fed on day 10 and checked on day 13 gives 2 missed days, a trust
        /// loss of 10, and one more in tally column 9. Losses cap at three days' worth.
        /// </summary>
        static void Neglect(ItemDrop.ItemData item, int today)
        {
            int checkedDay;
            if (int.TryParse(Read(item, NeglectKey), out checkedDay) && checkedDay >= today) return;
            item.m_customData[NeglectKey] = today.ToString();
            int fedDay;
            if (!int.TryParse(Read(item, FedDayKey), out fedDay))
            {
                item.m_customData[FedDayKey] = today.ToString();
                return;
            }
            int missed = today - fedDay - 1;
            if (missed <= 0) return;
            Trust.Melt(item, NeglectLoss * Mathf.Min(missed, 3));
            Tally(item, 9, 1f);
        }

        /// <summary>
        /// With good 0.5 and coin share 0.5: 25% coins, 25% one valuable, 50% junk.
        /// </summary>
        static string Find(float good)
        {
            if (UnityEngine.Random.value < good)
            {
                if (UnityEngine.Random.value < FindCoinShare) return "Coins:" + FindCoins;
                return Valuables[UnityEngine.Random.Range(0, Valuables.Length)] + ":1";
            }
            return Junk[UnityEngine.Random.Range(0, Junk.Length)];
        }

        /// <summary>
        /// Rewrites the whole row: all columns as numbers, then '/', then the finds. Adding one
        /// strike to an empty tally gives "0,1,0,0,0,0,0,0,0,0,0/". Only the last six finds are
        /// kept.
        /// </summary>
        static void Tally(ItemDrop.ItemData item, int slot, float by, string find = null)
        {
            string raw = Read(item, LogKey);
            int cut = raw.IndexOf('/');
            string[] cols = (cut >= 0 ? raw.Substring(0, cut) : raw).Split(',');
            float[] counts = new float[Slots];
            for (int i = 0; i < Slots && i < cols.Length; i++) counts[i] = PF(cols[i]);
            counts[slot] += by;
            string finds = cut >= 0 ? raw.Substring(cut + 1) : "";
            if (find != null)
            {
                List<string> list = new List<string>(finds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                list.Add(find);
                while (list.Count > 6) list.RemoveAt(0);
                finds = string.Join(";", list.ToArray());
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Slots; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(F(counts[i]));
            }
            item.m_customData[LogKey] = sb + "/" + finds;
        }

        internal static string Report(string raw, bool munin, string mode)
        {
            List<string> parts = ReportParts(raw);
            if (parts.Count <= 0) return "";
            return Lang.T("поки тебе не було — ") + string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Builds the report's phrases from the rounded counts in a fixed order that is not the
        /// column order; kills appear only inside the strike phrase, and zero counts are skipped.
        /// </summary>
        internal static List<string> ReportParts(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return new List<string>();
            int cut = raw.IndexOf('/');
            string[] cols = (cut >= 0 ? raw.Substring(0, cut) : raw).Split(',');
            int[] c = new int[Slots];
            for (int i = 0; i < Slots && i < cols.Length; i++) c[i] = Mathf.RoundToInt(PF(cols[i]));
            List<string> parts = new List<string>();
            if (c[1] > 0)
                parts.Add(Lang.F("ударів: {0}{1}", new object[] { c[1], c[0] > 0 ? Lang.F(", убив {0}", new object[] { c[0] }) : "" }));
            if (c[5] > 0) parts.Add(Lang.F("запасу на бій: {0}", new object[] { c[5] }));
            if (c[8] > 0) parts.Add(Lang.F("запас варти: +{0}", new object[] { c[8] }));
            if (c[6] > 0) parts.Add(Lang.F("набрався сили: +{0}", new object[] { c[6] }));
            if (c[4] > 0) parts.Add(Lang.F("їв із годівниці: {0}", new object[] { c[4] }));
            if (c[3] > 0) parts.Add(Lang.F("полював сам: {0}", new object[] { c[3] }));
            string finds = cut >= 0 ? raw.Substring(cut + 1) : "";
            if (finds.Length > 0)
            {
                List<string> names = new List<string>();
                foreach (string spec in finds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) names.Add(ItemName(spec));
                parts.Add(Lang.F("знахідки в годівниці: {0}", new object[] { string.Join(", ", names.ToArray()) }));
            }
            if (c[7] > 0) parts.Add(Lang.F("кликав тебе на поміч: {0}", new object[] { c[7] }));
            if (c[9] > 0) parts.Add(Lang.F("сумував без годівниці днів: {0} (довіра тане)", new object[] { c[9] }));
            if (c[10] > 0) parts.Add(Lang.F("тренувався в парі: {0}", new object[] { c[10] }));
            return parts;
        }

        /// <summary>
        /// "Resin:2" gives the localized item name with "×2"; an unknown prefab shows its raw name,
        /// and a count of 1 adds nothing.
        /// </summary>
        internal static string ItemName(string spec)
        {
            string[] a = spec.Split(':');
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(a[0]) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string name = drop != null
                ? (Localization.instance != null ? Lang.Game(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name)
                : a[0];
            if (a.Length <= 1 || a[1] == "1") return name;
            return name + " ×" + a[1];
        }

        /// <summary>
        /// Reads the seat's published hunt return time, re-parsing only when a different string
        /// instance arrives, and is true while that time is still ahead of world time.
        /// </summary>
        internal static bool Hunting(PerchView v, int seat)
        {
            if (v == null || !v.Valid || seat < 0 || seat >= v.Count) return false;
            string raw = v.Zdo.GetString(KeyX(seat), "");
            if (raw.Length == 0) return false;
            Seen s = SeenAt(v, seat);
            if (!object.ReferenceEquals(raw, s.HuntRaw))
            {
                s.HuntRaw = raw;
                s.HuntUntil = PD(raw);
            }
            return s.HuntUntil > Now;
        }

        /// <summary>
        /// Reads the store clamped to 0 through StoreCap, so a lower strength also lowers the
        /// usable store.
        /// </summary>
        internal static float Store(ItemDrop.ItemData item)
        {
            return Mathf.Clamp(PF(Read(item, StoreKey)), 0f, StoreCap(item));
        }

        internal static float StoreCap(ItemDrop.ItemData item)
        {
            return Mathf.Round(Trust.Strength(item) * StoreShare);
        }

        static void SetStore(ItemDrop.ItemData item, float v)
        {
            item.m_customData[StoreKey] = F(Mathf.Clamp(v, 0f, StoreCap(item)));
        }

        /// <summary>
        /// Seconds of settling left, from SinceKey: placed 400 s ago gives 200 s, shown by Hover as
        /// 4 min. No stamp means no settling.
        /// </summary>
        internal static float Settling(ItemDrop.ItemData item)
        {
            double since = PD(Read(item, SinceKey));
            return since > 0d ? Mathf.Max(0f, (float)(SettleSeconds - (Now - since))) : 0f;
        }

        /// <summary>
        /// Above 40 satiety, the same line at which Live stops taking meals.
        /// </summary>
        internal static bool Fed(ItemDrop.ItemData item)
        {
            return Satiety.Value(item) > 40f;
        }

        // The owner has heard the report: the tally starts afresh.
        internal static void Ack(PerchView v, int seat, string token, long sender)
        {
            Perches.Occupant o = v.At(seat);
            if (o == null || o.Token != token || !o.Home || PidOf(sender) != o.Pid) return;
            ItemDrop.ItemData item = Cache(v, seat);
            if (item == null || !item.m_customData.Remove(LogKey)) return;
            Seen s = SeenAt(v, seat);
            s.Dirty = true;
            s.WriteAt = 0f;
        }

        /// <summary>
        /// Display rows for ravens on perches within FeederReach of a point; the local player's
        /// ravens are inserted at the front, and only the first four rows are kept.
        /// </summary>
        internal static List<Eater> EatersAt(Vector3 at)
        {
            List<Eater> list = new List<Eater>(4);
            Player me = Player.m_localPlayer;
            long myId = me != null ? me.GetPlayerID() : 0L;
            float reach2 = FeederReach * FeederReach;
            foreach (PerchView v in PerchView.All)
            {
                if (v == null || !v.Valid) continue;
                if ((v.transform.position - at).sqrMagnitude > reach2) continue;
                for (int i = 0; i < v.Count; i++)
                {
                    Perches.Occupant o = v.At(i);
                    ItemDrop.ItemData item = o != null && o.Home ? Cache(v, i) : null;
                    if (item == null) continue;
                    Eater e = new Eater { Munin = o.Munin };
                    Nicks.Nick nick = Nicks.Current(item);
                    e.Name = (nick != null ? nick.Name : Plugin.RavenName(o.Munin)) + (o.Pid != myId && o.Name.Length > 0 ? " · " + o.Name : "");
                    float settling = Settling(item);
                    e.State = Hunting(v, i) ? Lang.T("полює")
                        : settling > 0f ? Lang.F("обживається {0} хв", new object[] { Mathf.CeilToInt(settling / 60f) })
                        : ModeWord(o.Mode);
                    e.Sat = Satiety.Value(item);
                    e.Zone = Satiety.Zone(item);
                    e.ZoneWord = Satiety.ZoneWord(item);
                    e.Fed = Fed(item);
                    e.Store = Store(item);
                    e.StoreMax = StoreCap(item);
                    e.Strength = Power.Get(item);
                    e.Max = Trust.Strength(item);
                    e.Fav = Satiety.FavKnown(item) ? ItemName(Satiety.FavOf(item)) : "";
                    if (o.Pid == myId) list.Insert(0, e);
                    else list.Add(e);
                }
            }
            if (list.Count > 4) list.RemoveRange(4, list.Count - 4);
            return list;
        }

        /// <summary>
        /// Hover text for a seat; the owner also sees satiety and the strike cost and base radius
        /// of the mode.
        /// </summary>
        internal static string Hover(PerchView v, int seat, Perches.Occupant o, bool mine)
        {
            ItemDrop.ItemData item = Cache(v, seat);
            string text = Hunting(v, seat) ? Lang.T("полює") : ModeWord(o.Mode);
            if (item == null) return text;
            float settling = Settling(item);
            if (settling > 0f)
                text = text + " · " + Lang.F("обживається ще {0} хв", new object[] { Mathf.CeilToInt(settling / 60f) });
            if (!Fed(item)) text = text + " · " + Lang.T("голодний — не вилітає");
            text = text + " · " + Lang.F("запас варти {0}/{1}", new object[] { Mathf.FloorToInt(Store(item)), Mathf.RoundToInt(StoreCap(item)) })
                   + " · " + Lang.F("сила {0}/{1}", new object[] { Mathf.FloorToInt(Power.Get(item)), Mathf.RoundToInt(Trust.Strength(item)) });
            if (!mine) return text;
            return text + " · " + Lang.F("ситість {0} ({1})", new object[] { Mathf.RoundToInt(Satiety.Value(item)), Satiety.ZoneWord(item) })
                   + " · " + Lang.F("удар −{0} запасу, до {1} м", new object[] { Mathf.RoundToInt(Cost(o.Mode)), Mathf.RoundToInt(Radius(o.Mode)) });
        }

        // ===== data =====
        internal sealed class Note
        {
            internal bool Munin;
            internal Vector3 Pos;
            internal float Strength;
            internal float Max;
            internal float Sat;
            internal float Store;
            internal int Level;
            internal double Since;
            internal string Token = "";
            internal string Rid = "";
            internal string World = "";
            internal string Mode = "h";
            internal string Perch = "";
            internal string State = "";
            internal string Log = "";

            /// <summary>
            /// A note in this state is skipped by Tick and Ids.
            /// </summary>
            internal bool Odin { get { return State == "odin"; } }
            internal bool Here { get { return World.Length == 0 || World == Home.World; } }
        }

        /// <summary>
        /// One leave in progress; Sent stays -1 until Send runs.
        /// </summary>
        sealed class Commit
        {
            internal ItemDrop.ItemData Item;
            internal bool Munin;
            internal PerchView View;
            internal int Seat;
            internal string Token;
            internal string Mode;
            internal float Since;
            internal float Sent = -1f;
        }

        /// <summary>
        /// One take-back in progress, with the latest seat data blob and its deadline.
        /// </summary>
        sealed class Take
        {
            internal PerchView View;
            internal int Seat;
            internal string Token;
            internal string Blob;
            internal bool Munin;
            internal float Until;
        }

        /// <summary>
        /// Holder-side and replay state for one seat. Raw and Dirty decide when Cache rebuilds,
        /// Blow and Meal hold the last replayed event strings, and the timers pace simulation,
        /// strikes, alarms and writes.
        /// </summary>
        sealed class Seen
        {
            internal string Raw;
            internal string HuntRaw;
            internal string Token;
            internal double HuntUntil;
            internal ItemDrop.ItemData Item;
            internal bool Dirty;
            internal float WriteAt;
            internal float SimAt;
            internal float NextBlow;
            internal float AlarmAt;
            internal string Blow = "";
            internal string Meal = "";
            /// <summary>
            /// Starts at a random value from 1 to 16777215 and grows with every strike or meal
            /// published.
            /// </summary>
            internal int Serial = UnityEngine.Random.Range(1, 16777216);
        }

        /// <summary>
        /// One row of the feeder display built by EatersAt.
        /// </summary>
        internal sealed class Eater
        {
            internal bool Munin;
            internal bool Fed;
            internal float Sat;
            internal float Store;
            internal float StoreMax;
            internal float Strength;
            internal float Max;
            internal int Zone;
            internal string Name = "";
            internal string State = "";
            internal string ZoneWord = "";
            internal string Fav = "";
        }
    }
}
