/*
 * Builds pieces of the raven book's UI: nickname tiles with hover text and a confirmation popup,
 * lines and rule text about rename cost, the back-pouch row, outfit tiles and locked outfit tiles,
 * and camera and pose buttons for the outfit preview. The rename flow goes from NickCell to
 * NickAsk, which opens one popup layer stored in _popup, and from there to Nicks.Choose. Handlers
 * that change nicknames, outfits or poses finish with Show(_tab, true), which rebuilds the current
 * tab so highlights and counts match the new state. The fixed rename numbers (20 percent, 3 days)
 * and the pouch size (5) are written as literals in several methods here, so they are kept in step
 * by hand.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WeldaVex {
  internal static partial class RavenBook {

    /// <summary>
    /// Builds one nickname tile. The chosen tile gets a dark fill and a 2-pixel ring, and other
    /// tiles get a 1-pixel half-transparent border. Every tile gets hover text, but only tiles that
    /// are neither chosen nor a stranger's can be clicked.
    /// </summary>
    static void NickCell(Transform grid, Nicks.Nick n, bool chosen, bool fresh,
                         bool m, ItemDrop.ItemData item, bool stranger) {
      RectTransform cell = Rect("Nick_" + n.Id, grid);
      Color paper = C(Nicks.PaperHex(n.K));
      Box(cell, 6f, chosen ? NickDark : NickPaper, chosen ? NickRing : A(Brown, 0.5f), chosen ? 2f : 1f);
      // The cast compares the enum's underlying values, so any kind declared at or after Gold, or
      // the chosen tile, uses F.Head. Reordering Nicks.Kind changes which names get it.
      TMP_Text t = T(cell, n.Name, 16f,
                     chosen ? NickLight : paper,
                     (int)n.K >= (int)Nicks.Kind.Gold || chosen ? F.Head : F.Body,
                     TextAlignmentOptions.Center);
      Stretch(t.rectTransform, Vector2.zero, Vector2.one, new Vector2(6f, 2f), new Vector2(-6f, -2f));
      t.textWrappingMode = TextWrappingModes.NoWrap;
      // Auto-sizing between 11 and 16 with wrapping off shrinks long names to fit on one line
      // instead of breaking them.
      t.enableAutoSizing = true;
      t.fontSizeMin = 11f;
      t.fontSizeMax = 16f;
      // Нове ім'я: у кутику крапка.
      if (fresh) {
        Image spot = Img(cell, "New", BookArt.Circle, C("#a8843a"));
        // Anchors and pivot at (1,1) pin the 8×8 dot to the top-right corner, and the (-4,-4)
        // offset pulls it inside the tile.
        spot.rectTransform.anchorMin = spot.rectTransform.anchorMax = spot.rectTransform.pivot = new Vector2(1f, 1f);
        spot.rectTransform.sizeDelta = new Vector2(8f, 8f);
        spot.rectTransform.anchoredPosition = new Vector2(-4f, -4f);
      }
      // The text is passed as a lambda, so NickTip runs when Tip invokes it rather than while the
      // tile is built.
      Tip(cell.gameObject, () => NickTip(n, chosen, stranger, m, item));
      if (chosen || stranger) return;
      Clickable(cell.gameObject, () => {
        // The block check runs again at click time. A non-null string is the reason, it is shown
        // through Tell, and no popup opens.
        string busy = Nicks.RenameBlock(Player.m_localPlayer, item, m);
        if (busy != null) { Tell(busy); return; }
        // Перед зміною питає.
        NickAsk(cell, n, m, item);
      });
    }

    // Спливаюче питання біля плашки: «Назвати Хугіна «…»?» з ціною зміни.
    static void NickAsk(RectTransform cell, Nicks.Nick n, bool m, ItemDrop.ItemData item) {
      // Clears any earlier popup and hover text first, so at most one popup layer is held in
      // _popup.
      ClosePopup();
      HideTip();
      if (_root == null) return;
      // The current name is read before any change, so the text below can say it stays in the
      // list.
      Nicks.Nick was = Nicks.Current(item);
      bool free = Nicks.FreeRename(item);
      // Cost is only asked for when the rename is not free. Forcing 0 keeps the Yes caption plain
      // for free renames.
      int cost = free ? 0 : Nicks.RenameCost(item);
      string who = m ? Lang.T("Муніна") : Lang.T("Хугіна");

      RectTransform layer = Rect("NickAsk", _over);
      Stretch(layer, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
      // A fully transparent Image lets the full-screen layer catch clicks, and its Button closes
      // the popup on any click outside the panel.
      layer.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
      layer.gameObject.AddComponent<Button>().onClick.AddListener(ClosePopup);
      _popup = layer.gameObject;
      Image shade = Img(layer, "Shade", BookArt.Round(14f, false), new Color(0f, 0f, 0f, 0.55f));
      shade.type = Image.Type.Sliced;
      RectTransform p = Rect("Panel", layer);
      Box(p, 8f, BookArt.TipBg, Gold, 1f);
      // The panel's own Button has no listener. It takes clicks on the panel so they do not reach
      // the layer's ClosePopup.
      p.gameObject.AddComponent<Button>();
      VBox(p, 10f, TextAnchor.UpperLeft, 16, 16, 14, 14);
      RectTransform head = Rect("Head", p);
      HBox(head, 6f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
      TMP_Text q = T(head, Lang.F("Назвати {0} «<color={1}>{2}</color>»?",
          who, Nicks.Hex(n.K), n.Name), 19f, Gold, F.Head, TextAlignmentOptions.TopLeft);
      // Flexible width makes the question fill the row and pushes the close cross to the right
      // edge.
      q.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
      RectTransform x = Rect("Close", head);
      Fixed(x.gameObject, 22f, 22f);
      Image xi = Img(x, "Cross", BookArt.Cross, Muted);
      Stretch(xi.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
      Clickable(x.gameObject, ClosePopup);

      string price;
      // Three cases: free; a positive trust cost; or zero cost, explained as a full scale, a top
      // level (Need at or below 0), or nothing on the scale to take.
      if (free) {
        price = Lang.F("<color={0}>★ Безкоштовно</color> — без втрати довіри й без очікування.\nПісля неї наступне нове ім'я коштуватиме довіри (ще одну безкоштовну дасть лише заслужене золоте чи легендарне прізвисько).",
          OkHex);
      } else if (cost > 0) {
        price = Lang.F("<color={0}>Довіра −{1}</color> ({2}% шкали до наступного рівня). Рівень не впаде.",
          BadHex, cost, 20);
      } else {
        price = Lang.F("<color={0}>Довіра не зменшиться</color> — {1}", OkHex,
          Trust.Full(item) ? Lang.T("шкала повна й чекає ритуалу.")
          : Trust.Need(item) <= 0f ? Lang.T("рівень уже найвищий.")
          : Lang.T("на шкалі довіри зараз нічого забрати."));
      }
      T(p, price, 14f, BookArt.TipInk, F.Body, TextAlignmentOptions.TopLeft);
      T(p, free ? Lang.T("Очікування після неї не почнеться: якщо передумаєш, знову зміниш одразу, але вже з утратою довіри.")
        : Lang.F("Наступне нове ім'я — лише через {0} ігрові доби.", 3),
        14f, BookArt.TipInk, F.Body, TextAlignmentOptions.TopLeft);
      T(p, Lang.F("Нове ім'я бачитимуть інші гравці: над головою ворона, у чаті й у розмовах воронів.{0}",
        was != null ? Lang.F(" «{0}» лишиться у списку — до нього можна повернутись за тими ж правилами.", was.Name) : ""),
        14f, Muted, F.Body, TextAlignmentOptions.TopLeft);
      RectTransform btns = Rect("Buttons", p);
      HBox(btns, 10f, TextAnchor.MiddleRight, 0, 0, 4, 0);
      Spring(btns);
      // Yes closes the popup before calling Choose. A non-null result is an error message, and the
      // tab is rebuilt either way.
      Action yes = () => {
        ClosePopup();
        string merr = Nicks.Choose(Player.m_localPlayer, item, m, n.Id);
        if (merr != null) Tell(merr);
        Show(_tab, true);
      };
      AskButton(btns, Lang.T("Ні"), false, ClosePopup);
      AskButton(btns, cost > 0 ? Lang.F("Так, довіра −{0}", cost) : Lang.T("Так"), true, yes);
      // The same confirm action is kept in _nickYes as well as being wired to the Yes button.
      _nickYes = yes;

      // With a bottom-centre anchor and pivot, anchoredPosition.y is the panel's bottom edge,
      // measured up from the layer's bottom.
      p.anchorMin = p.anchorMax = new Vector2(.5f, 0f);
      p.pivot = new Vector2(.5f, 0f);
      p.sizeDelta = new Vector2(400f, 0f);
      // Width is fixed at 400 first, and the layout is rebuilt at once, so the preferred height
      // reflects the text that was just added.
      LayoutRebuilder.ForceRebuildLayoutImmediate(p);
      float ph = LayoutUtility.GetPreferredHeight(p);
      p.sizeDelta = new Vector2(400f, ph);
      Vector3[] cw = new Vector3[4];
      // GetWorldCorners returns bottom-left at index 0 and top-right at index 2. Both are
      // converted into _over's local space.
      cell.GetWorldCorners(cw);
      Vector3 bl = _over.InverseTransformPoint(cw[0]), tr = _over.InverseTransformPoint(cw[2]);
      // The default spot is centred over the tile, 10 above its top edge.
      Vector2 at = new Vector2((bl.x + tr.x) * .5f, tr.y + 10f);
      // Example: tile top 700 and height 150 give 710+150=860, which is above 806, so with a tile
      // bottom of 660 the panel moves below to 660-10-150=500.
      if (at.y + ph > 806f) at.y = bl.y - 10f - ph;       //немає місця зверху: знизу
      at.x = Mathf.Clamp(at.x, -392f, 392f);
      // The clamps keep x within ±392 and keep the bottom at 8 or higher, with the top at or below
      // 806.
      at.y = Mathf.Clamp(at.y, 8f, 806f - ph);
      p.anchoredPosition = at;

      shade.rectTransform.anchorMin = shade.rectTransform.anchorMax = p.anchorMin;
      shade.rectTransform.pivot = p.pivot;
      // The shade copies the panel's anchor and pivot. It is 20 wider and 22 taller and moved 8
      // down, so it reaches 10 past each side, 8 below and 14 above.
      shade.rectTransform.sizeDelta = p.sizeDelta + new Vector2(20f, 22f);
      shade.rectTransform.anchoredPosition = at + new Vector2(0f, -8f);
      // Moving the layer last makes it draw above the other children of _over, so it is hit first
      // by clicks.
      layer.SetAsLastSibling();
    }

    /// <summary>
    /// The main button gets a gold fill and no outline. The other gets a clear fill with a 1.5
    /// muted outline. Tint acts on the Image found on the button object.
    /// </summary>
    static void AskButton(Transform row, string caption, bool main, Action click) {
      RectTransform b = Rect("Button", row);
      HBox(b, 0f, TextAnchor.MiddleCenter, 18, 18, 6, 7);
      Box(b, 6f, main ? Gold : new Color(0f, 0f, 0f, 0f), main ? new Color(0f, 0f, 0f, 0f) : Muted,
          main ? 0f : 1.5f);
      TMP_Text l = T(b, caption, 16f, main ? C("#2a1a0c") : BookArt.TipInk, F.Head, TextAlignmentOptions.Center);
      l.textWrappingMode = TextWrappingModes.NoWrap;
      Button btn = b.gameObject.AddComponent<Button>();
      btn.targetGraphic = b.GetComponent<Image>();
      Tint(btn);
      btn.onClick.AddListener(() => click());
    }

    /// <summary>
    /// The reason line is the default text when Why is null, and "За що: " is added only for earned
    /// names. The action line checks, in order: chosen, stranger, a block reason in red, free,
    /// positive cost, zero cost.
    /// </summary>
    static string NickTip(Nicks.Nick n, bool chosen, bool stranger, bool m, ItemDrop.ItemData item) {
      string why = n.Why != null ? (n.Earned != null ? Lang.T("За що: ") : "") + n.Why : Lang.T("Просте ім'я, з яким ворон до тебе прийшов.");
      string act;
      if (chosen) act = Lang.T("Зараз його так звуть.");
      else if (stranger) act = Lang.T("Чужий ворон: ім'я йому дав власник.");
      else {
        string busy = Nicks.RenameBlock(Player.m_localPlayer, item, m);
        // Cost is fetched even when free or blocked, but only the last two branches read it.
        int cost = Nicks.RenameCost(item);
        act = busy != null ? "<color=#FF6B6B>" + busy + "</color>"
          : Nicks.FreeRename(item) ? Lang.F("Клік — назвати так. <color={0}>Безкоштовно.</color> Перед зміною спитає.", OkHex)
          : cost > 0 ? Lang.F("Клік — назвати так: <color=#FF6B6B>довіра −{0}</color>, далі нове ім'я лише через {1} доби. Перед зміною спитає.", cost, 3)
          : Lang.F("Клік — назвати так. Довіра не зменшиться (шкала повна або найвищий рівень), але далі нове ім'я лише через {0} доби. Перед зміною спитає.",
              3);
      }
      return "<b><color=" + Nicks.Hex(n.K) + ">" + n.Name + "</color></b> · " + Nicks.KindName(n.K)
           + "\n\n" + why + "\n\n" + act;
    }

    // Що зараз коштує нове ім'я: безкоштовно, чекання чи втрата довіри.
    static string RenameLine(ItemDrop.ItemData item, bool m) {
      // Order matters: a free rename wins over an away raven and over a running wait, and Away is
      // reported before any wait time.
      if (Nicks.FreeRename(item)) return Lang.F("<color={0}>★ Нове ім'я зараз безкоштовне</color>", GoodHex);
      if (Trust.Away(item)) {
        return Lang.F("<color={0}>Нове ім'я — коли ворон повернеться</color>", MutedHex);
      }
      float wait = Nicks.RenameWait(item);
      if (wait > 0f) {
        return Lang.F("<color={0}>Нове ім'я — через {1}</color>",
          MutedHex, Nicks.WaitText(wait));
      }
      int cost = Nicks.RenameCost(item);
      // A cost of zero or less means no trust loss, but the 3-day interval still follows.
      if (cost <= 0) return Lang.F("Нове ім'я: без втрати довіри · далі раз на {0} доби", 3);
      return Lang.F("Нове ім'я: <color={0}>довіра −{1}</color> · далі раз на {2} доби",
        BadHex, cost, 3);
    }

    static string RenameRules() {
      // Arguments {0}…{5} are GoldHex, 20, 3, OkHex and the Deed and Legend colours. The 20 and 3
      // match the literals in NickAsk, NickTip and RenameLine.
      return Lang.F("<b><color={0}>Зміна імені</color></b>\n\n"
         + "Ворон звикає до свого імені. Нове ім'я забирає "
         + "<color=#FF6B6B>{1}% шкали довіри</color> до наступного рівня "
         + "(рівень не падає), а наступне можна дати лише через {2} ігрові доби.\n\n"
         + "<color={3}>Безкоштовно</color> — без втрати довіри і без очікування:\n"
         + "• перший вибір імені;\n"
         + "• один раз після того, як ворон заслужить <color={4}>золоте</color> чи "
         + "<color={5}>легендарне</color> прізвисько. Кілька заслужених поспіль "
         + "дають лише одну безкоштовну зміну.\n\n"
         + "Коли шкала довіри повна (чекає ритуалу) чи рівень найвищий, "
         + "довіра не зменшується — лишається тільки очікування.",
        GoldHex, 20, 3, OkHex,
        Nicks.Hex(Nicks.Kind.Deed), Nicks.Hex(Nicks.Kind.Legend));
    }


    // ─── Торба на спині ───

    static void PouchRow(Transform col, bool m, ItemDrop.ItemData item, Outfits.Entry pouch) {
      // One card row: a framed 44×44 icon box, a flexible text column and a button on the right.
      RectTransform row = Rect("Pouch", col);
      HBox(row, 12f, TextAnchor.MiddleLeft, 10, 10, 8, 8);
      Box(row, 8f, BookArt.Card, BookArt.CardLine, 1f);
      RectTransform iconBox = Rect("Icon", row);
      Fixed(iconBox.gameObject, 44f, 44f);
      Box(iconBox, 6f, new Color(0f, 0f, 0f, 0f), C("#a8843a"), 1.5f);
      Sprite ic = Outfits.IconOf(pouch);
      // Without a sprite the icon box stays as an empty frame.
      if (ic != null) {
        Image pic = Img(iconBox, "Pic", ic, Color.white);
        pic.preserveAspect = true;
        Stretch(pic.rectTransform, Vector2.zero, Vector2.one, new Vector2(5f, 5f), new Vector2(-5f, -5f));
      }
      RectTransform words = Rect("Words", row);
      VBox(words, 0f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
      words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
      T(words, Lang.T("Торба на спині"), 18f, Ink, F.Head, TextAlignmentOptions.TopLeft);
      // An empty Describe result is shown as the empty-pouch word. Otherwise it is shown as the
      // current contents.
      string holds = RavenPouch.Describe(item);
      T(words, Lang.F("1 клітинка · до {0} шматків їжі · {1}", 5,
        holds.Length > 0 ? Lang.F("зараз {0}", holds) : Lang.T("порожня")),
        14f, Brown, F.Body, TextAlignmentOptions.TopLeft);
      RectTransform b = DarkButton(row, Lang.T("Торба"), () => {
        // A non-null result from Open is a message passed to Tell. No rebuild follows.
        string e = RavenPouch.Open(Player.m_localPlayer, m);
        if (e != null) Tell(e);
      });
      Tip(b.gameObject, () => Lang.F("Відкрити торбу поруч із сумкою: поклади їжу (до {0} шматків). Голодний ворон поїсть із неї сам.", 5));
    }

    static string OpensTip(int slot) {
      var rows = new System.Collections.Generic.List<string>();
      // Levels 3 through 6 are scanned, with one pass over the catalog per level. Example: two
      // listed entries for this slot at level 4 and none at level 3 give the single row for 4 with
      // count 2.
      for (int lv = 3; lv < 7; lv++) {
        int count = 0;
        foreach (var e in Outfits.Catalog())
          if (e.Slot == slot && Outfits.Listed(e) && Outfits.UnlockLevel(e) == lv) count++;
        if (count > 0) rows.Add(Lang.F("{0}-й рівень — {1}", lv, count));
      }
      // With no rows, the list part collapses to an empty string and only the ritual note remains.
      return Lang.F("<b>Що відкриється</b>\n\n{0}Після кожного ритуалу на рівнях {1}–{2} ворон може принести від Одіна ще одну річ — свою: у кожного ворона інший набір.",
                    rows.Count > 0 ? string.Join("\n", rows.ToArray()) + "\n\n" : "", 3, 6);
    }

    static void OutfitCell(Transform grid, Outfits.Entry e, ItemDrop.ItemData item, bool munin) {
      // A tile counts as worn when the slot's WornOpen value equals this entry's prefab.
      bool worn = Outfits.WornOpen(item, e.Slot) == e.Prefab;

      RectTransform tile = Rect("Outfit_" + e.Prefab, grid);
      Box(tile, 6f,
        worn ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card,
        worn ? C("#a8843a") : new Color(0.227f, 0.141f, 0.078f, 0.35f), 1.5f);
      Sprite ic = Outfits.IconOf(e);
      if (ic != null) {
        Image iconPic = Img(tile, "Icon", ic, Color.white);
        Stretch(iconPic.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(9f, 9f), new Vector2(-9f, -9f));
        iconPic.preserveAspect = true;
      } else {
        var txt = T(tile, e.Name, 14f, Ink, F.Body, TextAlignmentOptions.Center);
        Stretch(txt.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
        txt.enableAutoSizing = true; txt.fontSizeMin = 9f; txt.fontSizeMax = 14f;
      }
      if (Outfits.IsNew(item, e)) {
        Image spot = Img(tile, "New", BookArt.Circle, C("#a8843a"));
        spot.rectTransform.anchorMin = spot.rectTransform.anchorMax = spot.rectTransform.pivot = new Vector2(1f, 1f);
        spot.rectTransform.sizeDelta = new Vector2(9f, 9f);
        spot.rectTransform.anchoredPosition = new Vector2(-5f, -5f);
      }
      // The "ok" mark appears only while Outfits.Tuning is on and the entry is Ready.
      if (Outfits.Tuning && Outfits.Ready(e, munin)) {
        var okMark = T(tile, "<b>ok</b>", 12f, Good, F.Body, TextAlignmentOptions.TopLeft);
        Stretch(okMark.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 2f), new Vector2(-2f, -2f));
      }
      // Only gear entries that are not OwnHat, outside tuning, are treated as bag items. Counting
      // and take-off-to-bag apply only to them.
      bool thing = e.Gear != null && !Outfits.OwnHat(e) && !Outfits.Tuning;
      int have = thing ? Outfits.CountInBag(Player.m_localPlayer, e) : 0;
      // Example: 2 in the bag shows ×2, and 1 shows ×1 only while worn. 1 in the bag and not worn
      // shows no badge.
      if (have > 1 || have == 1 && worn) {
        var count = T(tile, "×" + have, 13f, Ink, F.Body, TextAlignmentOptions.BottomRight);
        Stretch(count.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-5f, -2f));
      }
      string gives = e.Gear == null ? null :
        RavenGear.IsPouch(e.Gear.Key) ? Lang.F("Поклади туди їжу — до {0} шматків. Коли ворон зголодніє, поїсть із неї сам.", 5) :
        GearFx.Text(e.Gear.Id);
      // The last line is chosen from worn, thing and have, all captured when the tile was built.
      // The return-to-bag note needs thing and Paid.
      Tip(tile.gameObject, () => "<b>" + e.Name + "</b>"
        + (e.Gear != null && !string.IsNullOrEmpty(e.Gear.Note) ? "\n" + e.Gear.Note : "")
        + (gives != null ? "\n\n" + gives : "")
        + "\n" + (worn ? Lang.F("надіте · клік — зняти{0}", thing && Outfits.Paid(item, e.Slot) ? Lang.T(" (повернеться в сумку)") : "")
                  : thing && have > 0 ? Lang.T("у сумці · клік — надіти") : Lang.T("клік — надіти")));
      Clickable(tile.gameObject, () => {
        string gear = null;
        if (thing && worn) {
          gear = Outfits.TakeOff(Player.m_localPlayer, munin, e.Slot);
        } else if (thing && Outfits.CountInBag(Player.m_localPlayer, e) > 0) {
          gear = GearDress.Start(Player.m_localPlayer, munin, Outfits.InBag(Player.m_localPlayer, e));
        } else {
          // Non-item entries toggle: a worn tile clears the slot, and otherwise it sets this
          // prefab.
          Outfits.Choose(munin, e.Slot, worn ? null : e.Prefab);
        }
        // A null result from TakeOff means success, so the slot is cleared too. A non-null message
        // leaves the slot as it is.
        if (thing && worn && gear == null) Outfits.Choose(munin, e.Slot, null);
        if (gear != null) Tell(gear);
        // Uses the build-time worn value: putting on marks this prefab as being edited, and taking
        // off clears it.
        _editing = worn ? null : e.Prefab;
        Show(_tab, true);
      });
    }

    // Річ, що відкриється лише на вищому рівні довіри.
    static void LockedCell(Transform grid, Outfits.Entry e) {
      // Faint fill and border. The icon is drawn at 30% alpha with a larger bottom inset, which
      // leaves room for the level label.
      RectTransform tile = Rect("Later_" + e.Prefab, grid);
      Box(tile, 6f, new Color(0.227f, 0.141f, 0.078f, 0.08f), new Color(0.227f, 0.141f, 0.078f, 0.3f), 1.5f);
      Sprite ic = Outfits.IconOf(e);
      if (ic != null) {
        Image pic = Img(tile, "Icon", ic, new Color(1, 1, 1, 0.3f));
        Stretch(pic.rectTransform, Vector2.zero, Vector2.one, new Vector2(14f, 18f), new Vector2(-14f, -8f));
        pic.preserveAspect = true;
      }
      // Both the label and the hover text read UnlockLevel, so they show the same level.
      var lvl = T(tile, Lang.F("рівень {0}", Outfits.UnlockLevel(e)), 13f, Bad, F.Body, TextAlignmentOptions.Bottom);
      Stretch(lvl.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
      Tip(tile.gameObject, () => Lang.F("<b>{0}</b>\nвідкриється на {1}-му рівні довіри",
        e.Name, Outfits.UnlockLevel(e)));
    }

    // Кнопки огляду: кути камери, масштаб і пози ворона.
    static void PreviewButtons(RectTransform left) {
      RectTransform row1 = Rect("Views", left);
      // The two rows sit at fixed y 536 and 568 in the left column, each 28 tall. With forced
      // width expansion, buttons share the row width evenly.
      At(row1, 0f, 536f, ColumnW, 28f);
      HorizontalLayoutGroup r1 = HBox(row1, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
      r1.childForceExpandWidth = true;
      SmallButton(row1, Lang.T("Спереду"), false, () => OutfitStage.View(180f, 0.15f));
      // The side angle depends on _dressMunin: 90 when it is set, 270 otherwise.
      SmallButton(row1, Lang.T("Збоку"), false, () => OutfitStage.View(_dressMunin ? 90f : 270f, 0.15f));
      SmallButton(row1, Lang.T("Ззаду"), false, () => OutfitStage.View(0f, 0.15f));
      // The top view reuses the front angle of 180 and raises the second argument from 0.15 to 6.
      SmallButton(row1, Lang.T("Згори"), false, () => OutfitStage.View(180f, 6f));
      // The zoom steps are reciprocal: one − then one + gives 1/1.25 × 1.25 = 1, back to the same
      // zoom.
      SmallButton(row1, "−", false, () => OutfitStage.ZoomBy(1f / 1.25f));
      SmallButton(row1, "+", false, () => OutfitStage.ZoomBy(1.25f));

      RectTransform row2 = Rect("Poses", left);
      At(row2, 0f, 568f, ColumnW, 28f);
      HorizontalLayoutGroup r2 = HBox(row2, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
      r2.childForceExpandWidth = true;
      // The second argument is each button's highlight state. The rebuild after each click
      // refreshes it.
      SmallButton(row2, Lang.T("Обертати"), OutfitStage.Spin, () => { OutfitStage.Go(); Show(_tab, true); });
      SmallButton(row2, Lang.T("Стоп"), OutfitStage.Still, () => { OutfitStage.Stop(); Show(_tab, true); });
      // A for loop shares its variable across iterations, so copying it to n gives each lambda its
      // own index.
      for (int i = 0; i < OutfitStage.ModeNames.Length; i++) { int n = i;
        // Choosing any mode except index 1 also clears Still.
        SmallButton(row2, OutfitStage.ModeNames[i], OutfitStage.Mode == n, () => { OutfitStage.Mode = n; if (n != 1) OutfitStage.Still = false; Show(_tab, true); });
      }
    }
  }
}
