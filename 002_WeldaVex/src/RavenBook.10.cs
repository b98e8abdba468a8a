/*
 * Builds two pages of the raven book's nest window and the mail corner button. NestOdin picks one
 * state, checked in this order: an errand in hand, a reason the nest is blocked, Odin standing
 * over the nest, a call already made, or the call button. NestFavour draws the favour bars and the
 * bowl. The bowl is the shared _nwOffer array, which AddOffer fills, OfferSlot shows, OfferGain
 * values and GiveOffer empties. Every button ends with NestWindowDraw, so the page is rebuilt from
 * this state after each change.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        // Odin's page: the errand in hand, or the call to Odin and his answer.
        static void NestOdin(RectTransform col, Player p)
        {
            // why is declared up front because it is assigned inside the Nest.Blocked test further
            // down.
            string why;
            T(col, Lang.T("Одін"), 21f, Ink, F.Head, TextAlignmentOptions.TopLeft);
            // A non-null run from Errands.Of takes priority over every other state, and its branch
            // returns early.
            ErrandRun e = Errands.Of(p);
            if (e != null)
            {
                RectTransform er = Rect("Errand", col);
                VBox(er, 4f, TextAnchor.UpperLeft, 12, 12, 10, 10);
                // A run with no Def counts as not golden. A golden one gets a gold-tinted box, a
                // 2-pixel gold outline and gold title ink.
                bool gold = e.Def != null && e.Def.Golden;
                Box(er, 8f, gold ? new Color(0.9f, 0.75f, 0.35f, 0.25f) : BookArt.Card,
                    gold ? C("#a8843a") : BookArt.CardLine, gold ? 2f : 1f);
                // With no Def, only the run's Id and a note are drawn. There is no title and no
                // step list, and the refuse button below is still offered.
                if (e.Def == null)
                {
                    T(er, Lang.F("Доручення «{0}» з іншої версії мода: його можна лише відкласти.", e.Id),
                        15f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                }
                else
                {
                    T(er, Lang.T(e.Def.Name) + "  <size=75%><color=#7a6a50>" + Trial.From(e) + "</color></size>",
                        19f, gold ? GoldInk : Ink, F.Head, TextAlignmentOptions.TopLeft);
                    for (int i = 0; i < e.Steps.Length; i++)
                    {
                        // Steps before e.Step are ticked in Good, the step at e.Step gets a bullet
                        // and body font, and later steps are faded to 45% ink. For example, with
                        // three steps and Step = 1, step 0 is ticked, step 1 is bulleted and step
                        // 2 is faded.
                        bool done = i < e.Step, cur = i == e.Step;
                        T(er, (done ? "✓  " : cur ? "•  " : "·  ") + e.Steps[i].Describe(e, i, p),
                            15f, done ? Good : cur ? Ink : A(Ink, 0.45f),
                            cur ? F.Body : F.Italic, TextAlignmentOptions.TopLeft);
                    }
                }
                RectTransform er2 = Rect("Buttons", col);
                HBox(er2, 10f, TextAnchor.MiddleLeft, 0, 0, 2, 0);
                // HandIn returns a message or null, and null falls back to the plain "given" text.
                if (Nest.AsksToHandIn(p))
                    OutlineButton(er2, Lang.T("Віддати в чашу"), () =>
                    {
                        Tell(Nest.HandIn(p) ?? Lang.T("Віддано."));
                        NestWindowDraw();
                    }, true);
                Spring(er2);
                // Refusing takes two clicks. The first click only arms _nwRefuseAsk and redraws,
                // which changes the label and shows the warning. The second click disarms the flag
                // before Refuse, so the rebuilt page is not left in the armed state.
                OutlineButton(er2, _nwRefuseAsk ? Lang.T("Так, відмовитись") : Lang.T("Відмовитись"),
                    () =>
                    {
                        if (!_nwRefuseAsk)
                        {
                            _nwRefuseAsk = true;
                            NestWindowDraw();
                            return;
                        }
                        _nwRefuseAsk = false;
                        Nest.Refuse(p);
                        NestWindowDraw();
                    }, true);
                // The warning goes under the button row and shows only while the flag is armed.
                if (_nwRefuseAsk)
                    T(col, Lang.T("Доручення пропаде без кари, але нове Одін дасть лише наступного дня. "
                        + "Натисни ще раз, щоб відмовитись."), 14f, Bad, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }
            // A non-null reason from Nest.Blocked is shown alone and ends the page.
            if ((why = Nest.Blocked(p)) != null)
            {
                T(col, why, 16f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }
            // Odin's presence is tested against _nwAt, the nest the window belongs to, not against
            // the player.
            if (Nest.OdinOver(_nwAt))
            {
                // The golden sign is up: Odin has come and stands over the nest.
                T(col, Lang.T("Над гніздом золоте сяйво: Одін змилувався."), 17f, GoldInk, F.Head,
                    TextAlignmentOptions.TopLeft);
                RectTransform or = Rect("Accept", col);
                HBox(or, 14f, TextAnchor.MiddleLeft, 0, 0, 4, 4);
                SealButton(or, Lang.T("Прийняти волю Одіна"), "plain", 104f, 15f, () =>
                {
                    // _nwRefuseAsk is shared with the decline and refuse buttons. Clearing it here
                    // keeps a half-armed decline from carrying over into the errand page that
                    // Accept leads to.
                    _nwRefuseAsk = false;
                    string err = Nest.Accept(p, _nwAt);
                    if (err != null) Tell(err);
                    NestWindowDraw();
                });
                T(or, Lang.T("Чого він хоче, Одін не скаже. Один із воронів злетить до нього в хмари й "
                    + "повернеться на плече вже з дорученням."), 15f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft)
                    .gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                RectTransform od = Rect("Decline", col);
                HBox(od, 10f, TextAnchor.MiddleLeft, 0, 0, 2, 0);
                // This is the same two-click pattern as the errand's refuse button, using the same
                // flag.
                OutlineButton(od, _nwRefuseAsk ? Lang.T("Так, відхилити") : Lang.T("Відхилити"), () =>
                {
                    if (!_nwRefuseAsk)
                    {
                        _nwRefuseAsk = true;
                        NestWindowDraw();
                        return;
                    }
                    _nwRefuseAsk = false;
                    string err = Nest.Decline(p);
                    if (err != null) Tell(err);
                    NestWindowDraw();
                }, true);
                Spring(od);
                if (_nwRefuseAsk)
                    T(col, Lang.T("Одін піде без кари, дари не пропадуть, але покликати його знову можна "
                        + "лише наступного дня. Натисни ще раз, щоб відхилити."), 14f, Bad, F.Italic,
                        TextAlignmentOptions.TopLeft);
                return;
            }
            // This is the state after a call is made and before Odin appears. The waiting label is
            // kept in _nwWait, outside this method.
            if (Nest.Called(p))
            {
                _nwWait = T(col, WaitDots(), 17f, Ink, F.Head, TextAlignmentOptions.TopLeft);
                T(col, Lang.T("Він приходить, коли захоче: інколи за кілька секунд, інколи за хвилину. "
                    + "А буває, що й зовсім не озветься. Коли над гніздом засяє золото — він тут."), 14f, InkSoft,
                    F.Italic, TextAlignmentOptions.TopLeft);
                OmenLine(col, p);
                return;
            }
            // This is the default state. Summon gets the nest too, and any error text it returns
            // is shown before the redraw.
            OmenLine(col, p);
            RectTransform row = Rect("Call", col);
            HBox(row, 14f, TextAnchor.MiddleLeft, 0, 0, 4, 4);
            SealButton(row, Lang.T("Призвати милість Одіна"), "plain", 104f, 15f, () =>
            {
                string err = Nest.Summon(p, _nwAt);
                if (err != null) Tell(err);
                NestWindowDraw();
            });
            T(row, Lang.T("Ворони закаркають із гнізда й покличуть Одіна. Він не завжди відгукується, а щедрі дари "
                + "роблять його прихильнішим. Кликати можна раз на день — тож спершу дари."), 15f, InkSoft,
                F.Italic, TextAlignmentOptions.TopLeft).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        }

        static void OmenLine(RectTransform col, Player p)
        {
            // The scale has five places: n filled diamonds and 5 − n hollow ones. For example, n =
            // 2 gives ◆◆◇◇◇. Because new string throws on a negative count, n must stay between 0
            // and 5. From 3 up, the line turns gold.
            int n = Nest.OmenLevel(p);
            string dots = "<color=#a8843a>" + new string('◆', n) + "</color>"
                + "<color=#c9b48a>" + new string('◇', 5 - n) + "</color>";
            T(col, dots + "  " + Nest.Omen(p), 15f, n >= 3 ? GoldInk : InkSoft, F.Italic,
                TextAlignmentOptions.TopLeft);
        }

        // The Favour page: a bowl for gifts to Odin, and the favours he grants.
        static void NestFavour(RectTransform col, Player p)
        {
            // The 6-pixel spacer row separates the heading from whatever comes before it in col.
            RectTransform gap = Rect("Gap", col);
            Fixed(gap.gameObject, -1f, 6f);
            T(col, Lang.T("Милість Одіна"), 21f, Ink, F.Head, TextAlignmentOptions.TopLeft);
            // Each of the four groups is read as 0 to 100, and indexes 0 to 3 match Names, Leads
            // and Colors. The fill is drawn only above 0.5, and its right anchor is f/100 clamped.
            // For example, 37 fills 0.37 of the 180-pixel track, about 67 pixels.
            float[] f = Favour.Of(p);
            for (int i = 0; i < 4; i++)
            {
                RectTransform row = Rect("Group", col);
                HBox(row, 8f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
                T(row, Lang.T(Favour.Names[i]), 15f, Ink, F.Head, TextAlignmentOptions.TopLeft)
                    .gameObject.AddComponent<LayoutElement>().preferredWidth = 90f;
                RectTransform track = Rect("Track", row);
                Fixed(track.gameObject, 180f, 12f);
                Box(track, 4f, A(Ink, 0.10f), A(Ink, 0.35f), 1f);
                if (f[i] > 0.5f)
                {
                    RectTransform fill = Rect("Fill", track);
                    fill.anchorMin = Vector2.zero;
                    fill.anchorMax = new Vector2(Mathf.Clamp01(f[i] / 100f), 1f);
                    fill.offsetMin = Vector2.zero;
                    fill.offsetMax = Vector2.zero;
                    Box(fill, 4f, Favour.Colors[i]);
                    // ignoreLayout keeps the fill sized by its anchors rather than by a layout
                    // group.
                    fill.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                }
                TMP_Text lead = T(row, Lang.T(Favour.Leads[i]), 13f, Brown, F.Italic, TextAlignmentOptions.TopLeft);
                // The lead stays on one line and is cut with an ellipsis when the row is too
                // narrow.
                lead.textWrappingMode = TextWrappingModes.NoWrap;
                lead.overflowMode = TextOverflowModes.Ellipsis;
                lead.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            }
            // Leaning gives an index into Leads, or a negative value when there is no leaning.
            int lean = Favour.Leaning(p);
            T(col, lean >= 0 ? Lang.F("Одін схиляється до: {0}.", Lang.T(Favour.Leads[lean]))
                : Lang.T("Дари в чашу схиляють, яке доручення дасть Одін."), 14f, lean >= 0 ? GoldInk : InkSoft, F.Italic,
                TextAlignmentOptions.TopLeft);

            // The bowl: its places for things, and the favour they would give.
            RectTransform bowl = Rect("Bowl", col);
            HBox(bowl, 10f, TextAnchor.MiddleLeft, 0, 0, 4, 2);
            // One OfferSlot is drawn per place in _nwOffer.
            for (int i = 0; i < _nwOffer.Length; i++) OfferSlot(bowl, p, i);
            RectTransform info = Rect("Gain", bowl);
            VBox(info, 4f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            info.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // OfferGain is empty when nothing in the bowl adds favour. The prompt then falls back
            // to the riddle hint or the how-to text.
            string gain = OfferGain(p);
            bool riddleOpen = Errands.RiddleOpen(p);
            bool anyOffer = false;
            foreach (Offer o in _nwOffer) if (o != null) anyOffer = true;
            T(info, gain.Length > 0 ? Lang.F("Дасть милості: {0}", gain)
                : (riddleOpen ? Lang.T("Загадка Одіна чекає на відгадку: поклади її в чашу й віддай Одіну.")
                    : Lang.T("Поклади дари в чашу: клік по речі нижче або перетягни її сюди.")),
                14f, gain.Length > 0 || riddleOpen ? GoldInk : InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
            RectTransform giveRow = Rect("Give", info);
            HBox(giveRow, 0f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            // The give button is enabled when the bowl adds favour, or when a riddle is open and
            // any place is filled. This lets a riddle answer that is worth no favour still be
            // handed over.
            OutlineButton(giveRow, Lang.T("Віддати Одіну"), () => { GiveOffer(p); NestWindowDraw(); },
                gain.Length > 0 || (riddleOpen && anyOffer));
            Spring(giveRow);

            // His own things in the pack: ready to put in the bowl with a click.
            List<ItemDrop.ItemData> gifts = riddleOpen ? AnyThings(p) : Favour.Giftable(p);
            // An open riddle lists every unworn, non-raven thing, since the answer may be
            // anything. Otherwise only Favour.Giftable things are listed.
            if (gifts.Count == 0)
            {
                T(col, Lang.T("У сумці нема нічого, що прийняв би Одін: трофеї, м'ясо, руда, метал, дерево, "
                    + "шкури, мед, їжа, монети, самоцвіти."), 14f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
                return;
            }
            RectTransform grid = Rect("Gifts", col);
            GridLayoutGroup g = grid.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(52f, 52f);
            g.spacing = new Vector2(6f, 6f);
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = 8;
            int shown = 0;
            foreach (ItemDrop.ItemData it in gifts)
            {
                // The grid stops after 32 cells (four rows of 8) with a riddle open, or 24 (three
                // rows) without.
                if (++shown > (riddleOpen ? 32 : 24)) break;
                FavourGroup gr;
                float mult;
                bool worth = Favour.Worth(it, out gr, out mult);
                string prefab = it.m_dropPrefab.name;
                // vol is what is left to lay: the pack's count minus what the bowl already holds.
                // For example, 10 wood with 4 laid shows 6. At zero or below, the icon is drawn at
                // 35% alpha.
                int vol = Trust.Have(p, prefab) - Laid(prefab);
                RectTransform cell = Rect("Gift", grid);
                // The border uses the item's favour-group colour when Favour.Worth accepts it, and
                // faded gold when it does not.
                Box(cell, 6f, BookArt.Card, worth ? Favour.Colors[(int)gr] : A(GoldInk, 0.6f), 1.5f);
                Sprite icon = it.GetIcon();
                if (icon != null)
                {
                    Image ic = Img(cell, "Icon", icon, vol > 0 ? Color.white : new Color(1f, 1f, 1f, 0.35f));
                    ic.preserveAspect = true;
                    Stretch(ic.rectTransform, Vector2.zero, Vector2.one, new Vector2(5f, 5f), new Vector2(-5f, -5f));
                }
                TMP_Text count = T(cell, vol.ToString(), 12f, Ink, F.Body, TextAlignmentOptions.BottomRight);
                Stretch(count.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 1f), new Vector2(-4f, -2f));
                Clickable(cell.gameObject, () =>
                {
                    // Shift passes int.MaxValue so that AddOffer clamps the amount to what is left
                    // and what is needed. A plain click adds one. A slot of −1 means no place was
                    // aimed at.
                    bool all = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    string why = AddOffer(p, prefab, all ? int.MaxValue : 1, -1);
                    if (why != null) Tell(why);
                    NestWindowDraw();
                });
                // Dragging carries the prefab name and icon on NwDrag. The bowl's places take
                // drops through their NwDrop index.
                NwDrag dr = cell.gameObject.AddComponent<NwDrag>();
                dr.Prefab = prefab;
                dr.Icon = icon;
            }
            T(col, Lang.T("Клік — покласти в чашу одну штуку, Shift+клік — скільки треба до повної милості, "
                + "або перетягни річ на місце в чаші. Клік по місцю в чаші — забрати. Віддане Одіну назад не забрати."),
                13f, InkSoft, F.Italic, TextAlignmentOptions.TopLeft);
        }

        // What is laid in the bowl already, across all its places.
        static int Laid(string prefab)
        {
            // Counts are summed over every place. AddOffer always merges a prefab into the place
            // that already holds it, so usually only one place matches.
            int n = 0;
            for (int i = 0; i < _nwOffer.Length; i++)
                if (_nwOffer[i] != null && _nwOffer[i].Prefab == prefab) n += _nwOffer[i].Count;
            return n;
        }

        static void ClearOffer()
        {
            // Every place is set to null. The bowl records only names and counts, so nothing is
            // moved in the pack.
            for (int i = 0; i < _nwOffer.Length; i++) _nwOffer[i] = null;
        }

        // The bowl's places in text.
        static string OfferCode()
        {
            // Each place becomes "prefab×count;" or "-;". For example, Wood 5 and an empty place
            // give "Wood×5;-;".
            string s = "";
            foreach (Offer o in _nwOffer)
                s += (o != null ? o.Prefab + "×" + o.Count : "-") + ";";
            return s;
        }

        // Everything in the pack that is not worn and is not a raven, one of each kind.
        static List<ItemDrop.ItemData> AnyThings(Player p)
        {
            // Things that are worn, have no drop prefab, or are ravens are skipped. seen keeps the
            // first item per prefab name, so a kind split over several stacks appears once.
            var list = new List<ItemDrop.ItemData>();
            var seen = new HashSet<string>();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (it.m_equipped || it.m_dropPrefab == null) continue;
                bool raven;
                if (RavenItem.IsRaven(it, out raven)) continue; // the ravens keep their place
                if (!seen.Add(it.m_dropPrefab.name)) continue;
                list.Add(it);
            }
            return list;
        }

        // Puts a thing in the bowl, at the given place or at the first free one.
        static string AddOffer(Player p, string prefab, int n, int slot)
        {
            // The place is chosen in this order: one already holding this prefab (the last such),
            // then the aimed slot, then the first empty place. Because an existing match wins,
            // dragging a laid thing onto another place adds to its old place.
            if (Favour.Find(p, prefab) == null) return Lang.T("У сумці цього вже нема.");
            int at = -1;
            for (int i = 0; i < _nwOffer.Length; i++)
                if (_nwOffer[i] != null && _nwOffer[i].Prefab == prefab) at = i;
            if (at < 0 && slot >= 0) at = slot; // a click on an empty place
            if (at < 0)
                for (int i = 0; i < _nwOffer.Length; i++)
                    if (_nwOffer[i] == null) { at = i; break; }
            if (at < 0) return Lang.T("У чаші лише три місця. Клік по місцю — звільнити його.");
            // Replacing a different prefab only drops it from the bowl's record.
            if (_nwOffer[at] != null && _nwOffer[at].Prefab != prefab) _nwOffer[at] = null; // another thing dragged onto the place
            int laid = _nwOffer[at] != null ? _nwOffer[at].Count : 0;
            // have subtracts everything laid of this prefab, while want subtracts only this
            // place's count from the total ToFill needs.
            int have = Trust.Have(p, prefab) - Laid(prefab);
            // With a riddle open the bowl takes far more than the favour would need.
            int want = (Errands.RiddleOpen(p) ? Mathf.Max(Favour.ToFill(p, prefab), 9999) : Favour.ToFill(p, prefab)) - laid;
            // Example: a Shift-click with 12 in the pack, 3 laid here, and ToFill of 8 gives have
            // 9 and want 5. The amount is min(MaxValue, 9, 5) = 5, and the place ends at 8.
            int n2 = Mathf.Min(new[] { n, have, want });
            // If want is still positive, the pack ran out first. Otherwise the favour is already
            // full.
            if (n2 <= 0) return want > 0 ? Lang.T("Усе, що є в сумці, вже в чаші.")
                : Lang.T("Цього вже досить, щоб наповнити милість.");
            if (_nwOffer[at] == null) _nwOffer[at] = new Offer { Prefab = prefab };
            _nwOffer[at].Count += n2;
            return null;
        }

        // What the bowl is worth now, per group of favours.
        static string OfferGain(Player p)
        {
            // Favour.Would gives each place's favour and the group it feeds, and the results are
            // summed per group. Groups above 0.05 are listed, capped at the room left and rounded.
            // For example, Blood at 90 with 25 offered shows "+10". An empty string means nothing
            // adds favour.
            var got = new float[4];
            foreach (Offer o in _nwOffer)
            {
                if (o == null) continue;
                FavourGroup g;
                float per = Favour.Would(p, o.Prefab, o.Count, out g);
                got[(int)g] += per;
            }
            var parts = new List<string>();
            float[] f = Favour.Of(p);
            for (int i = 0; i < 4; i++)
                if (got[i] > 0.05f)
                    parts.Add(Lang.T(Favour.Names[i]) + " +" + Mathf.RoundToInt(Mathf.Min(got[i], 100f - f[i])));
            return string.Join(", ", parts.ToArray());
        }

        // Hands the bowl over: an open riddle is tried first, and the rest is measured into the favours.
        // The bowl is emptied either way.
        static void GiveOffer(Player p)
        {
            // Each place is cleared before anything is tried, so a failure still empties it. An
            // error from TryRiddle skips that place's remainder.
            bool riddle = Errands.RiddleOpen(p);
            bool solved = false, plainheld = false;
            for (int i = 0; i < _nwOffer.Length; i++)
            {
                Offer o = _nwOffer[i];
                if (o == null) continue;
                _nwOffer[i] = null; // given either way
                string err;
                int used = Errands.TryRiddle(p, o.Prefab, o.Count, out err);
                if (err != null) { Tell(err); continue; }
                if (used > 0)
                {
                    Tell(Lang.T("Одін усміхнувся: відгадано."));
                    solved = true;
                }
                // Only what the riddle did not use goes on to the favour.
                int left = o.Count - used;
                if (left <= 0) continue;
                ItemDrop.ItemData have = Favour.Find(p, o.Prefab);
                FavourGroup g;
                float mult;
                // A leftover that is gone from the pack or is not worth favour is skipped.
                // plainheld records that one such thing, not a riddle answer, stayed behind while
                // a riddle was open, and it extends the final message.
                if (have == null || !Favour.Worth(have, out g, out mult))
                { if (riddle && used == 0) plainheld = true; continue; }
                err = Favour.Give(p, o.Prefab, left);
                if (err != null) Tell(err);
            }
            if (riddle && !solved)
                Tell(Lang.T("Одін глянув на твої дари й промовчав: загадку не відгадано.")
                    + (plainheld ? " " + Lang.T("Те, що не годиться в дар, лишилося в сумці.") : ""));
            // The effect and sound play at the nest's middle, or at the player when there is no
            // nest.
            RavenFx.Play("vfx_offering", _nwAt != null ? _nwAt.Middle : p.transform.position, Quaternion.identity);
            RavenFx.Play("sfx_offering", _nwAt != null ? _nwAt.Middle : p.transform.position, Quaternion.identity);
        }

        static void OfferSlot(RectTransform row, Player p, int i)
        {
            // The place is looked up in the pack again. If Find returns null, it draws as empty
            // even though _nwOffer still holds the entry.
            Offer o = _nwOffer[i];
            RectTransform cell = Rect("Place", row);
            Fixed(cell.gameObject, 64f, 64f);
            ItemDrop.ItemData it = o != null ? Favour.Find(p, o.Prefab) : null;
            // g must have a value beforehand because the && may skip Favour.Worth. It is read only
            // when worth is true.
            FavourGroup g = FavourGroup.Blood;
            float mult;
            bool worth = it != null && Favour.Worth(it, out g, out mult);
            Box(cell, 8f, A(Ink, 0.06f), worth ? Favour.Colors[(int)g] : A(GoldInk, 0.6f), 1.5f);
            if (it != null)
            {
                Sprite icon = it.GetIcon();
                if (icon != null)
                {
                    Image ic = Img(cell, "Icon", icon, Color.white);
                    ic.preserveAspect = true;
                    Stretch(ic.rectTransform, Vector2.zero, Vector2.one, new Vector2(7f, 7f), new Vector2(-7f, -7f));
                }
                TMP_Text cnt = T(cell, "×" + o.Count, 13f, Ink, F.Head, TextAlignmentOptions.BottomRight);
                Stretch(cnt.rectTransform, Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-5f, -3f));
                // Clicking a filled place empties it. Its NwDrop still lets another thing be
                // dragged on, which takes AddOffer's replace path.
                Clickable(cell.gameObject, () => { _nwOffer[i] = null; NestWindowDraw(); });
                NwDrop back = cell.gameObject.AddComponent<NwDrop>();
                back.Index = i;
                return;
            }
            TMP_Text plus = T(cell, "+", RowPerks, A(GoldInk, 0.5f), F.Head, TextAlignmentOptions.Center);
            Stretch(plus.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // If the cell has a Graphic, it is made a raycast target so the empty place can catch
            // a drop.
            if (cell.GetComponent<Graphic>() != null) cell.GetComponent<Graphic>().raycastTarget = true;
            NwDrop place = cell.gameObject.AddComponent<NwDrop>();
            place.Index = i;
        }

        // The mail's corner button. Its ring lights when the post can be used; a click opens the mail.
        static void BuildMailCorner()
        {
            // The code relies on CornerButton's layout: the second child is the disc, whose Image
            // is the ring and whose "Icon" child is the icon. The icon is inset 11 by 12 pixels.
            _mailCorner = CornerButton("Mail", 48f, AbilityIcons.Get("mail"));
            Transform disc = _mailCorner.GetChild(1);
            _mailRing = disc.GetComponent<Image>();
            Transform ic = disc.Find("Icon");
            _mailIcon = ic != null ? ic.GetComponent<Image>() : null;
            if (_mailIcon != null) _mailIcon.rectTransform.offsetMin = new Vector2(11f, 12f);
            if (_mailIcon != null) _mailIcon.rectTransform.offsetMax = new Vector2(-11f, -12f);
            // Clicking shows the reason and stops when mail is unavailable. Otherwise it opens the
            // popup.
            Clickable(disc.gameObject, () =>
            {
                string why = MailWhyNot();
                if (why != null) { Tell(why); return; }
                MailPopup();
            });
            // The tooltip is rebuilt on each hover. It shows either the grey reason or the two
            // costs, rounded to whole numbers.
            Tip(disc.gameObject, () =>
            {
                string why = MailWhyNot();
                return "<b>" + Lang.T("Пошта") + "</b>\n" + (why != null ? "<color=#8C93A1>" + why + "</color>"
                    : Lang.F("Лист ({0} сили й пергамент) чи посилка ({1} сили) іншому гравцю. Несе ворон.",
                        Mathf.RoundToInt(Post.LetterCost), Mathf.RoundToInt(Post.ParcelCost)));
            });
            // Moving the button to the last sibling draws it over the others in its parent.
            _mailCorner.SetAsLastSibling();
        }

        static string MailWhyNot()
        {
            // The reason from Post.NobodyWhy is checked before the local player's lock. Null means
            // mail can be used.
            return Post.NobodyWhy() ?? Post.LockedWhy(Player.m_localPlayer);
        }

        static void MailCorner()
        {
            // Nothing happens until BuildMailCorner has run. When mail is unavailable, the ring
            // fades to 35% and the icon is muted.
            if (_mailCorner == null) return;
            bool live = MailWhyNot() == null;
            if (_mailRing != null) _mailRing.color = live ? C("#a8843a") : A(C("#a8843a"), 0.35f);
            if (_mailIcon != null) _mailIcon.color = live ? Gold : A(Muted, 0.6f);
        }

        // Whether the mail's field is being typed in.
        internal static bool MailTyping { get { return _mField != null && _mField.isFocused; } }

        internal static void OpenPost()
        {
            // The popup opens only if the book is open after the call to Open.
            if (!IsOpen) Open();
            if (IsOpen) MailPopup();
        }

        // Forgets the mail popup and all its parts.
        static void MailForget()
        {
            // The fields are only set to null and nothing is destroyed here. MailTyping turns
            // false once _mField is null.
            _mailUp = false;
            _mToRow = null;
            _mDrop = null;
            _mField = null;
            _mCount = null;
            _mErr = null;
            _mKinds = null;
            _mWho = null;
            _mBody = null;
            _mBodyLe = null;
            _mPrice = null;
            _mCarrier = null;
        }
    }
}
