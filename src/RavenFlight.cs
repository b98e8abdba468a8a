using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Older copy; 003_WeldaVex/src/RavenPanel.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class FlightStyle { public float Cruise, Top, Accel, Turn, Bank, Glide, Beat; }
#endif

    /// <summary>
    /// Every public instance field must be a float: Lerp casts each one through the reflected
    /// Fields list, so adding a field of any other type would throw.
    /// </summary>
    // Older copy; 003_WeldaVex/src/RavenPanel.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class FlightCharacter
    {
        public float TurnCap, SharpCap, TurnAccel, CurveMin, CurveMax, BankEase, PitchEase;
        public float Bend;
        public float SwitchMul, KeepAdd, TplSpeed, TplTurn, TplBank, TplBeat;
        public float TrickTempo, TrickSize, TrickVary;
        public float StoopUp, ArcSide, ReUp, ReBack;
        public float BounceBack, BounceUp, StrikeSharp, Wobble, Twitch;
        public float LandBackMin, LandBackMax, LandUpMin, LandUpMax, LandSideMin, LandSideMax;
        public float FlareMin, FlareMax, ClipMin, ClipMax;
        public float LandTilt, SettleNone, SettleHop, SettleFlap, SettleStep, SettleHopFlap;
        public float CrouchMin, CrouchMax, CrouchDepth, PushMul, VeerMax, Unfold;

        /// <summary>
        /// A shallow copy is enough because all fields are value types.
        /// </summary>
        internal FlightCharacter Copy() { return (FlightCharacter)MemberwiseClone(); }

        internal static FlightCharacter Lerp(FlightCharacter a, FlightCharacter b, float t)
        {
            FlightCharacter r = new FlightCharacter();
            // Blends field by field with t left unclamped. t=0 gives a, t=1 gives b, and values
            // outside 0..1 extrapolate.
            foreach (var f in Fields)
            { float x = (float)f.GetValue(a), y = (float)f.GetValue(b); f.SetValue(r, x + (y - x) * t); }
            return r;
        }

        internal static readonly FieldInfo[] Fields = typeof(FlightCharacter).GetFields(
            BindingFlags.Public | BindingFlags.Instance);
    }
#endif

    internal static class RavenFlight
    {
        /// <summary>
        /// Bumped elsewhere when the character tables change, so that cached characters get
        /// rebuilt.
        /// </summary>
        internal static int CharVersion;

        internal static readonly FlightCharacter HuginChar = new FlightCharacter
        {
            TurnCap = 130f, SharpCap = 200f, TurnAccel = 160f, CurveMin = 5f, CurveMax = 8f,
            BankEase = 3f, PitchEase = 3f, Bend = 0.75f,
            SwitchMul = 2f, KeepAdd = 0.3f, TplSpeed = 1.1f, TplTurn = 1.15f, TplBank = 1.25f, TplBeat = 1.15f,
            TrickTempo = 1.15f, TrickSize = 1.15f, TrickVary = 0.08f, StoopUp = 3.5f, ArcSide = 2f, ReUp = 3f,
            ReBack = 2.2f, BounceBack = 0.3f, BounceUp = 4.5f, StrikeSharp = 2f, Wobble = 0.35f, Twitch = 5f,
            LandBackMin = -0.2f, LandBackMax = 1.2f, LandUpMin = -0.1f, LandUpMax = 0.9f, LandSideMin = 0.8f, LandSideMax = 1.3f,
            FlareMin = 2.6f, FlareMax = 4f, ClipMin = 0.85f, ClipMax = 1.02f,
            LandTilt = 6f, SettleNone = 1.4f, SettleHop = 0.6f, SettleFlap = 0.6f, SettleStep = 1f, SettleHopFlap = 0.2f,
            CrouchMin = 0.2f, CrouchMax = 0.32f, CrouchDepth = 0.025f, PushMul = 0.9f, VeerMax = 12f, Unfold = 0.08f
        };
        internal static readonly FlightCharacter MuninChar = new FlightCharacter
        {
            TurnCap = 220f, SharpCap = 280f, TurnAccel = 420f, CurveMin = 2.5f, CurveMax = 5f,
            BankEase = 7f, PitchEase = 6f, Bend = 0.9f,
            SwitchMul = 0.75f, KeepAdd = -0.1f, TplSpeed = 1.35f, TplTurn = 1.6f, TplBank = 1.6f, TplBeat = 1.5f,
            TrickTempo = 0.9f, TrickSize = 0.9f, TrickVary = 0.14f, StoopUp = 0f, ArcSide = 0f, ReUp = 0.9f,
            ReBack = 0.5f, BounceBack = 0.15f, BounceUp = 2.5f, StrikeSharp = 3.5f, Wobble = 0.5f, Twitch = 8f,
            LandBackMin = -0.3f, LandBackMax = 0.8f, LandUpMin = -0.3f, LandUpMax = 0.6f, LandSideMin = 0.6f, LandSideMax = 1.1f,
            FlareMin = 2f, FlareMax = 3.2f, ClipMin = 0.98f, ClipMax = 1.2f,
            LandTilt = 16f, SettleNone = 0.6f, SettleHop = 1.2f, SettleFlap = 1f, SettleStep = 0.8f, SettleHopFlap = 0.8f,
            CrouchMin = 0.1f, CrouchMax = 0.18f, CrouchDepth = 0.035f, PushMul = 1.15f, VeerMax = 25f, Unfold = 0.04f
        };
        internal static readonly FlightStyle Hugin = new FlightStyle
        { Cruise = 9f, Top = 13f, Accel = 13f, Turn = 160f, Bank = 40f, Glide = 0.7f, Beat = 0.57f };
        internal static readonly FlightStyle Munin = new FlightStyle
        { Cruise = 11f, Top = 15f, Accel = 19f, Turn = 240f, Bank = 60f, Glide = 0.2f, Beat = 1.15f };
        internal static float TrustShows = 0.35f;
        internal static float FlareDistance = 3f;
        internal static float TurnFrom = 6f;

        internal static readonly float[] FixAt = { 4f, 2f, 1f, 0.5f };
        internal static readonly Vector3[] FlyFixes = new Vector3[FixAt.Length];

        internal static FlightCharacter CharOf(bool munin) { return munin ? MuninChar : HuginChar; }

        /// <summary>
        /// Starts from the Hugin/Munin midpoint and leans toward the raven's own character as trust
        /// grows. At level 1 the blend is TrustShows (0.35) of the way; at level 7 and above it is
        /// the full character. Level 4, for example, gives show=0.5 and a blend of 0.675.
        /// </summary>
        internal static FlightCharacter CharFor(bool munin, int level)
        {
            FlightCharacter haft = CharOf(munin), bii = FlightCharacter.Lerp(HuginChar, MuninChar, 0.5f);
            float show = Mathf.Clamp01((level - 1) / 6f);
            FlightCharacter r = FlightCharacter.Lerp(bii, haft, Mathf.Lerp(TrustShows, 1f, show));
            float tight = 1f - show;
            // Wobble and Twitch come from the raven's own character, scaled by tight, so they are
            // zero from level 7 up. At level 1 they are the full values.
            r.Wobble = haft.Wobble * tight;
            r.Twitch = haft.Twitch * tight;
            // Low trust stiffens and steadies the motion. At level 1, turn acceleration is ×1.5,
            // bank easing ×1.6, switching ×0.6 and trick variety ×1.5.
            r.TurnAccel *= 1f + 0.5f * tight;
            r.BankEase *= 1f + 0.6f * tight;
            r.SwitchMul *= 1f - 0.4f * tight;
            r.TrickVary *= 1f + 0.5f * tight;
            return r;
        }

        internal static FlightCharacter CharFor(bool munin, int level, Norov.Character norov)
        {
            FlightCharacter r = CharFor(munin, level);
            // Norov adjusts the blended result in place, after the trust blend has been applied.
            Norov.Shape(r, norov, level);
            return r;
        }

        internal static FlightStyle For(bool munin) { return munin ? Munin : Hugin; }

        /// <summary>
        /// A given seed always yields the same style, so a raven keeps its manner between sessions.
        /// Each jitter() call consumes the next random number, so reordering the fields below would
        /// change every raven's style.
        /// </summary>
        internal static FlightStyle Personal(bool munin, int seed, float nerves)
        {
            FlightStyle b = For(munin);
            var rnd = new System.Random(seed);
            float spread = RavenMotor.Spread;
            // Nerves of 1 are neutral. Higher nerves raise turning, acceleration and wingbeat and
            // reduce gliding, which is clamped to 0..1.
            float nerve = (nerves - 1f) * RavenMotor.NervesWeight;
            Func<float> jitter = () => 1f + spread * ((float)rnd.NextDouble() * 2f - 1f);
            return new FlightStyle
            {
                Cruise = b.Cruise * jitter(),
                Top = b.Top * jitter(),
                Accel = b.Accel * jitter() * (1f + nerve * 0.5f),
                Turn = b.Turn * jitter() * (1f + nerve),
                Bank = b.Bank * jitter(),
                Glide = Mathf.Clamp01(b.Glide * jitter() * (1f - nerve)),
                Beat = b.Beat * jitter() * (1f + nerve * 0.5f)
            };
        }

        /// <summary>
        /// Offset for distance d, blended piecewise between the FlyFixes keys at FixAt (4, 2, 1,
        /// 0.5). It fades to zero at 6 and at 0. For example, d=5 gives half of FlyFixes[0], and
        /// d=1.5 gives the midpoint of FlyFixes[1] and FlyFixes[2].
        /// </summary>
        internal static UnityEngine.Vector3 FlyFix(float d)
        {
            // 6 matches the end of the outer fade below; FixAt[0] must stay under 6 and FixAt must
            // stay descending.
            if (d >= 6f) return Vector3.zero;
            if (d >= FixAt[0])
                return Vector3.Lerp(FlyFixes[0], Vector3.zero, (d - FixAt[0]) / (6f - FixAt[0]));
            for (int i = 0; i < FixAt.Length - 1; i++)
                if (d >= FixAt[i + 1])
                    return Vector3.Lerp(FlyFixes[i + 1], FlyFixes[i], (d - FixAt[i + 1]) / (FixAt[i] - FixAt[i + 1]));
            return Vector3.Lerp(Vector3.zero, FlyFixes[FixAt.Length - 1], d / FixAt[FixAt.Length - 1]);
        }

        /// <summary>
        /// Turns the local offset into the owner's facing on the horizontal plane. When the owner
        /// looks straight up or down there is no yaw to use, so no fix is applied.
        /// </summary>
        internal static Vector3 FlyFix(float d, Player owner)
        {
            if (owner == null) return Vector3.zero;
            Vector3 flat = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up);
            if (flat.sqrMagnitude <= 0.0001f) return Vector3.zero;
            return Quaternion.LookRotation(flat.normalized, Vector3.up) * FlyFix(d);
        }

        /// <summary>
        /// Latest approach readings per raven, indexed 0 for Hugin and 1 for Munin. A distance of
        /// -1 means nothing has been noted yet.
        /// </summary>
        internal static readonly float[] NowDist = { -1f, -1f };
        internal static readonly float[] NowSpeed = new float[2];
        internal static readonly bool[] NowFinal = new bool[2];

        internal static void Note(bool munin, float dist, float speed, bool final)
        { int i = munin ? 1 : 0; NowDist[i] = dist; NowSpeed[i] = speed; NowFinal[i] = final; }
    }
}
