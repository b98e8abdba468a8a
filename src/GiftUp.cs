/*
 * Stores golden-rune levels per ability in a raven item's custom data under one key, as
 * comma-joined "id:level" pairs, and reads them back through Of or the cached LevelIn. Level
 * combines the worn ravens' levels for an ability, and Power, CostMul and CooldownMul index the
 * per-level tables with that result. CanInvest runs the checks in order and returns the first
 * failing reason. Invest repeats those checks, raises one level, writes the item back, spends gold
 * and saves a backup. The remaining methods build tooltip text from the tables and the Twists and
 * Facets descriptions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

// Золота руна: до трьох рівнів на дар, до п'яти рун на одного ворона.
static partial class GiftUp
{
	/// <summary>
	/// Every stored level lives under this custom-data key, so changing it makes runes already on
	/// items unreadable.
	/// </summary>
	internal const string Key = "RavenWatch_gold";

	// Усі руни одного ворона разом.
	internal const int MaxPerRaven = 5;
	/// <summary>
	/// Parsed levels are clamped to 0..MaxLevel and used as indices into the tables below, so each
	/// table needs MaxLevel + 1 entries.
	/// </summary>
	internal const int MaxLevel = 3;

	// Рівні 0..3: сила, вартість, перезарядка.
	internal static float[] PowerByLevel = { 1f, 1.25f, 1.25f, 1.25f };
	/// <summary>
	/// The text takes the level-II discount from CostByLevel[2] only: (1 - 0.9) * 100 = 10%. The
	/// cooldown table is never read for text, so the text matches both only while the two tables
	/// agree.
	/// </summary>
	internal static float[] CostByLevel = { 1f, 1f, 0.9f, 0.9f };
	internal static float[] CooldownByLevel = { 1f, 1f, 0.9f, 0.9f };

	// Дари, які покращуються рунами.
	internal static readonly HashSet<string> Upgradable = new()
	{
		"scout", "light",
		"leap",
		"shadow", "dome", "hstrike", "hdecoy", "hflight", "lightstep", "lastchance",
		"mstrike",
		"anger", "bloodfury", "scream", "fury",
		"wings",
		"heal", "ward",
		"mberserk", "mtame",
		"pwhirl", "pclear", "pload",
	};

	// Побічна дія з II рівня.
	internal static readonly Dictionary<string, string> Twists = new()
	{
		{ "scout", Lang.K("Хугін розвідує на пів радіуса попереду, туди, куди ти дивишся") },
		{ "light", Lang.K("погаснувши, світляк спалахує: вороги поруч сліпнуть на 3 с") },
		{ "leap", Lang.K("у повітрі ще раз стрибок — другий помах крил, і змінюєш напрям") },
		{ "shadow", Lang.K("тінь накриває й найближчого друга поруч") },
		{ "dome", Lang.K("ворогів, що опинились під куполом, викидає за край") },
		{ "hstrike", Lang.K("часом Хугін вихоплює в ураженого ворога одну річ з його здобичі") },
		{ "hdecoy", Lang.K("Хугін веде обдуреного туди, куди ти дивився: у воду, зі скелі, під стріли") },
		{ "hflight", Lang.K("у польоті можна стріляти з лука, арбалета й посохів") },
		{ "lightstep", Lang.K("друге дихання: коли витривалість скінчиться, Хугін раз повертає половину") },
		{ "lastchance", Lang.K("той, хто мало тебе не вбив, 10 с б'є тебе вдвічі слабше") },
		{ "mstrike", Lang.K("з того, кого вбив удар Муніна, він часом вириває ще один трофей") },
		{ "anger", Lang.K("злість передається друзям поруч") },
		{ "bloodfury", Lang.K("у люті тебе ніщо не хитає") },
		{ "scream", Lang.K("через 2 с крик лунає вдруге з того самого місця") },
		{ "fury", Lang.K("ритм: кожен третій удар поспіль, поки тебе не вдарили, на 50% сильніший") },
		{ "wings", Lang.K("слід вітру: друзі поруч біжать із половиною твого прискорення") },
		{ "heal", Lang.K("змиває отруту, горіння, мороз і мокрість") },
		{ "ward", Lang.K("удар упритул, що взяла заслона, наполовину вертається нападникові") },
		{ "mberserk", Lang.K("звір на бігу збиває з ніг дрібних ворогів на шляху") },
		{ "mtame", Lang.K("тварина, приручена з Муніном, отримує на п'яту частину менше шкоди") },
		{ "pwhirl", Lang.K("вихор потроху затягує ворогів до тебе") },
		{ "pclear", Lang.K("під ясним небом рослини ростуть у півтора раза швидше") },
		{ "pload", Lang.K("ворони самі підбирають речі, що лежать довкола") },
	};

	// Додаткова дія з III рівня.
	internal static readonly Dictionary<string, string> Facets = new()
	{
		{ "scout", Lang.K("позначає ще скрині, ворогів із зірками — з їхніми зірками, а над позначеними 10 с горять руни") },
		{ "light", Lang.K("нежить поруч тікає від світла, а ворогів у твоєму світлі ти б'єш на 10% сильніше") },
		{ "leap", Lang.K("затисни стрибок у падінні — і ширяєш, а в ширянні відновлюється витривалість") },
		{ "shadow", Lang.K("удар із тіні ще вдвічі сильніший, а дар, натиснутий у тіні, — крок тінню: двічі за тінь переносить на 15 м туди, куди дивишся") },
		{ "dome", Lang.K("під куполом лікує тебе: 2% здоров'я за секунду, а наприкінці купол вибухає рунами й валить тих, хто кружляв біля краю") },
		{ "hstrike", Lang.K("засліплення вдвічі довше, і удар його не знімає") },
		{ "hdecoy", Lang.K("обдурений б'є сусідніх ворогів, а наприкінці Хугін дзьобає його в очі — 5 с сліпоти") },
		{ "hflight", Lang.K("на 15% швидше й швидший розгін, а затиснувши «присісти» високо в польоті, падаєш у піке: земля б'є ворогів довкола й оглушує їх на 5 с, і що вище ти був, то сильніше") },
		{ "lightstep", Lang.K("ще й біг витрачає на 15% менше витривалості") },
		{ "lastchance", Lang.K("лишає не 1, а 25% здоров'я") },
		{ "mstrike", Lang.K("кровотеча вдвічі сильніша") },
		{ "anger", Lang.K("злість триває вдвічі довше, а кожен удар, що ти отримав у злості, Мунін повертає кривдникові — у півтора раза сильніше") },
		{ "bloodfury", Lang.K("кожен твій удар у люті лікує на 2% здоров'я, а той, хто вкинув тебе в лють, стікає кров'ю") },
		{ "scream", Lang.K("ще й відкидає ворогів, а ті, хто почув крик, 10 с не можуть блокувати") },
		{ "fury", Lang.K("ще й біжиш на 15% швидше, а кожне вбивство продовжує лють на 3 с (до 15 с)") },
		{ "wings", Lang.K("ще й пливеш на 30% швидше, а корабель із тобою на борту йде під вітрилом на 20% швидше") },
		{ "heal", Lang.K("лікує й гравців поруч (до 10 м), а коли здоров'я вже повне — відновлює витривалість") },
		{ "ward", Lang.K("стріли й закляття, що влучили в заслону, б'ють у стрільця, а коли заслона розбивається, її руни летять уперед і б'ють ворогів удвічі сильніше за удар Муніна (зникла сама — вполовину слабше)") },
		{ "mberserk", Lang.K("без втоми після звіра, а рик при перевтіленні розганяє слабких ворогів") },
		{ "mtame", Lang.K("поки Мунін сидить, звір ситий — годувати не треба") },
		{ "pwhirl", Lang.K("удари холодять — вороги довкола сповільнені") },
		{ "pclear", Lang.K("ясно ще й у радіусі вдвічі ширшому, а вночі світить ясний місяць") },
		{ "pload", Lang.K("ще й без перевантаження, а падіння м'якше: −75% шкоди") },
	};

	/// <summary>
	/// The cache is keyed by the raw stored string, so items with identical strings share one map.
	/// LevelIn only reads these maps. It empties the whole cache once it holds more than 64
	/// entries.
	/// </summary>
	static readonly Dictionary<string, Dictionary<string, int>> Parsed = new();

	/// <summary>
	/// Returns a fresh map on every call, which Invest may freely modify. A null item, null data, a
	/// missing key or an empty string gives an empty map. Each part is split at its first colon,
	/// and parts with no colon or an empty id are skipped. The level is clamped and kept only if
	/// positive, and a repeated id keeps its last value. For example, "scout:2,leap:9,x" gives
	/// scout 2 and leap 3.
	/// </summary>
	internal static Dictionary<string, int> Of(ItemDrop.ItemData item)
	{
		Dictionary<string, int> map = new();
		string raw;
		if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw))
		{
			return map;
		}
		foreach (string part in raw.Split(','))
		{
			int c = part.IndexOf(':');
			if (c <= 0) continue;
			int lv = Mathf.Clamp(Errands.I(part.Substring(c + 1), 0), 0, MaxLevel);
			if (lv > 0) map[part.Substring(0, c)] = lv;
		}
		return map;
	}

	/// <summary>
	/// An empty map removes the key instead of storing an empty string, so Of and LevelIn then see
	/// the item as having no runes. item.m_customData must be non-null here.
	/// </summary>
	static void Save(ItemDrop.ItemData item, Dictionary<string, int> map)
	{
		System.Text.StringBuilder sb = new();
		foreach (KeyValuePair<string, int> e in map)
		{
			if (sb.Length > 0) sb.Append(',');
			sb.Append(e.Key).Append(':').Append(e.Value);
		}
		if (sb.Length == 0) item.m_customData.Remove(Key); else item.m_customData[Key] = sb.ToString();
	}

	/// <summary>
	/// Sums levels, not abilities: scout at 2 and leap at 1 count as 3 toward MaxPerRaven.
	/// </summary>
	internal static int Used(ItemDrop.ItemData item)
	{
		int n = 0; foreach (int lv in Of(item).Values) n += lv;
		return n;
	}

	// Рівень однієї руни однієї речі, з кешем розібраних рядків.
	internal static int LevelIn(ItemDrop.ItemData item, string id)
	{
		// Mirrors the early exits of Of, then parses on a cache miss, so repeated lookups on an
		// unchanged item skip the split.
		string raw;
		if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw)) return 0;
		if (!Parsed.TryGetValue(raw, out Dictionary<string, int> map)) { if (Parsed.Count > 64) Parsed.Clear(); map = Of(item); Parsed[raw] = map; }
		return map.TryGetValue(id, out int lv) ? lv : 0;
	}

	// Рівень дару: у парного — сума обох воронів, не вище найвищого рівня.
	internal static int Level(string id)
	{
		// For a paired ability, the levels on both worn ravens are added and capped, so 2 on Hugin
		// plus 2 on Munin gives 3. Otherwise only the raven matching a.Munin is read, and an
		// unknown id gives 0.
		RavenAbility a = RavenAbilities.Find(id);
		return a != null && a.Pair ? Mathf.Min(MaxLevel, LevelIn(Trust.Worn(false), id) + LevelIn(Trust.Worn(true), id)) : a == null ? 0 : LevelIn(Trust.Worn(a.Munin), id);
	}

	/// <summary>
	/// The table value is scaled by RuneStars.NightMul of the raven matching a.Munin, which is one
	/// raven even for a paired ability. An unknown id uses a factor of 1. PowerOf uses one item's
	/// own level instead of the combined Level.
	/// </summary>
	internal static float Power(string id) { RavenAbility a = RavenAbilities.Find(id); return PowerByLevel[Mathf.Clamp(Level(id), 0, MaxLevel)] * (a != null ? RuneStars.NightMul(Trust.Worn(a.Munin)) : 1f); }
	internal static float PowerOf(ItemDrop.ItemData item, string id) { return PowerByLevel[Mathf.Clamp(LevelIn(item, id), 0, MaxLevel)] * RuneStars.NightMul(item); }
	/// <summary>
	/// Unlike Power, the cost and cooldown multipliers get no night factor.
	/// </summary>
	internal static float CostMul(string id) { return CostByLevel[Mathf.Clamp(Level(id), 0, MaxLevel)]; }
	internal static float CooldownMul(string id) { return CooldownByLevel[Mathf.Clamp(Level(id), 0, MaxLevel)]; }

	// Причина, чому вкласти руну не можна, або null.
	internal static string CanInvest(Player p, bool munin, string id)
	{
		// The order matters because only the first failing reason is shown to the player.
		if (p == null) return Lang.T("Нема гравця.");
		if (RuneBook.Of(p).Gold <= 0) return Lang.T("Золотої руни нема.");
		ItemDrop.ItemData held = Trust.Worn(munin);
		if (held == null) return Lang.F("{0} не на плечі.", Plugin.RavenName(munin));
		if (Trust.Stranger(held, p)) return Lang.F("{0} не твій.", Plugin.RavenName(munin));
		string onShoulder = Shoulder.NotOnShoulder(p, munin);
		if (onShoulder != null) return onShoulder;
		RavenAbility a = RavenAbilities.Find(id);
		// A paired ability can take runes on either raven, while any other ability takes them only
		// on the raven it belongs to.
		if (a == null || (a.Munin != munin && !a.Pair) || !Upgradable.Contains(id)) return Lang.T("Цей дар не покращується рунами.");
		if (!RavenAbilities.Unlocked(a)) return Lang.T("Цей дар ще не відкритий.");
		// Парний дар покращується спільним рівнем
		if (LevelIn(held, id) >= MaxLevel || a.Pair && Level(id) >= MaxLevel) return Lang.T("Дар уже на найвищому рівні.");
		if (Used(held) >= MaxPerRaven) return Lang.F("У {0} уже {1} золотих рун — більше не вміщає.", munin ? Lang.T("Муніна") : Lang.T("Хугіна"), MaxPerRaven);
		return null;
	}

	// Повертає причину, якщо вкласти не можна, або null, якщо вкладено.
	internal static string Invest(Player p, bool munin, string id)
	{
		// Invest re-runs every check and then re-reads the worn raven, so it never writes to an
		// item that failed them.
		string why = CanInvest(p, munin, id);
		if (why != null) return why;
		ItemDrop.ItemData held = Trust.Worn(munin);
		Dictionary<string, int> map = Of(held);
		int old;
		map.TryGetValue(id, out old);
		// When the id is absent, TryGetValue leaves old at 0, so the first rune gives level 1.
		map[id] = old + 1;
		Save(held, map);
		// The level is written to the item before gold is spent, and the backup is taken after
		// both steps, so it already holds the new level.
		RuneBook.SpendGold(p);
		Backup.Save(p, held);
		Errands.Log($"golden rune into {id} of {(munin ? "Munin" : "Hugin")}: level {old + 1}");
		RavenFx.Play("sfx_raven_kaw", p.transform.position, Quaternion.identity);
		return null;
	}

	internal static string Roman(int lv)
	{
		// Any level above 2 gives "III", and zero or below gives an empty string.
		return lv <= 0 ? "" : lv == 2 ? "II" : lv == 1 ? "I" : "III";
	}

	internal static string LevelsText(string id)
	{
		string facet;
		Facets.TryGetValue(id, out facet);
		// Produces exactly three lines joined by '\n', one per level, which the overload below
		// relies on when it splits. Abilities without a facet get a generic line for level III.
		return Lang.F("I — сильніший: {0} +{1}%\nII — дешевший і швидше готовий: −{2}% сили й перезарядки\nIII — {3}", Lang.T(MainThing(id)), Mathf.RoundToInt((PowerByLevel[1] - 1f) * 100f),
			Mathf.RoundToInt((1f - CostByLevel[2]) * 100f), facet != null ? Lang.T(facet) : Lang.T("своя грань"));
	}
	// Рівні по порядку: поточний — виділений, попередні — золоті, наступні — сірі
	internal static string LevelsText(string id, int lv)
	{
		// Line i describes level i + 1. The current level is highlighted with a marker, lower
		// levels are tinted gold and higher ones grey, so lv 0 greys every line.
		string[] levels = LevelsText(id).Split('\n');
		System.Text.StringBuilder sb = new();
		for (int i = 0; i < levels.Length; i++)
		{
			if (i > 0) sb.Append('\n');
			int I = i + 1;
			if (I == lv) sb.Append("<color=#F2CF6E><b>▸ ").Append(levels[i]).Append("</b></color>");
			else if (I < lv) sb.Append("<color=#D8B45A>").Append(levels[i]).Append("</color>");
			else sb.Append("<color=#8C8270>").Append(levels[i]).Append("</color>");
		}
		return sb.ToString();
	}
	// Стислий опис рівня одним рядком
	internal static string ShortText(string id, int lv)
	{
		// Level 1 lists the power bonus plus any Also text. Level 2 adds the twist and the cost
		// and cooldown discount, and level 3 adds the facet. Also receives at most 2, so level III
		// shows the shadow multiplier of level II.
		if (lv <= 0) return null;
		List<string> parts = new() { Lang.F("{0} +{1}%", Lang.T(MainThing(id)), Mathf.RoundToInt((PowerByLevel[1] - 1f) * 100)) };
		string also = Also(id, Mathf.Min(lv, 2));
		if (also != null) parts.Add(also);
		string tw;
		if (lv >= 2 && Twists.TryGetValue(id, out tw)) parts.Add(Lang.T(tw));
		if (lv >= 2) parts.Add(Lang.F("−{0}% сили й перезарядки", Mathf.RoundToInt((1f - CostByLevel[2]) * 100)));
		string cl;
		if (lv >= 3 && Facets.TryGetValue(id, out cl)) parts.Add(Lang.T(cl));
		return string.Join(", ", parts.ToArray());
	}

	internal static string Also(string id, int lv)
	{
		// Only shadow has an extra part, and its multiplier is printed with at most one decimal
		// place.
		return id == "shadow" && lv > 0 ? Lang.F("удар із тіні ×{0}", Shadow.StrikeAt(lv).ToString("0.#")) : null;
	}

	// Те, що посилює рівень руни
	internal static string MainThing(string id)
	{
		// Returns untranslated keys through Lang.K, and callers translate them with Lang.T. Any id
		// not listed falls back to duration.
		switch (id)
		{
			case "scout": return Lang.K("радіус розвідки");
			case "hstrike":
			case "mstrike":
			case "pwhirl": return Lang.K("шкода удару");
			case "pload": return Lang.K("вага, яку беруть ворони");
			case "scream": return Lang.K("радіус крику");
			case "heal": return Lang.K("швидкість лікування");
			case "mtame": return Lang.K("швидкість приручення");
			case "lastchance": return Lang.K("час без шкоди");
			case "anger":
			case "lightstep": return Lang.K("сила ефекту");
			default: return Lang.K("тривалість");
		}
	}

}
