/*
 * Builds the raven book's rune widgets on a raven's card and the saga pages. Rune stones combine a
 * sprite with a glyph whose font material gets a cached underlay glow. RuneSlot shows the rune
 * that grants the effect the raven wears for one kind, and opens RuneSlotAsk, whose rows come from
 * SlotChoice. Each action there calls RuneBook, passes any returned error text to Tell, and
 * rebuilds the tab with Show(_tab, true). PageSaga chooses what to draw from the static fields
 * _sagaPart, _sagaChapter and _sagaEntry. Clicks on ribbons, chapters and entries only change
 * those fields and then rebuild, so the choice survives every redraw.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    static partial class RavenBook
    {
        /// <summary>
        /// Returns a copy of the font's material with an underlay glow for this stone kind and lit
        /// flag, or null when the font or its material is missing. Copies are cached in _glowMats
        /// and reused across redraws.
        /// </summary>
        static Material GlowMat(TMP_FontAsset f, int kind, bool lit)
        {
            if (!f || !f.material) return null;
            // The key packs font, kind and lit flag into one int, with 8 slots per font. For
            // example, instance id 10, kind 2 and lit give 80 + 4 + 1 = 85. Keys stay distinct
            // while kind is in 0–3.
            int k = f.GetInstanceID() * 8 + kind * 2 + (lit ? 1 : 0);
            // The "&& m" test rebuilds an entry whose cached material has been destroyed, because
            // a destroyed Unity object compares as false.
            if (_glowMats.TryGetValue(k, out Material m) && m)
            {
                // Атлас шрифту міг змінитися: оновлюємо текстуру в
                // наявному матеріалі.
                m.SetTexture(ShaderUtilities.ID_MainTex,
                            f.material.GetTexture(ShaderUtilities.ID_MainTex));
                return m;
            }
            // HideAndDontSave keeps the copy out of the hierarchy and out of scene saves. The
            // cache keeps the only reference to it.
            m = new Material(f.material) { hideFlags = HideFlags.HideAndDontSave };
            m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            Color c = StoneGlow[kind];
            // A bright stone gets a denser and wider glow: alpha 0.95 with dilate 0.6, against 0.6
            // with 0.3 for a plainly lit stone.
            c.a = lit ? 0.95f : 0.6f;
            m.SetColor(ShaderUtilities.ID_UnderlayColor, c);
            m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.7f);
            m.SetFloat(ShaderUtilities.ID_UnderlayDilate, lit ? 0.6f : 0.3f);
            _glowMats[k] = m;
            return m;
        }

        /// <summary>
        /// Камінь руни з її знаком. state: 0 темний, 1 світиться,
        /// 2 світиться яскраво. false, якщо для каменя немає малюнка.
        /// </summary>
        static bool RuneStone(RectTransform cell, int kind, string glyph,
                              int state, float bottom, float glyphSize)
        {
            // StoneArt picks the lit or dark sprite and reports through genuine whether it is a
            // real variant. With no sprite, the caller must draw its own fallback.
            Sprite sp = StoneArt(kind, state > 0, out bool genuine);
            if (!sp) return false;
            // A dark stone whose art is not genuine is tinted grey at 0.7 alpha so it still reads
            // as unlit. Every other case draws the sprite untinted.
            Image img = Img(cell, "Stone", sp,
                            state == 0 && !genuine
                                ? new Color(0.45f, 0.45f, 0.45f, 0.7f) : Color.white);
            // The stone spills 7 units past the cell on every side. Its lower edge is raised by
            // bottom, which leaves room below for other content.
            const float pad = 7f;
            Stretch(img.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(-pad, bottom - pad), new Vector2(pad, pad));
            img.preserveAspect = true;
            img.raycastTarget = false;
            Color glow = StoneGlow[kind];
            // A dark glyph is a faint near-black ink. A lit glyph is the kind's glow colour pushed
            // towards white by 0.4, or by 0.7 in state 2.
            TMP_Text g = T(cell, glyph, glyphSize,
                           state == 0 ? new Color(0.05f, 0.04f, 0.03f, 0.75f)
                                      : Color.Lerp(glow, Color.white, state == 2 ? 0.7f : 0.4f),
                           F.Rune, TextAlignmentOptions.Center);
            // Знак стоїть на самоцвіті каменя: зсув для кожного роду свій.
            Vector2 gem = StoneGem[kind];
            // Offsetting both anchors by StoneGem[kind] shifts the glyph rect by that fraction of
            // the cell, which places it on the gem.
            Stretch(g.rectTransform, gem, Vector2.one + gem,
                    new Vector2(0f, bottom), Vector2.zero);
            g.raycastTarget = false;
            g.textWrappingMode = TextWrappingModes.NoWrap;
            // Only lit states swap in the glow material. If GlowMat returns null, the glyph keeps
            // the font's default material.
            if (state > 0)
            {
                Material m = GlowMat(g.font, kind, state == 2);
                if (m)
                {
                    g.fontSharedMaterial = m;
                    // The underlay draws outside the glyph quads. Extra padding enlarges the mesh
                    // so the glow is not clipped.
                    g.extraPadding = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Руна роду <paramref name="k"/>, що дає ефект
        /// <paramref name="id"/>; null, якщо жодна.
        /// </summary>
        static string RuneOn(RuneBook.Data d, WearKind k, string id)
        {
            // An empty effect id returns null at once, so an empty slot never matches a rune whose
            // WearFor is also empty.
            if (id.Length == 0) return null;
            // The first matching rune in d.Order wins.
            foreach (string rid in d.Order)
            {
                RuneDef r = RuneBook.Def(rid);
                if (r != null && r.Kind == k && d.WearFor(rid) == id)
                    return rid;
            }
            return null;
        }

        /// <summary>
        /// Counts runes of kind k that have an effect and are not in a bind. This is the same
        /// filter RuneSlotAsk applies, so a nonzero count means the popup lists at least one
        /// choice.
        /// </summary>
        static int RunesOfKind(RuneBook.Data d, WearKind k)
        {
            int n = 0;
            foreach (string id in d.Order)
            {
                RuneDef r = RuneBook.Def(id);
                if (r != null && r.Kind == k
                    && RuneBook.EffectOf(d, id) != null && !d.InBind(id))
                    n++;
            }
            return n;
        }

        /// <summary>
        /// Камінь руни цього роду на картці ворона: світиться, якщо руна
        /// висить на вороні; інакше порожній слід.
        /// </summary>
        static void RuneSlot(RectTransform left, Player p, bool m,
                             ItemDrop.ItemData item, WearKind k,
                             float x, float y, bool nameAbove)
        {
            RuneBook.Data d = RuneBook.Of(p);
            // want is the effect id the item wears for this kind. A slot is "on" only when that
            // effect exists in WearCatalog and some rune grants it.
            string want = RavenWear.Of(item)[k];
            string rune = RuneOn(d, k, want);
            WearDef eff = want.Length > 0 ? WearCatalog.Find(k, want) : null;
            bool on = eff != null && rune != null;
            int have = RunesOfKind(d, k);

            RectTransform card = Rect("Rune" + (int)k, left);
            At(card, x, y, CardCompact, LeafCardW);
            // With nameAbove, the stone is anchored to the bottom edge and raised by ChipH, and
            // the name is aligned to the top. Otherwise the two swap edges.
            Vector2 stoneAt = new Vector2(0f, nameAbove ? ChipH : -ChipH);
            Vector2 anchor = new Vector2(0.5f, nameAbove ? 0f : 1f);
            Image shade = Img(card, "Shade", BookArt.SoftDisc,
                              new Color(0f, 0f, 0f, 0.35f));
            shade.rectTransform.anchorMin = shade.rectTransform.anchorMax = anchor;
            shade.rectTransform.sizeDelta = new Vector2(78f, 78f);
            // The shadow disc sits 4 units below the stone, so it shows as a drop shadow.
            shade.rectTransform.anchoredPosition = stoneAt + new Vector2(0f, -4f);
            shade.raycastTarget = false;

            // The glyph is the worn rune's sign, or "+" when runes of this kind are available, or
            // nothing.
            string glyph = rune != null ? RuneBook.Def(rune).Glyph
                         : (have > 0 ? "+" : "");
            RectTransform dia = Rect("Diamond", card);
            dia.anchorMin = dia.anchorMax = anchor;
            dia.anchoredPosition = stoneAt;
            dia.sizeDelta = new Vector2(70f, 70f);
            // Stone art is tried only when the slot is on, drawn bright (state 2). When the slot
            // is off, or RuneStone finds no sprite, a drawn diamond is used instead.
            if (!on || !RuneStone(dia, (int)k, glyph, 2, 0f, 26f))
            {
                // A 52-unit square turned 45° spans about 52 × 1.414 ≈ 73.5 units, close to the 70
                // units of the stone it replaces.
                dia.sizeDelta = new Vector2(52f, 52f);
                dia.localEulerAngles = new Vector3(0f, 0f, 45f);
                Box(dia, 6f,
                    on ? C("#3a2c1c") :
                    have > 0 ? C("#efe3c4") : C("#e2d4b2"),
                    on ? C("#a8843a") :
                    A(Ink, have > 0 ? 0.5f : 0.22f), on ? 2f : 1.5f);
                // The fallback glyph is parented to the card, not the diamond, so it stays upright
                // instead of turning with it.
                TMP_Text dg = T(card, glyph, on ? 28f : 24f,
                                on ? Gold : A(Ink, 0.4f), on ? F.Rune : F.Body,
                                TextAlignmentOptions.Center);
                dg.rectTransform.anchorMin = dg.rectTransform.anchorMax = anchor;
                dg.rectTransform.sizeDelta = new Vector2(52f, 52f);
                dg.rectTransform.anchoredPosition = stoneAt;
                dg.raycastTarget = false;
            }

            TMP_Text nm = T(card, Lang.T(WearCatalog.KindNames[(int)k]), 15f, Ink,
                            F.Head,
                            nameAbove ? TextAlignmentOptions.Top
                                      : TextAlignmentOptions.Bottom);
            Stretch(nm.rectTransform, Vector2.zero, Vector2.one,
                    Vector2.zero, Vector2.zero);
            nm.raycastTarget = false;

            string kind = Lang.T(RuneBook.KindTitles[(int)k]);
            // The tooltip text is composed when the tip is requested, using d, rune and eff as
            // captured when the card was built.
            Tip(dia.gameObject, () =>
            {
                string s = "<b>" + kind + "</b> · " + Lang.T(RuneBook.KindWhat[(int)k]);
                if (on)
                    s += "\n\n" + Glyph(RuneBook.Def(rune)) + Lang.T(RuneBook.Def(rune).Name)
                         + " — <color=#E6C77C>" + eff.Name + "</color>"
                         + (eff.Desc.Length > 0 ? "\n" + eff.Desc : "")
                         + "\n\n" + RuneStars.Describe(d, rune);
                else if (have == 0)
                    return s + "\n\n" + Lang.T(
                        "Жодна така руна ще не горить. Руни дає Одін за доручення — «Шлях Одіна».");
                return s + "\n\n" + Lang.T("Клік — яку руну повісити.");
            });
            // The stone is clickable only when there is something to hang or remove.
            if (have > 0 || on)
                Clickable(dia.gameObject, () => RuneSlotAsk(dia, m, k));
        }

        /// <summary>
        /// Вибір руни цього роду для ворона: усі руни роду, що дають
        /// ефект і не в обміні; знизу — зняти поточну.
        /// </summary>
        static void RuneSlotAsk(RectTransform at, bool m, WearKind k)
        {
            // Any open popup and tooltip are closed first, so only this card is shown.
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = Trust.Worn(m);
            // Nothing opens if the book root, the local player or the raven's worn item is
            // missing.
            if (_root == null || p == null || item == null) return;

            RuneBook.Data d = RuneBook.Of(p);
            string wearing = RavenWear.Of(item)[k];
            Card card = OpenCard("RuneSlotAsk", Lang.T(RuneBook.KindTitles[(int)k]), 460f, true, false);
            RectTransform panel = card.Paper;
            panel.GetComponent<VerticalLayoutGroup>().spacing = 6f;
            T(panel, Lang.F("{0} — {1}", Lang.T(RuneBook.KindTitles[(int)k]), Plugin.RavenName(m)), 21f, PInk, F.Head);
            // NotOnShoulder returns text when the raven is away. The text is shown as a warning,
            // but the list is still built.
            string away = Shoulder.NotOnShoulder(p, m);
            if (away != null)
                T(panel, away, 15f, BookArt.Bad, F.Italic);

            foreach (string id in d.Order)
            {
                RuneDef r = RuneBook.Def(id);
                // These skips repeat the RunesOfKind filter: wrong kind, in a bind, or no effect.
                if (r == null || r.Kind != k) continue;
                if (d.InBind(id)) continue;
                WearDef eff = RuneBook.EffectOf(d, id);
                if (eff == null) continue;

                // rid is the value the PutOn closure captures for this row.
                string rid = id;
                // WornBy gives 0 for not worn, while 1 and 2 are labelled as Hugin and Munin in
                // SlotChoice. Elsewhere is queried only for runes no raven wears.
                int by = RuneBook.WornBy(p, id);
                SlotChoice(panel, Glyph(r) + Lang.T(r.Name), eff, eff.Id == wearing, by,
                           by == 0 ? RuneBook.Elsewhere(p, id) : null,
                           () => RuneBook.PutOn(p, rid, m));
            }

            RectTransform foot = card.Foot;
            // The remove button appears only when a rune currently grants the worn effect. TakeOff
            // returns error text or null.
            string on = RuneOn(d, k, wearing);
            if (on != null)
                AskButton(foot, Lang.T("Зняти"), false, () => {
                    ClosePopup();
                    string e = RuneBook.TakeOff(p, on);
                    if (e != null) Tell(e);
                    Show(_tab, true);
                });
            AskButton(foot, Lang.T("Назад"), false, ClosePopup);
            PlaceCard(card, at, false, null);
        }

        static void SlotChoice(RectTransform panel, string rune, WearDef w,
                               bool here, int by, string away, System.Func<string> put)
        {
            // The row for the worn rune is highlighted and is the only row left unclickable.
            RectTransform row = PaperChoice(panel, here, true);
            HBox(row, 8f, TextAnchor.MiddleLeft, 10, 10, 5, 5);
            TMP_Text name = T(row, rune + " — <color=" + (here ? GoldHex : GoldInkHex) + ">" + w.Name + "</color>",
                              17f, here ? PCream : PInk, F.Head);
            name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            name.raycastTarget = false;
            // The right-hand label is chosen in this order: a check mark for the worn rune, then
            // Munin (2), then Hugin (1), then the away text. An empty result adds no label.
            string where = here ? "✓" :
                by == 2 ? Lang.T("на Муніні") :
                by == 1 ? Lang.T("на Хугіні") : away ?? "";
            if (where.Length > 0)
            {
                TMP_Text on = T(row, where, TalkHang, here ? Gold : PSoft, F.Italic);
                on.textWrappingMode = TextWrappingModes.NoWrap;
                on.raycastTarget = false;
            }
            if (!here)
                Clickable(row.gameObject, () => {
                    ClosePopup();
                    // put returns error text or null. The page is rebuilt either way, so the rows
                    // show the new state.
                    string e = put();
                    if (e != null) Tell(e);
                    Show(_tab, true);
                });
        }

        /// <summary>
        /// Печатка золотих рун ворона: скільки вкладено в дари з п'яти.
        /// Не показується, поки золота не було жодного разу.
        /// </summary>
        static void GoldSeal(RectTransform left, Player p, bool m,
                             ItemDrop.ItemData item, float x, float y)
        {
            RuneBook.Data d = RuneBook.Of(p);
            int used = GiftUp.Used(item);
            // The seal stays hidden until the item has a gold gift or the player has ever had
            // gold.
            if (used == 0 && d.GoldEver == 0) return;

            RectTransform card = Rect("Gold", left);
            At(card, x, y, CardCompact, LeafCardW);
            RectTransform seal = Rect("Seal", card);
            seal.anchorMin = seal.anchorMax = new Vector2(0.5f, 1f);
            seal.sizeDelta = new Vector2(62f, 62f);
            seal.anchoredPosition = new Vector2(0f, -ChipH);
            Image ring = Img(seal, "Ring", BookArt.Circle, C("#a8843a"));
            Stretch(ring.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image fill = Img(seal, "Fill", BookArt.Circle,
                             used > 0 ? new Color(0.55f, 0.42f, 0.16f) : C("#efe3c4"));
            Stretch(fill.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(2f, 2f), new Vector2(-2f, -2f));
            fill.raycastTarget = false;
            TMP_Text gl = T(seal, "ᚨ", 28f,
                            used > 0 ? C("#ffe3a0") : A(GoldInk, 0.6f), F.Rune,
                            TextAlignmentOptions.Center);
            Stretch(gl.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            gl.raycastTarget = false;

            // 5 is the gift cap shown in both the label and the tooltip.
            TMP_Text num = T(card, Lang.F("Золото {0}/{1}", used, 5), TalkHang, GoldInk,
                             F.Head, TextAlignmentOptions.Bottom);
            Stretch(num.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            num.raycastTarget = false;

            Tip(ring.gameObject, () =>
            {
                var done = new List<string>();
                // Each gift is listed by the ability's plain name, or by its raw key when the
                // ability is unknown, followed by its level as a Roman numeral.
                foreach (KeyValuePair<string, int> kv in GiftUp.Of(item))
                {
                    RavenAbility ab = RavenAbilities.Find(kv.Key);
                    done.Add((ab != null ? ab.Plain : kv.Key) + " " + GiftUp.Roman(kv.Value));
                }
                string head = Lang.F("<b>Золоті руни {0}</b> · {1} із {2}", m ? Lang.T("Муніна") : Lang.T("Хугіна"), used, 5);
                return head + "\n\n"
                     + (done.Count > 0 ? string.Join(", ", done.ToArray()) : Lang.T("Ще жодної в дарах."))
                     + (d.Gold > 0 ? "\n\n" + Lang.F("У тебе невкладених: {0}. Клік — у який дар.", d.Gold) : "");
            });
            // The seal opens GoldAsk only while the player holds unspent gold.
            if (d.Gold > 0)
                Clickable(ring.gameObject, () => GoldAsk(seal, m, null, false));
        }

        /// <summary>Знак руни, набраний шрифтом рун.</summary>
        static string Glyph(RuneDef r)
        {
            // Without the rune font, the result is an empty string, so the trailing space is
            // dropped too.
            TMP_FontAsset f = FontOf(F.Rune);
            if (!f) return "";
            // The TMP font tag lets the sign render in the rune font inside text set in another
            // font.
            return "<font=\"" + f.name + "\">" + r.Glyph + "</font> ";
        }

        static string RunesHelp(string h)
        {
            // h is prepended as-is, and {1} takes RuneBook.NotchesPerRune.
            return Lang.F("{0}Руни дає Одін за свої доручення. За кожне виконане доручення на різі з'являються зарубки, а коли їх {1}, загоряється одна руна — навмання з тих, що ще не відкриті. Що саме вона дасть, вирішується тієї миті й лишається за нею назавжди: у різних гравців та сама руна дає різне.\n\n<b>Руни Фреї</b> фарбують пір'я, очі й полиск. <b>Руни Бальдра</b> дають ефект, що завжди з вороном. <b>Руни Геймдаля</b> лишають слід, коли ворон летить.\n\nНа вороні висить по одній руні кожного роду, а кожна руна — лише на одному вороні. Перевісити можна будь-коли: клік по руні. Руни — твої, а не ворона: віддаси ворона, і він їх не понесе.",
                h, RuneBook.NotchesPerRune);
        }

        /// <summary>
        /// Сага. Літопис: розділи, що сталося у світі, і що зараз чекає
        /// на тебе. Частини: список записів ліворуч, обраний запис праворуч.
        /// </summary>
        static void PageSaga()
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            // Part 0 is the chronicle and parts 1..Sections.Length are sections. Any other value
            // resets to 0: with 3 sections, 4 becomes 0.
            if (_sagaPart < 0 || _sagaPart > StorySaga.Sections.Length) _sagaPart = 0;

            RectTransform left = Column("Left", ColumnX(true), 46f, ColumnW, 8f);
            if (_sagaPart == 0)
            {
                RectTransform right = Column("Right", ColumnX(false), 46f, ColumnW, 8f);
                // The chronicle is marked seen on every visit, before the ribbons are built.
                StorySaga.Seen(p);
                SagaRibbons(left, p);
                List<StorySaga.Page> pages = StorySaga.Pages(p);
                // With no pages, only the ribbons are drawn and the right column stays empty.
                if (pages.Count == 0) return;
                // The remembered chapter is shown if it is still among the pages. Otherwise the
                // last page is shown.
                StorySaga.Page pg = pages.Find(x => x.Chapter.Id == _sagaChapter) ?? pages[pages.Count - 1];
                SagaChapters(left, pages, pg);
                SagaWorld(left, pg);
                SagaOwn(right, p, pg);
                return;
            }

            StorySaga.Section part = StorySaga.Sections[_sagaPart - 1];
            List<StorySaga.Known> all = StorySaga.KnownOf(p, part.Word);
            _sagaEntry.TryGetValue(part.Word, out string open);
            // The entry to show is, in order: the one remembered for this section, then the first
            // fresh one, then the first one.
            StorySaga.Known shown = all.Find(k => k.Entry.Id == open)
                                  ?? all.Find(k => k.Fresh)
                                  ?? (all.Count > 0 ? all[0] : null);
            if (shown != null)
            {
                // Remembering the entry keeps it open on the next visit. Fresh is cleared before
                // SagaList runs, so the list already draws it as read.
                _sagaEntry[part.Word] = shown.Entry.Id;
                StorySaga.SeenEntry(p, shown);
                shown.Fresh = false;
            }
            SagaRibbons(left, p);
            SagaList(left, part, all, shown);
            if (shown != null)
            {
                RectTransform entry = Column("Entry_" + shown.Entry.Id,
                                             ColumnX(false), 46f, ColumnW, 8f);
                SagaEntry(entry, shown);
            }
        }

        /// <summary>Стрічки вгорі: Літопис і частини саги.</summary>
        static void SagaRibbons(RectTransform col, Player p)
        {
            RectTransform row = Rect("Parts", col);
            HBox(row, 6f, TextAnchor.MiddleLeft);
            // Ribbon numbers match _sagaPart: 0 is the chronicle and i + 1 is section i.
            SagaRibbon(row, Lang.T("Літопис"), 0, StorySaga.FreshChronicle(p));
            for (int i = 0; i < StorySaga.Sections.Length; i++)
                SagaRibbon(row, Lang.T(StorySaga.Sections[i].Name), i + 1,
                           StorySaga.FreshIn(p, StorySaga.Sections[i].Word));
            Spring(row);
            RectTransform cl = Rect("Gap", col);
            // A fixed 6-unit gap separates the ribbons from the content below.
            Fixed(cl.gameObject, -1f, 6f);
        }

        static void SagaRibbon(RectTransform row, string name, int part, bool fresh)
        {
            bool on = part == _sagaPart;
            RectTransform card = Rect("Part" + part, row);
            HBox(card, 0f, TextAnchor.MiddleCenter, 14, 14, 5, 5);
            Box(card, 6f, on ? NickDark : NickPaper,
                on ? NickRing : A(Brown, 0.5f), on ? 2f : 1f);
            TMP_Text nm = T(card, name, 17f, on ? NickLight : Brown, F.Head,
                            TextAlignmentOptions.Center);
            nm.textWrappingMode = TextWrappingModes.NoWrap;
            // The active ribbon gets no new-dot and no click handler.
            if (fresh && !on) NewDot(card, 11f, 4f, -1f);
            if (!on)
                Clickable(card.gameObject, () => {
                    // The click only sets the part and rebuilds, and PageSaga then reads it.
                    _sagaPart = part;
                    Show(_tab, true);
                });
        }

        /// <summary>
        /// Розділи за порядком; клік по іншому розділу показує його.
        /// </summary>
        static void SagaChapters(RectTransform col, List<StorySaga.Page> pages,
                                 StorySaga.Page shown)
        {
            // A single page needs no chapter switcher.
            if (pages.Count < 2) return;
            RectTransform row = Rect("Chapters", col);
            HBox(row, TalkHang, TextAnchor.MiddleLeft);
            foreach (StorySaga.Page pg in pages)
            {
                string id = pg.Chapter.Id;
                bool on = pg == shown;
                // Chapters other than the shown one are underlined in gold ink to read as links.
                TMP_Text nm = T(row, on
                        ? Lang.T(pg.Chapter.Name)
                        : "<u>" + Lang.T(pg.Chapter.Name) + "</u>",
                    15f, on ? Ink : GoldInk, F.Head,
                    TextAlignmentOptions.TopLeft);
                nm.textWrappingMode = TextWrappingModes.NoWrap;
                if (!on)
                    Clickable(nm.gameObject, () =>
                    {
                        _sagaChapter = id;
                        Show(_tab, true);
                    });
            }
            Spring(row);
        }

        /// <summary>Ліва колонка: розділ і те, що в ньому сталося у світі.</summary>
        static void SagaWorld(RectTransform left, StorySaga.Page pg)
        {
            // Label, lands and epigraph are each drawn only when non-empty.
            if (pg.Chapter.Label.Length > 0)
                T(left, Lang.T(pg.Chapter.Label), TalkHang, Caption,
                  F.Head, TextAlignmentOptions.TopLeft);
            T(left, Lang.T(pg.Chapter.Name), 26f, Ink, F.Head,
              TextAlignmentOptions.TopLeft);
            if (pg.Chapter.Lands.Length > 0)
                T(left, Lang.T(pg.Chapter.Lands), TalkHang, Caption,
                  F.Italic, TextAlignmentOptions.TopLeft);
            Divider(left);
            if (pg.Chapter.Epigraph.Length > 0)
            {
                T(left, Lang.T(pg.Chapter.Epigraph), BoardDown, InkSoft,
                  F.Italic, TextAlignmentOptions.TopLeft);
                RectTransform g = Rect("Gap", left);
                Fixed(g.gameObject, -1f, 6f);
            }
            if (pg.World.Count == 0)
                T(left, Lang.T("У світі ще нічого не сталося."), BoardDown, InkSoft,
                  F.Italic, TextAlignmentOptions.TopLeft);
            foreach (StoryTales.Told t in pg.World)
            {
                // A known tale shows its saga text with a day line. An unknown one shows its
                // rumor, or a generic line, tagged with a hint tooltip.
                if (t.Known)
                {
                    T(left, Lang.T(t.Saga), 17f, Ink, F.Body,
                      TextAlignmentOptions.TopLeft);
                    string who = Witnesses(t);
                    string day = SagaDay(t.Moment);
                    // The witness part is dropped when Witnesses returns an empty string.
                    T(left, who.Length > 0
                          ? day + " · " + Lang.F("Свідки: {0}", who)
                          : day,
                      TalkHang, Caption, F.Italic, TextAlignmentOptions.TopLeft);
                }
                else
                {
                    T(left, Lang.T(t.Rumor.Length > 0 ? t.Rumor
                                   : "Кажуть, у світі щось сталося."),
                      BoardDown, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                    TMP_Text rm = T(left, Lang.T("Чутка"), TalkHang, GoldInk, F.Body,
                                    TextAlignmentOptions.TopLeft);
                    Tip(rm.gameObject, () => Lang.T(
                        "Ти цього не бачи{в|ла}. Поговори з людьми: хтось, може, бачив сам і розповість."));
                }
                RectTransform gap = Rect("Gap", left);
                Fixed(gap.gameObject, -1f, 4f);
            }
            Notches(left, pg);
            // Closing text appears only once the chapter is closed and has such text.
            if (pg.Closed && pg.Chapter.Closing.Length > 0)
            {
                RectTransform gap = Rect("Gap", left);
                Fixed(gap.gameObject, -1f, 6f);
                T(left, Lang.T(pg.Chapter.Closing), BoardDown, InkSoft, F.Italic,
                  TextAlignmentOptions.TopLeft);
            }
        }

        static string SagaDay(int moment)
        {
            // Day length comes from EnvMan, floored at RTop, and falls back to 1800 without
            // EnvMan. With 1800, a moment of 5400 gives floor(3.0) = "день 3".
            float day = EnvMan.instance ? Mathf.Max(RTop, (float)EnvMan.instance.m_dayLengthSec) : 1800f;
            return Lang.F("день {0}", Mathf.FloorToInt(moment / day));
        }

        /// <summary>Зарубки розділу: скільки його подій уже сталося у світі.</summary>
        static void Notches(RectTransform col, StorySaga.Page pg)
        {
            // A chapter with no events shows no notch row.
            if (pg.Of == 0) return;
            RectTransform row = Rect("Notches", col);
            HBox(row, 6f, TextAnchor.MiddleLeft);
            for (int i = 0; i < pg.Of; i++)
            {
                // One mark per event, with the first Happened marks filled. For example, Of 5 and
                // Happened 2 give ◆◆◇◇◇.
                TMP_Text d = T(row, i < pg.Happened ? "◆" : "◇", ChipTitleH,
                               i < pg.Happened ? GoldInk : A(Ink, 0.35f), F.Body,
                               TextAlignmentOptions.TopLeft);
                d.textWrappingMode = TextWrappingModes.NoWrap;
                GameObject go = d.gameObject;
                Tip(go, () => Lang.F("<b>{0}</b>\nУ світі сталося {1} з {2} подій цього розділу.",
                                     Lang.T(pg.Chapter.Name), pg.Happened, pg.Of));
            }
            if (pg.Closed)
            {
                TMP_Text on = T(row, Lang.T("розділ закінчено"), TalkHang, Caption,
                                F.Italic, TextAlignmentOptions.TopLeft);
                on.textWrappingMode = TextWrappingModes.NoWrap;
            }
            Spring(row);
        }

        static string Witnesses(StoryTales.Told t)
        {
            var names = new List<string>();
            // "ти" always comes first. The other witnesses follow, title-cased with the invariant
            // culture, and are joined by Few.
            if (t.You) names.Add(Lang.T("ти"));
            foreach (string n in t.Witnesses)
                names.Add(System.Globalization.CultureInfo.InvariantCulture.TextInfo
                          .ToTitleCase(n));
            return names.Count > 0 ? Few(names) : "";
        }

        /// <summary>Права колонка: чого сюжет чекає зараз і твій шлях.</summary>
        static void SagaOwn(RectTransform right, Player p, StorySaga.Page pg)
        {
            T(right, Lang.T("Зараз"), 26f, Ink, F.Head, TextAlignmentOptions.TopLeft);
            Divider(right);
            // Now returns true with the current quest and stage. The map link is added only when
            // MarkAt yields a position.
            if (StoryQuests.Now(p, out StoryQuests.QuestDef def,
                                out StoryQuests.StageDef stage))
            {
                T(right, Lang.T(def.Name), 18f, Brown, F.Head, TextAlignmentOptions.TopLeft);
                T(right, StoryQuests.GoalText(stage), 17f, Ink, F.Body,
                  TextAlignmentOptions.TopLeft);
                if (StoryQuests.MarkAt(def, stage, out Vector3 at))
                    SagaMap(right, at);
            }
            else
                T(right, Lang.T("Зараз сюжет нічого від тебе не чекає."), BoardDown,
                  InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            RectTransform gap = Rect("Gap", right);
            Fixed(gap.gameObject, -1f, GiftGap);
            T(right, Lang.T("Мій шлях"), ChipTitleH, Ink, F.Head, TextAlignmentOptions.TopLeft);
            Divider(right);
            foreach (string line in pg.Own)
                T(right, Lang.T(line), 17f, Ink, F.Body, TextAlignmentOptions.TopLeft);
            // A placeholder stands in when no own lines have been recorded.
            if (pg.Own.Count == 0)
                T(right, Lang.T("Ще нічого не записано."), BoardDown, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
        }

        /// <summary>Посилання, що закриває книгу й показує місце на мапі.</summary>
        static void SagaMap(RectTransform col, Vector3 at)
        {
            TMP_Text link = T(col, "<u>" + Lang.T("Показати на мапі") + "</u>", 15f, GoldInk,
                              F.Body, TextAlignmentOptions.TopLeft);
            Clickable(link.gameObject, () =>
            {
                // The book closes before the map point is shown. The map step is skipped when
                // there is no Minimap.
                Close();
                if (Minimap.instance)
                    Minimap.instance.ShowPointOnMap(at);
            });
            Tip(link.gameObject, () => Lang.T("Закриє книгу й відкриє мапу там, де це місце."));
        }
    }
}
