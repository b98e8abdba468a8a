using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // A perch carving: set-down points on a tree or a wood rack, where a player's raven can sit.
    internal class PerchView : MonoBehaviour, Hoverable, Interactable
    {
        internal static readonly List<PerchView> All = new List<PerchView>();

        internal static float GapSeconds = 40f;            // a rest between what two perched ravens say
        internal static float TalkMin = 240f, TalkMax = 540f;  // how long a settled bird waits before talking
        internal static float IdleChance = 0.35f;              // its chance to say it when it does
        internal static float HearNear = 15f;
        private readonly List<string> _recentTalks = new List<string>();
        internal float IdleSince = -1;
        private float _talkAt = -1;
        private ZNetView _nv;
        private Perches.Def _def;
        private Transform[] _seats;
        private GameObject[] _birds;            // the drawn raven per seat, or none
        private string[] _shown;                // the raw text each seat held last it was drawn from
        private string[] _hidden;               // the occupant text kept hidden at each seat
        private float[] _waitUntil;             // no drawing a seat's bird before then
        private float[] _staleAt;               // do not ask whether a claim is real every frame
        private PerchFlight[] _incoming;        // a raven heading to a seat, while it still has a flight
        private float _next;
        private Transform[] _flips;             // a child on a seat that just turns the bird to face away

        // Birds taken off a seat are not drawn back before then.
        private float[] _outUntil;
        private float _envAt;                        // when the shelter of this perch is next measured
        private string[] _rawAt;                     // the text each seat held when its occupant was read
        private Perches.Occupant[] _occAt;
        private float _speakFree;                // until then nothing here says another word
        private float[] _faceAt;                 // when a seat next looks at who stands by it
        private float[] _blowAt;                 // when each seat's bird was blown off
        private string[] _hunted;                // the tag a seat was hunted away under, if it was

        internal bool Valid { get { return _nv != null && _nv.IsValid(); } }
        internal bool Owner { get { return Valid && _nv.IsOwner(); } }
        internal ZDOID Id { get { return Valid ? _nv.GetZDO().m_uid : ZDOID.None; } }
        internal ZDO Zdo { get { return Valid ? _nv.GetZDO() : null; } }
        internal int Count { get { return _seats == null ? 0 : _seats.Length; } }

        // The carving's daily quota; the mod default stands in where it has no definition.
        internal float PerDay { get { return _def == null ? Perches.DailyCap : _def.PerDay; } }

        // A portable spot rather than a fixed carving.
        internal bool IsSpot { get { return _def != null && _def.Id == "spot"; } }

        // A guard post: a raven left here keeps watch.
        internal bool IsGuard { get { return _def != null && _def.Guard; } }

        // The sitting pose the definition names, if any.
        internal float[] SitPose { get { return _def == null ? null : _def.Pose; } }

        // The standing pose the definition names, if any.
        internal float[] StandPose { get { return _def == null ? null : _def.Stand; } }

        // A nest: its birds speak with the nest's phrase tags.
        internal bool IsNest { get { return _def != null && _def.Nest; } }

        // A tree rather than a built perch.
        internal bool IsTree { get { return _def != null && _def.Tree; } }
        internal string Name { get { return GetHoverName(); } }
        internal float Born { get; private set; }

        // True while a seat's raven is away for a while or a flight is heading to it.
        internal bool Busy(int seat)
        {
            return seat >= 0 && seat < Count && ((_outUntil != null && Time.time < _outUntil[seat]) || _incoming[seat] != null);
        }

        // Takes the settled raven off a seat and keeps the seat from drawing another for a while;
        // returns the bird, or null.
        internal GameObject TakeBird(int seat, float seconds)
        {
            if (seat < 0 || seat >= Count || _birds[seat] == null || _incoming[seat] != null) return null;
            var g = _birds[seat];
            _birds[seat] = null;
            // Allocated lazily; Busy and Tend treat a null array as no seat being out.
            if (_outUntil == null) _outUntil = new float[Count];
            _outUntil[seat] = Time.time + seconds;
            // Detached from the seat so the bird is kept when this perch or seat is destroyed.
            g.transform.SetParent(null, true);
            return g;
        }

        // Nobody sits here, and no raven is standing or on its way.
        internal bool Idle
        {
            get
            {
                for (int i = 0; i < Count; i++)
                {
                    // The explicit truth test on _incoming catches a flight whose object Unity
                    // already destroyed, which still compares unequal to null as a plain
                    // reference.
                    if (At(i) != null || (_incoming[i] != null && _incoming[i]) || _birds[i] != null) return false;
                }
                return true;
            }
        }

        // A bird standing there and none on its way.
        internal bool Settled(int seat)
        {
            return seat >= 0 && seat < Count && _birds[seat] != null && _incoming[seat] == null;
        }

        internal PerchLife LifeAt(int seat)
        {
            return Settled(seat) ? _birds[seat].GetComponent<PerchLife>() : null;
        }

        // Shows a line over a seat's bird here and sends it to the others.
        internal void SayHere(int seat, string text)
        {
            if (!Valid || string.IsNullOrEmpty(text)) return;
            ShowSay(seat, text);
            Perches.SendSay(Id, seat, text);
        }

        // The player carrying a portable spot, if any.
        internal Player Carrier
        {
            get
            {
                var f = IsSpot ? GetComponent<SpotFollow>() : null;
                return f == null ? null : f.Who as Player;
            }
        }

        // Shelter at this perch: the mark the owner stores on the ZDO, or measured here when there is none.
        internal void Env(out bool roof, out int comfort)
        {
            // Peers read the owner's stored mark; measuring here happens only when it is missing
            // or unreadable.
            if (Valid && Perches.ParseEnv(_nv.GetZDO().GetString("RavenWatch_env", ""), out roof, out comfort)) return;
            Perches.Measure(SeatT(0).position, out roof, out comfort);
        }

        // The shelter multiplier for a bird at this perch.
        internal float Mul()
        {
            bool roof; int comfort;
            Env(out roof, out comfort);
            return Perches.Mul(roof, comfort);
        }

        internal string EnvText()
        {
            bool roof; int comfort;
            Env(out roof, out comfort);
            return Perches.EnvText(roof, comfort);
        }

        internal Transform SeatT(int i) { return _seats == null || i < 0 || i >= _seats.Length ? transform : _seats[i]; }

        // The transform a raven at a seat stands on: the seat itself, or for `flip` a child turned
        // half way around, made once per seat and reused.
        internal Transform Facing(int i, bool flip)
        {
            var seat = SeatT(i);
            if (!flip) return seat;
            // Allocated before the range check, but a bad index still returns the seat fallback
            // and not a flip child.
            if (_flips == null) _flips = new Transform[Count];
            if (i < 0 || i >= Count) return seat;
            if (_flips[i] == null)
            {
                var t = new GameObject("flip").transform;
                t.SetParent(seat, false);
                t.localRotation = Quaternion.Euler(0, 180, 0);
                _flips[i] = t;
            }
            return _flips[i];
        }

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _def = Perches.DefOf(Utils.GetPrefabName(gameObject));
            var seats = new List<Transform>();
            // Seats are read from children named seat_0, seat_1 and so on, stopping at the first
            // gap; the seat count is fixed here.
            for (int i = 0; ; i++)
            {
                var t = transform.Find("seat_" + i);
                if (t == null) break;
                seats.Add(t);
            }
            _seats = seats.ToArray();
            _birds = new GameObject[_seats.Length];
            _shown = new string[_seats.Length];
            _hidden = new string[_seats.Length];
            _waitUntil = new float[_seats.Length];
            _staleAt = new float[_seats.Length];
            _incoming = new PerchFlight[_seats.Length];
            for (int i = 0; i < _seats.Length; i++) { _shown[i] = ""; _hidden[i] = null; }
            // An invalid perch keeps its arrays but is never registered, listed in All or given
            // the RPC.
            if (!Valid) return;
            Born = Time.time;
            _nv.Register<int, string>("RavenWatch_PerchSeat", OnSeat);
            var wnt = GetComponent<WearNTear>();
            if (wnt != null) wnt.m_onDestroyed += Broken;
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_birds == null) return;
            for (int i = 0; i < _birds.Length; i++)
            {
                if (_birds[i] == null) continue;
                // A home bird is reported lost before its model goes.
                var o = _occAt != null && i < _occAt.Length ? _occAt[i] : null;
                if (o != null && o.Home) Home.PerchLost(_birds[i], o.Pid, o.Munin, false);
                UnityEngine.Object.Destroy(_birds[i]);
            }
        }

        private void Broken() { if (Owner) { Home.Broken(this); Perches.Broke(_nv.GetZDO().m_uid); } }

        // The seat's occupant, parsed again only when its text changed.
        internal Perches.Occupant At(int i)
        {
            if (!Valid || i < 0 || i >= Count) return null;
            if (_rawAt == null) { _rawAt = new string[Count]; _occAt = new Perches.Occupant[Count]; }
            var raw = _nv.GetZDO().GetString(Perches.SeatKey(i), "");
            // Reference equality is tried first so the common unchanged case skips the string
            // compare; the occupant is parsed again only when the seat text really changed, so
            // callers may query At every frame.
            if (!ReferenceEquals(raw, _rawAt[i]) && raw != _rawAt[i]) { _rawAt[i] = raw; _occAt[i] = Perches.Parse(raw); }
            return _occAt[i];
        }

        internal int SeatOf(long pid, bool munin)
        {
            for (int i = 0; i < Count; i++)
            {
                var o = At(i);
                if (o != null && o.Pid == pid && o.Munin == munin) return i;
            }
            return -1;
        }

        internal int FreeSeat()
        {
            int n = 0, pick = -1;
            // Reservoir pick: the n-th empty seat replaces the choice with chance 1/n, so every
            // free seat is equally likely in one pass; returns -1 when all seats are taken or
            // there are none.
            for (int i = 0; i < Count; i++) if (At(i) == null && UnityEngine.Random.Range(0, ++n) == 0) pick = i;
            return pick;
        }

        internal void Send(int seat, string data) { if (Valid) _nv.InvokeRPC("RavenWatch_PerchSeat", seat, data); }
        internal string Outfit(int seat) { return Valid ? _nv.GetZDO().GetString(Perches.SeatKey(seat) + "o", "") : ""; }

        // The bird standing at a seat, if any.
        internal GameObject BirdAt(int seat) { return _birds == null || seat < 0 || seat >= _birds.Length ? null : _birds[seat]; }

        // Hugin's or Munin's bird standing here.
        internal GameObject Bird(bool munin)
        {
            for (int i = 0; i < Count; i++)
            {
                var o = At(i);
                if (o == null || o.Munin != munin || _birds[i] == null) continue;
                return _birds[i];
            }
            return null;
        }

        // A point above the carving and its highest seat.
        internal Vector3 TalkPoint()
        {
            float top = transform.position.y;
            for (int i = 0; i < Count; i++) top = Mathf.Max(top, SeatT(i).position.y);
            var p = transform.position; p.y = top + 0.6f;
            return p;
        }

        // A nest maps the perch phrase tags to its own.
        private static string NestTag(string tag)
        {
            switch (tag)
            {
                case "perch_land": case "perch_cozy": case "perch_cold": return "nest_land";
                case "perch_stranger": return "nest_stranger";
                case "perch_wake": return "nest_wake";
                case "perch_idle": return "nest_idle";
                default: return tag;
            }
        }

        // One perched bird says a composed line, shown here and sent to the others.
        internal void Say(int seat, string tag, Dictionary<string, string> extra, float chance)
        {
            // Only the ZDO owner composes lines; other peers get them through SendSay so everyone
            // sees the same text.
            if (!Owner || IsSpot || Time.time < _speakFree || UnityEngine.Random.value > chance || TalkBubble.PlayingAt(this) || Plugin.Instance == null) return;
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            var o = At(seat);
            if (o == null || _birds[seat] == null) return;
            if (IsNest) tag = NestTag(tag);
            var text = Composer.ComposePerch(Plugin.Instance.PhraseDir, o.Munin, tag, o.Level, o.Name, o.Female, extra, o.Voice);
            if (string.IsNullOrEmpty(text)) return;
            // The quiet gap runs from the time the line has been read, not from when it started:
            // with GapSeconds 40 and a 5 s line, nothing more is said here for 45 s.
            _speakFree = Time.time + GapSeconds + RavenSpeech.ReadSeconds(text);
            ShowSay(seat, text);
            Perches.SendSay(Id, seat, text);
        }

        // The bubble over the speaking bird; its neighbour turns to listen.
        internal void ShowSay(int seat, string text)
        {
            var o = At(seat);
            var bird = seat >= 0 && seat < Count ? _birds[seat] : null;
            if (o == null || bird == null) return;
            var local = Player.m_localPlayer;
            // Other players' ravens also show their owner's name; the local player's own bird
            // shows only its raven name.
            var who = Plugin.RavenName(o.Munin) + (local != null && o.Pid != local.GetPlayerID() && o.Name.Length > 0 ? " · " + o.Name : "");
            var s = RavenSpeech.ReadSeconds(text);
            RavenSpeech.Show(bird, new Vector3(0, 0.35f, 0), 30f, s, o.Munin, who, text, false);
            var life = bird.GetComponent<PerchLife>(); if (life != null) life.Speak(s * 0.6f);
            var other = Neighbour(seat);
            var ol = other == null ? null : other.GetComponent<PerchLife>();
            if (ol != null) ol.Listen(bird.transform, s);
        }

        internal void Speaking(bool munin, float seconds)
        {
            var b = Bird(munin);
            var other = Bird(!munin);
            var bli = b == null ? null : b.GetComponent<PerchLife>();
            var oli = other == null ? null : other.GetComponent<PerchLife>();
            if (bli != null)
            {
                bli.Speak(seconds);
                if (other != null) bli.Listen(other.transform, seconds);
            }
            if (oli != null && b != null) oli.Listen(b.transform, seconds);
        }

        // Now and then a crowd talk or an idle line from a calm bird, when someone is near.
        private void Chatter()
        {
            // The first wait is drawn shorter (96–324 s with the defaults) so perches loaded
            // together do not all speak on the same schedule.
            if (_talkAt < 0) { _talkAt = Time.time + UnityEngine.Random.Range(TalkMin * 0.4f, TalkMax * 0.6f); return; }
            if (Time.time < _talkAt) return;
            // The next time is set before the early returns, so a busy or silenced moment skips
            // this round rather than retrying every quarter second.
            _talkAt = Time.time + UnityEngine.Random.Range(TalkMin, TalkMax);
            if (Time.time < _speakFree || TalkBubble.PlayingAt(this) || Plugin.Instance == null) return;
            if (PerchCrowd.Try(this)) return;
            var idle = new List<int>();
            for (int i = 0; i < Count; i++) if (CalmAt(i)) idle.Add(i);
            if (idle.Count == 0 || !SomeoneNear()) return;
            Say(idle[UnityEngine.Random.Range(0, idle.Count)], "perch_idle", null, IdleChance);
        }

        internal bool Taken()
        {
            for (int i = 0; i < Count; i++) if (At(i) != null) return true;
            return false;
        }

        internal bool CalmAt(int i)
        {
            if (At(i) == null || !Settled(i)) return false;
            var life = _birds[i].GetComponent<PerchLife>();
            return life != null && life.Calm;
        }

        internal bool SomeoneNear()
        {
            foreach (var p in Player.GetAllPlayers()) if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < HearNear) return true;
            return false;
        }

        // Another player within earshot, for the friend line.
        internal string Friend(long ownerPid)
        {
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() != ownerPid && !Shadow.Flagged(p)
                    && Vector3.Distance(p.transform.position, transform.position) < HearNear) return p.GetPlayerName();
            return null;
        }

        // The perched pair's talk lines for the first reason that yields any.
        internal List<TalkBubble.Line> PairLines(Perches.Occupant h, Perches.Occupant m)
        {
            var friend = Friend(h.Pid);
            foreach (var reason in TalkReasons(h, m, friend))
            {
                var lines = RavenTalk.PerchTalk(reason, h.Level, m.Level, h.Name, h.Female, friend, _recentTalks, h.Voice, m.Voice);
                if (lines != null) return lines;
            }
            return null;
        }

        // Plays the pair's talk here and sends it to the others.
        internal bool PairTalk(Perches.Occupant h, Perches.Occupant m)
        {
            var lines = PairLines(h, m);
            if (lines == null) return false;
            Talked(lines);
            var carrier = PlayerOf(h.Pid);
            TalkBubble.PlayAt(this, lines, carrier != null && carrier == Player.m_localPlayer);
            Perches.SendTalk(Id, lines);
            return true;
        }

        internal void Talked(List<TalkBubble.Line> lines)
        {
            float t = 0;
            foreach (var x in lines) t += TalkBubble.Pace(x.Text);
            _speakFree = Time.time + t + GapSeconds;
        }

        // What the pair might talk about: weather, time of day, shelter, a friend near, a gap in level;
        // a random few of them, then the scene itself.
        internal List<string> TalkReasons(Perches.Occupant h, Perches.Occupant m, string friend)
        {
            var r = new List<string>();
            float f = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
            bool roof; int comfort;
            Env(out roof, out comfort);
            bool local, snow, storm, fog;
            RavenTalk.Sky(false, roof, WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows, out local, out snow, out storm, out fog);
            if (storm) r.Add("storm");
            if (snow) r.Add("snow");
            if (local) r.Add("rain");
            if (fog) r.Add("fog");
            if (f >= 0.22f && f < 0.34f) r.Add("dawn");
            if (f >= 0.72f && f < 0.84f) r.Add("dusk");
            if (EnvMan.IsNight()) r.Add("night");
            if (roof && comfort >= 5) r.Add("rest");
            if (friend != null) r.Add("friend");
            if (h.Level - m.Level >= 2) r.Add("gap_h"); else if (m.Level - h.Level >= 2) r.Add("gap_m");
            // Each reason is kept with chance 0.45, so the pair does not always talk about the
            // same thing; the scene reason is added after this and is always there as a fallback.
            r.RemoveAll(x => UnityEngine.Random.value > 0.45f);
            string scene = IsNest ? "nest" : "perch";
            r.Add(UnityEngine.Random.value < 0.5f ? scene : "idle"); r.Add(scene);
            return r;
        }

        // The owner sends a bird away from its seat: it flies off and the seat is cleared with a
        // departure note.
        internal void Depart(int seat, string token)
        {
            if (seat >= 0 && seat < Count)
            {
                var o = At(seat);
                // The old text is marked hidden so this peer does not draw the bird again before
                // the seat clear comes back.
                if (o != null && o.Token == token) { FlyAway(seat, o); _hidden[seat] = o.Raw; }
            }
            // The RPC is sent even when the local seat did not match; the owner's OnSeat checks
            // the token again before clearing.
            Send(seat, "!" + token);
        }

        // The owner takes a bird back: a flight still on its way turns back, a settled bird is handed
        // over, and the seat is cleared. `token` is the occupant it was said about.
        internal void Release(int seat, string token)
        {
            if (seat >= 0 && seat < Count)
            {
                var o = At(seat);
                if (o != null && o.Token == token)
                {
                    var f = _incoming[seat];
                    if (f != null) { f.TurnBack(o.Pid, o.Munin); _incoming[seat] = null; }
                    else HandOver(seat, o);
                    _hidden[seat] = o.Raw;
                }
            }
            Send(seat, "-" + token);
        }

        private void OnSeat(long sender, int seat, string data)
        {
            if (!Owner || seat < 0 || seat >= Count || data == null) return;
            var z = _nv.GetZDO();
            var cur = At(seat);
            // A ledger note for a home bird.
            if (data.StartsWith("#")) { Home.Ack(this, seat, data.Substring(1), sender); return; }
            // A release or departure clears the seat if the token matches; a departure is remembered.
            if (data.StartsWith("-") || data.StartsWith("!"))
            {
                var tk = data.Substring(1);
                if (!Perches.MayChange(sender, cur) || cur == null || cur.Token != tk) return;
                // The "g" key remembers the departure token so every peer's Tend can tell a
                // departure from a release and make the bird fly off instead of being handed over.
                if (data[0] == '!') z.Set(Perches.SeatKey(seat) + "g", tk);
                ClearIf(seat, tk);
                if (cur.Home) Home.Log(Plugin.RavenName(cur.Munin) + " taken home from a perch by its owner");
                return;
            }
            var parts = data.Split('\n');
            var want = Perches.Parse(parts[0]);
            if (want == null) return;
            // On an empty seat a claim naming a uid must come from that sender; a uid of 0 is
            // taken from anyone.
            if (cur == null) { if (want.Uid != 0 && want.Uid != sender) return; }
            else
            {
                // A change to a taken seat must keep its owner, bird and token.
                if (cur.Token != want.Token) return;
                if (!Perches.MayChange(sender, cur) || want.Pid != cur.Pid || want.Uid != cur.Uid || want.Munin != cur.Munin) return;
                // A home bird cannot be turned back into an ordinary one by a later update.
                if (cur.Home && !want.Home) return;
            }
            // A home bird can only go onto an empty seat, or replace a non-home bird, when the
            // ledger part (the fourth line) is present; an existing home occupant may change
            // without it.
            if (want.Home && (parts.Length < 4 || parts[3].Length == 0) && (cur == null || !cur.Home)) return;
            z.Set(Perches.SeatKey(seat), parts[0]);
            z.Set(Perches.SeatKey(seat) + "o", parts.Length > 1 ? parts[1] : "");
            z.Set(Perches.SeatKey(seat) + "w", parts.Length > 2 ? parts[2] : "");
            if (parts.Length > 3 && parts[3].Length > 0 && want.Home) z.Set(Perches.SeatKey(seat) + "b", parts[3]);
        }

        // Empties every key of a seat when its occupant still has the given token.
        internal void ClearIf(int seat, string token)
        {
            var o = At(seat);
            if (o == null || o.Token != token) return;
            var z = _nv.GetZDO();
            z.Set(Perches.SeatKey(seat), "");
            z.Set(Perches.SeatKey(seat) + "o", "");
            z.Set(Perches.SeatKey(seat) + "w", "");
            z.Set(Perches.SeatKey(seat) + "b", "");
            z.Set(Perches.SeatKey(seat) + "x", "");
            z.Set(Perches.SeatKey(seat) + "a", "");
            z.Set(Perches.SeatKey(seat) + "f", "");
        }

        private Vector3 Pos(int seat)
        {
            return _birds[seat] != null ? _birds[seat].transform.position : SeatT(seat).position;
        }

        private void Kill(int seat) { if (_birds[seat] != null) UnityEngine.Object.Destroy(_birds[seat]); _birds[seat] = null; }

        // The bird is given back to its owner where it stands.
        private void HandOver(int seat, Perches.Occupant o)
        {
            var g = _birds[seat];
            _birds[seat] = null;
            if (g == null)
            {
                // No model: the note starts at the seat.
                Perches.NoteLeft(o.Pid, o.Munin, SeatT(seat).position, SeatT(seat).rotation * Quaternion.Euler(Shoulder.Rotation), null);
                return;
            }
            Perches.NoteLeft(o.Pid, o.Munin, g.transform.position, g.transform.rotation, g);
            g.transform.SetParent(null, true);
            var life = g.GetComponent<PerchLife>();
            if (life != null) { life.Crouch(); life.View = null; }
        }

        // A player takes a bird off a seat: reports where it stood and hands over its object, the
        // flight's when one is still on its way.
        internal Vector3 Give(int seat, out Quaternion rot, out GameObject bird)
        {
            // Without a drawn bird the rotation comes from the seat turned by the shoulder offset,
            // as HandOver does.
            rot = _birds[seat] != null ? _birds[seat].transform.rotation : SeatT(seat).rotation * Quaternion.Euler(Shoulder.Rotation);
            var at = Pos(seat);
            var o = At(seat);
            _hidden[seat] = o != null ? o.Raw : null;
            bird = _birds[seat];
            _birds[seat] = null;
            // A flight on its way takes priority: its object, position and rotation replace the
            // seat's.
            if (_incoming[seat] != null)
            {
                bird = _incoming[seat].gameObject;
                at = bird.transform.position;
                rot = bird.transform.rotation;
                _incoming[seat] = null;
            }
            return at;
        }

        // Every so often a bird asks to turn to the player nearest it, its owner first, when that
        // player stands behind it and no wall is in the way.
        private void FaceNearest()
        {
            if (_faceAt == null)
            {
                _faceAt = new float[Count];
                // Seat j first looks after FaceEvery × (0.5 + 0.5j), spreading the seats' checks
                // over time instead of running them all on one tick.
                for (int j = 0; j < Count; j++) _faceAt[j] = Time.time + PerchLife.FaceEvery * (0.5f + 0.5f * j);
            }
            for (int i = 0; i < Count; i++)
            {
                if (Time.time < _faceAt[i]) continue;
                _faceAt[i] = Time.time + PerchLife.FaceEvery;
                var o = At(i);
                if (o == null || _birds[i] == null) continue;
                var life = _birds[i].GetComponent<PerchLife>();
                if (life == null || !life.CanTurn) continue;
                var seat = Facing(i, o.Flip);
                Player near = null;
                float best = PerchLife.FaceNear;
                foreach (var p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead()) continue;
                    float d = Vector3.Distance(p.transform.position, seat.position);
                    // The owner within FaceNear wins at once; otherwise the closest living player
                    // under FaceNear is taken.
                    if (p.GetPlayerID() == o.Pid && d <= PerchLife.FaceNear) { near = p; break; }
                    if (d < best) { best = d; near = p; }
                }
                if (near == null) continue;
                var to = near.transform.position - seat.position;
                var fwd = seat.forward;
                to.y = 0; fwd.y = 0;
                // Turns only for a player behind the bird: the dot product must be at most -0.2,
                // roughly more than 100° from its forward, and the player not standing right at
                // the seat.
                if (to.sqrMagnitude < 0.01f || Vector3.Dot(to.normalized, fwd.normalized) > -0.2f) continue;
                // The wall is tested on the side the turned bird would face, so the flip is
                // inverted.
                if (Perches.WallAhead(this, i, !o.Flip)) continue;
                Perches.RequestTurn(this, i);
            }
        }

        // Another raven at this perch than the given seat's.
        internal Transform Neighbour(int seat)
        {
            for (int j = 0; j < Count; j++) if (j != seat && _birds[j] != null) return _birds[j].transform;
            return null;
        }

        // A raven heading here, not standing here yet: the seat must not draw another on top of it.
        internal void Incoming(int seat, PerchFlight f)
        {
            _incoming[seat] = f;
            // Any bird drawn at the seat is removed and the hidden mark reset; the landed flight
            // is drawn through Landed.
            Kill(seat);
            _hidden[seat] = null;
            var o = At(seat);
            // Recording the current text as shown keeps Tend from treating this occupant as a
            // change and recalling the flight.
            _shown[seat] = o != null ? o.Raw : "";
        }

        // Whether a seat's bird was sent away by its owner under this token.
        private bool Departed(int seat, string token)
        {
            // An empty token never counts as a departure.
            return Valid && token.Length > 0 && _nv.GetZDO().GetString(Perches.SeatKey(seat) + "g", "") == token;
        }

        // The bird, or its flight, flies off.
        private void FlyAway(int seat, Perches.Occupant o)
        {
            var fly = _incoming[seat];
            var g = fly != null ? fly.gameObject : _birds[seat];
            _incoming[seat] = null;
            _birds[seat] = null;
            if (g != null) Perches.FlyAway(g, o.Munin, o.Level, PlayerOf(o.Pid), Facing(seat, o.Flip));
        }

        // Whether the seat's current occupant is kept hidden.
        internal bool IsHidden(int seat)
        {
            var o = At(seat);
            // Compares raw text: a hidden mark only applies to the occupant text it was set for.
            return o != null && _hidden[seat] == o.Raw;
        }

        internal bool HeldBy(long uid) { return Valid && _nv.GetZDO().GetOwner() == uid; }

        // A flight reached its seat: drawn at once.
        internal void Landed(int seat, GameObject bird)
        {
            _incoming[seat] = null;
            _waitUntil[seat] = 0;
            if (_outUntil != null) _outUntil[seat] = 0;
            _next = 0;
            Draw(seat, bird);
            var l = _birds[seat] != null ? _birds[seat].GetComponent<PerchLife>() : null;
            if (l != null) l.JustLanded();
            // The blow mark is set back to -100 so the fight reaction plays once per blow.
            if (l != null && _blowAt != null && Time.time - _blowAt[seat] < 30f) { _blowAt[seat] = -100f; l.AfterFight(); }
        }

        // A bird blown off a seat settles after the fight when it lands there again within half a minute.
        internal void BackFromBlow(int seat)
        {
            // Filled with -100 so that seats never blown off fall outside the 30 s window even
            // early in a session.
            if (_blowAt == null) { _blowAt = new float[Count]; for (int i = 0; i < Count; i++) _blowAt[i] = -100f; }
            if (seat >= 0 && seat < Count) _blowAt[seat] = Time.time;
        }

        private void Update()
        {
            long t0 = Perf.On ? Perf.Now : 0;
            Tend();
            if (Perf.On) Perf.Add(t0, 2);
        }

        private void Tend()
        {
            // Sweep runs on every frame, before the quarter-second limit below.
            Perches.Sweep();
            if (!Valid || Time.time < _next) return;
            // Seat handling runs at most four times a second per perch.
            _next = Time.time + 0.25f;
            if (Owner && !IsSpot) { FaceNearest(); Chatter(); Home.HolderTick(this); }
            // The perch's shelter twice a minute, for every reader of its hover (Env).
            if (Owner && !IsSpot && Time.time >= _envAt)
            {
                _envAt = Time.time + 30f;
                bool roof; int comfort;
                Perches.Measure(SeatT(0).position, out roof, out comfort);
                var mark = (roof ? "1" : "0") + "|" + comfort;
                // The mark is written only when it changed, to avoid sending the same ZDO data
                // again.
                if (_nv.GetZDO().GetString("RavenWatch_env", "") != mark) _nv.GetZDO().Set("RavenWatch_env", mark);
            }
            var me = Player.m_localPlayer;
            for (int i = 0; i < Count; i++)
            {
                var o = At(i);
                var raw = o != null ? o.Raw : "";
                // Parsed only when the seat text changed; a null here means either no change or an
                // empty previous occupant, and the steps below treat both alike.
                var was = raw != _shown[i] ? Perches.Parse(_shown[i]) : null;
                // A flight to a seat whose occupant changed: it departs, turns back, or goes.
                if (_incoming[i] != null && raw != _shown[i])
                {
                    // A different token means a different occupant: the flight no longer belongs
                    // to this seat and must leave before a new bird is drawn.
                    if (o == null || was == null || o.Token != was.Token)
                    {
                        if (was != null && Departed(i, was.Token)) FlyAway(i, was);
                        else if (was != null) _incoming[i].TurnBack(was.Pid, was.Munin);
                        else UnityEngine.Object.Destroy(_incoming[i].gameObject);
                        _incoming[i] = null;
                    }
                }
                // The same occupant: only the facing may have changed, and the bird stays.
                if (was != null && o != null && was.Token == o.Token)
                {
                    if (was.Flip != o.Flip && _birds[i] != null)
                    {
                        var pl = _birds[i].GetComponent<PerchLife>();
                        if (pl != null) pl.TurnTo(Facing(i, o.Flip));
                        else _birds[i].transform.SetParent(Facing(i, o.Flip), false);
                    }
                    // A hidden occupant stays hidden through a facing change: the hidden text
                    // follows the new raw text only when it matched the old one.
                    if (_hidden[i] == _shown[i]) _hidden[i] = raw;
                    _shown[i] = raw;
                }
                // Runs for a new occupant or an emptied seat, but not for the same-token case
                // above, which already set _shown to raw.
                if (raw != _shown[i])
                {
                    var was2 = Perches.Parse(_shown[i]);
                    // The old bird departs, goes back to its owner when near, or vanishes.
                    if (was2 != null && _birds[i] != null && Departed(i, was2.Token)) FlyAway(i, was2);
                    else if (was2 != null && _birds[i] != null)
                    {
                        var pl = PlayerOf(was2.Pid);
                        if (pl != null && Vector3.Distance(pl.transform.position, transform.position) < Perches.Reach) HandOver(i, was2);
                        else { Perches.Puff(_birds[i], was2.Munin, "its seat freed, its owner not near"); _birds[i] = null; }
                    }
                    // Kill runs after FlyAway, HandOver or Puff, each of which already cleared
                    // _birds, so here it only removes a bird no branch took.
                    Kill(i);
                    _shown[i] = raw;
                    if (_hidden[i] != raw) _hidden[i] = null;
                    if (o != null && _incoming[i] == null)
                    {
                        var pl = PlayerOf(o.Pid);
                        // Example: the owner stands within reach and still shows the raven on the
                        // shoulder, so the seat waits 6 s and the flight can land first; otherwise
                        // the bird is drawn at once.
                        _waitUntil[i] = pl != null && Shoulder.ModelOf(pl, o.Munin) != null && Vector3.Distance(pl.transform.position, transform.position) < Perches.Reach ? Time.time + 6f : 0;
                    }
                }
                // Drops flights whose GameObject was destroyed elsewhere; a destroyed Unity object
                // tests false but is not a null reference, and without this Busy and Draw would
                // wait on it forever.
                if (_incoming[i] == null || !_incoming[i]) _incoming[i] = null;
                if (o != null && o.Home) { Home.WatchBlow(this, i); Home.WatchMeal(this, i); }
                if (o != null && o.Home && Home.Hunting(this, i))
                {
                    if (_birds[i] != null) FlyAway(i, o);
                    if (_hunted == null) _hunted = new string[Count];
                    _hunted[i] = o.Token;
                    continue;
                }
                // A claim from another player whose owner is neither online nor in the scene is
                // removed; the local player's own claims and home birds are never cleared here.
                if (o != null && !o.Home && (me == null || o.Pid != me.GetPlayerID()))
                {
                    if (!Perches.Online(o.Uid) && PlayerOf(o.Pid) == null)
                    {
                        if (_birds[i] != null) { Perches.Puff(_birds[i], o.Munin, "its owner left the game"); _birds[i] = null; }
                        _hidden[i] = raw;
                        // Only the perch's owner clears the seat of a player who left.
                        if (!Owner) continue;
                        ClearIf(i, o.Token);
                        continue;
                    }
                }
                if (o != null && _birds[i] == null && _incoming[i] == null && _hidden[i] != raw && Time.time >= _waitUntil[i]
                    && (_outUntil == null || Time.time >= _outUntil[i])) Draw(i);
                // This player's own claim that their records no longer back is let go.
                if (o != null && me != null && o.Pid == me.GetPlayerID() && (Perches.Ready || Perches.FreshDone))
                {
                    if (Time.time >= _staleAt[i])
                    {
                        _staleAt[i] = Time.time + 5f;
                        // Home birds are checked against the home ledger, others against the
                        // player's perch tokens.
                        if (o.Home ? !Home.Noted(me, o.Token) : !Perches.HasToken(me, o.Token))
                        {
                            if (_birds[i] != null) { Kill(i); _hidden[i] = raw; }
                            Send(i, "-" + o.Token);
                        }
                    }
                }
            }
        }

        internal static Player PlayerOf(long pid)
        {
            foreach (var p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == pid) return p;
            return null;
        }

        private void Draw(int seat) { Draw(seat, null); }
        // `bird` reuses a flight that landed here; without one a fresh model holds the seat.
        private void Draw(int seat, GameObject bird)
        {
            var o = At(seat);
            // A dedicated server draws nothing; a flight landing on a seat that is now hidden or
            // empty is puffed rather than left without a seat.
            if ((ZNet.instance != null && ZNet.instance.IsDedicated()) || o == null || _hidden[seat] == o.Raw)
            {
                if (bird != null) Perches.Puff(bird, o != null && o.Munin, "landed on a seat no longer its own");
                return;
            }
            Kill(seat);
            var life = Shoulder.Scale * Shoulder.SizeFor(o.Level);
            var g = bird != null ? Perches.Seat(bird, Facing(seat, o.Flip), o.Munin, life, -1, _def != null ? _def.Pose : null, _def != null ? _def.Stand : null)
                : Perches.Sitter(Facing(seat, o.Flip), o.Munin, life, -1, _def != null ? _def.Pose : null, _def != null ? _def.Stand : null);
            if (g == null) return;
            _birds[seat] = g;
            var glance = g.AddComponent<PerchLife>();
            glance.Munin = o.Munin;
            glance.Level = o.Level;
            glance.Owner = o.Pid;
            glance.VoiceCode = o.Voice;
            glance.Timbre = o.Timbre;
            glance.CharId = o.Char;
            glance.View = this;
            glance.Seat = seat;
            var graze = g.GetComponent<PerchPose>();
            if (graze != null) { graze.Life = glance; glance.Pose = graze; }
            // A raven drawn back where it was hunted away from plays its return.
            if (_hunted != null && _hunted[seat] != null)
            {
                // The return plays only when the same occupant comes back; the mark is cleared
                // either way.
                if (_hunted[seat] == o.Token) glance.BackFromHunt();
                _hunted[seat] = null;
            }
            Outfits.Dress(g, _nv.GetZDO().GetString(Perches.SeatKey(seat) + "o", ""));
            RavenWear.Dress(g, o.Munin, _nv.GetZDO().GetString(Perches.SeatKey(seat) + "w", ""));
        }

        // Hoverable: the carving's name.
        public string GetHoverName()
        {
            return _def == null ? Lang.T("Жердина") : _def.Name;
        }

        public float GetHoverOffset() { return 0; }

        private string _hover = "";
        private float _hoverAt = -1;

        public string GetHoverText()
        {
            Home.Hovered(this);
            // The text is kept for a quarter second; Hovered still runs on every call.
            if (Time.time - _hoverAt < 0.25f) return _hover;    // the hover prompt asks every frame
            _hoverAt = Time.time; return _hover = MakeHover();
        }

        private string MakeHover()
        {
            if (!Valid) return "";
            var t = new StringBuilder(GetHoverName());
            t.Append("\n<color=#9A9A9A>").Append(EnvText()).Append(Lang.F(" · норма {0} на день", Mathf.RoundToInt(PerDay))).Append("</color>");
            if (IsGuard) t.Append("\n<color=#9A9A9A>").Append(Lang.F("варта: б'є розлючених ворогів, яких бачить, до {0} м · удар — {1} запасу варти", Mathf.RoundToInt(Home.GuardRadius), Mathf.RoundToInt(Home.GuardCost))).Append("</color>");
            var me = Player.m_localPlayer;
            for (int i = 0; i < Count; i++)
            {
                var o = At(i);
                if (o == null || me != null && o.Pid == me.GetPlayerID()) continue;
                t.Append("\n<color=#9A9A9A>").Append(Lang.F("{0} гравця {1}", Plugin.RavenName(o.Munin), o.Name)).Append(o.Home ? " · " + Home.Hover(this, i, o, false) : "").Append("</color>");
            }
            var key = RavenKeys.LabelOf("home");
            foreach (var munin in new[] { false, true })
            {
                var how = munin ? "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " : "[<color=yellow><b>$KEY_Use</b></color>] ";
                int mine = me == null ? -1 : SeatOf(me.GetPlayerID(), munin);
                var hb = mine < 0 ? null : At(mine);
                if (hb != null && hb.Home) { t.Append('\n').Append(how).Append(Lang.F("Забрати {0}", Plugin.RavenNameGen(munin))).Append(" <color=#9A9A9A>(").Append(Home.Hover(this, mine, hb, true)).Append(")</color>"); continue; }
                var hint = key.Length > 0 ? "\n[<color=yellow><b>" + (munin ? "Shift + " : "") + key + "</b></color>] " + Lang.F(IsGuard ? "Лишити {0} на варті" : "Лишити {0} вдома", Plugin.RavenNameGen(munin)) : "";
                var mineBird = Perches.MineOn(me, this, munin);
                if (mineBird != null)
                {
                    var st = StateOf(me.GetPlayerID(), munin);
                    t.Append('\n').Append(how).Append(Lang.F("Забрати {0}", Plugin.RavenNameGen(munin))).Append(" <color=#9A9A9A>(").Append(st.Length > 0 ? st + ", " : "").Append(Perches.DayText(mineBird)).Append(")</color>");
                    if (!IsSpot && !IsNest) t.Append(hint);
                    continue;
                }
                var why = Perches.WhyNot(me, munin, out var notMine);
                if (notMine == null) continue;
                // The lack of a free seat is shown only when no other reason stops the player.
                if (why == null && FreeSeat() < 0) why = Lang.T("нема місця");
                if (IsGuard)
                    t.Append('\n').Append(how).Append(Lang.F("Лишити {0} на варті", Plugin.RavenNameGen(munin)))
                        .Append(why == null ? "" : " <color=#9A9A9A>— " + why.TrimEnd('.') + "</color>");
                else if (why == null)
                {
                    t.Append('\n').Append(how).Append(Lang.F("Посадити {0}", Plugin.RavenNameGen(munin)));
                    if (!IsSpot && !IsNest) t.Append(hint);
                }
                else t.Append('\n').Append(how).Append(Lang.F("Посадити {0}", Plugin.RavenNameGen(munin))).Append(" <color=#9A9A9A>— " + why.TrimEnd('.') + "</color>");
            }
            // Game token replacement such as $KEY_Use needs the localization instance; without it
            // the raw text is returned.
            if (Localization.instance == null) return t.ToString();
            return Lang.Game(t.ToString());
        }

        // What a player's bird here is doing, for the hover.
        private string StateOf(long pid, bool munin)
        {
            int s = SeatOf(pid, munin);
            var gs = s >= 0 && _birds[s] != null ? _birds[s].GetComponent<PerchLife>() : null;
            return gs == null ? "" : gs.State();
        }

        // Interactable: take back a home bird, call an own bird back, leave one on guard, or sit one here.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var p = user as Player;
            // Only the local player's press acts; holding Use does nothing, so one press makes one
            // action.
            if (hold || p == null || p != Player.m_localPlayer || !Valid) return false;
            var gBird = alt;               // alt + Use picks Munin
            int mine = SeatOf(p.GetPlayerID(), gBird);
            var own = mine < 0 ? null : At(mine);
            if (own != null && own.Home) { Home.TakeBack(p, this, mine); return true; }
            var owned = Perches.MineOn(p, this, gBird);
            if (owned != null && !IsGuard) { BodyClips.Gesture(p, gBird, "call_"); Perches.CallBack(p, this, gBird, owned); }
            else if (IsGuard) Home.Leave(p, this, gBird);
            else Perches.Sit(p, this, gBird);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
