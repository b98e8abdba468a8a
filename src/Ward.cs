namespace WeldaVex
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;

    // The raven shield. For two minutes, the first blows that reach the player
    // from the front are stopped outright, and nothing is taken off the health.
    internal static class Ward
    {
        internal static float Seconds = 120f;
        internal static int UnlockLevel = 4;
        // The strength of the skill sets how many blows the shield stops.
        internal static int Blows = 2;
        internal static int TwoBlowsAt = 6;
        internal static int ThreeBlowsAt = 6;
        internal static int FourBlowsAt = 7;
        // A blow under this share of the health that would not stagger is stopped without a charge.
        internal static float FreeShare = 0.1f;
        // A blow is taken from in front when it is within half this angle of
        // where the player looks.
        internal static float FrontDegrees = 180f;
        internal const string ChargesKey = "RavenWatch_Ward";
        internal const string UntilKey = "RavenWatch_WardUntil";
        private const string HitRpc = "RavenWatch_WardHit";

        // The blows the ward has left and when its minutes run out.
        private static int _charges;
        private static int _max;
        private static double _until;
        private static float _nextScan;

        // How many times longer a blow's number stays on the screen than the
        // game's own.
        internal static float NumberSeconds = 2f;
        private static FieldInfo _durationField;

        internal static Color Red = new Color(1f, 0.3f, 0.24f);

        static readonly FieldInfo StaggerNow = AccessTools.Field(typeof(Character), "m_staggerDamage");

        // DamageText's list of texts on screen, for timing the one the game just
        // made.
        static readonly FieldInfo TextsField = AccessTools.Field(typeof(DamageText), "m_worldTexts");

        // GetCurrentBlocker and m_blockTimer are private on Humanoid, so they
        // are reached by reflection.
        static readonly MethodInfo BlockerOf = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        static readonly FieldInfo BlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        // The time after a guard goes up inside which a block counts as a parry.
        internal static float ParrySeconds = 0.25f;
        internal static float PushForce = 40f;          // the pushback given to whoever delivered a stopped blow
        internal static float PushReach = 5f;            // the attacker is only pushed back from this close
        internal static bool ShowNumber = true;           // the amount a blow would have done, where it would have landed

        // The chance that a blow the ward takes, but that does not break it,
        // is answered with a line.
        internal static float CrackTalkChance = 0.5f;

        internal static float Duration()
        {
            // The base two minutes are scaled by gear and gift, then rounded by Trust.
            return Trust.RoundTime(Seconds * GearFx.GuardMul(true) * GiftUp.Power("ward"));
        }

        internal static int BlowsAt(int level)
        {
            // Blows at first, one more from ThreeBlowsAt, two more from FourBlowsAt.
            if (level >= FourBlowsAt) return Blows + 2;
            if (level >= ThreeBlowsAt) return Blows + 1;
            return Blows;
        }

        static double Now => WorldTime.Now;
        static long Me => ZDOMan.GetSessionID();

        // Sends a stopped ranged blow back at whoever fired it. It is marked
        // ranged, with no skill and a negative raise amount, so it raises no
        // skill.
        static void Reflect(Player p, HitData hit, Character attacker)
        {
            HitData back = new HitData();
            back.m_damage = hit.m_damage.Clone();
            back.m_point = attacker.GetCenterPoint();
            back.m_dir = (attacker.GetCenterPoint() - p.GetCenterPoint()).normalized;

            back.m_ranged = true;
            back.m_skill = Skills.SkillType.None;
            // A negative raise amount keeps the shot from raising any skill: with 30 damage it is
            // -(1 + 30) = -31, and with no damage still at most -2.
            back.m_skillRaiseAmount = -(1f + Mathf.Max(1f, back.GetTotalDamage()));

            back.SetAttacker(p);
            attacker.Damage(back);

            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Munin ward sent a shot back into " + attacker.m_name);
            }
        }

        internal static bool Mine()
        {
            // Both conditions are needed: charges left after time runs out do not count, nor time
            // with no charges.
            return _charges > 0 && _until > Now;
        }

        internal static int Charges()
        {
            return Mine() ? _charges : 0;
        }

        internal static int MaxCharges()
        {
            return _max;
        }

        internal static float Left()
        {
            return Mine() ? (float)(_until - Now) : 0f;
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(HitRpc, OnHit);
        }

        // The strength of the skill sets how many blows the shield stops.
        internal static void Raise(Player p, int level)
        {
            // Both the count and the most it opened at are reset, so a raise always starts full.
            _max = _charges = BlowsAt(level);
            _until = Now + Duration();
            Publish(p);
            WardLook.For(p, true);
        }

        static void Publish(Player p)
        {
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null) return;
            // Once the shield has lapsed, zeros are published instead of the stale count and time.
            z.Set(ChargesKey, Mine() ? _charges : 0);
            // The end time is sent as a float, so very large world times lose precision on other
            // clients.
            z.Set(UntilKey, Mine() ? (float)_until : 0f);

            // The most the shield opened at, for other players to show.
            z.Set("RavenWatch_WardMax", _max);
        }

        // This player's, what is left of it, and the most it opened at.
        internal static int Shown(Player p, out int max)
        {
            max = 1;
            if (p == null || p.IsDead()) return 0;

            if (p == Player.m_localPlayer)
            {
                max = Mathf.Max(1, _max);
                return Charges();
            }
            ZDO z = NetFlag.Zdo(p, false);
            if (z == null) return 0;
            int charges = z.GetInt(ChargesKey, 0);
            float until = z.GetFloat(UntilKey, 0f);
            if (charges <= 0 || until <= Now) return 0;
            // The most can never show below the charges left, even if the max key is missing or
            // older.
            max = Mathf.Max(charges, z.GetInt("RavenWatch_WardMax", charges));
            return charges;
        }

        // How long this player's shield has, local or not.
        internal static float LeftOf(Player p)
        {
            if (p == Player.m_localPlayer) return Left();
            ZDO z = NetFlag.Zdo(p, false);
            if (z == null) return 0f;
            // A remote shield that has run out gives a negative value here, not zero.
            return (float)(z.GetFloat(UntilKey, 0f) - Now);
        }

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Death, leaving the world or the time running out all drop the charges; only the last
            // one says the line.
            if (_charges > 0 && (p == null || p.IsDead() || _until <= Now))
            {
                // Said when the minutes run out, and only when the player is
                // alive to hear it.
                bool lapsed = p != null && !p.IsDead();
                _charges = 0;
                if (p != null) Publish(p);
                if (lapsed) RavenSkills.GiftSay(true, "ward_end", Lang.T("Все, заслона здулася. Далі {сам|сама}."));
            }

            // Other players' shields are looked for at most four times a second.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 0.25f;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null) continue;
                int found;
                if (Shown(other, out found) > 0)
                {
                    WardLook.For(other, false);
                }
            }
        }

        // Puts the shield away, with its look closed everywhere.
        internal static void Reset()
        {
            _charges = 0;
            _max = 0;
            _until = 0;
            WardLook.CloseAll();
        }

        // Called from Character.RPC_Damage, and only for the local player.
        // Returns true when the blow was stopped. A parry the player can hold
        // is left to the game.
        internal static bool TryBlock(Player p, HitData hit)
        {
            if (!Mine()) return false;
            if (hit == null || p == null || p != Player.m_localPlayer) return false;
            // Only blows from enemies or players count; falls, fire and other environment hits are
            // never stopped.
            if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit) return false;

            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == p) return false;
            if (p.IsDead() || p.GetHealth() <= 0f || p.IsDebugFlying() || p.IsTeleporting() || p.InCutscene()) return false;
            if (hit.m_dodgeable && p.IsDodgeInvincible()) return false;
            // Another player's blow is only taken when PvP is on for the player or the hit ignores
            // PvP, matching when it could land at all.
            if (attacker.IsPlayer() && !p.IsPVPEnabled() && !hit.m_ignorePVP) return false;

            Vector3 from = Source(p, hit, attacker);

            // Only a blow from the way the player is looking.
            if (Vector3.Angle(Flat(p.transform.forward, Vector3.forward), from) > FrontDegrees * 0.5f) return false;

            bool fails;
            bool timed = Parry(p, hit, attacker, out fails);

            // A parry that holds is the game's; the ward only glints.
            if (timed && !fails)
            {
                WardLook glint = WardLook.For(p, false);
                if (glint != null) glint.Glint();
                return false;
            }

            float damage;
            bool stagger;
            Measure(p, hit, attacker, out damage, out stagger);
            // A parry that would fail still staggers the attacker, as a held parry would.
            if (timed) stagger = true;

            // Nothing to stop: no damage left to take, no stagger, and no
            // status effect riding on the blow. Leave it to the game.
            if (damage <= 0.1f && !stagger && hit.m_statusEffectHash == 0) return false;

            // Charged only once there is something to stop, and not for a small blow that would not stagger.
            if (stagger || damage >= p.GetMaxHealth() * FreeShare) _charges -= 1;
            Publish(p);

            // Only creatures' shots are sent back, never another player's.
            if (hit.m_ranged && !attacker.IsPlayer() && Facets.On("ward")) Reflect(p, hit, attacker);

            // If attacker and player share a spot, the push falls back to the blow's direction.
            Vector3 push = Flat(attacker.transform.position - p.transform.position, from);

            if (stagger) attacker.Stagger(push);

            // Bosses and players are never pushed, and only attackers within PushReach.
            if (!attacker.IsBoss() && !attacker.IsPlayer() && PushForce > 0f &&
                Vector3.Distance(attacker.transform.position, p.transform.position) <= PushReach)
            {
                Push(attacker, push);
            }

            // With no hit point, the number stands 0.6 units out from the player's centre toward
            // the blow.
            if (ShowNumber) Number(hit.m_point != Vector3.zero ? hit.m_point : p.GetCenterPoint() + from * 0.6f, damage);

            WardLook hud = WardLook.For(p, false);
            if (hud != null) hud.Hit(from, _charges);

            // The hit goes to every client after the charge is spent, so the count sent is what
            // remains.
            Send(p, from);
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Munin ward took a blow of " + attacker.m_name + ": " + damage.ToString("0.#") +
                    (stagger ? ", would stagger: the attacker staggers" : "") + ", left " + _charges);
            }

            // The shield's line: one when it breaks, and sometimes one when it
            // holds.
            if (_charges <= 0) RavenSkills.GiftSay(true, "ward_broken", Lang.T("Тріснула, сука! Більше не прикрию!"));
            else if (UnityEngine.Random.value < CrackTalkChance) RavenSkills.GiftSay(true, "ward_crack", Lang.T("Тримається! Ще витримає!"));
            return true;
        }

        // The amount a stopped blow would have done, standing where the blow
        // would have landed, shown through the game's own damage text and kept
        // on screen longer.
        static void Number(Vector3 at, float damage)
        {
            DamageText source = DamageText.instance;
            if (source == null) return;

            // When the list grows, the last one in it is the new line. If it
            // does not, nothing is timed and the number comes out at the
            // game's own length.
            IList before = TextsField != null ? TextsField.GetValue(source) as IList : null;
            int began = before != null ? before.Count : -1;
            source.ShowText(DamageText.TextType.Normal, at, damage, true);
            // The list is read again after ShowText, so a count above began means a text was
            // added; the last entry is taken as that new one. A factor of 1 or less leaves the
            // game's own time.
            if (before == null || before.Count <= began || NumberSeconds <= 1f) return;
            try
            {
                object line = before[before.Count - 1];
                // The field is looked up once from the first text's runtime type and cached for
                // every later number.
                if (_durationField == null) _durationField = AccessTools.Field(line.GetType(), "m_duration");
                if (_durationField != null) _durationField.SetValue(line, (float)_durationField.GetValue(line) * NumberSeconds);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Ward number time: " + e.Message);
            }
        }

        // Whether the blow lands inside the parry window of a raised guard.
        // When it does, fails says whether the parry would still stagger the
        // player or leave them without the stamina for it.
        static bool Parry(Player p, HitData hit, Character attacker, out bool fails)
        {
            fails = false;
            if (!hit.m_blockable) return false;
            if (!p.IsBlocking()) return false;
            // hit.m_dir points the way the blow travels, so a positive dot with the facing means
            // it moves along the look, not into it.
            if (Vector3.Dot(hit.m_dir, p.transform.forward) > 0f) return false;          // the blow came from behind or the side

            if (BlockerOf == null || BlockTimer == null) return false;
            ItemDrop.ItemData hand = BlockerOf.Invoke(p, null) as ItemDrop.ItemData;
            if (hand == null || hand.m_shared == null || hand.m_shared.m_timedBlockBonus <= 1.0f) return false;
            float timer = (float)BlockTimer.GetValue(p);
            // A timer of -1 means no guard is raised; the parry window is the first ParrySeconds
            // after it goes up, 0.25 s by default.
            if (timer == -1f || timer >= ParrySeconds) return false;

            // The guard's power on a perfect block: the block power at the
            // player's skill times the timed bonus, through the status effects.
            float power = hand.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking)) * hand.m_shared.m_timedBlockBonus;
            p.GetSEMan().ModifyTimedBlockBonus(ref power);

            // The attacker's damage, scaled and resisted on a copy of the hit.
            HitData measured = hit.Clone();
            // Enemy hits are scaled by difficulty and the enemy damage rate before the guard, as
            // the game does; player hits are not.
            if (!attacker.IsPlayer() && Game.instance != null)
            {
                measured.ApplyModifier(Game.instance.GetDifficultyDamageScalePlayer(p.transform.position));
                measured.ApplyModifier(Game.m_enemyDamageRate);
            }
            if (hand.m_shared.m_damageModifiers != null && hand.m_shared.m_damageModifiers.Count > 0)
            {
                HitData.DamageModifiers carried = new HitData.DamageModifiers();
                carried.Apply(hand.m_shared.m_damageModifiers);
                measured.ApplyResistance(carried, out HitData.DamageModifier popup);
            }

            HitData.DamageTypes dealt = measured.m_damage.Clone();
            // Block power acts as armour against the measured damage to find what gets past the
            // guard.
            dealt.ApplyArmor(power);

            // Whether what gets through the guard would stagger the player.
            float staggerDueToReal = dealt.GetTotalStaggerDamage();
            p.GetSEMan().ModifyStagger(staggerDueToReal, ref staggerDueToReal);
            float runningStagger = 0f;
            try
            {
                if (StaggerNow != null) runningStagger = (float)StaggerNow.GetValue(p);
            }
            catch { }
            // A stagger multiplier of 100 or more always staggers. Otherwise it staggers once the
            // stagger already built up plus this blow reaches max health times the stagger factor:
            // 100 health at 0.4 staggers from 40.
            bool stagger = hit.m_staggerMultiplier >= 100f ||
                (p.m_staggerDamageFactor > 0f && staggerDueToReal > 0f &&
                 runningStagger + staggerDueToReal >= p.GetMaxHealth() * p.m_staggerDamageFactor);

            // Whether the perfect block's stamina drain would empty the player.
            bool drained = p.GetStamina() - p.m_perfectBlockStaminaDrain <= 0f;
            fails = stagger || drained;
            return true;
        }

        // Where the blow came from, seen from the player: against the way it is
        // travelling when there is one, otherwise off the attacker's own
        // position.
        static Vector3 Source(Player p, HitData hit, Character attacker)
        {
            // If the attacker stands right on the player, the player's own facing is used.
            Vector3 fromAttacker = Flat(attacker.transform.position - p.transform.position, p.transform.forward);
            // A travel direction shorter than 0.1 is treated as absent.
            if (hit.m_dir.sqrMagnitude > 0.01f) return Flat(-hit.m_dir, fromAttacker);
            return fromAttacker;
        }

        // The part of a vector that runs on the floor, normalised.
        static Vector3 Flat(Vector3 v, Vector3 otherwise)
        {
            v.y = 0f;
            // A vector with almost no floor part returns the fallback as given, which may not be
            // normalised.
            return v.sqrMagnitude > 0.0001f ? v.normalized : otherwise;
        }

        // The damage as the game would see it, and whether it would stagger,
        // without charging anything for finding out.
        static void Measure(Player p, HitData hit, Character attacker, out float damage, out bool stagger)
        {
            HitData h = hit.Clone();
            if (!attacker.IsPlayer() && Game.instance != null)
            {
                h.ApplyModifier(Game.instance.GetDifficultyDamageScalePlayer(p.transform.position));
                h.ApplyModifier(Game.m_enemyDamageRate);
            }
            h.ApplyResistance(p.GetDamageModifiers(), out _);
            h.ApplyArmor(p.GetBodyArmor());
            h.ApplyModifier(Game.m_localDamgeTakenRate);
            damage = h.GetTotalDamage();

            stagger = hit.m_staggerMultiplier >= 100f;
            if (!stagger && p.m_staggerDamageFactor > 0f)
            {
                // Unlike the parry check, the stagger amount is multiplied by the hit's stagger
                // multiplier here.
                float dueToReal = h.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier;
                p.GetSEMan().ModifyStagger(dueToReal, ref dueToReal);
                float running = 0f;
                try
                {
                    if (StaggerNow != null) running = (float)StaggerNow.GetValue(p);
                }
                catch { }
                // With no stagger left over from the damage, the running total alone never
                // triggers a stagger.
                stagger = dueToReal > 0f && running + dueToReal >= p.GetMaxHealth() * p.m_staggerDamageFactor;
            }
        }

        // The attacker's pushback, or the same thing carried as a hit to
        // whoever owns it.
        static void Push(Character c, Vector3 dir)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;

            // Only the owner of a networked object may move it directly.
            if (nv.IsOwner())
            {
                c.ApplyPushback(dir, PushForce);
                return;
            }

            // Marked unblockable and undodgeable so the push is not turned
            // into a block.
            HitData shove = new HitData();
            shove.m_pushForce = PushForce;
            shove.m_dir = dir;
            shove.m_point = c.GetCenterPoint();
            shove.m_blockable = false;
            shove.m_dodgeable = false;
            c.Damage(shove);
        }

        // -- Multiplayer -----------------------------------------------------

        static void Send(Player p, Vector3 from)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetZDOID());
            pkg.Write(from);
            pkg.Write(_charges);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, HitRpc, pkg);
        }

        static void OnHit(long sender, ZPackage pkg)
        {
            try
            {
                ZDOID id = pkg.ReadZDOID();
                Vector3 from = pkg.ReadVector3();
                int left = pkg.ReadInt();
                // The package is read in full before the sender check, so a malformed one from
                // anyone is caught below.
                if (sender == Me) return;
                Player local = Player.m_localPlayer;

                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null) continue;
                    if (p.GetZDOID() != id) continue;
                    // A player too far from the local one is not drawn; the loop ends there since
                    // only one player can match the id.
                    if (local != null && Vector3.Distance(local.transform.position, p.transform.position) > 100f) return;
                    WardLook hud = WardLook.For(p, false);
                    if (hud != null) hud.Hit(from, left);
                    return;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Ward message unreadable: " + e.Message);
            }
        }
    }

    // A prefix on Character.RPC_Damage. Returning false is the only way to stop
    // a hit altogether.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class WardDamagePatch
    {
        /// <summary>
        /// Low priority runs this after most other prefixes, so their say on the hit comes first.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // Another prefix already skipped the original.
            if (!__runOriginal) return false;

            try
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                return !Ward.TryBlock(player, hit);
            }
            catch (Exception e)
            {
                // Any failure inside the ward falls back to letting the hit through.
                PatchGuard.Fail("WardDamagePatch", e);
                // The game takes the damage it meant to.
                return true;
            }
        }
    }
}
