/*
 * Runs a fate sequence for a player's shoulder bird and mirrors its visuals to nearby clients.
 * Play and PlayCall start the local FateShow and broadcast a routed RPC carrying the hand side and
 * flags. They then step the bird through named sit templates at TurnAt and ShakeAt. Play also
 * plays an answer at AnswerAt and ends with Tell. OnRpc rebuilds the same FateShow for a remote
 * player after sender, throttle and range checks. The static timing fields are shared with
 * FateShow, _busyUntil backs Busy, and Register must run before any RPC can be received.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

internal static class FateRite
{
    /// <summary>
    /// Register and Send both use this name, so every client must agree on it.
    /// </summary>
    private const string Rpc = "RavenWatch_FateRite";
    internal const string TurnName = "Доля перекидається";

    /// <summary>
    /// Seconds from the start of a sequence, also read by FateShow. Run waits TurnAt, then ShakeAt
    /// - TurnAt, then AnswerAt - ShakeAt, so keep TurnAt &lt;= ShakeAt &lt;= AnswerAt. With the
    /// defaults the waits are 0.95, 1.9 and 0.75.
    /// </summary>
    internal static float FlashAt = 0.9f;
    internal static float SparkSeconds = 0.6f;
    internal static float SwirlSeconds = 1.3f;
    internal static float TurnAt = 0.95f;
    internal static float ShakeAt = 2.85f;
    internal static float AnswerAt = 3.6f;
    /// <summary>
    /// Symmetric luck band: above +0.25 counts as good, below -0.25 as bad, and anything between is
    /// neutral.
    /// </summary>
    internal static float GoodLuck = 0.25f;
    internal static float CallOffAt = 3.4f;

    private static float _busyUntil;
    /// <summary>
    /// Last accepted RPC time per sender session id, used to throttle repeats in OnRpc.
    /// </summary>
    private static readonly Dictionary<long, float> HeardAt = new Dictionary<long, float>();

    internal static bool Busy => Time.time < _busyUntil;

    internal static void Register()
    {
        ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnRpc);
    }

    /// <summary>
    /// Luck and gold are read once, so the answer template and Tell agree. Without a plugin
    /// instance no coroutine can run, so the result is reported at once with no animation.
    /// </summary>
    internal static void Play(Player p, bool munin, ItemDrop.ItemData raven, string told)
    {
        float luck = Perks.Luck(raven);
        bool gold = Perks.Golden(raven);

        if (Plugin.Instance == null)
        {
            Tell(p, munin, raven, told, luck, gold);
            return;
        }
        Plugin.Instance.StartCoroutine(Run(p, munin, raven, told, luck, gold));
    }

    private static IEnumerator Run(Player p, bool munin, ItemDrop.ItemData raven, string told,
                                   float luck, bool gold)
    {
        // The busy window covers the whole sequence plus half a second, 4.1 s with the defaults.
        _busyUntil = Time.time + AnswerAt + 0.5f;

        // The side is picked once and passed to both the local show and the RPC, so every client
        // animates the same hand.
        bool right = RightSide(p, munin);

        if (RavenSkills.Animations)
        {
            BodyClips.Play(p, 2, right ? "fate_offer_r" : "fate_offer_l", 0.25f, 1f);
        }

        FateShow.Make(p, munin, right, gold, false);
        Send(p, munin, right, gold, false);

        yield return new WaitForSeconds(TurnAt);
        Act(p, munin, TurnName);

        yield return new WaitForSeconds(ShakeAt - TurnAt);
        Act(p, munin, "Струшується");

        yield return new WaitForSeconds(AnswerAt - ShakeAt);
        Act(p, munin, Answer(munin, luck, gold));
        Tell(p, munin, raven, told, luck, gold);
    }

    internal static void PlayCall(Player p, bool munin)
    {
        if (Plugin.Instance != null)
        {
            Plugin.Instance.StartCoroutine(RunCall(p, munin));
        }
    }

    private static IEnumerator RunCall(Player p, bool munin)
    {
        // A call ends after the shake step, so busy lasts CallOffAt plus half a second (3.9 s by
        // default). The show is sent with gold false and odin true.
        _busyUntil = Time.time + CallOffAt + 0.5f;

        bool right = RightSide(p, munin);

        if (RavenSkills.Animations)
        {
            BodyClips.Play(p, 2, right ? "fate_offer_r" : "fate_offer_l", 0.25f, 1f);
        }

        FateShow.Make(p, munin, right, false, true);
        Send(p, munin, right, false, true);

        yield return new WaitForSeconds(TurnAt);
        Act(p, munin, TurnName);

        yield return new WaitForSeconds(ShakeAt - TurnAt);
        Act(p, munin, "Струшується");
    }

    /// <summary>
    /// Projects the bird's offset onto the player's right vector, where zero or positive means
    /// right. With no model, munin goes left and the other bird goes right.
    /// </summary>
    private static bool RightSide(Player p, bool munin)
    {
        GameObject model = Shoulder.ModelOf(p, munin);
        if (model == null)
        {
            return !munin;
        }
        float side = Vector3.Dot(model.transform.position - p.transform.position, p.transform.right);
        return side >= 0f;
    }

    private const float SeeRange = 60f;

    /// <summary>
    /// Does nothing if the player, the bird's life component or the template is missing, or if the
    /// template is not meant for this bird.
    /// </summary>
    private static void Act(Player p, bool munin, string name)
    {
        if (p == null) { return; }
        ShoulderLife ptitsa = Shoulder.LifeOf(p, munin);
        SitTemplate takanoa = SitTemplates.Find(name);
        if (ptitsa == null || takanoa == null || !takanoa.For(munin))
        {
            return;
        }
        ptitsa.SitDirectorNow.PlayNow(ptitsa, takanoa);
    }

    /// <summary>
    /// Gold wins over luck. For example, luck -0.4 gives the bristling answer for munin and the
    /// turning-away answer for the other bird.
    /// </summary>
    private static string Answer(bool munin, float luck, bool gold)
    {
        if (gold) { return "Тріумфує"; }
        if (luck > GoodLuck) { return "Радіє здобичі"; }
        if (luck < -GoodLuck)
        {
            return munin ? "Наїжачився" : "Відвертається";
        }
        return "Розпушився";
    }

    private static void Tell(Player p, bool munin, ItemDrop.ItemData raven, string told,
                             float luck, bool gold)
    {
        // Shows the center message. Gold plays its own effect and skips the luck sound; otherwise
        // luck 0.3 picks fate_good and 0.1 picks fate_meh.
        if (p == null) { return; }

        RavenMsg.Center(p, told, 1);

        if (gold)
        {
            PerkFx.GoldRolled(p, munin, raven);
            return;
        }

        PerkFx.Say(munin,
            luck > GoodLuck ? "fate_good" : luck < -GoodLuck ? "fate_bad" : "fate_meh",
            1.0f, 0f);
    }

    private static void Send(Player p, bool munin, bool right, bool gold, bool odin)
    {
        // Nothing is broadcast while Shadow.On holds for the player. The field order here must
        // match the reads in OnRpc.
        if (ZRoutedRpc.instance == null || p == null || Shadow.On(p))
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(p.GetZDOID());
        pkg.Write(munin);
        pkg.Write(right);
        pkg.Write(gold);
        pkg.Write(odin);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
    }

    // --- RPC -------------------------------------------------------------------------------------

    private static void OnRpc(long sender, ZPackage pkg)
    {
        // The sender already built its own show locally.
        if (sender == ZDOMan.GetSessionID())
        {
            return;
        }

        ZDOID id = pkg.ReadZDOID();
        bool munin = pkg.ReadBool();
        bool right = pkg.ReadBool();
        bool gold = pkg.ReadBool();
        // odin is read only if bytes remain, so a shorter packet without it reads as false.
        bool odin = pkg.GetPos() < pkg.Size() && pkg.ReadBool();

        Player me = Player.m_localPlayer;
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        Player their = go != null ? go.GetComponent<Player>() : null;

        if (their == null || me == null || their == me)
        {
            return;
        }
        // The player object must belong to the session that sent the RPC.
        if (id.UserID != sender)
        {
            return;
        }

        // Drops a repeat from the same sender within AnswerAt (3.6 s) of the last accepted one.
        if (HeardAt.TryGetValue(sender, out float heard)
            && Time.time - heard < AnswerAt)
        {
            return;
        }
        HeardAt[sender] = Time.time;
        // Past 64 senders the whole map is cleared, which also resets every throttle.
        if (HeardAt.Count > 64)
        {
            HeardAt.Clear();
        }

        // Only shown within 60 units of the local player and when Shadow.Flagged is false.
        if (Vector3.Distance(me.transform.position, their.transform.position) > SeeRange
            || Shadow.Flagged(their))
        {
            return;
        }

        FateShow.Make(their, munin, right, gold, odin);
    }
}
