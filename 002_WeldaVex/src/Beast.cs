/*
 * Runs a timed beast form for the local player. Start adds a status effect with damage, armor and
 * speed bonuses, sets a growth target on the player's network object, plays the wake clip and
 * broadcasts the wake effect. Tick, whenever it is called, ends the form on death, underground or
 * timeout, and otherwise schedules flourish animations and shouted reactions. End removes the
 * effect, shrinks the player, broadcasts the settle effect and, unless the facet is on, adds a
 * tiredness effect. Size lives on the network object: Grow stores from, to, start time and
 * duration, and SizeOf recomputes the eased scale from world time.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace WeldaVex
{
    internal static class Beast
    {
        // ── Тіло ──
        internal static float Seconds = 30f, SecondsTop = 40f;
        /// <summary>
        /// Size is the grow target written by Start. The grow and shrink times are the blend
        /// lengths stored alongside it.
        /// </summary>
        internal static float Size = 2f, GrowSeconds = 1.6f, ShrinkSeconds = 1.6f;
        internal static float DamagePercent = 50f, ArmorPercent = 50f, SpeedPercent = 50f;
        /// <summary>
        /// TiredSeconds is the tiredness lifetime. TiredRegen is its stamina regen multiplier, so
        /// 0.5 halves regen, as its tooltip says.
        /// </summary>
        internal static float TiredSeconds = 30f, TiredRegen = 0.5f;
        /// <summary>
        /// Wake passes 1 / SoundSpeed to PlayForward, so 0.6 gives about 1.67.
        /// </summary>
        internal static float SoundSpeed = 0.6f;

        // ── Ролики ──
        internal const string WakeClip = "beast_wake";

        /// <summary>
        /// Flourish picks from these clips at random, and _lastFlourish stops the same one playing
        /// twice in a row.
        /// </summary>
        private static readonly string[] Flourishes =
        {
            "beast_roar", "beast_shake", "beast_shoulders", "beast_crack",
            "beast_huff", "beast_flex"
        };
        private static int _lastFlourish = -1;
        internal static float FlourishMin = 6f, FlourishMax = 13f;

        /// <summary>
        /// After each Shout, the next unprompted rage shout waits RageMin to RageMax seconds.
        /// ReactGap is added after the estimated speech time. HitChance is the share of OnHit calls
        /// that shout. HurtShare is the fraction of max health that must be lost between two Rage
        /// calls to trigger the hurt shout.
        /// </summary>
        internal static float RageMin = 7f, RageMax = 12f;
        internal static float ReactGap = 3f;
        internal static float HitChance = 0.3f;
        internal static float HurtShare = 0.06f;

        private const string LogName = "Звір Муніна";

        internal const string Sound = "sfx_goblinbrute_taunt";
        internal const string Tag = "beast";

        /// <summary>
        /// Stable hashes of the two effect names, used to remove the effects by hash. They must
        /// stay in step with EffectName and TiredName.
        /// </summary>
        internal static readonly int Hash = "RavenWatch_Beast".GetStableHashCode();
        internal static readonly int TiredHash = "RavenWatch_BeastTired".GetStableHashCode();
        internal const string EffectName = "RavenWatch_Beast";
        internal const string TiredName = "RavenWatch_BeastTired";

        private static bool _on;
        private static float _nextFlourish;
        /// <summary>
        /// _until is measured in world time. _nextFlourish and the fields on the reaction line use
        /// Time.time, so the two clocks must not be mixed.
        /// </summary>
        private static double _until;
        private static SE_Stats _template;
        private static SE_Stats _tiredTemplate;
        private static float _nextRage, _reactAt, _lastHp;
        private static bool _shouting; // щоб наш власний виклик не перетирався

        /// <summary>
        /// Keys for the size blend on the network object. Awake and SizeOf also read ToKey.
        /// </summary>
        private const string FromKey = "RavenWatch_BeastFrom";
        private const string ToKey = "RavenWatch_BeastTo";
        private const string AtKey = "RavenWatch_BeastAt";
        private const string RpcUp = "RavenWatch_BeastUp", RpcDown = "RavenWatch_BeastDown";

        // ── Тривалість: платиться вмінням ──
        internal static float Duration()
        {
            // Interpolates Seconds to SecondsTop by the unlock level of "mberserk", scales the
            // result by GiftUp power, then rounds it. Start calls it twice, once for _until and
            // once for the effect ttl.
            return Trust.RoundTime(Trust.LerpFrom(true,
                    RavenAbilities.UnlockLevel(RavenAbilities.Find("mberserk")), Seconds, SecondsTop)
                * GiftUp.Power("mberserk"));
        }

        private static double Now { get { return WorldTime.Now; } }

        internal static bool On()
        {
            return _on;
        }

        /// <summary>
        /// Reads the target size from the network object rather than _on, so it also works for
        /// players other than the local one. A target of 2 returns true. Once End writes 1, it
        /// returns false even while the player is still shrinking.
        /// </summary>
        internal static bool Awake(Player p)
        {
            var z = NetFlag.Zdo(p, false);
            return z != null && z.GetFloat(ToKey, 1f) > 1.01f;
        }

        internal static float Left()
        {
            return _on ? Mathf.Max(0f, (float) (_until - Now)) : 0f;
        }

        internal static void Register()
        {
            RavenFx.Register(RpcUp, Wake);
            RavenFx.Register(RpcDown, Settle);
        }

        /// <summary>
        /// Returns the first matching refusal message, or null when the beast may wake.
        /// </summary>
        internal static string Refused(Player p)
        {
            if (p.InInterior() || Senses.Underground) return Lang.T("Під землею звіра не будять — тут йому тісно");
            if (p.IsAttached() || p.IsRiding()) return Lang.T("Спершу злізь");
            if (Fury.On(p)) return Lang.T("Лють ще палає — звір прокинеться, коли вона згасне");
            if (OdinWings.Flying()) return Lang.T("З крилами Одіна звіра не розбудиш");
            return null;
        }

        /// <summary>
        /// While active, refuses fury and hflight with a message. Otherwise returns null.
        /// </summary>
        internal static string Blocks(RavenAbility a)
        {
            if (a == null || !_on) return null;
            if (a.Id == "fury") return Lang.T("Лють: звір і так лютує");
            if (a.Id == "hflight") return Lang.T("Крила Одіна: звіра Хугін не підніме");
            return null;
        }

        internal static void Start(Player p)
        {
            _on = true;
            _until = Now + Duration();
            var se = RavenFx.Template(ref _template, EffectName);
            se.m_name = Lang.W(LogName);
            se.m_tooltip = Facets.On("mberserk")
                ? Lang.F("+{0}% шкоди, +{1}% броні, +{2}% швидкості, без оглушення й відкидання. Втоми потім не буде", Mathf.RoundToInt(DamagePercent), Mathf.RoundToInt(ArmorPercent), Mathf.RoundToInt(SpeedPercent))
                : Lang.F("+{0}% шкоди, +{1}% броні, +{2}% швидкості, без оглушення й відкидання. Потім — втома: {3} с витривалість відновлюється вдвічі повільніше", Mathf.RoundToInt(DamagePercent), Mathf.RoundToInt(ArmorPercent), Mathf.RoundToInt(SpeedPercent), Mathf.RoundToInt(TiredSeconds));
            se.m_icon = AbilityIcons.ForEffect("mberserk", true);
            se.m_ttl = Duration();
            se.m_modifyAttackSkill = Skills.SkillType.All;
            // With the default 50, the effect gets damage 1.5, armor 0.5 and speed 0.5.
            se.m_damageModifier = 1f + DamagePercent / 100f;
            se.m_armorMultiplier = ArmorPercent / 100f;
            se.m_speedModifier = SpeedPercent / 100f;
            se.m_staggerModifier = -1f;
            // Clears any leftover tiredness, so waking the beast again ends it early.
            p.GetSEMan().RemoveStatusEffect(TiredHash, true);
            p.GetSEMan().AddStatusEffect(se, true, 0, 0f, 0);

            Grow(p, Size, GrowSeconds);
            PlayerAnims.Tag(p, Tag, true);
            // The first flourish comes no sooner than 6 s, the first rage shout after 5 to 7 s,
            // and any reaction after 4 s.
            _nextFlourish = Time.time + 6f;
            _nextRage = Time.time + UnityEngine.Random.Range(5f, 7f);
            _reactAt = Time.time + 4f;
            _lastHp = p.GetHealth();
            if (RavenSkills.Animations)
                PlayerAnims.Play(p, 2, WakeClip, 0.15f, 1f);
            // Opens the animation log only if none is running. EndLog closes it only when the name
            // matches.
            if (!PAnimLog.On) PAnimLog.Begin(LogName);

            // RpcUp is mapped to Wake in Register, and the same handler is passed here.
            RavenFx.Broadcast(RpcUp, p, Wake);
        }

        internal static void End(Player p, bool fast)
        {
            // Clearing _on first makes repeat calls no-ops.
            if (!_on) return;
            _on = false;
            // With no player, only the log is closed and nothing is undone.
            if (p == null) { EndLog(Lang.T("гравця нема")); return; }
            p.GetSEMan().RemoveStatusEffect(Hash, true);
            Grow(p, 1f, fast ? 0.4f : ShrinkSeconds);
            PlayerAnims.Tag(p, Tag, false);
            StopFlourish(p, 0.3f);
            EndLog(fast ? Lang.T("звір обірвався") : Lang.T("звір пішов"));
            // A dead player gets neither the settle effect nor tiredness.
            if (p.IsDead()) return;

            RavenFx.Broadcast(RpcDown, p, Settle);
            // The facet skips tiredness, as the Start tooltip promises.
            if (Facets.On("mberserk")) return;
            var tired = RavenFx.Template(ref _tiredTemplate, TiredName);
            tired.m_name = Lang.W("Втома звіра");
            tired.m_tooltip = Lang.T("Звір пішов і забрав сили: витривалість відновлюється вдвічі повільніше");
            tired.m_icon = AbilityIcons.ForEffect("mberserk", true);
            tired.m_ttl = TiredSeconds;
            tired.m_staminaRegenMultiplier = TiredRegen;
            p.GetSEMan().AddStatusEffect(tired, true, 0, 0f, 0);
            RavenSkills.GiftSay(true, "beast_end", Lang.T("Все, звір виліз. Тепер ти — ганчірка. Відсапуйся."));
        }

        // ── Тіло ──

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (_on && p != null)
            {
                // Checks run in order: death, then underground, then timeout. The first two use
                // the fast 0.4 s shrink.
                if (p.IsDead()) { End(p, true); return; }
                if (p.InInterior() || Senses.Underground)
                {
                    End(p, true);
                    RavenMsg.Center(p, Lang.T("Під землею звір не вміщається — і ти знову собою"), 1);
                    return;
                }
                if (Now >= _until) { End(p, false); return; }
                Flourish(p);
                Rage(p);
            }
            // Runs even when the beast is off.
            BeastLook.Tick();
        }

        private static void Rage(Player p)
        {
            float hp = p.GetHealth();
            // Damage since the previous call, which is negative after healing. With 100 max
            // health, a loss of 6 or more triggers the hurt shout once the reaction gap has
            // passed.
            float lost = _lastHp - hp;
            _lastHp = hp;

            if (lost >= p.GetMaxHealth() * HurtShare && Time.time >= _reactAt)
                Shout(p, "beast_hurt", Lang.T("ВОНО ТЕБЕ ВДАРИЛО?! РОЗІРВИ ЙОГО, КУРВА!"));
            else if (Time.time >= _nextRage && Time.time >= _reactAt && !p.IsDead())
                Shout(p, "beast_rage", Lang.T("РВИ! ТОПЧИ! ЇБАШ ЇХ УСІХ!"));
        }

        internal static void OnKill(bool boss)
        {
            var p = Player.m_localPlayer;
            // Subtracting 99 for bosses means a boss kill shouts even inside the usual reaction
            // gap.
            if (!_on || p == null || Time.time < _reactAt - (boss ? 99f : 0f)) return;
            Shout(p, boss ? "beast_boss" : "beast_kill", Lang.T("ГОТОВИЙ! ДАВАЙ НАСТУПНОГО, СУКА!"));
        }

        internal static void OnHit()
        {
            var p = Player.m_localPlayer;
            if (!_on || p == null || Time.time < _reactAt) return;
            if (UnityEngine.Random.value > HitChance) return;
            Shout(p, "beast_hit", Lang.T("ЩЕ! ГАТИ!"));
        }

        private static void Shout(Player p, string tag, string fallback)
        {
            // While _shouting is set, Rabid returns this line unchanged. The finally block clears
            // the flag even if the call throws.
            _shouting = true;
            try { RavenSkills.GiftSay(true, tag, fallback); }
            finally { _shouting = false; }
            // Speech time is estimated from the fallback text, not from what was actually said: 4
            // s plus 1 s per 25 characters. A 50-character line gives 6 s, times 0.6 is 3.6, plus
            // the 3 s gap, so the next reaction comes 6.6 s later.
            float speak = 4f + fallback.Length / 25f;
            _reactAt = Time.time + speak * 0.6f + ReactGap;
            _nextRage = Time.time + UnityEngine.Random.Range(RageMin, RageMax);
        }

        /// <summary>
        /// Passes the line through unless the beast is on, no Shout is in progress, the line is
        /// non-empty and the speaker is the local player. It turns a trailing period into "!",
        /// appends a composed swear when the body is under 110 characters and Gutter.Count is below
        /// 2, and upper-cases the result half the time.
        /// </summary>
        internal static string Rabid(Player p, string line)
        {
            if (!_on || _shouting || string.IsNullOrEmpty(line) || p != Player.m_localPlayer)
                return line;
            string body = line.TrimEnd();
            if (body.EndsWith(".")) body = body.Substring(0, body.Length - 1) + "!";

            string swear = Plugin.Instance != null
                ? Plugin.Instance.ComposeTagged(p, true, "beast_swear") : null;
            if (!string.IsNullOrEmpty(swear) && body.Length < 110 && Gutter.Count(body) < 2)
                body = body + " " + Grammar.Fix(swear, p);
            if (UnityEngine.Random.value < 0.5f) body = body.ToUpperInvariant();
            return body;
        }

        private static void Flourish(Player p)
        {
            var a = PlayerAnimator.Of(p);
            // True while any clip named beast_* plays on layer 2, which includes the wake clip.
            bool mid = a != null && a.Playing(2)
                       && a.ClipIn(2) != null
                       && a.ClipIn(2).StartsWith("beast_", StringComparison.Ordinal);
            if (mid)
            {
                if (p.InAttack() || p.IsBlocking() || p.InDodge())
                {
                    PAnimLog.Event(Lang.T("звір: рух обірвано (удар/блок/перекид)"));
                    StopFlourish(p, 0.15f);
                    return;
                }
            }
            if (Time.time < _nextFlourish) return;
            // Any clip on layer 2, beast or not, delays the next flourish.
            if (a != null && a.Playing(2)) return;
            // У бою, перекиді, емоті, у воді — звір у вихідне й чекає.
            if (p.InAttack() || p.IsBlocking() || p.InDodge() || p.InEmote()
                || !p.IsOnGround() || p.IsSwimming())
            {
                // Retries in 1 s instead of waiting a full interval.
                _nextFlourish = Time.time + 1f;
                return;
            }
            _nextFlourish = Time.time + UnityEngine.Random.Range(FlourishMin, FlourishMax);
            int i = UnityEngine.Random.Range(0, Flourishes.Length);
            // The shift of 1 to Length-1 always lands on another index. With 6 clips and a repeat
            // of 2, the offset 0 to 4 gives 3 to 7 mod 6, which is 3, 4, 5, 0 or 1.
            if (i == _lastFlourish)
                i = (i + 1 + UnityEngine.Random.Range(0, Flourishes.Length - 1)) % Flourishes.Length;
            _lastFlourish = i;
            PAnimLog.Event(Lang.F("звір: рух «{0}»", Flourishes[i]));
            PlayerAnims.Play(p, 2, Flourishes[i], 0.2f, UnityEngine.Random.Range(0.9f, 1.1f));
        }

        private static void StopFlourish(Player p, float fade)
        {
            var a = PlayerAnimator.Of(p);
            // Only beast_* clips are stopped, so other layer-2 animations keep playing.
            if (a != null && a.Playing(2) && a.ClipIn(2) != null
                && a.ClipIn(2).StartsWith("beast_", StringComparison.Ordinal))
                PlayerAnims.Stop(p, 2, fade);
        }

        private static void EndLog(string why)
        {
            if (PAnimLog.What == LogName) PAnimLog.End(why);
        }

        /// <summary>
        /// Unlike End, this removes no effect, does not shrink the player and broadcasts nothing.
        /// </summary>
        internal static void Reset()
        {
            if (_on) EndLog(Lang.T("вихід"));
            _on = false;
            BeastLook.CloseAll();
        }

        // ── Зріст: на флазі, щоб на кого дивився — теж виріс ──

        private static void Grow(Player p, float to, float seconds)
        {
            var z = NetFlag.Zdo(p, true);
            if (z == null) return;
            // Starts from the current blended size, so a shrink begun mid-grow continues from the
            // partial size instead of jumping.
            float cur = SizeOf(p);
            z.Set(FromKey, cur);
            z.Set(ToKey, to);
            z.Set(AtKey, (long) (Now * 1000d));
            z.Set("RavenWatch_BeastToS", seconds);
        }

        internal static float SizeOf(Player p)
        {
            var z = NetFlag.Zdo(p, false);
            if (z == null) return 1f;
            float to = z.GetFloat(ToKey, 1f);
            float from = z.GetFloat(FromKey, 1f);
            if (Mathf.Abs(to - from) < 0.001f) return to;
            // The 0.05 s floor keeps the division finite.
            float s = Mathf.Max(0.05f, z.GetFloat("RavenWatch_BeastToS", GrowSeconds));
            // Smoothstep over elapsed time. From 1 to 2 over 1.6 s, at 0.8 s t is 0.5 and the size
            // is 1.5. At 0.4 s t is 0.25, eased to about 0.156, giving a size of about 1.16.
            float t = Mathf.Clamp01((float) (Now - z.GetLong(AtKey, 0) / 1000.0) / s);
            t = t * t * (3f - 2f * t);
            return Mathf.Lerp(from, to, t);
        }

        /// <summary>
        /// Feathers, dust, aura and the slowed taunt sound at the player, mapped to RpcUp.
        /// </summary>
        private static void Wake(Player p)
        {
            if (p == null) return;
            Vector3 at = p.transform.position;
            Feathers.Gust(p);
            Feathers.Ring(at, 90, 3.5f);
            Feathers.Dust(at, 18, 3f);
            for (int i = 0; i < 3; i++)
                Feathers.Shed(at + Vector3.up * (1.2f + i * 0.5f), true, 40);
            BeastLook.Aura(p);
            RavenFx.Play("sfx_raven_flap", at + Vector3.up * 1.5f, Quaternion.identity);
            SoundBack.PlayForward(Sound, p.transform, at + Vector3.up * 1.5f, 1f / SoundSpeed);
        }

        private static void Settle(Player p)
        {
            if (p == null) return;
            var mat = Feathers.Smoke();
            Vector3 at = p.transform.position;
            // The smoke puffs need the material. The feathers below are shed either way.
            if (mat != null)
            {
                BeastLook.Puffs(mat, at + Vector3.up * 1.3f,
                    ParticleSystemShapeType.Sphere, 1f, 40, 0.9f, 1.6f, 1.6f, 2.3f, 1.5f,
                    new Color(0.86f, 0.86f, 0.9f, 0.45f));
                BeastLook.Puffs(mat, at + Vector3.up * 2.5f,
                    ParticleSystemShapeType.Sphere, 0.9f, 25, 0.8f, 1.4f, 1.3f, 2.1f, 1.5f,
                    new Color(0.9f, 0.9f, 0.93f, 0.4f));
            }
            Feathers.Shed(at + Vector3.up * 1.4f, true, 25);
        }
    }
}
