/*
 * Manages timed outings of two ravens, Hugin at index 0 and Munin at index 1. Each raven's mode is
 * stored in the player's ZDO and mirrored locally, with end times kept only on this client. Start,
 * StartBoth and StartHunt set a mode and an end time. Tick ends each outing at its time, or at
 * once when a call-back reason holds, and Interrupted and Recall clear modes directly. A hunt's
 * prey is kept in the ZDO as a "UserID:ID" string that Prey parses back.
 */
using UnityEngine;

namespace WeldaVex
{
    internal static class Outing
    {
        internal static bool On = true;

        /// <summary>
        /// Outing length ranges in seconds; only follow, circle, road and sail lengths are scaled
        /// by the Norov multiplier.
        /// </summary>
        internal static float FollowMin = 20f, FollowMax = 60f;
        internal static float CircleMin = 20f, CircleMax = 60f;
        internal static float RoadMin = 30f, RoadMax = 120f;
        internal static float SailMin = 60f, SailMax = 180f;
        internal static float HuntMin = 9f, HuntMax = 14f;
        internal static float ScoutSeconds = 4.5f;
        internal static float ScoutRange = 40f;

        /// <summary>
        /// Right and Left choose the circling direction; the Wide variants are used while sailing.
        /// </summary>
        internal const int None = 0, Follow = 1, CircleRight = 2, CircleLeft = 3,
            WideRight = 4, WideLeft = 5, Scout = 6, Hunt = 7;
        internal static bool IsWide(int m) { return m == WideRight || m == WideLeft; }
        internal static bool Clockwise(int m) { return m == CircleRight || m == WideRight; }
        internal const string HuntH = "RavenWatch_OutTH";
        internal const string HuntM = "RavenWatch_OutTM";
        internal const string KeyH = "RavenWatch_OutH", KeyM = "RavenWatch_OutM";
        /// <summary>
        /// Per-raven end time and last mode; these exist only on this client.
        /// </summary>
        static readonly float[] Until = new float[2];
        static readonly int[] Mode = new int[2];

        /// <summary>
        /// Reads without creating the ZDO; with no ZDO the result is None.
        /// </summary>
        internal static int Of(Player p, bool munin)
        {
            var z = NetFlag.Zdo(p, false);
            return z != null ? z.GetInt(munin ? KeyM : KeyH, None) : None;
        }

        /// <summary>
        /// Writes only when the stored value differs, but always updates the local mirror.
        /// </summary>
        static void Set(Player p, bool munin, int mode)
        {
            var z = NetFlag.Zdo(p, true);
            string key = munin ? KeyM : KeyH;
            if (z != null && z.GetInt(key, None) != mode) z.Set(key, mode);
            Mode[munin ? 1 : 0] = mode;
        }

        internal static bool Indoors() { return Senses.Underground || Senses.Indoors; }

        /// <summary>
        /// Ends each raven that has a mode, either at its end time or at once when a call-back
        /// reason holds; the first matching reason wins. Until starts at 0, so a mode with no end
        /// time set on this client ends on the first tick.
        /// </summary>
        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || (Of(p, false) == None && Of(p, true) == None)) return;
            string gone = null;
            if (p.IsDead()) gone = "you died";
            else if (Indoors()) gone = "you went in";
            else if (Time.time - Senses.HurtAt < 0.6f) gone = "you were hurt";
            else if (Senses.Health01 < 0.4f) gone = "your health is low";
            else if (Senses.Jumped) gone = "you went far at once";
            else if (Senses.Swimming) gone = "you swim";
            else if (Senses.Sleeping) gone = "you sleep";
            else if (Senses.Fight) gone = "a fight";
            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                if (Of(p, munin) == None || (gone == null && Time.time < Until[i])) continue;
                int was = Mode[i];
                Set(p, munin, None);
                // An early call-back only logs; there is no report, finish or rest.
                if (gone != null)
                {
                    if (AnimDirector.LogOn && Plugin.Instance != null)
                        Plugin.Instance.Log("Raven anim: " + (munin ? "Munin" : "Hugin") + " called back early: " + gone);
                    continue;
                }
                // Rest is RestStrength times the seat multiplier, so 5 × 1.2 = 6.
                if (was == Scout) Report(p, munin); else Quirks.OutingDone(p, munin);
                Power.Rested(munin, RestStrength * Norov.RestMul(RavenSeat.On(p, munin)));
            }
        }

        /// <summary>
        /// Starting needs health of at least 0.5, while Tick recalls only below 0.4, so at 0.45 a
        /// raven already out stays out but none can leave.
        /// </summary>
        internal static bool CanGo(Player p)
        {
            return p != null && !p.IsDead() && !Indoors() && !Senses.Fight
                && !Shoulder.Hovering(p)
                && !Senses.Swimming && !Senses.Sleeping && Senses.Health01 >= 0.5f;
        }

        internal static bool ReadyRaven(Player p, bool munin)
        {
            var m = Shoulder.ModelOf(p, munin);
            if (m == null || Of(p, munin) != None) return false;
            if (!munin && Shoulder.HuginAway) return false;
            var pin = m.GetComponent<ShoulderPin>();
            var life = m.GetComponent<ShoulderLife>();
            if (pin == null || !pin.enabled || AnimDirector.Of(m) != ShoulderAnim.Kind.Perched) return false;
            if (life == null) return false;
            return life.Level > 0 && !life.Sleepy && !Satiety.StuffedWorn(munin)
                && !Quirks.KeepsHome(p, munin);
        }

        /// <summary>
        /// Scout always lasts ScoutSeconds and a hunt 9–14 s. Otherwise sailing takes priority over
        /// traveling, which takes priority over the follow or circle ranges; a circle roll of 40
        /// with a multiplier of 1.5 gives 60 s.
        /// </summary>
        static float Length(int mode, ItemDrop.ItemData item)
        {
            if (mode == Scout) return ScoutSeconds;
            if (mode == Hunt) return UnityEngine.Random.Range(HuntMin, HuntMax);
            float norov = Norov.OutLength(item);
            if (Senses.Sailing) return UnityEngine.Random.Range(SailMin, SailMax) * norov;
            if (Senses.Traveling) return UnityEngine.Random.Range(RoadMin, RoadMax) * norov;
            return (mode == Follow ? UnityEngine.Random.Range(FollowMin, FollowMax)
                                   : UnityEngine.Random.Range(CircleMin, CircleMax)) * norov;
        }

        /// <summary>
        /// A scout starts silently and speaks only in Report.
        /// </summary>
        internal static bool Start(Player p, bool munin, int mode)
        {
            if (p == null || Shoulder.ModelOf(p, munin) == null || Indoors()) return false;
            LastAt = Time.time;
            Set(p, munin, mode);
            Until[munin ? 1 : 0] = Time.time + Length(mode, RavenSeat.On(p, munin));
            Nicks.OnOuting(p, munin);
            if (mode == Hunt) Say(munin, "out_hunt");
            else if (mode != Scout) Say(munin, mode == Follow ? "out_follow" : IsWide(mode) ? "out_sail" : "out_circle");
            return true;
        }

        internal static bool StartHunt(Player p, bool munin, ZDOID bird)
        {
            var z = NetFlag.Zdo(p, true);
            if (z == null) return false;
            // Prey is stored before the hunt starts so that Prey can rebuild the ZDOID.
            z.Set(munin ? HuntM : HuntH, bird.UserID + ":" + bird.ID);
            return Start(p, munin, Hunt);
        }

        /// <summary>
        /// Returns null when the key is empty or malformed, the ids do not parse, or the scene has
        /// no instance for that id.
        /// </summary>
        internal static Transform Prey(Player p, bool munin)
        {
            var z = NetFlag.Zdo(p, false);
            string s = z != null ? z.GetString(munin ? HuntM : HuntH, "") : "";
            var parts = s.Split(':');
            if (parts.Length != 2) return null;
            long user; uint id;
            if (!long.TryParse(parts[0], out user) || !uint.TryParse(parts[1], out id)
                || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(new ZDOID(user, id));
            return go != null ? go.transform : null;
        }

        /// <summary>
        /// Both ravens fly with opposite direction names and use the wide modes when sailing, so
        /// Hugin's WideRight pairs with Munin's WideLeft. One base length is rolled and scaled by
        /// each raven's own multiplier, and Munin gets 0.5–2.5 s extra so the two returns are
        /// staggered.
        /// </summary>
        internal static bool StartBoth(Player p)
        {
            if (p == null || Shoulder.ModelOf(p, false) == null || Shoulder.ModelOf(p, true) == null || Indoors()) return false;
            LastAt = Time.time;
            bool cw = UnityEngine.Random.value < 0.5f, both = Senses.Sailing;
            float baseLen = Length(CircleRight, null);
            Set(p, false, cw ? (both ? WideRight : CircleRight) : (both ? WideLeft : CircleLeft));
            Set(p, true,  cw ? (both ? WideLeft : CircleLeft) : (both ? WideRight : CircleRight));
            Until[0] = Time.time + baseLen * Norov.OutLength(RavenSeat.On(p, false));
            Until[1] = Time.time + baseLen * Norov.OutLength(RavenSeat.On(p, true)) + UnityEngine.Random.Range(0.5f, 2.5f);
            Say(UnityEngine.Random.value < 0.5f, "out_both");
            Nicks.OnOuting(p, false);
            Nicks.OnOuting(p, true);
            return true;
        }

        /// <summary>
        /// Looks ahead ScoutRange (40) times the scout multiplier. Composer.Extra is shared, so it
        /// is cleared before and after to keep "target" out of other lines.
        /// </summary>
        static void Report(Player p, bool munin)
        {
            var foe = Senses.Ahead(p, ScoutRange * Norov.ScoutMul(RavenSeat.On(p, munin)));
            var s = Composer.Extra;
            s.Clear();
            if (foe != null) s["target"] = Localization.instance != null ? Lang.Game(foe.m_name) : foe.m_name;
            Say(munin, foe != null ? "out_scout_enemy" : "out_scout_clear", true);
            s.Clear();
        }

        static void Say(bool munin, string tag) { Say(munin, tag, false); }

        /// <summary>
        /// News lines use the Report voice and others the Idle voice; nothing is said when
        /// Director.May refuses.
        /// </summary>
        static void Say(bool munin, string tag, bool news)
        {
            var v = news ? Director.Voice.Report : Director.Voice.Idle;
            if (!Director.May(v)) return;
            RavenSkills.StrikeSay(munin, tag);
            Director.Spoke(v, 4f);
        }

        /// <summary>
        /// Acts only for the local player's own raven, clearing its mode and end time without rest
        /// or report.
        /// </summary>
        internal static void Interrupted(GameObject model)
        {
            var pin = model != null ? model.GetComponent<ShoulderPin>() : null;
            if (pin == null || !ReferenceEquals(pin.Player, Player.m_localPlayer)) return;
            Set(pin.Player, pin.Munin, None);
            Until[pin.Munin ? 1 : 0] = 0f;
        }

        /// <summary>
        /// Clears both modes but leaves end times, which the next Start sets again.
        /// </summary>
        internal static void Recall(Player p)
        {
            if (p == null) return;
            Set(p, false, None);
            Set(p, true, None);
        }
        internal static float LastAt = -1000f;
        internal static float RestStrength = 5f;
    }
}
