/*
 * Tracks whether each of the local player's two ravens is out on an outing and in which mode,
 * stored in the player's ZDO under one key per raven, with local arrays indexed 0 for Hugin and 1
 * for Munin. Start and StartBoth set the mode and roll an end time. Tick ends outings when that
 * time passes, then reports or grants rest, or ends them at once with a logged reason when danger
 * appears. Interrupted and Recall clear modes directly.
 */
using UnityEngine;

namespace WeldaVex;

internal static class Outing
{
    internal const int None = 0;
    internal const int Follow = 1;
    internal const int CircleRight = 2;
    internal const int CircleLeft = 3;
    internal const int WideRight = 4;
    internal const int WideLeft = 5;
    internal const int Scout = 6;
    /// <summary>
    /// Wide modes are used when sailing; the Right variants are the clockwise ones.
    /// </summary>
    internal static bool IsWide(int m) => m == WideRight || m == WideLeft;
    internal static bool Clockwise(int m) => m == CircleRight || m == WideRight;
    internal const string KeyH = "RavenWatch_OutH";
    internal const string KeyM = "RavenWatch_OutM";

    /// <summary>
    /// Passes false to NetFlag.Zdo and reads None when no ZDO comes back.
    /// </summary>
    internal static int Of(Player p, bool munin)
    {
        ZDO z = NetFlag.Zdo(p, false);
        return z == null ? None : z.GetInt(munin ? KeyM : KeyH, None);
    }

    /// <summary>
    /// The ZDO is written only when the value differs, but the local Mode mirror is always updated,
    /// even with no ZDO.
    /// </summary>
    private static void Set(Player p, bool munin, int mode)
    {
        ZDO z = NetFlag.Zdo(p, true);
        string key = munin ? KeyM : KeyH;
        if (z != null && z.GetInt(key, None) != mode)
        {
            z.Set(key, mode);
        }
        Mode[munin ? 1 : 0] = mode;
    }
    internal static bool Indoors() => Senses.Underground || Senses.Indoors;

    internal static bool On = true;
    internal static float FollowMin = 20f, FollowMax = 60f;
    internal static float CircleMin = 20f, CircleMax = 60f;
    internal static float RoadMin = 30f, RoadMax = 120f;
    internal static float SailMin = 60f, SailMax = 180f;
    internal static float ScoutSeconds = 4.5f;
    internal static float ScoutRange = 40f;
    /// <summary>
    /// Until holds end times in Time.time; Mode keeps the last mode set, so Tick can tell a
    /// finished scout.
    /// </summary>
    private static readonly float[] Until = new float[2];
    private static readonly int[] Mode = new int[2];
    internal static float LastAt = -1000f;
    internal static float RestStrength = 5f;

    internal static void Tick()
    {
        Player p = Player.m_localPlayer;
        if (p == null || (Of(p, false) == None && Of(p, true) == None))
        {
            return;
        }
        string reason = null;
        // The first matching reason wins, in this order; being hurt counts for 0.6 s.
        if (p.IsDead()) reason = "you died";
        else if (Indoors()) reason = "you went in";
        else if ((Time.time - Senses.HurtAt) < 0.6f) reason = "you were hurt";
        else if (Senses.Health01 < 0.4f) reason = "your health is low";
        else if (Senses.Jumped) reason = "you went far at once";
        else if (Senses.Swimming) reason = "you swim";
        else if (Senses.Sleeping) reason = "you sleep";
        else if (Senses.Fight) reason = "a fight";
        for (int i = 0; i < 2; i++)
        {
            bool munin = i == 1;
            int mode = Of(p, munin);
            // A reason ends any outing at once; without one, an outing ends only after its Until
            // time.
            if (mode == None || (reason == null && Time.time < Until[i]))
            {
                continue;
            }
            // Read before Set clears the mirror to None.
            int wasMode = Mode[i];
            Set(p, munin, None);
            // An early recall only logs, with no report and no rest.
            if (reason != null)
            {
                if (AnimDirector.LogOn && Plugin.Instance != null)
                    Plugin.Instance.Log("Raven anim: " + (munin ? "Munin" : "Hugin")
                        + " called back early: " + reason);
            }
            else
            {
                if (wasMode == Scout) Report(p, munin); else Quirks.OutingDone(p, munin);
                // Rest is scaled by the item on the raven's seat.
                float rest = RestStrength * Norov.RestMul(RavenSeat.On(p, munin));
                Power.Rested(munin, rest);
            }
        }
    }

    internal static bool CanGo(Player p)
    {
        // The 0.5 health limit is above Tick's 0.4 recall limit, so at 0.45 no outing can start
        // but a running one continues.
        if (p == null || p.IsDead() || Indoors() || Senses.Fight || Shoulder.Hovering(p)
            || Senses.Swimming || Senses.Sleeping || Senses.Health01 < 0.5f) return false;
        return true;
    }

    /// <summary>
    /// Ready when the raven is on the shoulder in its plain pose, not out, awake, leveled, not
    /// stuffed and not kept home by a quirk.
    /// </summary>
    internal static bool ReadyRaven(Player p, bool munin)
    {
        GameObject model = Shoulder.ModelOf(p, munin);
        if (model == null || Of(p, munin) != None) return false;
        if (!munin && Shoulder.HuginAway) return false;
        ShoulderPin pin = model.GetComponent<ShoulderPin>();
        ShoulderLife life = model.GetComponent<ShoulderLife>();
        if (pin == null || !pin.enabled || AnimDirector.Of(model) != (int)AnimState.Pos
            || life == null) return false;
        return life.Level > 0
            && !life.Sleepy
            && !Satiety.StuffedWorn(munin)
            && !Quirks.KeepsHome(p, munin);
    }

    /// <summary>
    /// Scouting takes a fixed time with no stretch; otherwise sailing beats traveling beats the
    /// mode's range, times the item stretch: 40 s of follow with stretch 1.5 gives 60 s.
    /// </summary>
    private static float Length(int mode, ItemDrop.ItemData item)
    {
        if (mode == Scout) return ScoutSeconds;
        float stretch = Norov.OutLength(item);
        if (Senses.Sailing) return UnityEngine.Random.Range(SailMin, SailMax) * stretch;
        if (Senses.Traveling) return UnityEngine.Random.Range(RoadMin, RoadMax) * stretch;
        return (mode == Follow
            ? UnityEngine.Random.Range(FollowMin, FollowMax)
            : UnityEngine.Random.Range(CircleMin, CircleMax)) * stretch;
    }

    /// <summary>
    /// Checks only the player, the model and indoors; the readiness checks are ReadyRaven's and
    /// CanGo's.
    /// </summary>
    internal static bool Start(Player p, bool munin, int mode)
    {
        if (p == null || Shoulder.ModelOf(p, munin) == null || Indoors()) return false;
        LastAt = UnityEngine.Time.time;
        Set(p, munin, mode);
        Until[munin ? 1 : 0] = UnityEngine.Time.time + Length(mode, RavenSeat.On(p, munin));
        Nicks.OnOuting(p, munin);
        if (mode != Scout)
        {
            Say(munin, mode == Follow ? "out_follow" : IsWide(mode) ? "out_sail" : "out_circle");
        }
        return true;
    }

    /// <summary>
    /// The ravens circle in opposite directions, picked at random, with Wide modes when sailing.
    /// One length is rolled for both, each is stretched by its own seat item, and Munin's end gets
    /// a further 0.5 to 2.5 s.
    /// </summary>
    internal static bool StartBoth(Player p)
    {
        if (p == null || Shoulder.ModelOf(p, false) == null
            || Shoulder.ModelOf(p, true) == null || Indoors()) return false;
        LastAt = UnityEngine.Time.time;
        bool hugin = UnityEngine.Random.value < 0.5f;
        bool sail = Senses.Sailing;
        float len = Length(CircleRight, null);
        Set(p, false, hugin ? (sail ? WideRight : CircleRight) : (sail ? WideLeft : CircleLeft));
        Set(p, true, hugin ? (sail ? WideLeft : CircleLeft) : (sail ? WideRight : CircleRight));
        Until[0] = UnityEngine.Time.time + len * Norov.OutLength(RavenSeat.On(p, false));
        Until[1] = UnityEngine.Time.time + len * Norov.OutLength(RavenSeat.On(p, true))
            + UnityEngine.Random.Range(0.5f, 2.5f);
        Say(UnityEngine.Random.value < 0.5f, "out_both");
        Nicks.OnOuting(p, false);
        Nicks.OnOuting(p, true);
        return true;
    }

    /// <summary>
    /// Looks ahead over a range scaled by the seat item and passes the enemy's localized name as
    /// "target"; Extra is cleared before and after so the value does not carry into other lines.
    /// </summary>
    private static void Report(Player p, bool munin)
    {
        Character enemy = Senses.Ahead(p,
            ScoutRange * Norov.ScoutMul(RavenSeat.On(p, munin)));
        Composer.Extra.Clear();
        if (enemy != null)
            Composer.Extra["target"] = Localization.instance != null
                ? Localization.instance.Localize(enemy.m_name) : enemy.m_name;
        Say(munin, enemy != null ? "out_scout_enemy" : "out_scout_clear", true);
        Composer.Extra.Clear();
    }

    private static void Say(bool munin, string tag) => Say(munin, tag, false);

    private static void Say(bool munin, string tag, bool news)
    {
        // Scout reports use the News voice and all other lines Talk; nothing is said while
        // Director.May refuses that voice.
        Director.Voice voice = news ? Director.Voice.News : Director.Voice.Talk;
        if (!Director.May(voice)) return;
        RavenSkills.StrikeSay(munin, tag);
        Director.Spoke(voice, 4f);
    }

    /// <summary>
    /// Acts only for a raven pinned to the local player; zeroing Until lets Tick skip the raven
    /// cleanly.
    /// </summary>
    internal static void Interrupted(UnityEngine.GameObject model)
    {
        ShoulderPin pin = model == null ? null : model.GetComponent<ShoulderPin>();
        if (pin == null || !object.ReferenceEquals(pin.Player, Player.m_localPlayer)) return;
        Set(pin.Player, pin.Munin, None);
        Until[pin.Munin ? 1 : 0] = 0f;
    }

    /// <summary>
    /// Clears both ravens with no report and no rest.
    /// </summary>
    internal static void Recall(Player p)
    {
        if (p == null) return;
        Set(p, false, None);
        Set(p, true, None);
    }
}
