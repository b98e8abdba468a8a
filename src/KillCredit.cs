using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Who gets credited for a kill: the player who landed the last hit, and
    /// helpers who dealt a large enough share of the creature's health, whose
    /// assist is sent to their own client.
    /// </summary>
    internal static class KillCredit
    {
        private const float Window = 20f;
        private const float ShareKeep = 60f;
        private const string RpcAssist = "RavenWatch_KillAssist";
        private static readonly Dictionary<ZDOID, KeyValuePair<Player, float>> Last =
            new Dictionary<ZDOID, KeyValuePair<Player, float>>();

        internal static void Hit(Character c, Player p)
        {
            // Stale last hits, older than Window, are swept only once more than 400 creatures are
            // tracked.
            if (Last.Count > 400)
            {
                var dead = new List<ZDOID>();
                foreach (var kv in Last)
                {
                    if (Time.time - kv.Value.Value > Window) { dead.Add(kv.Key); }
                }
                foreach (ZDOID id in dead) { Last.Remove(id); }
            }
            // Each new hit replaces the record, so only the latest hitter counts as the killer.
            Last[c.GetZDOID()] = new KeyValuePair<Player, float>(p, Time.time);
        }

        /// <summary>fraction of the creature's max health a helper had to deal
        /// before the kill counts as theirs too: 0.30 by default</summary>
        internal static float AssistShare = 0.30f;

        /// <summary>what each player drew from the creature's health.
        /// Stale entries are dropped once the table grows large.</summary>
        internal static void Dealt(Character c, Player p, float lost)
        {
            // Shares older than 60 s are swept only once more than 200 creatures are tracked.
            if (Shares.Count > 200)
            {
                OldShares.Clear();
                foreach (var kv in Shares)
                {
                    if (Time.time - kv.Value.At > ShareKeep) { OldShares.Add(kv.Key); }
                }
                foreach (ZDOID id in OldShares) { Shares.Remove(id); }
            }
            ZDOID zid = c.GetZDOID();
            Share s;
            if (!Shares.TryGetValue(zid, out s)) { Shares[zid] = s = new Share(); }
            float sofar;
            s.By.TryGetValue(p, out sofar);
            // Damage adds up per player over the whole fight.
            s.By[p] = sofar + lost;
            s.At = Time.time;
        }

        private static readonly Dictionary<ZDOID, Share> Shares = new Dictionary<ZDOID, Share>();
        private static readonly List<ZDOID> OldShares = new List<ZDOID>();

        /// <summary>kept between calls: this runs on every death the crow sees</summary>
        private static readonly List<Player> HelperList = new List<Player>(2);

        private sealed class Share { public float At; public readonly Dictionary<Player, float> By = new Dictionary<Player, float>(2); }

        /// <summary>players who contributed the required share, killer aside</summary>
        internal static List<Player> Helpers(Character c, Player killer)
        {
            // The same list comes back on every call, so a caller must be done with it before
            // calling Helpers again.
            HelperList.Clear();
            ZDOID zid = c.GetZDOID();
            Share share;
            if (!Shares.TryGetValue(zid, out share)) { return HelperList; }
            // The share is used once: it is removed whether the kill is stale or not.
            Shares.Remove(zid);
            if (Time.time - share.At > ShareKeep) { return HelperList; }
            // Example: at the default 0.30, a creature with 1000 max health needs 300 damage from
            // a helper.
            float need = c.GetMaxHealth() * AssistShare;
            foreach (KeyValuePair<Player, float> kv in share.By)
            {
                // The killer is never also a helper.
                if (kv.Key != null && kv.Key != killer && kv.Value >= need) { HelperList.Add(kv.Key); }
            }
            return HelperList;
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcAssist, new Action<long, ZPackage>(OnAssist));
        }

        /// <summary>credit an assist to a helper: handled here when the helper
        /// is the local player, otherwise routed to the helper's client</summary>
        internal static void SendAssist(Player helper, Character c, string prefab, string token, int stars, bool boss)
        {
            ZPackage pkg = new ZPackage();
            // The fields are read back in the same order in Assisted: id, prefab, token, stars,
            // boss.
            pkg.Write(c.GetZDOID());
            pkg.Write(prefab ?? "");
            pkg.Write(token ?? "");
            pkg.Write(stars);
            pkg.Write(boss);
            if (helper == Player.m_localPlayer)
            {
                // Rewinds the package so the local player reads it exactly as a receiving client
                // would.
                pkg.SetPos(0);
                Assisted(pkg);
                return;
            }
            if (ZRoutedRpc.instance != null)
            {
                // Sent to the helper's own client, found by the user id in the helper's ZDOID.
                ZRoutedRpc.instance.InvokeRoutedRPC(helper.GetZDOID().UserID, RpcAssist, new object[] { pkg });
            }
        }

        private static void OnAssist(long sender, ZPackage pkg)
        {
            try
            {
                Assisted(pkg);
            }
            catch (Exception e)
            {
                // A bad package only logs a warning and never throws into the RPC handler.
                Debug.LogWarning("[RavenWatch] kill assist unreadable: " + e.Message);
            }
        }

        private static void Assisted(ZPackage pkg)
        {
            if (Player.m_localPlayer == null) { return; }
            ZDOID id = pkg.ReadZDOID();
            string prefab = pkg.ReadString();
            string token = pkg.ReadString();
            int stars = pkg.ReadInt();
            bool boss = pkg.ReadBool();
            Power.OnAssist(boss ? 1 : 0, stars, prefab, token);
            // Dying is set only while errands handle the kill, and finally clears it even if that
            // throws.
            ErrandHow.Dying = id;
            try { Errands.OnKill(prefab, token, stars, boss, false); }
            finally { ErrandHow.Dying = ZDOID.None; }
        }

        private static Character _lastDead;
        private static Player _lastKiller;

        internal static void Died(Character c, Player killer)
        {
            _lastDead = c;
            _lastKiller = killer;
        }

        /// <summary>the player who killed this creature, if it is the last
        /// death recorded</summary>
        internal static Player KillerOf(Character c)
        {
            // Only the most recent death is kept, so asking about any earlier creature gives null.
            return (c != null && object.ReferenceEquals(c, _lastDead)) ? _lastKiller : null;
        }

        /// <summary>remove and return the attributed player, or null if the
        /// last hit was too long ago to be the same kill.</summary>
        internal static Player Take(Character c)
        {
            ZDOID id = c.GetZDOID();
            KeyValuePair<Player, float> rec;
            if (!Last.TryGetValue(id, out rec)) { return null; }
            Last.Remove(id);
            // The record is removed even when stale; a last hit more than 20 s ago gives no
            // killer.
            return (rec.Key != null && Time.time - rec.Value <= Window) ? rec.Key : null;
        }

        /// <summary>a kill credited to the local player</summary>
        internal static void Mine(Character c, string token, int boss, int stars, string prefab, bool tamed, bool raven, bool own, ZDOID id)
        {
            Diary.Killed(c, token);
            Diary.Add(Ev.Kill, token, boss);
            // With a raven kill while Whirl is quiet, only the diary entry is made.
            if (raven && Whirl.Quiet()) { return; }

            Player sp = Player.m_localPlayer;
            // Without a live character, a prefab that is not a monster counts as an animal.
            bool animal = c != null ? c.m_faction == Character.Faction.AnimalsVeg
                                    : !MuninDeeds.Monster(prefab);

            Memory.OnKill(token, stars);
            if (!tamed && !animal) { FightJudge.Kill(stars, boss == 1); }
            if (!tamed) { Habits.Killed(animal); }
            Bath.Killed();
            Power.OnKill(boss, stars, prefab, tamed, token);
            if (!tamed) { HuginChores.OnKilled(id, boss == 1); }
            PerkFx.OnKill(sp, boss == 1, tamed);

            ErrandHow.Dying = id;
            try { if (!tamed) { Errands.OnKill(prefab, token, stars, boss == 1, raven); } }
            finally { ErrandHow.Dying = ZDOID.None; }

            // A tamed creature's kill counts for power and perks only; errands are skipped above,
            // and requests, story and nicknames are skipped from here.
            if (tamed) { return; }
            Requests.OnKill(prefab, token, stars, boss == 1, raven, own && !raven);
            StoryBus.Kill(prefab, stars, boss == 1);
            Nicks.OnKill(sp, stars, raven);
            BindRun.OnKill(sp);
        }
    }
}
