/*
 * Builds a compact fact string about the local player from both worn ravens' memories and the
 * profile's enemy kill count, and publishes it to nearby players through NearCast at most once per
 * 30 seconds. The string holds fields separated by ';', and each field is comma-separated with a
 * one-letter tag first. FillIn later parses either the locally cached string or another player's
 * published one into phrase variables, dropping facts that are stale or too small. Cmd forces a
 * publish, reports what was parsed and sets ForceNext.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Splatform;

namespace WeldaVex;

// Плітки: що ворони знають про гравця і переказують приятелям.
static class Gossip
{
	// Ймовірність, що ворон зронить плітку між приятелями
	internal static float Chance = 0.35f;
	// Власні факти гравця, як їх опубліковано востаннє.
	private static string _mine = "";
	/// <summary>
	/// Holds the earliest Time.time at which Publish may run again.
	/// </summary>
	private static float _next;
	// «Наступна балачка — плітки»
	internal static bool ForceNext;

	// Команда: те, що ворони про гравця вже знають.
	internal static string Cmd(Player p)
	{
		if (p == null) return Lang.T("Нема гравця.");
		// Resetting the timer lets the Publish below bypass the 30-second limit.
		_next = 0f;
		RavenItem.Worn(p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin);
		Publish(p, hugin, munin);
		Dictionary<string, string> v = new();
		// With munin false and an empty prefix, only Hugin's "h" day count can appear among the
		// days facts.
		Fill(v, p, false, "", Plugin.Instance != null ? Plugin.Instance.PhraseDir : null);
		ForceNext = true;
		if (v.Count == 0) return Lang.T("Свіжих фактів поки нема (смерть за сьогодні-вчора, бос за три дні, від 3 днів разом, від 50 убитих).");
		List<string> parts = new();
		foreach (KeyValuePair<string, string> kv in v) parts.Add(kv.Key + ": " + kv.Value);
		return Lang.F("Ворони знають про тебе: {0}. Наступна розмова приятелів — з плітками (raven cross pals).", string.Join(" · ", parts.ToArray()));
	}

	// Не частіше ніж раз на 30 секунд збирає факти й розсилає їх поруч.
	internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
	{
		if (Time.time < _next) return;
		_next = Time.time + 30f;
		// _mine changes only when the throttle lets a publish through, so FillIn for the local
		// player may read facts up to 30 seconds old.
		_mine = Build(hugin, munin);
		NearCast.Tell(p, NearCast.Gossip, _mine);
	}

	static string Build(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
	{
		// A death counts if it happened today or yesterday, and a boss if it was killed within the
		// last two days, so up to three calendar days. The latest entry of each kind wins. The
		// death field carries today's death count only when the death was today, and at least 1. A
		// death yesterday always reports 1.
		int today = Memory.Day();
		Memory.Mem death = null; Memory.Mem boss = null;
		int todayP = 0;
		// Both ravens' memories are merged, and a missing raven is skipped.
		foreach (ItemDrop.ItemData it in new ItemDrop.ItemData[] { hugin, munin })
			if (it != null)
				foreach (Memory.Mem m in Memory.Load(it))
				{
					if (m.Kind == "death" && today - m.Day <= 1)
					{
						if (death == null || m.Day > death.Day) death = m;
					}
					else if (m.Kind == "today" && m.Day == today) todayP = Mathf.Max(todayP, m.N);
					else if (m.Kind == "boss" && today - m.Day <= 2) { if (boss == null || m.Day > boss.Day) boss = m; }
				}
		StringBuilder sb = new(64);
		if (death != null) Part(sb, "d", death.Day.ToString(), Clean(death.Extra), Clean(death.Who), (death.Day == today ? Mathf.Max(1, todayP) : 1).ToString());
		if (boss != null) Part(sb, "b", boss.Day.ToString(), Clean(boss.Who));
		if (hugin != null) Part(sb, "h", Nicks.Count(hugin, "days").ToString());
		if (munin != null) Part(sb, "m", Nicks.Count(munin, "days").ToString());
		PlayerProfile pr = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
		if (pr != null) Part(sb, "k", Stats.Get(pr, PlayerStatType.EnemyKills).ToString());
		return sb.ToString();
	}

	static void Part(StringBuilder sb, params string[] f)
	{
		// ';' separates fields and ',' separates values, which is why Build passes free text
		// through Clean first.
		if (sb.Length > 0) sb.Append(';');
		sb.Append(string.Join(",", f));
	}

	// Кома й крапка з комою — роздільники, тож із полів їх прибирає
	static string Clean(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace(",", "").Replace(";", ""); }

	// Заповнює змінні фрази фактами про гравця.
	internal static void Fill(Dictionary<string, string> v, Player pl, bool munin, string pre, string dir)
	{
		// The using block disposes the Lang.Phrase scope even if FillIn throws.
		using (Lang.Phrase())
		{
			FillIn(v, pl, munin, pre, dir);
		}
	}

	static void FillIn(Dictionary<string, string> v, Player pl, bool munin, string pre, string dir)
	{
		// The local player reads the cached _mine, while other players' strings come from
		// NearCast.
		string mine = pl == null ? "" : ReferenceEquals(pl, Player.m_localPlayer) ? _mine : NearCast.Of(pl, NearCast.Gossip);
		if (mine.Length == 0) return;
		int today = Memory.Day();
		foreach (string f in mine.Split(';'))
		{
			string[] p = f.Split(',');
			if (p.Length < 2) continue;
			switch (p[0])
			{
				case "d":
					// A death field needs five parts, and its day must be today or yesterday, not
					// in the future. An "x" in the third part marks the fourth as a cause;
					// otherwise the fourth is a creature name for the killer forms, used only when
					// a phrase directory is given. The death count is shown only from 2 upward.
					if (p.Length < 5 || !int.TryParse(p[1], out int dd) || today - dd > 1 || today < dd) continue;
					v[pre + "death_when"] = Memory.When(dd);
					if (p[2] == "x") { if (p[3].Length > 0) v[pre + "cause"] = Memory.Cause(p[3]); }
					else if (!string.IsNullOrEmpty(dir)) Composer.CreatureForms(dir, v, pre + "killer", p[3]);
					if (int.TryParse(p[4], out int deaths) && deaths >= 2) v[pre + "deaths"] = Composer.Times(deaths);
					break;
				case "b":
					if (p.Length < 3 || !int.TryParse(p[1], out int db) || today - db > 2 || today < db) continue;
					// The index found in Strike.Bosses is reused for Strike.BossNames and the
					// Memory boss arrays, so all of them must stay in the same order.
					int bi = Array.IndexOf(Strike.Bosses, p[2]);
					if (bi < 0) continue;
					v[pre + "boss"] = Strike.BossNames[bi];
					v[pre + "boss_acc"] = Memory.BossAcc[bi];
					v[pre + "boss_gen"] = Memory.BossGen[bi];
					v[pre + "boss_ins"] = Memory.BossIns[bi];
					v[pre + "boss_when"] = Memory.When(db);
					break;
				case "h":
				case "m":
					// Only the field for the raven selected by munin is used, and fewer than 3
					// days is dropped.
					if ((p[0] == "m") != munin || !int.TryParse(p[1], out int days) || days < 3) continue;
					v[pre + "days"] = Lang.N(days, "");
					break;
				case "k":
					// Kill counts below 50 are not shown.
					if (int.TryParse(p[1], out int kk) && kk >= 50) v[pre + "kills"] = Lang.N(kk, "");
					break;
			}
		}
	}
}
