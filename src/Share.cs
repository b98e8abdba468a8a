using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
// ---------- SHARING FOOD ----------
//
// "Наталюють їжею" — feeding the ravens in 2.2.5 was the player's job alone: everything
// poured into a shared belly that nobody else could reach. Now a raven that has eaten its
// fill every so often gives some of it to whatever is truly starving:
//
//   - your own weaker one — she goes among you wherever you are
//   - another player's raven in your party, when you stand near — handed over alive, so
//     unlike the carcass pile this spends no wild animals at all
//
// It moves nothing into the world, so it costs no entities: only a change in one number on
// one item. Every grant re-checks its own conditions the moment before it lands.

internal static class Share
{
    internal static bool Enabled = true;
    internal static float ShareFill = 12f;
    internal static float LookEvery = 20f;

    // Your own two: how often one of them shops for the other at most, and how often it
    // actually manages it.
    internal static float OwnChance = 0.5f;
    internal static float OwnGapMinutes = 15f;

    // Another player's raven, while you stand with yours close enough.
    internal static float FriendChance = 0.4f;
    internal static float FriendGapMinutes = 25f;

    private static float _ownNext = -1f;
    private static readonly float[] FriendNext = { -1f, -1f };
    internal const string HungryKey = "RavenWatch_Hungry";
    private const string Rpc = "RavenWatch_ShareFood";

    // When each peer's last gift landed: one gift per peer per five minutes.
    private static readonly Dictionary<long, float> GotAt = new Dictionary<long, float>();
    private static float _lookAt;

    private static bool CanGive(Player me, bool munin)
    {
        return RavenSeat.On(me, munin) is ItemDrop.ItemData r && Trust.Active(r) && !Trust.Stranger(r, me) && !Trust.Away(r) &&
               !Perches.On(r) && Satiety.Value(r) >= 40f + ShareFill && Quirks.Sulk(me, munin) == null && Shoulder.Settled(me, munin, 3f);
    }

    private static bool IsHungry(ItemDrop.ItemData r) => r != null && Trust.Active(r) && !Trust.Away(r) && Satiety.Zone(r) <= 1;

    internal static void Tick(Player me)
    {
        // The timer moves before the Enabled and Senses checks, so the hungry flag is still
        // published every LookEvery seconds even while sharing is off or blocked.
        if (me == null || Time.time < _lookAt) return;
        _lookAt = Time.time + LookEvery;
        Publish(me);
        // The Senses gate: no sharing while fighting, sleeping or swimming.
        if (!Enabled || me.IsDead() || (Senses.Ready && (Senses.Fight || Senses.Sleeping || Senses.Swimming))) return;
        if (Own(me)) return;
        Friend(me);
    }

    // Posts whether each of your two is asking to be fed, kept on the player so another
    // machine can read it too.
    private static void Publish(Player me)
    {
        ZDO z = NetFlag.Zdo(me, true);
        if (z == null) return;
        // Bit 1 is the first raven and bit 2 Muninn; the value is written only when it changes, so
        // an unchanged state sends nothing over the network.
        int v = (IsHungry(RavenSeat.On(me, false)) ? 1 : 0) | (IsHungry(RavenSeat.On(me, true)) ? 2 : 0);
        if (z.GetInt(HungryKey, 0) != v) z.Set(HungryKey, v);
    }

    internal static bool HungryOn(Player o, bool munin)
    {
        ZDO z = NetFlag.Zdo(o, false);
        return z != null && (z.GetInt(HungryKey, 0) & (munin ? 2 : 1)) != 0;
    }
    private static bool Own(Player me)
    {
        // The first tick only arms the timer, half a normal gap (OwnGapMinutes * 30 seconds, 7.5
        // minutes at 15), so a fresh session never shares at once.
        if (_ownNext < 0f) { _ownNext = Time.time + OwnGapMinutes * 30f; return false; }   // a delay, not a veto
        if (Time.time < _ownNext) return false;
        // Each is offered in turn, and either one may be the full one.
        foreach (bool munin in new[] { false, true })
        {
            var giver = RavenSeat.On(me, munin); var hungry = RavenSeat.On(me, !munin);
            if (!IsHungry(hungry) || !Shoulder.Settled(me, !munin, 3f) || !CanGive(me, munin)) continue;
            // The gap restarts before the chance roll, so a failed roll or a hushed pair still
            // waits the full OwnGapMinutes * 60 seconds (15 minutes at 15).
            _ownNext = Time.time + OwnGapMinutes * 60f;
            if (UnityEngine.Random.value > OwnChance * Norov.ShareW(giver) || RavenSkills.Hushed(me)) return false;
            // Both sides move by the same ShareFill, so the pair's total satiety is unchanged;
            // CanGive kept the giver at 40 + ShareFill or more, so it ends at 40 or above.
            Satiety.Change(giver, -ShareFill); Satiety.Change(hungry, ShareFill);
            Shown(me, munin);
            me.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} поділився їжею з {1} · ситість +{2}", Plugin.RavenName(munin), Plugin.RavenNameIns(!munin), Mathf.RoundToInt(ShareFill)), 0, RavenItem.Icon(munin));
            if (Director.May(Director.Voice.Fireside)) Words(me, munin);
            return true;
        }
        return false;
    }
    private static void Shown(Player me, bool giver)
    {
        var a = Shoulder.LifeOf(me, giver); var b = Shoulder.LifeOf(me, !giver);
        if (a != null) a.Act("Зазирає в торбу");
        if (b != null) b.Act("Радіє здобичі", 1.4f);
    }
    private static void Words(Player me, bool giver)
    {
        string a = Satiety.Say(me, giver, "pair_share_give"); if (string.IsNullOrEmpty(a)) return;
        string b = Satiety.Say(me, !giver, "pair_share_thanks");
        if (string.IsNullOrEmpty(b)) return;
        var lines = new List<TalkBubble.Line> { new TalkBubble.Line { Munin = giver, Text = a }, new TalkBubble.Line { Munin = !giver, Text = b } };
        TalkBubble.Play(me, lines, true); RavenTalk.Send(me, lines);
        Director.Spoke(Director.Voice.Fireside, TalkBubble.Pace(a) + TalkBubble.Pace(b) + 2f);
    }

    // ---- To another player's raven ----
    private static void Friend(Player me)
    {
        // Either of yours, not both.
        foreach (bool my in new[] { false, true })
        {
            int g = my ? 1 : 0;
            // Each raven's first look only arms its own timer at a third of the gap
            // (FriendGapMinutes * 20 seconds, about 8 minutes at 25) and then lets the other raven
            // try.
            if (FriendNext[g] < 0f) { FriendNext[g] = Time.time + FriendGapMinutes * 20f; continue; }
            if (Time.time < FriendNext[g] || !CanGive(me, my)) continue;
            // The one whose pair does best with this raven, among the hungry nearby ones.
            Player best = null; bool bestTM = false; float bestScore = Bonds.FriendAt;
            foreach (var o in Player.GetAllPlayers())
            {
                if (o == null || o == me || o.IsDead() || Shadow.Flagged(o) || Vector3.Distance(o.transform.position, me.transform.position) > Bonds.VisitRange) continue;
                foreach (bool tm in new[] { false, true })
                {
                    if (!HungryOn(o, tm) || Shoulder.ModelOf(o, tm) == null) continue;
                    float s = Bonds.PairScore(me, my, o, tm);
                    if (s >= bestScore) { bestScore = s; best = o; bestTM = tm; }
                }
            }
            if (best == null) continue;
            // Once a target exists, the gap is spent whatever the roll gives; only a trip that
            // starts ends the loop, otherwise the second raven gets its turn.
            FriendNext[g] = Time.time + FriendGapMinutes * 60f;
            if (UnityEngine.Random.value <= FriendChance && Bonds.StartShare(me, my, best, bestTM)) break;   // went; if not, try the next raven
        }
    }

    // ---- The delivery, to the giver ----
    internal static void Hand(Player me, bool my, Player o, bool tm)
    {
        if (RavenSeat.On(me, my) is not ItemDrop.ItemData g) return;
        long pid = JointPlay.PeerOf(o);
        if (pid == 0 || ZRoutedRpc.instance == null) return;
        // Only the giver's satiety is taken here; the receiving machine adds its own share and may
        // refuse, so the food is not returned on refusal.
        Satiety.Change(g, -ShareFill);
        // The pair is sent as who it is about, not as which slot: yours may be Muninn.
        var pkg = new ZPackage(); pkg.Write(me.GetPlayerName()); pkg.Write(my); pkg.Write(tm);
        ZRoutedRpc.instance.InvokeRoutedRPC(pid, Rpc, pkg);
        me.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} відніс поїсти {1} гравця {2}", Plugin.RavenName(my), Plugin.RavenNameDat(tm), o.GetPlayerName()), 0, RavenItem.Icon(my));
    }

    // ---- The arrival, on the other machine ----
    internal static void Register()
    {
        ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnHand);
    }

    private static void OnHand(long sender, ZPackage pkg)
    {
        pkg.ReadString();      // the giver's name
        bool theirs = pkg.ReadBool();    // the giver's raven that brought the food
        bool mine = pkg.ReadBool();      // your raven, the one being fed
        var local = Player.m_localPlayer;
        Player o = null;
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p != local && JointPlay.PeerOf(p) == sender) { o = p; break; }

        ItemDrop.ItemData g = local != null ? RavenSeat.On(local, mine) : null;
        // The extra 10 units allow for movement between sending and arrival, so a giver who was in
        // VisitRange is not dropped at the edge.
        if (o == null || g == null || Vector3.Distance(o.transform.position, local.transform.position) > Bonds.VisitRange + 10f) return;
        // Once per giver each few minutes: the gift moves your raven, so a peer who offers
        // twice is asking to be paid twice.
        if (GotAt.TryGetValue(sender, out float at) && Time.time - at < 300f) return;
        // The time is stamped before the zone and bond checks, so a refused gift still uses up
        // that peer's five minutes.
        GotAt[sender] = Time.time;
        // Past 16 peers the whole table is wiped, which also clears every peer's five-minute wait.
        if (GotAt.Count > 16) GotAt.Clear();   // kept small
        // The receiver accepts up to zone 2, one looser than IsHungry's zone 1, so a raven that
        // ate a little in transit is still fed.
        if (Satiety.Zone(g) > 2 || Bonds.Score(local, mine, o, theirs) <= Bonds.EnemyAt) return;
        Satiety.Change(g, ShareFill);
        Bonds.Change(local, mine, o, theirs, Bonds.ShareGain);
        BondLog.Note(g, o, theirs, 6);
        People.OnFed(g, mine, o);
        ShoulderLife l = Shoulder.LifeOf(local, mine);
        if (l != null) l.Act("Радіє здобичі", 0.5f);
        string msg = Lang.F("{0} гравця {1} приніс поїсти твоєму {2} · ситість +{3}", Plugin.RavenName(theirs), o.GetPlayerName(), Plugin.RavenNameDat(mine), Mathf.RoundToInt(ShareFill));
        local.Message(MessageHud.MessageType.TopLeft, msg, 0, RavenItem.Icon(mine));
    }

    // ---- Admin surface ----
    // Own executes when the full and the hungry one are both standing-settled at home.
    // Friend executes when a hungry peer raven sits within VisitRange.
    internal static string Cmd(Player p)
    {
        if (p == null) return "No player.";
        // Forced: no gap and no chance stand in the way.
        _ownNext = 0f; FriendNext[0] = FriendNext[1] = 0f; _lookAt = 0f;
        // The real chances are restored in finally, even when Own returns early or something
        // throws.
        float oc = OwnChance, fc = FriendChance; OwnChance = FriendChance = 1f;
        try
        {
            Publish(p);   // the hungry signal for peers
            if (Own(p)) return "Share: your two.";
            Friend(p);
            return Bonds.Visiting ? "Share: off to a friend." : "Share: nobody to give to (one hungry, the other fed above 52?).";
        }
        finally { OwnChance = oc; FriendChance = fc; }
    }

    internal static void Reset()
    {
        // -1 makes the next tick arm the timers afresh instead of firing straight away.
        _ownNext = -1f; FriendNext[0] = FriendNext[1] = -1f; _lookAt = 0f;
    }
}
}
