using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // Смужка з пензлевим штрихом: тонка лінія-рівчак по низу і штрих над нею.
        // Value — 0–1; strokeNow — який штрих показати зараз; нема — brush.
        // Older copy; 003_WeldaVex/src/RavenBook.5.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        private static BookBar BrushBar(Transform parent, Func<float> value, string brush,
            float height, float stroke, Func<Sprite> strokeNow, string key = null)
        {
            // Bar height comes from the caller; width -1 leaves it to the layout. The groove and
            // the stroke both hang off the bottom edge of this zone.
            RectTransform zone = Rect("Bar", parent);
            Fixed(zone.gameObject, -1f, height);

            // Рівчак — горизонтальна лінія по низу смужки.
            Image groove = Img(zone, "Line", BookArt.Picture("track-line"), Color.white);
            // The groove is anchored along the whole bottom edge, so it stretches with the bar's
            // width and stays 2 units tall.
            groove.rectTransform.anchorMin = new Vector2(0f, 0f);
            groove.rectTransform.anchorMax = new Vector2(1f, 0f);
            groove.rectTransform.pivot = new Vector2(0.5f, 0f);
            groove.rectTransform.sizeDelta = new Vector2(0f, 2f);
            // With the pivot on the bottom edge, the -1 offset centres the 2-unit groove on the
            // bar's bottom edge.
            groove.rectTransform.anchoredPosition = new Vector2(0f, -1f);

            // The offset (-2, -3) puts the stroke a little left of and below the bar's corner, so
            // the brush overlaps the groove.
            return Stroke(zone, value, brush, stroke, new Vector2(-2f, -3f), strokeNow, key);
        }

        // Штрих шкали в зоні: BookBar веде його до значення; з ключем стан зберігається,
        // тож штрих продовжує з того місця, де був.
        private static BookBar Stroke(RectTransform zone, Func<float> value, string brush, float stroke,
            Vector2 at, Func<Sprite> strokeNow, string key = null)
        {
            RectTransform rect = Rect("Stroke", zone);
            // Anchor and pivot share the bottom-left corner, so widening sizeDelta.x grows the
            // stroke only to the right. It starts at zero width and BookBar sets the width.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0f);
            rect.anchoredPosition = at;
            rect.sizeDelta = new Vector2(0f, stroke);

            Image fg = rect.gameObject.AddComponent<Image>();
            fg.sprite = BookArt.Brush(brush);
            fg.type = Image.Type.Sliced;
            // The sliced sprite is scaled against a 28-unit reference. A 10-unit stroke gets a
            // multiplier of 2.8, so the brush caps stay in proportion at any height. A stroke of
            // zero would divide by zero.
            fg.pixelsPerUnitMultiplier = 28f / stroke;
            fg.raycastTarget = false;

            // BookBar goes on the zone, not on the stroke, so it reads the zone's width when it
            // sizes Fill.
            BookBar bar = zone.gameObject.AddComponent<BookBar>();
            bar.Value = value;
            bar.Fill = rect;
            bar.FillImage = fg;
            bar.Stroke = strokeNow;
            bar.Key = key;
            // The shared flag is copied when the bar is made. Changing _barsAtOnce later does not
            // affect bars that already exist.
            bar.AtOnce = _barsAtOnce;
            // Resume runs only after Key is set, so a keyed bar can pick up its saved state
            // instead of starting again.
            bar.Resume();
            return bar;
        }

        // Ключ шкали — вкладка + ворон + назва, щоб шкали різних воронів не ділили один стан.
        private static string BarKey(bool munin, string what)
        {
            // The key holds the tab, so the same gauge on another tab keeps its own state. "m" or
            // "h" keeps the two ravens apart. For example, tab 1 and Munin's satiety give
            // "1:m:Ситість".
            return _tab + ":" + (munin ? "m" : "h") + ":" + what;
        }

        // Шкала ситості: заголовок і число із зоною, смужка з чотирма зонами й штрихом,
        // мітка рівня голоду, а знизу — улюблена їжа або бонус удару і «Чим нагодувати».
        private static void SatietyGauge(Transform parent, bool m, ItemDrop.ItemData item)
        {
            RectTransform box = Rect("Satiety", parent);
            VBox(box, 3f, TextAnchor.UpperLeft);

            RectTransform head = Rect("Head", box);
            HBox(head, 6f, TextAnchor.MiddleLeft);
            TMP_Text title = T(head, "<b>Ситість</b>", 15f, GoldInk, F.Body,
                TextAlignmentOptions.TopLeft);
            title.textWrappingMode = TextWrappingModes.NoWrap;
            Tip(title.gameObject, () => HungerTip(m, item));
            Spring(head);
            TMP_Text score = T(head, "", 15f, Ink, F.Body,
                TextAlignmentOptions.MidlineRight);
            score.textWrappingMode = TextWrappingModes.NoWrap;

            // The item is captured in a local for the closures that paint and drive the bar every
            // frame.
            ItemDrop.ItemData sat = item;
            // Satiety runs from 0 to 100, and the bar takes 0–1. For example, 62 becomes 0.62.
            Func<float> satValue = () => Satiety.Value(sat) / 100f;
            Func<Sprite> satBrush = () => BookArt.Brush(ZoneBrush[Satiety.Zone(sat)]);

            RectTransform bar = Rect("Bar", box);
            // The 30-unit height holds the 12-unit track at the top and the threshold label
            // hanging below it.
            Fixed(bar.gameObject, -1f, 30f);   // смужка + мітка під нею

            RectTransform track = Rect("Track", bar);
            track.anchorMin = new Vector2(0f, 1f);
            track.anchorMax = new Vector2(1f, 1f);
            track.pivot = new Vector2(0.5f, 1f);
            track.sizeDelta = new Vector2(0f, 12f);
            track.anchoredPosition = new Vector2(0f, -1f);

            // The four segments lie between ZoneEdges[i] and ZoneEdges[i+1], so ZoneEdges needs at
            // least five entries and ZoneTrack at least four.
            for (int i = 0; i < 4; i++)
            {
                Image div = Img(track, "Zone", BookArt.Round(2f, false),
                    A(C(ZoneTrack[i]), 0.55f));
                div.type = Image.Type.Sliced;
                div.rectTransform.anchorMin = new Vector2(ZoneEdges[i] / 100f, 0.5f);
                div.rectTransform.anchorMax = new Vector2(ZoneEdges[i + 1] / 100f, 0.5f);
                // A 1.5-unit inset on inner edges only leaves a 3-unit gap between segments, while
                // the outer ends stay flush with the track.
                div.rectTransform.offsetMin = new Vector2(i == 0 ? 0f : 1.5f, -3f);
                div.rectTransform.offsetMax = new Vector2(i == 3 ? 0f : -1.5f, 3f);
                // These images take raycasts on purpose, so each segment can show its own tooltip.
                div.raycastTarget = true;
                // Segment 0 shows zone 1 and segment i shows zone i+1, so zone 0 never gets a
                // segment of its own. The tooltip list in HungerTip still lists zones 0 to 4.
                int zone = i == 0 ? 1 : i + 1;
                Tip(div.gameObject, () =>
                    "<b><color=" + Satiety.ZoneHex[zone] + ">" + Satiety.ZoneWords[zone] +
                    "</color></b>\n" + Satiety.ZoneText(zone));
            }
            // The first brush comes from the zone at build time. satBrush then swaps it as the
            // zone changes.
            Stroke(track, satValue, ZoneBrush[Satiety.Zone(item)], 10f, new Vector2(-2f, 1f), satBrush,
                BarKey(m, "Ситість"));

            Image mark = Img(bar, "Mark", BookArt.Marker, A(Ink, 0.92f));
            // The anchor's x of 0.15 puts the marker at 15% of the bar's width, which matches the
            // 15-point threshold on the 0–100 scale. The text and the tooltip use that same 15.
            mark.rectTransform.anchorMin = mark.rectTransform.anchorMax = new Vector2(0.15f, 1f);
            mark.rectTransform.pivot = new Vector2(0.5f, 1f);
            mark.rectTransform.sizeDelta = new Vector2(8f, 24f);
            mark.rectTransform.anchoredPosition = new Vector2(0f, 6f);
            // The label shares the marker's anchor, and its -17 offset places it under the track.
            TMP_Text markWord = T(bar, RavenAbilities.R(15f), 13f, Brown, F.Body,
                TextAlignmentOptions.Top);
            markWord.rectTransform.anchorMin = markWord.rectTransform.anchorMax = new Vector2(0.15f, 1f);
            markWord.rectTransform.pivot = new Vector2(0.5f, 1f);
            markWord.rectTransform.sizeDelta = new Vector2(40f, 16f);
            markWord.rectTransform.anchoredPosition = new Vector2(0f, -17f);
            Tip(mark.gameObject, () => "<b>" + RavenAbilities.R(15f) + "</b> — нижче ворон голодний і не виконує наказів.");

            RectTransform foot = Rect("Foot", box);
            HBox(foot, 10f, TextAnchor.MiddleLeft);
            Fixed(foot.gameObject, -1f, 20f);
            TMP_Text fav = Shrink(
                T(foot, "", 14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft), 11f);
            // The favourite line takes all spare width, so the "feed" button stays pushed to the
            // right.
            fav.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            Tip(fav.gameObject, () => Satiety.FavLine(item, m));
            TMP_Text feed = T(foot, "<b>Чим нагодувати</b>", 14f, GoldInk, F.Body,
                TextAlignmentOptions.MidlineRight);
            feed.textWrappingMode = TextWrappingModes.NoWrap;
            ItemDrop.ItemData hungry = item;
            TipIcons(feed.gameObject,
                () => FoodMenuTip(m, hungry) + "\n\n" +
                      (FeedWhyNot(m, hungry) ?? "<color=#E6C77C>Клік — вибрати їжу з сумки.</color>"),
                () => FoodMenuIcons(m, hungry));
            // The one-slot array lets the click handler read the button's rect when it is clicked.
            RectTransform[] feedAt = { feed.rectTransform };
            Clickable(feed.gameObject, () =>
            {
                string why = FeedWhyNot(m, hungry);
                // The same check feeds the tooltip's last line, so the click never goes further
                // than the tooltip says it can.
                if (why != null)
                {
                    Tell(why);
                    return;
                }
                FeedPicker(feedAt[0], m);
            });

            Action paint = () =>
            {
                // The guard keeps the live repaint from running on a missing score text.
                if (score == null) return;
                float v = Satiety.Value(sat);
                int zone = Satiety.Zone(v);
                // Only the first letter of the zone word is capitalised. This needs ZoneWords
                // entries that are not empty, or Substring throws.
                score.text = "<b><color=" + ZoneInk[zone] + ">" +
                             Satiety.ZoneWords[zone].Substring(0, 1).ToUpper() +
                             Satiety.ZoneWords[zone].Substring(1) + " · " + Mathf.RoundToInt(v) +
                             " / 100</color></b>";
                float left = Strike.FedLeft(sat);
                // Rich-text tags are stripped because this line is drawn in the shop's own colour.
                // The full markup stays in the tooltip.
                string plain = Regex.Replace(Satiety.FavLine(sat, m) ?? "", "<.*?>", "");
                // While the feeding strike bonus lasts (left > 0), the line shows the bonus and
                // its time left in place of the favourite line.
                fav.text = left > 0f
                    ? "<color=#2f5a2a>удар +" + RavenAbilities.R(Strike.FedPct) + "% · ще " +
                      RavenAbilities.Clock(left) + "</color>"
                    : plain;
            };
            // One paint at once fills the text before the first frame. Live then repaints it on
            // every update.
            paint();
            Live.Add(paint);
        }

        // Підказка до заголовка ситості: як вона тане, зони, їжа й улюблена страва.
        private static string HungerTip(bool m, ItemDrop.ItemData item)
        {
            string r = Plugin.RavenName(m);
            string s = "<b><color=#E6C77C>Ситість</color></b>\n\n" +
                r + " має ситість від 0 до 100" +
                (item != null
                    ? ", зараз <color=" + Satiety.ZoneHexOf(item) + ">" + Mathf.RoundToInt(Satiety.Value(item)) +
                      " — " + Satiety.ZoneWord(item) + "</color>"
                    : "") +
                ". Вона тане сама (≈" + RavenAbilities.R(Satiety.PerDay * Norov.SatietyMul(item)) +
                " за ігровий день" + (Norov.SatietyMul(item) < 1f ? ", з хистом «Невибагливий»" : "") +
                ") і від кожного дару (" +
                RavenAbilities.R(Satiety.GiftShare * 100f) + "% його ціни в силі). Годувати можна скільки завгодно," +
                " аж до 100.\n";
            // Zones 0 to 4 all appear here, including zone 0, which the bar gives no segment of
            // its own.
            for (int z = 0; z <= 4; z++)
                s += "\n• <color=" + Satiety.ZoneHex[z] + ">" + Satiety.ZoneText(z) + "</color>";

            s += "\n\n<b>Їжа.</b> Що далі від дому здобута, то ситніша: від +15 (Луки) до +35 " +
                "(Попелясті землі). Раціон залежить від довіри: " +
                (item != null ? Trust.FoodRuleText(Trust.Level(item))
                              : "1–2-й рівні — класи 1–3, 3–5-й — 2–4, 6–7-й — 2–5") +
                ". Клас — біом походження: від 1 (Луки) до 5 (Попелясті землі). Нижчий або вищий клас" +
                " ворон відмовиться їсти; їжа не витратиться. Довіру дає " +
                "лише та частина їжі, що вгамовує справжній голод (нижче " + RavenAbilities.R(40f) +
                "); ситому — нуль. За день з їжі — не більше " + RavenAbilities.R(Trust.FoodDailyCap) + " довіри" +
                (item != null && Trust.Need(item) > 0f
                    ? " (сьогодні лишилось " + RavenAbilities.R(Trust.FoodLeftToday(item)) + ")"
                    : "") +
                ". Нагодований ворон ще й " + RavenAbilities.R(Strike.FedMinutes) +
                " хв б'є на " + RavenAbilities.R(Strike.FedPct) + "% сильніше.";
            s += "\n\n<b>Улюблена їжа</b> — своя в кожного ворона і спершу прихована. Він натякає на" +
                " неї, коли просить їсти; а нагодуєш нею — і дізнаєшся напевно. Ситить у " +
                Satiety.Num(Satiety.FavFillMul) + " раза більше, довіри вдвічі більше, бонус до" +
                " удару вдвічі довший.";
            return s;
        }

        // Перелік їжі, яку ворон зараз їсть, із ситністю кожної страви.
        private static string FoodMenuTip(bool m, ItemDrop.ItemData item)
        {
            List<Trust.Food> eats = Trust.EdibleFoods(m, item);
            int crunchy = 0;
            // This counts foods the raven could eat by its class but dislikes. These are the ones
            // "Перебірливий" leaves out.
            foreach (Trust.Food f in Trust.Foods(m))
                if (Trust.CanEat(item, f) && Quirks.Dislikes(item, f.Prefab)) crunchy++;
            string tip = "<b><color=#E6C77C>Чим годувати " + Plugin.RavenName(m) + "а</color></b> · " +
                         Trust.FoodRuleText(Trust.Level(item)) +
                         (crunchy > 0 ? "\n<color=#B48CE6>Перебірливий: −" + crunchy + " " +
                             Memory.Plural(crunchy, "страва", "страви", "страв") + "</color>" : "");
            // With no edible food, the rule line and the reason stay, but the list, the favourite
            // and the legend are left out.
            if (eats.Count == 0) return tip + "\n\nЗараз нічого не їсть.";
            List<string> names = new List<string>();
            foreach (Trust.Food f in eats)
                names.Add((Satiety.KnownFav(item, f.Prefab) ? "<color=#E6C77C>★</color> " : "") + f.Name +
                          " <color=#E6C77C>+" + Mathf.RoundToInt(f.Fill) + "</color>");
            string favLine = Satiety.FavLine(item, m);
            return tip + "\n\n" + string.Join("  ·  ", names.ToArray()) +
                   (!string.IsNullOrEmpty(favLine) ? "\n\n" + favLine : "") +
                   "\n\n<color=#8C93A1>Іконки: яскраві — є в сумці. Число — скільки ситості дає." +
                   " Клас їжі — біом (1 Луки … 5 Попелясті землі); інший клас ворон не візьме." +
                   " Довіру їжа дає лише голодному (ситість нижче " + RavenAbilities.R(40f) + ").</color>";
        }

        // Іконки їжі, яку ворон їсть, за класом і силою; яскраві — ті, що є в сумці.
        private static List<RavenBookHover.Icon> FoodMenuIcons(bool m, ItemDrop.ItemData item)
        {
            List<RavenBookHover.Icon> all = new List<RavenBookHover.Icon>();
            Player p = Player.m_localPlayer;
            List<Trust.Food> eats = Trust.EdibleFoods(m, item);
            eats.Sort(delegate (Trust.Food a, Trust.Food b)
            {
                // Sort by class, then by Points, both ascending, so the icons run from near-home
                // foods to far ones.
                return a.Class != b.Class ? a.Class.CompareTo(b.Class) : a.Points.CompareTo(b.Points);
            });
            foreach (Trust.Food f in eats)
            {
                Sprite s = ItemIcon(f.Prefab);
                // Foods with no icon sprite are skipped, so the icon count can be lower than the
                // listed foods.
                if (s == null) continue;
                RavenBookHover.Icon icon = new RavenBookHover.Icon();
                icon.Sprite = s;
                // An icon is lit only when the local player carries at least one. With no player,
                // every icon is dim.
                icon.Lit = p != null && Trust.Have(p, f.Prefab) > 0;
                icon.Star = Satiety.KnownFav(item, f.Prefab);
                all.Add(icon);
            }
            return all;
        }

        // Чому зараз не можна нагодувати; null — можна.
        private static string FeedWhyNot(bool m, ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            // The checks run in a fixed order, and the first reason found wins. Sulking comes
            // before absence, and absence before the full and empty checks.
            if (p == null || item == null) return "Нема кого годувати.";
            string sulk = Quirks.Sulk(p, m);
            if (sulk != null) return sulk + ": навіть їсти не хоче.";
            if (Trust.Away(item))
                return Plugin.RavenName(m) + " відлетів — нагодуєш, коли повернеться.";
            string away;
            if (RavenSkills.OffShoulder(p, m, out away))
                return Plugin.RavenName(m) + " зараз " + away + " — нагодуєш, коли повернеться.";
            // The cutoff is 99.5, not 100, so a value that rounds to 100 on screen already counts
            // as full.
            if (Satiety.Value(item) >= 99.5f) return "Ситий по самий дзьоб — більше не влізе.";
            if (BestFood(p, m) == null) return "У сумці нема нічого, що він їсть.";
            return null;
        }

        // Найкраща страва в сумці для цього ворона.
        private static Trust.Food BestFood(Player p, bool m)
        {
            return Satiety.Best(p, m, Trust.Worn(m));
        }

        /// <summary>
        /// The "what next" card chooses a single suggestion. The branches are checked in priority
        /// order: a stranger's raven, away, asleep (level 0), a ready ritual, a full trust bar,
        /// hunger, a nearly full bar, then training.
        /// </summary>
        private static void NextCard(Transform col, Player p, bool m, ItemDrop.ItemData item)
        {
            string head, title, sub;
            string action = null;
            Action click = null;
            bool enabled = true;
            string note = null;   // підказка на кнопці
            string air = m ? "munin" : "hugin";
            string raven = Plugin.RavenName(m);
            int tier = Trust.Level(item);
            Rite rite = RiteFor(p, item);
            bool feeding = false;

            // Чужий ворон — лише перегляд: годувати й проводити обряди може тільки власник.
            if (Trust.Stranger(item, p))
            {
                head = "Що далі · чужий";
                title = raven + " не твій";
                sub = "Ти бачиш лише його стан; обряди — у його власника.";
                action = "Лише перегляд";
                enabled = false;
                air = "plain";
                note = "Це ворон гравця " + (Trust.OwnerName(item) ?? "іншого гравця") +
                       ": годувати його, проводити ритуали й навчати може тільки власник.";
            }
            // Відлетів (або сидить на жердині) — поки його нема, ні годування, ні обряду.
            else if (Trust.Away(item))
            {
                bool on = Perches.On(item);
                head = on ? "Що далі · жердина" : "Що далі · чекати";
                string line = Trust.AwayText(m, item).Split('\n')[0].TrimEnd('.');
                title = line;
                sub = on ? "набирає силу, " + Perches.DayText(item)
                         : "повернеться за ~" + RavenAbilities.Span(Trust.AwayLeft(item));
                action = "Чекати";
                enabled = false;
                note = Trust.AwayText(m, item).Replace("\n", " ") +
                       (on ? " Покликати його з жердини — у колі наказів."
                           : " Поки його нема, не нагодуєш і ритуал не проведеш.");
            }
            // 0-й рівень — ще спить: до нього ведуть трофеї, а не довіра.
            else if (tier == 0)
            {
                head = "Що далі · пробудження";
                title = raven + " спить · " + Trust.Rank(m, 0);
                sub = rite != null
                    ? "Розбуди: " + rite.Step.Name + " ×" + rite.Step.Count + " (є " + rite.Have +
                      ") біля Жертовних каменів"
                    : "Розбуди трофеями біля каменів";
                // Якщо для обряду чогось бракує, кнопка веде до «Розвитку».
                if (rite != null && rite.All)
                {
                    action = "Розбудити";
                    click = delegate { Act(() => Trust.Ritual(p, m)); };
                }
                else
                {
                    action = "До розвитку";
                    click = delegate { _growMunin = m; Show(2); };
                }
            }
            else if (rite != null && rite.All)
            {
                head = "Що далі · ритуал";
                title = "Можна провести ритуал";
                sub = rite.Step.Name + " " + rite.Have + "/" + rite.Step.Count +
                      " · ти біля каменів";
                action = "Провести ритуал";
                click = delegate { Act(() => Trust.Ritual(p, m)); };
            }
            else if (rite != null && Trust.Full(item))
            {
                head = "Що далі · ритуал";
                title = "Шкала довіри повна";
                sub = "Умов виконано " + rite.Met + " з " + rite.Count + " · бракує: " + rite.Missing;
                action = "До розвитку";
                click = delegate { _growMunin = m; Show(2); };
            }
            else if (Trust.Hungry(item, p))
            {
                head = "Що далі · годування";
                title = raven + " " + Satiety.ZoneWord(item) + " · " +
                        Mathf.RoundToInt(Satiety.Value(item)) + "/100";
                action = "Нагодувати";
                feeding = true;
                Trust.Food best = BestFood(p, m);
                string sulk = Quirks.Sulk(p, m);
                string away;
                if (sulk != null)
                {
                    sub = sulk + " — навіть їсти не хоче";
                    enabled = false;
                    note = sulk + ": поки ображений, з твоїх рук не їсть" +
                           (Quirks.SulkLeft(item) > 0f
                               ? " — мине за ~" + RavenAbilities.Span(Quirks.SulkLeft(item))
                               : "") +
                           ". Із торби на спині поїсть сам.";
                }
                else if (RavenSkills.OffShoulder(p, m, out away))
                {
                    sub = raven + " зараз " + away + " — нагодуєш, коли повернеться";
                    enabled = false;
                    action = "Чекати";
                    note = raven + " зараз " + away + ". Нагодуєш, коли повернеться на плече.";
                }
                else if (best != null)
                {
                    sub = "Найкраще — " + (Satiety.KnownFav(item, best.Prefab) ? "★ " : "") + best.Name +
                          " (є " + Trust.Have(p, best.Prefab) + "): одна штука — " + Satiety.Preview(item, best);
                    note = "Вибрати їжу з сумки: кожен клік — одна штука.";
                }
                else
                {
                    sub = "У сумці нема нічого, що він їсть";
                    enabled = false;
                    note = "У сумці нема їжі, яку " + raven + " зараз їсть. " + Trust.FoodRuleText(tier) +
                           ".\nУся його їжа — під ситістю, у «Чим нагодувати».";
                }
            }
            else if (rite != null && Trust.Need(item) > 0f &&
                     Trust.Points(item) / Trust.Need(item) >= 0.8f)
            {
                head = "Що далі · ритуал";
                title = "Шкала майже повна";
                sub = "Умов виконано " + rite.Met + " з " + rite.Count;
                action = "До розвитку";
                click = delegate { _growMunin = m; Show(2); };
            }
            else
            {
                head = Satiety.IsStuffed(item) ? "Що далі · об'ївся" : "Що далі · вишкіл";
                title = Satiety.IsStuffed(item) ? raven + " об'ївся · " +
                        Mathf.RoundToInt(Satiety.Value(item)) + "/100"
                        : tier >= Trust.MaxLevel ? raven + " довіряє тобі цілком"
                        : raven + " ситий і довіряє";
                int left = Strike.Tier(item);
                // Strike.Tier indexes the boss list. Once every boss is done, the sub-line shows
                // the training level out of 20.
                sub = left < Strike.Bosses.Length
                    ? "наступне — перемогти " + Strike.BossNames[left] + " з ним на плечі"
                    : "вишкіл " + Strike.Level(item) + " / " + 20;
                // Being stuffed overrides the training line set just above.
                if (Satiety.IsStuffed(item))
                    sub = "лінується: не відлітає погуляти, удар −" + RavenAbilities.R(Satiety.StuffedStrikePct) +
                          "% · мине за ~" +
                          Mathf.CeilToInt(Satiety.StuffedMinutes(item)) + " хв";
                action = "Вишкіл";
                click = delegate { _growMunin = m; Show(2); };
            }

            RectTransform next = Rect("Next", col);
            HBox(next, 14f, TextAnchor.MiddleLeft, 0, 0, 4, 0);
            Fixed(next.gameObject, -1f, RowNext);

            RectTransform words = Rect("Words", next);
            VBox(words, 2f, TextAnchor.MiddleLeft);
            words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // Заголовок і підпис стискаються, щоб уміститися у вузьке вікно.
            TMP_Text headText = T(words, head.ToUpper(), 14f, Caption, F.Body,
                TextAlignmentOptions.TopLeft);
            headText.characterSpacing = 12f;
            TMP_Text titleText = Shrink(T(words, title, 21f, Ink, F.Head,
                TextAlignmentOptions.TopLeft), 14f);
            // Під час годування заголовок показує підказку про ситість.
            if (feeding)
                Tip(titleText.gameObject, () => HungerTip(m, item));
            TMP_Text subText = Shrink(T(words, sub, 14f, InkSoft, F.Italic,
                TextAlignmentOptions.TopLeft), 11f);
            // Повний текст рядка — у підказці, якщо його обрізано.
            Tip(subText.gameObject, () => title + "\n" + sub);

            if (action == null) return;
            // The one-slot array lets the feeding click reach the button, which SealButton creates
            // only after the click is set.
            RectTransform[] anchor = new RectTransform[1];
            // When feeding is allowed, the click opens the picker next to the button. Otherwise
            // click stays null and the button is off.
            if (feeding && enabled)
                click = delegate { FeedPicker(anchor[0], m); };
            // A disabled card is drawn at 0.6 opacity. It is clickable only when it is enabled and
            // has a handler.
            anchor[0] = SealButton(next, action, air, 86f, 15f, click,
                enabled && click != null, enabled ? 1f : 0.6f);
            // Без окремого пояснення кнопка підказує, що вона робить.
            if (note == null && click != null)
                note = action == "Провести ритуал" ? "Провести обряд зараз: ворон з'їсть трофеї й полетить до Одіна."
                                                   : (action == "Розбудити" ? "Провести обряд зараз: ворон з'їсть трофеї й полетить до Одіна."
                                                                            : "Відкрити вкладку «Розвиток».");
            // The note and the label are copied into locals for the tooltip closure.
            string why = note;
            string btn = action;
            if (why != null)
                SealTip(anchor[0], () => "<b>" + btn + "</b>" +
                    (enabled && click != null ? "" : " <color=#8C93A1>· зараз не можна</color>") +
                    "\n" + why);
        }

        // Підказка на кнопці-печатці, як і на будь-якій іншій.
        private static void SealTip(RectTransform seal, Func<string> text)
        {
            // The tooltip goes on the seal's "Face" child. If there is no face, no tooltip is
            // added.
            Transform face = seal != null ? seal.Find("Face") : null;
            if (face != null) Tip(face.gameObject, text);
        }
#endif

        // ----- порожня сторінка: ворона нема на плечі -----

        private static void EmptyPage(RectTransform col, bool m, bool returns)
        {
            // This page needs a VerticalLayoutGroup already on col, or GetComponent returns null.
            col.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.UpperCenter;
            col.GetComponent<VerticalLayoutGroup>().spacing = 12f;

            // Портрет: коло паперу з блідим силуетом ворона.
            RectTransform holder = Rect("Holder", col);
            HBox(holder, 0f, TextAnchor.MiddleCenter);
            RectTransform portrait = Rect("Portrait", holder);
            Fixed(portrait.gameObject, 150f, 150f);
            Img(portrait, "Ring", BookArt.Circle, new Color(0.227f, 0.141f, 0.078f, 0.4f));
            Image paper = Img(portrait, "Paper", BookArt.Circle, C("#e2d0a4"));
            Stretch(paper.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f),
                new Vector2(-2f, -2f));
            // If the raven has no portrait, the item icon is used in its place.
            Image ghost = Img(portrait, "Raven", BookArt.Portrait(m) ?? RavenItem.Icon(m),
                new Color(0.72f, 0.6f, 0.45f, 0.35f));
            ghost.preserveAspect = true;
            Stretch(ghost.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f),
                new Vector2(-2f, -2f));

            T(col, Plugin.RavenName(m), 28f, A(BookArt.RavenInk(m), 0.6f), F.Head,
                TextAlignmentOptions.Center).textWrappingMode = TextWrappingModes.NoWrap;
            T(col, (m ? "Муніна" : "Хугіна") + " нема на плечі", 15f, Ink,
                F.Italic, TextAlignmentOptions.Center);
            TMP_Text howTo = T(col, "<b>Як посадити</b>", 15f, GoldInk, F.Body,
                TextAlignmentOptions.Center);
            Tip(howTo.gameObject, () =>
                "<b><color=#E6C77C>Як посадити ворона</color></b>\n\n" +
                "Хугіна й Муніна продає Хальдор. Правий клік на вороні в сумці садить його на плече:" +
                " Хугіна — на праве, Муніна — на ліве. Ще раз — знімає (довіра від цього трохи тане).");

            // Lost ravens are listed only when the caller asks for it. Only rows for this raven
            // that are not with the player are added.
            if (!returns) return;
            // Загублені ворони, яких можна повернути.
            Player p = Player.m_localPlayer;
            foreach (Backup.Lost lost in Backup.Ravens(p))
                if (lost.Munin == m && !lost.WithYou) LostLine(col, lost, null);
        }
    }
}
