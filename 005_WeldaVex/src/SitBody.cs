using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Фізичний кут оболонки: мчить — присідає, зупинився — пружить.
    internal sealed class SitBody
    {
        internal float Pitch, Roll, Dip, Yaw;        // лице, крен, поворот — градуси; присідання — окремо
        internal float PitchVel, RollVel, YawVel;    // швидкість — для невеликих ударів пружини
        private float _throwWas;                     // у якій долі поштовх — щоб удар засічь один раз
        private float _dipVel;                       // швидкість присідання (як у наших пружин)
        private Vector3 _pos, _vel, _acc;            // куди й з яким прискоренням рухаємось
        private float _jolt;                         // останній поштовх, поки його не забрали
        /// <summary>
        /// Reading the jolt clears it, so each jolt is consumed by one caller only.
        /// </summary>
        internal float TakeJolt() { float j = _jolt; _jolt = 0f; return j; }
        // Поштовхів на хвилину.
        private readonly Queue<float> _jolts = new Queue<float>();
        internal int JoltsPerMinute
        {
            get
            {
                while (_jolts.Count > 0 && Time.time - _jolts.Peek() > 60f) _jolts.Dequeue();
                return _jolts.Count;
            }
        }
        internal bool Live { get { return Time.frameCount - _frame <= 3; } }
        internal float Balance;                      // 0 — стоїть нерухомо, 1 — зносить з лет; спадає поволі

        internal static float TrustGrip = 0.65f;
        internal static float MaxAccel = 45f;      // стеля прискорення
        internal static float WindFrom = 2.8f;     // повітряний потік доганяє птаха
        internal static float WindFull = 9f;       // при такому — всю міру причвалу
        internal static float HabitIn = 3f;        // стільки їде — вже буває тут
        internal static float HabitOut = 2f;       // стільки стоїть — втратив хватку
        internal static float HabitGrip = 0.5f;    // звикання додає хватки
        internal static float WindWings = 0.25f;
        internal float Used;                       // 0 — вперше, 1 — сидить звичайно

        internal static SitBodyStyle StyleOf(bool munin)
        {
            return munin ? MuninStyle : HuginStyle;
        }
        internal static readonly SitBodyStyle HuginStyle = new SitBodyStyle
        {
            Hz = 2.6f, Damp = 0.80f, Gain = 1.5f, MaxTilt = 24f,
            DipHz = 4.5f, DipDamp = 0.7f, DipGain = 0.0016f, DipMax = 0.045f,
            YawHz = 2.2f, YawDamp = 0.95f, Grip = 9f, JoltShare = 0.8f, WindLean = 10f,
        };
        internal static readonly SitBodyStyle MuninStyle = new SitBodyStyle
        {
            Hz = 3.6f, Damp = 0.55f, Gain = 1.9f, MaxTilt = 28f,
            DipHz = 5.5f, DipDamp = 0.5f, DipGain = 0.002f, DipMax = 0.05f,
            YawHz = 3.4f, YawDamp = 0.72f, Grip = 7f, JoltShare = 0.7f, WindLean = 14f,
        };

        internal void Step(Vector3 pos, float yaw, float dt, bool munin, int level, bool asleep)
        {
            if (dt <= 0f) return;
            SitBodyStyle b = StyleOf(munin);

            // A gap of more than three frames without Step counts as a fresh perch; Live uses the
            // same three-frame rule.
            bool fresh = Time.frameCount - _frame > 3;
            _frame = Time.frameCount; // щокадру — ковток; проміжок — знялось і повернувся

            // Переставили — не їхати крізь увесь світ і не смикатись, а почати з чистого
            // листа. Щойно сів — і присідання вже немає.
            if (fresh || (pos - _pos).sqrMagnitude > 25f)
            {
                _pos = pos;
                _vel = Vector3.zero; _acc = Vector3.zero;
                Yaw = yaw; YawVel = 0f;
                if (fresh) { Pitch = Roll = Dip = 0f; PitchVel = RollVel = _dipVel = 0f; }
                return;
            }

            // Швидкість і прискорення — різницею позиції.
            Vector3 raw = (pos - _pos) / dt;
            _pos = pos;
            // Velocity is eased toward the raw finite difference with a frame-rate independent
            // factor; at 60 fps that factor is about 1 - e^-0.3 = 0.26, so one jumpy frame moves
            // it only a quarter of the way.
            Vector3 filt = Vector3.Lerp(_vel, raw, 1f - Mathf.Exp(-dt * 18f));
            // Acceleration is measured against the previous filtered velocity, so _vel must be
            // overwritten only after this line; the cap of MaxAccel keeps a teleport-sized step
            // from slamming the tilt.
            Vector3 acc = Vector3.ClampMagnitude((filt - _vel) / dt, MaxAccel);
            _vel = filt;
            _acc = Vector3.Lerp(_acc, acc, 1f - Mathf.Exp(-dt * 14f));

            // Розклад прискорення: вперед, убік і вгору.
            Quaternion fwdRot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 fwd = fwdRot * Vector3.forward;
            Vector3 side = fwdRot * Vector3.right;
            float fa = Vector3.Dot(_acc, fwd);
            float ra = Vector3.Dot(_acc, side);
            float uv = _acc.y;
            float sp = new Vector3(_vel.x, 0, _vel.z).magnitude;

            // Хватка: з рівнем і звичкою міцніша, уві сні слабша.
            float lk = Mathf.Clamp01((level - 1) / 6f);
            // Habit builds over HabitIn seconds of moving faster than 2 and wears off over
            // HabitOut seconds otherwise.
            Used = Mathf.MoveTowards(Used, sp > 2f ? 1f : 0f, dt / (sp > 2f ? HabitIn : HabitOut));
            float grip = b.Grip * Mathf.Lerp(TrustGrip, 1f, lk) * (asleep ? 0.6f : 1f)
                       * (1f + HabitGrip * Used);

            // Затухання нахилу: з рівнем — ближче до повного.
            float damp = b.Damp * Mathf.Lerp(0.85f, 1f, lk);

            // Вітер нахиляє наперед зі швидкістю.
            float lean = Mathf.Clamp01((sp - WindFrom) / Mathf.Max(0.1f, WindFull - WindFrom))
                       * b.WindLean;

            float tgtPitch = Mathf.Clamp(-fa * b.Gain + Mathf.Max(0f, uv) * b.Gain * 0.35f + lean,
                                         -b.MaxTilt, b.MaxTilt);
            float tgtRoll  = Mathf.Clamp(ra * b.Gain, -b.MaxTilt, b.MaxTilt);
            // Dip may sink to DipMax but rise to only 40 percent of it.
            float tgtDip   = Mathf.Clamp(-uv * b.DipGain, -b.DipMax, b.DipMax * 0.4f);

            // The spring is integrated in substeps of at most 0.01 s, capped at 8; a 0.05 s frame
            // runs 5 steps of 0.01 s, while a frame over 0.08 s runs 8 longer steps, where
            // explicit Euler can grow stiff.
            int sub = Mathf.Clamp(Mathf.CeilToInt(dt / 0.01f), 1, 8);
            float h = dt / sub;
            float wn = 2f * Mathf.PI * b.Hz, wd = 2f * Mathf.PI * b.DipHz, wy = 2f * Mathf.PI * b.YawHz;
            for (int i = 0; i < sub; i++)
            {
                // Damped spring toward its target: acceleration is wn² times the error minus
                // 2·damp·wn times velocity; with damp below 1 it overshoots and springs back.
                PitchVel += (wn * wn * (tgtPitch - Pitch) - 2f * damp * wn * PitchVel) * h;
                Pitch    += PitchVel * h;
                RollVel  += (wn * wn * (tgtRoll  - Roll ) - 2f * damp * wn * RollVel ) * h;
                Roll     += RollVel  * h;
                _dipVel  += (wd * wd * (tgtDip   - Dip  ) - 2f * b.DipDamp * wd * _dipVel) * h;
                Dip      += _dipVel  * h;

                // DeltaAngle takes the short way round, so a turn from 170 to -170 is 20 degrees,
                // not 340.
                float turn = Mathf.DeltaAngle(Yaw, yaw);
                YawVel += (wy * wy * turn - 2f * b.YawDamp * wy * YawVel) * h;
                Yaw    += YawVel * h;

            }
            // Межа — у самому русі, не лиш біля цілі.
            Pitch = Mathf.Clamp(Pitch, -b.MaxTilt, b.MaxTilt);
            Roll  = Mathf.Clamp(Roll,  -b.MaxTilt, b.MaxTilt);
            Dip   = Mathf.Clamp(Dip,   -b.DipMax,  b.DipMax * 0.4f);
            // Міжкадровий прорив — крутнути до повороту, не наздоганяти.
            if (Mathf.Abs(Mathf.DeltaAngle(Yaw, yaw)) > 120f)
                Yaw = yaw - Mathf.Sign(Mathf.DeltaAngle(Yaw, yaw)) * 120f;
            // Keeps Yaw in [-180, 180) so it does not drift without bound over many turns.
            Yaw = Mathf.Repeat(Yaw + 180f, 360f) - 180f;

            // Відхилення від пози рівноваги.
            float off = Mathf.Sqrt((Pitch - lean) * (Pitch - lean) + Roll * Roll);
            float want = asleep ? 0f
                : Mathf.Clamp01((off - grip) / Mathf.Max(1f, grip))
                + Mathf.Clamp01((sp - WindFrom) / Mathf.Max(0.1f, WindFull - WindFrom))
                  * WindWings * (1f - 0.8f * Used);
            // Balance rises at 4 per second but falls at only 1.5, so a scare shows fast and
            // settles slowly.
            Balance = Mathf.MoveTowards(Balance, Mathf.Clamp01(want),
                                        dt * (want > Balance ? 4f : 1.5f));

            // Поштовх — там, де кут наближається до межі.
            float share = Mathf.Max(Mathf.Max(Mathf.Abs(Pitch - lean), Mathf.Abs(Roll)) / b.MaxTilt,
                                    -Dip / b.DipMax);
            float at = Mathf.Min(0.97f, b.JoltShare * Mathf.Lerp(0.88f, 1f, lk) * (1f + 0.25f * Used));
            // A jolt fires only on the rising edge past the threshold, and at most once per 1.2 s;
            // _throwWas holds last frame's share for that edge.
            if (!asleep && share > at && share > _throwWas && Time.time - _joltAt > 1.2f)
            {
                _joltAt = Time.time;
                // Jolt strength starts at 0.4; with at = 0.8 and share = 0.9 it is 0.1/0.2 + 0.4 =
                // 0.9.
                _jolt = Mathf.Clamp01((share - at) / Mathf.Max(0.05f, 1f - at) + 0.4f);
                _jolts.Enqueue(Time.time);
            }
            _throwWas = share;
        }
        private int _frame = -10;
        private float _joltAt = -10f;
        /// <summary>
        /// Adds velocity, not position, so the springs carry the kick out and bring it back.
        /// </summary>
        internal void Kick(float pitchVel, float rollVel, float dipVel) { PitchVel += pitchVel; RollVel += rollVel; _dipVel += dipVel; }
    }
}
