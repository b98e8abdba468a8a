/*
 * Builds the raven-rune page of the guild book: rune slots and the gold seal drawn on each raven's
 * side, the popup cards they open, and the Tree window. A slot or seal click opens a card. Each
 * card is built by first calling ClosePopup and HideTip, then OpenCard, then filling its Paper and
 * Foot areas, and last calling PlaceCard at the clicked rect. A choice in a card calls RuneBook or
 * GiftUp, shows any returned message with Tell, and redraws the current tab with Show(_tab, true)
 * so every widget rereads state. Shared static state includes the glow-material cache, the last
 * confirm action in _nickYes, the raven remembered in _dressMunin, and the _tw fields that drive
 * the Tree window between OpenTree, the throttled tick and CloseTreeWindow.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    /// <summary>
    /// Шкіра Книги гільдії для рун ворона: питання про руни й золоті руни, комірки рун,
    /// печатка золотих рун і вікно Дерева.
    /// </summary>
    internal static partial class RavenBook
    {
        /// <summary>Золота руна в дар ворона: спершу ворон, потім дар, потім підтвердження.</summary>
        private static void GoldAsk(RectTransform at, bool? munin, string gift)
        {
            // Every level re-enters this method with more arguments filled in, so the previous
            // card is closed first and the same anchor `at` is passed on, which keeps each step in
            // the same place.
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            if (_root == null || p == null) return;

            // One card is reused for all three levels; only its title, body and buttons depend on
            // which of munin and gift are null.
            Card a = OpenCard("GoldAsk", Lang.T("Золота руна"), 460f, true);
            RectTransform pp = a.Paper;
            pp.GetComponent<VerticalLayoutGroup>().spacing = 8f;
            RectTransform af = a.Foot;

            // Рівень 1: на якого ворона.
            if (munin == null)
            {
                T(pp, Lang.T("Золота руна — у дар якого ворона?"), 21f, PInk, F.Head,
                  TextAlignmentOptions.TopLeft);
                // True is tried first, so Munin's button comes before Hugin's; a raven that is not
                // worn gets no button.
                foreach (bool y in new[] { true, false })
                {
                    ItemDrop.ItemData it = Trust.Worn(y);
                    if (it == null) continue;
                    bool m = y;
                    // The label shows how many of the five gold slots this raven already uses, for
                    // example "Munin (2/5)".
                    CardButton(af, Lang.F("{0} ({1}/{2})",
                        Plugin.RavenName(m), GiftUp.Used(it), 5), true,
                        delegate { GoldAsk(at, m, null); }, "ᚨ");
                }
                // Shown only when neither raven is worn, which is exactly the case where the loop
                // above added no buttons.
                if (Trust.Worn(false) == null && Trust.Worn(true) == null)
                    T(pp, Lang.T("Жодного ворона нема на плечі."), 15f, PSoft, F.Italic,
                      TextAlignmentOptions.TopLeft);
            }
            // Рівень 2: у який дар.
            else if (gift == null)
            {
                // munin is non-null here, so the raven is fixed and the card lists only that
                // raven's gifts.
                bool m = munin.Value;
                ItemDrop.ItemData it = Trust.Worn(m);
                T(pp, Lang.F("Який дар {0} покращити?", m ? Lang.T("Муніна") : Lang.T("Хугіна")),
                  21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(pp, Lang.F("Золотих рун у ньому: {0} з {1}.", GiftUp.Used(it), 5),
                  15f, PSoft, F.Body, TextAlignmentOptions.TopLeft);
                // Only gifts that belong to this raven and are listed in GiftUp.Upgradable get a
                // row.
                foreach (RavenAbility ab in RavenAbilities.All)
                {
                    if (ab.Munin != m || !GiftUp.Upgradable.Contains(ab.Id)) continue;
                    RavenAbility one = ab;
                    // Level 0 means no gold rune yet and is shown as a dash; higher levels are
                    // shown as Roman numerals.
                    int lv = GiftUp.LevelIn(it, ab.Id);
                    // A null result means the player may invest; any other value is the reason
                    // they can't, which greys the row, is shown in red in the tooltip and removes
                    // the click.
                    string why = GiftUp.CanInvest(p, m, ab.Id);
                    RectTransform c = PaperChoice(pp, false, why == null);
                    HBox(c, 8f, TextAnchor.MiddleLeft, 10, 10, 5, 5);
                    TMP_Text t = T(c, ab.Plain, 17f, why == null ? PInk : PSoft,
                                   F.Head, TextAlignmentOptions.TopLeft);
                    t.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                    T(c, lv > 0 ? GiftUp.Roman(lv) : "—", 16f, lv > 0 ? BookArt.GoldInk : PSoft,
                      F.Head, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
                    // Спливаюча з усіма рівнями дару.
                    Tip(c.gameObject, () => "<b>" + one.Plain + "</b>\n\n" + GiftUp.LevelsText(one.Id)
                        + (why != null ? "\n\n<color=#FF6B6B>" + why + "</color>" : ""));
                    // Нестача — без кліку взагалі.
                    if (why == null) Clickable(c.gameObject,
                        () => GoldAsk(at, m, one.Id));
                }
                // Goes back to level 1 by clearing both the raven and the gift.
                AskButton(af, Lang.T("Назад"), false, () => GoldAsk(at, null, null));
            }
            // Рівень 3: чи покращити саме цей дар.
            else
            {
                bool m = munin.Value;
                RavenAbility d = RavenAbilities.Find(gift);
                // The level asked about is the next one, worked out from the raven's current
                // level: a gift now at II is offered as III.
                int lv = GiftUp.LevelIn(Trust.Worn(m), gift) + 1;
                T(pp, Lang.F("«{0}» {1} — рівень {2}?",
                    d != null ? d.Plain : gift, Plugin.RavenName(m), GiftUp.Roman(lv)),
                  21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(pp, GiftUp.LevelsText(gift), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
                // The red hex written in the literal is swapped for BadHex after translation, so
                // the warning uses the book's shared bad-ink colour.
                T(pp, Lang.T("<color=#FF6B6B>Назавжди.</color> Золоту руну з дару "
                    + "вже не витягти: вона лишиться в цьому вороні, навіть якщо "
                    + "віддаси його іншому.").Replace("#FF6B6B", BadHex), 15f, PInk,
                  F.Body, TextAlignmentOptions.TopLeft);
                // lv is captured before Invest runs, so the success message names the level that
                // was just reached.
                Action yes = delegate
                {
                    ClosePopup();
                    // A non-null string from Invest is shown instead of the success text.
                    string m2 = GiftUp.Invest(Player.m_localPlayer, m, gift);
                    Tell(m2 ?? Lang.F("Золота руна в дарі «{0}»: рівень {1}.",
                        d != null ? d.Plain : gift, GiftUp.Roman(lv)));
                    // The full tab redraw makes the seal, gift levels and unspent gold count
                    // reflect the investment.
                    Show(_tab, true);    // перечитати стан
                };
                AskButton(af, Lang.T("Назад"), false, () => GoldAsk(at, m, null));
                CardButton(af, Lang.T("Так, назавжди"), true, yes, "ᚨ");
                // The confirm action is also kept in _nickYes, so other code of this class can run
                // it without the button.
                _nickYes = yes;
            }
            // The card is positioned against the rect that opened the first level, because `at` is
            // passed through every level.
            PlaceCard(a, at);
        }

        /// <summary>Руна на ворона: зняти її або повісити на того чи іншого ворона.</summary>
        private static void RuneAsk(RectTransform cell, RuneDef r, WearDef eff)
        {
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            if (_root == null || p == null) return;
            // WornBy returns 0 when no raven wears the rune, 1 for Hugin and 2 for Munin; the
            // checks below depend on this mapping.
            int here = RuneBook.WornBy(p, r.Id);

            Card a = OpenCard("RuneAsk", Lang.T("Руна"), 440f, true);
            RectTransform pp = a.Paper;
            T(pp, Glyph(r) + Lang.T(r.Name) + " — <color=" + GoldInkHex + ">" + eff.Name + "</color>",
              21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
            // The rune's kind name is looked up by casting its kind to an index into KindOne.
            T(pp, Lang.F("Одна руна — на одному вороні. Якщо на ньому вже висить інша {0}, "
                + "ця стане замість неї.", Lang.T(RuneBook.KindOne[(int)r.Kind])),
              15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            RectTransform af = a.Foot;
            // "Take off" is offered only when the rune currently hangs on some raven.
            if (here != 0)
                AskButton(af, Lang.T("Зняти"), false,
                    delegate { ClosePopup(); string m2 = RuneBook.TakeOff(p, r.Id);
                               if (m2 != null) Tell(m2);
                               Show(_tab, true); });
            // Munin is tried first; a raven that is not worn gets no button.
            foreach (bool m in new[] { true, false })
            {
                if (Trust.Worn(m) == null) continue;  // якщо ворона нема — його рядка нема
                // `on` is true for the raven that already wears this rune; its button gets a check
                // mark and is passed false for its highlight flag.
                bool on = here == (m ? 2 : 1);
                AskButton(af, (on ? "✓ " : "") + Plugin.RavenName(m), !on, delegate
                {
                    ClosePopup();
                    // Clicking the raven that already wears the rune does nothing but close the
                    // card and redraw.
                    if (!on)
                    {
                        string m2 = RuneBook.PutOn(p, r.Id, m);
                        // A null result from PutOn counts as success, and the raven is then
                        // remembered in _dressMunin; otherwise the message is shown.
                        if (m2 != null) Tell(m2); else _dressMunin = m;
                    }
                    Show(_tab, true);
                });
            }
            PlaceCard(a, cell);
        }

        /// <summary>Камінь руни: PNG-зображення на клітинці (для власного kind-а —
        /// "{kind}_closed"/"{kind}", або загально — "rune_stone{_closed}").</summary>
        private static Sprite StoneArt(int kind, bool open, out bool ownClosed)
        {
            // ownClosed reports whether a real closed-stone picture was found, so the caller knows
            // whether to tint an open picture grey instead.
            ownClosed = false;
            if (!open)
            {
                // A kind-specific closed picture is preferred, then the generic closed picture;
                // either one sets ownClosed.
                Sprite c = BookArt.Picture(StoneNames[kind] + "_closed")
                        ?? BookArt.Picture("rune_stone_closed");
                if (c != null) { ownClosed = true; return c; }
            }
            // Open stones, and closed ones with no closed art, use the kind picture or the generic
            // stone; this may still be null, and callers must handle that.
            return BookArt.Picture(StoneNames[kind]) ?? BookArt.Picture("rune_stone");
        }

        /// <summary>Сяйливий варіант матеріалу шрифту: шар Underlay у кольорі сяйва каменя.
        /// Кожен шрифт, рід і стан має свою копію матеріалу.</summary>
        private static Material GlowMat(TMP_FontAsset f, int kind, bool lit)
        {
            if (f == null || f.material == null) return null;
            // Packs font, kind and lit state into one key: eight values per font, kind*2 plus 1
            // when lit. For example ID 100, kind 2, lit gives 805. This keeps kinds 0 to 3 of one
            // font apart.
            int key = f.GetInstanceID() * 8 + kind * 2 + (lit ? 1 : 0);
            Material m;
            // A cached material that Unity has destroyed compares equal to null and is rebuilt
            // below instead of being reused.
            if (_glowMats.TryGetValue(key, out m) && m != null)
            {
                // Уже є — лише оновити атлас.
                m.SetTexture(ShaderUtilities.ID_MainTex,
                    f.material.GetTexture(ShaderUtilities.ID_MainTex));
                return m;
            }
            // The font's own material is copied, not changed, so plain text using the same font
            // stays without an underlay.
            m = new Material(f.material);
            // The copy is hidden from the hierarchy and left out of scene saving; it lives in the
            // static cache.
            m.hideFlags = HideFlags.HideAndDontSave;
            m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            // The glow uses the stone's kind colour; lit stones get a stronger alpha and a wider
            // dilate than stones that are only open.
            Color c = StoneGlow[kind]; c.a = lit ? 0.95f : 0.6f;
            m.SetColor(ShaderUtilities.ID_UnderlayColor, c);
            m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.7f);        // щоб видно було
            m.SetFloat(ShaderUtilities.ID_UnderlayDilate, lit ? 0.6f : 0.3f);
            _glowMats[key] = m;
            return m;
        }

        /// <summary>Камінь руни в центрі комірки. state: 0 закритий,
        /// 1 відкритий, 2 сяючий. Повертає false, якщо зображення каменя нема.</summary>
        private static bool RuneStone(RectTransform cell, int kind, string glyph,
            int state, float bottom, float glyphSize)
        {
            bool ownClosed;
            Sprite art = StoneArt(kind, state > 0, out ownClosed);
            if (art == null) return false;
            // Grey tint applies only to a closed stone drawn with open art; real closed art is
            // drawn in its own colours.
            Image disc = Img(cell, "Stone", art,
                (state == 0 && !ownClosed)
                    ? new Color(0.45f, 0.45f, 0.45f, 0.7f)        // загасла — тьмяніша
                    : Color.white);
            // The picture spills 7 units past the cell on every side; `bottom` moves its lower
            // edge so the caller can keep room below.
            float edge = 7f;
            Stretch(disc.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(-edge, bottom + -edge), new Vector2(edge, edge));
            disc.preserveAspect = true;
            disc.raycastTarget = false;

            Color gold = StoneGlow[kind];
            // Closed glyphs are near-black; open ones mix the kind colour toward white by 40%, and
            // glowing ones by 70%.
            TMP_Text sym = T(cell, glyph, glyphSize,
                state == 0
                    ? new Color(0.05f, 0.04f, 0.03f, 0.75f)
                    : Color.Lerp(gold, Color.white, state == 2 ? 0.7f : 0.4f),
                F.Rune, TextAlignmentOptions.Center);
            // Adding the same offset to both anchors shifts the whole glyph box by a fraction of
            // the cell, so each kind's glyph sits on its own gem spot.
            Vector2 g = StoneGem[kind];
            Stretch(sym.rectTransform, g, Vector2.one + g, new Vector2(0f, bottom),
                    Vector2.zero);
            sym.raycastTarget = false;
            sym.textWrappingMode = TextWrappingModes.NoWrap;
            // Відкритий камінь — руна з сяйвом по контуру.
            if (state > 0)
            {
                // GlowMat returns null when the font or its material is missing; the glyph then
                // keeps the plain font material.
                Material glowMat = GlowMat(sym.font, kind, state == 2);
                if (glowMat != null)
                {
                    sym.fontSharedMaterial = glowMat;
                    sym.extraPadding = true;   // інакше світло обривається по краях поля
                }
            }
            return true;
        }

        /// <summary>Яка руна цього роду дає вбрання id (або null).</summary>
        private static string RuneOn(RuneBook.Data d, WearKind k, string id)
        {
            // An empty id means the slot holds nothing, so no rune can match.
            if (id.Length == 0) return null;
            // The first matching rune in the player's order wins if more than one gives the same
            // item. Only runes with a known definition are returned.
            foreach (string ru in d.Order)
            {
                RuneDef df = RuneBook.Def(ru);
                if (df != null && df.Kind == k && d.WearFor(ru) == id) return ru;
            }
            return null;
        }

        /// <summary>Скільки відкритих рун і в'язей цього роду є в гравця.</summary>
        private static int RunesOfKind(RuneBook.Data d, WearKind k)
        {
            int n = 0;
            foreach (string ru in d.Order)
            {
                RuneDef df = RuneBook.Def(ru);
                // A rune counts only once EffectOf has given it an effect; runes not yet lit are
                // skipped.
                if (df != null && df.Kind == k && RuneBook.EffectOf(d, ru) != null) n++;
            }
            // Binds stored in the book count toward the same kind as runes, so a player with only
            // a bind still gets a clickable slot.
            foreach (string bind in d.Binds)
            {
                WearDef w = WearCatalog.FindBind(bind);
                if (w != null && w.Kind == k) n++;
            }
            return n;
        }

        /// <summary>Одна комірка руни відповідного роду на вороні; назва над нею або
        /// під нею (nameAbove), клік — вибір руни.</summary>
        private static void RuneSlot(RectTransform left, Player p, bool m,
                                     ItemDrop.ItemData item, WearKind k,
                                     float x, float y, bool nameAbove)
        {
            RuneBook.Data d = RuneBook.Of(p);
            // The raven's item stores one id per kind, and an empty string means that kind's slot
            // is empty.
            string id = RavenWear.Of(item)[k];
            // Because RuneOn returns only ids with a known definition, RuneBook.Def(rune) used
            // below is never null.
            string rune = RuneOn(d, k, id);           // руна цього роду, що горить на ньому
            WearDef eff = id.Length > 0 ? WearCatalog.Find(k, id) : null;
            // В'язь з Книги: вбрання є, а руни під ним нема.
            bool bound = rune == null && eff != null && WearCatalog.FindBind(id) != null;
            // The slot counts as filled only when the worn id resolves to a catalogue item and is
            // backed by either a rune or a bind.
            bool on = eff != null && (rune != null || bound);
            // The number of lit runes and binds of this kind decides between an empty slot marked
            // "+" and a blank, dead one.
            int have = RunesOfKind(d, k);

            RectTransform cell = Rect("Rune" + (int)k, left);
            At(cell, x, y, 88f, RowNext);
            // With the name above, the diamond is anchored at the cell's bottom and raised 38
            // units; otherwise it hangs 38 units below the top, leaving the other end for the
            // name.
            Vector2 gap = new Vector2(0f, nameAbove ? 38f : -38f);
            Vector2 pivot = new Vector2(0.5f, nameAbove ? 0f : 1f);

            Image halo = Img(cell, "Shade", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.35f));
            halo.rectTransform.anchorMin = halo.rectTransform.anchorMax = pivot;
            halo.rectTransform.sizeDelta = new Vector2(78f, 78f);
            halo.rectTransform.anchoredPosition = gap + new Vector2(0f, -4f);
            halo.raycastTarget = false;
            // The glyph is the rune's own glyph, the bind mark for a bind, "+" when something
            // could be hung, or nothing.
            string shown = rune != null ? RuneBook.Def(rune).Glyph
                         : bound ? "ᛝ" : have > 0 ? "+" : "";
            RectTransform dia = Rect("Diamond", cell);
            dia.anchorMin = dia.anchorMax = pivot;
            dia.anchoredPosition = gap;
            dia.sizeDelta = new Vector2(70f, 70f);
            // A filled slot is first drawn as a glowing stone; if it is empty or has no stone art,
            // a 52-unit square turned 45 degrees is drawn as a diamond instead.
            if (!on || !RuneStone(dia, (int)k, shown, 2, 0f, 26f))
            {
                dia.sizeDelta = new Vector2(52f, 52f);
                dia.localEulerAngles = new Vector3(0f, 0f, 45f);
                // Filled diamonds are dark with a gold rim; empty ones are parchment-coloured with
                // a fainter outline when nothing of this kind is owned.
                Box(dia, 6f, on ? C("#3a2c1c")
                      : have > 0 ? C("#efe3c4") : C("#e2d4b2"),
                    on ? C("#a8843a")
                      : A(Ink, have > 0 ? 0.5f : 0.22f), on ? 2f : 1.5f);
                TMP_Text glyphT = T(cell, shown, on ? 28f : 24f,
                    on ? Gold : A(Ink, 0.4f), on ? F.Rune : F.Body, TextAlignmentOptions.Center);
                glyphT.rectTransform.anchorMin = glyphT.rectTransform.anchorMax = pivot;
                glyphT.rectTransform.sizeDelta = new Vector2(52f, 52f);
                glyphT.rectTransform.anchoredPosition = gap;
                glyphT.raycastTarget = false;
            }
            TMP_Text nameT = T(cell, Lang.T(WearCatalog.KindNames[(int)k]), 15f, Ink, F.Head,
                nameAbove ? TextAlignmentOptions.Top : TextAlignmentOptions.Bottom);
            Stretch(nameT.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            nameT.raycastTarget = false;

            // The tooltip text is built in a lambda, so it is assembled only when the tip is
            // shown, from the values captured when the slot was drawn.
            string kind = Lang.T(RuneBook.KindTitles[(int)k]);
            Tip(dia.gameObject, () =>
            {
                string t = "<b>" + kind + "</b> · " + Lang.T(RuneBook.KindWhat[(int)k]);
                // For a filled slot, the tip names the rune, or "bind" when there is none, plus
                // the item and its description if it has one.
                if (on) t += "\n\n" + (rune != null
                    ? Glyph(RuneBook.Def(rune)) + Lang.T(RuneBook.Def(rune).Name) : Lang.T("В'язь"))
                    + " — <color=#E6C77C>" + eff.Name + "</color>"
                    + (eff.Desc.Length > 0 ? "\n" + eff.Desc : "");
                else if (have == 0) return t + "\n\n" + Lang.T("Жодна така руна ще не горить. "
                    + "Руни дає Одін за доручення — «Шлях Одіна».");
                // This line is reached when the slot is filled or when runes of this kind are
                // owned; the diamond gets a click only in those same cases.
                return t + "\n\n" + Lang.T("Клік — яку руну повісити.");
            });
            // Без рун у сумці алмазик порожній, глухий — нічого й питати.
            if (have > 0 || on)
                Clickable(dia.gameObject, delegate { RuneSlotAsk(dia, m, k); });
        }

        /// <summary>Вибір руни чи в'язі цього роду для ворона, або «Зняти».</summary>
        private static void RuneSlotAsk(RectTransform at, bool m, WearKind k)
        {
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = Trust.Worn(m);
            // A raven taken off since the slot was drawn makes the card silently not open.
            if (_root == null || p == null || item == null) return;
            RuneBook.Data d = RuneBook.Of(p);
            string id = RavenWear.Of(item)[k];

            Card a = OpenCard("RuneSlotAsk", Lang.T(RuneBook.KindTitles[(int)k]), 460f, true);
            RectTransform pp = a.Paper;
            pp.GetComponent<VerticalLayoutGroup>().spacing = 6f;
            T(pp, Lang.F("{0} — {1}", Lang.T(RuneBook.KindTitles[(int)k]),
                         Plugin.RavenName(m)), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
            // A non-null text means the raven is not on the shoulder; it is shown as a warning,
            // but choices are still listed.
            string gone = Shoulder.NotOnShoulder(p, m);
            if (gone != null) T(pp, gone, 15f, BookArt.Bad, F.Italic, TextAlignmentOptions.TopLeft);

            // Runes are listed in the player's order, only those of this kind that are already
            // lit.
            foreach (string ru in d.Order)
            {
                RuneDef def = RuneBook.Def(ru);
                if (def == null || def.Kind != k) continue;
                WearDef ef = RuneBook.EffectOf(d, ru);
                // A rune with no effect has not lit yet, so it can't be chosen.
                if (ef == null) continue;          // ще не відкрилась — в сумці її нема
                string rid = ru;
                // A row is marked current when its effect id equals the id worn in this slot; `by`
                // tells which raven holds it elsewhere.
                SlotChoice(pp, Glyph(def) + Lang.T(def.Name), ef, ef.Id == id,
                           RuneBook.WornBy(p, ru),
                           () => RuneBook.PutOn(p, rid, m));
            }
            // В'язі цього роду з Книги гільдії.
            foreach (string bind in d.Binds)
            {
                // Binds of this kind follow the runes and use the bind calls for their position
                // and for hanging.
                WearDef bw = WearCatalog.FindBind(bind);
                if (bw == null || bw.Kind != k) continue;
                string bid = bind;
                // BindOn is passed where SlotChoice expects the same 0/1/2 raven code that WornBy
                // gives.
                SlotChoice(pp, Lang.T("В'язь"), bw, bw.Id == id, RuneBook.BindOn(p, bind),
                           () => RuneBook.PutBind(p, bid, m));
            }

            RectTransform af = a.Foot;
            // The current occupant is found again, so "Take off" knows whether to remove a rune or
            // a bind.
            string rune = RuneOn(d, k, id);
            // Matches the bind test in RuneSlot: no rune behind the item, a non-empty id, and that
            // id in the bind catalogue.
            bool boundHere = rune == null && id.Length > 0 && WearCatalog.FindBind(id) != null;
            if (rune != null || boundHere)
                AskButton(af, Lang.T("Зняти"), false,
                    delegate { ClosePopup();
                               // A rune is removed by its rune id; a bind is removed by the worn
                               // id, which here is the bind id.
                               string m2 = rune != null ? RuneBook.TakeOff(p, rune)
                                                        : RuneBook.TakeOffBind(p, id);
                               if (m2 != null) Tell(m2);
                               Show(_tab, true); });
            // Back only closes the card; the slot page under it is left unchanged.
            AskButton(af, Lang.T("Назад"), false, ClosePopup);
            PlaceCard(a, at);
        }

        /// <summary>Рядок-кандидат у вікні вибору руни: клік — на ворона;
        /// там, де вона вже висить, — «✓», без кліка</summary>
        private static void SlotChoice(RectTransform panel, string rune, WearDef w, bool here,
                                       int by, System.Func<string> put)
        {
            // The current row is drawn highlighted, and every row is passed true for its enabled
            // flag.
            RectTransform row = PaperChoice(panel, here, true);
            HBox(row, 8f, TextAnchor.MiddleLeft, 10, 10, 5, 5);
            TMP_Text t = T(row, rune + " — <color=" + (here ? GoldHex : GoldInkHex) + ">"
                + w.Name + "</color>", 17f, here ? PCream : PInk, F.Head, TextAlignmentOptions.TopLeft);
            t.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            t.raycastTarget = false;
            // by is 2 for Munin and 1 for Hugin, the same codes as WornBy; 0 leaves the end label
            // empty.
            string end = here ? "✓"      // той самий ворон: запит без дії був би лукавством
                       : by == 2 ? Lang.T("на Муніні")
                       : by == 1 ? Lang.T("на Хугіні") : "";
            if (end.Length > 0)
            {
                TMP_Text e2 = T(row, end, 14f, here ? Gold : PSoft, F.Italic, TextAlignmentOptions.TopLeft);
                e2.textWrappingMode = TextWrappingModes.NoWrap;
                e2.raycastTarget = false;
            }
            // The current row gets no click, so choosing what is already hung cannot start an
            // action.
            if (here) return;
            Clickable(row.gameObject, delegate
            {
                ClosePopup();
                // put runs the caller's PutOn or PutBind; a non-null string is shown as the
                // message, and the tab is redrawn either way.
                string m2 = put();
                if (m2 != null) Tell(m2);
                Show(_tab, true);
            });
        }

        /// <summary>Печатка золотих рун ворона: кільце, заливка, руна й підпис «Золото n/5».</summary>
        private static void GoldSeal(RectTransform left, Player p, bool m,
                                     ItemDrop.ItemData item, float x, float y)
        {
            RuneBook.Data d = RuneBook.Of(p);
            // The maximum of 5 is written directly here, in the caption and in the tooltip.
            int used = GiftUp.Used(item);
            // The seal is hidden until the raven has gold invested or the player has ever earned
            // gold.
            if (used == 0 && d.GoldEver == 0) return;

            RectTransform row = Rect("Gold", left);
            At(row, x, y, 88f, RowNext);
            RectTransform dia = Rect("Seal", row);
            // The seal hangs from the top centre of its row, 38 units down, leaving the bottom for
            // the caption.
            dia.anchorMin = dia.anchorMax = new Vector2(0.5f, 1f);
            dia.sizeDelta = new Vector2(62f, 62f);
            dia.anchoredPosition = new Vector2(0f, -38f);
            Image ring = Img(dia, "Ring", BookArt.Circle, C("#a8843a"));
            Stretch(ring.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The fill sits 2 units inside the ring so the ring shows as a border; it turns dark
            // gold once any gold is used.
            Image fill = Img(dia, "Fill", BookArt.Circle,
                used > 0 ? new Color(0.55f, 0.42f, 0.16f, 1f) : C("#efe3c4"));
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(2f, 2f), new Vector2(-2f, -2f));
            fill.raycastTarget = false;
            TMP_Text sym = T(dia, "ᚨ", 28f, used > 0 ? C("#ffe3a0") : A(GoldInk, 0.6f),
                             F.Rune, TextAlignmentOptions.Center);
            Stretch(sym.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            sym.raycastTarget = false;
            // For example, three invested runes read "Gold 3/5".
            TMP_Text cap = T(row, Lang.F("Золото {0}/{1}", used, 5), 14f,
                             GoldInk, F.Head, TextAlignmentOptions.Bottom);
            Stretch(cap.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            cap.raycastTarget = false;

            Tip(ring.gameObject, () =>
            {
                // The tip lists each invested gift with its Roman level, falling back to the raw
                // key when the gift is unknown.
                List<string> names = new List<string>();
                foreach (KeyValuePair<string, int> kv in GiftUp.Of(item))
                {
                    RavenAbility ab = RavenAbilities.Find(kv.Key);
                    names.Add((ab != null ? ab.Plain : kv.Key) + " " + GiftUp.Roman(kv.Value));
                }
                // The count of unspent gold is added only when there is some, matching when the
                // seal can be clicked.
                return Lang.F("<b>Золоті руни {0}</b> · {1} із {2}",
                        m ? Lang.T("Муніна") : Lang.T("Хугіна"), used, 5)
                    + "\n\n" + (names.Count > 0 ? string.Join(", ", names.ToArray())
                                                : Lang.T("Ще жодної в дарах."))
                    + (d.Gold > 0 ? "\n\n" + Lang.F(
                        "У тебе невкладених: {0}. Клік — у який дар.", d.Gold) : "");
            });
            // Є невкладені — печатка сяє, клік веде до вибору дару.
            if (d.Gold > 0)
            {
                // Clicking opens the gold card at level 2 for this raven, skipping the raven
                // choice; the seal's rect is the anchor.
                ring.gameObject.AddComponent<BookGlow>();
                Clickable(ring.gameObject, delegate { GoldAsk(dia, m, null); });
            }
        }

        /// <summary>Руна тим самим шрифтом, що на каменях, для вставки в текст.</summary>
        private static string Glyph(RuneDef r)
        {
            // The rune font is the one the stones use, so glyphs in running text match the stones.
            TMP_FontAsset f = FontOf(F.Rune);
            // Without the rune font the glyph and its trailing space are both dropped, not shown
            // in the body font.
            return f == null ? "" : "<font=\"" + f.name + "\">" + r.Glyph + "</font> ";
        }

        /// <summary>Абзац «Шляху Одіна» про руни; h — початок тексту.</summary>
        private static string RunesHelp(string h)
        {
            // The number of notches per rune comes from RuneBook.NotchesPerRune, so the text
            // follows that value.
            return Lang.F("{0}Руни дає Одін за свої доручення. За кожне виконане доручення на різі "
                + "з'являються зарубки, а коли їх {1}, загоряється одна руна — навмання з тих, "
                + "що ще не відкриті. Що саме вона дасть, вирішується тієї миті й лишається за нею "
                + "назавжди: у різних гравців та сама руна дає різне.\n\n"
                + "<b>Руни Фреї</b> фарбують пір'я, очі й полиск. "
                + "<b>Руни Бальдра</b> дають ефект, що завжди з вороном. "
                + "<b>Руни Геймдаля</b> лишають слід, коли ворон летить.\n\n"
                + "На вороні висить по одній руні кожного роду, а кожна руна — лише на одному вороні. "
                + "Перевісити можна будь-коли: клік по руні. Руни — твої, а не ворона: "
                + "віддаси ворона, і він їх не понесе.",
                h, RuneBook.NotchesPerRune);
        }
        // ---- Вікно Дерева ----
        internal static bool TreeWindowOpen {
            // The window is hidden rather than destroyed when closed, so open means the root
            // exists and is active.
            get { return _twRoot != null && _twRoot.activeSelf; }
        }

        /// <summary>
        /// Opens the Tree window for one tree view, first closing the book and other raven windows
        /// so only one is on screen.
        /// </summary>
        internal static void OpenTree(TreeView v)
        {
            // The book, nest window and orders menu are closed so they can't sit over or under
            // this overlay.
            if (IsOpen) Close();
            CloseNestWindow();
            OrdersMenu.CloseNow();
            // The game font is read from the inventory UI once, from the recipe name if set or
            // else the player name, and passed to the book's font cache.
            if (_gameFont == null && InventoryGui.instance != null)
            {
                TMP_Text src = InventoryGui.instance.m_recipeName != null
                               ? InventoryGui.instance.m_recipeName
                               : InventoryGui.instance.m_playerName;
                _gameFont = src != null ? src.font : null;
                BookArt.Fonts(_gameFont);        // спільний кеш Книги — актуальний
            }
            // The canvas is built on the first open only and then reused, since closing only
            // deactivates it.
            if (_twRoot == null)
            {
                _twRoot = new GameObject("RavenWatch_TreeWindow", typeof(RectTransform));
                Canvas c = _twRoot.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sort order keeps the window above other screen-space overlays that use
                // lower orders.
                c.sortingOrder = 30002;
                CanvasScaler s = _twRoot.AddComponent<CanvasScaler>();
                // Scales from a 1920x1080 layout matched fully on height, so the window keeps its
                // size relative to screen height at any aspect ratio.
                s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                s.referenceResolution = new Vector2(1920f, 1080f);
                s.matchWidthOrHeight = 1f;
                _twRoot.AddComponent<GraphicRaycaster>();
                // The root survives scene loads, so it is built only once per session.
                UnityEngine.Object.DontDestroyOnLoad(_twRoot);

                // A full-screen 40% black layer dims the world behind the window.
                RectTransform dim = Rect("Dim", _twRoot.transform);
                Image scr = dim.gameObject.AddComponent<Image>();
                Stretch(scr.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                scr.color = new Color(0f, 0f, 0f, 0.4f);
            }
            // Інше дерево — суміш починається заново.
            if (_twAt != v) _twMix.Clear();
            // The mix is kept when the same tree is reopened and cleared when a different tree is
            // opened.
            _twAt = v;
            // An empty stamp never equals TreeStamp's result, which always contains colons, so no
            // stamp from an earlier tree can hide a change.
            _twStamp = "";
            _twSaid = "";
            _twRoot.SetActive(true);
            TreeWindowDraw();
        }

        /// <summary>
        /// Hides the window and forgets the tree and the mix; the canvas is kept for the next open.
        /// </summary>
        internal static void CloseTreeWindow()
        {
            // The mix is cleared here as well, so reopening even the same tree after closing
            // starts a new mix.
            if (_twRoot != null) _twRoot.SetActive(false);
            _twAt = null;
            _twMix.Clear();
        }

        /// <summary>
        /// Called every frame: the close checks run every time, while redraw checks run at most
        /// every 0.3 seconds.
        /// </summary>
        private static void TreeWindowTick()
        {
            if (!TreeWindowOpen) return;
            Player p = Player.m_localPlayer;
            // The window closes on death, on Escape, when the inventory or menu opens, or when the
            // player is no longer near the tree.
            if (p == null || p.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible()
                || RavenKeys.Down(KeyCode.Escape) || _twAt == null || !_twAt.Near(p))
            { CloseTreeWindow(); return; }
            // Throttled to about three checks per second, since building the stamp touches several
            // systems.
            if (Time.time < _twNext) return;
            _twNext = Time.time + 0.3f;
            // Redraws only when a part of the stamp has changed since the last draw.
            if (TreeStamp(p) != _twStamp) TreeWindowDraw();
        }

        /// <summary>
        /// Joins rune version, catalogue stamp, mix, said-text length, rest minutes left and the
        /// player's seat count into one string.
        /// </summary>
        private static string TreeStamp(Player p)
        {
            // Rest time is rounded up to whole minutes, so 61 seconds gives 2 and 60 gives 1; the
            // stamp changes about once a minute. For said text, only the length counts, so a
            // same-length change does not trigger a redraw.
            return RuneBook.Version + ":" + WearCatalog.Stamp + ":"
                + string.Join("+", _twMix.ToArray()) + ":"
                + _twSaid.Length + ":" + Mathf.CeilToInt(RavenTree.RestLeft(p, _twAt.transform.position) / 60f)
                + ":" + SeatZone.Mine(p, _twAt.Perch).Count;
        }
    }
}
