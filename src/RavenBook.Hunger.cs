/*
 * Builds the hunger part of the raven book: a generic labelled meter and brush bar, the satiety
 * gauge with zone bands, threshold mark, favourite-food line and feed button, the hover texts for
 * hunger and the food menu, and the "what next" card. Widgets get delegates instead of values, so
 * numbers and tips are read again each time they are asked for; refresh actions are kept in Live.
 * All readings come from Satiety, Trust, Strike and Quirks. FeedWhyNot is the single gate for
 * feeding, used by the feed tip, the feed click and indirectly by BestFood. NextCard picks exactly
 * one state in a fixed priority order and renders it as a row with a seal button.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
internal static partial class RavenBook
{
    // One labelled gauge: its name, live numbers and a brush bar under them.
    private static void Meter(Transform parent, string label, Func<string> tip, Func<string> numbers,
        Func<float> value, string brush, string key = null)
    {
        // The meter is a vertical stack: a header row with the bold label on the left, a spring,
        // and the numbers on the right, then the bar below.
        RectTransform meter = Rect("Meter", parent);
        VBox(meter, 3f, TextAnchor.UpperLeft);
        RectTransform head = Rect("Head", meter);
        HBox(head, 6f, TextAnchor.MiddleLeft);
        TMP_Text name = T(head, "<b>" + label + "</b>", 15f, GoldInk, F.Body, TextAlignmentOptions.TopLeft);
        name.textWrappingMode = TextWrappingModes.NoWrap;
        if (tip != null) Tip(name.gameObject, tip);
        Spring(head);
        // The numbers text gets its first value here so it is not blank before the Live entry
        // below first runs.
        TMP_Text number = T(head, numbers(), 15f, Ink, F.Body, TextAlignmentOptions.MidlineRight);
        number.textWrappingMode = TextWrappingModes.NoWrap;
        // Unity objects compare equal to null once destroyed, so this refresh does nothing for a
        // meter whose text is gone while the entry stays in Live.
        Live.Add(() => { if (number != null) number.text = numbers(); });
        // The bar is 7 px high and its stroke 11 px thick, so the stroke is taller than its bar.
        BrushBar(meter, value, brush, 7f, 11f, null, key);
    }

    // A bar under any parent: a 2 px track line along its bottom and a brush
    // stroke over it.
    private static BookBar BrushBar(Transform parent, Func<float> value, string brush,
        float height, float stroke, Func<Sprite> strokeNow, string key = null)
    {
        // Fixed sets only the bar's height; its width comes from the parent layout.
        RectTransform bar = Rect("Bar", parent);
        Fixed(bar.gameObject, height: height);
        // The track line stretches across the full width (anchors x 0 to 1), is pinned to the
        // bottom with a bottom pivot, is 2 px tall and sits 1 px lower, so it straddles the bar's
        // bottom edge.
        Image line = Img(bar, "Line", BookArt.Picture("track-line"), Color.white);
        line.rectTransform.anchorMin = new Vector2(0, 0);
        line.rectTransform.anchorMax = new Vector2(1, 0);
        line.rectTransform.pivot = new Vector2(0.5f, 0.0f);
        line.rectTransform.sizeDelta = new Vector2(0, 2);
        line.rectTransform.anchoredPosition = new Vector2(0, -1);
        // The stroke starts 2 px left of and 3 px below the bar's bottom-left corner.
        return Stroke(bar, value, brush, stroke, new Vector2(-2, -3), strokeNow, key);
    }

    // A brush stroke on a track, driven by its value.
    private static BookBar Stroke(RectTransform zone, Func<float> value, string brush, float stroke,
        Vector2 at, Func<Sprite> strokeNow, string key = null)
    {
        // The fill is anchored and pivoted at the zone's bottom-left, with zero width and only its
        // height fixed from stroke.
        RectTransform fill = Rect("Stroke", zone);
        fill.anchorMin = fill.anchorMax = fill.pivot = new Vector2(0, 0);
        fill.anchoredPosition = at;
        fill.sizeDelta = new Vector2(0, stroke);
        Image im = fill.gameObject.AddComponent<Image>();
        im.sprite = BookArt.Brush(brush);
        im.type = Image.Type.Sliced;
        // Scales the sliced sprite's borders to the stroke thickness: a 28 px stroke gives
        // multiplier 1, an 11 px stroke about 2.55, so thinner strokes draw proportionally smaller
        // caps.
        im.pixelsPerUnitMultiplier = 28f / stroke;
        // The stroke must not take raycasts; in the satiety gauge it lies over the zone bands,
        // whose hover tips would otherwise be blocked.
        im.raycastTarget = false;
        // The BookBar lives on the zone, not on the fill, and is given the fill and its image to
        // drive.
        BookBar bar = zone.gameObject.AddComponent<BookBar>();
        bar.Value = value;
        bar.Fill = fill;
        bar.FillImage = im;
        bar.Stroke = strokeNow;
        bar.Key = key;
        // AtOnce is copied from _barsAtOnce at build time, and Resume is called only after every
        // field is set.
        bar.AtOnce = _barsAtOnce;
        bar.Resume();
        return bar;
    }

    /// <summary>
    /// Makes a key from the current tab, the raven and a label, e.g. Munin with label "X" gives
    /// _tab + ":m:X".
    /// </summary>
    private static string BarKey(bool munin, string what) => _tab + ":" + (munin ? "m" : "h") + ":" + what;

    /// <summary>
    /// Gauge layout: a header (label with hunger tip, live number), a 30 px bar holding the zone
    /// track, the value stroke and a threshold mark, then a foot row with the favourite-food line
    /// and the feed button.
    /// </summary>
    private static void SatietyGauge(Transform parent, bool m, ItemDrop.ItemData item)
    {
        RectTransform zone = Rect("Satiety", parent);
        VBox(zone, 3f, TextAnchor.UpperLeft);
        RectTransform head = Rect("Head", zone);
        HBox(head, 6f, TextAnchor.MiddleLeft);
        TMP_Text name = T(head, Lang.T("<b>Ситість</b>"), 15f, GoldInk, F.Body, TextAlignmentOptions.TopLeft);
        name.textWrappingMode = TextWrappingModes.NoWrap;
        Tip(name.gameObject, () => HungerTip(m, item));
        Spring(head);
        // Starts empty; setF fills it at the end of this method.
        TMP_Text num = T(head, "", 15f, Ink, F.Body, TextAlignmentOptions.MidlineRight);
        num.textWrappingMode = TextWrappingModes.NoWrap;
        // The track: four zone bands, each with its own tip.
        RectTransform bar = Rect("Bar", zone);
        // The track hangs from the top of the bar, 12 px tall, 1 px below the top edge.
        Fixed(bar.gameObject, height: 30);
        RectTransform reel = Rect("Track", bar);
        reel.anchorMin = new Vector2(0, 1); reel.anchorMax = new Vector2(1, 1);
        reel.pivot = new Vector2(0.5f, 1); reel.sizeDelta = new Vector2(0, 12); reel.anchoredPosition = new Vector2(0, -1);
        // Four bands cover the track between ZoneEdges percentages, so ZoneEdges needs five
        // entries.
        for (int z = 0; z < 4; z++)
        {
            Image band = Img(reel, "Zone", BookArt.Round(2f, false), A(C(ZoneTrack[z]), 0.55f));
            band.type = Image.Type.Sliced;
            band.rectTransform.anchorMin = new Vector2(ZoneEdges[z] / 100f, 0.5f);
            band.rectTransform.anchorMax = new Vector2(ZoneEdges[z + 1] / 100f, 0.5f);
            // Inner band edges are inset 1.5 px each, leaving 3 px gaps, while the outer edges
            // stay flush; the ±3 offsets make every band 6 px tall around the track's middle.
            band.rectTransform.offsetMin = new Vector2(z == 0 ? 0 : 1.5f, -3);
            band.rectTransform.offsetMax = new Vector2(z == 3 ? 0 : -1.5f, 3);
            band.raycastTarget = true;
            // Bands 0–3 map to zones 1–4, so zone 0 has no band of its own. The copy into a local
            // keeps each tip closure on its own zone instead of the shared loop variable.
            int bandZone = (z == 0 ? 1 : z + 1);
            Tip(band.gameObject, () => "<b><color=" + Satiety.ZoneHex[bandZone] + ">" + Satiety.ZoneWords[bandZone] + "</color></b>\n" + Satiety.ZoneText(bandZone));
        }
        // The one stroke sits on the track, in the colour of the current zone.
        Stroke(reel, () => Satiety.Value(item) / 100f, ZoneBrush[Satiety.Zone(item)],
            AlertCorner, new Vector2(-2, 1), () => BookArt.Brush(ZoneBrush[Satiety.Zone(item)]),
            BarKey(m, Lang.T("Ситість")));
        // The stroke above uses value/100, so satiety 0–100 spans the track. This mark sits at 15%
        // of the width, the same 15 shown under it, and rises 6 px above the bar top.
        var mark = Img(bar, "Mark", BookArt.Marker, A(Ink, 0.92f));
        mark.rectTransform.anchorMin = mark.rectTransform.anchorMax = new Vector2(0.15f, 1);
        mark.rectTransform.pivot = new Vector2(0.5f, 1);
        mark.rectTransform.sizeDelta = new Vector2(8, 24);
        mark.rectTransform.anchoredPosition = new Vector2(0, 6);
        // The figure under the mark: below it the raven is hungry.
        TMP_Text num0 = T(bar, RavenAbilities.R(15f), 13f, Brown, F.Body, TextAlignmentOptions.Top);
        num0.rectTransform.anchorMin = num0.rectTransform.anchorMax = new Vector2(0.15f, 1);
        num0.rectTransform.pivot = new Vector2(0.5f, 1);
        num0.rectTransform.sizeDelta = new Vector2(40, 16);
        num0.rectTransform.anchoredPosition = new Vector2(0, -17);
        Tip(mark.gameObject, () => Lang.F("<b>{0}</b> — нижче ворон голодний і не виконує наказів.", new object[]{(object)RavenAbilities.R(15f)}));
        // The foot row is 20 px tall; the favourite text takes all spare width, pushing the feed
        // button to the right.
        RectTransform foot = Rect("Foot", zone);
        HBox(foot, AlertCorner, TextAnchor.MiddleLeft);
        Fixed(foot.gameObject, height: 20);
        TMP_Text fav = Shrink(T(foot, "", TalkHang, InkSoft, F.Italic, TextAlignmentOptions.TopLeft), AlertCorner);
        fav.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
        Tip(fav.gameObject, () => Satiety.FavLine(item, m));
        TMP_Text feedBtn = T(foot, Lang.T("<b>Чим нагодувати</b>"), TalkHang, GoldInk, F.Body, TextAlignmentOptions.MidlineRight);
        feedBtn.textWrappingMode = TextWrappingModes.NoWrap;
        // The food menu: a tip with icons; a click opens the picker or says why not.
        ItemDrop.ItemData fedItem = item;
        // The tip text adds FeedWhyNot's reason, or a click hint when nothing blocks feeding.
        TipIcons(feedBtn.gameObject,
            () => FoodMenuTip(m, fedItem) + "\n\n" + (FeedWhyNot(m, fedItem)
                ?? Lang.F("<color={0}>Клік — вибрати їжу з сумки.</color>", new object[]{(object)GoldHex})),
            () => FoodMenuIcons(m, fedItem));
        // A one-element array lets the click closure reach the button's rect, where the picker is
        // placed.
        RectTransform[] anchor = { feedBtn.rectTransform };
        Clickable(feedBtn.gameObject, () =>
        {
            // The gate is checked again at click time because state may have changed since the tip
            // was shown.
            string why = FeedWhyNot(m, fedItem);
            if (why == null) FeedPicker(anchor[0], m); else Tell(why);
        });
        // Refresh for the header number and the foot line. Example: value 62.4 gives "Word · 62 /
        // 100" in the colour of Satiety.Zone(62.4).
        Action setF = () =>
        {
            if (num == null) return;
            float v = Satiety.Value(fedItem);
            int z = Satiety.Zone(v);
            num.text = "<b><color=" + ZoneInk[z] + ">" + Lang.UpperFirst(Satiety.ZoneWords[z])
                + " · " + Mathf.RoundToInt(v) + " / 100</color></b>";
            // While a fed strike bonus has time left, the foot shows the bonus percent and the
            // remaining time; otherwise it shows the short favourite-food text.
            float fl = Strike.FedLeft(fedItem);
            fav.text = fl > 0 ? Lang.F("<color={0}>удар +{1}% · ще {2}</color>", new object[]{(object)"#2f5a2a", (object)RavenAbilities.R(Strike.FedPct), (object)RavenAbilities.Clock(fl)})
                : Satiety.FavShort(fedItem, m);
        };
        // Run once now so the gauge is filled at once, then keep it in Live.
        setF();
        Live.Add(setF);
    }

    // Satiety tip: the rule lines, one bullet per zone in its colour, then food
    // and favourite food.
    private static string HungerTip(bool m, ItemDrop.ItemData item)
    {
        // Builds the whole hunger explanation as one string: rule paragraph, five zone bullets,
        // food rules, then favourite-food rules.
        string raven = Plugin.RavenName(m);
        // The current reading clause appears only when there is an item. The daily decay shown is
        // PerDay × HungerMul, a trait clause is added when Norov.SatietyMul is below 1, and
        // GiftShare is shown ×100 as a percent.
        string tip = Lang.F("<b><color={0}>Ситість</color></b>\n\n{1} має ситість від 0 до 100{2}. Вона тане сама (≈{3} за ігровий день{4}) і від кожного дару ({5}% його ціни в силі). Годувати можна скільки завгодно, аж до 100.\n",
            new object[]{(object)GoldHex, (object)raven, item != null ? Lang.F(", зараз <color={0}>{1} — {2}</color>", new object[]{Satiety.ZoneHexOf(item), Mathf.RoundToInt(Satiety.Value(item)), Satiety.ZoneWord(item)}) : "", RavenAbilities.R(Satiety.PerDay * Satiety.HungerMul(item)), Norov.SatietyMul(item) < 1f ? Lang.T(", з хистом «Невибагливий»") : "", RavenAbilities.R(Satiety.GiftShare * 100)});
        // Zones 0 to 4 inclusive, five bullets, each in its zone colour.
        for (int z = 0; z <= 4; z++)
            tip += "\n• <color=" + Satiety.ZoneHex[z] + ">" + Satiety.ZoneText(z) + "</color>";
        // Without an item the ration rule falls back to a generic sentence. The "left today"
        // clause appears only when Trust.Need is above 0. The hunger threshold 40 is fixed here
        // and in FoodMenuTip.
        tip += Lang.F("\n\n<b>Їжа.</b> Що далі від дому здобута, то ситніша: від +15 (Луки) до +35 (Попелясті землі). Раціон залежить від довіри: {0}. З кожним рівнем ворон їсть їжу з краю на один далі за останнього здоланого боса, а з 3-го рівня вже не їсть простої їжі з Лук. Іншої відмовиться; їжа не витратиться. Довіру дає лише та частина їжі, що вгамовує справжній голод (нижче {1}); ситому — нуль. За день з їжі — не більше {2} довіри{3}. Нагодований ворон ще й {4} хв б'є на {5}% сильніше.",
            new object[]{(object)(item != null ? Trust.FoodRuleText(Trust.Level(item)) : Lang.T("на кожному рівні — на край далі за останнього боса")),
            (object)RavenAbilities.R(40f), (object)RavenAbilities.R(Trust.FoodDailyCap),
            (object)(item != null && Trust.Need(item) > 0 ? Lang.F(" (сьогодні лишилось {0})", new object[]{RavenAbilities.R(Trust.FoodLeftToday(item))}) : ""),
            (object)RavenAbilities.R(Strike.FedMinutes), (object)RavenAbilities.R(Strike.FedPct)});
        // The favourite multiplier is formatted by Satiety.Num.
        tip += Lang.F("\n\n<b>Улюблена їжа</b> — своя в кожного ворона і спершу прихована. Він натякає на неї, коли просить їсти; а нагодуєш нею — і дізнаєшся напевно. Ситить у {0} раза більше, довіри вдвічі більше, бонус до удару вдвічі довший.", new object[]{Satiety.Num(Satiety.FavFillMul)});
        return tip;
    }

    // The food menu's tip: every food the raven eats now and what each gives
    // (a known favourite starred), with the class line of the level.
    private static string FoodMenuTip(bool m, ItemDrop.ItemData item)
    {
        // Lists what the raven eats now. The dislike count runs over all of Trust.Foods and counts
        // foods the raven could eat but dislikes.
        List<Trust.Food> foods = Trust.EdibleFoods(m, item);
        int disliked = 0;
        foreach (Trust.Food food in Trust.Foods(m))
        {
            if (Trust.CanEat(item, food) && Quirks.Dislikes(item, food.Prefab)) disliked++;
        }
        // The "picky" line is added to the header only when at least one edible food is disliked.
        string head = Lang.F("<b><color={0}>Чим годувати {1}</color></b> · {2}{3}", new object[]{(object)GoldHex, (object)Plugin.RavenNameGen(m), (object)Trust.FoodRuleText(Trust.Level(item)),
            (object)(disliked > 0 ? Lang.F("\n<color={0}>Перебірливий: −{1}</color>", new object[]{(object)QuirkHex, (object)Lang.N(disliked, "")}) : "")});
        // With no edible food, only the header and a short line are returned.
        if (foods.Count == 0)
            return Lang.F("{0}\n\nЗараз нічого не їсть.", new object[]{(object)head});
        List<string> lines = new List<string>();
        foreach (Trust.Food food in foods)
        {
            // Each entry is an optional star for a known favourite, the name and the fill rounded
            // to a whole number, joined with a dot separator.
            lines.Add((Satiety.KnownFav(item, food.Prefab) ? "<color=#E6C77C>★</color> " : "") + food.Name
                + " <color=#E6C77C>+" + Mathf.RoundToInt(food.Fill) + "</color>");
        }
        // The favourite line is added only when it is non-empty.
        string favLine = Satiety.FavLine(item, m);
        return Lang.F("{0}\n\n{1}{2}\n\n<color={3}>Іконки: яскраві — є в сумці. Число — скільки ситості дає. Клас їжі — біом (1 Луки … 5 Попелясті землі); інший клас ворон не візьме. Довіру їжа дає лише голодному (ситість нижче {4}).</color>",
            new object[]{(object)head, (object)string.Join("  ·  ", lines.ToArray()), (object)(favLine.Length > 0 ? "\n\n" + favLine : ""), (object)GreyHex, (object)RavenAbilities.R(40f)});
    }

    // The food menu's icons, by class and then by points; lit when in the bag.
    private static List<RavenBookHover.Icon> FoodMenuIcons(bool m, ItemDrop.ItemData item)
    {
        // Builds the icon strip for the feed button tip from the same edible list as FoodMenuTip.
        List<RavenBookHover.Icon> icons = new List<RavenBookHover.Icon>();
        Player p = Player.m_localPlayer;
        List<Trust.Food> foods = Trust.EdibleFoods(m, item);
        // Ascending by Class, then by Points within a class: class 1 with 15 points comes before
        // class 1 with 20, and both come before any class 2 food.
        foods.Sort((x, y) => x.Class != y.Class ? x.Class.CompareTo(y.Class) : x.Points.CompareTo(y.Points));
        foreach (Trust.Food food in foods)
        {
            Sprite sprite = ItemIcon(food.Prefab);
            // Foods without an icon sprite are left out of the strip but still appear in the tip
            // text.
            if (sprite == null) continue;
            RavenBookHover.Icon icon = new RavenBookHover.Icon();
            icon.Sprite = sprite;
            // An icon is lit only when there is a local player carrying at least one of that food.
            icon.Lit = p != null && Trust.Have(p, food.Prefab) > 0;
            icon.Star = Satiety.KnownFav(item, food.Prefab);
            icons.Add(icon);
        }
        return icons;
    }

    // Why the raven can't be fed right now, or null when he can.
    private static string FeedWhyNot(bool m, ItemDrop.ItemData item)
    {
        // Checks run in a fixed order and the first failure's message is returned: no player or
        // item, sulking, away, off the shoulder, full, nothing edible in the bag.
        Player p = Player.m_localPlayer;
        if (p == null || item == null) return Lang.T("Нема кого годувати.");
        string sulk = Quirks.Sulk(p, m);
        if (sulk != null) return Lang.F("{0}: навіть їсти не хоче.", new object[]{(object)sulk});
        if (Trust.Away(item))
            return Lang.F("{0} {1} — нагодуєш, коли повернеться.", new object[]{(object)Plugin.RavenName(m), (object)Trust.AwayWord(m, item)});
        string where;
        if (RavenSkills.OffShoulder(p, m, out where))
            return Lang.F("{0} зараз {1} — нагодуєш, коли повернеться.", new object[]{(object)Plugin.RavenName(m), (object)where});
        // The limit is 99.5 rather than 100, so a raven whose satiety rounds to 100 already counts
        // as full.
        if (Satiety.Value(item) >= 99.5f) return Lang.T("Ситий по самий дзьоб — більше не влізе.");
        if (BestFood(p, m) == null) return Lang.T("У сумці нема нічого, що він їсть.");
        return null;
    }

    /// <summary>
    /// Picks from the player's bag via Satiety.Best, passing Trust.Worn for this raven.
    /// </summary>
    private static Trust.Food BestFood(Player p, bool m) => Satiety.Best(p, m, Trust.Worn(m));

    // The "what next" row: what the raven needs now and the button that does it.
    private static void NextCard(Transform col, Player p, bool m, ItemDrop.ItemData item)
    {
        // Only the first matching branch sets the card: stranger, away, asleep at level 0, ritual
        // ready, full trust with missing conditions, hungry, trust nearly full, then training or
        // overfed.
        string raven = Plugin.RavenName(m), hash = m ? "munin" : "hugin";
        int level = Trust.Level(item);
        Rite rite = RiteFor(p, item);
        bool hunger = false;
        bool perchedSleep = false;
        string sub = null, btn = null;
        System.Action click = null;
        bool enabled = true, ready = false;
        string title;
        string why = null;
        // Only the stranger branch changes the seal, to "plain".
        string seal = hash;  // the seal follows its raven
        string tag;
        if (Trust.Stranger(item, p))
        {
            // Strangers see only the raven's state; its rites stay with the owner.
            tag = Lang.T("Що далі · чужий");
            title = Lang.F("{0} не твій", new object[]{(object)raven});
            sub = Lang.T("Ти бачиш лише його стан; обряди — у його власника.");
            // A stranger's button is view-only: disabled and with no click.
            btn = Lang.T("Лише перегляд"); enabled = false; seal = "plain";
            why = Lang.F("Це ворон гравця {0}: годувати його, проводити ритуали й навчати може тільки власник.", new object[]{(object)(Trust.OwnerName(item) ?? Lang.T("іншого гравця"))});
        }
        else if (Trust.Away(item))
        {
            // The raven is away; nothing to feed or ritual until he returns.
            bool perched = Perches.On(item);
            tag = Lang.T(perched ? "Що далі · жердина" : "Що далі · чекати");
            // The title is the first line of the away text without its trailing dots.
            title = Trust.AwayText(m, item).Split('\n')[0].TrimEnd('.');
            sub = perched ? Lang.F("набирає силу, {0}", new object[]{(object)Perches.DayText(item)})
                : Lang.F("повернеться за ~{0}", new object[]{(object)RavenAbilities.Span(Trust.AwayLeft(item))});
            // A countdown is ticked only when the raven is away and not on a perch.
            perchedSleep = !perched;
            enabled = false; btn = Lang.T("Чекати");
            why = Trust.AwayText(m, item).Replace("\n", " ")
                + (perched ? Lang.T(" Покликати його з жердини — у колі наказів.")
                : Lang.T(" Поки його нема, не нагодуєш і ритуал не проведеш."));
        }
        else if (level == 0)
        {
            tag = Lang.T("Що далі · пробудження");
            title = Lang.F("{0} спить · {1}", new object[]{(object)raven, (object)Trust.Rank(m, 0)});
            sub = rite != null ? Lang.F("Розбуди: {0} ×{1} (є {2}) біля Жертовних каменів", new object[]{(object)rite.Step.Name, (object)rite.Step.Count, (object)rite.Have}) : Lang.T("Розбуди трофеями біля каменів");
            // A complete rite at level 0 wakes the raven through Act; otherwise the button opens
            // page 2 for this raven.
            if (rite != null && rite.All)
            {
                btn = Lang.T("Розбудити"); ready = true;
                click = () => Act(() => Trust.Ritual(p, m));
            }
            else
            {
                // _growMunin is set before Show(2), so the page is shown for this raven.
                btn = Lang.T("До розвитку"); click = () => { _growMunin = m; Show(2); };
            }
        }
        else if (rite != null && rite.All)
        {
            tag = Lang.T("Що далі · ритуал");
            title = Lang.T("Можна провести ритуал");
            sub = Lang.F("{0} {1}/{2} · ти біля каменів", new object[]{(object)rite.Step.Name, (object)rite.Have, (object)rite.Step.Count});
            btn = Lang.T("Провести ритуал"); ready = true;
            // Same ritual call as the wake-up branch, used once the level is above 0.
            click = () => Act(() => Trust.Ritual(p, m));
        }
        else if (rite != null && Trust.Full(item))
        {
            // The trust scale is full, yet some rite conditions are still missing.
            tag = Lang.T("Що далі · ритуал");
            title = Lang.T("Шкала довіри повна");
            sub = Lang.F("Умов виконано {0} з {1} · бракує: {2}", new object[]{(object)rite.Met, (object)rite.Count, (object)rite.Missing});
            btn = Lang.T("До розвитку"); click = () => { _growMunin = m; Show(2); };
        }
        // Hunger comes before the other future beats.
        else if (Trust.Hungry(item, p))
        {
            tag = Lang.T("Що далі · годування");
            // Example: satiety 37.6 gives "<name> <zone word> · 38/100".
            title = raven + " " + Satiety.ZoneWord(item) + " · " + Mathf.RoundToInt(Satiety.Value(item)) + "/100";
            btn = Lang.T("Нагодувати"); ready = true;
            hunger = true;
            Trust.Food f = BestFood(p, m);
            string off;
            // Sulking is checked first: the button keeps its "feed" label but is disabled, and the
            // tip adds the time left only while SulkLeft is positive.
            if (Quirks.Sulk(p, m) != null)
            {
                sub = Lang.F("{0} — навіть їсти не хоче", new object[]{(object)Quirks.Sulk(p, m)}); enabled = false;
                why = Lang.F("{0}: поки ревнує, з твоїх рук не їсть{1}. Із торби на спині поїсть сам.", new object[]{(object)Quirks.Sulk(p, m),
                    (object)(Quirks.SulkLeft(item) > 0f ? Lang.F(" — мине за ~{0}", new object[]{(object)RavenAbilities.Span(Quirks.SulkLeft(item))}) : "")});
            }
            else if (RavenSkills.OffShoulder(p, m, out off))
            {
                // Off the shoulder, the label changes to "wait" and the button is disabled.
                sub = Lang.F("{0} зараз {1} — нагодуєш, коли повернеться", new object[]{(object)raven, (object)off}); enabled = false; btn = Lang.T("Чекати");
                why = Lang.F("{0} зараз {1}. Нагодуєш, коли повернеться на плече.", new object[]{(object)raven, (object)off});
            }
            else if (f != null)
            {
                // With food at hand the button stays enabled; its click is set to the picker
                // later, at the seal.
                sub = Lang.F("Найкраще — {0}{1} (є {2}): одна штука — {3}", new object[]{(object)(Satiety.KnownFav(item, f.Prefab) ? "★ " : ""), (object)f.Name, (object)Trust.Have(p, f.Prefab), (object)Satiety.Preview(item, f)});
                why = Lang.T("Вибрати їжу з сумки: кожен клік — одна штука.");
            }
            else { sub = Lang.T("У сумці нема нічого, що він їсть"); enabled = false; why = Lang.F("У сумці нема їжі, яку {0} зараз їсть. {1}.\nУся його їжа — під ситістю, у «Чим нагодувати».", new object[]{(object)raven, (object)Trust.FoodRuleText(level)}); }
        }
        else if (rite != null && Trust.Need(item) > 0 && Trust.Points(item) / Trust.Need(item) >= 0.8f)
        {
            tag = Lang.T("Що далі · ритуал");
            title = Lang.T("Шкала майже повна");
            sub = Lang.F("Умов виконано {0} з {1}", new object[]{(object)rite.Met, (object)rite.Count});
            btn = Lang.T("До розвитку"); click = () => { _growMunin = m; Show(2); };
        }
        else
        {
            // Overfed takes over both tag and title, and further down replaces the subtitle with
            // the strike penalty and minutes left, rounded up.
            tag = Lang.T(Satiety.IsStuffed(item) ? "Що далі · об'ївся" : "Що далі · вишкіл");
            title = Lang.F(Satiety.IsStuffed(item) ? "{0} об'ївся · {1}/100"
                : level >= Trust.MaxLevel ? "{0} довіряє тобі цілком" : "{0} ситий і довіряє",
                new object[]{(object)raven, (object)(Mathf.RoundToInt(Satiety.Value(item)))});
            int s = Strike.Tier(item);
            // While the strike tier is below the boss count, the next boss is named; after that,
            // the training level out of 30 is shown.
            sub = s < Strike.Bosses.Length
                ? Lang.F("наступне — перемогти {0} з ним на плечі", new object[]{(object)Strike.BossNames[s]})
                : Lang.F("вишкіл {0} / {1}", new object[]{(object)Strike.Level(item), (object)30});
            if (Satiety.IsStuffed(item))
                sub = Lang.F("лінується: не відлітає погуляти, удар −{0}% · мине за ~{1} хв", new object[]{(object)RavenAbilities.R(Satiety.StuffedStrikePct), (object)(Mathf.CeilToInt(Satiety.StuffedMinutes(item)))});
            btn = Lang.T("Вишкіл");
            click = () => { _growMunin = m; Show(2); };
        }
        // The card row has a fixed height RowNext, text on the left taking all spare width and the
        // seal button on the right.
        RectTransform next = Rect("Next", col);
        HBox(next, TalkHang, TextAnchor.MiddleLeft);
        Fixed(next.gameObject, height: RowNext);
        RectTransform words = Rect("Words", next);
        VBox(words, 2f, TextAnchor.MiddleLeft);
        words.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
        TMP_Text tagText = T(words, tag.ToUpperInvariant(), TalkHang, Caption, F.Body, TextAlignmentOptions.TopLeft);
        tagText.characterSpacing = GiftGap;
        TMP_Text heading = Shrink(T(words, title, 21f, Ink, F.Head, TextAlignmentOptions.TopLeft), TalkHang);
        // Only the hunger branch gives the title a tip.
        if (hunger) Tip(heading.gameObject, () => HungerTip(m, item)); // the hunger reading explains itself
        TMP_Text hint = Shrink(T(words, sub, TalkHang, InkSoft, F.Italic, TextAlignmentOptions.TopLeft), 11f);
        // The countdown text becomes null once the raven is no longer away.
        if (perchedSleep) Ticking(hint, () => Trust.Away(item)
            ? Lang.F("повернеться за ~{0}", new object[]{(object)RavenAbilities.Span(Trust.AwayLeft(item))}) : (string)null);
        Tip(hint.gameObject, () => title + "\n" + sub);
        if (btn != null)
        {
            // The anchor is filled by SealButton's return value below; the picker closure reads it
            // only at click time, after it has been set.
            RectTransform[] anchor = { null };
            // A feed card that can act opens the picker at the seal instead of any click set
            // above.
            if (hunger && enabled) click = () => FeedPicker(anchor[0], m); // the picker floats at the seal
            // A real button, dimmed when it can't act.
            anchor[0] = SealButton(next, btn, seal, size: RowNext, font: 15f,
                click: click, enabled: enabled && click != null, alpha: enabled ? 1f : 0.6f);
            // Default explanations are used only when the branch gave none: the ritual text when
            // ready, otherwise the page hint.
            if (why == null && click != null)
                why = ready ? Lang.T("Провести обряд зараз: ворон з'їсть трофеї й полетить до Одіна.")
                    : Lang.T("Відкрити вкладку «Розвиток».");
            // The tip adds a grey "not now" note whenever the button can't act.
            if (why != null) SealTip(anchor[0], () => "<b>" + btn + "</b>"
                + (enabled && click != null ? "" : Lang.T(" <color=#8C93A1>· зараз не можна</color>")) + "\n" + why);
        }
    }

    // The seal button's hover tip, set on its face.
    private static void SealTip(RectTransform seal, Func<string> text)
    {
        // The tip goes on the seal's "Face" child; with no seal or no Face, no tip is set.
        Transform face = seal != null ? seal.Find("Face") : null;
        if (face != null) Tip(face.gameObject, text);
    }
}
} // namespace
