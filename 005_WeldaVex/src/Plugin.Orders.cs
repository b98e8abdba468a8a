using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// Things we ask the ravens to do. An order costs power, takes the bird off the shoulder for a
/// while, and asks something of its hunger.
/// </summary>
internal static class Orders
{
    internal const int None = 0, Follow = 1, Circle = 2, Scout = 3;
    internal const int Roll = 4, Loop = 5, Dive = 6, Eight = 7, Candle = 8,
                     Leaf = 9, Immelmann = 10, Hammer = 11, Skim = 12, Waves = 13;
    internal const int Chase = 14;
    internal const int Count = 15;

    // Per-player keys, read by every client: the order each bird carries, and how far a scout reached.
    internal const string KeyH = "RavenWatch_OrdH";
    internal const string KeyM = "RavenWatch_OrdM";
    internal const string DistH = "RavenWatch_OrdDH";
    internal const string DistM = "RavenWatch_OrdDM";

    // Length of the current chase game, rolled when Hugin takes the order.
    private static float _chaseFor;

    // When the scout's map pins are cleared.
    private static float _pinsUntil;

    // ---------------------------------------------------------------- prices

    /// <summary>
    /// What an order costs this bird before Power.Price: a scout costs more than the rest, and
    /// the Norov multiplier of what the bird wears scales it.
    /// </summary>
    internal static float CostOf(bool munin, int order)
    {
        return (order == Scout ? ScoutCost : Cost) * Norov.CostMul(Trust.Worn(munin));
    }

    internal static float HungerOf(int order)
    {
        if (order == Follow || order == Circle) return HungerStay;
        if (order == Chase) return HungerChase;
        return IsTrick(order) ? HungerTrick : 0f;
    }

    internal static string PriceText(bool munin, int order)
    {
        float dearness = CostOf(munin, order);
        // The shown satiety loss is the order's own hunger scaled by what the bird wears, plus a
        // share of the power price. The total is rounded to one decimal.
        float hunger = HungerOf(order) * Norov.SatietyMul(Trust.Worn(munin)) + dearness * Satiety.GiftShare;
        float wait = WaitOf(order);
        return $"{Mathf.RoundToInt(Power.Price(munin, dearness))} сили · ситість −{Satiety.Num(Mathf.Round(hunger * 10f) / 10f)}"
             + (wait > 0f ? $" · чекати {Mathf.RoundToInt(wait)} с" : "");
    }

    // ---------------------------------------------------------------- what they do

    /// <summary>A message on the player's screen, with the bird's icon.</summary>
    private static void Say(Player p, bool munin, string text)
    {
        if (p != null)
            p.Message(MessageHud.MessageType.TopLeft, Grammar.Fix(text, p),
                      0, WeldaVex.RavenItem.Icon(munin));
    }

    private static bool Hungry(ItemDrop.ItemData item)
    {
        return Satiety.Zone(Satiety.Value(item)) <= 1;
    }

    internal static bool IsTrick(int o)
    {
        // Tricks are the orders 4 to 13; Chase sits at 14 inside that range and is left out by
        // name.
        return o >= Roll && o < Count && o != Chase;
    }

    /// <summary>
    /// The raven comments on the order it took, with a line from its mood pools. Tricks pass
    /// their name in and are voiced only some of the time.
    /// </summary>
    private static void Voice(Player p, bool munin, int order)
    {
        Speak(p, munin, order == Chase ? "order_chase" : order == Scout ? "order_scout" :
            order == Circle ? "order_circle" : order == Follow ? "order_follow" : "order_trick",
              IsTrick(order) ? Names[order] : null, IsTrick(order) ? TrickSpeaks : 1f);
    }

    private static void Speak(Player p, bool munin, string tag, string? trick, float chance)
    {
        int w = munin ? 1 : 0;
        // Each bird has its own gap: a line from Hugin does not hold back Munin. The chance is
        // rolled only once the gap has passed.
        if (p == null || Time.time - SpokeAt[w] < SpeakGap || Random.value >= chance) return;

        string line = trick != null ? Satiety.Say(p, munin, tag, "trick", trick)
                                    : Satiety.Say(p, munin, tag);
        if (string.IsNullOrEmpty(line)) return;
        // The gap starts only when a line was actually found, so an empty pool does not silence
        // the bird.
        SpokeAt[w] = Time.time;
        WeldaVex.RavenSkills.SayFromShoulder(p, munin, line);
    }

    internal static bool Busy(Player p, bool munin) => p != null && Of(p, munin) != None;

    internal static string BusyText(Player p, bool munin)
    {
        int o = p != null ? Of(p, munin) : None;
        return o == None ? "" : $"виконує «{Names[o]}»";
    }

    /// <summary>What order is this bird carrying, as seen by every client — 0 for none.</summary>
    internal static int Of(Player p, bool munin)
    {
        ZDO? z = NetFlag.Zdo(p, false);
        return z == null ? None : z.GetInt(munin ? KeyM : KeyH, None);
    }

    private static void Set(Player p, bool munin, int order)
    {
        ZDO? z = NetFlag.Zdo(p, true);
        string k = munin ? KeyM : KeyH;
        // Writes only on change, so repeated Set calls with the same order send no network update.
        if (z != null && z.GetInt(k, None) != order) z.Set(k, order);
    }

    /// <summary>
    /// Hugin's slots are 0..14 and Munin's 100..114, so the two birds keep separate cooldowns for
    /// the same order in one dictionary.
    /// </summary>
    private static int Slot(bool munin, int order) => (munin ? 100 : 0) + order;

    /// <summary>Seconds before the same order can be given to the same bird again.</summary>
    internal static float WaitOf(int order)
    {
        if (order == Scout) return ScoutWait;
        if (order == Chase) return ChaseWait;
        // None is 0, so every order without a cooldown (Follow, Circle) waits 0 seconds.
        return IsTrick(order) ? TrickWait : None;
    }

    internal static float LeftOf(bool munin, int order)
    {
        return ReadyAt.TryGetValue(Slot(munin, order), out float r) ? Mathf.Max(0f, r - Time.time) : 0f;
    }

    /// <summary>
    /// Why this order cannot be given to this bird right now, or null when it can.
    /// </summary>
    internal static string Why(Player p, bool munin, int order)
    {
        if (p == null || p.IsDead()) return "ти не тут";
        ItemDrop.ItemData item = RavenSeat.On(p, munin);
        if (item == null)             return "не на плечі";
        if (!Trust.Active(item))      return "ще спить";
        if (Trust.Stranger(item, p))  return "не твій";
        // A bird sitting on a perch with no time left away takes no order.
        if (Perches.On(item) && Trust.AwayLeft(item) <= 0f) return "на жердині";
        if (Trust.Away(item) || (!munin && Shoulder.HuginAway)) return "відлетів";
        if (Hungry(item)) return Trust.Starving(item) ? "голодує — не полетить" : "голодний — не полетить";

        string? quirk = Quirks.OrderBlock(p, munin, order);
        if (quirk != null) return quirk;

        if (Of(p, munin) == order) return "уже виконує";
        GameObject? model = Shoulder.ModelOf(p, munin);
        if (model == null) return "не видно";
        var pin = model.GetComponent<ShoulderPin>();
        if (pin == null || !pin.enabled) return "зайнятий";
        if (pin.Arriving) return "ще прилітає";
        RavenAct active = AnimDirector.Of(model);
        // Acts ordered after LandOnPlayer in RavenAct count as a flight in progress, and the bird
        // refuses the order.
        if (active > RavenAct.LandOnPlayer) return "зайнятий (" + (active == RavenAct.Strike ? "удар"
                                                    : active == RavenAct.Dome ? "купол" : "відлітає") + ")";
        // No flights under a roof.
        if (Outing.Indoors()) return "під дахом не полетить";
        float left = LeftOf(munin, order);
        // Rounded up so a wait of 0.2 s shows as "1 s" rather than "0 s".
        if (left > 0f) return $"ще {Mathf.CeilToInt(left)} с";
        if (Power.Get(item) < Power.Price(munin, CostOf(munin, order))) return "мало сили";
        return null;
    }

    /// <summary>Give an order to one bird.</summary>
    internal static bool Give(Player p, bool munin, int order)
    {
        string? why = Why(p, munin, order);
        if (why != null)
        {
            Say(p, munin, $"{WeldaVex.Plugin.RavenName(munin)}: {Names[order].ToLowerInvariant()} — {why}");
            // A hungry bird refusing an order pecks for it.
            var item = p != null ? RavenSeat.On(p, munin) : null;
            if (item != null && Hungry(item)) Trust.OrderPeck(p, munin, item);
            // A scout refused for the night gets a sleepy line too.
            if (order == Scout && why.StartsWith("ніч")) Quirks.SaySleepy(p, munin);
            return false;
        }

        // Power is spent before the willful check, so a willful bird keeps the power it took and
        // flies nowhere.
        if (!Power.Spend(p, munin, CostOf(munin, order))) return false;

        // A willful bird may take the power and still not go.
        if (Quirks.Willful(p, munin, order)) return false;

        if (order == Scout) Nicks.OnScout(p, munin);

        Satiety.Flew(munin, HungerOf(order));
        Trust.Ordered(munin);
        GameObject? model = Shoulder.ModelOf(p, munin);
        var pin = model != null ? model.GetComponent<ShoulderPin>() : null;
        float figure = pin != null ? pin.FigureLeft : 0f;
        // Only Hugin rolls the game length; when both birds chase, Munin reuses the value Hugin
        // just rolled, so both games end on the same tick.
        if (order == Chase && !munin) _chaseFor = UnityEngine.Random.Range(ChaseMin, ChaseMax);
        float reach = 0f;
        if (order == Scout)
        {
            // The scout's reach is stamped where every client reads it, beside the order itself.
            reach = Strike.RangeOf(RavenSeat.On(p, munin));
            ZDO? zd = NetFlag.Zdo(p, true);
            if (zd != null) zd.Set(munin ? DistM : DistH, reach);
            Vector3 ahead = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up);
            // A player looking straight up or down projects to a near-zero vector; then the scout
            // falls back to world forward rather than normalising noise.
            ScoutDir[munin ? 1 : 0] = ahead.sqrMagnitude > 0.0001f ? ahead.normalized : Vector3.forward;
        }
        // A new order on a bird that was chasing ends the other bird's game too.
        bool otherHadGame = order != Chase && Of(p, munin) == Chase;
        Set(p, munin, order);
        if (otherHadGame) Return(p, !munin, false);
        Outing.LastAt = Time.time;
        // Follow and Circle last LastSeconds; a scout flies out and back; a trick lasts its plan.
        Until[munin ? 1 : 0] = Time.time + figure
            + (order == Follow || order == Circle ? LastSeconds
               : order == Scout ? 8f + reach / ScoutPace
               : order == Chase ? _chaseFor : TrickPlan.Seconds(order));
        float wait = WaitOf(order);
        if (wait > 0f) ReadyAt[Slot(munin, order)] = Time.time + wait;

        Say(p, munin, $"{WeldaVex.Plugin.RavenName(munin)}: {Names[order]}");
        if (order != Chase) Voice(p, munin, order);
        return true;
    }

    /// <summary>
    /// Why the order cannot be given to both birds at once, or null when it can.
    /// </summary>
    internal static string? WhyBoth(Player p, int order)
    {
        string? a = Why(p, false, order), b = Why(p, true, order);
        if (a == null && b == null) return null;
        return (a != null ? $"Хугін: {a}" : "") + (a != null && b != null ? "; " : "")
             + (b != null ? $"Мунін: {b}" : "");
    }

    /// <summary>
    /// An order for both birds: it lands on both or is refused whole.
    /// </summary>
    internal static bool GiveBoth(Player p, int order)
    {
        string? refusal = WhyBoth(p, order);
        // Both checks failed only if Hugin was refused, so the refusal is voiced by Munin when
        // Hugin alone could go and by Hugin otherwise.
        if (refusal != null) { Say(p, Why(p, false, order) == null, $"{Names[order]} — {refusal}"); return false; }

        // Munin is ordered only after Hugin took the order; if Munin then refuses, Hugin is called
        // back silently so the pair never ends up half sent. Hugin's power and satiety are already
        // spent by then.
        bool hugin = Give(p, false, order), munin = hugin && Give(p, true, order);
        if (hugin && !munin) { Return(p, false, false); return false; }
        if (!hugin) return false;
        // Each Give skips the voice only for a chase, so a trick or scout may be voiced twice,
        // once per bird, plus this line from a random bird.
        Voice(p, UnityEngine.Random.value < 0.5f, order);
        return true;
    }

    // When a catch in the chase game was last voiced.
    private static float _chaseSaidAt = -100f;

    internal static void ChaseCaught(Player p, bool catcherMunin)
    {
        // Local player only, so a catch is voiced on one client.
        if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;

        // Catches close together share one line, and not every catch gets one.
        if (Time.time - _chaseSaidAt < ChaseTalkGap || Random.value >= ChaseTalk) return;
        _chaseSaidAt = Time.time;

        // Usually the catcher speaks, sometimes the one that was caught.
        bool byCatcher = Random.value < 0.4f;
        Speak(p, byCatcher ? !catcherMunin : catcherMunin,
              byCatcher ? "chase_got" : "chase_caught", null, 1f);
    }

    /// <summary>Calls a bird back to the shoulder, with a line.</summary>
    internal static void Return(Player p, bool munin) => Return(p, munin, true);

    /// <summary>One bird dropping its order, voiced or silent.</summary>
    private static void Return(Player p, bool munin, bool speak)
    {
        if (p == null) return;
        int o = Of(p, munin); if (o == None) return;
        Set(p, munin, None);
        Until[munin ? 1 : 0] = 0f;
        Ended(p, munin, o, "— повертаюсь на плече");
        if (speak) Speak(p, munin, "order_return", null, 1f);
    }

    /// <summary>
    /// Calls both birds back, in random order; only the first of them that was out says so.
    /// </summary>
    internal static void ReturnBoth(Player p)
    {
        // `heard` becomes true only after a bird that was out returns; a bird with no order never
        // speaks anyway, so the line passes to the second bird.
        bool first = Random.value < 0.5f, heard = false;
        foreach (bool who in new[] { first, !first })
        {
            bool flying = Of(p, who) != None;
            Return(p, who, !heard);
            heard |= flying;
        }
    }

    /// <summary>
    /// A bird drops its order because something else needs it; `what` says what.
    /// </summary>
    internal static void GiveWay(Player p, bool munin, string what)
    {
        int o = Of(p, munin);
        if (o == None) return;
        Set(p, munin, None);
        Until[munin ? 1 : 0] = 0f;
        // Tricks end without a message. Chase also frees the other bird, which otherwise would
        // keep chasing alone.
        if (!IsTrick(o)) Ended(p, munin, o, $"перервано — {what}");
        if (o == Chase) Return(p, !munin, false);
    }

    /// <summary>
    /// The local bird's flight was cut short by another action; its order ends and the player
    /// is told which action took over.
    /// </summary>
    internal static void Interrupted(GameObject? model, RavenAct by)
    {
        var pin = model != null ? model.GetComponent<ShoulderPin>() : null;
        if (pin == null || !ReferenceEquals(pin.Player, Player.m_localPlayer)) return;
        int o = Of(pin.Player, pin.Munin);
        Set(pin.Player, pin.Munin, None);
        Until[pin.Munin ? 1 : 0] = 0f;
        // The order is cleared before this check, so even an empty or trick order gets its Until
        // reset.
        if (o == None || IsTrick(o)) return;
        if (o == Chase) Return(pin.Player, !pin.Munin, false);

        Ended(pin.Player, pin.Munin, o,
            "перервано — " + (by == RavenAct.Strike ? "лечу в атаку" :
                              by == RavenAct.FlyOff ? "відлітаю" :
                              by == RavenAct.Dome   ? "кружляю над куполом" : by.ToString()));
    }

    private static void Ended(Player p, bool munin, int o, string how)
    {
        // Guards the Names index; None and out-of-range orders say nothing.
        if (p == null || o <= None || o >= Count) return;
        Say(p, munin, $"{WeldaVex.Plugin.RavenName(munin)}: «{Names[o]}» {how}");
    }

    internal static void Tick()
    {
        // Pins run out on their own clock, even with no local player.
        if (Time.time >= _pinsUntil && Pins.Count > 0) ClearPins();

        Player? p = Player.m_localPlayer; if (p == null) return;

        // Anything that calls every order off at once.
        string? outside = null;
        if (p.IsDead())               outside = "ти загину{в|ла}";
        else if (Outing.Indoors())    outside = "ти зайш{ов|ла} під дах";
        else if (Senses.Jumped)       outside = "ти раптом далеко";
        else if (Senses.Swimming)     outside = "ти плаваєш";
        else if (Senses.Sleeping)     outside = "ти спиш";

        bool chaseHeard = false;
        for (int w = 0; w < 2; w++)
        {
            bool munin = w == 1;
            int o = Of(p, munin);
            if (o == None) continue;

            // With something that calls every order off, each order ends at once, whatever time it
            // had left.
            if (outside == null && Time.time < Until[w]) continue;
            Set(p, munin, None);
            if (outside != null)
            {
                if (AnimDirector.LogOn && Plugin.Instance != null)
                    Plugin.Instance.Log($"Raven anim: {(munin ? "Munin" : "Hugin")} order called off: {outside}");
                // A dead player gets no message, only the cleared order.
                if (!p.IsDead()) Ended(p, munin, o, $"скасовано — {outside}");
            }
            else if (o == Scout) Report(p, munin);
            else if (o == Chase)
            {
                // Once per game, not once per bird.
                if (!chaseHeard) Say(p, munin, $"{Names[o]} — повертаємось на плечі");
                // Set for the first chasing bird, so the second bird's end of the same game stays
                // silent.
                chaseHeard = true;
            }
            else if (o == Follow || o == Circle)
            {
                Ended(p, munin, o, "— повертаюсь на плече");
                Speak(p, munin, "order_end", null, 0.6f);
            }
        }
    }

    // ---------------------------------------------------------------- scout

    private static readonly Vector3[] ScoutDir = new Vector3[2];

    /// <summary>How far this bird's scout reached, as every client reads it.</summary>
    internal static float ScoutReach(Player p, bool munin)
    {
        ZDO? z = NetFlag.Zdo(p, false);
        // Before any scout has stamped a reach, clients read Strike.Range.
        return z == null ? Strike.Range : z.GetFloat(munin ? DistM : DistH, Strike.Range);
    }

    /// <summary>
    /// The scout has turned back: its order ends and the report is given now.
    /// </summary>
    internal static void ScoutTurned(Player p, bool munin)
    {
        // Local player only.
        if (p == null || !ReferenceEquals(p, Player.m_localPlayer) || Of(p, munin) != Scout) return;
        // Clearing Until here keeps Tick from reporting the same scout a second time.
        Set(p, munin, None);
        Until[munin ? 1 : 0] = 0f;
        Report(p, munin);
    }

    private static void Report(Player p, bool munin)
    {
        // Only one scout's pins are shown at a time; a new report wipes the old ones.
        ClearPins();
        Vector3 at = p.transform.position;
        Vector3 dir = ScoutDir[munin ? 1 : 0];
        // No stored direction: the way the player faces.
        if (dir == Vector3.zero) dir = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;

        int n = 0; string? first = null; bool boss = false;
        // The report's range is ScoutRange scaled by the bird's gear, separate from the flight
        // reach stamped in Give.
        float range = ScoutRange * Norov.ScoutMul(RavenSeat.On(p, munin));
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(p, c)) continue;
            Vector3 d = c.transform.position - at;
            // Within the scout range and inside a forward cone: a dot product of 0.3 admits
            // enemies up to about 72° off the scout's heading.
            if (d.sqrMagnitude > range * range || Vector3.Dot(d.normalized, dir) < 0.3f) continue;

            string what = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
            if (c.IsBoss()) { what = $"‼ {what}"; boss = true; }
            // A boss always takes the headline; otherwise the first enemy found keeps it.
            if (first == null || c.IsBoss()) first = what;
            n++;

            if (Minimap.instance != null)
            {
                Minimap.PinData pin = Minimap.instance.AddPin(c.transform.position,
                    Minimap.PinType.Shout, what, false, false, 0L, default(Splatform.PlatformUserID));
                WeldaVex.RavenSkills.Icon(pin, WeldaVex.RavenSkills.Trophy(c));
                if (c.IsBoss()) pin.m_animate = true;
                Pins.Add(pin);
            }
        }

        // Cave and dungeon entrances in that direction are pinned with the rest.
        string? warn = WeldaVex.RavenSkills.PinDungeons(at, range, dir, Pins);
        // Reset on every report, even when nothing was pinned.
        _pinsUntil = Time.time + ScoutMarkSeconds;
        string who = WeldaVex.Plugin.RavenName(munin) + ": ";
        // Example: three enemies, the first a wolf, read "попереду wolf і ще 2".
        string what2 = n == 0 ? "попереду чисто" : "попереду " + (n == 1 ? first : first + " і ще " + (n - 1)) + (boss ? ". Обережно!" : "");
        Say(p, munin, who + what2 + (warn != null ? (n == 0 ? ", але " : "; ") + "вхід під землю: " + warn : "")
                                + (n > 0 || warn != null ? $" (на карті {Mathf.RoundToInt(ScoutMarkSeconds)} с)" : "."));
    }

    private static void ClearPins()
    {
        if (Minimap.instance != null)
            foreach (Minimap.PinData pin in Pins)
                if (pin != null) Minimap.instance.RemovePin(pin);
        Pins.Clear();
    }

    internal static readonly int[] Tricks = { Roll, Loop, Dive, Eight, Candle, Leaf, Immelmann, Hammer, Skim, Waves };

    internal static float Cost = 1f;
    internal static float ScoutCost = 10f;
    internal static float HungerStay = 3f;
    internal static float HungerTrick = 1.5f;
    internal static float HungerChase = 6f;
    internal static float LastSeconds = 300f;
    internal static float ScoutRange = 95f;
    internal static float ScoutMarkSeconds = 10f;
    /// <summary>
    /// The pace a scout's term is reckoned at: eight seconds plus its reach divided by this.
    /// </summary>
    internal static float ScoutPace = 7f;

    /// <summary>Seconds before a scout can be ordered again.</summary>
    internal static float ScoutWait = 180f;
    /// <summary>Seconds before the same trick can be ordered again.</summary>
    internal static float TrickWait = 5f;
    /// <summary>Seconds before another chase game can be ordered.</summary>
    internal static float ChaseWait = 120f;

    internal static float ChaseMin = 90f;
    internal static float ChaseMax = 150f;
    /// <summary>Chance a catch is worth a word at all — a full game is a lot of catches.</summary>
    internal static float ChaseTalk = 0.4f;
    internal static float ChaseTalkGap = 20f;

    /// <summary>
    /// Indexed by order number, so the entries must stay in the order of the constants, with an
    /// empty entry for None.
    /// </summary>
    internal static readonly string[] Names =
    {
        "",
        "Лети поруч",
        "Кружляй наді мною",
        "Облетіти",
        "Бочка",
        "Петля",
        "Пікірування",
        "Вісімка",
        "Свічка",
        "Падаючий лист",
        "Імельман",
        "Гірка",
        "Бриючий проліт",
        "Хвилі",
        "Догонялки"
    };

    internal static readonly string[] Desc =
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
        "Обидва ворони грають у квача довкола тебе: хто наздогнав — розвертається й тікає, тепер ловлять його. Близько двох хвилин."
    };

    /// <summary>Short name of each order's flight plan.</summary>
    internal static readonly string[] Plans =
    {
        "", "слідом", "коло", "розвідка", "бочка", "петля", "пікірування",
        "вісімка", "свічка", "лист", "імельман", "гірка", "бриючий", "хвилі", "догонялки"
    };

    internal static float SpeakGap = 8f;             // seconds between two lines from one bird
    internal static float TrickSpeaks = 0.5f;        // half the time a trick is announced at all

    /// <summary>
    /// Starts at -100 so the first line of each bird is never held back by SpeakGap.
    /// </summary>
    private static readonly float[] SpokeAt = { -100f, -100f };
    /// <summary>
    /// Per-bird end time of the current order, index 0 Hugin, 1 Munin; 0 means no running term.
    /// </summary>
    private static readonly float[] Until = new float[2];
    private static readonly Dictionary<int, float> ReadyAt = new Dictionary<int, float>();
    private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
}
