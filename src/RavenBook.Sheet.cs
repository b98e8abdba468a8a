using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeldaVex
{
  internal static partial class RavenBook
  {
    // A long chapter on a small board: the story lies across as many pages as it needs, '‹ ... ›'
    // leafing among them, the corner mark keeping its place.
    private static void SagaList(RectTransform col, StorySaga.Section sec,
      List<StorySaga.Known> known, StorySaga.Known shown)
    {
      T(col, Lang.T(sec.Name), 26f, Ink, F.Head);
      Divider(col);
      if (known.Count == 0) {
        // The heading says what is missing; the line beneath earns its place only here, where there
        // was something to be told.
        T(col, Lang.T(sec.None), BoardDown, InkSoft, F.Italic);
        return;
      }
      // Grouped by stage, but only where stage matters. In a chapter every entry shares one.
      bool stages = known.Exists(k => k.Entry.Chapter != known[0].Entry.Chapter);
      string chapter = null;
      foreach (StorySaga.Known k in known) {
        if (stages && k.Entry.Chapter != chapter) {
          chapter = k.Entry.Chapter;
          RectTransform gap = Rect("Gap", col);
          Fixed(gap.gameObject, -1f, 4f);
          T(col, Lang.T(StorySaga.ChapterName(chapter)), 15f, Caption, F.Head);
        }
        bool open = k == shown;
        string id = k.Entry.Id;
        // The name opens its own page and keeps hanging on the index, the one affordance an entry
        // does not lose.
        RectTransform row = Rect("Entry", col);
        HBox(row, 8f, TextAnchor.MiddleLeft, 0, 0, 2, 2);
        TMP_Text diamond = T(row, open ? "\u25c6" : "\u25c7", BoardDown, open ? GoldInk : A(Ink, 0.35f), F.Body);
        diamond.textWrappingMode = TextWrappingModes.NoWrap;
        RectTransform words = Rect("Words", row);
        VBox(words, 0f, TextAnchor.MiddleLeft);
        words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        TMP_Text part = T(words, Lang.T(k.Name), 18f, open ? Ink : Brown, F.Head);
        // The saga line is shown only where the entry has one.
        if (k.About.Length > 0)
          T(words, Lang.T(k.About), TalkHang, Caption, F.Italic);
        if (k.Fresh) NewDotInline(row);
        if (!open) {
          Clickable(row.gameObject, () => { _sagaEntry[sec.Word] = id; Show(_tab, true); });
          Hover(row.gameObject, new Graphic[] { part }, part.color);
        }
      }
    }

    private static void SagaEntry(RectTransform col, StorySaga.Known k)
    {
      T(col, Lang.T(k.Name), 26f, Ink, F.Head);
      if (k.About.Length > 0)
        T(col, Lang.T(k.About), 15f, Caption, F.Italic);
      Divider(col);
      foreach (string line in k.Lines) {
        T(col, Lang.T(line), 17f, Ink, F.Body);
        RectTransform gap = Rect("Gap", col);
        Fixed(gap.gameObject, -1f, 2f);
      }
      // Quotes close the page. The key names the speaker.
      foreach (KeyValuePair<string, string> q in k.Quotes) {
        RectTransform gap = Rect("Gap", col);
        Fixed(gap.gameObject, -1f, 6f);
        if (q.Key.Length > 0)
          T(col, Lang.T(q.Key), 15f, Brown, F.Head);
        T(col, LocTouch.Shown(q.Value), BoardDown, InkSoft, F.Italic);
      }
      // And the place worth going to, where the entry names one that can be found.
      if (k.Map.Length > 0 && StoryWhere.Find(k.Map, out Vector3 here)) {
        RectTransform gap = Rect("Gap", col);
        Fixed(gap.gameObject, -1f, 6f);
        SagaMap(col, here);
      }
    }

    /// <summary>True while a sheet of the book is up.</summary>
    internal static bool SheetOpen => _sheetRoot != null && _sheetRoot.activeSelf;

    internal static void HideSheet()
    {
      if (_sheetRoot != null) Object.Destroy(_sheetRoot);
      _sheetRoot = null; _sheet = null; _board = null;
    }

    internal static void ShowSheet(Sheet s)
    {
      EnsureGameFont();
      HideSheet();
      _sheet = s;
      // Its own canvas, beside the book's board, carrying its own keys.
      _sheetRoot = OverlayCanvas("RavenWatch_Sheet", 30004, true);
      _sheetRoot.GetComponent<Canvas>().pixelPerfect = true;
      var keys = _sheetRoot.AddComponent<SheetKeys>();
      keys.Stay = s.Stay;

      RectTransform paper = SheetShell(s);

      if (s.Back != null) SheetBack(paper, s);
      SheetName(paper, s.Title);
      // What it says it is about, under the title.
      if (s.Who.Length > 0) {
        TMP_Text who = T(paper, s.Who, 15.5f, PSoft, F.Italic, TextAlignmentOptions.Top);
        who.textWrappingMode = TextWrappingModes.Normal;
      }
      if (s.Now.Length > 0 || s.Marks.Count > 0) SheetNowBlock(paper, s);
      if (s.Cards.Count > 0) SheetCards(paper, s.Cards);
      foreach (SheetRow above in s.Above) SheetAdd(paper, above);

      if (s.Tabs.Count > 1) {
        RectTransform tabBand = Rect("TabBand", paper);
        VBox(tabBand, 0f, TextAnchor.UpperLeft, 0, 0, 2, 0);
        _sheetTabs = Rect("Tabs", tabBand);
        HBox(_sheetTabs, 3f, TextAnchor.LowerLeft);
        // Its own layer, not the body's: draw order puts the ink over the fill.
        RectTransform rule = Rect("Rule", tabBand);
        Fixed(rule.gameObject, -1f, 3f);
        Image ruled = rule.gameObject.AddComponent<Image>();
        ruled.color = STabRule; ruled.raycastTarget = false;
      } else _sheetTabs = null;

      _sheetBody = Rect("Body", paper);
      VBox(_sheetBody, 7f, TextAnchor.UpperLeft, 0, 0, 2, 0);
      SheetBox();

      s.Open = s.Tabs.Count > 0 ? Mathf.Clamp(s.Open, 0, s.Tabs.Count - 1) : 0;
      SheetDraw();
      // Wrapped around the scroll rather than coloured, so the fill still shows.
      if (!TalkInstant) {
        var fade = _sheetScroll.gameObject.AddComponent<CanvasGroup>(); fade.alpha = 0f; keys.Fade = fade;
      }
    }

    /// <summary>
    /// The page's frame: the scroll with its rollers, the paper and the sigil, with the close mark
    /// in its corner.
    /// </summary>
    private static RectTransform SheetShell(Sheet s)
    {
      RectTransform sp = Rect("Scroll", _sheetRoot.transform);
      _sheetScroll = sp;
      sp.anchorMin = sp.anchorMax = sp.pivot = new Vector2(0f, 1f);
      sp.anchoredPosition = new Vector2(40f, -84f);
      VBox(sp, 0f, TextAnchor.UpperCenter).childForceExpandWidth = false;
      sp.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
      Fixed(sp.gameObject, TalkW, -1f);
      _sheetScroll.sizeDelta = new Vector2(TalkW, _sheetScroll.sizeDelta.y);

      RectTransform roll = Rect("Roll", _sheetScroll);
      Fixed(roll.gameObject, TalkW, 28f);
      RectTransform roller = Rect("Body", roll);
      Stretch(roller, Vector2.zero, Vector2.one, new Vector2(TalkHang, 0f), new Vector2(-35.2f, 0f));
      var rollerImg = roller.gameObject.AddComponent<Image>();
      rollerImg.sprite = BookArt.SheetRoll; rollerImg.raycastTarget = false;
      RectTransform rollEnd = Rect("End", roll);
      rollEnd.anchorMin = rollEnd.anchorMax = new Vector2(0f, 0.5f);
      rollEnd.sizeDelta = new Vector2(30f, 30f);
      rollEnd.anchoredPosition = new Vector2(15f, 0f);
      var endImg = rollEnd.gameObject.AddComponent<Image>();
      endImg.sprite = BookArt.SheetRollEnd; endImg.raycastTarget = false;

      RectTransform paper = Rect("Paper", _sheetScroll);
      _sheetEdge = paper;
      var paperImg = paper.gameObject.AddComponent<Image>();
      paperImg.sprite = BookArt.TalkPaper(s.Title.GetStableHashCode());
      paperImg.type = Image.Type.Tiled;
      VBox(paper, 9f, TextAnchor.UpperCenter, MailRuleH, 30, 18, 56);
      Fixed(paper.gameObject, TalkPaperW, -1f);
      paper.GetComponent<LayoutElement>().minHeight = TalkLeast;

      // The drop shadow, tacked to the paper's own top edge. ignoreLayout takes it out of the rows.
      RectTransform shade = Rect("Shade", _sheetScroll);
      shade.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
      shade.anchorMin = new Vector2(0.5f, 1f); shade.anchorMax = new Vector2(0.5f, 1f);
      shade.pivot = new Vector2(0.5f, 1f);
      shade.sizeDelta = new Vector2(TalkPaperW, TalkHang);
      shade.anchoredPosition = new Vector2(0f, -28f);
      var shadeImg = shade.gameObject.AddComponent<Image>();
      shadeImg.sprite = BookArt.SheetRollShade; shadeImg.raycastTarget = false;

      RectTransform shield = Rect("Shield", _sheetScroll);
      shield.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
      shield.anchorMin = shield.anchorMax = new Vector2(0.5f, 1f);
      shield.sizeDelta = new Vector2(84f, 84f);
      shield.anchoredPosition = new Vector2(-6f, -14f);
      var shieldImg = shield.gameObject.AddComponent<Image>();
      shieldImg.sprite = BookArt.SheetShield; shieldImg.raycastTarget = false;
      UnityEngine.UI.Shadow dshadow = shield.gameObject.AddComponent<UnityEngine.UI.Shadow>();
      dshadow.effectColor = new Color(0f, 0f, 0f, 0.45f);
      dshadow.effectDistance = new Vector2(0f, -4f);
      TMP_Text rune = T(shield, "\u16cb", 15f, C("#2a1a0c"), F.Rune, TextAlignmentOptions.Center);
      Stretch(rune.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

      RectTransform x = CloseButton(_sheetScroll, HideSheet);
      x.anchorMin = x.anchorMax = x.pivot = new Vector2(1f, 1f);
      x.anchoredPosition = new Vector2(-5f, 8f);
      return paper;
    }

    private static void SheetDraw()
    {
      Sheet s = _sheet;
      HideSheetTip();
      if (_sheetTabs != null) {
        for (int i = _sheetTabs.childCount - 1; i >= 0; i--) {
          GameObject o = _sheetTabs.GetChild(i).gameObject;
          o.transform.SetParent(null); Object.Destroy(o);
        }
        for (int i = 0; i < s.Tabs.Count; i++) SheetTabButton(_sheetTabs, s, i);
        // Fitted after the last knot is laid.
        FitTabs(_sheetTabs, 430f);
      }

      for (int i = _sheetBody.childCount - 1; i >= 0; i--) {
        GameObject o = _sheetBody.GetChild(i).gameObject;
        o.transform.SetParent(null); Object.Destroy(o);
      }
      List<SheetRow> page = null;
      // A page that throws would leave the book drawing nothing at all, so it declares itself and
      // turns into the notice it should have been.
      if (s.Tabs.Count > 0 && s.Tabs[s.Open].Rows != null) {
        try { page = s.Tabs[s.Open].Rows(); }
        catch (Exception e) {
          Npcs.Log($"sheet «{s.Title}», tab «{s.Tabs[s.Open].Title}»: {e}");
          page = new List<SheetRow> { SheetRow.Plain(Lang.T("Не вдалося це прочитати.")) };
        }
      }
      if (page != null) foreach (SheetRow r in page) SheetAdd(_sheetBody, r);
      SheetFit();
    }

    /// <summary>
    /// Measured after the lines are in: the scroll shrinks whole rather than growing past its box.
    /// </summary>
    private static void SheetFit()
    {
      _sheetScroll.localScale = Vector3.one;
      LayoutRebuilder.ForceRebuildLayoutImmediate(_sheetScroll);
      float height = LayoutUtility.GetPreferredHeight(_sheetScroll);
      float limit = 976f;
      _sheetScroll.localScale = Vector3.one * (height > limit ? limit / height : 1f);
    }

    /// <summary>A wide parchment arrow (the page's own art), on a layer of its own because the
    /// art's blank margins leave the mark narrower than the hit box around it.</summary>
    private static Image SheetArrowImage(Transform to, Color c, bool right, float w)
    {
      RectTransform arrow = Rect("Arrow", to);
      Fixed(arrow.gameObject, w, w * 0.5f);
      var img = arrow.gameObject.AddComponent<Image>();
      img.sprite = BookArt.SheetArrow; img.color = c; img.raycastTarget = false;
      if (right) arrow.localRotation = Quaternion.Euler(0f, 0f, 180f);
      return img;
    }

    private static void SheetBack(RectTransform paper, Sheet s)
    {
      RectTransform row = Rect("Back", paper);
      HBox(row, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 2);
      // transparent leaves the paper behind it
      row.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
      Image sheetArrow = SheetArrowImage(row, SRust, false, 18f);
      TMP_Text word = T(row, s.BackWord, 15f, SRust, F.Italic, TextAlignmentOptions.MidlineLeft);
      word.textWrappingMode = TextWrappingModes.NoWrap;
      Flex(word.gameObject);
      Clickable(row.gameObject, s.Back);
      Hover(row.gameObject, new Graphic[] { word, sheetArrow }, SRust);
    }

    /// <summary>The page's title, centred between two rules.</summary>
    private static void SheetName(RectTransform paper, string title)
    {
      RectTransform name = Rect("Name", paper);
      HBox(name, GiftGap, TextAnchor.MiddleCenter, 0, 0, 10, 0);
      foreach (bool left in new[] { true, false }) {
        if (!left) {
          TMP_Text ttl = T(name, title.ToUpperInvariant(), 30f, SName, F.Head,
            TextAlignmentOptions.Center);
          ttl.characterSpacing = ChipTitleH;
          // Ruled to its own width.
          Room(ttl, Mathf.Min(ttl.GetPreferredValues(ttl.text, float.PositiveInfinity,
            float.PositiveInfinity).x + 2f, 390f), BoardDown);
        }
        RectTransform rule = Rect("Rule", name);
        Fixed(rule.gameObject, -1f, 1f);
        Flex(rule.gameObject);
        Image ruled = rule.gameObject.AddComponent<Image>();
        ruled.color = A(PRule, 0.75f); ruled.raycastTarget = false;
      }
    }

    /// <summary>What stands in the hand: on a current line of its own, the marks beneath as
    /// pills packed onto lines, each dot carrying its tone.</summary>
    private static void SheetNowBlock(RectTransform paper, Sheet s)
    {
      RectTransform block = Rect("Now", paper);
      Image box = block.gameObject.AddComponent<Image>();
      box.sprite = BookArt.RoundFine(4f); box.type = Image.Type.Sliced;
      box.color = TBlock; box.raycastTarget = false;
      VBox(block, 6f, TextAnchor.UpperLeft, NwCols, NwCols, BadgeCols, BadgeCols);
      if (s.Now.Length > 0) {
        RectTransform top = Rect("Top", block);
        HBox(top, GiftGap, TextAnchor.UpperLeft);
        TMP_Text word = T(top, Lang.T("ЗАРАЗ"), 13f, SNowWord, F.Head);
        word.characterSpacing = BoardDown;
        Keep(word);
        word.GetComponent<LayoutElement>().minHeight = 24f;
        TMP_Text line = T(top, s.Now, MailTextSize, TBlockInk, F.Body);
        line.textWrappingMode = TextWrappingModes.Normal;
        Flex(line.gameObject);
      }
      if (s.Marks.Count == 0) return;
      float left = BoardLeftW, room = left + 1f;
      RectTransform row = null;
      RectTransform marks = Rect("Marks", block);
      VBox(marks, 4f, TextAnchor.UpperLeft);
      foreach (SheetMark m in s.Marks) {
        RectTransform pill = Rect("Pill", marks);
        Image fill = pill.gameObject.AddComponent<Image>();
        fill.sprite = BookArt.RoundFine(11f); fill.type = Image.Type.Sliced;
        fill.color = A(SPill, 0.75f);
        Outline(pill, BookArt.FrameFine(11f, 1f), A(SNowWord, 0.30f));
        HBox(pill, 6f, TextAnchor.MiddleLeft, 10, BadgeCols, 3, 4);
        RectTransform dotdot = Rect("Dot", pill);
        Fixed(dotdot.gameObject, 8f, 8f);
        Image dot = dotdot.gameObject.AddComponent<Image>();
        dot.sprite = BookArt.Circle; dot.raycastTarget = false;
        dot.color = m.Tone == 3 ? SDotBad : m.Tone == 2 ? SDotWarn : SDotGood;
        TMP_Text txt = T(pill, m.Text, 14.5f,
          C("#f0dfbb"), F.Italic,
          TextAlignmentOptions.MidlineLeft);
        txt.textWrappingMode = TextWrappingModes.NoWrap;
        float w = Mathf.Min(left, txt.GetPreferredValues(m.Text).x + 37f);
        // Packed onto lines the way the browser's flex-wrap packs them: a line opens where this
        // pill would push the last one past the book's width.
        if (row == null || room + 6f + w > left) {
          row = Rect("Line", marks);
          HBox(row, 6f, TextAnchor.UpperLeft);
          room = -6f;
        }
        pill.SetParent(row, false);
        Fixed(pill.gameObject, w, -1f);
        room += 6f + w;
        NoWhy(m.Text, m.Tip);
        SheetHook(pill.gameObject, m.TipHead, m.Tip, m.Click, new[] { (Graphic)txt }, txt.color);
      }
    }

    /// <summary>The cards: each a parchment of its own in an equal share of the row, its kind a
    /// small label, its reading beside a coloured dot.</summary>
    private static void SheetCards(RectTransform paper, List<SheetMark> cards)
    {
      RectTransform row = Rect("Cards", paper);
      HBox(row, 5f, TextAnchor.UpperLeft);
      foreach (SheetMark m in cards) {
        RectTransform at = Rect("Card", row);
        LayoutElement elem = at.gameObject.AddComponent<LayoutElement>();
        elem.flexibleWidth = 1f; elem.preferredWidth = 0f; elem.minWidth = 0f;  // equal shares, like a thirds grid
        elem.minHeight = 54f;
        Image fill = at.gameObject.AddComponent<Image>();
        fill.sprite = BookArt.RoundFine(3f); fill.type = Image.Type.Sliced;
        fill.color = SCard;
        Outline(at, BookArt.FrameFine(3f, 1f), A(PRule, 0.8f));
        VBox(at, 1f, TextAnchor.UpperLeft, 10, 6, 6, 7);
        Shrink(T(at, m.Label, 13.5f, SLabel, F.Italic,
          TextAlignmentOptions.TopLeft), AlertCorner);
        // The reading and the bead it hangs on are one line, and the reading shrinks rather than
        // runs past a narrow card.
        RectTransform state = Rect("State", at);
        HBox(state, 6f, TextAnchor.MiddleLeft);
        RectTransform dotdot = Rect("Dot", state);
        Fixed(dotdot.gameObject, 13f, 13f);
        Image dot = dotdot.gameObject.AddComponent<Image>();
        dot.sprite = BookArt.Circle; dot.raycastTarget = false;
        dot.color = m.Tone == 3 ? SPaperDotBad : m.Tone == 2 ? SPaperDotWarn : SPaperDotGood;
        TMP_Text txt = T(state, m.Text, 18f, PInk, F.Body,
          TextAlignmentOptions.MidlineLeft);
        Shrink(txt, GiftGap);
        NoWhy(m.Label, m.Tip);
        SheetHook(at.gameObject, m.TipHead, m.Tip, m.Click, Array.Empty<Graphic>(),
          PInk, null, fill, SCardLit);
      }
    }

    private static void SheetAttitude(Transform to, SheetRow r)
    {
      RectTransform row = Rect("Attitude", to);
      HBox(row, 8f, TextAnchor.MiddleLeft, 0, 0, 3, 3);
      row.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
      Keep(T(row, Lang.T("до тебе"), TalkHang, SLabel, F.Italic, TextAlignmentOptions.MidlineLeft));
      int tone = Mathf.Clamp(r.Tone, 0, SAttitudeWord.Length - 1);
      TMP_Text word = T(row, r.Text, 18f, SAttitudeWord[tone], F.Body, TextAlignmentOptions.MidlineLeft);
      Keep(word);
      // The bar is the app's own parchment scale, with a mark standing on it.
      RectTransform track = Rect("Bar", row);
      Fixed(track.gameObject, -1f, TalkHang);
      Flex(track.gameObject);
      Image gaugeImg = track.gameObject.AddComponent<Image>();
      gaugeImg.sprite = BookArt.SheetScale; gaugeImg.raycastTarget = false;
      RectTransform at = Rect("At", track);
      at.anchorMin = at.anchorMax = new Vector2(Mathf.Clamp01(r.Share), 0.5f);
      at.sizeDelta = new Vector2(5f, 20f);
      Image mark = at.gameObject.AddComponent<Image>();
      mark.sprite = BookArt.RoundFine(1.5f); mark.type = Image.Type.Sliced;
      mark.color = PInk; mark.raycastTarget = false;
      UnityEngine.UI.Outline edge = at.gameObject.AddComponent<UnityEngine.UI.Outline>();
      edge.effectColor = TPaper;
      edge.effectDistance = new Vector2(1f, 1f);
      SheetHook(row.gameObject, r.TipHead, r.Tip, null, Array.Empty<Graphic>(), SAttitudeWord[tone]);
    }

    private static void SheetTabButton(RectTransform row, Sheet s, int i)
    {
      bool open = i == s.Open;
      RectTransform tab = Rect("Tab", row);
      Image fill = tab.gameObject.AddComponent<Image>();
      fill.sprite = BookArt.RoundFine(4f, true); fill.type = Image.Type.Sliced;
      fill.color = open ? STabOn : STabOff;
      HBox(tab, 0f, TextAnchor.MiddleCenter);
      Color ink = open ? STabOnInk : STabOffInk;
      string dot = s.Tabs[i].Tone == 3 ? " <color=#e0603e>\u2022</color>"
        : s.Tabs[i].Tone == 2 ? " <color=#e0b04a>\u2022</color>" : "";
      TMP_Text txt = T(tab, s.Tabs[i].Title + dot, 13f, ink, F.Head, TextAlignmentOptions.Center);
      txt.characterSpacing = AlertCorner;
      txt.textWrappingMode = TextWrappingModes.NoWrap;
      // The knot's width is the title's own, measured.
      Fixed(tab.gameObject, txt.GetPreferredValues(txt.text).x + 26f, open ? 31f : KnotStep);
      if (open) return;
      int at = i;
      Clickable(tab.gameObject, () => { if (_sheet != null) { _sheet.Open = at; SheetDraw(); } });
      Hover(tab.gameObject, new Graphic[] { txt }, ink);
    }


    private static void SheetAdd(Transform to, SheetRow r)
    {
      switch (r.Kind) {
        case SheetKind.Label:
          TMP_Text label = T(to, r.Text, 14.5f, SRust, F.Italic);
          label.textWrappingMode = TextWrappingModes.NoWrap; break;
        case SheetKind.Text: SheetText(to, r); break;
        case SheetKind.Attitude: SheetAttitude(to, r); break;
        case SheetKind.Plus:
        case SheetKind.Minus: SheetLine(to, r); break;
        case SheetKind.Mind: SheetMindRow(to, r); break;
        case SheetKind.Chips: SheetChips(to, r); break;
        case SheetKind.Pair: SheetPair(to, r); break;
        case SheetKind.Fold: SheetFold(to, r); break;
      }
    }

    /// <summary>A thin rule laid into a column between two things, so neighbouring blocks don't
    /// read as one.</summary>
    private static void SheetRule(Transform to)
    {
      RectTransform rule = Rect("Rule", to);
      Fixed(rule.gameObject, -1f, 1f);
      Image line = rule.gameObject.AddComponent<Image>();
      line.color = A(PRule, 0.45f); line.raycastTarget = false;
    }

    /// <summary>A tone's read ink (bad/warn/good); plain parchment ink for none of them.</summary>
    private static Color ToneInk(int tone) => tone == 3 ? SBad : tone == 2 ? SWarn : tone == 1 ? SGood : PInk;
  }
}
