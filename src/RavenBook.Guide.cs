/*
 * Builds the raven book's guide corner and the foot of each raven column. The corner button opens
 * a scrollable list of topics the guide has already told, and clicking a row asks the guide to
 * replay that topic. The foot lists ravens of one kind that are not with the player, whether
 * posted at a perch or lost, and each line opens a journal card or a return card. Every card
 * opener first clears any open popup and tip, then builds its card and places it by an anchor row.
 * Live values go to Ticking together with the closure that produced their first text, and those
 * closures look the raven up again by token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        private static void BuildGuideCorner()
        {
            _guideCorner = CornerButton("Guide", 100f, AbilityIcons.Get("guide"));
            // The click and the tip are attached to the corner's second child, not to the corner
            // root, so both depend on the child order CornerButton builds.
            Clickable(_guideCorner.GetChild(1).gameObject, () => { GuidePopup(); });
            Tip(_guideCorner.GetChild(1).gameObject, () =>
                "<b>" + Lang.T("Поради Провідника") + "</b>\n" +
                Lang.T("Теми, про які Провідник уже розповідав: обери — і він прилетить розповісти знову."));
            // Unity draws later siblings on top, so moving the corner last keeps it above siblings
            // created before it.
            _guideCorner.SetAsLastSibling();
        }

        private static void GuideCorner()
        {
            if (_guideCorner != null)
            {
                // The corner is shown only while the local player has at least one told topic,
                // which keeps GuidePopup's empty case out of reach from the button.
                _guideCorner.gameObject.SetActive(Guide.Told(Player.m_localPlayer).Count > 0);
            }
        }

        // The topics the guide has already told, one row each; clicking a row
        // has the guide fly in and tell it again.
        private static void GuidePopup()
        {
            var p = Player.m_localPlayer;
            // The previous popup and tip are cleared before the null checks, so even an open that
            // is abandoned leaves nothing stale on screen.
            ClosePopup();
            HideTip();
            if (_root == null || p == null) return;
            var told = Guide.Told(p);
            if (told.Count == 0) return;                  // the corner hides itself at none: nothing to list
            var card = OpenCard("GuideTips", Lang.T("Поради Провідника"), GuideCardW, false, false);
            // This hint is kept as the note that GuideRow rewrites, so a failed replay puts its
            // error here in place of the instructions.
            var hint = T(card.Paper, Lang.T("Натисни на тему — Провідник прилетить і розповість її знову."), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            var view = Rect("View", card.Paper);
            Fixed(view.gameObject, -1f, 440f);            // a ceiling: a short list shrinks to fit, a long one scrolls
            view.gameObject.AddComponent<RectMask2D>();   // rows glide behind the ceiling, not over the hint
            view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);  // raycast target: the wheel over a gap between rows still scrolls
            var list = Rect("List", view);
            list.anchorMin = new Vector2(0f, 1f);         // pinned to the top
            list.anchorMax = new Vector2(1f, 1f);
            list.pivot = new Vector2(0.5f, 1f);
            list.sizeDelta = Vector2.zero;
            VBox(list, 6f, TextAnchor.UpperLeft, 0, 10, 0, 0);
            // The fitter makes the list's height follow its rows, so the scroll range matches the
            // content exactly and the later height measurement has something to read.
            list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops dragging at the first and last row, with no elastic overshoot
            // past the ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // A large wheel step lets one notch move roughly a row or more, instead of a few
            // pixels at a time.
            scroll.scrollSensitivity = 120f;
            ScrollArrow(view, scroll, 26f);
            // Each entry pairs a topic id, which goes to Guide.Replay, with the title shown on the
            // row. Rows appear in the order Told enumerates them.
            foreach (var kv in told) GuideRow(list, p, kv.Key, kv.Value, hint);
            // Place once, then shrink the view to the built list and place again.
            PlaceCard(card, null);
            // Layout groups normally update at the end of the frame. Without this forced rebuild,
            // the preferred height read on the next line would be stale or zero.
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            // Example: five 40-unit rows with VBox's 6 between them measure about 224 plus
            // padding, which is under 440, so the view shrinks to fit. Twelve rows measure over
            // 440, so the view stays at 440 and scrolls.
            Fixed(view.gameObject, -1f, Mathf.Min(440f, LayoutUtility.GetPreferredHeight(list)));
            // The card's height has just changed, so it is placed a second time to keep it inside
            // its bounds.
            PlaceCard(card, null);
        }

        /// <summary>
        /// Builds one clickable topic row. The note parameter is the popup's hint text, which
        /// receives the error if the replay fails.
        /// </summary>
        private static void GuideRow(RectTransform list, Player p, int id, string title, TMP_Text note)
        {
            var row = Rect("Topic", list);
            HBox(row, AlertCorner, TextAnchor.MiddleLeft, 14, 14, 0, 0);
            Fixed(row.gameObject, -1f, 40f);
            Box(row, 5f, new Color(1f, 1f, 1f, 0.18f), A(PRule, 0.9f), 1.2f);   // the row's own plaque: translucent with a fine frame
            var glyph = T(row, "◆", GiftGap, PLabel, F.Body, TextAlignmentOptions.Midline);
            // The labels do not catch raycasts, so a press anywhere on the row reaches the row's
            // own click handler.
            glyph.raycastTarget = false;
            var text = T(row, title, 18f, GoldInk, F.Head, TextAlignmentOptions.MidlineLeft);
            text.raycastTarget = false;
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var what = T(row, Lang.T("послухати"), TalkHang, PLabel, F.Italic, TextAlignmentOptions.MidlineRight);
            what.raycastTarget = false;
            // No wrapping keeps the listen label on a single line at the row's right edge, however
            // narrow the title leaves it.
            what.textWrappingMode = TextWrappingModes.NoWrap;
            Clickable(row.gameObject, () =>
            {
                // Replay returns null on success. The book then closes and a centre message
                // confirms it. Any other return is an error text shown in the Bad colour, and the
                // popup stays open so the player can choose another topic.
                var err = Guide.Replay(p, id);
                if (err == null) { Close(); p.Message(MessageHud.MessageType.Center, Lang.T("Провідник летить до тебе.")); }
                else { note.text = err; note.color = Bad; }
            });
            Hover(row.gameObject, new Graphic[] { text }, GoldInk, row.GetComponent<Image>());
            Hover(what.gameObject, new Graphic[] { what, glyph }, PLabel, null, row.gameObject);
            // A child named Line, when one exists under the row, gets its own hover tint that
            // returns to the rule colour.
            var line = row.Find("Line");
            if (line != null) Hover(line.gameObject, new Graphic[] { line.GetComponent<Image>() }, A(PRule, 0.9f), null, row.gameObject);
        }

        // The foot of a raven's column: the ravens of that kind that are not with
        // the player — posted at home or on guard, or lost. One gets its own line,
        // several a summary line that opens the full list.
        private static void FootZone(RectTransform col, bool m, bool lost)
        {
            // The homes list holds posted ravens of this kind. The gone list holds lost ones, and
            // it stays empty unless lost is true.
            NotWithYou(m, lost, out var homes, out var gone);
            if (homes.Count + gone.Count == 0) return;
            // With exactly one raven away, a detailed line is shown. A null anchor means that line
            // becomes its own anchor for the card it opens.
            if (homes.Count + gone.Count == 1)
            {
                if (gone.Count == 1) LostLine(col, gone[0], null);
                else HomeLine(col, homes[0], null);
                return;
            }
            // The one-slot array lets the click closure read the foot row, which exists only after
            // FootLine returns. The full list card is then placed by this foot.
            var at = new RectTransform[1];
            var foot = FootLine(col, () => FootListCard(at[0], m, lost));
            at[0] = foot;
            if (homes.Count > 0)
                T(foot, "<b>" + Lang.F("Удома {0}", homes.Count) + "</b>", 13f, Ink, F.Body, TextAlignmentOptions.MidlineLeft).textWrappingMode = TextWrappingModes.NoWrap;
            // The separator appears only when both counts are shown. Example: two ravens at home
            // and one lost gives the home count, a dot, the red mark and the lost count, then the
            // list link.
            if (homes.Count > 0 && gone.Count > 0)
                T(foot, "·", 13f, RailDot, F.Body, TextAlignmentOptions.MidlineLeft).textWrappingMode = TextWrappingModes.NoWrap;
            if (gone.Count > 0)
            {
                LostMark(foot);
                T(foot, "<b><color=#9A3A2A>" + Lang.F("пропав {0}", gone.Count) + "</color></b>", 13f, Ink, F.Body, TextAlignmentOptions.MidlineLeft).textWrappingMode = TextWrappingModes.NoWrap;
            }
            Spring(foot);
            FootLink(foot, Lang.T("список ›"));
        }

        /// <summary>
        /// Filters by kind, where m is compared with each entry's Munin flag. Home notes with the
        /// Odin flag set are skipped. Lost ravens are gathered only when lost is true, and only
        /// those that are not WithYou.
        /// </summary>
        private static void NotWithYou(bool m, bool lost, out List<Home.Note> homes, out List<Backup.Lost> gone)
        {
            var p = Player.m_localPlayer;
            homes = new List<Home.Note>();
            gone = new List<Backup.Lost>();
            foreach (var n in Home.Notes(p))
            {
                if (n.Munin == m && !n.Odin) homes.Add(n);
            }
            if (lost)
            {
                foreach (var l in Backup.Ravens(p))
                {
                    if (l.Munin == m && !l.WithYou) gone.Add(l);
                }
            }
        }

        /// <summary>
        /// Builds a 26-unit clickable row with a dashed rule along its top edge. Callers then add
        /// their labels to the row, which lays them out left to right.
        /// </summary>
        private static RectTransform FootLine(Transform parent, Action click)
        {
            var row = Rect("Foot", parent);
            HBox(row, 8f, TextAnchor.MiddleLeft, 0, 0, 5, 0);
            Fixed(row.gameObject, -1f, 26f);
            var rule = Img(row, "Rule", BookArt.Dash(true), A(FootRule, 0.55f));
            rule.type = Image.Type.Tiled;
            rule.pixelsPerUnitMultiplier = 2f;
            rule.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;   // a dashed rule along the row's top edge
            rule.rectTransform.anchorMin = new Vector2(0f, 1f);
            rule.rectTransform.anchorMax = new Vector2(1f, 1f);
            // With both anchors on the top edge, a bottom offset of −2 makes the rule a 2-unit
            // strip hanging just inside the row's top.
            rule.rectTransform.offsetMin = new Vector2(0f, -2f);
            rule.rectTransform.offsetMax = Vector2.zero;
            // The whole row is the click target, so the link text is only a visual cue.
            Clickable(row.gameObject, click);
            return row;
        }

        /// <summary>
        /// The link is right-aligned and unwrapped. Hovering anywhere on the row tints the link.
        /// </summary>
        private static void FootLink(RectTransform row, string text)
        {
            var link = T(row, text, 13f, GoldInk, F.Body, TextAlignmentOptions.MidlineRight);
            link.textWrappingMode = TextWrappingModes.NoWrap;
            Hover(row.gameObject, new Graphic[] { link }, GoldInk, null, null);
        }

        private static void LostMark(RectTransform row)
        {
            var dot = Rect("Dot", row);
            Fixed(dot.gameObject, 9f, 9f);
            Img(dot, "Dot", BookArt.Circle, LostDot);
        }

        private static void HomeLine(Transform parent, Home.Note n, RectTransform anchor)
        {
            // The guard flag, kind and token are copied into locals so the closures below capture
            // these values rather than the note object.
            bool guard = n.Mode == "g";
            bool munin = n.Munin;
            string token = n.Token;
            // When anchor is null, the row created next becomes the anchor. When FootListCard
            // passes the column's foot, the journal card is placed by that foot row rather than by
            // a row inside the list card.
            var at = new RectTransform[] { anchor };
            var row = FootLine(parent, () => HomeCard(at[0], token));
            if (at[0] == null) at[0] = row;
            var name = T(row, "<b>" + (guard ? Lang.F("{0} на варті", Plugin.RavenName(munin)) : Lang.F("{0} вдома", Plugin.RavenName(munin))) + ":</b>", 13f, Ink, F.Body, TextAlignmentOptions.MidlineLeft);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            Tip(name.gameObject, () => HomeTip(guard));
            // This closure recomputes the text from the token, and a null result is shown as an
            // empty string.
            Func<string> line = () => HomeLineText(token);
            Ticking(Shrink(T(row, line() ?? "", 13f, InkSoft, F.Body, TextAlignmentOptions.MidlineLeft), 11f), line);
            FootLink(row, Lang.T("журнал ›"));
        }

        /// <summary>
        /// Returns null when the note is gone, so the line goes blank. Otherwise it returns the
        /// location, followed by the stats after a dot when there are any.
        /// </summary>
        private static string HomeLineText(string token)
        {
            var where = HomeWhere(token);
            var stats = HomeStats(token);
            if (where == null) return null;
            return where + (stats != null ? " · " + stats : "");
        }

        /// <summary>
        /// There are four cases. A missing note gives null. A note not Here gives the other-world
        /// text. With no player, only the perch name in guillemets is shown. Otherwise the text is
        /// the perch plus the rounded distance; for example, a player at (0,0,0) and a perch at
        /// (30,0,40) gives 50 m.
        /// </summary>
        private static string HomeWhere(string token)
        {
            var p = Player.m_localPlayer;
            var n = Home.NoteOf(p, token);
            if (n == null) return null;
            if (!n.Here) return Lang.T("в іншому світі");
            if (p == null) return "«" + n.Perch + "»";
            return Lang.F("«{0}» · {1} м звідси", n.Perch, Mathf.RoundToInt(Vector3.Distance(p.transform.position, n.Pos)));
        }

        private static string HomeStats(string token)
        {
            var n = Home.NoteOf(Player.m_localPlayer, token);
            if (n == null) return null;
            // Reserve and strength are floored, so a mark counts as full only once it is actually
            // reached. Example: strength 64.6 with Max 100 shows as 64/100. The reserve cap is Max
            // scaled by StoreShare and rounded.
            return Lang.F("запас варти {0}/{1} · сила {2}/{3} · ситість {4}",
                Mathf.FloorToInt(n.Store), Mathf.RoundToInt(n.Max * Home.StoreShare),
                Mathf.FloorToInt(n.Strength), Mathf.RoundToInt(n.Max), Mathf.RoundToInt(n.Sat));
        }

        private static void LostLine(Transform parent, Backup.Lost l, RectTransform anchor)
        {
            var p = Player.m_localPlayer;
            string id = l.Id;
            var at = new RectTransform[] { anchor };
            var row = FootLine(parent, () => ReturnCard(at[0], id));
            if (at[0] == null) at[0] = row;
            LostMark(row);
            var name = T(row, "<b><color=#9A3A2A>" + Lang.F("{0} пропав", Plugin.RavenName(l.Munin)) + "</color></b>", 13f, Ink, F.Body, TextAlignmentOptions.MidlineLeft);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            // The price is computed once when the line is built, so the shown count of items the
            // player holds does not update while the line stays open.
            string price = ReturnPrice(p, l);
            Tip(name.gameObject, () => ReturnTip(price));
            // While a cooldown runs, the line shows the days left. Once it reaches zero, the line
            // shows the price instead.
            Shrink(T(row, l.DaysLeft > 0 ? Lang.F("лишилось {0} дн. до наступного повернення", l.DaysLeft) : Lang.F("ціна: {0}", price), 13f, InkSoft, F.Body, TextAlignmentOptions.MidlineLeft), 11f);
            FootLink(row, Lang.T("Повернути ›"));
        }

        /// <summary>
        /// A null Price stands for boss trophies. Otherwise the text gives the item name, the count
        /// required and the count the player holds; for example, a price of 3 with 1 held shows ×3
        /// with 1 in brackets.
        /// </summary>
        private static string ReturnPrice(Player p, Backup.Lost l)
        {
            if (l.Price == null) return Lang.T("трофеї боса");
            return Lang.F("{0} ×{1} (є {2})", l.Price.Name, l.Price.Count, Trust.Have(p, l.Price.Prefab));
        }

        private static string ReturnTip(string price)
        {
            return Lang.F("<b><color={0}>Повернення ворона</color></b>\n\nВорон загинув у морі, зник чи лишився деінде? Його можна повернути обрядом біля Жертовних каменів.\n\nЦіна: {1}.\n\nВорон повернеться з тим самим рівнем довіри, вишколом і переможеними босами. Лише шкала до наступного рівня почнеться з нуля, а частину спогадів він забуде. Старий ворон, якщо десь лишився, розсиплеться пір'ям. Не частіше ніж раз на {2} днів.",
                GoldHex, price, Backup.RestoreDays);
        }

        /// <summary>
        /// Two tip texts share the same placeholders. Settling minutes come from SettleSeconds /
        /// 60, rounded, so 300 s shows as 5. The guard text uses GuardRadius and GuardCost, and the
        /// home text uses HomeRadius and HomeCost, each rounded.
        /// </summary>
        private static string HomeTip(bool guard)
        {
            if (guard)
            {
                return Lang.F("<b><color={0}>На варті</color></b>\n\nПерші {1} хв ворон обживається, а тоді стереже вартову жердину: б'є розлючених ворогів, яких бачить, до {2} м. Б'є не своєю силою, а запасом варти: він набирається на жердині першим (до половини сили ворона), удар — {3}. Потім набирається й власна сила, повільніше, ніж на звичайній жердині, зате до повної. Вилітає лише ситий: їсть із годівниці поруч, а без неї полює сам, та лишається голодним і сидить, хоч би й запас був повний. Ситий раз на день кладе в годівницю знахідку, а за кілька днів без годівниці сумує й тратить довіру.\n\nПосеред бою на варту не сідає. Покликати його звідти не можна: прийди й забери (E на жердині). Зламають жердину без тебе — він полетить до Одіна.",
                    GoldHex, Mathf.RoundToInt(Home.SettleSeconds / 60f), Mathf.RoundToInt(Home.GuardRadius), Mathf.RoundToInt(Home.GuardCost));
            }
            return Lang.F("<b><color={0}>Вдома</color></b>\n\nВорон живе на жердині й не ображається, що його нема на плечі. Спершу набирає запас варти (до половини своєї сили), потім власну силу — повільніше, ніж на звичайній посадці, зате до повної. Обжившись ({1} хв), б'є розлючених ворогів, яких бачить, до {2} м: удар — {3} запасу, дорожче, ніж на вартовій жердині. Крізь стіни не бачить: у хаті стереже лише кімнату. Вилітає лише ситий: їсть із годівниці поруч, а без неї полює сам, та лишається голодним і сидить, хоч би й запас був повний. Ситий раз на день кладе в годівницю знахідку, а за кілька днів без годівниці сумує й тратить довіру.\n\nЗабрати його можна лише особисто: E на жердині. Зламають жердину без тебе — він полетить до Одіна.",
                GoldHex, Mathf.RoundToInt(Home.SettleSeconds / 60f), Mathf.RoundToInt(Home.HomeRadius), Mathf.RoundToInt(Home.HomeCost));
        }

        // The journal of one posted raven: where it sits, its reserves and
        // what happened while the player was away.
        private static void HomeCard(RectTransform by, string token)
        {
            ClosePopup();
            HideTip();
            var p = Player.m_localPlayer;
            var n = Home.NoteOf(p, token);
            // If the note has vanished, the click only clears the existing popup and tip and opens
            // nothing.
            if (n == null) return;
            bool guard = n.Mode == "g";
            bool munin = n.Munin;
            string name = Plugin.RavenName(munin);
            var card = OpenCard("HomeCard", Lang.F("Журнал · {0}", guard ? Lang.F("{0} на варті", name) : Lang.F("{0} вдома", name)), 460f, false, false);
            Func<string> where = () => HomeWhere(token);
            Ticking(T(card.Paper, where() ?? "", 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft), where);
            // The backup raven is matched through the note's Rid. The note's own Level wins when
            // it is positive, and the backup's level is used otherwise.
            var raven = Backup.Ravens(p).Find(x => x.Id == n.Rid);
            if (raven != null) WhichRaven(card.Paper, raven.Copy, munin, n.Level > 0 ? n.Level : raven.Level);
            // Each row's closure looks the note up again by token and returns null once it is
            // gone, so the values follow the live reserves.
            CardRow(card.Paper, Lang.T("Запас варти"), () =>
            {
                var k = Home.NoteOf(Player.m_localPlayer, token);
                return k != null ? Mathf.FloorToInt(k.Store) + " / " + Mathf.RoundToInt(k.Max * Home.StoreShare) : null;
            });
            CardRow(card.Paper, Lang.T("Сила"), () =>
            {
                var k = Home.NoteOf(Player.m_localPlayer, token);
                return k != null ? Mathf.FloorToInt(k.Strength) + " / " + Mathf.RoundToInt(k.Max) : null;
            });
            CardRow(card.Paper, Lang.T("Ситість"), () =>
            {
                var k = Home.NoteOf(Player.m_localPlayer, token);
                return k != null ? Mathf.RoundToInt(k.Sat) + " / 100" : null;
            });
            // The report is split into parts, and each part gets a rule above it and a capitalised
            // first letter. With no parts, a single placeholder line is shown instead.
            var parts = Home.ReportParts(n.Log);
            T(card.Paper, "<b>" + Lang.T("Поки тебе не було") + "</b>", 15f, PLabel, F.Body, TextAlignmentOptions.TopLeft);
            if (parts.Count == 0) T(card.Paper, Lang.T("нічого не сталося"), TalkHang, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            foreach (var part in parts)
            {
                CardRule(card.Paper);
                T(card.Paper, Lang.UpperFirst(part), TalkHang, PInk, F.Body, TextAlignmentOptions.TopLeft);
            }
            T(card.Paper, Lang.T("(як було, коли ти востаннє бу{в|ла} поруч)"), GiftGap, A(PSoft, 0.8f), F.Italic, TextAlignmentOptions.TopLeft);
            var how = T(card.Paper, "<b>" + (guard ? Lang.T("Як стереже") : Lang.T("Як живе вдома")) + "</b>", TalkHang, GoldInk, F.Body, TextAlignmentOptions.TopLeft);
            Tip(how.gameObject, () => HomeTip(guard));
            PlaceCard(card, by);
        }

        // The rite that brings a lost raven back, with its price and whether it can be paid now.
        private static void ReturnCard(RectTransform by, string id)
        {
            ClosePopup();
            HideTip();
            var p = Player.m_localPlayer;
            var raven = Backup.Ravens(p).Find(x => x.Id == id);
            if (raven == null) return;
            bool munin = raven.Munin;
            var card = OpenCard("ReturnCard", Lang.F("Повернути {0}", munin ? Lang.T("Муніна") : Lang.T("Хугіна")), 460f, true, false);
            var head = Rect("Head", card.Paper);
            HBox(head, GiftGap, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            var portrait = Rect("Portrait", head);
            Fixed(portrait.gameObject, CardMin, CardMin);
            // If BookArt has no portrait for this kind, the raven item's icon is used in its
            // place.
            Img(portrait, "Raven", BookArt.Portrait(munin) ?? RavenItem.Icon(munin), new Color(0.62f, 0.58f, 0.52f, 0.6f)).preserveAspect = true;
            var who = Rect("Who", head);
            VBox(who, 2f, TextAnchor.MiddleCenter, 0, 0, 0, 0);
            who.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            WhichRaven(who, raven.Copy, munin, raven.Level);
            string price = ReturnPrice(p, raven);
            CardRow(card.Paper, Lang.T("Ціна"), () => "<b><color=#7a5514>" + price + "</color></b>");
            bool atStones = Trust.AtStones(p);
            // Ready requires all four conditions: being at the stones, no days left, a non-null
            // price, and enough of the price item. A null, boss-trophy price therefore never makes
            // this card ready.
            bool ready = atStones && raven.DaysLeft == 0 && raven.Price != null && Trust.Have(p, raven.Price.Prefab) >= raven.Price.Count;
            // Conditions are checked in priority order: cooldown first, then location, then
            // readiness. For example, being at the stones with 0 days left but holding 2 of 3
            // items, or facing a null price, shows the missing-trophies state.
            string state = raven.DaysLeft > 0 ? Lang.F("лишилось {0} дн. до наступного повернення", raven.DaysLeft)
                : !atStones ? Lang.T("підійди до Жертовних каменів")
                : ready ? Lang.T("усе готово")
                : Lang.T("бракує трофеїв");
            CardRule(card.Paper);
            T(card.Paper, state, TalkHang, ready ? C("#2f5a2a") : Bad, F.Body, TextAlignmentOptions.TopLeft);
            T(card.Paper, Lang.F("Повернеться з тим самим рівнем довіри, вишколом і переможеними босами; шкала до наступного рівня почнеться з нуля, частину спогадів він забуде. Не частіше ніж раз на {0} днів.", Backup.RestoreDays), 13f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            CardButton(card.Foot, Lang.T("Скасувати"), false, ClosePopup, "ᚱ", true);
            // Return receives ready as its last argument where Cancel passes true. The popup is
            // closed before Act runs Backup.Restore.
            CardButton(card.Foot, Lang.T("Повернути"), true, () =>
            {
                ClosePopup();
                Act(() => Backup.Restore(p, id));
            }, "ᚱ", ready);
            PlaceCard(card, by);
        }

        private static void FootListCard(RectTransform by, bool m, bool lost)
        {
            ClosePopup();
            HideTip();
            // The lists are collected again at open time, so the card reflects the current state
            // rather than the foot's counts. Lost ravens are listed first, then posted ones, and
            // every line is anchored to the foot.
            NotWithYou(m, lost, out var homes, out var gone);
            var card = OpenCard("FootCard", m ? Lang.T("Мунін: де вони") : Lang.T("Хугін: де вони"), 480f, false, false);
            foreach (var l in gone) LostLine(card.Paper, l, by);
            foreach (var n in homes) HomeLine(card.Paper, n, by);
            PlaceCard(card, by);
        }

        /// <summary>
        /// Each row gets a rule above it. The label stretches so the value sits at the right edge,
        /// and a null value shows as empty until Ticking updates it.
        /// </summary>
        private static void CardRow(Transform paper, string label, Func<string> value)
        {
            CardRule(paper);
            var row = Rect("Row", paper);
            HBox(row, AlertCorner, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            T(row, label, TalkHang, PInk, F.Body, TextAlignmentOptions.MidlineLeft).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var shown = T(row, value() ?? "", TalkHang, PInk, F.Body, TextAlignmentOptions.MidlineRight);
            shown.textWrappingMode = TextWrappingModes.NoWrap;
            Ticking(shown, value);
        }

        private static void CardRule(Transform paper)
        {
            var rule = Img(paper, "Rule", BookArt.Dash(true), A(PRule, 0.9f));
            rule.type = Image.Type.Tiled;
            rule.pixelsPerUnitMultiplier = 2f;
            Fixed(rule.gameObject, -1f, 2f);
        }

        /// <summary>
        /// True only while the invite root exists and its own active flag is on. activeSelf ignores
        /// whether its parents are active.
        /// </summary>
        internal static bool InviteOpen
        { get { return _inviteRoot != null && _inviteRoot.activeSelf; } }
    }
}
