/*
 * Runs the order system for the two shoulder ravens, Hugin and Munin, with every per-bird array
 * indexed 0 for Hugin and 1 for Munin. Why checks whether an order may start, and Give then spends
 * power, stores the order id in the player's ZDO, sets an end time in Until and starts a cooldown
 * in ReadyAt. Tick, when called, ends orders whose time is up or calls them off when the player
 * dies, goes indoors, swims, sleeps or jumps far. Return, GiveWay, Interrupted, Fetched and
 * ScoutTurned end orders early. A finished scout produces Report, which puts enemy pins on the
 * minimap that Tick removes after ScoutMarkSeconds.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Orders
    {
        /// <summary>
        /// Order ids are indexes into NamesSrc, DescSrc and Plans, with 0 meaning no order. Count
        /// is one past the last id, and IsTrick and Ended use it as their upper bound.
        /// </summary>
        internal const int None = 0;
        internal const int Follow = 1;
        internal const int Circle = 2;
        internal const int Scout = 3;
        internal const int Roll = 4, Loop = 5, Dive = 6, Eight = 7;
        internal const int Candle = 8, Leaf = 9, Immelmann = 10, Hammer = 11;
        internal const int Skim = 12, Waves = 13;
        internal const int Chase = 14, Fetch = 15;
        internal const int Count = 16;

        /// <summary>
        /// Lists the same ten ids that IsTrick accepts, Roll through Waves.
        /// </summary>
        internal static readonly int[] Tricks =
        {
            Roll, Loop, Dive, Eight, Candle, Leaf, Immelmann, Hammer, Skim, Waves,
        };

        /// <summary>
        /// Base power price of an order. Scout uses ScoutCost instead, and CostOf scales both by
        /// the Norov cost multiplier.
        /// </summary>
        internal static float Cost = 1f;
        internal static float ScoutCost = 10f;
        internal static float HungerStay = 3f;  // ситість за наказ остатись
        internal static float HungerTrick = 1.5f;
        internal static float HungerChase = 6f;
        /// <summary>
        /// Seconds that Follow and Circle last, added on top of any figure still playing.
        /// </summary>
        internal static float LastSeconds = 300f;
        /// <summary>
        /// Radius of the enemy search in Report before the Norov scout multiplier is applied.
        /// </summary>
        internal static float ScoutRange = 95f;
        internal static float ScoutMarkSeconds = 10f;   // як довго метки на карті
        /// <summary>
        /// Metres per second used to turn scout distance into flight time. For example, a 95 m
        /// reach gives 8 + 95 / 7 ≈ 21.6 s.
        /// </summary>
        internal static float ScoutPace = 7f;
        /// <summary>
        /// Flattened facing captured per bird when a scout is given, so Report searches where the
        /// player looked at that moment.
        /// </summary>
        private static readonly Vector3[] ScoutDir = new Vector3[2];
        /// <summary>
        /// Cooldowns in seconds, chosen per order by WaitOf.
        /// </summary>
        internal static float ScoutWait = 180f;
        internal static float TrickWait = 5f;
        internal static float ChaseWait = 120f;
        internal static float ChaseMin = 90f, ChaseMax = 150f; // скільки він грається
        /// <summary>
        /// Chance and minimum gap in seconds for ChaseCaught to voice a line.
        /// </summary>
        internal static float ChaseTalk = 0.4f;
        internal static float ChaseTalkGap = 20f;

        /// <summary>
        /// Starts at −100 so the first catch is not blocked by ChaseTalkGap.
        /// </summary>
        private static float _chaseSaidAt = -100f;
        /// <summary>
        /// Rolled only when Hugin is given Chase. GiveBoth gives Hugin first, so Munin's Chase end
        /// time reuses the same value.
        /// </summary>
        private static float _chaseFor;
        /// <summary>
        /// Time after which Tick removes the scout pins.
        /// </summary>
        private static float _pinsUntil;
        /// <summary>
        /// Index 0 is empty because order id 0 is None.
        /// </summary>
        internal static readonly string[] NamesSrc = Lang.Keys(new string[]
        {
            "",
            "Лети поруч",
            "Кружляй наді мною",
            "Облетіти",
            "Бочка", "Петля", "Пікірування", "Вісімка", "Свічка", "Падаючий лист", "Імельман",
            "Гірка", "Бриючий проліт", "Хвилі",
            "Догонялки",
            "Принести",
        });

        private static readonly string[] DescSrc = Lang.Keys(new string[]
        {
            "",
            "Летить поруч, трохи позаду й вище свого плеча, скільки триває наказ або доки не скажеш «Повернись».",
            "Кружляє над тобою, скільки триває наказ або доки не скажеш «Повернись».",
            "Облітає місцину: летить майже по прямій туди, куди ти дивишся, так далеко, як дозволяє вишкіл, і плавно повертається на плече. Вороги й входи під землю попереду — на карті на 10 с.",
            "Бочка: летить уздовж твого шляху, обертаючись навколо себе.",
            "Повне коло вгору й через голову.",
            "Злітає високо, круто пірнає перед тобою й виходить над самою землею.",
            "Вісімка над тобою, з креном у кожному повороті.",
            "Тугою спіраллю вгору метрів на дванадцять, а тоді довго ширяє донизу широким колом.",
            "Падає з висоти, гойдаючись з боку в бік, як листок, і перед самою землею ловить повітря.",
            "Півпетлі вгору й переворот нагорі: летить назад, вище, ніж був.",
            "Стрімко вгору до зупинки, розворот на місці, донизу й назад до тебе.",
            "Низько над землею далеко вперед, розворот із підйомом і назад до тебе.",
            "Кружляє довкола тебе низько, пірнаючи й злітаючи, як на гойдалці.",
            "Обидва ворони грають у квача довкола тебе: хто наздогнав — розвертається й тікає, тепер ловлять його. Близько двох хвилин.",
            "Летить до дрібниці, на яку ти дивишся, хапає одну штуку й приносить тобі в сумку.",
        });

        /// <summary>
        /// Plain text names parallel to the order ids, with an empty entry for None.
        /// </summary>
        internal static readonly string[] Plans = { "", "слідом", "коло", "розвідка", "бочка",
            "петля", "пікірування", "вісімка", "свічка", "лист", "імельман", "гірка",
            "бриючий", "хвилі", "догонялки", "принести" };
        /// <summary>
        /// Minimum seconds between voiced lines from the same bird, used by Speak.
        /// </summary>
        internal static float SpeakGap = 8f;
        /// <summary>
        /// Chance that a trick order is voiced at all.
        /// </summary>
        internal static float TrickSpeaks = 0.5f;
        /// <summary>
        /// Starts at −100 so each bird may speak right away.
        /// </summary>
        private static readonly float[] SpokeAt = { -100f, -100f };

        /// <summary>
        /// Game time at which each bird's current order expires. It is zeroed whenever an order is
        /// cleared by hand.
        /// </summary>
        private static readonly float[] Until = new float[2];
        /// <summary>
        /// Cooldown end times keyed by Slot, so each bird has its own cooldown for each order.
        /// </summary>
        private static readonly Dictionary<int, float> ReadyAt = new Dictionary<int, float>();
        /// <summary>
        /// Last FlyWith note per bird, used to log only when the note changes.
        /// </summary>
        private static readonly string[] _flyNote = new string[2];
        /// <summary>
        /// Minimap pins added by the latest Report, including the dungeon pins added by
        /// RavenSkills.PinDungeons.
        /// </summary>
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();

        /// <summary>
        /// ZDO keys holding each bird's current order id and its scout distance. Keys ending in H
        /// are Hugin's and keys ending in M are Munin's.
        /// </summary>
        internal const string KeyH = "RavenWatch_OrdH", KeyM = "RavenWatch_OrdM";
        internal const string DistH = "RavenWatch_OrdDH", DistM = "RavenWatch_OrdDM";
        /// <summary>
        /// Scout costs 10 and every other order costs 1, each multiplied by Norov.CostMul for the
        /// bird's worn trust value.
        /// </summary>
        internal static float CostOf(bool munin, int order) =>
            (order == Scout ? ScoutCost : Cost) * Norov.CostMul(Trust.Worn(munin));

        /// <summary>
        /// Follow and Circle cost 3 satiety, Chase 6, tricks and Fetch 1.5. Scout and None fall
        /// through to 0.
        /// </summary>
        internal static float HungerOf(int order) =>
            order == Follow || order == Circle ? HungerStay :
            order == Chase ? HungerChase :
            IsTrick(order) || order == Fetch ? HungerTrick : 0f;
        /// <summary>
        /// Builds the menu price line. The satiety figure is hunger times the Norov multiplier plus
        /// cost times Satiety.GiftShare, rounded to one decimal by scaling by 10. The wait part
        /// appears only when WaitOf is positive, so Follow and Circle show none.
        /// </summary>
        internal static string PriceText(bool munin, int order) =>
            Lang.F("{0} сили · ситість −{1}{2}", Mathf.RoundToInt(Power.Price(munin, CostOf(munin, order))),
                Satiety.Num(Mathf.Round((HungerOf(order) * Norov.SatietyMul(Trust.Worn(munin))
                      + CostOf(munin, order) * Satiety.GiftShare) * 10f) / 10f),
                WaitOf(order) > 0f ? Lang.F(" · чекати {0} с", Mathf.RoundToInt(WaitOf(order))) : "");

        /// <summary>
        /// Rebuilt through Lang.Arr on every access, so the current language is used each time.
        /// </summary>
        internal static string[] Names => Lang.Arr(NamesSrc);

        internal static string[] Desc => Lang.Arr(DescSrc);

        private static void Say(Player p, bool munin, string text)
        {
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, Grammar.Fix(text, p),
                0, RavenItem.Icon(munin));
        }

        /// <summary>
        /// A bird in satiety zone 1 or lower counts as too hungry to fly.
        /// </summary>
        private static bool Hungry(ItemDrop.ItemData item) => Satiety.Zone(Satiety.Value(item)) <= 1;

        /// <summary>
        /// Ids 4 to 13 are tricks. 14 (Chase), 15 (Fetch) and anything from 16 up are not.
        /// </summary>
        internal static bool IsTrick(int o) =>
            o >= Roll && o < Count && o != Chase && o != Fetch;
        /// <summary>
        /// Tricks use the shared "order_trick" line with the trick's name filled in, and are voiced
        /// only with TrickSpeaks chance.
        /// </summary>
        private static void Voice(Player p, bool munin, int order)
        {
            string tag = order == Circle ? "order_circle" : order == Scout ? "order_scout"
                        : order == Chase ? "order_chase"
                        : order == Follow ? "order_follow" : "order_trick";
            Speak(p, munin, tag, IsTrick(order) ? Names[order] : null,
                IsTrick(order) ? TrickSpeaks : 1f);
        }

        /// <summary>
        /// The gap check and the chance roll come first. SpokeAt is updated only when Satiety.Say
        /// returns text, so an empty line does not use up the bird's gap.
        /// </summary>
        private static void Speak(Player p, bool munin, string tag, string trick, float chance)
        {
            int i = munin ? 1 : 0;
            if (p == null || Time.time - SpokeAt[i] < SpeakGap || Random.value >= chance) return;
            string say = trick != null ? Satiety.Say(p, munin, tag, "trick", trick)
                : Satiety.Say(p, munin, tag);
            if (string.IsNullOrEmpty(say)) return;
            SpokeAt[i] = Time.time;
            RavenSkills.SayFromShoulder(p, munin, say);
        }

        internal static bool Busy(Player p, bool munin) => p != null && Of(p, munin) != None;
        internal static string BusyText(Player p, bool munin)
        {
            int o = p != null ? Of(p, munin) : None;
            return o == None ? "" : Lang.F("виконує «{0}»", Names[o]);
        }

        /// <summary>
        /// Reads the order id from the player's ZDO, giving None when there is no ZDO.
        /// </summary>
        internal static int Of(Player p, bool munin)
        {
            var z = NetFlag.Zdo(p);
            return z == null ? None : z.GetInt(munin ? KeyM : KeyH, 0);
        }

        /// <summary>
        /// Writes only when the value changes, which avoids redundant ZDO updates.
        /// </summary>
        private static void Set(Player p, bool munin, int order)
        {
            var z = NetFlag.Zdo(p, own: true);
            string key = munin ? KeyM : KeyH;
            if (z != null && z.GetInt(key, 0) != order) z.Set(key, order);
        }

        /// <summary>
        /// Munin's slots are offset by 100, which is above Count, so the two birds never share a
        /// key. For example, Loop is 5 for Hugin and 105 for Munin.
        /// </summary>
        private static int Slot(bool munin, int order) => (munin ? 100 : 0) + order;
        /// <summary>
        /// Chase waits 120 s, tricks and Fetch 5 s, Scout 180 s. Follow, Circle and None have no
        /// cooldown.
        /// </summary>
        internal static float WaitOf(int order) =>
            order == Chase ? ChaseWait :
            IsTrick(order) || order == Fetch ? TrickWait : order == Scout ? ScoutWait : 0f;
        /// <summary>
        /// Seconds left on the bird's cooldown for this order, clamped to 0. A slot that was never
        /// set gives 0.
        /// </summary>
        internal static float LeftOf(bool munin, int order) =>
            ReadyAt.TryGetValue(Slot(munin, order), out float t) ? Mathf.Max(0f, t - Time.time) : 0f;
        /// <summary>
        /// Returns null when the order may start, otherwise the first failing reason in the order
        /// checked. Presence and seat come first, then trust, then hunger and quirks, then the
        /// model state, and cooldown and power last.
        /// </summary>
        internal static string Why(Player p, bool munin, int order)
        {
            if (p == null || p.IsDead()) return Lang.T("ти не тут");
            var item = RavenSeat.On(p, munin);
            if (item == null) return Lang.T("не на плечі");
            if (!Trust.Active(item)) return Lang.T("ще спить");
            if (Trust.Stranger(item, p)) return Lang.T("не твій");
            // A perched bird blocks orders only once its AwayLeft time has run out.
            if (Perches.On(item) && Trust.AwayLeft(item) <= 0f)
                return Perches.OnSpot(item) ? Lang.T("сидить окремо") : Perches.OnWord(item);
            if (Trust.Away(item)) return Trust.AwayWord(munin, item);
            // Hugin cannot take orders while Shoulder.HuginAway is set.
            if (!munin && Shoulder.HuginAway) return Lang.T("на розвідці");
            if (Hungry(item))
                return Trust.Starving(item) ? Lang.T("голодує — не полетить") : Lang.T("голодний — не полетить");
            string quirk = Quirks.OrderBlock(p, munin, order);
            if (quirk != null) return quirk;
            if (Of(p, munin) == order) return Lang.T("уже виконує");
            var model = Shoulder.ModelOf(p, munin);
            if (model == null) return Lang.T("не видно");
            var pin = model.GetComponent<ShoulderPin>();
            if (pin == null || !pin.enabled) return Lang.T("зайнятий");
            if (pin.Arriving) return Lang.T("ще прилітає");
            var act = AnimDirector.Of(model);
            // Any animation state above Aloft counts as busy. Strike and Dome get their own label
            // and every other state is shown as flying off.
            if (act > RavenAct.Aloft) return Lang.F("зайнятий ({0})", act == RavenAct.Strike ? Lang.T("удар") : act == RavenAct.Dome ? Lang.T("купол") : Lang.T("відлітає"));
            if (Outing.Indoors()) return Lang.T("під дахом не полетить");
            float left = LeftOf(munin, order);
            if (left > 0f) return Lang.F("ще {0} с", Mathf.CeilToInt(left));
            if (Power.Get(item) < Power.Price(munin, CostOf(munin, order))) return Lang.T("мало сили");
            return null;
        }

        /// <summary>
        /// On success, the steps are: spend power, check for a willful refusal, charge satiety and
        /// trust, store the order, set its end time and cooldown, then announce it.
        /// </summary>
        internal static bool Give(Player p, bool munin, int order)
        {
            string why = Why(p, munin, order);
            if (why != null)
            {
                Say(p, munin, Lang.F("{0}: {1} — {2}", Plugin.RavenName(munin), Lang.Lower(Names[order]), why));
                var gch = p != null ? RavenSeat.On(p, munin) : null;
                // A refused order to a hungry bird still triggers Trust.OrderPeck.
                if (gch != null && Hungry(gch)) Trust.OrderPeck(p, munin, gch);
                // The sleepy line plays only when the refusal text is exactly the scout block from
                // Quirks.
                if (order == Scout && Quirks.AsleepForScout(p, munin) && why == Quirks.OrderBlock(p, munin, order))
                    Quirks.SaySleepy(p, munin);
                return false;
            }
            if (!Power.Spend(p, munin, CostOf(munin, order))) return false;
            // Quirks.Willful is checked after Power.Spend, so a willful refusal comes after the
            // power has been taken.
            if (Quirks.Willful(p, munin, order)) return false;
            if (order == Scout) Nicks.OnScout(p, munin);
            Satiety.Flew(munin, HungerOf(order));
            Trust.Ordered(munin);
            var model = Shoulder.ModelOf(p, munin);
            var pinM = model != null ? model.GetComponent<ShoulderPin>() : null;
            // Time left in the figure the bird is already flying is added to the order's duration.
            float seg = pinM != null ? pinM.FigureLeft : 0f;
            if (order == Chase && !munin) _chaseFor = Random.Range(ChaseMin, ChaseMax);
            float fet = 0;
            if (order == Scout)
            {
                // The scout distance is written to the ZDO so that ScoutReach can read it later.
                fet = Strike.RangeOf(RavenSeat.On(p, munin));
                var zz = NetFlag.Zdo(p, own: true);
                if (zz != null) zz.Set(munin ? DistM : DistH, fet);
                var to = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up);
                // Looking straight up or down flattens the facing to almost zero, so world forward
                // is used instead.
                ScoutDir[munin ? 1 : 0] = to.sqrMagnitude > 1e-4f ? to.normalized : Vector3.forward;
            }
            // Chase needs both birds. If this bird leaves Chase for another order, its partner is
            // returned silently after the new order is stored.
            bool behind = order != Chase && Of(p, munin) == Chase;
            Set(p, munin, order);
            if (behind) Return(p, !munin, speak: false);
            Outing.LastAt = Time.time;
            // For example, Scout with a reach of 95 m and no figure left ends after 8 + 95 / 7 ≈
            // 21.6 s. Tricks take their length from TrickPlan.Seconds.
            Until[munin ? 1 : 0] = Time.time + seg +
                (order == Follow || order == Circle ? LastSeconds :
                 order == Fetch ? RavenFetch.Seconds(p, munin) :
                 order == Chase ? _chaseFor :
                 order == Scout ? 8f + fet / ScoutPace : TrickPlan.Seconds(order));
            float wait = WaitOf(order);
            if (wait > 0f) ReadyAt[Slot(munin, order)] = Time.time + wait;
            Say(p, munin, Plugin.RavenName(munin) + ": " + Names[order]);
            // Chase and Fetch are not voiced here.
            if (order != Chase && order != Fetch) Voice(p, munin, order);
            return true;
        }

        /// <summary>
        /// Joins the two reasons, for example "Хугін: x; Мунін: y", and returns null only when both
        /// birds are free.
        /// </summary>
        internal static string WhyBoth(Player p, int order)
        {
            string h = Why(p, munin: false, order), m = Why(p, munin: true, order);
            if (h == null && m == null) return null;
            return (h != null ? Lang.F("Хугін: {0}", h) : "") + (h != null && m != null ? "; " : "")
                 + (m != null ? Lang.F("Мунін: {0}", m) : "");
        }

        internal static bool GiveBoth(Player p, int order)
        {
            string why = WhyBoth(p, order);
            if (why != null)
            {
                // If Hugin passes and Munin fails, the message shows Munin's icon. Otherwise it
                // shows Hugin's.
                Say(p, Why(p, munin: false, order) == null, Names[order] + " — " + why);
                return false;
            }
            bool okH = Give(p, munin: false, order);
            // Munin is tried only after Hugin succeeds. If Munin then fails, Hugin is returned
            // silently so that neither bird does the order alone.
            bool okM = okH && Give(p, munin: true, order);
            if (okH && !okM)
            {
                Return(p, munin: false, speak: false);
                return false;
            }
            if (!okH) return false;
            // After both individual Give calls, one more voiced line is tried from a randomly
            // picked bird.
            Voice(p, Random.value < 0.5f, order);
            return true;
        }

        /// <summary>
        /// Works only for the local player and is limited by a shared gap and a chance roll. In 40
        /// % of the voiced cases the other bird speaks "chase_got" instead of the catcher's
        /// "chase_caught".
        /// </summary>
        internal static void ChaseCaught(Player p, bool catcherMunin)
        {
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            if (Time.time - _chaseSaidAt < ChaseTalkGap || Random.value >= ChaseTalk) return;
            _chaseSaidAt = Time.time;
            bool waxed = Random.value < 0.4f;
            Speak(p, waxed ? !catcherMunin : catcherMunin,
                waxed ? "chase_got" : "chase_caught", null, 1f);
        }

        /// <summary>
        /// Sets Follow for the given seconds without the Why checks, cost or cooldown. Refusals are
        /// only logged through FlyNote.
        /// </summary>
        internal static void FlyWith(Player p, bool munin, float seconds)
        {
            if (p == null) return;
            string name = munin ? Lang.T("Мунін") : Lang.T("Хугін");
            var item = RavenSeat.On(p, munin);
            if (item == null || !Trust.Active(item) || Trust.Away(item))
            {
                FlyNote(munin, Lang.F("{0} не летить за спину: {1}", name,
                    item == null ? Lang.T("не на плечі") : !Trust.Active(item) ? Lang.T("спить") : Trust.AwayWord(munin, item)));
                return;
            }
            var model = Shoulder.ModelOf(p, munin);
            var pin = model != null ? model.GetComponent<ShoulderPin>() : null;
            if (pin == null || !pin.enabled || AnimDirector.Of(model) > RavenAct.Aloft)
            {
                FlyNote(munin, Lang.F("{0} не летить за спину: {1}", name,
                    pin == null ? Lang.T("нема моделі") : !pin.enabled ? Lang.T("зайнятий")
                        : Lang.F("зайнятий ({0})", AnimDirector.Of(model))));
                return;
            }
            FlyNote(munin, Lang.F("{0} летить за спину", name));
            Set(p, munin, Follow);
            Until[munin ? 1 : 0] = Time.time + seconds;
            Outing.LastAt = Time.time;
        }

        /// <summary>
        /// Clears the order only when it is Follow, so other orders are left alone.
        /// </summary>
        internal static void FlyWithEnd(Player p, bool munin)
        {
            if (p == null || Of(p, munin) != Follow) return;
            Set(p, munin, None);
            Until[munin ? 1 : 0] = 0f;
        }

        /// <summary>
        /// Repeated identical notes are dropped, so the log shows changes only.
        /// </summary>
        private static void FlyNote(bool munin, string text)
        {
            int i = munin ? 1 : 0;
            if (_flyNote[i] == text) return;
            _flyNote[i] = text;
            PAnimLog.Event(text);
        }

        internal static void Return(Player p, bool munin) => Return(p, munin, speak: true);

        /// <summary>
        /// Clears the order and its end time, announces the return, and voices it when speak is
        /// true. A bird with no order is ignored.
        /// </summary>
        private static void Return(Player p, bool munin, bool speak)
        {
            if (p == null) return;
            int o = Of(p, munin);
            if (o == None) return;
            Set(p, munin, None);
            Until[munin ? 1 : 0] = 0f;
            Ended(p, munin, o, Lang.T("— повертаюсь на плече"));
            if (speak) Speak(p, munin, "order_return", null, 1f);
        }

        /// <summary>
        /// Birds are handled in random order. Only the first bird that actually had an order may
        /// speak: if that first bird had none, spoke stays false and the second bird may still
        /// speak.
        /// </summary>
        internal static void ReturnBoth(Player p)
        {
            bool first = Random.value < 0.5f;
            bool spoke = false;
            foreach (bool munin in new[] { first, !first })
            {
                bool had = Of(p, munin) != None;
                Return(p, munin, speak: !spoke);
                spoke |= had;
            }
        }

        /// <summary>
        /// Interrupted tricks end silently. A Chase that is broken off also returns the partner.
        /// </summary>
        internal static void GiveWay(Player p, bool munin, string what)
        {
            int o = Of(p, munin);
            if (o == None) return;
            Set(p, munin, None);
            Until[munin ? 1 : 0] = 0f;
            if (!IsTrick(o)) Ended(p, munin, o, Lang.F("перервано — {0}", what));
            if (o == Chase) Return(p, !munin, speak: false);
        }

        /// <summary>
        /// Handles only the local player's models. The order is cleared even when it is None or a
        /// trick, and only the other orders get a message.
        /// </summary>
        internal static void Interrupted(GameObject model, RavenAct by)
        {
            var pin = model != null ? model.GetComponent<ShoulderPin>() : null;
            if (pin == null || !ReferenceEquals(pin.Player, Player.m_localPlayer)) return;
            int o = Of(pin.Player, pin.Munin);
            Set(pin.Player, pin.Munin, None);
            Until[pin.Munin ? 1 : 0] = 0f;
            if (o == None || IsTrick(o)) return;
            if (o == Chase) Return(pin.Player, !pin.Munin, speak: false);
            string what = by == RavenAct.Strike ? Lang.T("лечу в атаку")
                : by == RavenAct.FlyOff ? Lang.T("відлітаю")
                : by == RavenAct.Dome ? Lang.T("кружляю над куполом")
                : by.ToString();
            Ended(pin.Player, pin.Munin, o, Lang.F("перервано — {0}", what));
        }

        /// <summary>
        /// Ignores None and out-of-range ids, because they have no entry in Names.
        /// </summary>
        private static void Ended(Player p, bool munin, int o, string how)
        {
            if (p == null || o <= 0 || o >= Count) return;
            Say(p, munin, Plugin.RavenName(munin) + ": «" + Names[o] + "» " + how);
        }

        /// <summary>
        /// Expired scout pins are removed first. RavenFetch.Tick runs even when there is no local
        /// player.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time >= _pinsUntil && Pins.Count > 0) ClearPins();
            var p = Player.m_localPlayer;
            RavenFetch.Tick(p);
            if (p == null) return;
            string off = null;
            // Any off reason cancels the order at once, whatever time is left.
            if (p.IsDead()) off = Lang.T("ти загину{в|ла}");
            else if (Outing.Indoors()) off = Lang.T("ти зайш{ов|ла} під дах");
            else if (Senses.Jumped) off = Lang.T("ти раптом далеко");
            else if (Senses.Swimming) off = Lang.T("ти плаваєш");
            else if (Senses.Sleeping) off = Lang.T("ти спиш");
            bool chaseSaid = false;
            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                int o = Of(p, munin);
                if (o == None) continue;
                // Without an off reason, an order runs until Until. An expired trick then simply
                // clears without a message.
                if (off == null && Time.time < Until[i]) continue;
                Set(p, munin, None);
                if (off != null)
                {
                    if (AnimDirector.LogOn && Plugin.Instance != null)
                        Plugin.Instance.Log("Raven anim: " + (munin ? "Munin" : "Hugin") + " order called off: " + off);
                    // A dead player gets no cancellation message.
                    if (!p.IsDead()) Ended(p, munin, o, Lang.F("скасовано — {0}", off));
                }
                else if (o == Scout) Report(p, munin);
                else if (o == Fetch)
                {
                    RavenFetch.Missed(munin);
                    Ended(p, munin, o, Lang.T("— не дістав, повертаюсь"));
                }
                else if (o == Chase)
                {
                    // The Chase end message is said once for both birds together.
                    if (!chaseSaid) Say(p, munin, Lang.F("{0} — повертаємось на плечі", Names[o]));
                    chaseSaid = true;
                }
                else if (o == Follow || o == Circle)
                {
                    Ended(p, munin, o, Lang.T("— повертаюсь на плече"));
                    Speak(p, munin, "order_end", null, 0.6f);
                }
            }
        }

        /// <summary>
        /// Falls back to Strike.Range when there is no ZDO or no stored distance.
        /// </summary>
        internal static float ScoutReach(Player p, bool munin)
        {
            var z = NetFlag.Zdo(p);
            return z == null ? Strike.Range : z.GetFloat(munin ? DistM : DistH, Strike.Range);
        }

        /// <summary>
        /// Clears a Fetch order once the item is brought, for the local player only.
        /// </summary>
        internal static void Fetched(Player p, bool munin)
        {
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer) || Of(p, munin) != Fetch) return;
            Set(p, munin, None);
            Until[munin ? 1 : 0] = 0f;
        }

        /// <summary>
        /// Ends a scout early when the bird turns back, and reports at once.
        /// </summary>
        internal static void ScoutTurned(Player p, bool munin)
        {
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer) || Of(p, munin) != Scout) return;
            Set(p, munin, None);
            Until[munin ? 1 : 0] = 0f;
            Report(p, munin);
        }

        /// <summary>
        /// Looks for living, untamed enemies within range whose direction is within about 72.5° of
        /// the scout direction (dot product ≥ 0.3). Each one is pinned, and the result is
        /// summarised in one message.
        /// </summary>
        private static void Report(Player p, bool munin)
        {
            ClearPins();
            Vector3 from = p.transform.position;
            Vector3 dir = ScoutDir[munin ? 1 : 0];
            // ScoutDir is zero until a scout has been given to this bird, so the current facing is
            // used.
            if (dir == Vector3.zero) dir = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
            int count = 0;
            string first = null;
            bool boss = false;
            float range = ScoutRange * Norov.ScoutMul(RavenSeat.On(p, munin));
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(p, c)) continue;
                Vector3 to = c.transform.position - from;
                if (to.sqrMagnitude > range * range || Vector3.Dot(to.normalized, dir) < 0.3f) continue;
                string name = Localization.instance != null ? Lang.Game(c.m_name) : c.m_name;
                if (c.IsBoss())
                {
                    name = "‼ " + name;
                    boss = true;
                }
                // The first enemy found names the summary unless a boss appears later, which takes
                // its place.
                if (first == null || c.IsBoss()) first = name;
                count++;
                if (Minimap.instance != null)
                {
                    var pin = Minimap.instance.AddPin(c.transform.position, Minimap.PinType.Shout, name,
                        false, false, 0L, default(Splatform.PlatformUserID));
                    RavenSkills.Icon(pin, RavenSkills.Trophy(c));
                    if (c.IsBoss()) pin.m_animate = true;
                    Pins.Add(pin);
                }
            }
            // Dungeon entrances are pinned into the same Pins list, so ClearPins removes them too.
            string dungeons = RavenSkills.PinDungeons(from, range, dir, Pins);
            _pinsUntil = Time.time + ScoutMarkSeconds;
            // For example, three enemies with a boss among them give "попереду ‼ name і ще 2.
            // Обережно!".
            string ahead = count == 0 ? Lang.T("попереду чисто")
                : Lang.F("попереду {0}{1}", count == 1 ? first : Lang.F("{0} і ще {1}", first, count - 1),
                    boss ? Lang.T(". Обережно!") : "");
            Say(p, munin, Plugin.RavenName(munin) + ": " + ahead
                + (dungeons != null ? Lang.F("{0}вхід під землю: {1}", count == 0 ? Lang.T(", але ") : "; ", dungeons) : "")
                + (count > 0 || dungeons != null ? Lang.F(" (на карті {0} с)", Mathf.RoundToInt(ScoutMarkSeconds)) : "."));
        }

        private static void ClearPins()
        {
            if (Minimap.instance != null)
                foreach (var pin in Pins)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            Pins.Clear();
        }
    }
}
