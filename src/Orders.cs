/*
 * Runs the orders the player gives two shoulder ravens. The bool munin picks slot 1 when true and
 * slot 0 when false in every per-raven array. Give asks Why for the first blocking reason, then
 * spends power and records hunger and trust. It then writes the order code to a per-raven network
 * flag and sets the expiry (Until), the full length (Span) and a cooldown in ReadyAt. Tick runs
 * repeatedly: it clears expired scout pins and ends orders whose time is up or that a player
 * condition cancels. Return, GiveWay, Interrupted and the Start/FlyWith helpers change the same
 * flag and timers directly, with no checks or costs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

internal static class Orders
{
	/// <summary>
	/// Order codes 0 to 17, as stored in the network flag and returned by Of; 0 means no order.
	/// Count (18) sizes Plans and bounds the index checks in IsTrick and Ended.
	/// </summary>
	internal const int None = 0;

	internal const int Follow = 1;

	internal const int Circle = 2;

	internal const int Scout = 3;

	internal const int Roll = 4;

	internal const int Loop = 5;

	internal const int Dive = 6;

	internal const int Eight = 7;

	internal const int Candle = 8;

	internal const int Leaf = 9;

	internal const int Immelmann = 10;

	internal const int Hammer = 11;

	internal const int Skim = 12;

	internal const int Waves = 13;

	internal const int Chase = 14;

	internal const int Fetch = 15;

	internal const int Ship = 16;

	internal const int Beast = 17;

	internal const int Count = 18;

	/// <summary>
	/// Per-raven network keys: the H keys are used when munin is false and the M keys when it is
	/// true. KeyH/KeyM hold the order code; DistH/DistM hold the scout reach written by Give.
	/// </summary>
	internal const string KeyH = "RavenWatch_OrdH";

	internal const string KeyM = "RavenWatch_OrdM";

	internal const string DistH = "RavenWatch_OrdDH";

	internal const string DistM = "RavenWatch_OrdDM";

	/// <summary>
	/// Holds the same codes, 4 to 13, that IsTrick accepts.
	/// </summary>
	internal static readonly int[] Tricks = new int[] { 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 };

	/// <summary>
	/// Base power cost per order, before the Norov multiplier in CostOf. ScoutCost replaces it for
	/// Scout, so a scout costs ten times as much.
	/// </summary>
	internal static float Cost = 1f;

	internal static float ScoutCost = 10f;

	/// <summary>
	/// Base hunger per order, read by HungerOf: HungerStay for Follow and Circle, HungerTrick for
	/// tricks and Fetch, twice HungerTrick (2.5) for Beast, and HungerChase for Chase.
	/// </summary>
	internal static float HungerStay = 2.5f;

	internal static float HungerTrick = 1.25f;

	internal static float HungerChase = 5f;

	/// <summary>
	/// Length of Follow and Circle, after which Tick ends them; Give adds any figure time still
	/// playing.
	/// </summary>
	internal static float LastSeconds = 300f;

	/// <summary>
	/// Base radius of the enemy search in Report, scaled by Norov.ScoutMul. ScoutPace converts
	/// reach into flight time in Give: a reach of 95 gives 8 + 95/7 ≈ 21.6 s.
	/// </summary>
	internal static float ScoutRange = 95f;

	internal static float ScoutMarkSeconds = 25f;

	internal static float ScoutPace = 7f;

	/// <summary>
	/// Flat facing direction per slot, captured when Scout is given. Report aims its search cone
	/// this way, so the cone follows where the player looked when sending the raven, not where they
	/// face at report time.
	/// </summary>
	private static readonly Vector3[] ScoutDir = new Vector3[2];

	internal static float ScoutWait = 180f;

	internal static float TrickWait = 5f;

	internal static float ChaseWait = 120f;

	internal static float BeastWait = 60f;

	/// <summary>
	/// Bounds of the random chase length. It is drawn only when munin is false, so in GiveBoth the
	/// second raven reuses the same _chaseFor and both chases end together.
	/// </summary>
	internal static float ChaseMin = 90f;

	internal static float ChaseMax = 150f;

	/// <summary>
	/// Chance that a catch produces a spoken line, and the minimum gap in seconds between such
	/// lines; the gap is tracked by _chaseSaidAt.
	/// </summary>
	internal static float ChaseTalk = 0.4f;

	internal static float ChaseTalkGap = 20f;

	/// <summary>
	/// Starts at -100 so the first catch passes the gap check.
	/// </summary>
	private static float _chaseSaidAt = -100f;

	/// <summary>
	/// Display names indexed by order code, with an empty entry 0 for None. Names resolves them
	/// through Lang.Arr on every read.
	/// </summary>
	internal static readonly string[] NamesSrc = Lang.Keys("", "Лети поруч", "Кружляй наді мною", "Облетіти", "Бочка", "Петля", "Пікірування", "Вісімка", "Свічка", "Падаючий лист", "Імельман", "Гірка", "Бриючий проліт", "Хвилі", "Догонялки", "Принести", "За кормою", "Гратися зі звіром");

	private static readonly string[] DescSrc = Lang.Keys("", "Летить поруч, трохи позаду й вище свого плеча, скільки триває наказ або доки не скажеш «Повернись».", "Кружляє над тобою, скільки триває наказ або доки не скажеш «Повернись».", "Облітає місцину: летить майже по прямій туди, куди ти дивишся, так далеко, як дозволяє вишкіл, і плавно повертається на плече. Вороги й входи під землю попереду — на карті на 10 с.", "Бочка: летить уздовж твого шляху, обертаючись навколо себе.", "Повне коло вгору й через голову.", "Злітає високо, круто пірнає перед тобою й виходить над самою землею.", "Вісімка над тобою, з креном у кожному повороті.", "Тугою спіраллю вгору метрів на дванадцять, а тоді довго ширяє донизу широким колом.", "Падає з висоти, гойдаючись з боку в бік, як листок, і перед самою землею ловить повітря.", "Півпетлі вгору й переворот нагорі: летить назад, вище, ніж був.", "Стрімко вгору до зупинки, розворот на місці, донизу й назад до тебе.", "Низько над землею далеко вперед, розворот із підйомом і назад до тебе.", "Кружляє довкола тебе низько, пірнаючи й злітаючи, як на гойдалці.", "Обидва ворони грають у квача довкола тебе: хто наздогнав — розвертається й тікає, тепер ловлять його. Близько двох хвилин.", "Летить до дрібниці, на яку ти дивишся, хапає одну штуку й приносить тобі в сумку.", "Граються парою за кормою корабля: три фігури, а тоді додому.", "Грається з твоїм прирученим звіром у квача: смикає за хвіст, тікає, тоді сам ганяється за звіром.");

	/// <summary>
	/// Short labels per order code, sized by Count, with an empty entry 0.
	/// </summary>
	internal static readonly string[] Plans = new string[Count]
	{
		"", "слідом", "коло", "розвідка", "бочка", "петля", "пікірування", "вісімка", "свічка", "лист", "імельман",
		"гірка", "бриючий", "хвилі", "догонялки", "принести", "за кормою", "гра зі звіром"
	};

	/// <summary>
	/// SpeakGap is the minimum time between lines from one raven. TrickSpeaks is the chance that a
	/// trick order gets a voiced line.
	/// </summary>
	internal static float SpeakGap = 8f;

	internal static float TrickSpeaks = 0.5f;

	/// <summary>
	/// Last speech time per slot, starting at -100 so the first line is allowed.
	/// </summary>
	private static readonly float[] SpokeAt = new float[2] { -100f, -100f };

	/// <summary>
	/// Per-slot Time.time at which Tick ends the current order; set to 0 when an order is cleared
	/// early.
	/// </summary>
	private static readonly float[] Until = new float[2];

	/// <summary>
	/// Full length of the current order per slot, used as the divisor in TimeShare; starts at 1.
	/// </summary>
	private static readonly float[] Span = new float[2] { 1f, 1f };

	/// <summary>
	/// Cooldown end times, keyed by Slot(munin, order), so each raven and order has its own
	/// cooldown.
	/// </summary>
	private static readonly Dictionary<int, float> ReadyAt = new Dictionary<int, float>();

	/// <summary>
	/// Length range and hunger for the chase that Play starts without a player order.
	/// </summary>
	internal static float PlayMin = 30f;

	internal static float PlayMax = 60f;

	internal static float PlayHunger = 2f;

	/// <summary>
	/// Last fly-along note logged per slot; FlyNote logs only when the text changes.
	/// </summary>
	private static readonly string[] _flyNote = new string[2];

	private static float _chaseFor = 0f;

	/// <summary>
	/// True while the running chase came from Play. Tick then skips the chase-end message, and Give
	/// resets the flag.
	/// </summary>
	private static bool _play;

	/// <summary>
	/// Time after which Tick removes the scout pins collected in Pins.
	/// </summary>
	private static float _pinsUntil;

	private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();

	/// <summary>
	/// Power cost of an order: ScoutCost for Scout, otherwise Cost, times the Norov multiplier for
	/// how worn the raven's trust is.
	/// </summary>
	internal static float CostOf(bool munin, int order)
	{
		return ((order == Scout) ? ScoutCost : Cost) * Norov.CostMul(Trust.Worn(munin));
	}

	/// <summary>
	/// Returns 0 for None, Scout and Ship, because none of them is a trick, Fetch, Follow, Circle,
	/// Beast or Chase.
	/// </summary>
	internal static float HungerOf(int order)
	{
		switch (order)
		{
		case Follow:
		case Circle:
			return HungerStay;
		case Beast:
			return HungerTrick * 2f;
		case Chase:
			return HungerChase;
		default:
			if (!IsTrick(order) && order != Fetch)
			{
				return 0f;
			}
			return HungerTrick;
		}
	}

	/// <summary>
	/// Builds the price line. Hunger is the base hunger times the trust multiplier, plus the share
	/// of cost from Satiety.GiftShare, rounded to one decimal. The wait part appears only when
	/// WaitOf is above zero.
	/// </summary>
	internal static string PriceText(bool munin, int order)
	{
		float cost = CostOf(munin, order);
		float hunger = HungerOf(order) * Satiety.HungerMul(Trust.Worn(munin)) + cost * Satiety.GiftShare;
		float wait = WaitOf(order);
		return Lang.F("{0} сили · ситість −{1}{2}", Mathf.RoundToInt(Power.Price(munin, cost)), Satiety.Num(Mathf.Round(hunger * 10f) / 10f), (!(wait > 0f)) ? "" : Lang.F(" · чекати {0} с", Mathf.RoundToInt(wait)));
	}

	internal static string[] Names => Lang.Arr(Orders.NamesSrc);

	internal static string[] Desc => Lang.Arr(Orders.DescSrc);

	/// <summary>
	/// Shows a top-left message with this raven's icon; does nothing when p is null.
	/// </summary>
	private static void Say(Player p, bool munin, string text)
	{
		if (p != null)
		{
			p.Message(MessageHud.MessageType.TopLeft, Grammar.Fix(text, p), 0, RavenItem.Icon(munin));
		}
	}

	/// <summary>
	/// A satiety zone of 0 or 1 counts as hungry; Why and Play refuse orders then.
	/// </summary>
	private static bool Hungry(ItemDrop.ItemData item)
	{
		return Satiety.Zone(Satiety.Value(item)) <= 1;
	}

	/// <summary>
	/// Of codes 4 to 17, the four excluded ones are 14 to 17, so only 4 to 13 qualify.
	/// </summary>
	internal static bool IsTrick(int o)
	{
		return o >= Roll && o < Count && o != Chase && o != Fetch && o != Ship && o != Beast;
	}

	/// <summary>
	/// Chooses a speech tag by order. Tricks pass their display name and speak only with chance
	/// TrickSpeaks; other orders always try, subject to the gap.
	/// </summary>
	private static void Voice(Player p, bool munin, int order)
	{
		string tag = ((order == Chase) ? "order_chase" : ((order == Scout) ? "order_scout" : ((order == Circle) ? "order_circle" : ((order == Follow) ? "order_follow" : "order_trick"))));
		Speak(p, munin, tag, IsTrick(order) ? Names[order] : null, IsTrick(order) ? TrickSpeaks : 1f);
	}

	/// <summary>
	/// Stays silent when this raven spoke less than SpeakGap ago or the random roll fails. The
	/// timestamp is updated only when Satiety.Say returns text, so an empty result does not start a
	/// new gap.
	/// </summary>
	private static void Speak(Player p, bool munin, string tag, string trick, float chance)
	{
		int slot = (munin ? 1 : 0);
		if (p == null || Time.time - SpokeAt[slot] < SpeakGap || UnityEngine.Random.value >= chance)
		{
			return;
		}
		string text = ((trick != null) ? Satiety.Say(p, munin, tag, "trick", trick) : Satiety.Say(p, munin, tag, new string[0]));
		if (!string.IsNullOrEmpty(text))
		{
			SpokeAt[slot] = Time.time;
			RavenSkills.SayFromShoulder(p, munin, text);
		}
	}

	internal static bool Busy(Player p, bool munin)
	{
		if (p != null)
		{
			return Of(p, munin) != 0;
		}
		return false;
	}

	internal static string BusyText(Player p, bool munin)
	{
		int order = ((p != null) ? Of(p, munin) : 0);
		if (order == 0)
		{
			return "";
		}
		return Lang.F("виконує «{0}»", Names[order]);
	}

	/// <summary>
	/// Seconds left on the current order, never below zero.
	/// </summary>
	internal static float TimeLeft(bool munin)
	{
		return Mathf.Max(0f, Until[munin ? 1 : 0] - Time.time);
	}

	/// <summary>
	/// Fraction of the order remaining, from 0 to 1; for example, Span 300 with 75 s left gives
	/// 0.25.
	/// </summary>
	internal static float TimeShare(bool munin)
	{
		int slot = (munin ? 1 : 0);
		return Mathf.Clamp01(TimeLeft(munin) / Mathf.Max(0.01f, Span[slot]));
	}

	internal static int Of(Player p, bool munin)
	{
		return NetFlag.Mode(p, munin ? KeyM : KeyH);
	}

	internal static float RingOf(Player p, bool munin)
	{
		return NetFlag.Ring(p, munin ? KeyM : KeyH);
	}

	private static void Set(Player p, bool munin, int order)
	{
		NetFlag.SetMode(p, munin ? KeyM : KeyH, order);
	}

	/// <summary>
	/// Offsets this raven's orders by 100 so both ravens share ReadyAt without key clashes; order
	/// codes stay below 100.
	/// </summary>
	private static int Slot(bool munin, int order)
	{
		return (munin ? 100 : 0) + order;
	}

	/// <summary>
	/// Cooldown per order: fixed waits for Beast, Chase and Scout, TrickWait for tricks and Fetch,
	/// and 0 (no cooldown) for the rest.
	/// </summary>
	internal static float WaitOf(int order)
	{
		switch (order)
		{
		case Beast:
			return BeastWait;
		case Chase:
			return ChaseWait;
		case Scout:
			return ScoutWait;
		default:
			if (!IsTrick(order) && order != Fetch)
			{
				return 0f;
			}
			return TrickWait;
		}
	}

	/// <summary>
	/// Returns 0 when the order was never given or its cooldown has passed.
	/// </summary>
	internal static float LeftOf(bool munin, int order)
	{
		if (!ReadyAt.TryGetValue(Slot(munin, order), out var value))
		{
			return 0f;
		}
		return Mathf.Max(0f, value - Time.time);
	}

	/// <summary>
	/// Returns the first reason the order cannot start, as player-facing text, or null when it may
	/// proceed. Cheap ownership and state checks run before the model, indoor, cooldown and power
	/// checks.
	/// </summary>
	internal static string Why(Player p, bool munin, int order)
	{
		if (p == null || p.IsDead())
		{
			return Lang.T("ти не тут");
		}
		ItemDrop.ItemData itemData = RavenSeat.On(p, munin);
		if (itemData == null)
		{
			return Lang.T("не на плечі");
		}
		if (!Trust.Active(itemData))
		{
			return Lang.T("ще спить");
		}
		if (Trust.Stranger(itemData, p))
		{
			return Lang.T("не твій");
		}
		// A perched raven with no away time left is refused; the wording depends on whether it
		// sits on its spot.
		if (Perches.On(itemData) && Trust.AwayLeft(itemData) <= 0f)
		{
			if (!Perches.OnSpot(itemData))
			{
				return Perches.OnWord(itemData);
			}
			return Lang.T("сидить окремо");
		}
		if (Trust.Away(itemData))
		{
			return Trust.AwayWord(munin, itemData);
		}
		if (!munin && Shoulder.HuginAway)
		{
			return Lang.T("на розвідці");
		}
		if (Hungry(itemData))
		{
			if (!Trust.Starving(itemData))
			{
				return Lang.T("голодний — не полетить");
			}
			return Lang.T("голодує — не полетить");
		}
		string text = Quirks.OrderBlock(p, munin, order);
		if (text != null)
		{
			return text;
		}
		// Giving the order that is already running is refused; only a different order replaces the
		// current one.
		int current = Of(p, munin);
		if (current == order)
		{
			return Lang.T("уже виконує");
		}
		GameObject go = Shoulder.ModelOf(p, munin);
		if (go == null)
		{
			return Lang.T("не видно");
		}
		ShoulderPin shoulderPin = go.GetComponent<ShoulderPin>();
		if (shoulderPin == null || !shoulderPin.enabled)
		{
			return Lang.T("зайнятий");
		}
		if (shoulderPin.Arriving)
		{
			return Lang.T("ще прилітає");
		}
		RavenAct ravenAct = AnimDirector.Of(go);
		// Acts whose underlying value is above 5 block orders. Strike and Dome get their own
		// words; any other such act gets the generic one.
		if ((int)ravenAct > 5)
		{
			return Lang.F("зайнятий ({0})", (ravenAct == RavenAct.Strike) ? Lang.T("удар") : ((ravenAct != RavenAct.Dome) ? Lang.T("відлітає") : Lang.T("купол")));
		}
		if (Outing.Indoors())
		{
			return Lang.T("під дахом не полетить");
		}
		float left = LeftOf(munin, order);
		if (left > 0f)
		{
			return Lang.F("ще {0} с", Mathf.CeilToInt(left));
		}
		if (Power.Get(itemData) < Power.Price(munin, CostOf(munin, order)))
		{
			return Lang.T("мало сили");
		}
		return null;
	}

	/// <summary>
	/// Returns true only when the order was set. On refusal it reports the reason; a hungry raven
	/// also triggers Trust.OrderPeck, and a Scout refused by the sleep quirk adds a sleepy line.
	/// </summary>
	internal static bool Give(Player p, bool munin, int order)
	{
		string text = Why(p, munin, order);
		if (text != null)
		{
			Say(p, munin, Lang.F("{0}: {1} — {2}", Plugin.RavenName(munin), Lang.Lower(Names[order]), text));
			ItemDrop.ItemData itemData = ((p != null) ? RavenSeat.On(p, munin) : null);
			if (itemData != null && Hungry(itemData))
			{
				Trust.OrderPeck(p, munin, itemData);
			}
			if (order == Scout && Quirks.AsleepForScout(p, munin) && text == Quirks.OrderBlock(p, munin, order))
			{
				Quirks.SaySleepy(p, munin);
			}
			return false;
		}
		// Power can still fail here after Why passed; in that case nothing else changes.
		if (!Power.Spend(p, munin, CostOf(munin, order)))
		{
			return false;
		}
		_play = false;
		if (order == Scout)
		{
			Nicks.OnScout(p, munin);
		}
		Satiety.Flew(munin, HungerOf(order));
		Trust.Ordered(munin);
		GameObject go = Shoulder.ModelOf(p, munin);
		ShoulderPin shoulderPin = ((go != null) ? go.GetComponent<ShoulderPin>() : null);
		// Time left on the figure the model is playing; it is added to the duration so the order's
		// own time starts after the figure.
		float figureLeft = ((shoulderPin != null) ? shoulderPin.FigureLeft : 0f);
		if (order == Chase && !munin)
		{
			_chaseFor = UnityEngine.Random.Range(ChaseMin, ChaseMax);
		}
		float reach = 0f;
		// Stores the reach in the raven's ZDO for ScoutReach and saves the flat facing. If the
		// player looks almost straight up or down, the projection is near zero and world forward
		// is used instead.
		if (order == Scout)
		{
			reach = Strike.RangeOf(RavenSeat.On(p, munin));
			ZDO zdo = NetFlag.Zdo(p, true);
			if (zdo != null)
			{
				zdo.Set(munin ? DistM : DistH, reach);
			}
			Vector3 flat = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up);
			ScoutDir[munin ? 1 : 0] = ((flat.sqrMagnitude > 0.0001f) ? flat.normalized : Vector3.forward);
		}
		// Must be read before Set overwrites the Chase code. When this raven leaves a chase,
		// NoTagAlone then sends the other raven home if it would be chasing alone.
		bool leftTag = order != Chase && Of(p, munin) == Chase;
		// Staged before Set; when it succeeds, the body gesture below is skipped.
		bool armStaged = ArmPerch.Stage(p, munin);
		Set(p, munin, order);
		if (leftTag)
		{
			NoTagAlone(p, munin);
		}
		Outing.LastAt = Time.time;
		// Duration is figure time plus the order's length. Follow with no figure running gives 300
		// s; Scout with reach 95 gives 8 + 13.6 ≈ 21.6 s; tricks ask TrickPlan.
		Until[munin ? 1 : 0] = Time.time + figureLeft + ((order == Follow || order == Circle) ? LastSeconds : ((order == Fetch) ? RavenFetch.Seconds(p, munin) : ((order == Chase) ? _chaseFor : ((order != Scout) ? TrickPlan.Seconds(order) : (8f + reach / ScoutPace)))));
		Span[munin ? 1 : 0] = Until[munin ? 1 : 0] - Time.time;
		float wait = WaitOf(order);
		if (wait > 0f)
		{
			ReadyAt[Slot(munin, order)] = Time.time + wait;
		}
		Say(p, munin, Plugin.RavenName(munin) + ": " + Names[order]);
		if (!armStaged)
		{
			BodyClips.Gesture(p, munin, (order == Circle) ? "order_circle_" : ((order == Follow) ? "order_follow_" : "order_send_"));
		}
		// Chase, Fetch and Beast get no order line here.
		if (order != Chase && order != Fetch && order != Beast)
		{
			Voice(p, munin, order);
		}
		return true;
	}

	/// <summary>
	/// Replaces the length Give computed with an exact number of seconds, which drops the figure
	/// time.
	/// </summary>
	internal static bool GiveFor(Player p, bool munin, int order, float seconds)
	{
		if (!Give(p, munin, order))
		{
			return false;
		}
		Until[munin ? 1 : 0] = Time.time + seconds;
		Span[munin ? 1 : 0] = seconds;
		return true;
	}

	/// <summary>
	/// Sends the other raven home quietly when it is still on Chase and JointPlay reports no shared
	/// game.
	/// </summary>
	private static void NoTagAlone(Player p, bool munin)
	{
		if (!JointPlay.InGame(p, munin) && Of(p, !munin) == Chase)
		{
			Return(p, !munin, speak: false);
		}
	}

	/// <summary>
	/// Labels each raven's refusal and joins them with a semicolon only when both are blocked; null
	/// when neither is.
	/// </summary>
	internal static string WhyBoth(Player p, int order)
	{
		string huginWhy = Why(p, munin: false, order);
		string muninWhy = Why(p, munin: true, order);
		if (huginWhy == null && muninWhy == null)
		{
			return null;
		}
		return ((huginWhy != null) ? Lang.F("Хугін: {0}", huginWhy) : "") + ((huginWhy != null && muninWhy != null) ? "; " : "") + ((muninWhy != null) ? Lang.F("Мунін: {0}", muninWhy) : "");
	}

	/// <summary>
	/// If either raven is blocked, neither gets the order, and the message uses the icon of the
	/// raven where Why returned null. The first raven is ordered before the second. If the second
	/// Give fails, the first is recalled quietly and false is returned.
	/// </summary>
	internal static bool GiveBoth(Player p, int order)
	{
		string text = WhyBoth(p, order);
		if (text != null)
		{
			Say(p, Why(p, munin: false, order) == null, Names[order] + " — " + text);
			return false;
		}
		bool huginGiven = Give(p, munin: false, order);
		bool bothGiven = huginGiven && Give(p, munin: true, order);
		if (huginGiven && !bothGiven)
		{
			Return(p, munin: false, speak: false);
			return false;
		}
		if (!huginGiven)
		{
			return false;
		}
		// The extra voice line goes to a random raven; Speak's gap suppresses it for a raven that
		// just spoke inside Give.
		Voice(p, UnityEngine.Random.value < 0.5f, order);
		return true;
	}

	/// <summary>
	/// Starts a shared chase for the local player only. Both ravens must be idle, ready, fed and
	/// owned. It sets Chase directly, with no power cost or cooldown. The second raven's end is
	/// offset by 0 to 2 s.
	/// </summary>
	internal static bool Play(Player p)
	{
		if (p == null || !object.ReferenceEquals(p, Player.m_localPlayer) || Of(p, munin: false) != 0 || Of(p, munin: true) != 0 || !Outing.CanGo(p))
		{
			return false;
		}
		if (!Outing.ReadyRaven(p, munin: false) || !Outing.ReadyRaven(p, munin: true))
		{
			return false;
		}
		for (int i = 0; i < 2; i++)
		{
			bool munin = i == 1;
			ItemDrop.ItemData itemData = RavenSeat.On(p, munin);
			if (itemData == null || Hungry(itemData) || Trust.Stranger(itemData, p))
			{
				return false;
			}
		}
		float length = UnityEngine.Random.Range(PlayMin, PlayMax);
		for (int j = 0; j < 2; j++)
		{
			bool munin = j == 1;
			Satiety.Flew(munin, PlayHunger);
			Set(p, munin, Chase);
			Until[j] = Time.time + length + (munin ? UnityEngine.Random.Range(0f, 2f) : 0f);
			Span[j] = Until[j] - Time.time;
		}
		_play = true;
		Outing.LastAt = Time.time;
		if (Director.May(Director.Voice.Shoulder))
		{
			Speak(p, UnityEngine.Random.value < 0.5f, "order_chase", null, 1f);
			Director.Spoke(Director.Voice.Shoulder, 4f);
		}
		return true;
	}

	/// <summary>
	/// With 40% chance the other raven says the got line; otherwise the catcher says the caught
	/// line.
	/// </summary>
	internal static void ChaseCaught(Player p, bool catcherMunin)
	{
		if (p == null || !object.ReferenceEquals(p, Player.m_localPlayer) || Time.time - _chaseSaidAt < ChaseTalkGap || UnityEngine.Random.value >= ChaseTalk)
		{
			return;
		}
		_chaseSaidAt = Time.time;
		bool otherSpeaks = UnityEngine.Random.value < 0.4f;
		Speak(p, munin: otherSpeaks ? (!catcherMunin) : catcherMunin, otherSpeaks ? "chase_got" : "chase_caught", null, 1f);
	}

	/// <summary>
	/// Sets the order and timers with no readiness, cost or cooldown checks; StartBeast below does
	/// the same for Beast.
	/// </summary>
	internal static void StartShip(Player p, bool munin, float seconds)
	{
		if (!(p == null))
		{
			Set(p, munin, Ship);
			Until[munin ? 1 : 0] = Time.time + seconds;
			Span[munin ? 1 : 0] = seconds;
			Outing.LastAt = Time.time;
		}
	}

	internal static void StartBeast(Player p, bool munin, float seconds)
	{
		if (!(p == null))
		{
			Set(p, munin, Beast);
			Until[munin ? 1 : 0] = Time.time + seconds;
			Span[munin ? 1 : 0] = seconds;
			Outing.LastAt = Time.time;
		}
	}

	internal static void FlyWith(Player p, bool munin, float seconds)
	{
		FlyWith(p, munin, seconds, Follow);
	}

	/// <summary>
	/// A refusal is only written to the animation log through FlyNote; the player sees no message.
	/// </summary>
	internal static void FlyWith(Player p, bool munin, float seconds, int order)
	{
		if (p == null)
		{
			return;
		}
		string arg = (munin ? Lang.T("Мунін") : Lang.T("Хугін"));
		ItemDrop.ItemData itemData = RavenSeat.On(p, munin);
		if (itemData == null || !Trust.Active(itemData) || Trust.Away(itemData))
		{
			FlyNote(munin, Lang.F("{0} не летить за спину: {1}", arg, (itemData == null) ? Lang.T("не на плечі") : (Trust.Active(itemData) ? Trust.AwayWord(munin, itemData) : Lang.T("спить"))));
			return;
		}
		GameObject gameObject = Shoulder.ModelOf(p, munin);
		ShoulderPin shoulderPin = ((!(gameObject != null)) ? null : gameObject.GetComponent<ShoulderPin>());
		if (shoulderPin == null || !shoulderPin.enabled || (int)AnimDirector.Of(gameObject) > 5)
		{
			FlyNote(munin, Lang.F("{0} не летить за спину: {1}", arg, (shoulderPin == null) ? Lang.T("нема моделі") : (shoulderPin.enabled ? Lang.F("зайнятий ({0})", AnimDirector.Of(gameObject)) : Lang.T("зайнятий"))));
			return;
		}
		FlyNote(munin, Lang.F("{0} летить за спину", arg));
		Set(p, munin, order);
		Until[munin ? 1 : 0] = Time.time + seconds;
		Span[munin ? 1 : 0] = seconds;
		Outing.LastAt = Time.time;
	}

	internal static void FlyWithEnd(Player p, bool munin)
	{
		FlyWithEnd(p, munin, Follow);
	}

	/// <summary>
	/// Clears only if the raven is still on that order, so a different order given meanwhile
	/// survives.
	/// </summary>
	internal static void FlyWithEnd(Player p, bool munin, int order)
	{
		if (!(p == null) && Of(p, munin) == order)
		{
			Set(p, munin, 0);
			Until[munin ? 1 : 0] = 0f;
		}
	}

	private static void FlyNote(bool munin, string text)
	{
		int slot = (munin ? 1 : 0);
		if (!(_flyNote[slot] == text))
		{
			_flyNote[slot] = text;
			PAnimLog.Event(text);
		}
	}

	internal static void Return(Player p, bool munin)
	{
		Return(p, munin, speak: true);
	}

	internal static void ReturnQuiet(Player p, bool munin)
	{
		Return(p, munin, speak: false);
	}

	/// <summary>
	/// Ends any running order with a message; the return line is spoken only when an order was
	/// actually running.
	/// </summary>
	private static void Return(Player p, bool munin, bool speak)
	{
		if (p == null)
		{
			return;
		}
		int order = Of(p, munin);
		if (order != 0)
		{
			Set(p, munin, 0);
			Until[munin ? 1 : 0] = 0f;
			Ended(p, munin, order, Lang.T("— повертаюсь на плече"));
			if (speak)
			{
				Speak(p, munin, "order_return", null, 1f);
			}
		}
	}

	/// <summary>
	/// Handles the ravens in random order. Only the first one that had an order speaks: if the
	/// first was idle, spoke stays false and the second may speak.
	/// </summary>
	internal static void ReturnBoth(Player p)
	{
		bool huginFirst = UnityEngine.Random.value < 0.5f;
		bool spoke = false;
		bool[] order = new bool[2] { huginFirst, !huginFirst };
		foreach (bool munin in order)
		{
			bool hadOrder = Of(p, munin) != 0;
			Return(p, munin, !spoke);
			spoke = spoke || hadOrder;
		}
	}

	/// <summary>
	/// Clears the order. Tricks end silently; other orders report the reason, and leaving Chase may
	/// recall the partner.
	/// </summary>
	internal static void GiveWay(Player p, bool munin, string what)
	{
		int order = Of(p, munin);
		if (order != 0)
		{
			Set(p, munin, 0);
			Until[munin ? 1 : 0] = 0f;
			if (!IsTrick(order))
			{
				Ended(p, munin, order, Lang.F("перервано — {0}", what));
			}
			if (order == Chase)
			{
				NoTagAlone(p, munin);
			}
		}
	}

	/// <summary>
	/// Acts only on the local player's model. It clears the flag even when no order was set, and
	/// reports only non-trick orders.
	/// </summary>
	internal static void Interrupted(GameObject model, RavenAct by)
	{
		ShoulderPin shoulderPin = ((model != null) ? model.GetComponent<ShoulderPin>() : null);
		if (!(shoulderPin == null) && object.ReferenceEquals(shoulderPin.Player, Player.m_localPlayer))
		{
			int order = Of(shoulderPin.Player, shoulderPin.Munin);
			Set(shoulderPin.Player, shoulderPin.Munin, 0);
			Until[shoulderPin.Munin ? 1 : 0] = 0f;
			if (order != 0 && !IsTrick(order))
			{
				if (order == Chase)
				{
					NoTagAlone(shoulderPin.Player, shoulderPin.Munin);
				}
				Ended(shoulderPin.Player, shoulderPin.Munin, order, Lang.F("перервано — {0}", (by == RavenAct.Strike) ? Lang.T("лечу в атаку") : ((by == RavenAct.FlyOff) ? Lang.T("відлітаю") : ((by != RavenAct.Dome) ? by.ToString() : Lang.T("кружляю над куполом")))));
			}
		}
	}

	/// <summary>
	/// The code range check keeps the Names index valid.
	/// </summary>
	private static void Ended(Player p, bool munin, int o, string how)
	{
		if (!(p == null) && o > 0 && o < Count)
		{
			Say(p, munin, Plugin.RavenName(munin) + ": «" + Names[o] + "» " + how);
		}
	}

	/// <summary>
	/// Picks the first cancel reason in order: dead, indoors, jumped, swimming, sleeping. Each slot
	/// keeps its order while there is no reason, the time has not run out and, for Ship, the player
	/// is still aboard. Otherwise the order is cleared and ended per its kind.
	/// </summary>
	internal static void Tick()
	{
		// Runs before the player null check, so pins expire even without a local player.
		if (Time.time >= _pinsUntil && Pins.Count > 0)
		{
			ClearPins();
		}
		Player player = Player.m_localPlayer;
		RavenFetch.Tick(player);
		if (player == null)
		{
			return;
		}
		string text = null;
		if (player.IsDead())
		{
			text = Lang.T("ти загину{в|ла}");
		}
		else if (Outing.Indoors())
		{
			text = Lang.T("ти зайш{ов|ла} під дах");
		}
		else if (Senses.Jumped)
		{
			text = Lang.T("ти раптом далеко");
		}
		else if (Senses.Swimming)
		{
			text = Lang.T("ти плаваєш");
		}
		else if (Senses.Sleeping)
		{
			text = Lang.T("ти спиш");
		}
		bool offShip = !Senses.OnShip;
		bool tagEnded = false;
		for (int i = 0; i < 2; i++)
		{
			bool munin = i == 1;
			int order = Of(player, munin);
			if (order == 0)
			{
				continue;
			}
			if (text == null && Time.time < Until[i] && (order != Ship || !offShip))
			{
				continue;
			}
			Set(player, munin, 0);
			if (text != null)
			{
				if (AnimDirector.LogOn && Plugin.Instance != null)
				{
					Plugin.Instance.Log("Raven anim: " + (munin ? "Munin" : "Hugin") + " order called off: " + text);
				}
				// A dead player gets only the log line, not the cancel message.
				if (!player.IsDead())
				{
					Ended(player, munin, order, Lang.F("скасовано — {0}", text));
				}
			}
			else if (order == Scout)
			{
				Report(player, munin);
			}
			else if (order == Fetch)
			{
				RavenFetch.Missed(munin);
				Ended(player, munin, order, Lang.T("— не дістав, повертаюсь"));
			}
			else if (order == Chase)
			{
				// tagEnded keeps a single chase-end message when both ravens finish in the same
				// tick.
				if (!tagEnded && !_play)
				{
					Say(player, munin, Lang.F("{0} — повертаємось на плечі", Names[order]));
				}
				tagEnded = true;
			}
			else if (order == Follow || order == Circle)
			{
				Ended(player, munin, order, Lang.T("— повертаюсь на плече"));
				Speak(player, munin, "order_end", null, 0.6f);
			}
		}
	}

	/// <summary>
	/// Reads the reach Give stored, falling back to Strike.Range when there is no ZDO or no value.
	/// </summary>
	internal static float ScoutReach(Player p, bool munin)
	{
		ZDO zdo = NetFlag.Zdo(p, false);
		if (zdo == null)
		{
			return Strike.Range;
		}
		return zdo.GetFloat(munin ? DistM : DistH, Strike.Range);
	}

	internal static void Fetched(Player p, bool munin)
	{
		if (!(p == null) && object.ReferenceEquals(p, Player.m_localPlayer) && Of(p, munin) == Fetch)
		{
			Set(p, munin, 0);
			Until[munin ? 1 : 0] = 0f;
		}
	}

	/// <summary>
	/// Ends the scout early and reports at this moment, from the player's current position.
	/// </summary>
	internal static void ScoutTurned(Player p, bool munin)
	{
		if (p == null || !object.ReferenceEquals(p, Player.m_localPlayer) || Of(p, munin) != Scout)
		{
			return;
		}
		Set(p, munin, 0);
		Until[munin ? 1 : 0] = 0f;
		Report(p, munin);
	}

	/// <summary>
	/// Counts living, untamed enemies within range whose direction has a dot product of at least
	/// 0.3 with the heading (about 72.5° either side). Each gets a map pin. The named foe is the
	/// first one found, replaced by any boss.
	/// </summary>
	private static void Report(Player p, bool munin)
	{
		ClearPins();
		Vector3 position = p.transform.position;
		Vector3 heading = ScoutDir[munin ? 1 : 0];
		if (heading == Vector3.zero)
		{
			heading = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
		}
		int foes = 0;
		string named = null;
		bool boss = false;
		float range = ScoutRange * Norov.ScoutMul(RavenSeat.On(p, munin));
		foreach (Character allCharacter in Character.GetAllCharacters())
		{
			if (!(allCharacter == null) && !allCharacter.IsPlayer() && !allCharacter.IsDead() && !allCharacter.IsTamed() && BaseAI.IsEnemy(p, allCharacter))
			{
				// Distance and angle are measured from the player's current position, not the
				// raven's.
				Vector3 toFoe = allCharacter.transform.position - position;
				if (!(toFoe.sqrMagnitude > range * range) && !(Vector3.Dot(toFoe.normalized, heading) < 0.3f))
				{
					string name = ((Localization.instance != null) ? Lang.Game(allCharacter.m_name) : allCharacter.m_name);
					if (allCharacter.IsBoss())
					{
						name = "‼ " + name;
						boss = true;
					}
					if (named == null || allCharacter.IsBoss())
					{
						named = name;
					}
					foes++;
					if (Minimap.instance != null)
					{
						Minimap.PinData pinData = Minimap.instance.AddPin(allCharacter.transform.position, (Minimap.PinType)7, name, false, false);
						RavenSkills.Icon(pinData, RavenSkills.Trophy(allCharacter));
						if (allCharacter.IsBoss())
						{
							pinData.m_animate = true;
						}
						Pins.Add(pinData);
					}
				}
			}
		}
		// PinDungeons adds its pins to the same list, so ClearPins removes them too; it returns
		// null when no entrance was found.
		string entrance = RavenSkills.PinDungeons(position, range, heading, Pins);
		_pinsUntil = Time.time + ScoutMarkSeconds;
		// Names the lead foe and adds "and N more" when there are several; the map-time note
		// appears only when something was pinned.
		Say(p, munin, Plugin.RavenName(munin) + ": " + ((foes == 0) ? Lang.T("попереду чисто") : Lang.F("попереду {0}{1}", (foes == 1) ? named : Lang.F("{0} і ще {1}", named, foes - 1), boss ? Lang.T(". Обережно!") : "")) + ((entrance != null) ? Lang.F("{0}вхід під землю: {1}", (foes == 0) ? Lang.T(", але ") : "; ", entrance) : "") + ((foes > 0 || entrance != null) ? Lang.F(" (на карті {0} с)", Mathf.RoundToInt(ScoutMarkSeconds)) : "."));
	}

	/// <summary>
	/// Empties the list even when there is no minimap, so stale pin references are never kept.
	/// </summary>
	private static void ClearPins()
	{
		if (Minimap.instance != null)
		{
			foreach (Minimap.PinData pin in Pins)
			{
				if (pin != null)
				{
					Minimap.instance.RemovePin(pin);
				}
			}
		}
		Pins.Clear();
	}
}
