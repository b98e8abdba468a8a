/*
 * Draws the rune and gold-rune parts of the raven book: rune slots and gold seals beside each
 * raven, cells for gold runes already laid into gifts, and the small cards that open from them. A
 * click on a slot, seal or cell closes any popup, builds a card with OpenCard and anchors it with
 * PlaceCard. Card buttons call RuneBook or GiftUp, show any returned error string through Tell,
 * and redraw the current tab with Show(_tab, true). GoldAsk is a three-step card that re-enters
 * itself with more arguments filled in. Stones come from StoneArt pictures and glow materials
 * cached in _glowMats, with a plain boxed fallback wherever no picture exists.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // A gold rune already laid into a gift: the gold stone with its rune,
        // and the gift's level in Roman figures under it.
        static void SpentGoldCell(Transform grid, bool munin, string gift, int level)
        {
            RectTransform r = Rect("GoldIn", grid);
            Color ink = BookArt.RavenInk(munin);
            TMP_Text laid;
            // RuneStone gets kind 3 and state 1 (lit). When it returns true it has already drawn
            // the stone and glyph, so only the level badge and the tip follow.
            if (!RuneStone(r, 3, "ᚨ", 1, 13f, 22f))
            {
                // No stone picture: the rune is drawn in a plain box instead.
                Box(r, 6f, new Color(ink.r, ink.g, ink.b, 0.12f), new Color(ink.r, ink.g, ink.b, 0.6f), 2f);
                laid = T(r, "ᚨ", 30f, ink, F.Rune, TextAlignmentOptions.Center);
                // The 4-unit bottom inset lifts the fallback rune above the level badge.
                Stretch(laid.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 4f), Vector2.zero);
            }
            // The Roman level is bottom-aligned with a 2-unit inset, so it sits under the rune in
            // the same cell.
            TMP_Text badge = T(r, GiftUp.Roman(level), 11f, ink, F.Body, TextAlignmentOptions.Bottom);
            Stretch(badge.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, 2f), Vector2.zero);
            // Find may return null for an unknown gift id. The raw id is then shown in the tip
            // instead of a plain name.
            RavenAbility ability = RavenAbilities.Find(gift);
            string name = ability != null ? ability.Plain : gift;
            // The tip text is built inside a lambda, so names and translation are read only when
            // the tip is shown.
            Tip(((Component)r).gameObject, () => Lang.F("<b>Золота руна · вкладена</b>\n\n{0}, дар «{1}» — рівень {2}.",
                new object[] { Plugin.RavenName(munin), name, GiftUp.Roman(level) }));
        }

        // ========================================================
        //  The little windows
        // ========================================================

        // Investing a gold rune, one step at a time: which raven, then which
        // gift, then the final word. A step left open is asked on this card.
        static void GoldAsk(RectTransform at, bool? munin, string gift)
        {
            // Closing the popup and tip first makes each step replace the previous card instead of
            // stacking on it.
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            // With no book root or no local player, the call draws nothing.
            if (_root == null || p == null) return;
            Card c = OpenCard("GoldAsk", Lang.T("Золота руна"), 460f, true, false);
            RectTransform panel = c.Paper;
            panel.GetComponent<VerticalLayoutGroup>().spacing = 8f;
            RectTransform foot = c.Foot;
            // Step one: no raven chosen yet.
            if (!munin.HasValue)
            {
                T(panel, Lang.T("Золота руна — у дар якого ворона?"), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                // true is tried before false, so that raven's button comes first in the footer.
                foreach (bool w in new[] { true, false })
                {
                    ItemDrop.ItemData worn = Trust.Worn(w);
                    // A raven that is not worn gets no button.
                    if (worn == null) continue;
                    // Choosing a raven re-enters GoldAsk with that raven and no gift, which leads
                    // to step two. The label shows GiftUp.Used against 5.
                    CardButton(foot, Lang.F("{0} ({1}/{2})", new object[] { Plugin.RavenName(w), GiftUp.Used(worn), 5 }), true,
                        () => GoldAsk(at, w, null), "ᚨ", true);
                }
                // When neither raven is worn, the footer stays empty and only this note is shown.
                if (Trust.Worn(false) == null && Trust.Worn(true) == null)
                    T(panel, Lang.T("Жодного ворона нема на плечі."), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            }
            else if (gift == null)
            {
                // Step two: the raven is known, the gift is not.
                bool m = munin.Value;
                ItemDrop.ItemData worn = Trust.Worn(m);
                T(panel, Lang.F("Який дар {0} покращити?", new object[] { m ? Lang.T("Муніна") : Lang.T("Хугіна") }), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(panel, Lang.F("Золотих рун у ньому: {0} з {1}.", new object[] { GiftUp.Used(worn), 5 }), 15f, PSoft, F.Body, TextAlignmentOptions.TopLeft);
                foreach (RavenAbility ab in RavenAbilities.All)
                {
                    // Only abilities whose Munin flag matches this raven and whose Id is in
                    // GiftUp.Upgradable get a row.
                    if (ab.Munin != m || !GiftUp.Upgradable.Contains(ab.Id)) continue;
                    int level = GiftUp.LevelIn(worn, ab.Id);
                    // CanInvest returns null when investing is allowed, and otherwise a reason. A
                    // reason dims the row, is added in red to the tip, and leaves the row
                    // unclickable.
                    string why = GiftUp.CanInvest(p, m, ab.Id);
                    RectTransform row = PaperChoice(panel, false, why == null);
                    HBox(row, 8f, TextAnchor.MiddleLeft, 10, 10, 5, 5);
                    TMP_Text title = T(row, ab.Plain, 17f, why == null ? PInk : PSoft, F.Head, TextAlignmentOptions.TopLeft);
                    title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                    // Level 0 shows a dash instead of a Roman figure. No wrapping keeps the figure
                    // on one line at the row's right.
                    T(row, level > 0 ? GiftUp.Roman(level) : "—", 16f, level > 0 ? BookArt.GoldInk : PSoft, F.Head, TextAlignmentOptions.TopLeft)
                        .textWrappingMode = TextWrappingModes.NoWrap;
                    Tip(row.gameObject, () => "<b>" + ab.Plain + "</b>\n\n" + GiftUp.LevelsText(ab.Id)
                        + (why != null ? "\n\n<color=#FF6B6B>" + why + "</color>" : ""));
                    if (why == null)
                        Clickable(row.gameObject, () => GoldAsk(at, m, ab.Id));
                }
                // Back re-enters GoldAsk with nothing chosen, returning to step one.
                AskButton(foot, Lang.T("Назад"), false, () => GoldAsk(at, null, null));
            }
            else
            {
                // Step three: raven and gift are both chosen, so this is the confirmation.
                bool m = munin.Value;
                RavenAbility ability = RavenAbilities.Find(gift);
                string label = ability != null ? ability.Plain : gift;
                // next is the current level plus one. For example, a gift at level 2 asks for III.
                int next = GiftUp.LevelIn(Trust.Worn(m), gift) + 1;
                T(panel, Lang.F("«{0}» {1} — рівень {2}?", new object[] { label, Plugin.RavenName(m), GiftUp.Roman(next) }), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(panel, GiftUp.LevelsText(gift), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
                // Replace swaps the literal colour in the translated text for BadHex. This only
                // takes effect if the translation keeps that literal colour.
                T(panel, Lang.T("<color=#FF6B6B>Назавжди.</color> Золоту руну з дару вже не витягти: вона лишиться в цьому вороні, навіть якщо віддаси його іншому.").Replace("#FF6B6B", BadHex),
                    15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
                // The card closes before investing. Tell then shows either Invest's error or the
                // success line, and the tab is redrawn so the seal count and cells update.
                Action yes = () =>
                {
                    ClosePopup();
                    string err = GiftUp.Invest(Player.m_localPlayer, m, gift);
                    // The success line reuses next, computed before Invest ran.
                    Tell(err ?? Lang.F("Золота руна в дарі «{0}»: рівень {1}.", new object[] { label, GiftUp.Roman(next) }));
                    Show(_tab, true);
                };
                // Back keeps the raven and clears the gift, returning to step two.
                AskButton(foot, Lang.T("Назад"), false, () => GoldAsk(at, m, null));
                CardButton(foot, Lang.T("Так, назавжди"), true, yes, "ᚨ", true);
                // The same confirm action is also kept in _nickYes, replacing whatever it held.
                _nickYes = yes;
            }
            // Every step is placed against the same at rect, which is passed through each
            // re-entry.
            PlaceCard(c, at, false, default(Vector2?));
        }

        // One rune, and which raven it hangs on.
        static void RuneAsk(RectTransform cell, RuneDef r, WearDef eff)
        {
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            if (_root == null || p == null) return;
            // WornBy is read as 0 for not worn, 1 for the false raven and 2 for the true raven,
            // matching the check below.
            int wornBy = RuneBook.WornBy(p, r.Id);
            Card c = OpenCard("RuneAsk", Lang.T("Руна"), 440f, true, false);
            RectTransform panel = c.Paper;
            T(panel, Glyph(r) + Lang.T(r.Name) + " — <color=#7a5514>" + eff.Name + "</color>", 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
            // KindOne is indexed by the rune's kind cast to int, to name the kind in the message.
            T(panel, Lang.F("Одна руна — на одному вороні. Якщо на ньому вже висить інша {0}, ця стане замість неї.",
                new object[] { Lang.T(RuneBook.KindOne[(int)r.Kind]) }), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            RectTransform foot = c.Foot;
            // A take-off button only appears when the rune hangs on some raven.
            if (wornBy != 0)
                AskButton(foot, Lang.T("Зняти"), false, () =>
                {
                    ClosePopup();
                    string err = RuneBook.TakeOff(p, r.Id);
                    if (err != null) Tell(err);
                    Show(_tab, true);
                });
            foreach (bool w in new[] { true, false })
            {
                // Ravens that are not worn get no button.
                if (Trust.Worn(w) == null) continue;
                // on marks the raven that already carries this rune. Its button gets a check mark,
                // and its click only closes and redraws.
                bool on = wornBy == (w ? 2 : 1);
                AskButton(foot, (on ? "✓ " : "") + Plugin.RavenName(w), !on, () =>
                {
                    ClosePopup();
                    if (!on)
                    {
                        // PutOn returns an error string or null. Only on success is _dressMunin
                        // set to the chosen raven.
                        string err = RuneBook.PutOn(p, r.Id, w);
                        if (err != null) Tell(err);
                        else _dressMunin = w;
                    }
                    Show(_tab, true);
                });
            }
            PlaceCard(c, cell, false, default(Vector2?));
        }

        // ========================================================
        //  Rune stones
        // ========================================================

        // A stone's own picture, or the shared one. A dark stone prefers a
        // closed picture of its own and says so through ownClosed.
        static Sprite StoneArt(int kind, bool open, out bool ownClosed)
        {
            ownClosed = false;
            // Closed pictures are only looked for when the stone is dark.
            if (!open)
            {
                // The kind's own closed picture is tried first, then the shared closed one.
                // ownClosed becomes true for either, which stops RuneStone from greying it.
                Sprite closed = BookArt.Picture(StoneNames[kind] + "_closed") ?? BookArt.Picture("rune_stone_closed");
                if (closed != null)
                {
                    ownClosed = true;
                    return closed;
                }
            }
            // Otherwise the open picture for the kind, then the shared one. The result is null if
            // neither exists.
            return BookArt.Picture(StoneNames[kind]) ?? BookArt.Picture("rune_stone");
        }

        // The rune font's material with a coloured underlay behind the glyph,
        // kept per font, kind and brightness.
        static Material GlowMat(TMP_FontAsset font, int kind, bool lit)
        {
            // No font or material means no glow. RuneStone then keeps the font's own material.
            if (font == null || font.material == null) return null;
            // The key packs font, kind and brightness. For example, instance id 10, kind 3, lit
            // gives 10*8 + 6 + 1 = 87.
            int key = font.GetInstanceID() * 8 + kind * 2 + (lit ? 1 : 0);
            Material mat;
            // The null check also catches a cached material that has since been destroyed. The
            // entry is then rebuilt.
            if (_glowMats.TryGetValue(key, out mat) && mat != null)
            {
                // A cached material re-copies the main texture from the font's current material,
                // so it follows atlas changes.
                mat.SetTexture(ShaderUtilities.ID_MainTex, font.material.GetTexture(ShaderUtilities.ID_MainTex));
                return mat;
            }
            mat = new Material(font.material);
            // HideAndDontSave keeps the copy out of the hierarchy and scene saves, and keeps it
            // from being unloaded with the scene.
            mat.hideFlags = HideFlags.HideAndDontSave;
            mat.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            Color glow = StoneGlow[kind];
            // Lit stones get a stronger, wider underlay: alpha 0.95 and dilate 0.6, against 0.6
            // and 0.3.
            glow.a = lit ? 0.95f : 0.6f;
            mat.SetColor(ShaderUtilities.ID_UnderlayColor, glow);
            mat.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.7f);
            mat.SetFloat(ShaderUtilities.ID_UnderlayDilate, lit ? 0.6f : 0.3f);
            _glowMats[key] = mat;
            return mat;
        }

        // A stone with its glyph; state 0 is dark, 1 lit, 2 bright. False when
        // there is no stone picture to draw.
        static bool RuneStone(RectTransform cell, int kind, string glyph, int state, float bottom, float glyphSize)
        {
            bool ownClosed;
            Sprite art = StoneArt(kind, state > 0, out ownClosed);
            // Returning false lets callers draw their own boxed fallback instead.
            if (art == null) return false;
            // A dark stone without a closed picture of its own is tinted grey and half clear. Lit
            // stones and own closed pictures show untinted.
            Image stone = Img(cell, "Stone", art, state == 0 && !ownClosed ? new Color(0.45f, 0.45f, 0.45f, 0.7f) : Color.white);
            float pad = 7f;
            // The stone spills 7 units past the cell's sides and top, and its bottom is raised by
            // bottom minus 7.
            Stretch(stone.rectTransform, Vector2.zero, Vector2.one, new Vector2(-pad, bottom - pad), new Vector2(pad, pad));
            stone.preserveAspect = true;
            stone.raycastTarget = false;
            Color glow = StoneGlow[kind];
            TMP_Text text = T(cell, glyph, glyphSize,
                state == 0 ? new Color(0.05f, 0.04f, 0.03f, 0.75f) : Color.Lerp(glow, Color.white, state == 2 ? 0.7f : 0.4f),
                F.Rune, TextAlignmentOptions.Center);
            Vector2 gem = StoneGem[kind];
            // Both anchors shift by StoneGem, so the glyph moves by that fraction of the cell onto
            // the stone's gem. Its bottom offset matches the stone's.
            Stretch(text.rectTransform, gem, Vector2.one + gem, new Vector2(0f, bottom), Vector2.zero);
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            if (state > 0)
            {
                // Only lit (1) and bright (2) glyphs get the underlay material. State 2 picks the
                // lit variant.
                Material mat = GlowMat(text.font, kind, state == 2);
                if (mat != null)
                {
                    text.fontSharedMaterial = mat;
                    // extraPadding gives the underlay room so it is not clipped at the glyph's
                    // edges.
                    text.extraPadding = true;
                }
            }
            return true;
        }

        // The rune of this kind whose effect is the one worn, if any.
        static string RuneOn(RuneBook.Data d, WearKind k, string id)
        {
            // An empty id means nothing of this kind is worn.
            if (id.Length == 0) return null;
            foreach (string rid in d.Order)
            {
                RuneDef def = RuneBook.Def(rid);
                // The first rune in d.Order of this kind whose assigned effect equals the worn id
                // is returned.
                if (def != null && def.Kind == k && d.WearFor(rid) == id) return rid;
            }
            return null;
        }

        // Lit runes and binds of this kind the player owns.
        static int RunesOfKind(RuneBook.Data d, WearKind k)
        {
            int count = 0;
            foreach (string rid in d.Order)
            {
                RuneDef def = RuneBook.Def(rid);
                // A rune counts only when EffectOf gives it an effect.
                if (def != null && def.Kind == k && RuneBook.EffectOf(d, rid) != null) count++;
            }
            foreach (string bid in d.Binds)
            {
                WearDef bind = WearCatalog.FindBind(bid);
                // Each bind entry of this kind adds one, so repeated ids in Binds are each
                // counted.
                if (bind != null && bind.Kind == k) count++;
            }
            return count;
        }

        /// <summary>
        /// Draws one kind's rune slot beside a raven: a shade disc, a stone or diamond showing what
        /// is worn, the kind's name above or below, and a tip. The slot opens RuneSlotAsk when
        /// there is anything to choose or remove.
        /// </summary>
        static void RuneSlot(RectTransform left, Player p, bool m, ItemDrop.ItemData item, WearKind k, float x, float y, bool nameAbove)
        {
            RuneBook.Data book = RuneBook.Of(p);
            // id is the effect worn in this kind's place on the raven. An empty id means none.
            string id = RavenWear.Of(item)[k];
            string rune = RuneOn(book, k, id);
            WearDef eff = id.Length > 0 ? WearCatalog.Find(k, id) : null;
            // bound means an effect is worn that no rune supplies, but a bind with that id exists.
            bool bound = rune == null && eff != null && WearCatalog.FindBind(id) != null;
            // A slot counts as filled only when the worn id is found in the catalog, and a rune or
            // a bind accounts for it.
            bool on = eff != null && (rune != null || bound);
            int have = RunesOfKind(book, k);
            RectTransform slot = Rect("Rune" + (int)k, left);
            At(slot, x, y, 88f, RowNext);
            // The disc sits 38 units from the top edge, or from the bottom edge when the name goes
            // above.
            Vector2 pos = new Vector2(0f, nameAbove ? 38f : -38f);
            Vector2 anchor = new Vector2(0.5f, nameAbove ? 0f : 1f);
            Image shade = Img(slot, "Shade", BookArt.SoftDisc, new Color(0f, 0f, 0f, 0.35f));
            shade.rectTransform.anchorMin = shade.rectTransform.anchorMax = anchor;
            shade.rectTransform.sizeDelta = new Vector2(78f, 78f);
            shade.rectTransform.anchoredPosition = pos + new Vector2(0f, -4f);
            shade.raycastTarget = false;
            // The glyph is the rune's own, the bind mark, a plus when runes of this kind are owned
            // but none is worn, or empty.
            string glyph = rune != null ? RuneBook.Def(rune).Glyph : bound ? "ᛝ" : have > 0 ? "+" : "";
            RectTransform dia = Rect("Diamond", slot);
            dia.anchorMin = dia.anchorMax = anchor;
            dia.anchoredPosition = pos;
            dia.sizeDelta = new Vector2(70f, 70f);
            // Empty slots never reach RuneStone, so they always take the diamond fallback. Filled
            // ones use it only when no stone picture exists.
            if (!on || !RuneStone(dia, (int)k, glyph, 2, 0f, 26f))
            {
                // No stone to show: a diamond box with the glyph on it.
                dia.sizeDelta = new Vector2(52f, 52f);
                // Shrinking to 52 and turning 45 degrees makes the square box read as a diamond.
                dia.localEulerAngles = new Vector3(0f, 0f, 45f);
                Box(dia, 6f, on ? C("#3a2c1c") : have > 0 ? C("#efe3c4") : C("#e2d4b2"),
                    on ? C("#a8843a") : A(Ink, have > 0 ? 0.5f : 0.22f), on ? 2f : 1.5f);
                // The mark is parented to the slot, not to the rotated diamond, so the glyph stays
                // upright.
                TMP_Text mark = T(slot, glyph, on ? 28f : 24f, on ? Gold : A(Ink, 0.4f), on ? F.Rune : F.Body, TextAlignmentOptions.Center);
                mark.rectTransform.anchorMin = mark.rectTransform.anchorMax = anchor;
                mark.rectTransform.sizeDelta = new Vector2(52f, 52f);
                mark.rectTransform.anchoredPosition = pos;
                mark.raycastTarget = false;
            }
            TMP_Text title = T(slot, Lang.T(WearCatalog.KindNames[(int)k]), 15f, Ink, F.Head,
                nameAbove ? TextAlignmentOptions.Top : TextAlignmentOptions.Bottom);
            Stretch(title.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            title.raycastTarget = false;
            string kind = Lang.T(RuneBook.KindTitles[(int)k]);
            Tip(dia.gameObject, () =>
            {
                string tip = "<b>" + kind + "</b> · " + Lang.T(RuneBook.KindWhat[(int)k]);
                if (on)
                    tip += "\n\n" + (rune != null ? Glyph(RuneBook.Def(rune)) + Lang.T(RuneBook.Def(rune).Name) : Lang.T("В'язь"))
                        + " — <color=#E6C77C>" + eff.Name + "</color>" + (eff.Desc.Length > 0 ? "\n" + eff.Desc : "");
                else if (have == 0)
                    return tip + "\n\n" + Lang.T("Жодна така руна ще не горить. Руни дає Одін за доручення — «Шлях Одіна».");
                return tip + "\n\n" + Lang.T("Клік — яку руну повісити.");
            });
            // The slot is clickable when runes of the kind are owned, or when something is worn
            // that could be removed.
            if (have > 0 || on)
                Clickable(dia.gameObject, () => RuneSlotAsk(dia, m, k));
        }

        // Every rune and bind of one kind the player owns, for one raven's slot.
        static void RuneSlotAsk(RectTransform at, bool m, WearKind k)
        {
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData worn = Trust.Worn(m);
            // The card needs the raven to be worn, because its current effect is read from the
            // item.
            if (_root == null || p == null || worn == null) return;
            RuneBook.Data book = RuneBook.Of(p);
            string id = RavenWear.Of(worn)[k];
            Card c = OpenCard("RuneSlotAsk", Lang.T(RuneBook.KindTitles[(int)k]), 460f, true, false);
            RectTransform panel = c.Paper;
            panel.GetComponent<VerticalLayoutGroup>().spacing = 6f;
            T(panel, Lang.F("{0} — {1}", new object[] { Lang.T(RuneBook.KindTitles[(int)k]), Plugin.RavenName(m) }), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
            // NotOnShoulder returns a note or null. The note is shown, but the choices are still
            // listed.
            string away = Shoulder.NotOnShoulder(p, m);
            if (away != null)
                T(panel, away, 15f, BookArt.Bad, F.Italic, TextAlignmentOptions.TopLeft);
            foreach (string rid in book.Order)
            {
                RuneDef def = RuneBook.Def(rid);
                // Runes of other kinds, or without an effect yet, are skipped.
                WearDef eff = def != null && def.Kind == k ? RuneBook.EffectOf(book, rid) : null;
                if (eff == null) continue;
                // A row is marked here when its effect is the one worn. Its put action hangs the
                // rune on this raven.
                SlotChoice(panel, Glyph(def) + Lang.T(def.Name), eff, eff.Id == id, RuneBook.WornBy(p, rid),
                    () => RuneBook.PutOn(p, rid, m));
            }
            foreach (string bid in book.Binds)
            {
                WearDef bind = WearCatalog.FindBind(bid);
                if (bind == null || bind.Kind != k) continue;
                // Binds use BindOn for where they hang and PutBind to hang them.
                SlotChoice(panel, Lang.T("В'язь"), bind, bind.Id == id, RuneBook.BindOn(p, bid),
                    () => RuneBook.PutBind(p, bid, m));
            }
            RectTransform foot = c.Foot;
            string on = RuneOn(book, k, id);
            // Worn rune and bind are found the same way as in RuneSlot.
            bool bound = on == null && id.Length > 0 && WearCatalog.FindBind(id) != null;
            if (on != null || bound)
                AskButton(foot, Lang.T("Зняти"), false, () =>
                {
                    ClosePopup();
                    // Whichever supplies the worn effect is removed: the rune by its id, or the
                    // bind by the worn id.
                    string err = on != null ? RuneBook.TakeOff(p, on) : RuneBook.TakeOffBind(p, id);
                    if (err != null) Tell(err);
                    Show(_tab, true);
                });
            AskButton(foot, Lang.T("Назад"), false, ClosePopup);
            PlaceCard(c, at, false, default(Vector2?));
        }

        // One row of the slot card; the one worn here is marked and not clickable.
        static void SlotChoice(RectTransform panel, string rune, WearDef w, bool here, int by, Func<string> put)
        {
            RectTransform row = PaperChoice(panel, here, true);
            HBox(row, 8f, TextAnchor.MiddleLeft, 10, 10, 5, 5);
            string label = rune + " — <color=" + (here ? GoldHex : GoldInkHex) + ">" + w.Name + "</color>";
            TMP_Text text = T(row, label, 17f, here ? PCream : PInk, F.Head, TextAlignmentOptions.TopLeft);
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            text.raycastTarget = false;
            // by 2 and 1 pick the two raven labels. Any other value shows nothing, and the worn
            // row shows a check mark instead.
            string where = here ? "✓" : by == 2 ? Lang.T("на Муніні") : by == 1 ? Lang.T("на Хугіні") : "";
            if (where.Length > 0)
            {
                TMP_Text note = T(row, where, 14f, here ? Gold : PSoft, F.Italic, TextAlignmentOptions.TopLeft);
                note.textWrappingMode = TextWrappingModes.NoWrap;
                note.raycastTarget = false;
            }
            // The row worn here gets no click.
            if (here) return;
            Clickable(row.gameObject, () =>
            {
                ClosePopup();
                // put returns null on success, or an error to show. The tab is redrawn either way.
                string err = put();
                if (err != null) Tell(err);
                Show(_tab, true);
            });
        }

        // ========================================================
        //  Gold runes
        // ========================================================

        // The gold seal beside a raven: how many gold runes sit in its gifts.
        // Shown once the player has ever had a gold rune.
        static void GoldSeal(RectTransform left, Player p, bool m, ItemDrop.ItemData item, float x, float y)
        {
            RuneBook.Data book = RuneBook.Of(p);
            int used = GiftUp.Used(item);
            // The seal is skipped when this raven holds no gold rune and the player has never had
            // one.
            if (used == 0 && book.GoldEver == 0) return;
            RectTransform cell = Rect("Gold", left);
            At(cell, x, y, 88f, RowNext);
            RectTransform seal = Rect("Seal", cell);
            seal.anchorMin = seal.anchorMax = new Vector2(0.5f, 1f);
            seal.sizeDelta = new Vector2(62f, 62f);
            seal.anchoredPosition = new Vector2(0f, -38f);
            Image ring = Img(seal, "Ring", BookArt.Circle, C("#a8843a"));
            Stretch(ring.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The fill turns dark gold once any gold rune is laid in, and stays pale otherwise.
            Image fill = Img(seal, "Fill", BookArt.Circle, used > 0 ? new Color(0.55f, 0.42f, 0.16f, 1f) : C("#efe3c4"));
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            fill.raycastTarget = false;
            TMP_Text glyph = T(seal, "ᚨ", 28f, used > 0 ? C("#ffe3a0") : A(GoldInk, 0.6f), F.Rune, TextAlignmentOptions.Center);
            Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            glyph.raycastTarget = false;
            TMP_Text count = T(cell, Lang.F("Золото {0}/{1}", new object[] { used, 5 }), 14f, GoldInk, F.Head, TextAlignmentOptions.Bottom);
            Stretch(count.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            count.raycastTarget = false;
            Tip(ring.gameObject, () =>
            {
                List<string> gifts = new List<string>();
                // Each gift entry lists its plain name, or the raw key if unknown, and its level
                // in Roman figures.
                foreach (KeyValuePair<string, int> kv in GiftUp.Of(item))
                {
                    RavenAbility ab = RavenAbilities.Find(kv.Key);
                    gifts.Add((ab != null ? ab.Plain : kv.Key) + " " + GiftUp.Roman(kv.Value));
                }
                string head = Lang.F("<b>Золоті руни {0}</b> · {1} із {2}", new object[] { m ? Lang.T("Муніна") : Lang.T("Хугіна"), used, 5 });
                return head + "\n\n" + (gifts.Count > 0 ? string.Join(", ", gifts.ToArray()) : Lang.T("Ще жодної в дарах."))
                    + (book.Gold > 0 ? "\n\n" + Lang.F("У тебе невкладених: {0}. Клік — у який дар.", new object[] { book.Gold }) : "");
            });
            // Only with uninvested gold does the ring open GoldAsk, starting at step two for this
            // raven.
            if (book.Gold > 0)
                Clickable(ring.gameObject, () => GoldAsk(seal, m, null));
        }

        // The rune's glyph in the rune font, ready to prefix a name.
        static string Glyph(RuneDef r)
        {
            TMP_FontAsset font = FontOf(F.Rune);
            // Without a rune font, names are shown with no glyph in front.
            if (font == null) return "";
            // A rich-text font tag wraps the glyph, and a trailing space separates it from the
            // name.
            return "<font=\"" + font.name + "\">" + r.Glyph + "</font> ";
        }

        static string RunesHelp(string h)
        {
            // h is put in front of the help text, and RuneBook.NotchesPerRune fills in the notch
            // count.
            return Lang.F("{0}Руни дає Одін за свої доручення. За кожне виконане доручення на різі з'являються зарубки, а коли їх {1}, загоряється одна руна — навмання з тих, що ще не відкриті. Що саме вона дасть, вирішується тієї миті й лишається за нею назавжди: у різних гравців та сама руна дає різне.\n\n<b>Руни Фреї</b> фарбують пір'я, очі й полиск. <b>Руни Бальдра</b> дають ефект, що завжди з вороном. <b>Руни Геймдаля</b> лишають слід, коли ворон летить.\n\nНа вороні висить по одній руні кожного роду, а кожна руна — лише на одному вороні. Перевісити можна будь-коли: клік по руні. Руни — твої, а не ворона: віддаси ворона, і він їх не понесе.",
                new object[] { h, RuneBook.NotchesPerRune });
        }

        internal static bool TreeWindowOpen
        {
            // activeSelf reads only the window's own flag, not whether its parents are active.
            get { return _twRoot != null && _twRoot.activeSelf; }
        }
    }
}
