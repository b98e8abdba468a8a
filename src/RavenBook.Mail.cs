/*
 * Builds two pieces of UI: an omen card on its own overlay canvas, and the post's corner button
 * with a compose popup. ShowOmen hides any earlier card, then builds a fresh one and records when
 * it should expire. HideOmen destroys that card and clears the fields the card set. The post popup
 * keeps its rows, page, text field and status texts in static fields, so kind and raven clicks can
 * rebuild single rows in place. The selection state drives the price, the cards and the page:
 * _mKind is 0 for a letter and 1 for a parcel, and _mRaven is -1 while unset, otherwise 0 or 1.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
	internal static partial class RavenBook
	{
		// ---------------- the omen card ---------------------------------------------------

		internal static void ShowOmen(OmenFate.Answer a, string said, string raid, string when,
			string weather, bool bad)
		{
			// Hiding first means a repeated call replaces the card instead of stacking canvases. A
			// null player or answer then returns with no card shown.
			HideOmen();
			Player me = Player.m_localPlayer;
			if (me == null || a == null) return;
			_omenUntil = Time.time + Omen.CardSeconds;

			_omenRoot = new GameObject("RavenWatch_Omen", typeof(RectTransform));
			// The card survives scene loads, so it goes away only through HideOmen.
			UnityEngine.Object.DontDestroyOnLoad(_omenRoot);
			Canvas cv = _omenRoot.AddComponent<Canvas>();
			cv.renderMode = RenderMode.ScreenSpaceOverlay;
			cv.sortingOrder = 30002;
			CanvasScaler cs = _omenRoot.AddComponent<CanvasScaler>();
			cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			cs.referenceResolution = new Vector2(1920f, 1080f);
			// At 0.5 the scale follows width and height equally against the 1920×1080 reference.
			cs.matchWidthOrHeight = 0.5f;
			_omenRoot.AddComponent<GraphicRaycaster>();
			_omenRoot.AddComponent<OmenKeys>();
			RectTransform canvas = (RectTransform)_omenRoot.transform;

			RectTransform frame = Rect("Frame", canvas);
			frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 1f);
			frame.pivot = new Vector2(0.5f, 1f);
			// With the pivot and anchors at the top centre, the card hangs 150 units below the
			// screen top and grows downward.
			frame.anchoredPosition = new Vector2(0f, -150f);
			CardPiece(frame.gameObject.AddComponent<Image>(), "card_frame", 32f, GiftGap, C("#2a1b10"));
			VBox(frame, 0f, TextAnchor.UpperCenter, 16, 16, 36, 0);
			// The frame's height follows the preferred height of its vertical layout, so extra
			// rows lengthen the card.
			frame.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			// A width before the first layout pass, so the text rows wrap instead of sizing the card off a zero width.
			frame.sizeDelta = new Vector2(NwColH, 0f);

			RectTransform paper = Rect("Paper", frame);
			CardPiece(paper.gameObject.AddComponent<Image>(), "card_paper", 24f, AlertCorner, Paper);
			VBox(paper, AlertCorner, TextAnchor.UpperCenter, 24, 24, 20, 18);

			RectTransform head = Rect("Head", paper);
			HBox(head, TalkHang, TextAnchor.MiddleLeft, 0, 0, 0, 0);
			RectTransform pic = Rect("Pic", head);
			Fixed(pic.gameObject, CardMin, CardMin);
			Img(pic, "Ring", BookArt.Circle, C("#2f4f7a"));
			Image face = Img(pic, "Face", AbilityIcons.For("homen", false), Color.white);
			face.preserveAspect = true;
			Stretch(face.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
			// The raven's own words about this raid.
			TMP_Text said1 = T(head, string.IsNullOrEmpty(said)
				? Lang.T("Хугін бачив набіг.") : "«" + Grammar.Fix(said, me) + "»",
				MailTextSize, PInk, F.Italic, TextAlignmentOptions.MidlineLeft);
			// The quote takes whatever width is left beside the fixed-size picture.
			said1.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

			T(paper, Lang.F("<b>Набіг:</b> {0} · {1}", raid, when), 17f, PInk, F.Body,
				TextAlignmentOptions.Center);
			if (a.Grown) // the same raid, turned away once and grown since
				T(paper, Lang.T("Ти вже відводи{в|ла} його раз — тепер він прийде злішим."),
					15f, C(BadHex), F.Italic, TextAlignmentOptions.Center);
			if (!string.IsNullOrEmpty(weather))
				T(paper, Lang.F("<b>Небо:</b> {0}.", weather), 15f, PSoft, F.Body,
					TextAlignmentOptions.Center);
			if (bad)
				T(paper, Lang.T("<b>Недобрий знак:</b> загинеш до ранку — ворони втратять менше довіри."),
					15f, C(BadHex), F.Body, TextAlignmentOptions.Center);
			// This line appears only when more than one player is counted, because then one
			// player's choice applies to the shared world.
			if (a.Players > 1)
				T(paper, Lang.T("Набіги в цьому світі спільні: твій вибір — для всіх."),
					TalkHang, PSoft, F.Italic, TextAlignmentOptions.Center);

			// An empty string means the action is allowed. A null SummonWhy becomes "" so both
			// reasons are tested the same way. Only the summon reason passes through Omen.Why; the
			// turn reason is shown as WhyNotTurn returns it.
			string turnNo = Omen.WhyNotTurn(a), summonNo = a.SummonWhy ?? "";
			T(paper, turnNo == ""
				? Lang.F("<b>Відвести</b> — на добу пізніше, −{0} сили Хугіна; прийде злішим.",
					   Mathf.RoundToInt(Omen.TurnCost()))
				: Lang.F("<b>Відвести</b> — не можна: {0}.", turnNo), TalkHang,
				turnNo == "" ? PSoft : C(BadHex), F.Body, TextAlignmentOptions.Center);
			// Why it's shut, in words — never an unexplained grey button.
			T(paper, summonNo == ""
				? Lang.T("<b>Накликати</b> — зараз, тут, поки ти готов{ий|а} і хочеш трофеїв.")
				: Lang.F("<b>Накликати</b> — не можна: {0}.", Omen.Why(summonNo)), TalkHang,
				summonNo == "" ? PSoft : C(BadHex), F.Body, TextAlignmentOptions.Center);

			RectTransform foot = Rect("Foot", frame);
			HBox(foot, GiftGap, TextAnchor.MiddleRight, 6, 0, 12, 14);
			RectTransform words = Rect("Words", foot);
			VBox(words, 0f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
			words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
			// The foot's left text starts empty and is held in _omenTime, which HideOmen clears
			// together with the root.
			_omenTime = T(words, "", 15f, FootSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
			// Both action buttons close the card before calling into Omen, and each is enabled
			// only when its reason is empty. The last button is always enabled and only closes the
			// card.
			CardButton(foot, Lang.T("Відвести"), false, delegate { HideOmen(); Omen.Turn(); }, "ᚱ", turnNo == "");
			CardButton(foot, Lang.T("Накликати"), true, delegate { HideOmen(); Omen.Summon(); }, "ᛏ", summonNo == "");
			CardButton(foot, Lang.T("Хай буде"), false, HideOmen, "ᚱ", true);
			Plaque(frame, Lang.T("Віщування"), ChipH, false);
		}

		internal static void HideOmen()
		{
			// Destroy takes effect later in the frame. Nulling the fields at once makes any check
			// on _omenRoot see no card straight away.
			if (_omenRoot != null) UnityEngine.Object.Destroy(_omenRoot);
			_omenRoot = null; _omenTime = null;
		}

		// ---------------- the post: corner button + one compose popup ---------------------

		static void BuildMailCorner()
		{
			_mailCorner = CornerButton("Mail", 48f, AbilityIcons.Get("mail"));
			// Takes the button's second child as the ring that holds the icon. The icon, if found,
			// is inset 11 units left and right and 12 top and bottom.
			Transform ch = _mailCorner.GetChild(1);
			_mailRing = ch.GetComponent<Image>();
			Transform icon = ch.Find("Icon");
			_mailIcon = icon != null ? icon.GetComponent<Image>() : null;
			if (_mailIcon != null) _mailIcon.rectTransform.offsetMin = new Vector2(11f, 12f);
			if (_mailIcon != null) _mailIcon.rectTransform.offsetMax = new Vector2(-11f, -12f);
			// The reason is checked again on every click. A blocked post explains itself through
			// Tell instead of opening.
			Clickable(ch.gameObject, delegate
			{
				string no = MailWhyNot();
				if (no != null) Tell(no);
				else MailPopup();
			});
			// The tooltip is built each time it is shown. When blocked it shows the reason in
			// grey; otherwise it shows both costs rounded to whole numbers.
			Tip(ch.gameObject, delegate
			{
				string no = MailWhyNot();
				return "<b>" + Lang.T("Пошта") + "</b>\n"
					+ (no != null ? "<color=#8C93A1>" + no + "</color>" : Lang.F(
						"Лист ({0} сили й пергамент) чи посилка ({1} сили) іншому гравцю. Несе ворон.",
						Mathf.RoundToInt(Post.LetterCost), Mathf.RoundToInt(Post.ParcelCost)));
			});
			_mailCorner.SetAsLastSibling();
		}

		static string MailWhyNot()
		{
			// Returns null when the post can be used. The "nobody" reason wins, and the lock check
			// runs only when NobodyWhy returns null.
			return Post.NobodyWhy() ?? Post.LockedWhy(Player.m_localPlayer);
		}

		static void MailCorner()
		{
			if (_mailCorner == null) return;
			// A blocked post keeps the button but fades the ring to 35% alpha and greys the icon.
			bool live = MailWhyNot() == null;
			if (_mailRing != null) _mailRing.color = live ? C("#a8843a") : A(C("#a8843a"), 0.35f);
			if (_mailIcon != null) _mailIcon.color = live ? Gold : A(Muted, 0.6f);
		}

		/// <summary>
		/// True only while a letter page's text field exists and has focus.
		/// </summary>
		internal static bool MailTyping => _mField != null && _mField.isFocused;

		/// Opens the tome if needed and lands straight on the post.
		internal static void OpenPost()
		{
			// Open may leave the tome closed, so the popup is opened only if it actually opened.
			if (!IsOpen) Open();
			if (IsOpen) MailPopup();
		}

		/// <summary>
		/// Unless forced, the current raven stays whenever it can carry the current kind. Otherwise
		/// raven 0 is taken if it can carry, then raven 1. If neither can, the previous choice
		/// stays while that raven is still worn, else 0 if worn, else 1. Example: _mRaven 1, kind
		/// switched to parcel, raven 1 can't carry and 0 can, so _mRaven becomes 0.
		/// </summary>
		static void MailPickRaven(Player p, bool always)
		{
			int was = _mRaven;
			if (!always && was >= 0 && Post.RavenWhyNot(p, was == 1, _mKind) == null) return;
			_mRaven = Post.RavenWhyNot(p, false, _mKind) == null
				? 0 : Post.RavenWhyNot(p, true, _mKind) == null ? 1
				: was >= 0 && Trust.Worn(was == 1) != null ? was : Trust.Worn(false) != null ? 0 : 1;
		}

		static void MailForget()
		{
			// Drops every popup reference so later calls don't touch destroyed objects, and marks
			// the popup as down.
			_mailUp = false; _mToRow = null; _mDrop = null; _mField = null; _mCount = null; _mErr = null;
			_mKinds = _mWho = _mBody = null; _mBodyLe = null; _mPrice = _mCarrier = null;
		}

		static void MailPopup()
		{
			Player p = Player.m_localPlayer;
			ClosePopup();
			HideTip();
			if (_root == null || p == null) return;
			// Asks the post again only if its last ask is more than 5 seconds old in unscaled
			// time.
			if (Time.unscaledTime - Post.AskedAt > 5f) Post.Ask(); // refresh what the post knows
			// Forces a fresh pick when no raven is chosen or the chosen one is no longer worn.
			MailPickRaven(p, _mRaven < 0 || Trust.Worn(_mRaven == 1) == null);

			Card c = OpenCard("Post", Lang.T("Пошта"), 660f, true, true);
			_mailUp = true;
			RectTransform paper = c.Paper;
			((HorizontalOrVerticalLayoutGroup)paper.GetComponent<VerticalLayoutGroup>()).spacing = TalkHang;

			// Three rows: what, who carries it, to whom — then the page, the one part that changes per kind.
			RectTransform kindsLine = MailRow(paper, Lang.T("Що"), 54f);
			_mKinds = Rect("Kinds", kindsLine);
			_mKinds.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
			Fixed(_mKinds.gameObject, -1f, 54f);
			((HorizontalOrVerticalLayoutGroup)HBox(_mKinds, TalkHang, TextAnchor.MiddleLeft, 0, 0, 0, 0)).childForceExpandHeight = true;
			MailKinds();

			RectTransform whoLine = MailRow(paper, Lang.T("Несе"), KnotLow);
			_mWho = Rect("Ravens", whoLine);
			_mWho.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
			Fixed(_mWho.gameObject, -1f, KnotLow);
			((HorizontalOrVerticalLayoutGroup)HBox(_mWho, TalkHang, TextAnchor.MiddleLeft, 0, 0, 0, 0)).childForceExpandHeight = true;
			MailRavens();

			RectTransform toLine = MailRow(paper, Lang.T("Кому"), 40f);
			_mToRow = Rect("To", toLine);
			_mToRow.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
			Fixed(_mToRow.gameObject, -1f, 40f);
			HBox(_mToRow, AlertCorner, TextAnchor.MiddleLeft, 8, 4, 0, 4);
			MailTo();

			_mBody = Rect("Body", paper);
			// Clips the page to the body's height, which matters while MailMorph animates between
			// pages of different height.
			_mBody.gameObject.AddComponent<RectMask2D>();
			_mBodyLe = _mBody.gameObject.AddComponent<LayoutElement>();
			// The body has no layout group of its own; its height comes only from _mBodyLe, which
			// is set below.
			RectTransform page = MailPage(p);

			_mErr = T(paper, "", 15f, BookArt.Bad, F.Italic, TextAlignmentOptions.TopLeft);
			_mErr.textWrappingMode = TextWrappingModes.Normal; _mErr.overflowMode = TextOverflowModes.Ellipsis;
			Fixed(_mErr.gameObject, -1f, 42f); // room for two lines from the start
			// A fresh card starts its status row anew.
			_mErrUntil = 0f; _mStandWas = null; _mStandAt = 0f;
			MailStanding();

			_mPrice = T(c.FootWords, "", 18f, FootInk, F.Body, TextAlignmentOptions.TopLeft);
			_mPrice.textWrappingMode = TextWrappingModes.NoWrap;
			_mCarrier = T(c.FootWords, "", TalkHang, FootSoft, F.Italic, TextAlignmentOptions.TopLeft);
			MailPrice();
			CardButton(c.Foot, Lang.T("Скасувати"), false, ClosePopup, "ᚱ", true);
			CardButton(c.Foot, Lang.T("Відправити"), true, MailSend, "ᚱ", true);

			// Only the x of the placed position is used; the card is then centred vertically at y
			// 327.
			Vector2 at = PlaceCard(c, null, false);
			LayoutRebuilder.ForceRebuildLayoutImmediate(page);
			// The page is rebuilt and measured first, and its height is copied into the body's
			// element. The frame's later measurement then includes the page.
			_mBodyLe.minHeight = _mBodyLe.preferredHeight = LayoutUtility.GetPreferredHeight(page);
			RectTransform frame = c.Frame;
			LayoutRebuilder.ForceRebuildLayoutImmediate(frame);
			// Fit the height first, then place.
			float fit = LayoutUtility.GetPreferredHeight(frame);
			frame.pivot = new Vector2(0.5f, 0.5f);
			frame.anchoredPosition = new Vector2(at.x, 327f);
			frame.sizeDelta = new Vector2(c.Width, fit);
			frame.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			// Focus goes to the text field, with the caret at the end, only when a letter page
			// built one.
			if (_mField != null) { _mField.ActivateInputField(); _mField.MoveTextEnd(false); }
		}

		static void MailRavens()
		{
			if (_mWho == null) return;
			Player p = Player.m_localPlayer;
			// Children go in reverse and are detached before Destroy. Because Destroy is deferred,
			// detaching keeps the old cards out of this frame's layout.
			for (int i = _mWho.childCount - 1; i >= 0; i--)
			{ Transform c = _mWho.GetChild(i); c.SetParent(null, false); UnityEngine.Object.Destroy(c.gameObject); }
			if (p == null) return;
			// With neither raven worn, the row shows a single note instead of two empty cards.
			if (Trust.Worn(false) == null && Trust.Worn(true) == null)
			{
				T(_mWho, Lang.T("На плечах нема воронів."), BoardDown, PSoft, F.Italic, TextAlignmentOptions.MidlineLeft);
				return;
			}
			RavenCard(_mWho, p, false);
			RavenCard(_mWho, p, true);
		}

		static void MailKinds()
		{
			if (_mKinds == null) return;
			for (int i = _mKinds.childCount - 1; i >= 0; i--)
			{ Transform c = _mKinds.GetChild(i); c.SetParent(null, false); UnityEngine.Object.Destroy(c.gameObject); }
			KindCard(_mKinds, 0, "ᛚ", Lang.T("Лист"), Lang.T("1 пергамент"), delegate
			{ return Lang.F("Кілька слів на пергаменті. {0} сили й один пергамент (Хальдор, {1} монет).",
				Mathf.RoundToInt(Post.LetterCost), RavenItem.LetterPrice); });
			KindCard(_mKinds, 1, "ᛒ", Lang.T("Посилка"), Lang.T("предмет із сумки"), delegate
			{ return Lang.F("Одна дрібна річ до {0} кг (монети — скільки влізе в цю вагу). {1} сили.",
				Satiety.Num(Post.MaxWeight), Mathf.RoundToInt(Post.ParcelCost)); });
		}

		static void MailPrice()
		{
			if (_mPrice == null) return;
			// The price depends on the chosen raven and the kind's cost. A letter also lists the
			// one parchment it uses.
			float c = Power.Price(_mRaven == 1, Post.Cost(_mKind));
			_mPrice.text = _mKind == 0 ? Lang.F("−{0} сили · 1 пергамент", Mathf.RoundToInt(c))
				: Lang.F("−{0} сили", Mathf.RoundToInt(c));
			if (_mCarrier != null)
				// Only when the chosen raven can actually carry it.
				_mCarrier.text = _mRaven >= 0 && Post.RavenWhyNot(Player.m_localPlayer, _mRaven == 1, _mKind) == null
					? Lang.F("несе {0}", Plugin.RavenName(_mRaven == 1)) : "";
		}

		static RectTransform MailPage(Player p)
		{
			RectTransform page = Rect("Page", _mBody);
			page.anchorMin = new Vector2(0f, 1f); page.anchorMax = new Vector2(1f, 1f);
			page.pivot = new Vector2(0.5f, 1f); page.offsetMin = page.offsetMax = Vector2.zero;
			VBox(page, TalkHang, TextAnchor.UpperLeft, 0, 0, 0, 0);
			page.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			page.gameObject.AddComponent<CanvasGroup>();
			// Clearing these first means a parcel page leaves _mField null, so typing and focusing
			// code sees no field.
			_mField = null; _mCount = null;
			if (_mKind == 0) MailText(page, p);
			else MailParcel(page, p);
			return page;
		}

		static void SetMailKind(int kind)
		{
			Player p = Player.m_localPlayer;
			// Choosing the kind already shown, or switching with no popup built, does nothing.
			if (kind == _mKind || p == null || _mBody == null) return;
			_mKind = kind; HideTip(); MailPickRaven(p, false);
			MailKinds(); MailRavens(); MailPrice(); _mErrUntil = 0f; MailStanding();
			// The old page morphs into the new one from the height the body held.
			Transform outgoing = _mBody.childCount > 0 ? _mBody.GetChild(_mBody.childCount - 1) : null;
			float holdH = _mBodyLe.preferredHeight;

			RectTransform page = MailPage(p); // build the new page
			LayoutRebuilder.ForceRebuildLayoutImmediate(page);
			MailMorph m = _mBody.gameObject.GetComponent<MailMorph>();
			if (m == null) m = _mBody.gameObject.AddComponent<MailMorph>();
			// One MailMorph per body is reused. It gets the old and new page and animates from the
			// height the body held to the new page's height.
			m.Begin(_mBodyLe, outgoing as RectTransform, page, holdH, LayoutUtility.GetPreferredHeight(page));
			if (_mField != null) { _mField.ActivateInputField(); _mField.MoveTextEnd(false); }
		}

		/// Equal shares in whatever row it sits in.
		static void HalfWidth(RectTransform r)
		{
			LayoutElement le = r.GetComponent<LayoutElement>();
			if (le == null) le = r.gameObject.AddComponent<LayoutElement>();
			le.minWidth = 0f; le.preferredWidth = 0f; le.flexibleWidth = 1f;
		}

		static RectTransform MailRow(Transform paper, string name, float height)
		{
			RectTransform r = Rect("Row", paper);
			HBox(r, TalkHang, TextAnchor.MiddleLeft, 0, 0, 0, 0);
			Fixed(r.gameObject, -1f, height);
			TMP_Text l = T(r, name, 21f, PLabel, F.Body, TextAlignmentOptions.MidlineLeft);
			// A fixed label width lines up the values of every row.
			l.textWrappingMode = TextWrappingModes.NoWrap; Fixed(l.gameObject, BoardHeadH, -1f);
			return r;
		}

		static void KindCard(RectTransform row, int kind, string glyph, string title, string sub, Func<string> tip)
		{
			bool on = _mKind == kind;
			RectTransform r = Rect("Kind", row); Fixed(r.gameObject, -1f, 54f); HalfWidth(r);
			Box(r, 6f, on ? PDark : new Color(1f, 1f, 1f, 0f), on ? PGoldLine : PEdge, on ? 2f : 1.5f);
			HBox(r, GiftGap, TextAnchor.MiddleLeft, 10, 10, 0, 0);
			RectTransform ring = Rect("Ring", r);
			Fixed(ring.gameObject, 36f, 36f);
			Box(ring, 18f, new Color(0, 0, 0, 0), on ? Gold : PInk, 1.6f);
			TMP_Text g = T(ring, glyph, MailTextSize, on ? Gold : PInk, F.Rune, TextAlignmentOptions.Center);
			Stretch(g.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
			RectTransform words = Rect("Words", r); VBox(words, -2f, TextAnchor.MiddleLeft, 0, 0, 0, 0); HalfWidth(words);
			TMP_Text title1 = T(words, title, 21f, on ? PCream : PInk, F.Head, TextAlignmentOptions.TopLeft);
			title1.textWrappingMode = TextWrappingModes.NoWrap;
			// When some raven is worn but neither has the level for this kind, the subtitle
			// becomes the required level. With no raven worn, the subtitle stays as given.
			bool by = (Trust.Worn(false) != null || Trust.Worn(true) != null)
				&& !Post.LevelOk(Player.m_localPlayer, false, kind) && !Post.LevelOk(Player.m_localPlayer, true, kind);
			if (by) sub = Lang.F("з {0}-го рівня довіри", Post.LevelFor(kind));
			TMP_Text s = T(words, sub, 13f, by ? (on ? C("#e08a7a") : BookArt.Bad) : (on ? C("#d9b56a") : PSoft), F.Italic, TextAlignmentOptions.TopLeft);
			s.textWrappingMode = TextWrappingModes.NoWrap; s.overflowMode = TextOverflowModes.Ellipsis;
			Tip(r.gameObject, delegate { return tip() + "\n" + Lang.F("Несе ворон із {0}-го рівня довіри.", Post.LevelFor(kind)); });
			// Only the unselected kind card reacts to clicks.
			if (!on) Clickable(r.gameObject, delegate { SetMailKind(kind); }); // reprice and rebuild the raven cards in place
		}

		static void RavenCard(RectTransform row, Player p, bool m)
		{
			ItemDrop.ItemData raven = Trust.Worn(m);
			RectTransform r = Rect("Raven", row); Fixed(r.gameObject, -1f, KnotLow); HalfWidth(r);
			Color ink = BookArt.RavenInk(m);
			if (raven == null)
			{
				Box(r, 6f, new Color(1, 1, 1, 0), A(PEdge, 0.5f), 1.2f);
				TMP_Text none = T(r, Lang.F("{0} не на плечі", Plugin.RavenName(m)), 15f, PSoft, F.Italic, TextAlignmentOptions.Center);
				Stretch(none.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
				return;
			}
			bool on = _mRaven == (m ? 1 : 0);
			// Where you stand comes before the raven's own why.
			string why = Post.PlaceWhyNot(p) ?? Post.RavenWhyNot(p, m, _mKind);
			string wayNot = Post.PlaceWhyShort(p) ?? Post.RavenWhyShort(p, m, _mKind);
			if (why != null && wayNot == null) wayNot = why;
			Box(r, 6f, on ? PCream : new Color(1, 1, 1, 0), on ? ink : PEdge, on ? 2f : 1.5f);
			// A blocked card fades to 0.45 and an unselected usable one to 0.62. The selected
			// usable card keeps full opacity.
			if (!on || why != null) r.gameObject.AddComponent<CanvasGroup>().alpha = why != null ? 0.45f : 0.62f;
			HBox(r, GiftGap, TextAnchor.MiddleLeft, 8, WhyPad, 0, 0);
			Portrait(r, m, 48f);
			RectTransform col = Rect("Col", r); VBox(col, 2f, TextAnchor.MiddleLeft, 0, 0, 0, 0); HalfWidth(col);
			TMP_Text name = T(col, Plugin.RavenName(m), 24f, ink, F.Head, TextAlignmentOptions.TopLeft);
			name.textWrappingMode = TextWrappingModes.NoWrap; name.overflowMode = TextOverflowModes.Ellipsis;
			if (why != null)
			{ TMP_Text w = T(col, wayNot, TalkHang, BookArt.Bad, F.Italic, TextAlignmentOptions.TopLeft); w.textWrappingMode = TextWrappingModes.NoWrap; w.overflowMode = TextOverflowModes.Ellipsis; }
			else
			{
				RectTransform bar = Rect("Strength", col);
				HBox(bar, 8f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
				TMP_Text rs = T(bar, "<b>" + Lang.T("Сила") + "</b>", TalkHang, PLabel, F.Body, TextAlignmentOptions.TopLeft);
				rs.textWrappingMode = TextWrappingModes.NoWrap;
				Spring(bar);
				// Shows current power rounded down over strength rounded. The bar's fraction is
				// clamped to 0–1 and is 0 when strength is 0, so nothing divides by zero.
				TMP_Text num = T(bar, Mathf.FloorToInt(Power.Get(raven)) + " / " + Mathf.RoundToInt(Trust.Strength(raven)), TalkHang, PInk, F.Body, TextAlignmentOptions.MidlineRight);
				num.textWrappingMode = TextWrappingModes.NoWrap;
				BrushBar(col, delegate { return Trust.Strength(raven) > 0f ? Mathf.Clamp01(Power.Get(raven) / Trust.Strength(raven)) : 0f; }, m ? "brush-munin" : "brush-huginn", 6f, AlertCorner, null, null);
			}
			// A ribbon hung off the card's top-right corner, longer on the chosen card.
			Image ribbon = Img(r, "Ribbon", BookArt.Picture("card_ribbon"), ink);
			// The ribbon is left out of the row layout and positioned by hand from the card's
			// top-right anchor.
			ribbon.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
			RectTransform rt = ribbon.rectTransform;
			rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(0.5f, 1f);
			// The chosen card's ribbon is 44 tall and sits 6 units higher.
			rt.sizeDelta = new Vector2(13f, on ? 44f : ChipTitleH);
			rt.anchoredPosition = new Vector2(-20f, on ? 6f : 0f);
			Tip(r.gameObject, delegate
			{
				// The tooltip gives the blocking reason, or the raven's farewell line when nothing
				// blocks.
				string no = why;
				if (no == null) no = Lang.T(m ? "Мунін донесе й на прощання обматюкає того, кому приніс." : "Хугін донесе й на прощання гарненько підколе.");
				return no;
			});
			// Only a usable, unselected raven can be clicked. Choosing it rebuilds the raven cards
			// and price, and restarts the status row.
			if (why == null && !on)
				Clickable(r.gameObject, delegate
				{
					_mRaven = m ? 1 : 0; HideTip();
					MailRavens(); MailPrice(); _mErrUntil = 0f; MailStanding();
				});
		}
	}
}
