using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class RavenBook
    {
        static void NestErrand(RectTransform col, Player p, ErrandRun r)
        {
            PaperLabel(col, Lang.T("Доручення"));

            bool golden = r.Def != null && r.Def.Golden;
            RectTransform panel = Rect("Errand", col);
            VBox(panel, 6f, TextAnchor.UpperLeft, 14, 14, 12, 12);
            Box(panel, 6f,
                golden ? new Color(0.95f, 0.8f, 0.4f, 0.35f) : new Color(1f, 0.99f, 0.95f, 0.55f),
                golden ? RavenBook.PGoldLine : RavenBook.PEdge, golden ? 2f : 1.2f);

            if (r.Def == null)
            {
                // A task issued by another version of the mod: say so, and offer
                // only what works everywhere, which is giving it up.
                T(panel, Lang.F("Доручення «{0}» з іншої версії мода: його можна лише відкласти.", new object[] { r.Id }), 15f, PSoft, RavenBook.F.Italic, TextAlignmentOptions.TopLeft);
            }
            else
            {
                T(panel, Lang.T(r.Def.Name) + "  <size=68%><i><color=" + (r.Munin ? "#7a2414" : "#2a5a86") + ">" + global::WeldaVex.Trial.From(r) + "</color></i></size>",
                    22f, golden ? GoldInk : PInk, RavenBook.F.Head, TextAlignmentOptions.TopLeft);

                if (r.Step < r.Steps.Length)
                {
                    ErrandStep s = r.Steps[r.Step];
                    T(panel, s.Describe(r, r.Step, p), 15f, PInk, RavenBook.F.Body, TextAlignmentOptions.TopLeft);

                    if (s.Need > 1)
                    {
                        RectTransform bar = Rect("Bar", panel);
                        Fixed(bar.gameObject, -1f, 8f);
                        Image track = Img(bar, "Track", null, RavenBook.A(RavenBook.PInk, 0.18f));
                        track.rectTransform.anchorMin = new Vector2(0f, 0.5f);
                        track.rectTransform.anchorMax = new Vector2(1f, 0.5f);
                        track.rectTransform.sizeDelta = new Vector2(0f, 1.5f);
                        float f = Mathf.Clamp01((float)r.Count[r.Step] / (float)s.Need);
                        RectTransform fill = Rect("Fill", bar);
                        fill.anchorMin = Vector2.zero;
                        fill.anchorMax = new Vector2(Mathf.Max(0.03f, f), 1f);
                        fill.offsetMin = Vector2.zero;
                        fill.offsetMax = Vector2.zero;
                        Box(fill, 3f, r.Munin ? BookArt.Munin : BookArt.Hugin, new Color(0, 0, 0, 0), 0f);
                    }
                }
            }

            RectTransform rule = Rect("Rule", panel);
            Fixed(rule.gameObject, -1f, 1f);
            rule.gameObject.AddComponent<Image>().color = RavenBook.A(RavenBook.PRule, 0.8f);

            RectTransform foot = Rect("Foot", panel);
            HBox(foot, 6f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            if (r.Def != null && !r.Def.Trial)
            {
                // The offering's bonus wears for the nest too: it is promised on the
                // page, and an errand taken from here pays it.
                int bonus = ErrandMods.Bonus(r) * (golden ? 2 : 1);
                string pay = golden ? Lang.T("золота руна") + (bonus > 0 ? " + " + Lang.N(bonus, "") : "")
                                    : Lang.N(r.Price + bonus, "зарубка|зарубки|зарубок");
                TMP_Text paid = T(foot, Lang.T("Нагорода:") + " <b><color=" + (golden ? GoldInkHex : BadHex) + ">" + pay + "</color></b>", 14f, PSoft, RavenBook.F.Body, TextAlignmentOptions.TopLeft);
                paid.textWrappingMode = TextWrappingModes.NoWrap;
                NwTip(paid.gameObject, () => Lang.F(
                    "За кожне виконане доручення на різі з'являються зарубки. Коли їх {0}, загоряється одна руна.",
                    new object[] { RuneBook.NotchesPerRune }));
            }
            Spring(foot);
            PaperLink(foot, _nwRefuseAsk ? Lang.T("так, відмовитись") : Lang.T("відмовитись"), Bad, () =>
            {
                if (!_nwRefuseAsk) { _nwRefuseAsk = true; NestWindowDraw(); return; }
                _nwRefuseAsk = false;
                Nest.Refuse(p);
                NestWindowDraw();
            });
            if (_nwRefuseAsk)
            {
                T(col, Lang.T("Доручення пропаде без кари, але нове Одін дасть лише наступного дня. Натисни ще раз, щоб відмовитись."), 14f, Bad, RavenBook.F.Italic, TextAlignmentOptions.TopLeft);
            }

            if (Nest.AsksToHandIn(p))
            {
                RectTransform row = Rect("HandIn", col);
                HBox(row, 0f, TextAnchor.MiddleLeft, 0, 0, 4, 0);
                InkButton(row, Lang.T("Віддати в чашу"), () => { Tell(Nest.HandIn(p) ?? Lang.T("Віддано.")); NestWindowDraw(); });
                Spring(row);
            }

            if (r.Def != null && r.Steps.Length > 1)
            {
                // Everything after the one the eye lands on (2012): kept, not removed.
                PaperLabel(col, Lang.T("Кроки"));
                for (int i = 0; i < r.Steps.Length; i++)
                {
                    bool done = i < r.Step, now = i == r.Step;
                    T(col, (done ? "✓  " : now ? "•  " : "·  ") + r.Steps[i].Describe(r, i, p), 14f,
                        done ? Good : now ? PInk : RavenBook.A(PInk, 0.45f), now ? RavenBook.F.Body : RavenBook.F.Italic, TextAlignmentOptions.TopLeft);
                }
            }
        }

        static void NestGifts(RectTransform strip, Player p, List<ItemDrop.ItemData> gifts, bool riddle, int rows)
        {
            float w = strip.sizeDelta.x;
            RectTransform head = Rect("Head", strip);
            At(head, 18f, 12f, w - 36f, 22f);
            HBox(head, 8f, TextAnchor.MiddleLeft, 0, 0, 0, 0);
            TMP_Text title = T(head, "II · " + Lang.T("Дари з сумки").ToUpperInvariant(), 13f, NwMark, RavenBook.F.Head, TextAlignmentOptions.TopLeft);
            title.characterSpacing = 6f;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform key0 = Rect("Gap", head);
            Fixed(key0.gameObject, 10f, 1f);
            for (int i = 0; i < 4; i++)
            {
                RectTransform mark = Rect("Key", head);
                Fixed(mark.gameObject, 11f, 11f);
                Box(mark, 2f, NwGroup[i], new Color(0, 0, 0, 0), 0f);
                T(head, Lang.T(Favour.Names[i]), 15f, NwInk, RavenBook.F.Body, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;
                RectTransform key1 = Rect("Gap", head);
                Fixed(key1.gameObject, 6f, 1f);
            }
            Spring(head);
            T(head, Lang.T("Віддане Одіну назад не забрати"), 14f, NwSoft, RavenBook.F.Italic, TextAlignmentOptions.TopLeft).textWrappingMode = TextWrappingModes.NoWrap;

            if (gifts.Count == 0)
            {
                TMP_Text none = T(strip, Lang.T(
                    "У сумці нема нічого, що прийняв би Одін: трофеї, м'ясо, руда, метал, дерево, шкури, мед, їжа, монети, самоцвіти."), 15f, NwSoft,
                    RavenBook.F.Italic, TextAlignmentOptions.MidlineLeft);
                At(none.rectTransform, 18f, 44f, w - 36f, ArcSpan);
                return;
            }

            RectTransform grid = Rect("Grid", strip);
            At(grid, 18f, 42f, w - 36f, rows * (ArcSpan + 8f));
            GridLayoutGroup gl = grid.gameObject.AddComponent<GridLayoutGroup>();
            gl.cellSize = new Vector2(ArcSpan, ArcSpan);
            gl.spacing = new Vector2(14f - 5.5f, 8f);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gl.constraintCount = NwCols;
            int shown = 0;
            foreach (ItemDrop.ItemData it in gifts)
            {
                if (++shown > rows * NwCols) break;
                GiftCell(grid, p, it);
            }
            TMP_Text hint = T(strip, Lang.T(
                "Клік — покласти одну в чашу · <b><color=#e3c27c>Shift+клік</color></b> — скільки треба до повної милості · клік по ямці в чаші — забрати"), 13f, NwSoft, RavenBook.F.Italic, TextAlignmentOptions.TopLeft);
            At(hint.rectTransform, 18f, RowNorov + rows * 78f, w - 36f, 22f);
            hint.textWrappingMode = TextWrappingModes.NoWrap;
            hint.overflowMode = TextOverflowModes.Ellipsis;
        }

        static void GiftCell(RectTransform grid, Player p, ItemDrop.ItemData it)
        {
            FavourGroup gr;
            float gain;
            bool worth = Favour.Worth(it, out gr, out gain);
            Color tint = worth ? NwGroup[(int)gr] : PlaqueInk;
            string prefab = it.m_dropPrefab.name;
            int free = Trust.Have(p, prefab) - Laid(prefab);   // what is actually in the bag, not laid away

            RectTransform cell = Rect("Gift", grid);
            Box(cell, 6f, C("#2a1d12"), RavenBook.A(C("#6e5a38"), 0.7f), 1f);
            RectTransform strip2 = Rect("Under", cell);     // the glyph IS the bowl's: one sign for one group, here and there
            strip2.anchorMin = new Vector2(0f, 0f);
            strip2.anchorMax = new Vector2(1f, 0f);
            strip2.offsetMin = new Vector2(5, 2);
            strip2.offsetMax = new Vector2(-5, 4);
            strip2.gameObject.AddComponent<Image>().color = RavenBook.A(tint, 0.85f);
            (strip2.GetComponent<Image>()).raycastTarget = false;

            Sprite sim = it.GetIcon();
            if (sim != null)
            {
                Image im = Img(cell, "Icon", sim, free > 0 ? Color.white : new Color(1, 1, 1, RavenBook.AppearTime));
                im.preserveAspect = true;
                Stretch(im.rectTransform, Vector2.zero, Vector2.one, new Vector2(9, 9), new Vector2(-9, -9));
            }
            if (worth)
            {
                TMP_Text g = T(cell, "+" + Lang.Num(gain, "0.#"), 12f, tint, RavenBook.F.Body, TextAlignmentOptions.TopLeft);
                Stretch(g.rectTransform, Vector2.zero, Vector2.one, new Vector2(5, 2), new Vector2(-2, -3));   // '+16 approval' runs past an 11px cell (2012)
            }
            TMP_Text n = T(cell, "<b>" + free + "</b>", 14f, NwInk, RavenBook.F.Body, TextAlignmentOptions.BottomRight);
            Stretch(n.rectTransform, Vector2.zero, Vector2.one, new Vector2(2, 5), new Vector2(-6, -2));

            Clickable(cell.gameObject, () =>
            {
                bool all = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                string why = AddOffer(p, prefab, all ? int.MaxValue : 1, -1);
                if (why != null) Tell(why);
                NestWindowDraw();
            });
            string gname = Lang.Game(it.m_shared.m_name); var gg = gr; float ww = gain; bool kk = worth;
            NwTip(cell.gameObject, () => "<b>" + gname + "</b> ×" + free
                + (kk ? "\n" + Lang.F("{0}: +{1} милості за штуку", new object[] { Lang.T(Favour.Names[(int)gg]), Lang.Num(ww, "0.#") })
                      : "\n" + Lang.T("Не дар, але може бути відгадкою.")));
            RavenBook.NwDrag drag = cell.gameObject.AddComponent<RavenBook.NwDrag>();
            drag.Prefab = prefab; drag.Icon = sim;
        }

        static int Laid(string prefab)
        {
            int n = 0;
            foreach (Offer o in _nwOffer)
                if (o != null && o.Prefab == prefab) n += o.Count;
            return n;
        }

        static void ClearOffer()
        {
            for (int i = 0; i < _nwOffer.Length; i++) _nwOffer[i] = null;
        }

        static string OfferCode()
        {
            string code = "";
            foreach (Offer o in _nwOffer)
                code += o != null ? o.Prefab + "×" + o.Count + ";" : "-;";
            return code;
        }

        static List<ItemDrop.ItemData> AnyThings(Player p)
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            HashSet<string> seen = new HashSet<string>();
            bool raven;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (it.m_equipped || it.m_dropPrefab == null || RavenItem.IsRaven(it, out raven)) continue;
                if (seen.Add(it.m_dropPrefab.name)) list.Add(it);
            }
            return list;
        }

        static string AddOffer(Player p, string prefab, int n, int slot)
        {
            if (Favour.Find(p, prefab) == null) return Lang.T("У сумці цього вже нема.");
            int at = -1;
            for (int i = 0; i < _nwOffer.Length; i++)
                if (_nwOffer[i] != null && _nwOffer[i].Prefab == prefab) at = i;
            if (at < 0 && slot >= 0) at = slot;
            if (at < 0)
            {
                for (int i = 0; i < _nwOffer.Length; i++)
                    if (_nwOffer[i] == null) { at = i; break; }
            }
            if (at < 0) return Lang.T("У чаші лише три місця. Клік по місцю — звільнити його.");
            if (_nwOffer[at] != null && _nwOffer[at].Prefab != prefab) _nwOffer[at] = null;

            int laid = _nwOffer[at] != null ? _nwOffer[at].Count : 0;
            int free = Trust.Have(p, prefab) - Laid(prefab);
            int room = (Errands.RiddleOpen(p) ? Mathf.Max(Favour.ToFill(p, prefab), 9999) : Favour.ToFill(p, prefab)) - laid;
            int add = Mathf.Min(n, free, room);
            if (add <= 0)
                return room > 0 ? Lang.T("Усе, що є в сумці, вже в чаші.") : Lang.T("Цього вже досить, щоб наповнити милість.");
            if (_nwOffer[at] == null) _nwOffer[at] = new Offer { Prefab = prefab };
            _nwOffer[at].Count += add;
            return null;
        }

        static float[] OfferGains(Player p)
        {
            float[] g = new float[4];
            foreach (Offer o in _nwOffer)
            {
                if (o == null) continue;
                FavourGroup gr;
                float vgain = Favour.Would(p, o.Prefab, o.Count, out gr);
                g[(int)gr] += vgain;       // what THIS offering buys for each, before any cap
            }
            float[] have = Favour.Of(p);
            for (int i = 0; i < 4; i++) g[i] = Mathf.Min(g[i], 100f - have[i]);   // a number cannot go above full
            return g;
        }

        static string OfferGain(Player p)
        {
            float[] g = OfferGains(p);
            List<string> parts = new List<string>();
            for (int i = 0; i < 4; i++) if (g[i] > 0.05f) parts.Add(Lang.T(Favour.Names[i]) + " +" + Mathf.RoundToInt(g[i]));
            return string.Join(", ", parts.ToArray());
        }

        static void GiveOffer(Player p)
        {
            bool riddle = Errands.RiddleOpen(p);
            bool answered = false, offeredang = false;
            for (int i = 0; i < _nwOffer.Length; i++)
            {
                Offer o = _nwOffer[i];
                if (o == null) continue;
                _nwOffer[i] = null;                                        // once put in the chalice, it stays there (2010)
                string why;
                // The guess is offered to the riddle first; whatever the riddle did
                // not take goes to Odin as usual (2.2.2 D).
                int took = Errands.TryRiddle(p, o.Prefab, o.Count, out why);
                if (why != null) { Tell(why); continue; }
                if (took > 0) { Tell(Lang.T("Одін усміхнувся: відгадано.")); answered = true; }
                int left = o.Count - took;
                if (left <= 0) continue;
                ItemDrop.ItemData it = Favour.Find(p, o.Prefab);
                FavourGroup gr; float g;
                if (it == null || !Favour.Worth(it, out gr, out g))        // the bag changed between arranging it and giving it
                { if (riddle && took == 0) offeredang = true; continue; }
                why = Favour.Give(p, o.Prefab, left);
                if (why != null) Tell(why);
            }
            if (riddle && !answered)
                Tell(Lang.T("Одін глянув на твої дари й промовчав: загадку не відгадано.") + (offeredang ? " " + Lang.T("Те, що не годиться в дар, лишилося в сумці.") : ""));
            Vector3 fxAt = _nwAt != null ? _nwAt.Middle : p.transform.position;
            RavenFx.Play("vfx_offering", fxAt, Quaternion.identity);   // the chalice one, not the bell (2.2.2 E)
            RavenFx.Play("sfx_offering", fxAt, Quaternion.identity);
        }

        static void OfferSlot(RectTransform mid, Player p, int i, Vector2 pos)
        {
            // 2010: each basin has a HOOP (a ring) rather than a filled disc; and a
            // gift laid in one can be taken out by clicking it. Empty: a bare ring
            // with '+' in it, which agrees with laying it.
            Offer o = _nwOffer[i];
            RectTransform slot = Rect("Place", mid);
            At(slot, NwBowlX + pos.x - 37f, NwBowlY - pos.y - 37f, 74f, 74f);
            ItemDrop.ItemData it = o != null ? Favour.Find(p, o.Prefab) : null;
            FavourGroup gr = FavourGroup.Blood; float g;
            bool worth = it != null && Favour.Worth(it, out gr, out g);
            var basin = slot.gameObject.AddComponent<Image>();
            basin.sprite = BookArt.Circle;                                 // a round basin wearing a hoop (2.3.0)
            basin.color = new Color(0.05f, 0.03f, 0.01f, it != null ? 0.45f : 0.28f);
            basin.raycastTarget = true;
            Image ring = Img(slot, "Ring", BookArt.Ring(0.035f), it != null ? (worth ? NwGroup[(int)gr] : PlaqueInk) : new Color(0.1f, 0.06f, 0.02f, 0.45f));
            ring.raycastTarget = false;
            if (it != null)
            {
                Sprite sim = it.GetIcon();
                if (sim != null)
                {
                    Image im = Img(slot, "Icon", sim, Color.white);
                    im.preserveAspect = true;
                    Stretch(im.rectTransform, Vector2.zero, Vector2.one, new Vector2(12, 12), new Vector2(-12, -12));
                }
                TMP_Text n = T(slot, "<b>×" + o.Count + "</b>", 14f, NwInk, RavenBook.F.Body, TextAlignmentOptions.Bottom);
                Stretch(n.rectTransform, Vector2.zero, Vector2.one, new Vector2(0, -4), new Vector2(0, 0));
                n.outlineWidth = 0.2f; n.outlineColor = new Color32(0, 0, 0, 200);
                Clickable(slot.gameObject, () => { _nwOffer[i] = null; NestWindowDraw(); });
                string gname = Lang.Game(it.m_shared.m_name);
                NwTip(slot.gameObject, () => "<b>" + gname + "</b> ×" + o.Count + "\n" + Lang.T("Клік — забрати з чаші."));
            }
            else
            {
                TMP_Text ph = T(slot, "+", 28f, new Color(0.17f, 0.11f, 0.05f, 0.6f), RavenBook.F.Head, TextAlignmentOptions.Center);
                Stretch(ph.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                NwTip(slot.gameObject, () => Lang.T("Поклади дари в чашу: клік по речі внизу або перетягни її сюди."));
            }
            slot.gameObject.AddComponent<NwDrop>().Index = i;
        }

        // <summary>
        // The nest's tooltip (2.3.1): never the allclear tooltip, which is a
        // white box (LETTER.md). One tooltip on the page, never one per button.
        // </summary>
        static void NwTip(GameObject g, Func<string> text)
        {
            Graphic gr = g.GetComponent<Graphic>();
            if (gr != null)
            {
                // A button's own label or art already IS a Graphic: the old code
                // added a second, EMPTY Image on top to ask for a hit area, which
                // received every click the label did not (1815). Take the hit
                // area by raising raycastTarget on what is already there.
                gr.raycastTarget = true;
            }
            else
            {
                g.AddComponent<Image>().color = new Color(0, 0, 0, 0); // transparent, but hittable
            }
            NwHover h = g.GetComponent<NwHover>();
            if (h == null) h = g.AddComponent<NwHover>();
            h.Text = text;
        }

        static void NwTipTick()
        {
            if (_nwTip == null)
            {
                _nwTip = Rect("Tip", _nwRoot.transform);
                _nwTip.anchorMin = _nwTip.anchorMax = new Vector2(0.5f, 0.5f);
                _nwTip.pivot = new Vector2(0f, 1f);
                Box(_nwTip, 6f, BookArt.TipBg, RavenBook.Gold, 1f);
                foreach (Image im in _nwTip.GetComponentsInChildren<Image>(true)) im.raycastTarget = false;
                _nwTipText = T(_nwTip, "", 15f, BookArt.TipInk, RavenBook.F.Body, TextAlignmentOptions.TopLeft);
                Stretch(_nwTipText.rectTransform, Vector2.zero, Vector2.one, new Vector2(14, 12), new Vector2(-14, -12));
            }
            string text = null;
            if (_nwTipFn != null && _nwDragging == null)
            {
                try { text = _nwTipFn(); } catch { text = null; }
            }
            if (string.IsNullOrEmpty(text)) { if (_nwTip.gameObject.activeSelf) _nwTip.gameObject.SetActive(false); return; }
            if (_nwTipText.text != text)
            {
                _nwTipText.text = text;
                Vector2 pref = _nwTipText.GetPreferredValues(text, 380f, 0f);
                float w = Mathf.Min(380f, pref.x) + 28f;
                _nwTip.sizeDelta = new Vector2(w, _nwTipText.GetPreferredValues(text, w - 28f, 0f).y + 24f);
            }
            _nwTip.gameObject.SetActive(true);
            _nwTip.SetAsLastSibling(); // the tooltip always on top of the cells it describes (1815)
            RectTransform parent = (RectTransform)_nwRoot.transform;
            Vector2 mp;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, null, out mp);
            Vector2 half = parent.rect.size / 2f;
            Vector2 sd = _nwTip.sizeDelta;
            float x = mp.x + 18f, y = mp.y - 18f;
            if (x + sd.x > half.x - 8f) x = mp.x - 12f - sd.x;
            if (y - sd.y < -half.y + 8f) y = mp.y + 12f + sd.y;
            _nwTip.anchoredPosition = new Vector2(x, y);
        }

        // Older copy; 003_WeldaVex/src/RavenBook.14.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
        /// <summary>The raven's pouch over the hall: the crow's corner for mail, where a player without the open book meets it (2005).</summary>
        static void BuildMailCorner()
        {
            _mailCorner = CornerButton("Mail", 48f, AbilityIcons.Get("mail"));
            Transform circ = _mailCorner.GetChild(1);       // the ring: the body beside it with the title
            _mailRing = circ.GetComponent<Image>();
            Transform i = circ.Find("Icon");
            _mailIcon = i != null ? i.GetComponent<Image>() : null;
            if (_mailIcon != null) _mailIcon.rectTransform.offsetMin = new Vector2(11, 12);   // ~0.7x with an L of margin on each side (1776)
            if (_mailIcon != null) _mailIcon.rectTransform.offsetMax = new Vector2(-11, -12);
            Clickable(circ.gameObject, () => { string why = MailWhyNot(); if (why == null) MailPopup(); else Tell(why); });
            Tip(circ.gameObject, () =>
            {
                string w = MailWhyNot();
                return "<b>" + Lang.T("Пошта") + "</b>\n" + (w != null ? "<color=#8C93A1>" + w + "</color>"
                    : Lang.F("Лист ({0} сили й пергамент) чи посилка ({1} сили) іншому гравцю. Несе ворон.",
                        new object[] { Mathf.RoundToInt(Post.LetterCost), Mathf.RoundToInt(Post.ParcelCost) }));
            });
            _mailCorner.SetAsLastSibling();
        }

        /// <summary>Whether the hall's corner has anyone to write to, for the tooltip's one honest reason.</summary>
        static string MailWhyNot()
        {
            return Post.NobodyWhy() ?? Post.LockedWhy(Player.m_localPlayer);   // before the popup, where the tell was silent (2212)
        }

        /// <summary>
        /// The pouch by its own state: lit while there is someone to write to
        /// and a letter can leave now.
        /// </summary>
        static void MailCorner()
        {
            if (_mailCorner == null) return;
            bool ready = MailWhyNot() == null;
            if (_mailRing != null) _mailRing.color = ready ? C("#a8843a") : A(C("#a8843a"), 0.35f);
            if (_mailIcon != null) _mailIcon.color = ready ? Gold : A(Muted, 0.6f);
        }

        internal static bool MailTyping { get { return _mField != null && _mField.isFocused; } }

        /// <summary>2009: the page's own link opens the bobbled window; so would a console command, one door for both.</summary>
        internal static void OpenPost()
        {
            if (!IsOpen) Open();
            if (IsOpen) MailPopup();
        }

        static void MailForget()
        {
            _mailUp = false;
            _mToRow = null; _mDrop = null;
            _mField = null; _mCount = null; _mErr = null;
            _mKinds = null; _mWho = null; _mBody = null; _mBodyLe = null;
            _mPrice = null; _mCarrier = null;
        }
#endif
    }
}
