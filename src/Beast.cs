/*
 * Runs a timed transformation for the local player. Start applies a status effect that raises
 * damage, armor and speed and cancels stagger. It also writes a size change into the player's ZDO
 * and broadcasts a visual and sound burst. Tick, called repeatedly, ends the transformation on
 * death, indoors or underground, or when the timer runs out; otherwise it plays occasional body
 * clips and shouted lines. End removes the effect, shrinks the player back, broadcasts a smoke
 * puff and, unless the facet is on, applies a fatigue effect that slows stamina regeneration. One
 * set of static fields describes the single active transformation.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeldaVex
{
    // Звір Муніна: гравець росте, б'є й тримає удар сильніше, звір кричить;
    // після — втома (повільніша витривалість), якщо грань не знімає її.
    internal static class Beast
    {
        internal const string WakeClip = "beast_wake";
        private const string LogName = "Звір Муніна";
        internal const string Sound = "sfx_goblinbrute_taunt";
        internal const string Tag = "beast";
        private const string FromKey = "RavenWatch_BeastFrom";
        private const string ToKey = "RavenWatch_BeastTo";
        private const string AtKey = "RavenWatch_BeastAt";
        private const string RpcUp = "RavenWatch_BeastUp";
        private const string RpcDown = "RavenWatch_BeastDown";
        internal const string EffectName = "RavenWatch_Beast";
        internal const string TiredName = "RavenWatch_BeastTired";

        private static bool _on;
        private static float _nextFlourish;
        /// <summary>
        /// Expiry time on the same clock as Now. Left and Tick both compare against it.
        /// </summary>
        private static double _until;
        private static SE_Stats _template;
        private static SE_Stats _tiredTemplate;
        private static float _nextRage;
        /// <summary>
        /// Earliest Time.time at which the next shout may start. Shout pushes it past the spoken
        /// line, so shouts never overlap.
        /// </summary>
        private static float _reactAt;
        /// <summary>
        /// Health at the previous Rage call, so Rage sees only the loss since the last tick.
        /// </summary>
        private static float _lastHp;
        /// <summary>
        /// True only while Shout is speaking, so Rabid leaves the beast's own lines unaltered.
        /// </summary>
        private static bool _shouting;

        internal static float Seconds = 30f;
        internal static float SecondsTop = 60f;
        internal static float Size = 2f;
        internal static float GrowSeconds = 1.6f;
        internal static float ShrinkSeconds = 1.6f;
        internal static float DamagePercent = 50f;
        internal static float ArmorPercent = 50f;
        internal static float KickPush = 1.5f;
        internal static float SpeedPercent = 50f;
        internal static float JumpHeight = 2f;
        internal static float TiredSeconds = 30f;
        internal static float TiredRegen = 0.5f;
        internal static float SoundSpeed = 0.6f;
        /// <summary>
        /// Hashes the same text as EffectName, and End removes the effect by this hash, so the two
        /// strings must stay equal. The same holds for TiredHash and TiredName.
        /// </summary>
        internal static readonly int Hash = "RavenWatch_Beast".GetStableHashCode();
        internal static readonly int TiredHash = "RavenWatch_BeastTired".GetStableHashCode();
        internal static float FlourishMin = 6f;
        internal static float FlourishMax = 13f;
        /// <summary>
        /// Every entry starts with "beast_". Flourish and StopFlourish use that prefix on layer 2
        /// to recognise their own clips, and WakeClip shares it.
        /// </summary>
        private static readonly string[] Flourishes = new string[] { "beast_roar", "beast_shake", "beast_shoulders", "beast_crack", "beast_huff", "beast_flex" };
        private static int _lastFlourish = -1;
        internal static float RageMin = 7f;
        internal static float RageMax = 12f;
        internal static float ReactGap = 3f;
        internal static float HitChance = 0.3f;
        internal static float HurtShare = 0.06f;

        internal static float Duration()
        {
            // Passes the ability's unlock level, Seconds and SecondsTop to Trust.LerpFrom, scales
            // the result by GiftUp.Power and rounds it. Start calls this twice, for the timer and
            // for the effect's ttl.
            return Trust.RoundTime(Trust.LerpFrom(true, RavenAbilities.UnlockLevel(RavenAbilities.Find("mberserk")), Seconds, SecondsTop) * GiftUp.Power("mberserk"));
        }

        private static double Now
        {
            get { return WorldTime.Now; }
        }

        internal static bool On() { return _on; }

        internal static bool Awake(Player p)
        {
            ZDO zdo = NetFlag.Zdo(p, false);
            // Works for any player, not only the local one: the target size stays above 1 from
            // Start until End sets it back to 1f. The 0.01 margin absorbs float noise.
            return zdo != null && zdo.GetFloat(ToKey, 1f) > 1.01f;
        }

        internal static float Left()
        {
            if (!_on) return 0f;
            // Clamped so the value never goes negative between expiry and the next Tick.
            return Mathf.Max(0f, (float)(_until - Now));
        }

        internal static void Register()
        {
            RavenFx.Register(RpcUp, Wake);
            RavenFx.Register(RpcDown, Settle);
        }

        internal static string Refused(Player p)
        {
            // Returns a translated reason, or null when the transformation may start. The order of
            // the checks decides which message wins.
            if (p.InInterior() || Senses.Underground) return Lang.T("Під землею звіра не будять — тут йому тісно");
            if (p.IsAttached() || p.IsRiding()) return Lang.T("Спершу злізь");
            if (Fury.On(p)) return Lang.T("Лють ще палає — звір прокинеться, коли вона згасне");
            if (OdinWings.Flying()) return Lang.T("З крилами Одіна звіра не розбудиш");
            return null;
        }

        internal static string Blocks(RavenAbility a)
        {
            // Vetoes two ability ids, and only while the transformation is active.
            if (a == null || !_on) return null;
            if (a.Id == "fury") return Lang.T("Лють: звір і так лютує");
            if (a.Id == "hflight") return Lang.T("Крила Одіна: звіра Хугін не підніме");
            return null;
        }

        internal static void Start(Player p)
        {
            _on = true;
            // Nothing checks _on here, so a second Start resets the timer.
            _until = Now + Duration();
            // The template is reused across activations, and every field below is rewritten each
            // time.
            SE_Stats se = RavenFx.Template<SE_Stats>(ref _template, EffectName);
            se.m_name = Lang.W(LogName);
            se.m_tooltip = Facets.On("mberserk")
                ? Lang.F("+{0}% шкоди, +{1}% броні, +{2}% швидкості, без оглушення й відкидання. Втоми потім не буде",
                    Mathf.RoundToInt(DamagePercent), Mathf.RoundToInt(ArmorPercent), Mathf.RoundToInt(SpeedPercent))
                : Lang.F("+{0}% шкоди, +{1}% броні, +{2}% швидкості, без оглушення й відкидання. Потім — втома: {3} с витривалість відновлюється вдвічі повільніше",
                    Mathf.RoundToInt(DamagePercent), Mathf.RoundToInt(ArmorPercent), Mathf.RoundToInt(SpeedPercent), Mathf.RoundToInt(TiredSeconds));
            se.m_icon = AbilityIcons.ForEffect("mberserk", true);
            se.m_ttl = Duration();
            se.m_modifyAttackSkill = Skills.SkillType.All;
            se.m_damageModifier = 1f + DamagePercent / 100f;
            // The two multipliers are built differently: 50 gives 1.5 for damage but 0.5 for
            // armor.
            se.m_armorMultiplier = ArmorPercent / 100f;
            se.m_speedModifier = SpeedPercent / 100f;
            se.m_staggerModifier = -1f;
            // Clears leftover fatigue so the new transformation starts without it.
            p.GetSEMan().RemoveStatusEffect(TiredHash, true);
            p.GetSEMan().AddStatusEffect(se, true, 0, 0f, 0);
            Grow(p, Size, GrowSeconds);
            BodyClips.Tag(p, Tag, true);
            // First delays: a flourish after 6 s, a rage shout after 5–7 s, and no reactions for 4
            // s.
            _nextFlourish = Time.time + 6f;
            _nextRage = Time.time + Random.Range(5f, 7f);
            _reactAt = Time.time + 4f;
            // Baseline for Rage, so damage taken before Start does not count.
            _lastHp = p.GetHealth();
            if (RavenSkills.Animations) BodyClips.Play(p, 2, WakeClip, 0.15f, 1f);
            if (!PAnimLog.On) PAnimLog.Begin(LogName);
            RavenFx.Broadcast(RpcUp, p, Wake);
        }

        internal static void End(Player p, bool fast)
        {
            // Makes End run only once: _on is cleared before any other call, so a nested End
            // returns at once.
            if (!_on) return;
            _on = false;
            // Without a player, only the log is closed.
            if (p == null)
            {
                EndLog(Lang.T("гравця нема"));
                return;
            }
            p.GetSEMan().RemoveStatusEffect(Hash, true);
            // A fast end shrinks over 0.4 s instead of ShrinkSeconds.
            Grow(p, 1f, fast ? 0.4f : ShrinkSeconds);
            BodyClips.Tag(p, Tag, false);
            StopFlourish(p, 0.3f);
            EndLog(fast ? Lang.T("звір обірвався") : Lang.T("звір пішов"));
            // A dead player gets neither the smoke broadcast nor fatigue.
            if (p.IsDead()) return;
            RavenFx.Broadcast(RpcDown, p, Settle);
            if (Facets.On("mberserk")) return;
            SE_Stats tired = RavenFx.Template<SE_Stats>(ref _tiredTemplate, TiredName);
            tired.m_name = Lang.W("Втома звіра");
            tired.m_tooltip = Lang.T("Звір пішов і забрав сили: витривалість відновлюється вдвічі повільніше");
            tired.m_icon = AbilityIcons.ForEffect("mberserk", true);
            tired.m_ttl = TiredSeconds;
            // With the default 0.5, stamina regenerates at half speed for TiredSeconds.
            tired.m_staminaRegenMultiplier = TiredRegen;
            p.GetSEMan().AddStatusEffect(tired, true, 0, 0f, 0);
            RavenSkills.GiftSay(true, "beast_end", Lang.T("Все, звір заліз назад. Тепер ти — мокра ганчірка. Віддихайся."));
        }

        internal static void Tick()
        {
            // Order matters: death is checked first, then indoors or underground (a fast end with
            // a message), then the timer (a normal end). Only when none of these apply do
            // animations and shouts run.
            Player me = Player.m_localPlayer;
            if (_on && me != null)
            {
                if (me.IsDead()) End(me, true);
                else if (me.InInterior() || Senses.Underground)
                {
                    End(me, true);
                    RavenMsg.Center(me, Lang.T("Під землею звір не вміщається — і ти знову собою"), 1);
                }
                else if (Now >= _until) End(me, false);
                else
                {
                    Flourish(me);
                    Rage(me);
                }
            }
            // Runs on every call, even when the transformation is off.
            BeastLook.Tick();
        }

        private static void Rage(Player p)
        {
            float hp = p.GetHealth();
            // Healing makes lost negative. Example: with max health 200 and HurtShare 0.06, a drop
            // of 12 or more in one tick triggers the hurt shout once the cooldown has passed.
            float lost = _lastHp - hp;
            _lastHp = hp;
            if (lost >= p.GetMaxHealth() * HurtShare && Time.time >= _reactAt)
            {
                Shout(p, "beast_hurt", Lang.T("ВОНО ТЕБЕ ВДАРИЛО?! РОЗІРВИ ЙОГО, КУРВА!"));
                // Returning here stops a rage shout in the same tick, since Shout has just moved
                // both timers.
                return;
            }
            if (Time.time >= _nextRage && Time.time >= _reactAt && !p.IsDead())
                Shout(p, "beast_rage", Lang.T("РВИ! ТОПЧИ! ЇБАШ ЇХ УСІХ!"));
        }

        internal static void OnKill(bool boss)
        {
            Player me = Player.m_localPlayer;
            // A boss kill lowers the threshold by 99 s, so it shouts unless _reactAt is over 99 s
            // ahead. Example: with _reactAt 5 s away, a normal kill stays silent and a boss kill
            // shouts.
            if (!_on || me == null || Time.time < _reactAt - (boss ? 99f : 0f)) return;
            Shout(me, boss ? "beast_boss" : "beast_kill", Lang.T("ГОТОВИЙ! ДАВАЙ НАСТУПНОГО, СУКА!"));
        }

        internal static void OnHit()
        {
            Player me = Player.m_localPlayer;
            // Past the cooldown, a hit shouts only when Random.value is at most HitChance, about
            // 30% of the time by default.
            if (!_on || me == null || Time.time < _reactAt || Random.value > HitChance) return;
            Shout(me, "beast_hit", Lang.T("ЩЕ! ГАТИ!"));
        }

        private static void Shout(Player p, string tag, string fallback)
        {
            _shouting = true;
            // The finally block clears the flag even if GiftSay throws, or Rabid would keep
            // skipping lines.
            try
            {
                RavenSkills.GiftSay(true, tag, fallback);
            }
            finally
            {
                _shouting = false;
            }
            float say = RavenSkills.SaySeconds(fallback);
            // Example: a 4 s line gives 4×0.6+3 = 5.4 s before the next shout. The periodic rage
            // shout is also pushed RageMin–RageMax seconds ahead.
            _reactAt = Time.time + say * 0.6f + ReactGap;
            _nextRage = Time.time + Random.Range(RageMin, RageMax);
        }

        // Поки звір не спить, чужі репліки гравця стають гучніші й лайливіші.
        internal static string Rabid(Player p, string line)
        {
            // Returns the line unchanged when inactive, during Shout, when empty, or for any
            // player but the local one.
            if (!_on || _shouting || string.IsNullOrEmpty(line) || p != Player.m_localPlayer) return line;
            string s = line.TrimEnd();
            // Only one trailing period is replaced after trimming, so "Go home." becomes "Go
            // home!".
            if (s.EndsWith(".")) s = s.Substring(0, s.Length - 1) + "!";
            string swear = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "beast_swear") : null;
            // The extra phrase is added only to lines under 110 characters that Gutter.Count
            // scores below 2.
            if (!string.IsNullOrEmpty(swear) && s.Length < 110 && Gutter.Count(s) < 2)
                s = s + " " + Grammar.Fix(swear, p);
            if (Random.value < 0.5f) s = s.ToUpperInvariant();
            return s;
        }

        private static void Flourish(Player p)
        {
            BodyAnimator anim = BodyAnimator.Of(p);
            // mine means layer 2 is playing one of this class's clips.
            bool mine = anim != null && anim.Playing(2) && anim.ClipIn(2) != null && anim.ClipIn(2).StartsWith("beast_", System.StringComparison.Ordinal);
            // Attacking, blocking or dodging cuts off this class's own clip so it does not fight
            // the action.
            if (mine && (p.InAttack() || p.IsBlocking() || p.InDodge()))
            {
                PAnimLog.Event(Lang.T("звір: рух обірвано (удар/блок/перекид)"));
                StopFlourish(p, 0.15f);
                return;
            }
            if (Time.time < _nextFlourish) return;
            // Never overrides a clip already playing on layer 2, whoever started it.
            if (anim != null && anim.Playing(2)) return;
            if (p.InAttack() || p.IsBlocking() || p.InDodge() || p.InEmote() || !p.IsOnGround() || p.IsSwimming())
            {
                // When busy, it retries in 1 s instead of waiting a full interval.
                _nextFlourish = Time.time + 1f;
                return;
            }
            _nextFlourish = Time.time + Random.Range(FlourishMin, FlourishMax);
            int pick = Random.Range(0, Flourishes.Length);
            if (pick == _lastFlourish)
                pick = (pick + 1 + Random.Range(0, Flourishes.Length - 1)) % Flourishes.Length;
            _lastFlourish = pick;
            PAnimLog.Event(Lang.F("звір: рух «{0}»", Flourishes[pick]));
            BodyClips.Play(p, 2, Flourishes[pick], 0.2f, Random.Range(0.9f, 1.1f));
        }

        private static void StopFlourish(Player p, float fade)
        {
            BodyAnimator anim = BodyAnimator.Of(p);
            // Stops layer 2 only if it holds a "beast_" clip, so other clips are left playing.
            if (anim != null && anim.Playing(2) && anim.ClipIn(2) != null && anim.ClipIn(2).StartsWith("beast_", System.StringComparison.Ordinal))
                BodyClips.Stop(p, 2, fade);
        }

        private static void EndLog(string why)
        {
            // Closes the log only if it was opened under LogName. Start opens one only when no log
            // is running.
            if (PAnimLog.What == LogName) PAnimLog.End(why);
        }

        internal static void Reset()
        {
            // Clears the flag and closes every BeastLook element. The log notes the exit only if
            // the transformation was active.
            if (_on) EndLog(Lang.T("вихід"));
            _on = false;
            BeastLook.CloseAll();
        }

        // Розмір іде через ZDO: інші гравці бачать, як звір росте й спадає.
        private static void Grow(Player p, float to, float seconds)
        {
            // Creates the ZDO if needed. The start value is the currently displayed size, so a
            // shrink during a grow starts from where the player visibly is.
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            float from = SizeOf(p);
            zdo.Set(FromKey, from);
            zdo.Set(ToKey, to);
            // The start moment is stored in milliseconds as a long.
            zdo.Set(AtKey, (long)(Now * 1000d));
            zdo.Set("RavenWatch_BeastToS", seconds);
        }

        internal static float SizeOf(Player p)
        {
            ZDO zdo = NetFlag.Zdo(p, false);
            if (zdo == null) return 1f;
            float to = zdo.GetFloat(ToKey, 1f);
            float from = zdo.GetFloat(FromKey, 1f);
            // Equal endpoints mean no animation is in progress.
            if (Mathf.Abs(to - from) < 0.001f) return to;
            // The 0.05 s floor keeps the division below away from zero.
            float span = Mathf.Max(0.05f, zdo.GetFloat("RavenWatch_BeastToS", GrowSeconds));
            float t = Mathf.Clamp01((float)(Now - zdo.GetLong(AtKey, 0L) / 1000d) / span);
            // Smoothstep easing. Example: growing from 1 to 2 over 1.6 s, after 0.8 s t is 0.5,
            // still 0.5 after easing, so the size is 1.5.
            t = t * t * (3f - 2f * t);
            return Mathf.Lerp(from, to, t);
        }

        private static void Wake(Player p)
        {
            // Runs as the RpcUp handler and locally from Start, drawing the waking burst around
            // the given player.
            if (p == null) return;
            Vector3 pos = p.transform.position;
            Feathers.Gust(p);
            Feathers.Ring(pos, 90, 3.5f);
            Feathers.Dust(pos, 18, 3f);
            for (int i = 0; i < 3; i++)
                Feathers.Shed(pos + Vector3.up * (1.2f + i * 0.5f), true, 40);
            BeastLook.Aura(p);
            RavenFx.Play("sfx_raven_flap", pos + Vector3.up * 1.5f, Quaternion.identity);
            // Passes 1/SoundSpeed, about 1.67 with the default 0.6.
            SoundBack.PlayForward(Sound, p.transform, pos + Vector3.up * 1.5f, 1f / SoundSpeed);
        }

        private static void Settle(Player p)
        {
            if (p == null) return;
            Material smoke = Feathers.Smoke();
            Vector3 pos = p.transform.position;
            // Without a smoke material only the feathers are shed.
            if (smoke != null)
            {
                BeastLook.Puffs(smoke, pos + Vector3.up * 1.3f, ParticleSystemShapeType.Sphere, 1f, 40, 0.9f, 1.6f, 1.6f, 2.3f, 1.5f, new Color(0.86f, 0.86f, 0.9f, 0.45f));
                BeastLook.Puffs(smoke, pos + Vector3.up * 2.5f, ParticleSystemShapeType.Sphere, 0.9f, 25, 0.8f, 1.4f, 1.3f, 2.1f, 1.5f, new Color(0.9f, 0.9f, 0.93f, 0.4f));
            }
            Feathers.Shed(pos + Vector3.up * 1.4f, true, 25);
        }
    }
}
