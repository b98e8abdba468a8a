/*
 * Sends each raven away from the shoulder for a timed outing and brings it back. Index 0 is Hugin
 * and 1 is Munin in every per-bird array, and the same munin flag picks H or M keys on the
 * player's network object. Start, StartBoth, StartHunt and StartFish store a mode and an end time;
 * Tick ends outings, early or on time. On a normal end it reports a scout, credits a catch or
 * finds, and grants rest; Interrupted and Recall only clear the mode.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Out on the wing with no one at the wrist. A raven with an outing to go to
    // leaves the shoulder for a while and comes back when the time is up.
    internal static class Outing
    {
        internal static bool On = true;
        /// <summary>
        /// Seconds per kind of outing: Length draws a float between each pair and scales it by the
        /// seated item's Norov.OutLength.
        /// </summary>
        internal static float FollowMin  = 20f, FollowMax  = 60f;
        internal static float CircleMin  = 20f, CircleMax  = 60f;
        internal static float RoadMin    = 30f, RoadMax    = 120f;
        internal static float SailMin    = 60f, SailMax    = 180f;

        internal static float ScoutSeconds = 4.5f;
        internal static float ScoutRange   = 40f;
        /// <summary>
        /// Set true only by FishDone; when the outing ends it decides whether WorldVisit.FishCaught
        /// is called.
        /// </summary>
        private static readonly bool[] FishDoneAt = new bool[2];
        /// <summary>
        /// Circling comes in right or left, narrow or wide; StartBoth picks the wide pair while
        /// sailing.
        /// </summary>
        internal const int None = 0, Follow = 1, CircleRight = 2, CircleLeft = 3,
                           WideRight = 4, WideLeft = 5, Scout = 6, Hunt = 7, Fish = 8;
        internal static bool IsWide(int m) { return m == WideRight || m == WideLeft; }
        internal static bool Clockwise(int m) { return m == CircleRight || m == WideRight; }
        /// <summary>
        /// Time.time at which each bird's outing ends.
        /// </summary>
        private static readonly float[] Until = new float[2];
        /// <summary>
        /// Local mirror of the last mode set, read in Tick as what just ended, since Set clears the
        /// stored mode first.
        /// </summary>
        private static readonly int[]   Mode  = new int[2];
        /// <summary>
        /// Seconds before the end time at which finds are handed over.
        /// </summary>
        internal static float LootLead = 6f;
        /// <summary>
        /// Keys holding the prey's ZDOID as "UserID:ID", the form Prey parses back.
        /// </summary>
        internal const string HuntH = "RavenWatch_OutTH", HuntM = "RavenWatch_OutTM";
        /// <summary>
        /// True once finds were delivered on this outing, so the end of it does not grant them
        /// again.
        /// </summary>
        private static readonly bool[] Looted = new bool[2];
        // Tossed by hand: the return credits no rest.
        private static readonly bool[] Tossed = new bool[2];
        internal const string KeyH = "RavenWatch_OutH", KeyM = "RavenWatch_OutM";
        internal static float LastAt = -1000f;
        /// <summary>
        /// Base rest credited on an ordinary return, scaled by Norov.RestMul of the seated item.
        /// </summary>
        internal static float RestStrength = 5f;
        internal const string FishH = "RavenWatch_OutFH", FishM = "RavenWatch_OutFM",
                              FishTH = "RavenWatch_OutFTH", FishTM = "RavenWatch_OutFTM";
        /// <summary>
        /// The whole length of a fishing outing; FishDone can end it sooner.
        /// </summary>
        internal static float FishMost = 30f;

        // Where the bird was sent to fish, and how long it hangs there.
        internal static bool FishSpot(Player p, bool munin, out Vector3 water, out float hang)
        {
            var z = NetFlag.Zdo(p, false);
            water = z != null ? z.GetVec3(munin ? FishM : FishH, Vector3.zero) : Vector3.zero;
            hang  = z != null ? z.GetFloat(munin ? FishTM : FishTH, 3f) : 3f;
            // A zero vector means no spot: a missing ZDO or key yields zero and false, and hang
            // falls back to 3.
            return water != Vector3.zero;
        }

        /// <summary>
        /// Writes spot and hang time before calling Start, and returns Start's result, so the
        /// values can stay stored even when Start refuses.
        /// </summary>
        internal static bool StartFish(Player p, bool munin, Vector3 water, float hang)
        {
            var z = NetFlag.Zdo(p, true);
            if (z == null) return false;
            z.Set(munin ? FishM : FishH, water);
            z.Set(munin ? FishTM : FishTH, hang);
            FishDoneAt[munin ? 1 : 0] = false;   // answered only by this cast's own strike
            return Start(p, munin, Fish);
        }

        // The bird has taken something off the water. The outing ends the
        // instant the line came in.
        internal static void FishDone(Player p, bool munin)
        {
            // Only the local player's bird, and only while it is out fishing.
            if (p == null || !object.ReferenceEquals(p, Player.m_localPlayer)
                || Of(p, munin) != Fish) return;
            FishDoneAt[munin ? 1 : 0] = true;
            // Min can only bring the end forward; the next Tick finds Time.time no longer below
            // Until, ends the outing and credits the catch.
            Until[munin ? 1 : 0] = Mathf.Min(Until[munin ? 1 : 0], Time.time);
        }

        // What a bird has its eye on, or null once it is gone.
        internal static Transform Prey(Player p, bool munin)
        {
            var z = NetFlag.Zdo(p, false);
            string key = z != null ? z.GetString(munin ? HuntM : HuntH, "") : "";
            string[] parts = key.Split(':');
            long lo;
            uint hi;
            // Anything but exactly two numeric parts, such as an empty key, gives null; "123:45"
            // becomes ZDOID(123, 45).
            if (parts.Length != 2 || !long.TryParse(parts[0], out lo)
                || !uint.TryParse(parts[1], out hi) || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(new ZDOID(lo, hi));
            return go != null ? go.transform : null;
        }

        internal static bool StartHunt(Player p, bool munin, ZDOID bird)
        {
            var z = NetFlag.Zdo(p, true);
            if (z == null) return false;
            z.Set(munin ? HuntM : HuntH, bird.UserID + ":" + bird.ID);
            bool ok = Start(p, munin, Hunt);
            if (ok && Plugin.Instance != null)
            {
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(bird) : null;
                Plugin.Instance.Log("Outing: " + Plugin.RavenName(munin) + " hunts "
                    + (go != null ? Utils.GetPrefabName(go) + " " + Mathf.RoundToInt(Vector3.Distance(go.transform.position, p.transform.position)) + " m off" : "a bird"));
            }
            return ok;
        }

        /// <summary>
        /// Read from the player's network flag, not from the local Mode array.
        /// </summary>
        internal static int Of(Player p, bool munin)
        {
            return NetFlag.Mode(p, munin ? KeyM : KeyH);
        }

        // The wedge an owner chose for this partner.
        internal static float RingOf(Player p, bool munin)
        {
            return NetFlag.Ring(p, munin ? KeyM : KeyH);
        }

        /// <summary>
        /// Keeps the network flag and the local mirror in step.
        /// </summary>
        private static void Set(Player p, bool munin, int mode)
        {
            NetFlag.SetMode(p, munin ? KeyM : KeyH, mode);
            Mode[munin ? 1 : 0] = mode;
        }

        private static void Finds(Player p, bool munin)
        {
            // When Quirks.OutingDone returns true, no loot is handed over.
            if (!Quirks.OutingDone(p, munin)) RavenLoot.After(p, munin);
        }

        internal static bool Indoors()
        {
            return Senses.Underground || Senses.Indoors;
        }

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Returns early unless at least one bird is out.
            if (p == null || (Of(p, false) == None && Of(p, true) == None)) return;

            // The first matching reason wins, in this order, and calls back both birds this tick.
            string cut = null;
            if (p.IsDead()) cut = "you died";
            else if (Indoors()) cut = "you went in";
            else if (Time.time - Senses.HurtAt < 0.6f) cut = "you were hurt";
            else if (Senses.Health01 < 0.4f) cut = "your health is low";
            else if (Senses.Jumped) cut = "you went far at once";
            else if (Senses.Swimming) cut = "you swim";
            else if (Senses.Sleeping) cut = "you sleep";
            else if (Senses.Fight) cut = "a fight";

            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                if (Of(p, munin) == None) continue;
                // Example: Until 100 and LootLead 6 hand over finds once at Time.time 94 or later,
                // while the bird is still away.
                if (cut == null && Time.time < Until[i])
                {
                    // What is found while it is away rides back with it, a little
                    // before the outing ends. Not for scouts and fishing.
                    if (!Looted[i] && Mode[i] != Scout && Mode[i] != Fish
                            && Until[i] - Time.time <= LootLead)
                    {
                        Looted[i] = true;
                        Finds(p, munin);
                    }
                    continue;
                }

                // Read before Set overwrites Mode[i] with None.
                int was = Mode[i];
                Set(p, munin, None);
                // A bird called back early gets no report, catch, finds or rest.
                if (cut != null)
                {
                    if (AnimDirector.LogOn && Plugin.Instance != null)
                        Plugin.Instance.Log("Raven anim: " + (munin ? "Munin" : "Hugin")
                            + " called back early: " + cut);
                    continue;
                }
                if (was == Scout) Report(p, munin);
                else if (was == Fish)
                {
                    if (FishDoneAt[i]) WorldVisit.FishCaught(p, munin);
                }
                else if (!Looted[i]) Finds(p, munin);
                // Example: RestStrength 5 with a RestMul of 1.2 credits 6; a hand toss credits
                // nothing.
                if (!Tossed[i]) Power.Rested(munin, RestStrength * Norov.RestMul(RavenSeat.On(p, munin)));
            }
        }

        internal static bool CanGo(Player p)
        {
            return p != null && !p.IsDead() && !Indoors() && !Senses.Fight
                && !Shoulder.Hovering(p) && !Senses.Swimming && !Senses.Sleeping
                && Senses.Health01 >= 0.5f;
        }

        // One bird that could be let go: on the shoulder, pinned, not already
        // out, not busy with an animation.
        internal static bool ReadyRaven(Player p, bool munin)
        {
            GameObject m = Shoulder.ModelOf(p, munin);
            if (m == null || Of(p, munin) != None) return false;
            // Hugin is refused while Shoulder.HuginAway holds.
            if (!munin && Shoulder.HuginAway) return false;
            var pin = m.GetComponent<ShoulderPin>();
            var life = m.GetComponent<ShoulderLife>();
            if (pin == null || !pin.enabled || AnimDirector.Of(m) != RavenAct.Sit
                    || life == null) return false;
            // Also needs level above zero, not sleepy, not worn stuffed, and no KeepsHome quirk.
            return life.Level > 0 && !life.Sleepy && !Satiety.StuffedWorn(munin)
                && !Quirks.KeepsHome(p, munin);
        }

        private static float Length(int mode, ItemDrop.ItemData item)
        {
            if (mode == Scout) return ScoutSeconds;
            if (mode == Hunt)  return Random.Range(HuntMin, HuntMax);
            if (mode == Fish)  return FishMost;

            float aimed = Norov.OutLength(item);
            // Sailing is checked before traveling, and either overrides the follow or circle
            // ranges; example: following on foot, a draw of 40 and aimed 1.2 gives 48 seconds.
            if (Senses.Sailing) return Random.Range(SailMin, SailMax) * aimed;
            if (Senses.Traveling) return Random.Range(RoadMin, RoadMax) * aimed;
            return (mode == Follow ? Random.Range(FollowMin, FollowMax)
                    : Random.Range(CircleMin, CircleMax)) * aimed;
        }

        internal static bool Start(Player p, bool munin, int mode, bool tossed = false)
        {
            // The current mode is not checked, so calling again while out replaces mode and end
            // time.
            if (p == null || Shoulder.ModelOf(p, munin) == null || Indoors()) return false;
            LastAt = Time.time;
            ArmPerch.Stage(p, munin);
            Set(p, munin, mode);

            Until[munin ? 1 : 0] = Time.time + Length(mode, RavenSeat.On(p, munin));
            // A hand toss already has the raven in the air.
            Looted[munin ? 1 : 0] = tossed;
            // With Looted already true, a tossed outing hands over no finds, before the end or at
            // it.
            Tossed[munin ? 1 : 0] = tossed;
            // Nicks.OnOuting runs only for outings started without a toss.
            if (!tossed) Nicks.OnOuting(p, munin);
            if (mode == Hunt) Say(munin, "out_hunt");
            else if (mode != Scout)   // a Lookout is not away - that is the whole point
                Say(munin, mode == Follow ? "out_follow" : (IsWide(mode) ? "out_sail" : "out_circle"));
            return true;
        }

        // Both birds at once, each circling its own way.
        internal static bool StartBoth(Player p)
        {
            if (p == null || Shoulder.ModelOf(p, false) == null || Shoulder.ModelOf(p, true) == null || Indoors()) return false;
            LastAt = Time.time;
            bool huginFirst = Random.value < 0.5f;   // which of the two goes which way is not the same every time
            bool sail = Senses.Sailing;
            // Taken once, so both legs agree.
            float len = Length(CircleRight, null);
            // Example: huginFirst while sailing gives Hugin WideRight and Munin WideLeft;
            // otherwise the sides swap.
            int hm = huginFirst ? (sail ? WideRight : CircleRight) : (sail ? WideLeft : CircleLeft);
            int mm = huginFirst ? (sail ? WideLeft : CircleLeft) : (sail ? WideRight : CircleRight);
            Set(p, false, hm);
            Set(p, true, mm);
            Looted[0] = Looted[1] = false;
            Tossed[0] = Tossed[1] = false;
            Until[0] = Time.time + len * Norov.OutLength(RavenSeat.On(p, false));
            // Each leg is scaled by its own seat, and Munin gets 0.5 to 2.5 extra seconds so the
            // two returns are staggered.
            Until[1] = Time.time + len * Norov.OutLength(RavenSeat.On(p, true)) + Random.Range(0.5f, 2.5f);
            bool munin = Random.value < 0.5f;
            Say(munin, "out_both");
            Nicks.OnOuting(p, false);
            Nicks.OnOuting(p, true);
            return true;
        }

        private static void Report(Player p, bool munin)
        {
            // The search reach is ScoutRange times the seated item's Norov.ScoutMul.
            Character enemy = Senses.Ahead(p, ScoutRange * Norov.ScoutMul(RavenSeat.On(p, munin)));
            // What the report names, for this call only.
            Composer.Extra.Clear();
            if (enemy != null)
                Composer.Extra["target"] = Localization.instance != null
                    ? Lang.Game(enemy.m_name) : enemy.m_name;

            Say(munin, enemy != null ? "out_scout_enemy" : "out_scout_clear", true);
            // Cleared again even when Say stays silent, so the target name cannot leak into a
            // later line.
            Composer.Extra.Clear();
        }

        private static void Say(bool munin, string tag)
        {
            Say(munin, tag, false);
        }

        internal static float HuntMin = 9f, HuntMax = 14f;

        private static void Say(bool munin, string tag, bool news)
        {
            // News lines speak on the Event voice, the rest on the Shoulder voice; Director.May
            // can silence either.
            var as_ = news ? Director.Voice.Event : Director.Voice.Shoulder;
            if (!Director.May(as_)) return;
            RavenSkills.StrikeSay(munin, tag);
            // Marks the voice as used, passing 4 seconds to Director.Spoke.
            Director.Spoke(as_, 4f);
        }

        // The pin was cut short: the outing of this local bird ends now.
        internal static void Interrupted(GameObject model)
        {
            var pin = model != null ? model.GetComponent<ShoulderPin>() : null;
            if (pin == null || !object.ReferenceEquals(pin.Player, Player.m_localPlayer)) return;
            Set(pin.Player, pin.Munin, None);
            // With the mode at None, Tick skips this bird, so nothing is reported, found or
            // rested.
            Until[pin.Munin ? 1 : 0] = 0f;
        }

        // All back at once.
        internal static void Recall(Player p)
        {
            if (p == null) return;
            Set(p, false, None);
            // Only the modes are cleared; Tick then skips both birds, so neither brings finds or
            // rest.
            Set(p, true, None);
        }
    }
}
