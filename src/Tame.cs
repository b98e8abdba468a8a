/*
 * Speeds up the taming of one aimed-at creature while the raven perches on it. Begin checks the
 * target and the power, sends the raven and broadcasts a boost record over ZRoutedRpc, and OnTame
 * stores it in Boosted by ZDOID on every receiving peer. Tick runs the local attempt: it watches
 * perching, death, taming and timeout, and calls End, which broadcasts a zero-length record to
 * clear the boost. The three Harmony prefixes read Boosted only while Any is true: they calm the
 * creature, keep it fed, scale its taming time, and stop it targeting others. Register must run
 * once ZRoutedRpc.instance exists.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Приборкання дикої тварини: Мунін летить і сідає на звіра, і поки він
    // сидить, Tameable.DecreaseRemainingTime множиться на його швидкість, а з
    // гранню звір ще й лишається ситим. Прискорення розсилається всім через
    // ZRoutedRpc.
    internal static class Tame
    {
        // вартість (множиться на GiftUp.CostMul)
        internal static float Cost = 40f;
        // перезарядка в хвилинах: спочатку і на верхньому рівні
        internal static float CooldownMinutes = 10f;
        internal static float CooldownMinutesTop = 5f;
        /// <summary>
        /// Seconds and SecondsTop are the two ends that Trust.LerpGift blends to give Duration.
        /// </summary>
        internal static float Seconds = 60f;
        internal static float SecondsTop = 120f;
        // множник ШВИДКОСТІ приручення
        internal static float Speed = 2f;
        /// <summary>
        /// Speed and SpeedTop are blended the same way, then multiplied by GiftUp.Power, and
        /// SpeedMax caps the result.
        /// </summary>
        internal static float SpeedTop = 3.2f;
        internal static float SpeedMax = 4f;
        /// <summary>
        /// This is the longest distance SitOn.CharacterAt searches along the camera view.
        /// </summary>
        internal static float Range = 30f;

        /// <summary>
        /// The per-peer set of boosted creatures, filled only by OnTame. Entries are kept until
        /// Forget sees that their world-time Until has passed.
        /// </summary>
        private static readonly Dictionary<ZDOID, Boost> Boosted = new Dictionary<ZDOID, Boost>();

        /// <summary>
        /// Until is in WorldTime.Now units so that every peer compares it against the same clock.
        /// Mul is already clamped to 1..50 when it is stored.
        /// </summary>
        private sealed class Boost
        {
            public double Until;
            public float Mul;
            public bool Fed;
        }

        /// <summary>
        /// Any stays true while Held has entries, so Calm still runs after a boost expires and can
        /// restore the saved flags.
        /// </summary>
        internal static bool Any { get { return Boosted.Count > 0 || Held.Count > 0; } }

        internal static bool Mine()
        {
            return _target != ZDOID.None;
        }

        internal static float Left()
        {
            if (!Mine()) return 0f;
            // This counts down on local Time.time, not on world time.
            return Mathf.Max(0f, _until - Time.time);
        }

        internal static float Duration()
        {
            return Trust.RoundTime(Trust.LerpGift("mtame", Seconds, SecondsTop));
        }

        internal static float SpeedNow()
        {
            // For example, a blend of 3.2 with a power of 1.5 gives 4.8, which is capped to 4.
            return Mathf.Min(SpeedMax, Trust.LerpGift("mtame", Speed, SpeedTop) * GiftUp.Power("mtame"));
        }

        internal static string Times()
        {
            // Rounding to one decimal picks the message form: 2.5 uses the fractional pattern,
            // while 3.0 goes through the three-form plural of Lang.N.
            float v = Mathf.Round(SpeedNow() * 10f) / 10f;
            if (!Mathf.Approximately(v, Mathf.Round(v))) return Lang.F("{0} раза", Lang.Num(v, "0.#"));
            return Lang.N(Mathf.RoundToInt(v), "раз|рази|разів");
        }

        /// <summary>
        /// Returns null for a valid target, or else the first matching refusal in this order:
        /// nothing aimed at, a player, dead, no Tameable or a boss, already tamed.
        /// </summary>
        private static string WhyNot(Character c)
        {
            if (c == null) return Lang.T("Наведи приціл на дику тварину, яку можна приручити.");
            string who = SitOn.NameOf(c);
            if (c is Player) return Lang.T("Людей Мунін не приборкує. Хоча хотів би.");
            if (c.IsDead()) return Lang.F("{0} вже нікого не слухає.", who);
            Tameable tame = c.GetComponent<Tameable>();
            if (tame == null || c.IsBoss()) return Lang.F("{0} не приручається.", who);
            if (c.IsTamed()) return Lang.F("{0}: це вже ручна тварина.", who);
            return null;
        }

        internal static void Begin(Player p, ItemDrop.ItemData munin)
        {
            Camera cam = Utils.GetMainCamera();
            Character c = cam != null ? SitOn.CharacterAt(cam.transform, p, Range) : null;
            string why = WhyNot(c);
            if (why != null) { RavenMsg.Center(p, why); return; }

            float cost = Cost * GiftUp.CostMul("mtame");
            why = Perches.WhyNot(p, true, out ItemDrop.ItemData rock);
            if (why != null) { RavenMsg.Center(p, why); return; }
            // When the current power is below the rounded price, Spend is still called, but the
            // method returns before the raven is sent.
            if (Power.Current(true) < Mathf.Round(Power.Price(true, cost)))
            {
                Power.Spend(p, true, cost);
                return;
            }

            // A null result means the flight started. The power is charged only after this, so a
            // failed launch costs nothing.
            string miss = SitOn.Go(p, true, c, false, 4, true, out _);
            if (miss != null) { RavenMsg.Center(p, miss); return; }
            if (!Power.Spend(p, true, cost)) return;
            // _paid is kept for the refund in Tick if the raven has not landed within 6 seconds.
            _paid = Power.Price(true, cost);
            _began = Time.time;

            RavenSkills.StartCooldown("mtame");
            _target = c.GetZDOID();
            _token = HitInfo.Token(c);
            _until = Time.time + Duration();
            // The first caw comes 15 to 25 seconds in. A _seatedAt of -1 marks a raven still in
            // flight for Recall and Tick.
            _buckAt = Time.time + Random.Range(15f, 25f);
            _seatedAt = -1f;

            // The broadcast end time is world time plus the duration, while the local _until uses
            // Time.time. The two clocks are never compared against each other.
            Send(_target, WorldTime.Now + Duration(), SpeedNow(), Facets.On("mtame"));
            Say(p, "mtame", Lang.T("Ану стій, худобо! Зараз я тебе виховаю."));
            RavenMsg.Center(p, Lang.F("Мунін летить приборкувати: {0}.\nПоки він сидить, приручення йде в {1} швидше{2}.",
                SitOn.NameOf(c), Times(), Facets.On("mtame") ? Lang.T(", а звір ситий") : ""));
            if (Plugin.Instance != null) Plugin.Instance.Log("Munin tames " + Utils.GetPrefabName(c.gameObject) + " for " + Duration() + " s, x" + SpeedNow());
        }

        internal static void Recall(Player p)
        {
            // Recall is refused until Tick has recorded the landing.
            if (_seatedAt < 0f)
            {
                RavenMsg.Center(p, Lang.T("Мунін ще летить до звіра — натисни, коли сяде."));
                return;
            }
            End(p, "mtame_end", true);
        }

        internal static void Tick(Player p)
        {
            // Forget runs before the Mine check, so boosts that were received from others are
            // pruned even when this player has no attempt.
            Forget();
            if (!Mine() || p == null) return;
            ItemDrop.ItemData munin = RavenSeat.On(p, true);
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_target) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;

            if (munin == null || p.IsDead())
            {
                End(p, null, false);
                return;
            }
            // If the raven is off the perch after having landed, the attempt ends. If it has flown
            // more than 6 seconds without landing, the power is refunded and the cooldown eased
            // before ending.
            if (!Perches.On(munin))
            {
                if (_seatedAt >= 0f) End(p, null, false);
                else if (Time.time - _began > 6f)
                {
                    Power.Refund(munin, _paid);
                    RavenSkills.LetOff("mtame", 1f);
                    End(p, null, false);
                }
                return;
            }
            // The first tick on the perch records the landing and applies the hunger and trust
            // effects once.
            if (_seatedAt < 0f)
            {
                _seatedAt = Time.time;
                Satiety.Flew(true, SitHere.Hunger);
                Trust.Ordered(true);
            }

            if (c == null || c.IsDead()) { End(p, null, true); return; }
            if (c.IsTamed())
            {
                Twists.MarkTamed(c);
                Nicks.OnTamed(p);
                End(p, "mtame_done", true);
                return;
            }
            // The order matters: a finished taming reports success before the timeout is checked.
            if (Time.time >= _until) { End(p, "mtame_end", true); return; }

            // Час від часу Мунін кричить на звіра.
            if (Time.time >= _buckAt)
            {
                _buckAt = Time.time + Random.Range(15f, 25f);
                // Each 15 to 25 second interval has a 50% chance of producing a caw, an effect and
                // a line.
                if (Random.value < 0.5f)
                {
                    Vector3 where = Body.Head(c) + Vector3.up * 0.3f;
                    ScreamFx.CawAt(c.transform, where, 0.8f, 0.9f);
                    Raven tpl = Shoulder.Template(true);
                    if (tpl != null && tpl.m_despawnEffect != null)
                        RavenFx.Own(tpl.m_despawnEffect, where, Quaternion.identity, null, 0.4f);
                    Say(p, "mtame_buck", null);
                }
            }
        }

        private static void End(Player p, string tag, bool callHome)
        {
            // _target is cleared first, so Mine turns false. An until of 0 takes the removal
            // branch in OnTame whenever world time is not negative, and a factor of 1 leaves
            // taming unchanged.
            ZDOID id = _target;
            _target = ZDOID.None;
            if (id != ZDOID.None) Send(id, 0d, 1f, false);

            if (p == null) return;
            ItemDrop.ItemData munin = RavenSeat.On(p, true);
            // The raven is called home only when it is still perched at its spot.
            if (callHome && munin != null && Perches.On(munin) && Perches.OnSpot(munin)) Perches.CallSilent(p, munin, true);
            if (tag != null) Say(p, tag, null);
            if (tag == "mtame_done") RavenMsg.Center(p, Lang.T("Приборкано! Мунін летить назад, страшенно гордий."));
        }

        /// <summary>
        /// Set in Begin and not cleared in End, so the closing lines can still name the creature.
        /// </summary>
        private static string _token = "";

        private static void Say(Player p, string tag, string fallback)
        {
            string line = null;
            if (Plugin.Instance != null)
            {
                // Extra is cleared both before and in finally, so the creature context never
                // carries into other Compose calls, even after an exception.
                Composer.Extra.Clear();
                try
                {
                    Composer.ExtraCreature("beast", _token);
                    line = Plugin.Instance.ComposeTagged(p, true, tag);
                }
                finally { Composer.Extra.Clear(); }
            }
            if (string.IsNullOrEmpty(line)) line = fallback;
            if (!string.IsNullOrEmpty(line)) RavenSkills.SayFromShoulder(p, true, line);
        }

        // ---- мережа: прискорення розсилається всім через ZRoutedRpc

        private static void Send(ZDOID id, double until, float mul, bool fed)
        {
            // Without an RPC instance nothing is sent, so no peer, including this one, gets the
            // boost.
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(until);
            pkg.Write(mul);
            pkg.Write(fed);
            // Boosted is written only in OnTame, so the sender's own boost also comes from this
            // broadcast.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        private static readonly List<ZDOID> Old = new List<ZDOID>();
        private const string Rpc = "RavenWatch_Tame";
        private static float _until;
        private static float _buckAt;
        private static float _began;
        private static float _paid;
        /// <summary>
        /// _forgetAt limits Forget to one pass every 5 seconds. _loggedAt limits the taming log to
        /// one line every 15 seconds.
        /// </summary>
        private static float _forgetAt;
        private static float _loggedAt;

        private static void OnTame(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            double until = pkg.ReadDouble();
            // A received factor of 0.5 becomes 1, and 80 becomes 50.
            float mul = Mathf.Clamp(pkg.ReadSingle(), 1f, 50f);
            bool fed = pkg.ReadBool();
            if (until <= WorldTime.Now) { Boosted.Remove(id); return; }
            // The remaining time is capped at 600 seconds, so an until 900 seconds ahead is stored
            // as now plus 600.
            Boosted[id] = new Boost { Until = Mathf.Min((float)(until - WorldTime.Now), 600f) + WorldTime.Now, Mul = mul, Fed = fed };
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnTame);
        }

        private static void Forget()
        {
            // The keys are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            if (Boosted.Count == 0 || Time.time < _forgetAt) return;
            _forgetAt = Time.time + 5f;
            Old.Clear();
            foreach (KeyValuePair<ZDOID, Boost> kv in Boosted)
                if (kv.Value.Until <= WorldTime.Now) Old.Add(kv.Key);
            foreach (ZDOID id in Old) Boosted.Remove(id);
            // прибираємо з Held тварин, яких уже знищено
            {
                List<Humanoid> stale = null;
                foreach (Humanoid h in Held.Keys)
                    if (h == null) (stale ?? (stale = new List<Humanoid>())).Add(h);
                if (stale != null) foreach (Humanoid h in stale) Held.Remove(h);
            }
        }

        /// <summary>
        /// The lookup is by ZDO uid. An expired entry that is not yet pruned still returns null.
        /// </summary>
        private static Boost Of(Component c)
        {
            if (Boosted.Count == 0 || c == null) return null;
            ZNetView net = c.GetComponent<ZNetView>();
            if (net == null || !net.IsValid()) return null;
            Boost b;
            if (!Boosted.TryGetValue(net.GetZDO().m_uid, out b)) return null;
            return b.Until > WorldTime.Now ? b : null;
        }

        // Humanoid, яким заборонено цілитись, з їхнім попереднім m_aiCannotTargetOthers
        internal static readonly Dictionary<Humanoid, bool> Held = new Dictionary<Humanoid, bool>();

        /// <summary>
        /// Every peer clears the alert state through reflection. Only the ZDO owner writes, and
        /// with Fed set it stamps the last feeding with the current network time on each call.
        /// </summary>
        internal static void BeforeTaming(Tameable t)
        {
            Boost b = Of(t);
            if (b == null) return;

            MonsterAI ai = t.GetComponent<MonsterAI>();
            if (ai != null && SetAlerted != null) SetAlerted.Invoke(ai, new object[] { false });

            ZNetView net = t.GetComponent<ZNetView>();
            if (net == null || !net.IsValid() || !net.IsOwner()) return;
            if (b.Fed) net.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            if (Time.time >= _loggedAt && Plugin.Instance != null)
            {
                _loggedAt = Time.time + 15f;
                float left = net.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, t.m_tamingTime);
                // For example, with a taming time of 1800 and 450 left, the log reads 75% tame.
                Plugin.Instance.Log("Taming " + Utils.GetPrefabName(t.gameObject) + ": "
                    + Mathf.RoundToInt((1f - Mathf.Clamp01(left / Mathf.Max(1f, t.m_tamingTime))) * 100f) + "% tame, x" + b.Mul.ToString("0.##")
                    + (t.IsHungry() ? ", HUNGRY (no progress)" : "")
                    + (ai != null && ai.IsAlerted() ? ", alerted" : ""));
            }
        }

        /// <summary>
        /// This is the factor that TameSpeedPatch applies: with 3, one second of decrease becomes
        /// three.
        /// </summary>
        internal static float Mul(Tameable t)
        {
            Boost b = Of(t);
            return b == null ? 1f : b.Mul;
        }

        // Поки звір під прискоренням, він не цілиться в інших і не тривожиться;
        // коли прискорення скінчилось, попередній прапорець повертається.
        internal static void Calm(MonsterAI ai)
        {
            // Without a boost, the flag saved in Held is restored and the entry is dropped. With a
            // boost, the creature's current target is dropped and it is calmed if alerted.
            Humanoid human = ai.GetComponent<Humanoid>();
            if (Of(ai) == null)
            {
                bool free;
                if (human != null && Held.TryGetValue(human, out free))
                {
                    human.m_aiCannotTargetOthers = free;
                    Held.Remove(human);
                }
                return;
            }
            if (human != null && !Held.ContainsKey(human))
            {
                // The flag is saved only on first entry, so later updates don't overwrite it with
                // the forced true.
                Held[human] = human.m_aiCannotTargetOthers;
                human.m_aiCannotTargetOthers = true;
            }
            if (AiTarget.Of(ai) != null) AiTarget.Drop(ai);
            if (ai.IsAlerted()) AiTarget.Calm(ai);
        }

        /// <summary>
        /// Restores every saved flag and clears all state locally. No broadcast is sent.
        /// </summary>
        internal static void Reset()
        {
            foreach (KeyValuePair<Humanoid, bool> kv in Held)
                if (kv.Key != null) kv.Key.m_aiCannotTargetOthers = kv.Value;
            Held.Clear();
            Boosted.Clear();
            _target = ZDOID.None;
        }

        private static ZDOID _target = ZDOID.None;
        private static float _seatedAt = -1f;

        /// <summary>
        /// AccessTools returns null if the method is not found, and BeforeTaming checks for that.
        /// </summary>
        private static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new System.Type[] { typeof(bool) });
    }

    /// <summary>
    /// Each prefix catches its own exceptions and reports them to PatchGuard.Fail. A void prefix
    /// always lets the original method run.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    internal static class TameUpdatePatch
    {
        private static void Prefix(Tameable __instance)
        {
            try { if (Tame.Any) Tame.BeforeTaming(__instance); }
            catch (System.Exception e) { PatchGuard.Fail("TameUpdatePatch", e); }
        }
    }

    [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
    internal static class TameSpeedPatch
    {
        /// <summary>
        /// Changing the ref argument before the original runs scales how much taming time is taken
        /// off.
        /// </summary>
        private static void Prefix(Tameable __instance, ref float time)
        {
            try { if (Tame.Any) time *= Tame.Mul(__instance); }
            catch (System.Exception e) { PatchGuard.Fail("TameSpeedPatch", e); }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class TameCalmPatch
    {
        private static void Prefix(MonsterAI __instance)
        {
            try { if (Tame.Any) Tame.Calm(__instance); }
            catch (System.Exception e) { PatchGuard.Fail("TameCalmPatch", e); }
        }
    }
}
