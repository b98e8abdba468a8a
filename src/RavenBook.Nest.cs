/*
 * Builds the parts of the raven nest window: a card for a raven that is away with a live
 * countdown, dark and red buttons, paper labels and links, the grid of bag foods that feeds the
 * raven, the central bowl with four favour arcs and the give button, and Odin's column. Every
 * click handler calls into Trust, Nest or GiveOffer, reports any returned message through Tell,
 * then calls NestWindowDraw so the window is rebuilt from fresh state. The static fields _nwAt,
 * _nwOffer, _nwRefuseAsk and _nwWait carry state between those rebuilds. Drawing order matters: in
 * the bowl, each arc is layered over the one drawn before it. In Odin's column, the first matching
 * state wins: errand, block, arrival, waiting, then the call.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        /// <summary>
        /// The card shown while a raven is away. `m` picks the raven for the name, portrait and
        /// ribbon helpers. `left` fills only the first text; after that the ticker computes the
        /// remainder itself.
        /// </summary>
        private static void AwayCard(RectTransform list, bool m, float left)
        {
            var card = Rect("Away", list);
            Box(card, 8f, A(C("#3a2a1a"), 0.3f), A(NwSoft, 0.35f), 1.2f);
            HBox(card, GiftGap, TextAnchor.MiddleLeft, 14, 14, 12, 12);
            NwRibbon(card, A(NwRavenLine(m), 0.8f));

            NwPortrait(card, m, 66f, 0.45f);

            var names = Rect("Names", card);
            VBox(names, 0f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            // A flexible width of 1 lets the name column take the row's spare width beside the
            // fixed-size portrait.
            names.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            T(names, Plugin.RavenName(m), 26f, A(NwInk, 0.55f), F.Head,
                TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            var t = T(names, Lang.F("у хмарах, в Одіна · ще {0}",
                RavenAbilities.Span(left)),
                14f, NwSoft, F.Italic, TextAlignmentOptions.TopLeft);
            // The ticker asks Nest.Flying again on each refresh and formats the remaining time. It
            // returns null once the raven is no longer flying.
            NwTicking(t, () =>
            {
                if (!Nest.Flying(out _, out var rest))
                    return null;
                return Lang.F("у хмарах, в Одіна · ще {0}", RavenAbilities.Span(rest));
            });
            // The tooltip text is built in a lambda, so the raven's name is read when the tip
            // shows, not when the card is drawn.
            NestTip.Attach(card.gameObject, () => Lang.F(
                "{0} полетів до Одіна й повернеться на плече вже з дорученням.",
                Plugin.RavenName(m)));
        }

        /// <summary>An action button of the dark page: a gold-ruled box, cream
        /// type and an optional icon.</summary>
        private static RectTransform NwDarkButton(Transform parent, string caption,
            Sprite icon, Action click)
        {
            var btn = Rect("Button", parent);
            HBox(btn, 8f, TextAnchor.MiddleCenter, 12, 16, 0, 0);
            Fixed(btn.gameObject, -1f, ChipH);
            Box(btn, 5f, C("#2a1c10"), C("#8a6a38"), 1.5f);
            // With no icon, no icon child is made and the caption sits alone in the centred row.
            if (icon != null)
            {
                var ig = Rect("Icon", btn);
                Fixed(ig.gameObject, 24f, 24f);
                var iimg = Img(ig, "I", icon, Color.white);
                iimg.preserveAspect = true;
            }
            T(btn, caption, 18f, NwInk, F.Body, TextAlignmentOptions.Center)
                .textWrappingMode = TextWrappingModes.NoWrap;
            var button = btn.gameObject.AddComponent<Button>();
            // The Button targets the Image on the button's own object, so the press colours act on
            // that background.
            button.targetGraphic = btn.GetComponent<Image>();
            Tint(button);
            button.onClick.AddListener(() => click());
            return btn;
        }

        /// <summary>
        /// Keeps only the edible foods of which the player carries at least one, in the order
        /// Trust.EdibleFoods gives them. For example, if three foods are edible but one has a count
        /// of zero, two are returned. If nothing matches, the list is empty, not null.
        /// </summary>
        private static List<Trust.Food> NwFoods(Player p, bool m, ItemDrop.ItemData raven)
        {
            var owned = new List<Trust.Food>();
            foreach (var f in Trust.EdibleFoods(m, raven))
                if (Trust.Have(p, f.Prefab) > 0)
                    owned.Add(f);
            return owned;
        }

        /// <summary>The dishes in the bag that the raven eats, up to eight;
        /// clicking one feeds it.</summary>
        private static void NestFoods(RectTransform card, Player p, bool m,
            ItemDrop.ItemData raven, List<Trust.Food> foods)
        {
            // With an empty list, only a single italic line is drawn and no grid is created.
            if (foods.Count == 0)
            {
                T(card, Lang.F("У сумці нема їжі, яку {0} зараз їсть.",
                    Plugin.RavenName(m)), TalkHang, NwSoft, F.Italic,
                    TextAlignmentOptions.TopLeft);
                return;
            }
            var grid = Rect("Foods", card);
            var gl = grid.gameObject.AddComponent<GridLayoutGroup>();
            // The grid uses two fixed columns of 118 by 32 cells with 6 units of spacing, so the
            // eight-item cap fills at most four rows.
            gl.cellSize = new Vector2(118f, 32f);
            gl.spacing = new Vector2(6f, 6f);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gl.constraintCount = 2;
            int shown = 0;
            foreach (var f in foods)
            {
                // The counter is incremented before the test, so items one to eight are drawn and
                // the ninth stops the loop.
                if (++shown > 8) break;
                var food = f;
                // The count is read once, at draw time. After a feed, the redraw shows the new
                // number.
                int have = Trust.Have(p, f.Prefab);
                var chip = Rect("Food", grid);
                Box(chip, 5f, C("#21170e"), A(C("#8a6a38"), 0.6f), 1f);
                HBox(chip, 5f, TextAnchor.MiddleLeft, 5, 5, 2, 2);
                var icon = ItemIcon(f.Prefab);
                if (icon != null)
                {
                    var iconRt = Rect("Icon", chip);
                    Fixed(iconRt.gameObject, 24f, 24f);
                    var img = Img(iconRt, "I", icon, Color.white);
                    img.preserveAspect = true;
                }
                // The label is an optional gold star for a known favourite, then a multiplication
                // sign and the count, for example "★ ×3".
                var label = T(chip, (Satiety.KnownFav(raven, f.Prefab)
                    ? "<color=#e3c27c>★</color> " : "") + "×" + have,
                    TalkHang, NwInk, F.Body, TextAlignmentOptions.TopLeft);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                // A click feeds one piece through Trust.FeedInNest, shows its result, then
                // rebuilds the whole window so the counts and the list are current.
                Clickable(chip.gameObject, () =>
                {
                    Tell(Trust.FeedInNest(p, m, food));
                    NestWindowDraw();
                });
                // The favourite flag and the name are taken at draw time for the tooltip, which
                // otherwise reads nothing live.
                bool fav = Satiety.KnownFav(raven, f.Prefab);
                string name = f.Name;
                NestTip.Attach(chip.gameObject, () => "<b>" + name + "</b>"
                    + (fav ? "\n" + Lang.T("улюблена страва") : "")
                    + "\n" + Lang.T("Клік — згодувати один шматок."));
            }
        }

        /// <summary>The bowl at the window's heart, with the four favour arcs,
        /// the offer slots and the give button.</summary>
        private static void NestBowl(RectTransform mid, Player p, bool riddle)
        {
            // `f` and `gains` are both indexed by favour group 0 to 3, and each value is on a 0 to
            // 100 scale.
            var f = Favour.Of(p);
            var gains = OfferGains(p);

            // The empty wells first, so the fills lie on top.
            for (int i = 0; i < 4; i++)
            {
                FavourArc(mid, i, 1f, A(C("#3a2c1e"), 1f));
                // What the bowl's offers would add shows as a faint arc
                // beyond the current fill.
                float gShare = Mathf.Clamp01(f[i] / 100f);
                float next = Mathf.Clamp01((f[i] + gains[i]) / 100f);
                // The 0.002 margin skips the faint arc when the offers add nothing, and skips a
                // solid arc when the favour is near zero.
                if (next > gShare + 0.002f)
                    FavourArc(mid, i, next, A(NwGroup[i], 0.4f));
                if (gShare > 0.002f)
                    FavourArc(mid, i, gShare, NwGroup[i]);
                // Each label is drawn after its group's arcs, so it lies above them.
                FavourLabel(mid, p, i, f[i], gains[i]);
            }

            var glow = Rect("Glow", mid);
            // Offsetting the box by half its 460 size centres the glow on the bowl point. The bowl
            // box below uses the same scheme with 340.
            At(glow, NwBowlX - 230f, NwBowlY - 230f, 460f, 460f);
            var gl = glow.gameObject.AddComponent<Image>();
            gl.sprite = BookArt.Glow;
            gl.raycastTarget = false;
            // The glow turns strong while Nest.OdinOver(_nwAt) holds, the same test that puts the
            // accept buttons in Odin's column.
            gl.color = Nest.OdinOver(_nwAt)
                ? new Color(1f, 0.82f, 0.40f, 0.55f)
                : new Color(1f, 0.80f, 0.45f, 0.12f);

            var bowlRt = Rect("Bowl", mid);
            At(bowlRt, NwBowlX - 170f, NwBowlY - 170f, 340f, 340f);
            var img = bowlRt.gameObject.AddComponent<Image>();
            img.sprite = BookArt.Picture("nest_bowl");
            img.preserveAspect = true;
            img.raycastTarget = false;
            // If the bowl picture is missing, a plain circle tinted brown stands in its place.
            if (img.sprite == null) { img.sprite = BookArt.Circle; img.color = C("#6a4a24"); }

            // The offer slots around the rim.
            Vector2[] mouth = { new Vector2(0f, 56f), new Vector2(-48f, -28f),
                new Vector2(48f, -28f) };
            for (int k = 0; k < _nwOffer.Length; k++)
                OfferSlot(mid, p, k, mouth[k]);

            // The give button is live when the offers pay favour, or when a
            // riddle waits and something lies in the bowl; the line under it
            // says what giving would do.
            bool hasRo = false;
            // hasRo becomes true if any offer slot holds something.
            foreach (var o in _nwOffer)
                if (o != null) hasRo = true;
            // OfferGain returns text. An empty string is treated as "the offers pay no favour" in
            // both the enable test and the line below.
            string nPays = OfferGain(p);
            var give = Rect("Give", mid);
            At(give, 0f, 506f, NwMidW, 52f);
            HBox(give, 0f, TextAnchor.MiddleCenter, 0, 0, 0, 0);
            var btn = CardButton(give,
                Lang.T("Віддати Одіну"), true,
                () => { GiveOffer(p); NestWindowDraw(); },
                "ᚠ",
                nPays.Length > 0 || (riddle && hasRo));
            NestTip.Attach(btn.gameObject, () => Lang.T(
                "Що лежить у чаші, піде Одіну й наповнить його милість. Віддане назад не забрати."));
            int lean = Favour.Leaning(p);
            // The footer text is picked in this order: what the offers pay, then the riddle hint,
            // then Odin's leaning when Favour.Leaning is zero or more, and otherwise a general
            // hint.
            var why = nPays.Length > 0 ? Lang.F("Дасть милості: {0}", nPays)
                : riddle ? Lang.T("Загадка Одіна чекає на відгадку: поклади її в чашу й віддай Одіну.")
                : lean >= 0
                    ? Lang.F("Одін схиляється до: {0}.", Lang.T(Favour.Leads[lean]))
                    : Lang.T("Дари в чашу схиляють, яке доручення дасть Одін.");
            var foot = T(mid, why, 15f,
                nPays.Length > 0 || riddle ? PlaqueInk : NwSoft, F.Italic,
                TextAlignmentOptions.Top);
            At(foot.rectTransform, 20f, NwMidW, 526f, 26f);
        }

        /// <summary>One favour group's arc as a radial ring fill: it starts at
        /// the group's own angle and sweeps clockwise or counter-clockwise by
        /// its share of seventy degrees, with a round cap at each end.</summary>
        private static void FavourArc(RectTransform mid, int i, float share, Color color)
        {
            // The box is the ring's diameter plus 9, so a ring 9 units thick fits at radius
            // NwArcR. Ring receives that thickness as a fraction of the box.
            float size = 2f * NwArcR + 9f;
            var r = Rect("Arc", mid);
            At(r, NwBowlX - size / 2f, NwBowlY - size / 2f, size, size);
            // Centring the pivot and shifting the position by half the box keeps the box in place,
            // while the rotation below turns about the bowl's centre.
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition += new Vector2(size / 2f, -size / 2f);
            // The fill starts at the left edge; the box turns that edge to
            // where this arc begins, and the fill sweeps from there.
            r.localEulerAngles = new Vector3(0f, 0f, -ArcFrom[i]);
            var fill = r.gameObject.AddComponent<Image>();
            fill.sprite = BookArt.Ring(9f / size);
            fill.color = color;
            fill.raycastTarget = false;
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Radial360;
            fill.fillOrigin = (int)Image.Origin360.Left;
            fill.fillClockwise = ArcCw[i];
            float span = WhyW;
            fill.fillAmount = 70f * share / span;
            // Both ends get a round cap.
            float end = ArcFrom[i] + (ArcCw[i] ? 1f : -1f) * 70f * share;
            // Both caps are drawn even when the share is tiny, so a near-empty arc shows as two
            // overlapping dots.
            ArcCap(mid, ArcFrom[i], color);
            ArcCap(mid, end, color);
        }

        private static void ArcCap(RectTransform mid, float deg, Color color)
        {
            // Both the cosine and the sine are subtracted, so 0 degrees lands at NwBowlX − NwArcR
            // on the bowl's height. That is the left edge, matching the fill's Left origin.
            float rad = deg * Mathf.Deg2Rad;
            float x = NwBowlX - NwArcR * Mathf.Cos(rad);
            float y = NwBowlY - NwArcR * Mathf.Sin(rad);
            var dot = Rect("Cap", mid);
            // The 9 by 9 dot is centred on the arc point and matches the ring's 9-unit width, so
            // it rounds the end off.
            At(dot, x - 4.5f, y - 4.5f, 9f, 9f);
            var img = dot.gameObject.AddComponent<Image>();
            img.sprite = BookArt.Circle;
            img.color = color;
            img.raycastTarget = false;
        }

        /// <summary>A group's name and number beside the bowl, with the gain in
        /// gold while an offer would feed it.</summary>
        private static void FavourLabel(RectTransform mid, Player p, int i, float v,
            float gain)
        {
            // Groups 1 and 2 sit on the right and groups 2 and 3 sit low. That puts group 0 at the
            // upper left, 1 at the upper right, 2 at the lower right and 3 at the lower left.
            bool right = i == 1 || i == 2;
            bool below = i == 2 || i == 3;
            float cx = NwBowlX + (right ? 197f : -197f);
            float cy = NwBowlY + (below ? NwArcR - 38f : -196f);
            var box = Rect("Label", mid);
            At(box, cx - 75f, cy, 150f, 50f);
            VBox(box, 0f, TextAnchor.UpperCenter, 0, 0, 0, 0);
            T(box, Lang.T(Favour.Names[i]), 24f, NwGroup[i], F.Head,
                TextAlignmentOptions.Top).textWrappingMode = TextWrappingModes.NoWrap;
            // The value and the maximum are both rounded, for example 37.6 shows as "38 / 100".
            string num = Mathf.RoundToInt(v) + " / " + Mathf.RoundToInt(100f);
            // The gold gain is added only above 0.05 and is rounded, so 12.4 shows as "+12".
            if (gain > 0.05f)
                num += " <color=#e3c27c>+" + Mathf.RoundToInt(gain) + "</color>";
            T(box, num, TalkHang, NwSoft, F.Body, TextAlignmentOptions.Top)
                .textWrappingMode = TextWrappingModes.NoWrap;
            // `k` holds the group index that the tooltip lambda reads when it runs.
            int k = i;
            NestTip.Attach(box.gameObject, () => Lang.F(
                "<b>{0}</b> — {1}.\n{2}",
                Lang.T(Favour.Names[k]), Lang.T(Favour.Leads[k]),
                Lang.T("Чим повніша милість, тим частіше Одін дає такі доручення.")));
        }

        private static void NwTitle(RectTransform col)
        {
            var title = Rect("Title", col);
            HBox(title, AlertCorner, TextAnchor.LowerLeft, 0, 0, 0, 4);
            T(title, Lang.T("Одін"), CDot, PInk, F.Head,
                TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
            T(title, "ᚠ", 18f, PLabel, F.Rune, TextAlignmentOptions.TopLeft)
                .textWrappingMode = TextWrappingModes.NoWrap;
            Spring(title);
        }

        /// <summary>A small-caps label on the paper, with a little gap above.</summary>
        private static void PaperLabel(RectTransform col, string text)
        {
            var gap = Rect("Gap", col);
            Fixed(gap.gameObject, -1f, 4f);
            // Uppercasing with the invariant culture keeps the letters from changing with the
            // user's locale, and the wide spacing gives the label its spread look.
            var l = T(col, text.ToUpperInvariant(), 13f, PLabel, F.Head,
                TextAlignmentOptions.TopLeft);
            l.characterSpacing = 6f;
            l.textWrappingMode = TextWrappingModes.NoWrap;
        }

        /// <summary>The red decline button: a rounded red outline with a rune
        /// and the caption; once the decline is asked, the fill tints red too.</summary>
        private static RectTransform DeclineButton(Transform row, string caption,
            bool sure, Action click)
        {
            var btn = Rect("Button", row);
            HBox(btn, 8f, TextAnchor.MiddleCenter, 18, 20, 0, 0);
            Fixed(btn.gameObject, -1f, CDot);
            // The corner radius is half the CDot height, which gives pill-shaped ends. When `sure`
            // is set, the fill turns faint red and the outline grows stronger; otherwise the fill
            // is transparent.
            Box(btn, CDot / 2f, sure ? A(Bad, 0.1f) : new Color(0, 0, 0, 0),
                A(Bad, sure ? 0.85f : 0.5f), 1.3f);
            // The rune and the caption move together on a hover.
            var rune = T(btn, "ᚾ", TalkHang, A(Bad, 0.8f), F.Rune,
                TextAlignmentOptions.Center);
            rune.textWrappingMode = TextWrappingModes.NoWrap;
            var lbl = T(btn, caption, BoardDown, Bad, F.Body,
                TextAlignmentOptions.Center);
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            var button = btn.gameObject.AddComponent<Button>();
            button.targetGraphic = btn.GetComponent<Image>();
            Tint(button);
            button.onClick.AddListener(() => click());
            // The hover effect takes the caption, the rune and the background image, so all three
            // react together.
            Hover(btn.gameObject, new UnityEngine.UI.Graphic[] { lbl, rune }, Bad,
                btn.GetComponent<Image>());
            return btn;
        }

        /// <summary>An underlined text link on the paper, in the given ink.</summary>
        private static RectTransform PaperLink(Transform parent, string caption,
            Color ink, Action click)
        {
            // The underline comes from TextMeshPro rich text, and the link is right-aligned on its
            // midline.
            var lbl = T(parent, "<u>" + caption + "</u>", 15f, ink, F.Body,
                TextAlignmentOptions.MidlineRight);
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            // TMP only hit-tests raycast-enabled text, so the label itself takes
            // the click.
            lbl.raycastTarget = true;
            Clickable(lbl.gameObject, click);
            Hover(lbl.gameObject, new UnityEngine.UI.Graphic[] { lbl }, ink);
            return lbl.rectTransform;
        }

        // ------------------------------------------------------------ Nest

        /// <summary>Odin's column: his current state, then a note on how the
        /// favour bars reset.</summary>
        private static void NestOdin(RectTransform col, Player p)
        {
            NestOdinState(col, p);
            // Favour does not decay: the line says what actually resets a bar.
            var note = T(col, Lang.T(
                "Шкали милості з часом не спадають: шкалу обнуляє лише доручення її групи."),
                13f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            // Setting the alignment after creation replaces the TopLeft passed in, so the note
            // sits at the bottom of its box.
            note.alignment = TextAlignmentOptions.BottomLeft;
        }

        /// <summary>Odin's state on the paper: the running errand, a block, his
        /// arrival, the wait for him, or the call.</summary>
        private static void NestOdinState(RectTransform col, Player p)
        {
            NwTitle(col);

            // A running errand takes the whole column.
            var errand = Errands.Of(p);
            // A running errand returns early. The favour label, the omen and the call are not
            // drawn under it.
            if (errand != null)
            {
                NestErrand(col, p, errand);
                Spring(col);
                return;
            }

            PaperLabel(col, Lang.T("Воля Одіна"));

            // This branch runs only when Nest.Blocked returns a non-null string, which is also the
            // text shown.
            if (Nest.Blocked(p) is string reason)
            {
                var msg = T(col, reason, BoardDown, PSoft, F.Italic,
                    TextAlignmentOptions.TopLeft);
                // The ticker queries the block again on each refresh, here for
                // Player.m_localPlayer instead of the captured `p`.
                NwTicking(msg, () => Nest.Blocked(Player.m_localPlayer));
                // The help on speeding things up appears only while a cooldown is still running.
                if (Nest.CooldownLeft(p) > 0f)
                {
                    PaperLabel(col, Lang.T("Як швидше"));
                    T(col, Nest.HasteHelp(p), TalkHang, PSoft, F.Italic,
                        TextAlignmentOptions.TopLeft);
                }
                Spring(col);
                return;
            }

            if (Nest.OdinOver(_nwAt))
            {
                T(col, Lang.T("Над гніздом золоте сяйво: Одін змилувався."),
                    MailTextSize, GoldInk, F.Head, TextAlignmentOptions.TopLeft);
                var accept = Rect("Accept", col);
                HBox(accept, 0f, TextAnchor.MiddleCenter, 0, 0, 6, 2);
                var acceptBtn = CardButton(accept,
                    Lang.T("Прийняти волю Одіна"), true,
                    () =>
                    {
                        // Accepting also clears a pending decline confirmation, so a later arrival
                        // starts with the plain decline button.
                        _nwRefuseAsk = false;
                        var got = Nest.Accept(p, _nwAt);
                        if (got != null) Tell(got);
                        NestWindowDraw();
                    },
                    "ᚱ", true);
                NestTip.Attach(acceptBtn.gameObject, () => Lang.T(
                    "Чого він хоче, Одін не скаже. Один із воронів злетить до нього в хмари й повернеться на плече вже з дорученням."));

                var dec = Rect("Decline", col);
                HBox(dec, 0f, TextAnchor.MiddleCenter, 0, 0, 4, 0);
                DeclineButton(dec,
                    _nwRefuseAsk ? Lang.T("Так, відхилити") : Lang.T("Відхилити"),
                    _nwRefuseAsk,
                    () =>
                    {
                        // Declining takes two clicks. The first sets the static flag and redraws,
                        // which changes the caption, tints the fill and adds the warning. The
                        // second clears the flag and calls Nest.Decline.
                        if (!_nwRefuseAsk)
                        {
                            _nwRefuseAsk = true;
                            NestWindowDraw();
                            return;
                        }
                        _nwRefuseAsk = false;
                        var didWhat = Nest.Decline(p);
                        if (didWhat != null) Tell(didWhat);
                        NestWindowDraw();
                    });
                // The warning line is tied to the same flag, so it appears only between the two
                // clicks.
                if (_nwRefuseAsk)
                    T(col, Lang.T(
                        "Одін піде без кари, дари не пропадуть, але покликати його знову можна лише наступного дня. Натисни ще раз, щоб відхилити."),
                        TalkHang, Bad, F.Italic, TextAlignmentOptions.TopLeft);
                Spring(col);
                return;
            }

            if (Nest.Called(p))
            {
                // The waiting text object is kept in the shared field _nwWait.
                _nwWait = T(col, WaitDots(), MailTextSize, PInk, F.Head,
                    TextAlignmentOptions.TopLeft);
                var wt = T(col, Lang.T(
                    "Коли над гніздом засяє золото — він тут."),
                    15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
                NestTip.Attach(wt.gameObject, () => Lang.T(
                    "Він приходить, коли захоче: інколи за кілька секунд, інколи за хвилину. А буває, що й зовсім не озветься."));
                OmenBlock(col, p);
                Spring(col);
                return;
            }

            // Here no errand, block, arrival or pending call applies, so the omen, the call button
            // and the hint are shown.
            OmenBlock(col, p);

            var call = Rect("Call", col);
            HBox(call, 0f, TextAnchor.MiddleLeft, 0, 0, 8, 2);
            var btn = CardButton(call,
                Lang.T("Призвати милість Одіна"), true,
                () =>
                {
                    // Summon receives the same _nwAt value that the arrival and glow checks use.
                    // Any message it returns is shown before the redraw.
                    var started = Nest.Summon(p, _nwAt);
                    if (started != null) Tell(started);
                    NestWindowDraw();
                },
                "ᚱ", true);
            NestTip.Attach(btn.gameObject, () => Lang.T(
                "Ворони закаркають із гнізда й покличуть Одіна. Він не завжди відгукується, а щедрі дари роблять його прихильнішим. Кликати можна раз на день — тож спершу дари."));
            Spring(call);

            T(col, Lang.T("Спершу дари в чашу — кликати можна раз на день."),
                TalkHang, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            Spring(col);
        }

        /// <summary>The omen: five diamonds, filled up to the omen level, and
        /// the omen's line beneath, in gold from level three up.</summary>
        private static void OmenBlock(RectTransform col, Player p)
        {
            // The omen level must lie between 0 and 5, because the hollow count is 5 minus the
            // level and a negative count would throw. For example, level 3 gives three filled and
            // two hollow diamonds, and the omen line turns gold.
            int tier = Nest.OmenLevel(p);
            var stars = T(col,
                "<color=#a8843a>" + new string('◆', tier) + "</color>" +
                "<color=#c9b48a>" + new string('◇', 5 - tier) + "</color>",
                22f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            stars.characterSpacing = 8f;
            NestTip.Attach(stars.gameObject, () => Lang.T(
                "Прикмета: наскільки Одін зараз прихильний до твого гнізда. Свіжі дари роблять її кращою."));
            T(col, Nest.Omen(p), 15f, tier >= 3 ? GoldInk : PSoft, F.Italic,
                TextAlignmentOptions.TopLeft);
        }
    }
}
