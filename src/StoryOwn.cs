using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

/// Scene steps that touch the player's own raven — `own`, `raven` — plus the
/// `ownraven` and `book` conditions and the `book` action. A raven that `raven`
/// let go is called back when the scene ends.
internal static class StoryOwn {
	internal const string Why = "story_own";
	internal const string OwnKey = "RavenWatch_own";
	internal static float FlySeconds = 4f;

	private static bool _conds;
	private static bool _steps;
	private static bool _hugOut;
	private static bool _munOut;

	internal static void Conds() {
		// Guarded, so registering a second time does nothing.
		if (_conds) return;
		_conds = true;
		StoryCond.Register("ownraven", new StoryCond.Kind {
			Dry = "me own : a raven of his own comes (the trader, or a scene of the story gives one)",
			Usage = "ownraven hugin|munin|both|any|none   (ворон цього виду вже твій: був, є чи загубився)", Min = 1,
			Check = a => Array.IndexOf(new[] { "hugin", "munin", "both", "any", "none" }, a[1]) >= 0 ? null : "ownraven hugin|munin|both|any|none", Test = (p, a) => {
			// The second argument picks the kind: false for Hugin, true for Munin.
			bool hugin = Trial.HadKind(p, false), munin = Trial.HadKind(p, true);
			switch (a[1]) {
			case "hugin": return hugin;
			case "munin": return munin;
			case "both": return hugin && munin;
			case "any": return hugin || munin;
			}
			// Check only lets the five words through, so reaching this line means "none".
			return !hugin && !munin; // "none"
		} });
		StoryCond.Register("book", new StoryCond.Kind {
			Dry = "me book", Usage = "book   (книга воронів уже в гравця: RavenBook.Given)",
			Test = (p, a) => RavenBook.Given(p) });
		StoryActions.Register("book", new StoryActions.Kind {
			Dry = "set me book", Min = 0, Usage = "book   (книга воронів — тепер у тебе: відкриває книгу, коло й накази)",
			Do = (p, q, w, rest) => {
				// Giving is skipped when the book is already held, so the message and the "book"
				// event happen only once.
				if (!RavenBook.Given(p)) {
					RavenBook.Give(p);
					RavenMsg.Center(p, Lang.T("Книга воронів тепер у тебе."));
					StoryBus.Raise("book");
				}
				return null;
			} });
	}

	internal static void Steps() {
		if (_steps) return;
		_steps = true;
		StoryScenes.Register("own", new StoryScenes.StepKind(StoryScenes.StepSeen.Own) {
			Min = 1, Lasting = true, Usage = "own hugin|munin [here]   (here: птах сцени на плечі стає ним; твій власний ворон прилітає — лише якщо в тебе ще нема жодного)",
			Check = st => st.W[1] == "hugin" || st.W[1] == "munin" ? null : "own hugin|munin",
			Begin = (p, st) => Return(p, st.W[1] == "munin", st.W.Length > 2 && st.W[2] == "here") });
		// A raven sent away for this reason lands through Back, which greets the player.
		Trust.BackFrom[Why] = (p, munin, item) => Back(p, munin);
		StoryScenes.Register("raven", new StoryScenes.StepKind(StoryScenes.StepSeen.Own) {
			Min = 2, Usage = "raven hugin|munin sit <місце> [side <м>] · raven hugin|munin back   (твій ворон з плеча сідає там і повертається; без ціни)",
			Check = st => st.W[1] == "hugin" || st.W[1] == "munin" ? st.W[2] == "sit" || st.W[2] == "back"
				? st.W[2] == "sit" && st.W.Length < 4 ? "raven hugin|munin sit <місце> | back" : null : "raven hugin|munin sit <місце> | back" : "raven hugin|munin sit <місце> | back",
			Begin = (p, st) => Perch(p, st.W[1] == "munin",
				st.W[2] == "sit" ? st.W[3] : null, st.W.Length > 5 && st.W[4] == "side" ? Errands.F(st.W[5], 0f) : 0f) });
	}

	/// takes the player's own raven off the shoulder and sits him at a place of
	/// the story; with no place he is called back silently.
	internal static void Perch(Player p, bool munin, string place, float side = 0f) {
		ItemDrop.ItemData item = p == null ? null : RavenSeat.On(p, munin);
		if (item == null) { StoryScenes.Note("raven: " + (munin ? "Муніна" : "Хугіна") + " нема — крок пропущено"); return; }
		// With no place the raven is called back without a sound, and its out flag is cleared.
		if (place == null) {
			Perches.CallSilent(p, item, munin);
			if (munin) _munOut = false; else _hugOut = false;
			return;
		}
		Vector3 pos;
		if (!StoryWhere.Top(place, p.transform.position, side, out pos)) { StoryScenes.Note("raven sit: нема місця «" + place + "»"); return; }
		// The raven faces the player on level ground; a zero direction falls back to forward.
		Vector3 aim = p.transform.position - pos;
		aim.y = 0f;
		// The scene flag is always reset by the finally, even when a check fails.
		Perches.ForScene = true;
		try {
			ItemDrop.ItemData none;
			string problem = Perches.WhyNot(p, munin, out none);
			if (problem == null) problem = SitHere.Place(p, munin, pos,
				Quaternion.LookRotation(aim.sqrMagnitude > 0.01f ? aim.normalized : Vector3.forward), null, false);
			if (problem != null) { StoryScenes.Note("raven sit: " + problem); return; }
		} finally { Perches.ForScene = false; }
		// The flag is set only after a successful seat, so SceneEnd calls back only ravens that
		// really left.
		if (munin) _munOut = true; else _hugOut = true;
	}

	/// the scene has ended or been cut — call back any raven `raven` let go
	internal static void SceneEnd(bool broken) {
		Player p = Player.m_localPlayer;
		// Each flag is cleared before Perch, so one ending cannot call the same raven twice.
		if (_hugOut) { _hugOut = false; Perch(p, false, null); }
		if (_munOut) { _munOut = false; Perch(p, true, null); }
	}

	/// gives the player a raven of his own, unless he already had one. With
	/// «here» the raven is seated on the shoulder at once; otherwise he flies in.
	internal static void Return(Player p, bool munin, bool here = false) {
		if (p == null) return;
		// Having had either kind blocks the gift; with «here» the scene bird still vanishes.
		if (Trial.HadKind(p, false) || Trial.HadKind(p, true)) {
			if (here) StoryScenes.BirdVanish();
			StoryScenes.Note("own: у гравця вже є ворон — свій не прилітає");
			return;
		}
		ItemDrop.ItemData prize = RavenItem.NewRaven(munin);
		if (prize == null) { StoryScenes.Note("own: нема предмета ворона"); return; }
		// The marks are set before Promise, so the promised raven already carries them.
		prize.m_customData[OwnKey] = "1";
		prize.m_customData["RavenWatch_breed"] = "-";
		Trust.Promise(prize, p);
		// With a full bag the raven is dropped just in front of the player and does not fly in.
		if (!p.GetInventory().AddItem(prize)) {
			if (here) StoryScenes.BirdVanish();
			ItemDrop.DropItem(prize, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
			RavenMsg.Center(p, Lang.F("{0} сів біля тебе — у торбі нема місця.", Plugin.RavenName(munin)));
			return;
		}
		// SeatedNext comes before Sit, so the shoulder knows this seat is the «here» one.
		if (here) Shoulder.SeatedNext(munin);
		RavenSeat.Sit(p, prize, true);
		if (here) {
			// the scene's bird vanishes once the raven is on the shoulder
			System.Func<bool> seen = () => Shoulder.Present(p, munin);
			StoryScenes.BirdVanishWhen(seen);
			// With «here» nothing flies, so Back is called at once.
			Back(p, munin);
			StoryScenes.Track("own: " + (munin ? "Мунін" : "Хугін") + " тепер твій (на плечі)");
			return;
		}
		// Otherwise the raven flies for FlySeconds and Back runs when it arrives.
		Trust.SendAway(prize, FlySeconds, Why);
		RavenFx.Play("sfx_raven_kaw", p.transform.position + p.transform.forward * 25f + Vector3.up * 12f,
			Quaternion.identity);
		StoryScenes.Track("own: " + (munin ? "Мунін" : "Хугін") + " летить до гравця");
	}

	/// the raven has found the player: tells him so and raises «own_back»
	internal static void Back(Player p, bool munin) {
		if (p == null) return;
		RavenAura.BackFromOdin(p, munin);
		RavenMsg.Center(p, munin ? Lang.T("Мунін знайшов тебе. Він ще спить: розбуди його біля Жертовних каменів.")
			: Lang.T("Хугін знайшов тебе. Він ще спить: розбуди його біля Жертовних каменів."));
		StoryBus.Raise("own_back", munin ? "munin" : "hugin");
	}

	/// takes every raven of this kind from the player — inventory and shelves,
	/// unequipping a worn one first — forgets his copies and the mark that he
	/// had one; returns a line for the log.
	internal static string Unown(Player p, bool munin) {
		if (p == null) return "Нема гравця.";
		// The list is copied, because items are removed while it is being walked.
		var all = new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems());
		all.AddRange(RavenSeat.Shelved(p));
		int n = 0;
		foreach (ItemDrop.ItemData item in all) {
			bool m;
			if (!RavenItem.IsRaven(item, out m) || m != munin) continue;
			if (item.m_equipped) {
				// The Crumbling flag wraps only the unequip and is always cleared afterwards.
				RavenSeat.Crumbling = true;
				try { p.UnequipItem(item, false); } finally { RavenSeat.Crumbling = false; }
			}
			if (RavenSeat.OnShelf(item)) RavenSeat.Forget(item, "taken away (raven story unown)");
			else p.GetInventory().RemoveItem(item);
			n++;
		}
		int copies = Backup.ForgetKind(p, munin);
		// The had-mark is removed as well, so ownraven no longer counts this kind.
		p.m_customData.Remove(munin ? "RavenWatch_hadMunin" : "RavenWatch_hadHugin");
		return (munin ? "Мунін" : "Хугін") + ": забрано воронів " + n + ", копій " + copies + ". "
			+ "Тепер цього виду в персонажа нема (ворони вдома на сідалах лишились у світі).";
	}
}
