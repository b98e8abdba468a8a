using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Older copy; 003_WeldaVex/src/WeakPassive.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal static class WeakPassive
    {
        internal const string AngerName = "RavenWatch_Anger";
        internal const string StepName = "RavenWatch_LightStep";
        private const string AngerKey = "RavenWatch_angerAt";
        private const string StepKey = "RavenWatch_stepAt";
        private const string AngerLine = "Ах ти ж падло! Тепер я злий. Бий їх!";
        private const string StepLine = "Дихай рівно, я підкажу ритм. Ноги втомлюватимуться менше.";

        internal static float Cost = 10f;
        internal static float CooldownMinutes = 30f;
        internal static float Seconds = 300f;
        internal static float AngerPercent = 10f;
        internal static float StepPercent = 10f;
        internal static bool Enabled = true;
        internal static float LastHit = -10f;
        private static SE_Stats _anger;
        private static SE_Stats _step;
        private static float _nextStepCheck;

        private static float Left(Player p, string key)
        {
            return p == null ? 0f : WorldTime.Left(p.m_customData, key);
        }

        internal static float Cooldown() { return CooldownMinutes * 60f; }
        internal static string ReadyText(bool munin)
        {
            return RavenAbilities.ReadyMark(Left(Player.m_localPlayer, munin ? AngerKey : StepKey), "готовий");
        }

        internal static string Status(bool munin)
        {
            return "−" + Mathf.RoundToInt(Cost * Satiety.CostMul(munin)) + " сили" + Satiety.CostNote(munin) +
                " (є " + Power.Current(munin) + ") · " + ReadyText(munin);
        }

        /// <summary>
        /// Clearing both keys makes both buffs ready at once.
        /// </summary>
        internal static void ResetCooldown()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.m_customData.Remove(AngerKey);
            p.m_customData.Remove(StepKey);
        }

        private static bool Ready(Player p, bool munin, string key)
        {
            if (!Enabled || p == null || p != Player.m_localPlayer || p.IsDead()) return false;
            ItemDrop.ItemData shoulder = Trust.Worn(munin);
            if (shoulder == null || Trust.SettledLevel(shoulder) < RavenAbilities.WeakUnlock || Trust.Away(shoulder) ||
                Left(p, key) > 0f || !Shoulder.Arrived(p, munin)) return false;
            // The cost is rounded the same way Status shows it, so the ready check agrees with the
            // displayed price.
            if (Power.Current(munin) < Mathf.Round(Cost * Satiety.CostMul(munin))) return false;
            return true;
        }

        private static void Begin(Player p, bool munin, string key, string tag, string fallback)
        {
            if (!Power.Spend(p, munin, Cost)) return;
            // The cooldown is never shorter than 10 s, whatever Trust.Sooner returns. Power is
            // spent before the cooldown is set, and if the spend fails, neither happens.
            WorldTime.Set(p.m_customData, key, Mathf.Max(10f, Trust.Sooner(munin, Cooldown())));
            if (!RavenSkills.PassiveSpeaks()) return;
            Say(p, munin, tag, fallback);
        }

        private static void Say(Player p, bool munin, string tag, string fallback)
        {
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, tag) : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? fallback : line);
        }

        /// <summary>
        /// Test paths skip the readiness check, the power cost and the cooldown, and always speak.
        /// </summary>
        internal static void TestAnger(Player p)
        {
            if (p == null) return;
            Say(p, true, "anger", AngerLine);
            Anger(p);
        }

        internal static void TestStep(Player p)
        {
            if (p == null) return;
            Say(p, false, "lightstep", StepLine);
            Step(p);
        }

        internal static bool JustHit { get { return Time.time - LastHit < 0.5f; } }

        // Only actual blows count. Falling, drowning, lava and water never arm ANGER,
        // and the window stays short so a strike that healed or missed cannot trigger it later.
        internal static bool IsBlow(HitData hit)
        {
            switch (hit.m_hitType)
            {
                case HitData.HitType.EnemyHit:
                case HitData.HitType.PlayerHit:
                case HitData.HitType.Impact:
                case HitData.HitType.Cart:
                case HitData.HitType.Tree:
                case HitData.HitType.Structural:
                case HitData.HitType.Turret:
                case HitData.HitType.Boat:
                case HitData.HitType.Stalagtite:
                case HitData.HitType.Catapult:
                case (HitData.HitType)24:
                    return true;
                case HitData.HitType.Undefined:
                    // Untyped blows count only when someone hit us.
                    return hit.GetAttacker() != null;
            }
            return false;
        }

        internal static void Hurt(Character c, float before)
        {
            Player p = c as Player;
            // The health must really have dropped, a counted blow must have landed within the last
            // 0.5 s, and Munin must be ready. Healing or an old hit never arms the buff.
            if (p == null || c.GetHealth() >= before || !JustHit || !Ready(p, true, AngerKey)) return;
            Begin(p, true, AngerKey, "anger", AngerLine);
            Anger(p);
        }

        private static void Anger(Player p)
        {
            SE_Stats status = RavenFx.Template(ref _anger, AngerName);
            float regular = AngerPercent * Trust.Mul(true, 0.05f);
            status.m_name = "Злість Муніна";
            status.m_tooltip = "+" + Mathf.RoundToInt(regular) + "% шкоди";
            status.m_icon = AbilityIcons.ForEffect("anger", true);
            // Duration scales with Trust but never drops below 1 s. For example, 300 s with a
            // multiplier of 1.2 gives 360 s.
            status.m_ttl = Mathf.Max(1f, Seconds * Trust.Mul(true, 0.05f));
            status.m_modifyAttackSkill = Skills.SkillType.All;
            // A 10% buff gives a multiplier of 1.10 for all attack skills.
            status.m_damageModifier = 1f + regular / 100f;
            p.GetSEMan().AddStatusEffect(status, true);
            p.Message(MessageHud.MessageType.TopLeft,
                "Злість Муніна: +" + Mathf.RoundToInt(regular) + "% шкоди, " + RavenAbilities.Span(status.m_ttl));
        }

        internal static void Tick(Player p)
        {
            // The enemy scan runs at most once every 2 s because it walks through every character.
            if (Time.time < _nextStepCheck) return;
            _nextStepCheck = Time.time + 2f;
            if (p == null || !p.IsRunning() || !Ready(p, false, StepKey)) return;
            // LIGHT STEP is not granted while an untamed enemy is near; a tamed
            // creature at heel does not count.
            foreach (Character c in Character.GetAllCharacters())
            {
                // Any living, untamed, non-player enemy within 25 m cancels this check. The next
                // try comes on the following 2 s tick.
                if (c != null && !c.IsPlayer() && !c.IsDead() && !c.IsTamed() &&
                    BaseAI.IsEnemy(p, c) && Vector3.Distance(c.transform.position, p.transform.position) < 25f) return;
            }
            Begin(p, false, StepKey, "lightstep", StepLine);
            Step(p);
        }

        private static void Step(Player p)
        {
            SE_Stats status = RavenFx.Template(ref _step, StepName);
            float regular = StepPercent * Trust.Mul(false, 0.05f);
            status.m_name = "Легкий крок";
            status.m_tooltip = "+" + Mathf.RoundToInt(regular) + "% до відновлення витривалості";
            status.m_icon = AbilityIcons.ForEffect("lightstep", false);
            status.m_ttl = Mathf.Max(1f, Seconds * Trust.Mul(false, 0.05f));
            status.m_staminaRegenMultiplier = 1f + regular / 100f;
            p.GetSEMan().AddStatusEffect(status, true);
            p.Message(MessageHud.MessageType.TopLeft,
                "Легкий крок: витривалість відновлюється на " + Mathf.RoundToInt(regular) + "% швидше, " + RavenAbilities.Span(status.m_ttl));
        }
    }
#endif

    // Real damage lands in ApplyDamage; ANGER keys off a blow that actually dealt damage (LastHit).
    // Older copy; 003_WeldaVex/src/Vitality.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class RavenRealHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // A hit of 0.01 damage or less does not stamp LastHit, so blocked or fully resisted
            // blows cannot arm ANGER.
            if (hit == null || !ReferenceEquals(__instance, Player.m_localPlayer) || hit.GetTotalDamage() <= 0.01f) return;
            // Only an actual blow arms ANGER.
            if (WeakPassive.IsBlow(hit)) WeakPassive.LastHit = Time.time;
        }
    }
#endif

    // Older copy; 003_WeldaVex/src/Vitality.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(Character), "SetHealth")]
    internal static class RavenHealthPatch
    {
        private static void Prefix(Character __instance, ref float health, out float __state)
        {
            // -1 tells the postfix to skip. Health read from a real character is never negative.
            __state = -1f;
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            __state = __instance.GetHealth();
            // The requested health is passed through LastChance.Guard before it is applied. The
            // pre-change health is already kept in __state, so the postfix measures the loss
            // against the guarded value.
            health = LastChance.Guard(__instance, health);
        }

        private static void Postfix(Character __instance, float __state)
        {
            if (__state < 0f) return;
            WeakPassive.Hurt(__instance, __state);
            float lost = __state - __instance.GetHealth();
            // Only a loss over 0.5 HP that comes right after a counted blow is passed to the
            // shoulder ravens.
            if (lost > 0.5f && WeakPassive.JustHit)
                foreach (bool munin in new[] { false, true })
                {
                    ShoulderLife life = Shoulder.LocalLife(munin);
                    if (life != null) life.Hurt(lost, __instance.GetMaxHealth());
                }
            BloodFury.Check(__instance);
        }
    }
#endif

    internal static class WingMods
    {
        internal static bool On = true;
        internal static float Depth = 1f;
        internal static float Turn = 1f;
        internal static float Variety = 1f;
        internal static float Nature = 1f;
        internal const float DepthDeg = 10f;        // wing pitch swing of the stroke
        internal const float ThrustDeg = 2.5f;
        internal const float ShallowDeg = 6f;
        internal const float TurnDeg = 12f;         // outer wing dips when leaning into a turn
        internal const float TuckDeg = 10f;
        internal const float VarietyDeg = 3f;       // random deviation per wing per stroke
        internal const float HuginDeg = 3f;
        internal const float MuninDeg = 2f;

        internal struct State
        {
            internal float Effort, Climb, Thrust, Dive;
            internal float Bank, MaxBank;
        }

        internal sealed class Runner
        {
            int _stroke = -1;
            readonly Vector3[] _varFrom = new Vector3[6];
            readonly Vector3[] _var = new Vector3[6];
            float _lastW = 1f, _depthFrom, _depth, _bank, _dive;
            internal bool Settled;

            internal void Reset()
            {
                _lastW = 1f;
                _stroke = -1;
                _depthFrom = _depth = 0f;
                _bank = _dive = 0f;
                for (int i = 0; i < _var.Length; i++) _varFrom[i] = _var[i] = Vector3.zero;
            }

            internal void Step(float u, float x, State st, bool munin, float dt, Vector3[] addL, Vector3[] addR)
            {
                // All three slots per wing are cleared first, so turning WingMods off leaves zero
                // offsets instead of stale ones.
                for (int i = 0; i < 3; i++) addL[i] = addR[i] = Vector3.zero;
                if (!On) return;
                int s = WingKeys.StrokeAt(u);
                if (s != _stroke)
                {
                    // Before the new stroke's targets are rolled, the old blend is frozen at the
                    // weight it last reached. This keeps the wings from snapping when a stroke
                    // changes partway through an ease.
                    float w = _lastW;
                    _depthFrom = Mathf.Lerp(_depthFrom, _depth, w);
                    for (int i = 0; i < _var.Length; i++) _varFrom[i] = Vector3.Lerp(_varFrom[i], _var[i], w);
                    _stroke = s;
                    _depth = DepthOf(st, munin);
                    for (int i = 0; i < _var.Length; i++)
                        _var[i] = new Vector3(UnityEngine.Random.Range(-1f, 1f) * 0.6f, UnityEngine.Random.Range(-1f, 1f), 0f);
                }
                // When settled, depth follows the state every frame at full weight instead of
                // easing once per stroke.
                if (Settled) _depth = DepthOf(st, munin);
                float w2 = Settled ? 1f : Ease(x);
                _lastW = w2;
                float depth = Mathf.Lerp(_depthFrom, _depth, w2);
                _dive = Mathf.Lerp(_dive, Mathf.Clamp01(st.Dive), Mathf.Clamp01(dt * 3f));
                float vx = WingMods.Variety * VarietyDeg * (munin ? 1.5f : 1f);
                // Bank is eased toward the current turn.
                _bank = Mathf.Lerp(_bank, st.Bank, Mathf.Clamp01(dt * 6f));
                // Bank becomes a share of MaxBank between -1 and 1. A MaxBank of 1 or less turns
                // off all turn shaping and avoids a division by a tiny value.
                float bank = st.MaxBank > 1f ? Mathf.Clamp(_bank / st.MaxBank, -1f, 1f) : 0f;
                // Engagement follows a cosine over the ten-unit cycle.
                float engage = Mathf.Cos(Mathf.PI * Mathf.Repeat(x, 10f) / 5f);
                float turnAmt = WingMods.Turn * TurnDeg * Mathf.Abs(bank);
                float turnRoll = WingMods.Turn * 10f * Mathf.Abs(bank);
                bool L = bank > 0f;
                for (int side = 0; side < 2; side++)
                {
                    bool right = side == 1;
                    // The inner wing is the side that matches the lean direction. It dips by the
                    // turn amount, and only its first part rolls. The outer wing rises. With zero
                    // bank neither wing is inner.
                    bool inner = bank != 0f && right == L;
                    float target = depth + (inner ? -turnAmt : turnAmt);
                    Vector3[] arr = right ? addR : addL;
                    for (int i = 0; i < 3; i++)
                    {
                        float part = i == 0 ? 1f : (i == 1 ? 0.5f : 0.35f);
                        // Each wing has three parts stored at side*3+i, so side 0 uses slots 0-2
                        // and side 1 uses slots 3-5 of the six-entry jitter arrays. Parts further
                        // out get a smaller share: 1, 0.5 and 0.35.
                        Vector3 jit = Vector3.Lerp(_varFrom[side * 3 + i], _var[side * 3 + i], w2) * vx;
                        arr[i] = new Vector3((inner && i == 0 ? -turnRoll : 0f) + jit.x * part, target * engage * part + jit.y * part, 0);
                    }
                }
            }

            private static float DepthOf(State st, bool munin)
            {
                float effort = Mathf.Clamp01(st.Effort), dive = Mathf.Clamp01(-st.Climb), thrust = Mathf.Clamp(st.Thrust, -1f, 1f);
                // Example with all multipliers at 1, effort 0.5, thrust 0 and climb -1 for Hugin:
                // 10*0.5 - 6*1*0.5 + 3 = 5 degrees. A dive makes the stroke shallower only as far
                // as effort is below full.
                return WingMods.Depth * (DepthDeg * effort + ThrustDeg * thrust - ShallowDeg * dive * (1f - effort))
                     + WingMods.Nature * (munin ? -MuninDeg : HuginDeg);
            }

            private static float Ease(float x)
            {
                // The window is ThrustDeg (2.5) units of the ten-unit cycle, followed by
                // smoothstep. At x = 1.25, t = 0.5 and the ease is 0.5. From x = 2.5 to 10 it
                // holds at 1, so a new stroke blends in only during its opening quarter.
                float t = Mathf.Clamp01(Mathf.Repeat(x, 10f) / ThrustDeg); return t * t * (3 - 2 * t);
            }
        }
    }
}
