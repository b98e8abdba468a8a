using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // A raven on the shoulder picks a victim for a few minutes: another player, a tamed beast, a
    // trader, the other raven or its own player. It jeers at the victim and watches what happens to
    // it: getting hurt, a fall, fleeing, a fight, standing still, sleeping, swimming, an emote,
    // building. The victim's raven may answer back. The raven sometimes foretells a mishap, may perch
    // on the victim and peck, and gossips about it later. The console command is "raven victim".
    // No new victim while in bed or in a fight.
    // Anyone can refuse being mocked. The refusal is a flag on their own ZDO, read by whoever picks
    // a victim.
    internal static partial class Victim
    {
        /// <summary>
        /// The day number is stored in the player's custom data, so a relog on the same day does
        /// not roll again.
        /// </summary>
        const string DayKey = "RavenWatch_victimDay";
        // start/end news to the victim
        const string Rpc = "RavenWatch_Victim";
        // the pecks, landed by the victim's own client
        const string PeckRpc = "RavenWatch_VictimPeck";
        internal const string NoMockKey = "RavenWatch_noMock";
        // which raven is mocking now (0 none / 1 the first raven / 2 Munin)
        internal const string MockKey = "RavenWatch_mock";
        // the victim's ZDO id, kept on the jeering player's own ZDO so others can find the victim
        internal const string MockTKey = "RavenWatch_mockT";
        /// <summary>
        /// These hashes must hash the same strings as NoMockKey and MockKey, since other clients
        /// read the flags by key and this side writes them by hash.
        /// </summary>
        static readonly int NoMockHash = "RavenWatch_noMock".GetStableHashCode();
        static readonly int MockHash = "RavenWatch_mock".GetStableHashCode();
        /// <summary>
        /// GetHashZDOID gives the pair of hashes a ZDOID is stored under; LookFor reads through the
        /// same pair.
        /// </summary>
        static readonly KeyValuePair<int, int> MockTHash = ZDO.GetHashZDOID(MockTKey);
        internal static BepInEx.Configuration.ConfigEntry<bool> LetOthers;

        /// <summary>
        /// The tuning values below are plain statics with defaults, so anything that sets them
        /// changes the next session or roll, not one already running.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Rolled once per game day in Roll; 0.08 means about one day in twelve gets a mock of
        /// someone else.
        /// </summary>
        internal static float Chance = 0.08f;          // another player's mock day
        internal static float OwnChance = 0.08f;       // her own mock — independent roll
        internal static float MinMinutes = 3f;
        internal static float MaxMinutes = 10f;
        /// <summary>
        /// Seconds between jeers; Run picks a fresh value in this range after each line.
        /// </summary>
        internal static float EveryMin = 55f;
        internal static float EveryMax = 85f;
        internal static float Range = 30f;
        internal static int MinLevel = 2;
        internal static float PrankChance = 0.6f;
        /// <summary>
        /// Seconds; pecks from one sender arriving closer than this are dropped in OnPeck.
        /// </summary>
        internal static float PeckMinGap = 1.5f; // min spacing between pecks from one sender
        /// <summary>
        /// Seconds the raven stays perched once it has landed; ReachSeconds is the time allowed to
        /// get there.
        /// </summary>
        internal static float HeadSeconds = 60f;
        internal static float ReachSeconds = 20f;
        internal static float PeckEvery = 2.2f;
        internal static float PeckDamage = 1f;       // per peck
        internal static float QuietRange = 30f;      // no prank lines while someone talks nearby
        internal static float QuarrelChance = 0.35f;
        internal static float RavenAnswer = 0.6f;    // the mocked raven answers the jeerer
        internal static float ProphecyChance = 0.35f;
        internal static float ProphecyTrust = 1f;
        internal static float GossipAfter = 0.5f;

        /// <summary>
        /// -1 forces Roll to run on the first tick; the *At timers use -1 or below for "nothing
        /// scheduled".
        /// </summary>
        static int _day = -1;
        static float _otherAt = -1f, _ownAt = -1f, _gossipAt = -1f;
        static float _otherUntil, _ownUntil, _gossipUntil;
        static string _gossipName, _gossipEv;
        static bool _gossipMunin, _gossipFemale;
        static Kind _gossipKind;
        /// <summary>
        /// The raven chosen in Start, kept for Reason, which has no raven argument.
        /// </summary>
        static bool _picking;
        static System.Reflection.FieldInfo _worldTexts;
        static System.Reflection.FieldInfo _npcTexts;
        static bool _textsLooked;
        static readonly int HammerHash = "Hammer".GetStableHashCode();

        sealed class Session
        {
            public Kind Kind;
            public bool Munin;
            public Character Char;
            public string Name;
            public string Reason;
            public bool Female;
            public float Until, NextLine;
            public int Lines, Gossips;
            public float LastLine = -100f;
            public Transform At;                         // the trader
            public bool Present = true;
            public float Y0, Y1, Hp = 1f;
            public float Dist;
            public Vector3 StillAt, Prev;
            public float EvAt = -100f, StillSince;
            public readonly Dictionary<string, float> EvLast = new Dictionary<string, float>();
            public readonly List<string> Seen = new List<string>();
            public string Ev;
            public int Emote = -1;
            public float PrankAt = -1f;
            public float MovedAt = -100f;
            public float ProphecyAt = -1f;
            public float OutSince = -1f;                  // since when the victim is out of range
            public float PrankFrom, PrankUntil, NextPeck, NextHeadLine;
            public PerchView Spot;                       // the perch on the victim while pranking
            public bool OnHead;                          // landed on the victim
            public int HeadLines;
            public Vector3 HeadPrev;
            public string Prophecy;
            public bool ProphecyTrue;
        }

        /// <summary>
        /// The one running session; null means idle, and Busy reports exactly that.
        /// </summary>
        static Session _s;
        /// <summary>
        /// The player the state belongs to; a different player resets everything so timers never
        /// carry over.
        /// </summary>
        static Player _for;
        static readonly Dictionary<string, System.Reflection.FieldInfo> Fields = new Dictionary<string, System.Reflection.FieldInfo>();
        internal static bool Busy { get { return _s != null; } }

        internal static void Tick(Player p)
        {
            if (p == null) return;
            // A new local player character wipes the session and the daily schedule.
            if (p != _for) { Reset(); _for = p; }
            // Published every tick, so the refusal flag follows the config at once even with no
            // session running.
            Publish(p);   // the refusal flag and the mock state
            if (_s != null)
            {
                // Any exception inside a session ends it before rethrowing, so a broken session
                // cannot throw again on every tick.
                try { Run(p); }
                catch { Stop(p, false); throw; }
                return;
            }
            if (!Enabled) return;
            Roll();
            float now = Time.time;
            // Gossip is tried every 45 s until it is said or the victim is found nearby
            // (LateGossip returns true), or 600 s past its start has gone by.
            if (_gossipAt > 0f && now >= _gossipAt)
            {
                // late gossip, retried while its window lasts
                _gossipAt = LateGossip(p) || now > _gossipUntil ? -1f : now + 45f;
            }
            // The own mock goes before the other one and returns, so both never start in one tick;
            // a refused start retries every 30 s until 900 s after its time.
            if (_ownAt > 0f && now >= _ownAt)
            {
                if (Start(p, true, null)) _ownAt = -1f;
                else _ownAt = now < _ownUntil ? now + 30f : -1f;
                return;
            }
            if (_otherAt > 0f && now >= _otherAt)
            {
                if (Start(p, false, null)) _otherAt = -1f;
                else _otherAt = now < _otherUntil ? now + 30f : -1f;
            }
        }

        // once a day: whether someone else gets mocked today, and whether the player does
        static void Roll()
        {
            Player me = Player.m_localPlayer;
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // Also runs when EnvMan is missing, treating the day as 0.
            if (me == null || day == _day) return;
            _day = day;
            string has;
            // The stored day is compared as text; a match means this day was already rolled.
            if (me.m_customData != null && me.m_customData.TryGetValue(DayKey, out has) && has == day.ToString()) return;
            if (me.m_customData != null) me.m_customData[DayKey] = day.ToString();
            float now = Time.time;
            if (UnityEngine.Random.value < Chance)
            {
                // Each roll lands 1 to 15 minutes after the day is seen, with a 15‑minute window
                // for retries.
                _otherAt = now + UnityEngine.Random.Range(60f, 900f);
                _otherUntil = _otherAt + 900f;
            }
            if (UnityEngine.Random.value < OwnChance)
            {
                _ownAt = now + UnityEngine.Random.Range(60f, 900f);
                _ownUntil = _ownAt + 900f;
            }
        }

        // what this shoulder tells others: whether its mock may touch them, and what it is doing
        static void Publish(Player p)
        {
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null) return;
            // With no config entry the player counts as allowing mocks.
            bool ok = LetOthers == null || LetOthers.Value;
            // Written only on change, so the ZDO is not dirtied every tick; the stored flag is the
            // opposite of the setting.
            if (z.GetBool(NoMockHash, false) == ok) z.Set(NoMockHash, !ok);
            // 0 idle, 1 for the first raven, 2 for Munin, as LookFor expects.
            int me = _s == null ? 0 : (_s.Munin ? 2 : 1);
            if (z.GetInt(MockHash, 0) != me) z.Set(MockHash, me, false);
            ZDOID who = _s != null && _s.Char != null ? _s.Char.GetZDOID() : ZDOID.None;
            if (z.GetZDOID(MockTHash) != who) z.Set(MockTHash, who);
        }

        // whom this player's raven is mocking right now, read from the player's own ZDO
        internal static Character LookFor(Player pl, bool munin)
        {
            if (pl == null) return null;
            ZDO z = NetFlag.Zdo(pl, false);
            // Only a match on the asked raven counts; a mock by the other raven of the same player
            // returns null.
            if (z == null || z.GetInt(MockHash, 0) != (munin ? 2 : 1)) return null;
            ZDOID id = z.GetZDOID(MockTHash);
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            Character x = go != null ? go.GetComponent<Character>() : null;
            // The player itself and dead characters are never returned, even if the ZDO still
            // names them.
            return x != null && x != pl && !x.IsDead() ? x : null;
        }

        // a raven can jeer at all: on the shoulder, trusted enough, not a stranger, not away, fed,
        // not visiting another world
        static bool Free(Player p, bool munin)
        {
            ItemDrop.ItemData it = RavenSeat.On(p, munin);
            return it != null && Trust.Active(it) && Trust.Level(it) >= MinLevel
                && !Trust.Stranger(it, p) && !Trust.Away(it) && !Trust.Starving(it)
                && Satiety.Zone(it) > 1 && !WorldVisit.Active(munin);
        }
    }
}
