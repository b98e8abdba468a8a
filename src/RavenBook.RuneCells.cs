/*
 * Builds the rune page's cells and the cards that open from them. A rune cell shows one rune as
 * closed, lit, worn or bound. The bind card shows the band's emblem beside its power or runes.
 * Gold cells show the free gold rune or one already invested. Clicking a usable rune opens
 * RuneAsk, which hangs the rune on a worn raven or takes it off. Clicking the free gold rune opens
 * GoldAsk, which walks through raven, gift and confirmation by calling itself with more arguments
 * filled in; every card closes the previous popup first, and each finished action redraws the page
 * with Show(_tab, true).
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // The raven book's rune pages: the rune cells, the bind, the gold runes
    // and the cards that wear runes or invest gold runes in the ravens' gifts.
    internal static partial class RavenBook
    {
        // -- one rune's cell ----------------------------------------------------
        // A rune's state: closed; lit and worn by a raven (a marker in its
        // corner); taken by a bind (dimmed, with a clamp). Hover shows the
        // rune's effect and who wears it.
        static void RuneCell(Transform grid, Player p, RuneBook.Data d, RuneDef r)
        {
            // Only an open rune can be taken by a bind. A closed rune gets no effect, wearer or
            // stars, so every later branch sees null or zero for it.
            bool open = d.Has(r.Id); bool taken = open && d.InBind(r.Id);
            WearDef eff = open ? RuneBook.EffectOf(d, r.Id) : null;
            // The wearer code is 0 for none, 1 for Hugin and 2 for Munin, as the marker and the
            // tip below read it. A bound rune is never reported as worn, so it gets no marker and
            // no click.
            int by = open && !taken ? RuneBook.WornBy(p, r.Id) : 0;
            int n = open ? d.StarsOf(r.Id) : 0;

            RectTransform cell = Rect("Rune_" + r.Id, grid);
            // the glow first, underneath the stone; runes taken by a bind stay unlit
            if (n > 0 && !taken) {
                Image ring = Img(cell, "SparkGlow", BookArt.Glow, A(Gold, 0.6f));
                Stretch(ring.rectTransform, Vector2.zero, Vector2.one, new Vector2(-24f, -12f), new Vector2(24f, 24f));
                ring.raycastTarget = false;
                SparkBreath roll = ring.gameObject.AddComponent<SparkBreath>();
                // The pulse range grows with the star count. One star gives 0.55 to 0.85; three
                // stars give 0.75 to 1, because High is capped at 1.
                roll.Low = 0.45f + 0.1f * n;
                roll.High = Mathf.Min(1f, 0.75f + 0.1f * n);
            }
            // The stone state is 0 for a closed rune, 2 for a rune that is worn or starred and not
            // bound, and 1 for any other open rune. When no stone picture is drawn (false is
            // returned), a torn card and a text glyph stand in.
            if (!RuneStone(cell, (int)r.Kind, r.Glyph,
                !open ? 0 : by != 0 || (n > 0 && !taken) ? 2 : 1,
                13f, ChipTitleH))
            {
                Torn(cell,
                    open ? by != 0 ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card : A(Ink, 0.05f),
                    open ? C("#a8843a") : A(Ink, 0.22f), 1.5f);
                // The glyph is gold when the effect is known, muted when the rune is open but its
                // effect is not shown yet, and faint when closed.
                TMP_Text glyph = T(cell, r.Glyph, 30f, open ? eff != null ? GoldInk : Muted : A(Ink, 0.22f), F.Rune, TextAlignmentOptions.Center);
                Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, new Vector2(0f, AlertCorner), new Vector2(0f, 0f));
            }
            TMP_Text name = T(cell, Lang.T(r.Name), 11f, open ? Brown : A(Ink, 0.3f), F.Body,
                TextAlignmentOptions.Bottom);
            Stretch(name.rectTransform, Vector2.zero, Vector2.one, new Vector2(1f, 3f), new Vector2(-1f, 0f));
            name.textWrappingMode = TextWrappingModes.NoWrap;
            if (by != 0) // which raven wears it
            {
                Image who = Img(cell, "On", BookArt.Circle, by == 2 ? BookArt.Munin : BookArt.Hugin);
                // Anchor, pivot and the 5px inset pin the wearer marker into the top-left corner.
                who.rectTransform.anchorMin = who.rectTransform.anchorMax = who.rectTransform.pivot = new Vector2(0f, 1f);
                who.rectTransform.sizeDelta = new Vector2(AlertCorner, AlertCorner);
                who.rectTransform.anchoredPosition = new Vector2(5f, -5f);
            }
            if (taken) // bound: dimmed, with the clamp
            {
                // The dimming disc and the clamp are added after the stone so they cover it.
                // Turning raycasts off keeps hover and clicks on the cell itself.
                Image dull = Img(cell, "Dull", BookArt.SoftDisc, new Color(0.22f, 0.16f, 0.08f, 0.6f));
                Stretch(dull.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 15f), new Vector2(-2f, -2f));
                dull.raycastTarget = false;
                Image clamp = Img(cell, "Clamp", BookArt.Picture("tree_clamp"), Color.white);
                Stretch(clamp.rectTransform, Vector2.zero, Vector2.one, new Vector2(-6f, 6f), new Vector2(6f, 6f));
                clamp.preserveAspect = true;
                clamp.raycastTarget = false;
            }
            if (n > 0)
            {
                // Sparks are drawn even for a bound rune, although its glow was skipped above.
                SparkRow(cell, n, top: true);
            }
            if (_freshRunes.Contains(r.Id)) // new since the book was last opened
            {
                Image New = Img(cell, "New", BookArt.Circle, Gold);
                // This mirrors the wearer marker into the top-right corner.
                New.rectTransform.anchorMin = New.rectTransform.anchorMax = New.rectTransform.pivot = new Vector2(1f, 1f);
                New.rectTransform.sizeDelta = new Vector2(AlertCorner, AlertCorner);
                New.rectTransform.anchoredPosition = new Vector2(-4f, -4f);
            }
            string kind = Lang.T(RuneBook.KindTitles[(int)r.Kind]);
            // The tip is built on each hover, but from the open, eff, taken and by values captured
            // when the cell was made. It checks, in order: closed, effect not shown, bound, and
            // otherwise gives the full text with stars and wearer.
            Tip(cell.gameObject, () => {
                string head = "<b>" + Glyph(r) + Lang.T(r.Name) + "</b> · " + kind;
                if (!open)
                {
                    return head + "\n\n" + Lang.F("Ще не відкрита. Руни загоряються за доручення Одіна: {0} зарубок на різі — одна руна, навмання.", RuneBook.NotchesPerRune);
                }
                if (eff == null)
                {
                    return head + "\n\n" + Lang.T("Руна горить, але її сила ще не проявилась.");
                }
                if (taken)
                {
                    return head + "\n\n<color=#E6C77C>" + eff.Name + "</color>\n\n"
                           + Lang.T("Ця руна зараз у в'язі. Розплети в'язь, щоб вдягти її окремо.");
                }
                // Only a rune that no raven wears is checked for being on something else; the
                // result fills the "now on" line.
                string elsewhere = by == 0 ? RuneBook.Elsewhere(p, r.Id) : null;
                string worn = by == 1 ? Lang.T("Зараз на Хугіні.")
                    : by == 2 ? Lang.T("Зараз на Муніні.")
                    : elsewhere != null ? Lang.F("Зараз {0}.", elsewhere) : Lang.T("Зараз ні на кому.");
                return head + "\n\n<color=#E6C77C>" + eff.Name + "</color>"
                       + (eff.Desc.Length > 0 ? "\n" + eff.Desc : "") + "\n\n" + RuneStars.Describe(d, r.Id) + "\n\n" + worn
                       + "\n" + Lang.T("Клік — на якого ворона повісити.");
            });
            // LightCell gets the first claim on the cell. When it returns true, no rune card click
            // is attached.
            if (LightCell(cell, p, r.Id))
            {
                return; // clicking the cell lit it
            }
            // Only an open rune with a known effect that is not in a bind opens RuneAsk.
            if (open && eff != null && !taken)
            {
                Clickable(cell.gameObject, () => RuneAsk(cell, r, eff));
            }
        }

        // -- the band -----------------------------------------------------------
        // The bind's card: its emblem in a holder, the runes or power on the
        // band beside it, and a hover telling whether it is active.
        static void BindCell(Transform col, Player p, RuneBook.Data d)
        {
            // This active flag, read once, colours the card. The tip reads BindRun.On again on
            // every hover.
            bool on = BindRun.On;
            Bind band = Bind.Parse(d.Bind);
            RectTransform cell = Rect("Bind", col);
            // The card height comes from TightBindH at the current tightness. The emblem's square
            // is 4 smaller than that height, and the text starts to its right after GiftGap.
            float hold = TightBindH[_runeTight];
            float side = hold - 4f;
            Fixed(cell.gameObject, -1f, hold);
            Torn(cell, on ? new Color(0.66f, 0.52f, 0.23f, 0.25f) : BookArt.Card, C("#7a5ab0"), 1.5f);
            RectTransform holder = Rect("Holder", cell);
            At(holder, 4f, 2f, side, side);
            BindEmblem(holder, band, d.BindRunes, side);
            BindPower word = BindRun.PowerOf(d.Bind);
            // the bind's power in short, or the runes on the band when it has none
            TMP_Text talk = T(cell, word != null ? Short(d, d.BindRunes, word) : BindRunes(d), TalkHang,
                on ? Ink : InkSoft, F.Body, TextAlignmentOptions.Left);
            Stretch(talk.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(side + GiftGap, 6f), new Vector2(-10f, -6f));
            talk.richText = true;
            talk.raycastTarget = false;
            // Auto-sizing between AlertCorner and TalkHang lets a long power text or rune list
            // shrink to fit the band.
            talk.enableAutoSizing = true;
            talk.fontSizeMin = AlertCorner;
            talk.fontSizeMax = TalkHang;
            Tip(cell.gameObject, () => {
                // The power sentence appears only when the bind has a power; otherwise that part
                // is empty.
                string head = "<b>" + Lang.T("В'язь") + "</b>\n\n" + (word != null ? word.Sentence() : "")
                       + "\n\n" + (BindRun.On ? Lang.T("Діє на тобі.") : Lang.T("Вимкнена: не спрацьовує й не відновлює заряди."))
                       + "\n" + Lang.T("Розплести її можна лише біля Воронячого дерева.");
                return head;
            });
        }

        /// <summary>
        /// Joins each known rune on the band as glyph plus name with " + ". Ids with no definition
        /// are skipped, and an empty band gives an empty string. For example, two defined runes and
        /// one unknown id give two entries and one separator.
        /// </summary>
        static string BindRunes(RuneBook.Data d)
        {
            List<string> glyphs = new List<string>();
            foreach (string id in d.BindRunes)
            {
                RuneDef def = RuneBook.Def(id);
                if (def != null)
                {
                    glyphs.Add(Glyph(def) + Lang.T(def.Name));
                }
            }
            return string.Join(" + ", glyphs.ToArray());
        }

        // -- the gold rune's page -----------------------------------------------
        // One cell in the runes' grid: the free gold rune. Click → which
        // raven's gift → the choice.
        static void GoldCell(Transform grid)
        {
            RectTransform cell = Rect("Gold", grid);
            RectTransform stone = GoldStone(cell);
            // Kind 3 with state 2 draws the gold stone lit. On false, a gold box and a text glyph
            // stand in.
            if (!RuneStone(stone, 3, "ᚨ", 2, 0f, 24f))
            {
                Box(stone, 6f, new Color(0.9f, 0.75f, 0.35f, 0.3f), C("#a8843a"), 2f);
                TMP_Text glyph = T(stone, "ᚨ", 28f, GoldInk, F.Rune, TextAlignmentOptions.Center);
                Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            }
            GoldWords(cell, Lang.T("вільна"), null, Brown);
            Tip(cell.gameObject, () => {
                // The tip fills in 5 gold runes per raven and 3 levels per gift. The 5 matches the
                // cap GoldAsk prints beside each raven.
                return Lang.F("<b>Золота руна</b>\n\nВкладається в один дар одного ворона — назавжди: дар стає сильнішим. У ворона до {0} золотих рун, у дару до {1} рівнів.\nКлік — у який дар вкласти.", 5, 3);
            });
            // A null raven and a null gift start GoldAsk at its first step.
            Clickable(cell.gameObject, () => GoldAsk(cell, null, null));
        }

        // An invested gold rune: dimmed and clamped, with the gift, its level
        // and the raven's name under it.
        static void SpentGoldCell(Transform grid, bool munin, string gift, int level)
        {
            RectTransform cell = Rect("GoldIn", grid);
            // The raven's ink tints the fallback box and glyph, so a spent rune shows whose it is.
            Color ink = BookArt.RavenInk(munin);
            RectTransform stone = GoldStone(cell);
            // State 1 draws the stone unlit, unlike the free cell's state 2.
            if (!RuneStone(stone, 3, "ᚨ", 1, 0f, ChipTitleH))
            {
                Box(stone, 6f, new Color(ink.r, ink.g, ink.b, 0.12f), new Color(ink.r, ink.g, ink.b, 0.6f), 2f);
                TMP_Text glyph = T(stone, "ᚨ", 28f, ink, F.Rune, TextAlignmentOptions.Center);
                Stretch(glyph.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            }
            // The dimming disc (4 inset) and the clamp (8 overhang) cover the stone whether the
            // picture or the fallback was drawn.
            Image off = Img(stone, "Dull", BookArt.SoftDisc, new Color(0.22f, 0.16f, 0.08f, 0.55f));
            Stretch(off.rectTransform, Vector2.zero, Vector2.one, new Vector2(4f, 4f), new Vector2(-4f, -4f));
            Image clamp = Img(stone, "Clamp", BookArt.Picture("tree_clamp"), Color.white);
            Stretch(clamp.rectTransform, Vector2.zero, Vector2.one, new Vector2(-8f, -8f), new Vector2(8f, 8f));
            clamp.preserveAspect = true;
            RavenAbility a = RavenAbilities.Find(gift);
            // When no ability matches, the raw gift id is shown as the name.
            string name = a != null ? a.Plain : gift;
            GoldWords(cell, "<b>" + name + " " + GiftUp.Roman(level) + "</b>", Plugin.RavenName(munin), Ink);
            Tip(cell.gameObject, () => {
                return Lang.F("<b>Золота руна · вкладена</b>\n\n{0}, дар «{1}» — рівень {2}.", Plugin.RavenName(munin), name, GiftUp.Roman(level));
            });
        }

        static void SparkRow(RectTransform cell, int n, bool top)
        {
            if (n <= 0)
            {
                return;
            }
            RectTransform row = Rect("Sparks", cell);
            // A top row hangs from the cell's top edge, 1 above it; a bottom row sits on the
            // bottom edge, 4 below it.
            row.anchorMin = row.anchorMax = row.pivot = new Vector2(0.5f, top ? 1f : 0f);
            // The width fits n sparks of 15px with 1px between them; three sparks give 3*15+2 =
            // 47.
            row.sizeDelta = new Vector2(n * 15f + (n - 1), 15f);
            row.anchoredPosition = new Vector2(0f, top ? 1f : -4f);
            for (int i = 0; i < n; i++)
            {
                Image pix = Img(row, "Spark", BookArt.Picture("tree_spark"), Color.white);
                pix.rectTransform.anchorMin = pix.rectTransform.anchorMax = pix.rectTransform.pivot = new Vector2(0f, 0.5f);
                pix.rectTransform.sizeDelta = new Vector2(15f, 15f);
                // Each spark is placed from the row's left edge at i times BoardDown.
                pix.rectTransform.anchoredPosition = new Vector2(i * BoardDown, 0f);
            }
        }

        // The square a gold rune's stone sits in, at the top of its cell,
        // sized by the page's tightness.
        static RectTransform GoldStone(RectTransform cell)
        {
            RectTransform stone = Rect("Stone", cell);
            // The top-centre anchor and pivot keep the square centred across the cell, 2 below its
            // top.
            stone.anchorMin = stone.anchorMax = stone.pivot = new Vector2(0.5f, 1f);
            float side = TightGoldStone[_runeTight];
            stone.sizeDelta = new Vector2(side, side);
            stone.anchoredPosition = new Vector2(0f, -2f);
            return stone;
        }

        // The gold rune's words under its stone: its name line and the
        // optional second line in a smaller, brown type.
        static void GoldWords(RectTransform cell, string first, string second, Color ink)
        {
            // When given, the second line is set at 90% size in Brown, whatever the first line's
            // ink, by writing Brown's hex into a colour tag.
            TMP_Text talk = T(cell, first + (second != null ? "\n<size=90%><color=#" + ColorUtility.ToHtmlStringRGB(Brown) + ">" + second + "</color></size>" : ""),
                11f, ink, F.Body, TextAlignmentOptions.Bottom);
            Stretch(talk.rectTransform, Vector2.zero, Vector2.one,
                new Vector2(0f, 0f), new Vector2(0f, -TightGoldStone[_runeTight] - 2f));
            talk.richText = true;
            talk.raycastTarget = false;
            talk.textWrappingMode = TextWrappingModes.NoWrap;
            talk.enableAutoSizing = true;
            talk.fontSizeMin = 8f;
            talk.fontSizeMax = 11f;
        }

        // Invest the gold rune in a gift. Step 1: which raven (or the paired
        // gifts); step 2: which gift; step 3: confirm.
        static void GoldAsk(RectTransform at, bool? munin, string gift, bool pair = false)
        {
            // The arguments pick the step. Pair with no gift lists the paired gifts; pair with a
            // gift confirms. No raven asks which raven; a raven with no gift lists that raven's
            // gifts; a raven and a gift confirm.
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            // Nothing is built without the book root or the local player.
            if (_root == null || p == null)
            {
                return;
            }
            Card card = OpenCard("GoldAsk", Lang.T("Золота руна"), 460f);
            RectTransform paper = card.Paper;
            paper.GetComponent<VerticalLayoutGroup>().spacing = 8f;
            RectTransform foot = card.Foot;
            if (pair && gift == null)
            {
                T(paper, Lang.T("Який парний дар покращити?"), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(paper, Lang.T("Руна ляже в того ворона, у кого ще є місце."), 15f, PSoft, F.Body, TextAlignmentOptions.TopLeft);
                foreach (RavenAbility a in RavenAbilities.All)
                {
                    // Only paired gifts that can be upgraded are listed.
                    if (!a.Pair || !GiftUp.Upgradable.Contains(a.Id))
                    {
                        continue;
                    }
                    // The local copy lets each row's tip and click keep its own ability.
                    RavenAbility ab = a;
                    int lv = GiftUp.Level(a.Id);
                    string why;
                    // Here PairRaven is used only to learn whether either raven has room; a row is
                    // clickable only when why stays null.
                    PairRaven(p, a.Id, out why);
                    RectTransform line = GoldGiftRow(paper, a, lv, why == null);
                    Tip(line.gameObject, () => {
                        return "<b>" + ab.Plain + "</b>\n\n" + GiftUp.LevelsText(ab.Id) + (why != null ? "\n\n<color=#FF6B6B>" + why + "</color>" : "");
                    });
                    if (why == null)
                    {
                        Clickable(line.gameObject, () => GoldAsk(at, null, ab.Id, pair: true));
                    }
                }
                AskButton(foot, Lang.T("Назад"), false, () => GoldAsk(at, null, null));
            }
            else if (pair)
            {
                RavenAbility a = RavenAbilities.Find(gift);
                string why;
                // The target raven is worked out again when the confirm card is built, and the yes
                // action invests into that raven.
                bool m = PairRaven(p, gift, out why);
                // The next level is the current paired level plus one, so a gift at level 1 asks
                // about level II.
                int lv = GiftUp.Level(gift) + 1;
                T(paper, Lang.F("«{0}» — рівень {1}?", a != null ? a.Plain : gift, GiftUp.Roman(lv)), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(paper, GiftUp.LevelsText(gift), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
                // Replace swaps the literal red hex for BadHex, so the warning uses the page's own
                // red.
                T(paper, Lang.F("<color=#FF6B6B>Назавжди.</color> Руна ляже в {0}: з дару її вже не витягти, вона лишиться в цьому вороні, навіть якщо віддаси його іншому.", m ? Lang.T("Муніна") : Lang.T("Хугіна")).Replace("#FF6B6B", BadHex), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
                Action yes = () => {
                    ClosePopup();
                    // Invest returns null on success and a message otherwise. The ?? shows either
                    // the failure or the success line before the page redraws.
                    string fail2 = GiftUp.Invest(Player.m_localPlayer, m, gift);
                    string verdict2 = fail2 ?? Lang.F("Золота руна в дарі «{0}»: рівень {1}.", a != null ? a.Plain : gift, GiftUp.Roman(lv));
                    Tell(verdict2);
                    Show(_tab, true);
                };
                AskButton(foot, Lang.T("Назад"), false, () => GoldAsk(at, null, null, pair: true));
                CardButton(foot, Lang.T("Так, назавжди"), true, yes, "ᚨ");
                // The same confirm action is also kept in _nickYes.
                _nickYes = yes;
            }
            else if (munin == null)
            {
                T(paper, Lang.T("Золота руна — у дар якого ворона?"), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                // Munin (true) is listed first. A raven that is not worn gets no button, and each
                // label shows its used gold runes out of 5.
                bool[] both = { true, false };
                foreach (bool raven in both)
                {
                    bool m = raven;
                    ItemDrop.ItemData w = Trust.Worn(m);
                    if (w == null)
                    {
                        continue;
                    }
                    CardButton(foot, Lang.F("{0} ({1}/{2})", Plugin.RavenName(m), GiftUp.Used(w), 5), true,
                        () => GoldAsk(at, m, null), "ᚨ");
                }
                // The paired button appears only when AnyPairOpen finds a paired gift to upgrade.
                if (AnyPairOpen())
                {
                    CardButton(foot, Lang.T("Парні"), true, () => GoldAsk(at, null, null, pair: true), "ᚨ");
                }
                if (Trust.Worn(false) == null && Trust.Worn(true) == null)
                {
                    T(paper, Lang.T("Жодного ворона нема на плечі."), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
                }
            }
            else if (gift == null)
            {
                bool m = munin.Value;
                ItemDrop.ItemData w = Trust.Worn(m);
                T(paper, Lang.F("Який дар {0} покращити?", m ? Lang.T("Муніна") : Lang.T("Хугіна")), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(paper, Lang.F("Золотих рун у ньому: {0} з {1}.", GiftUp.Used(w), 5), 15f, PSoft, F.Body, TextAlignmentOptions.TopLeft);
                foreach (RavenAbility a in RavenAbilities.All)
                {
                    // Only this raven's own, non-paired, upgradable gifts are listed. CanInvest
                    // returns null when a rune can go in; any other value is the reason shown in
                    // red in the tip, and that row stays unclickable.
                    if (a.Pair || a.Munin != m || !GiftUp.Upgradable.Contains(a.Id))
                    {
                        continue;
                    }
                    RavenAbility ab = a;
                    // The level is read from the worn raven's item, so it follows that raven.
                    int lv = GiftUp.LevelIn(w, a.Id);
                    string why = GiftUp.CanInvest(p, m, a.Id);
                    RectTransform line = GoldGiftRow(paper, a, lv, why == null);
                    Tip(line.gameObject, () => {
                        return "<b>" + ab.Plain + "</b>\n\n" + GiftUp.LevelsText(ab.Id) + (why != null ? "\n\n<color=#FF6B6B>" + why + "</color>" : "");
                    });
                    if (why == null)
                    {
                        Clickable(line.gameObject, () => GoldAsk(at, m, ab.Id));
                    }
                }
                AskButton(foot, Lang.T("Назад"), false, () => GoldAsk(at, null, null));
            }
            else
            {
                bool m = munin.Value;
                RavenAbility a = RavenAbilities.Find(gift);
                // The next level is one above the level in this raven; level 2 asks about III.
                int lv = GiftUp.LevelIn(Trust.Worn(m), gift) + 1;
                T(paper, Lang.F("«{0}» {1} — рівень {2}?", a != null ? a.Plain : gift, Plugin.RavenName(m), GiftUp.Roman(lv)), 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                T(paper, GiftUp.LevelsText(gift), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
                T(paper, Lang.T("<color=#FF6B6B>Назавжди.</color> Золоту руну з дару вже не витягти: вона лишиться в цьому вороні, навіть якщо віддаси його іншому.").Replace("#FF6B6B", BadHex), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
                Action yes = () => {
                    ClosePopup();
                    string fail = GiftUp.Invest(Player.m_localPlayer, m, gift);
                    string verdict = fail ?? Lang.F("Золота руна в дарі «{0}»: рівень {1}.", a != null ? a.Plain : gift, GiftUp.Roman(lv));
                    Tell(verdict);
                    Show(_tab, true);
                };
                // Back returns to this raven's gift list, not to the first step.
                AskButton(foot, Lang.T("Назад"), false, () => GoldAsk(at, m, null));
                CardButton(foot, Lang.T("Так, назавжди"), true, yes, "ᚨ");
                _nickYes = yes;
            }
            // The card is placed beside the cell that started the chain; `at` is passed down
            // through every step.
            PlaceCard(card, at);
        }

        // One gift as a whole row: the icon (with its gold badge) beside a
        // paper choice holding the gift's name and level. Returns the paper
        // choice, so the page can hover it and click it.
        static RectTransform GoldGiftRow(Transform panel, RavenAbility a, int lv, bool can)
        {
            RectTransform line = Rect("GiftLine", panel);
            HBox(line, 8f, TextAnchor.MiddleLeft);
            RectTransform pic = Rect("Pic", line);
            Fixed(pic.gameObject, 32f, 32f);
            // The icon is drawn at 45% alpha when the gift cannot take a rune.
            Image icon = Img(pic, "Icon", AbilityIcons.For(a.Id, a.Munin), can ? Color.white : new Color(1f, 1f, 1f, 0.45f));
            icon.preserveAspect = true;
            Stretch(icon.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            if (lv > 0)
            {
                // The badge appears only on a levelled gift. Its side code is 0 for paired, -1 for
                // Munin and 1 for Hugin.
                GoldBadge(pic, 32f, a.Pair ? 0 : a.Munin ? -1 : 1, lv);
            }
            RectTransform btn = PaperChoice(line, false, can);
            // Flexible width lets the choice fill the rest of the row beside the fixed 32px icon.
            btn.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            HBox(btn, 8f, TextAnchor.MiddleLeft, 10, 10, 5, 5);
            Shrink(T(btn, a.Plain, 17f, can ? PInk : PSoft, F.Head, TextAlignmentOptions.TopLeft), GiftGap);
            // The level is shown as a gold Roman numeral, or as a dash in soft ink at level 0.
            T(btn, lv > 0 ? GiftUp.Roman(lv) : "—", BoardDown, lv > 0 ? BookArt.GoldInk : PSoft, F.Head,
                TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            return btn;
        }

        // The paired page is offered only with both ravens worn and an
        // unlocked paired gift that can be upgraded.
        static bool AnyPairOpen()
        {
            if (!BothWorn)
            {
                return false;
            }
            foreach (RavenAbility a in RavenAbilities.All)
            {
                // Returns on the first paired gift that is both upgradable and unlocked.
                if (a.Pair && GiftUp.Upgradable.Contains(a.Id) && RavenAbilities.Unlocked(a))
                {
                    return true;
                }
            }
            return false;
        }

        // Which raven a paired gift's next level goes into (true = the
        // second raven): the one with room; when both have room, the one
        // with fewer gold runes. `why` is set only when neither has room.
        static bool PairRaven(Player p, string id, out string why)
        {
            // CanInvest returns null when that raven can take the rune, and a reason otherwise.
            string hugin = GiftUp.CanInvest(p, false, id);
            string muninWhy = GiftUp.CanInvest(p, true, id);
            // When both ravens refuse, Hugin's reason is reported and the result is false.
            why = (hugin != null && muninWhy != null) ? hugin : null;
            if (hugin == null && muninWhy == null)
            {
                // When both have room, Munin is chosen only if it holds fewer gold runes. Munin at
                // 2 and Hugin at 3 gives true; a tie gives false, so Hugin wins ties.
                return GiftUp.Used(Trust.Worn(true)) < GiftUp.Used(Trust.Worn(false));
            }
            // When only one has room, the result is true only if that one is Munin.
            return hugin != null && muninWhy == null;
        }

        // One rune's card: its effect, the note that a raven wears one rune
        // of each kind, a take-off choice and one choice per worn raven.
        static void RuneAsk(RectTransform cell, RuneDef r, WearDef eff)
        {
            ClosePopup();
            HideTip();
            Player p = Player.m_localPlayer;
            if (_root == null || p == null)
            {
                return;
            }
            // The wearer is read again when the card opens, not taken from the cell.
            int by = RuneBook.WornBy(p, r.Id);
            Card card = OpenCard("RuneAsk", Lang.T("Руна"), 440f);
            RectTransform paper = card.Paper;
            TMP_FontAsset rune = FontOf(F.Rune);
            // The rune font wraps the glyph only when the font is found; otherwise the title has
            // no glyph.
            T(paper, (rune != null ? "<font=\"" + rune.name + "\">" + r.Glyph + "</font> " : "") + Lang.T(r.Name) + " — <color=#7a5514>" + eff.Name + "</color>", 21f, PInk, F.Head, TextAlignmentOptions.TopLeft);
            T(paper, Lang.F("Одна руна — на одному вороні. Якщо на ньому вже висить інша {0}, ця стане замість неї.", Lang.T(RuneBook.KindOne[(int)r.Kind])), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            string elsewhere = by == 0 ? RuneBook.Elsewhere(p, r.Id) : null;
            if (elsewhere != null)
            {
                T(paper, Lang.F("Зараз вона {0}. Повісиш тут — з нього вона зійде.", elsewhere), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            }
            RectTransform foot = card.Foot;
            // Take-off is offered when the rune is on either raven or elsewhere. TakeOff returns
            // null on success; otherwise its message is shown.
            if (by != 0 || elsewhere != null)
            {
                AskButton(foot, Lang.T("Зняти"), false, () =>
                {
                    ClosePopup();
                    string fail = RuneBook.TakeOff(p, r.Id);
                    if (fail != null) { Tell(fail); }
                    Show(_tab, true);
                });
            }
            bool[] both = { true, false };
            foreach (bool raven in both)
            {
                bool m = raven;
                ItemDrop.ItemData w = Trust.Worn(m);
                if (w == null) { continue; }
                // When this raven already wears the rune, its label gets a check mark, and
                // clicking only closes the card and redraws without calling PutOn.
                bool on = by == (m ? 2 : 1);
                AskButton(foot, (on ? "✓ " : "") + Plugin.RavenName(m), !on, () =>
                {
                    ClosePopup();
                    if (!on)
                    {
                        // A successful PutOn records the chosen raven in _dressMunin before the
                        // redraw.
                        string fail = RuneBook.PutOn(p, r.Id, m);
                        if (fail != null) { Tell(fail); }
                        else { _dressMunin = m; }
                    }
                    Show(_tab, true);
                });
            }
            PlaceCard(card, cell);
        }

        // -- rune art -----------------------------------------------------------
        // A rune's stone picture: for a closed rune the kind's closed picture,
        // else the shared closed one; otherwise the kind's picture, else the
        // shared one. `ownClosed` tells whether a closed picture was found.
        static Sprite StoneArt(int kind, bool open, out bool ownClosed)
        {
            // ownClosed is true for either closed picture, the kind's own or the shared one.
            ownClosed = false;
            if (!open)
            {
                // The kind's closed picture comes first, then the shared closed one.
                Sprite closed = BookArt.Picture(StoneNames[kind] + "_closed") ?? BookArt.Picture("rune_stone_closed");
                if (closed != null)
                {
                    ownClosed = true;
                    return closed;
                }
            }
            // Open runes, and closed ones with no closed picture at all, get the kind's picture,
            // else the shared stone; ownClosed stays false for them.
            return BookArt.Picture(StoneNames[kind]) ?? BookArt.Picture("rune_stone");
        }
    }
}
