/*
 * Gives each raven a randomized landing and takeoff style, drawing its ranges from a
 * FlightCharacter. For the pair of birds it keeps state per player, so that the second bird's
 * picks differ from its partner's recent ones. Pick builds a LandStyle and records it in the
 * caller's seat. MayTouch then spaces the two touchdowns, and PickTakeoff delays a takeoff so it
 * trails the partner's. Seat 1 belongs to munin and seat 0 to the other bird, and entries for
 * destroyed players are pruned at most once a minute.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Посадка: як саме сідає ворон (відхід, висота, темп, крен, шаблони, що робить потім).
    internal sealed class LandStyle
    {
        /// <summary>
        /// Settle indexes this array, and Describe clamps the index to 0..4 so an out-of-range
        /// value still prints.
        /// </summary>
        internal static readonly string[] SettleNames = { "нічого", "підскок", "змах", "крок убік", "підскок і змах" };
        public float Back, Up, Side, Flare, ClipRate;
        public FlightTemplate Arrive, Pose;   // шаблон підльоту · шаблон пози
        public float Tilt;                    // крен пози
        public float Apart;                   // мінімальний розрив між дотиками пари
        public int Settle;                    // індекс у SettleNames
        public float Phase;
        internal string Describe()
        {
            return (Pose != null ? Pose.Name : "як у грі")
                + (Mathf.Abs(Tilt) > 1f ? ", крен " + Mathf.RoundToInt(Tilt) + "°" : "")
                + ", темп ×" + ClipRate.ToString("0.00") + ", гальмує з " + Flare.ToString("0.0") + " м"
                + ", підліт " + (Arrive != null ? Arrive.Name : "без шаблону") + ", потім " + SettleNames[Mathf.Clamp(Settle, 0, 4)];
        }
    }

    // Злітання: як саме відштовхується від жердини
    internal sealed class TakeoffStyle
    {
        public float Hold, Crouch, Depth, Push, Veer, Unfold;
        internal string Describe()
        {
            // Hold minus Crouch is the extra wait that PickTakeoff adds on top of the crouch,
            // shown here in milliseconds.
            return "присідає " + Mathf.RoundToInt(Crouch * 1000) + " мс на " + Mathf.RoundToInt(Depth * 100) + " см, чекає " + Mathf.RoundToInt((Hold - Crouch) * 1000) + " мс"
                + ", поштовх ×" + Push.ToString("0.00") + ", убік " + Mathf.RoundToInt(Veer) + "°";
        }
    }

    internal static class Landings
    {
        // Пара ворон — спільний стан на гравця.
        private sealed class Seat
        {
            public LandStyle Style;
            public TakeoffStyle Leave;
            /// <summary>
            /// Times start at -10 so that no partner counts as recent at game start: Time.time -
            /// PickedAt is already 10, above PairSeconds, and Time.time - LeftAt is above the 0.6 s
            /// takeoff window.
            /// </summary>
            public float TouchAt = -10f;
            /// <summary>
            /// -1 means the bird is not waiting to touch; MayTouch sets it on the first call and
            /// clears it once the touch is allowed.
            /// </summary>
            public float ReadySince = -1f;
            public float PickedAt = -10f;
            public float LeftAt = -10f;
        }

        /// <summary>
        /// Longest time a bird is held back, both while waiting to touch down and as the cap on the
        /// extra takeoff delay.
        /// </summary>
        internal static float MaxHold = 0.8f;
        internal static float TogetherChance = 0.25f;
        internal static float TogetherMin = 0.06f, TogetherMax = 0.15f;
        internal static float ApartMin = 0.25f, ApartMax = 0.7f;
        internal static float PairSeconds = 5f;
        internal static float LeaveApartMin = 0.12f, LeaveApartMax = 0.4f;
        internal static float LandBeatHz = 5f;
        /// <summary>
        /// Each player gets a two-seat array on first lookup, and entries leave only through Prune.
        /// </summary>
        private static readonly Dictionary<Player, Seat[]> Pairs = new Dictionary<Player, Seat[]>();
        private static float _prune;

        private static Seat[] PairOf(Player p)
        {
            // Pruning runs as part of lookups, at most once every 60 seconds.
            if (Time.time >= _prune) { _prune = Time.time + 60f; Prune(); }
            Seat[] s;
            if (!Pairs.TryGetValue(p, out s)) { s = new[] { new Seat(), new Seat() }; Pairs[p] = s; }
            return s;
        }

        private static void Prune()
        {
            List<Player> dead = null;
            // The cast to UnityEngine.Object makes the null test also catch destroyed players.
            // Keys are collected first because the dictionary can't change while it is being
            // enumerated.
            foreach (var k in Pairs.Keys) if ((UnityEngine.Object)k == null) { if (dead == null) dead = new List<Player>(); dead.Add(k); }
            if (dead != null) foreach (var k in dead) Pairs.Remove(k);
        }

        /// <summary>
        /// Bounds may arrive in either order, since each range is sorted before sampling.
        /// </summary>
        private static float R(float a, float b) { return UnityEngine.Random.Range(Mathf.Min(a, b), Mathf.Max(a, b)); }

        internal static LandStyle Pick(Player owner, bool munin, FlightCharacter ch)
        {
            ch = ch ?? RavenFlight.CharOf(munin);
            LandStyle last = null;
            Seat[] pair = owner != null ? PairOf(owner) : null;
            if (pair != null)
            {
                Seat other = pair[munin ? 0 : 1];
                // The partner's style only counts if it was picked within PairSeconds; otherwise
                // there is nothing to avoid.
                if (Time.time - other.PickedAt < PairSeconds) last = other.Style;
            }
            var s = new LandStyle();
            s.Back = FlightBody.ApproachBack + R(ch.LandBackMin, ch.LandBackMax);
            s.Up = FlightBody.ApproachUp + R(ch.LandUpMin, ch.LandUpMax);
            s.Side = FlightBody.ApproachSide * R(ch.LandSideMin, ch.LandSideMax);
            // If the heights are within 0.4, the new height jumps to the far end of the range.
            // Example: with LandUpMin 0 and LandUpMax 1, the partner is at +0.8 and the new height
            // at +0.6. The gap of 0.2 is under 0.4, and the partner is above the midpoint of 0.5,
            // so the new height becomes +0.
            if (last != null && Mathf.Abs(s.Up - last.Up) < 0.4f)
                s.Up = last.Up > FlightBody.ApproachUp + (ch.LandUpMin + ch.LandUpMax) * 0.5f
                    ? FlightBody.ApproachUp + ch.LandUpMin : FlightBody.ApproachUp + ch.LandUpMax;
            s.Flare = R(ch.FlareMin, ch.FlareMax);
            s.ClipRate = R(ch.ClipMin, ch.ClipMax);
            if (last != null && Mathf.Abs(s.ClipRate - last.ClipRate) < 0.08f)
                s.ClipRate += last.ClipRate >= 1 ? -0.12f : 0.12f;
            s.Tilt = R(-ch.LandTilt, ch.LandTilt);
            // Mathf.Sign gives 1 for zero, so a zero tilt counts as positive here.
            if (last != null && Mathf.Sign(s.Tilt) == Mathf.Sign(last.Tilt)) s.Tilt = -s.Tilt;
            // The weight order matches SettleNames, and the partner's settle index is excluded
            // from the draw.
            s.Settle = Weighted(new[] { ch.SettleNone, ch.SettleHop, ch.SettleFlap, ch.SettleStep, ch.SettleHopFlap }, last != null ? last.Settle : -1);
            s.Phase = UnityEngine.Random.value * Mathf.PI * 2f;
            s.Apart = UnityEngine.Random.value < TogetherChance ? R(TogetherMin, TogetherMax) : R(ApartMin, ApartMax);
            // The partner's previous template is passed along so that Pick can avoid it.
            s.Arrive = FlightTemplates.Pick(8, munin, last != null ? last.Arrive : null);
            s.Pose = FlightTemplates.Pick(10, munin, last != null ? last.Pose : null);
            // Recording the pick also clears ReadySince, so a new landing starts a fresh wait in
            // MayTouch.
            if (pair != null) { Seat me = pair[munin ? 1 : 0]; me.Style = s; me.PickedAt = Time.time; me.ReadySince = -1f; }
            return s;
        }
        // Чи можна торкнутись поверхні зараз, не збігшись із дотиком напарника.
        internal static bool MayTouch(Player owner, bool munin, LandStyle s, float lead)
        {
            // Without an owner there is no pair, so touching is never delayed.
            if (owner == null) return true;
            Seat[] pair = PairOf(owner);
            Seat me = pair[munin ? 1 : 0], other = pair[munin ? 0 : 1];
            if (me.ReadySince < 0f) me.ReadySince = Time.time;
            float want = Time.time + Mathf.Max(0f, lead);
            float apart = s != null ? s.Apart : ApartMin;
            // Example: the partner touches at 10.0, it is now 10.1 and lead is 0.2, so want is
            // 10.3. The gap of 0.3 is below an Apart of 0.4, so this call returns false. Once the
            // bird has waited 0.8 s (MaxHold) it goes anyway.
            bool go = Mathf.Abs(want - other.TouchAt) >= apart || Time.time - me.ReadySince >= MaxHold;
            // The reserved time is what the partner's next MayTouch measures against.
            if (go) { me.TouchAt = want; me.ReadySince = -1f; }

            return go;
        }

        internal static TakeoffStyle PickTakeoff(Player owner, bool munin, FlightCharacter ch, string plan)
        {
            ch = ch ?? RavenFlight.CharOf(munin);
            Seat[] pair = owner != null ? PairOf(owner) : null;
            Seat me = pair != null ? pair[munin ? 1 : 0] : null, other = pair != null ? pair[munin ? 0 : 1] : null;
            // The partner's takeoff only counts if it happened within the last 0.6 s.
            TakeoffStyle last = other != null && Time.time - other.LeftAt < 0.6f ? other.Leave : null;
            // The plan string shortens the crouch: ×0.45 or ×0.7 for the two named plans, ×1 for
            // anything else.
            float call = plan == "удар" ? 0.45f : plan == "купол" ? 0.7f : 1f;
            var t = new TakeoffStyle();
            t.Crouch = R(ch.CrouchMin, ch.CrouchMax) * call;
            if (last != null && Mathf.Abs(t.Crouch - last.Crouch) < 0.05f)
                t.Crouch = last.Crouch > (ch.CrouchMin + ch.CrouchMax) * 0.5f * call ? ch.CrouchMin * call : ch.CrouchMax * call;
            t.Depth = ch.CrouchDepth * R(0.7f, 1.2f);
            t.Push = ch.PushMul * R(0.9f, 1.1f);
            t.Veer = R(0f, ch.VeerMax) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            if (last != null && Mathf.Sign(t.Veer) == Mathf.Sign(last.Veer)) t.Veer = -t.Veer;
            t.Unfold = ch.Unfold * R(0.8f, 1.2f);
            float extra = 0f;
            if (last != null)
            {
                float apart = UnityEngine.Random.value < TogetherChance ? R(0f, 0.05f) : R(LeaveApartMin, LeaveApartMax);
                // Example: the partner left at 5.0 with Hold 0.3 and apart is 0.2. It is now 5.1
                // and Crouch is 0.15, so extra = 5.0 + 0.3 + 0.2 - 5.1 - 0.15 = 0.25, and Hold
                // becomes 0.4.
                extra = Mathf.Max(0f, other.LeftAt + last.Hold + apart - Time.time - t.Crouch);
                extra = Mathf.Min(extra, MaxHold);
            }
            t.Hold = t.Crouch + extra;
            if (me != null) { me.Leave = t; me.LeftAt = Time.time; }
            return t;
        }

        private static int Weighted(float[] w, int avoid)
        {
            float sum = 0;
            // Negative weights count as zero, and the avoided index adds nothing.
            for (int i = 0; i < w.Length; i++) if (i != avoid) sum += Mathf.Max(0f, w[i]);
            // With no usable weight this returns 0, even when 0 is the index to avoid.
            if (sum <= 0) return 0;
            float roll = UnityEngine.Random.value * sum;
            for (int i = 0; i < w.Length; i++)
            {
                if (i == avoid) continue;
                roll -= Mathf.Max(0f, w[i]);
                // Example: weights {1,2,0,1,1}, avoid 1, sum 3, roll 1.5. Index 0 leaves 0.5,
                // index 2 leaves 0.5, and index 3 drops it to -0.5, so the result is 3.
                if (roll <= 0) return i;
            }
            // Reached only if float rounding leaves roll above zero after the loop.
            return avoid == 0 ? 1 : 0;
        }
    }
}
