/*
 * Builds the raven book's popups, small windows and live readouts on top of shared static state.
 * The feed, words and request cards all follow one order: call ClosePopup, check the player and
 * the raven, then OpenCard, set the card's own target field, fill the paper and call PlaceCard,
 * which returns where the card stands so a redraw can put it back. The fields _popup, _feedFor,
 * _wordsFor, _wordsForget and _teachField belong to the card now shown, and ClosePopup resets them
 * all. The invite and raven-pick windows are separate overlay canvases built by SmallWindow, and
 * ChampionBarTick rebuilds or repaints the champion's bar each time it runs. BookScrollArrow shows
 * a column's arrow while more of its list lies below.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    // Members of the book that its pages call but no part kept: the popup's own life, the
    // ticking readouts, the feed and words lists, the request seal, the rail medals, the
    // training and ritual blocks, the invite and raven-pick windows and the champion's bar.
    internal static partial class RavenBook
    {
        /// <summary>
        /// True only when a raven is worn in both slots, the false one and the true one.
        /// </summary>
        internal static bool BothWorn => Trust.Worn(false) != null && Trust.Worn(true) != null;
        /// <summary>
        /// A root that was never made counts as closed, and so does one that exists but is
        /// inactive.
        /// </summary>
        internal static bool OmenOpen => _omenRoot != null && _omenRoot.activeSelf;

        // The book is now the player's (a story gives it), without opening it.
        internal static void Give(Player p) { if (p != null) p.m_customData[GivenKey] = "1"; }

        // Redraws the open page in place; others call it when what a page shows has changed.
        internal static void Refresh() { if (IsOpen) Show(_tab, true); }

        internal static void ClosePopup()
        {
            // Clearing every card field here means a card opened next never sees the target or
            // pending confirmation of the one before it.
            if (_popup != null) UnityEngine.Object.Destroy(_popup);
            _popup = null; _nickYes = null; _feedFor = null; _wordsFor = null; _wordsForget = false; _teachField = null;
            MailForget();
        }

        // Leaving a raven's outfit page: what it showed as new now counts as seen.
        static void LeaveOutfits()
        {
            // Items are marked seen only when a raven was dressed; either way both outfit fields
            // are cleared.
            if (_dressed != null) { Outfits.MarkSeen(_dressed); Nicks.MarkSeen(_dressed); }
            _dressed = null; _editing = null;
        }

        /// <summary>
        /// Converts a Stopwatch tick gap to milliseconds: with Frequency 10,000,000, a gap of
        /// 25,000 ticks gives 2.5 ms.
        /// </summary>
        static double Ms(long from, long to) => (to - from) * 1000.0 / Stopwatch.Frequency;

        // Keeps what each page's drawing cost: first draws and redraws, time and objects.
        static void Drawn(int tab, bool again, double ms, double page, double layout)
        {
            // A tab's first draw creates its record, so later draws add to the same counters.
            if (!_draws.TryGetValue(tab, out Draws d)) _draws[tab] = d = new Draws();
            if (again) d.Again++; else d.Opened++;
            // Ms sums every draw while Max keeps only the slowest single one, so an average is Ms
            // divided by Opened plus Again.
            d.Ms += ms; d.Max = Math.Max(d.Max, ms); d.Page += page; d.Layout += layout;
            d.Frame = Time.unscaledDeltaTime * 1000.0;
            // Counts every Transform under _pages, inactive ones and the root included, which
            // makes it a measure of the whole page tree.
            d.Objects = _pages != null ? _pages.GetComponentsInChildren<Transform>(true).Length : 0;
            // _buildMs keeps growing across all tabs; _drawnTab and _drawnFrame record only the
            // most recent draw.
            _buildMs += ms; _drawnTab = tab; _drawnFrame = Time.frameCount;
        }

        // A readout that asks again on every live pass; null clears it.
        static void Ticking(TMP_Text t, Func<string> get) { Live.Add(() => { if (t != null) t.text = get() ?? ""; }); }
        /// <summary>
        /// Same as Ticking but for the NwLive list, so the nest window's readouts update on their
        /// own pass.
        /// </summary>
        static void NwTicking(TMP_Text t, Func<string> get) { NwLive.Add(() => { if (t != null) t.text = get() ?? ""; }); }

        /// <summary>
        /// Only abilities passing Shown, sorted by unlock level; OrderBy is stable, so abilities
        /// with equal levels keep their order in All.
        /// </summary>
        static List<RavenAbility> BookOrder() => RavenAbilities.All.Where(RavenAbilities.Shown).OrderBy(RavenAbilities.UnlockLevel).ToList();

        // A bind's power in a few words: what it does, then how Freya's runes shape it.
        static string Short(RuneBook.Data d, List<string> runes, BindPower w)
        {
            var what = new List<string>();
            // An id with no short wording shows raw; the ones that have one get w.Targets as their
            // format argument.
            foreach (string id in w.What) what.Add(ShortWhat.TryGetValue(id, out string s) ? Lang.F(s, w.Targets) : id);
            // Button-mode binds lead the list with their active title.
            if (w.Mode == BindMode.Button) what.Insert(0, w.ActiveTitle());
            var how = new List<string>();
            // Unlike What, How ids with no short wording are dropped instead of shown raw.
            foreach (string id in w.How) if (ShortHow.TryGetValue(id, out string s)) how.Add(Lang.T(s));
            // Runes whose definition is missing are skipped, so the glyph line may hold fewer
            // glyphs than runes.
            string glyphs = string.Concat(runes.Select(RuneBook.Def).Where(r => r != null).Select(Glyph));
            // Example: glyphs "XY", what ["a","b"], how ["c"] gives "XY\na; b (c)"; with no glyphs
            // the newline is left out too, and with no How the brackets are.
            return glyphs + (glyphs.Length > 0 ? "\n" : "") + string.Join("; ", what) + (how.Count > 0 ? " (" + string.Join(", ", how) + ")" : "");
        }

        // Which raven a card is about: name, nickname and rank.
        static void WhichRaven(Transform parent, ItemDrop.ItemData copy, bool munin, int level)
        {
            Nicks.Nick n = Nicks.Current(copy);
            // The nickname part appears only when Nicks.Current returns one for this copy.
            T(parent, "<b>" + Plugin.RavenName(munin) + "</b>" + (n != null ? " · <i>" + n.Name + "</i>" : ""), 17f, BookArt.RavenInk(munin), F.Head, TextAlignmentOptions.TopLeft);
            T(parent, Lang.F("Рівень {0} · {1}", level, Trust.Rank(munin, level)), 14f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
        }

        // The raven's own colour as a strip down the card's left edge.
        static void NwRibbon(RectTransform card, Color c)
        {
            Image strip = Img(card, "Ribbon", null, c);
            // ignoreLayout keeps the strip from taking a slot in the card's layout group; it is
            // placed by anchors alone.
            strip.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // Anchored to the left edge top to bottom, 5 px wide, with 6 px left clear at the top
            // and bottom.
            Stretch(strip.rectTransform, Vector2.zero, new Vector2(0f, 1f), new Vector2(0f, 6f), new Vector2(5f, -6f));
        }

        static void NwPortrait(RectTransform card, bool m, float size, float alpha)
        {
            RectTransform pit = Rect("Portrait", card);
            Fixed(pit.gameObject, size, size);
            // Falls back to the raven item's icon when no portrait exists; alpha lets the caller
            // fade it.
            Img(pit, "Raven", BookArt.Portrait(m) ?? RavenItem.Icon(m), new Color(1f, 1f, 1f, alpha)).preserveAspect = true;
        }

        // ---- the feed list: the foods he eats that you carry, a click feeds one.
        static void FeedPicker(RectTransform by, bool m, Vector2? keep = null, float scroll = 0f)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = Trust.Worn(m);
            // Any open popup closes even when the checks below then stop this one from opening.
            ClosePopup(); HideTip();
            if (p == null || item == null) return;
            Card card = OpenCard("Feed", Lang.F("Погодувати: {0}", Plugin.RavenName(m)), 420f, false);
            // Set after OpenCard, since ClosePopup above has just cleared it.
            _feedFor = m;
            T(card.Paper, Lang.F("Ситість {0}/100 · {1}", Mathf.RoundToInt(Satiety.Value(item)), Satiety.ZoneWord(item)), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            int shown = 0;
            foreach (Trust.Food f in Trust.EdibleFoods(m, item))
            {
                int n = Trust.Have(p, f.Prefab);
                // Foods he eats but the player does not carry are left out; shown counts only the
                // listed rows.
                if (n <= 0) continue;
                shown++;
                // Each row's click feeds the food of its own row.
                Trust.Food food = f;
                RectTransform row = FootLine(card.Paper, () => Act(() => Trust.Feed(p, m, food)));
                Sprite ic = ItemIcon(f.Prefab);
                if (ic != null) { RectTransform r = Rect("Icon", row); Fixed(r.gameObject, 22f, 22f); Img(r, "I", ic, Color.white).preserveAspect = true; }
                // A star marks foods already known as his favourite; Shrink lets a long line drop
                // toward 11 pt instead of overflowing.
                Shrink(T(row, (Satiety.KnownFav(item, f.Prefab) ? "★ " : "") + f.Name + " ×" + n + " · " + Satiety.Preview(item, f), 14f, PInk, F.Body, TextAlignmentOptions.MidlineLeft), 11f);
            }
            // Shown only when no row was listed, whether he eats nothing here or the bag lacks all
            // of it.
            if (shown == 0) T(card.Paper, Lang.T("У сумці нема їжі, яку він їсть."), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            // _feedAt records where the card landed; passing it back as keep reopens the list in
            // the same place.
            _feedAt = PlaceCard(card, by, false, keep);
        }

        // ---- his words: what he says and when, the word he caught, and a new one to teach.
        static void WordsAgain(bool? m, Vector2 at) { if (m != null && Trust.Worn(m.Value) != null) WordsCard(null, m.Value, at); }

        static void WordsCard(RectTransform by, bool m, Vector2? keep = null)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = Trust.Worn(m);
            bool forget = _wordsForget;
            ClosePopup(); HideTip();
            if (p == null || item == null) return;
            Card card = OpenCard("Words", Lang.F("Слова · {0}", Plugin.RavenName(m)), 460f);
            _wordsFor = m; _wordsForget = forget;
            // Reads _wordsAt when it runs, so it reopens at the card's latest position, not the
            // one before placing.
            Action again = () => WordsCard(null, m, _wordsAt);
            // A change redraws the page, which brings this card back where it stood.
            Action<string> done = why => { Tell(why); Refresh(); };
            List<Words.Word> words = Words.Of(item);
            T(card.Paper, Lang.F("Слів {0} з {1} · іскринок {2}", words.Count, Words.Slots(item), Requests.Sparks(item)), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            for (int i = 0; i < words.Count; i++)
            {
                int k = i;
                // Clicking the row being edited sets -1 and closes it; any click also disarms a
                // pending forget.
                RectTransform row = FootLine(card.Paper, () => { _wordsEdit = _wordsEdit == k ? -1 : k; _wordsForget = false; again(); });
                Shrink(T(row, "«" + words[i].Text + "» · " + Words.MomentName(words[i].When), 15f, PInk, F.Body, TextAlignmentOptions.MidlineLeft), 11f);
                // Only the row being edited gets the moment buttons and the forget button below
                // it.
                if (_wordsEdit != i) continue;
                RectTransform pick = Rect("When", card.Paper);
                HBox(pick, 4f, TextAnchor.MiddleLeft);
                // One button per moment, from 0 to MomentCount - 1 cast to the enum; the current
                // moment is drawn as chosen.
                for (int w = 0; w < Words.MomentCount; w++)
                {
                    var when = (Words.Moment)w;
                    SmallButton(pick, Words.MomentName(when), words[i].When == when, () => done(Words.SetMoment(item, k, when)));
                }
                SmallButton(pick, forget ? Lang.T("Точно забути?") : Lang.T("Забути"), forget, () =>
                {
                    // The first click only arms and redraws with the confirm label; the second
                    // forgets the word and closes the edit row.
                    if (!_wordsForget) { _wordsForget = true; again(); return; }
                    _wordsForget = false; _wordsEdit = -1; done(Words.Forget(item, k));
                });
            }
            string heard = Words.Heard(item);
            // A non-empty Heard means a caught word waits to be kept or thrown away.
            if (heard.Length > 0)
            {
                T(card.Paper, Lang.F("Підхопив слово «{0}».", heard), 15f, PInk, F.Italic, TextAlignmentOptions.TopLeft);
                RectTransform keepRow = Rect("Heard", card.Paper);
                HBox(keepRow, 6f, TextAnchor.MiddleLeft);
                SmallButton(keepRow, Lang.T("Лишити"), true, () => done(Words.KeepHeard(item, true)));
                SmallButton(keepRow, Lang.T("Викинути"), false, () => done(Words.KeepHeard(item, false)));
            }
            if (Words.HasRoom(item))
            {
                RectTransform teach = Rect("Teach", card.Paper);
                HBox(teach, 6f, TextAnchor.MiddleLeft);
                // A number field reused for text: contentType is switched to Standard and its
                // change callback does nothing, since the text is read on click.
                _teachField = NumberField(teach, 260f, "", _ => { });
                _teachField.contentType = TMP_InputField.ContentType.Standard;
                // The click reads this local, so it takes the text of the field it was drawn with
                // even after _teachField is replaced.
                TMP_InputField field = _teachField;
                SmallButton(teach, Lang.T("Навчити"), true, () =>
                {
                    string typed = field.text;
                    Requests.Req r = Requests.Of(item);
                    // While a teach request waits, teaching goes through the request; otherwise
                    // the word is taught straight to the item.
                    string why = Requests.Waiting(r) && r.Type == "teach" ? Requests.Teach(p, m, typed) : Words.Teach(item, typed);
                    // Tried runs only for a successful teach outside the request path, with the
                    // cleaned text.
                    if (why == null && !(Requests.Waiting(r) && r.Type == "teach")) Words.Tried(p, m, Words.Clean(typed));
                    done(why);
                });
            }
            _wordsAt = PlaceCard(card, by, false, keep);
        }

        // ---- the wish seal beside his name: what he asks, and what his sparks can light.
        static void RequestSeal(Transform top, bool m, ItemDrop.ItemData item)
        {
            Requests.Req r = Requests.Of(item);
            bool wish = Requests.Waiting(r);
            // No seal when he asks nothing and has no sparks.
            if (!wish && Requests.Sparks(item) == 0) return;
            // The one-slot array lets the click lambda read the button that the same statement is
            // still creating.
            RectTransform[] at = { null };
            at[0] = SealButton(top, wish ? "!" : "ᛊ", m ? "munin" : "hugin", 30f, 15f, () => RequestCard(at[0], m, item), true, 1f);
            // wish is fixed when the seal is drawn; Goal, Progress and Sparks are read again on
            // each hover.
            SealTip(at[0], () => wish ? "<b>" + Requests.Goal(r) + "</b>\n" + Requests.Progress(r) : Lang.F("Іскринок: {0}", Requests.Sparks(item)));
        }

        static void RequestCard(RectTransform by, bool m, ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            ClosePopup(); HideTip();
            if (p == null) return;
            Requests.Req r = Requests.Of(item);
            bool wish = Requests.Waiting(r);
            int sparks = Requests.Sparks(item);
            Card card = OpenCard("Request", Lang.F("Прохання · {0}", Plugin.RavenName(m)), 440f);
            if (wish)
            {
                T(card.Paper, Requests.Goal(r), 19f, PInk, F.Head, TextAlignmentOptions.TopLeft);
                string progress = Requests.Progress(r);
                // The progress part and its separator appear only when Progress returns text.
                T(card.Paper, (progress.Length > 0 ? progress + " · " : "") + Lang.F("лишилось днів: {0} · нагорода: {1}", Requests.DaysLeft(r), r.Reward), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            }
            else T(card.Paper, Lang.T("Зараз він нічого не просить."), 15f, PSoft, F.Italic, TextAlignmentOptions.TopLeft);
            T(card.Paper, Lang.F("Іскринок: {0}. За {1} можна запалити руну.", sparks, Requests.SparksForRune), 15f, PInk, F.Body, TextAlignmentOptions.TopLeft);
            // The map button shows for requests with a place or of type "show".
            if (wish && (r.HasPlace || r.Type == "show")) AskButton(card.Foot, Lang.T("На мапі"), false, () => { ClosePopup(); Tell(Requests.ShowOnMap(p, m)); });
            if (wish && Requests.Gives(r)) AskButton(card.Foot, Lang.T("Дати"), true, () => { ClosePopup(); Act(() => Requests.GiveShiny(p, m)); });
            if (wish && r.Type == "teach") AskButton(card.Foot, Lang.T("Навчити"), true, () => WordsCard(by, m));
            // _lightFor is 1 for the true raven and 0 for the other; page 4 then reads it in
            // LightCell to make runes glow.
            if (sparks >= Requests.SparksForRune) AskButton(card.Foot, Lang.T("Запалити руну"), true, () => { ClosePopup(); _lightFor = m ? 1 : 0; Show(4); });
            AskButton(card.Foot, Lang.T("Закрити"), false, ClosePopup);
            PlaceCard(card, by);
        }

        // While a raven's sparks wait to light a rune, each rune that can take one glows and a
        // click lights it. True when the click went to the lighting.
        static bool LightCell(RectTransform cell, Player p, string rune)
        {
            // A negative _lightFor means no lighting is pending, and the cell is drawn as usual.
            if (_lightFor < 0 || !RuneStars.CanSparkOn(p, rune)) return false;
            bool m = _lightFor == 1;
            Image glow = Img(cell, "Light", BookArt.Glow, A(Gold, 0.6f));
            // First sibling so the glow sits behind the cell's own content.
            glow.transform.SetAsFirstSibling();
            Tip(cell.gameObject, () => Lang.F("Клік — запалити цю руну іскринками {0}.", Plugin.RavenNameGen(m)));
            // The pending choice is cleared before lighting, so one click lights at most one rune.
            Clickable(cell.gameObject, () => { _lightFor = -1; Act(() => Requests.Light(p, m, rune)); });
            return true;
        }

        // ---- the rail's other two medals: the ravens he has met, and the words he knows.
        static void KinMedal(RectTransform rail, bool m, ItemDrop.ItemData item)
        {
            Medal md = Medallion(rail, "Kin", "rail_kin");
            List<string> kin = CrossTalk.KinLines(Player.m_localPlayer, m);
            md.Num.text = "<b>" + kin.Count + "</b>";
            // The count shows all kin, but the tip lists only the first KinShown lines.
            Tip(md.Disc.gameObject, () => "<b>" + Lang.T("Знайомі ворони") + "</b>\n\n" + (kin.Count > 0 ? string.Join("\n", kin.Take(KinShown)) : Lang.T("Ще ні з ким не балакав.")));
        }

        static void WordsMedal(RectTransform rail, bool m, ItemDrop.ItemData item)
        {
            Medal md = Medallion(rail, "Words", "rail_words");
            md.Num.text = "<b>" + Words.Of(item).Count + "</b>";
            // The medal breathes while a caught word waits for a decision.
            if (Words.Heard(item).Length > 0) MedalBreath(md);
            // For a stranger to the raven the medal has no click but keeps its tip.
            if (!Trust.Stranger(item, Player.m_localPlayer)) MedalClick(md, () => WordsCard(md.Disc, m));
            Tip(md.Disc.gameObject, () => "<b>" + Lang.T("Слова") + "</b>\n\n" + string.Join("\n", Words.Of(item).Select(w => "«" + w.Text + "» · " + Words.MomentName(w.When))));
        }

        // ---- the grow page: training and the ritual.
        static void Training(Transform col, bool m, ItemDrop.ItemData item)
        {
            T(col, Lang.T("ВИШКІЛ"), TalkHang, Caption, F.Body, TextAlignmentOptions.TopLeft).characterSpacing = GiftGap;
            // need comes back 0 at the top level; the meter below turns that into a full bar.
            int lv = Strike.Level(item, out int have, out int need);
            Meter(col, Lang.F("Вишкіл {0}/{1}", lv, Strike.MaxLevel), () => Strike.Why(m, item),
                () => need > 0 ? have + " / " + need : Lang.T("найвищий"), () => need > 0 ? have / (float)need : 1f, "brush-gold", BarKey(m, Lang.T("Вишкіл")));
            TMP_Text line = T(col, Lang.F("Удар {0} · крит {1}% · дальність {2} м", RavenAbilities.R(Strike.Blow(m, item)),
                RavenAbilities.R(Strike.CritChance(m, item)), RavenAbilities.R(Strike.RangeOf(item))), 15f, InkSoft, F.Body, TextAlignmentOptions.TopLeft);
            Tip(line.gameObject, () => Strike.CritLine(m, item) + "\n\n" + Strike.RangeWhy(m, item));
        }

        // Where the next rite stands: null once trust is whole.
        static Rite RiteFor(Player p, ItemDrop.ItemData item)
        {
            // A missing player or item yields no step, and so a null rite.
            Trust.Step step = item != null && p != null ? Trust.NextStep(item) : null;
            if (step == null) return null;
            // Only the out value is used, to pick which raven's name and state are read.
            RavenItem.IsRaven(item, out bool m);
            // Waking marks a raven at trust level 0, which changes the block's caption and button.
            var r = new Rite { Step = step, Waking = Trust.Level(item) == 0, Bar = Trust.Full(item), Have = Trust.Have(p, step.Prefab), Stones = Trust.AtStones(p) };
            r.Heads = r.Have >= step.Count;
            // HungRaw is null when the trophy was never seen, and HungLive is false when the
            // answer is only the last one seen.
            r.HungRaw = Trust.TrophyHungKnown(p, step.Prefab, out r.HungLive);
            r.Hung = r.HungRaw == true;
            BossStone stone = Trust.StoneFor(p, step.Prefab);
            // Distance is set only when a stone for this trophy is found.
            if (stone != null) r.Distance = Vector3.Distance(stone.transform.position, p.transform.position);
            if (RavenSkills.OffShoulder(p, m, out string off)) r.Off = Lang.F("{0} зараз {1}.", Plugin.RavenName(m), off);
            else r.Off = Quirks.Sulk(p, m);
            // The four conditions match the four texts in what, index for index.
            bool[] met = { r.Bar, r.Heads, r.Stones, r.Hung };
            string[] what = { Lang.T("повна шкала довіри"), Lang.F("{0} ×{1}", step.Name, step.Count), Lang.T("Жертовні камені поруч"), Lang.F("{0} на камені боса", step.Name) };
            r.Count = met.Length;
            r.Met = met.Count(b => b);
            // All also needs no Off reason, so a raven off the shoulder or sulking blocks the rite
            // even with every condition met.
            r.All = r.Met == r.Count && r.Off == null;
            // Example: with only the bar and stones met, Missing joins the second and fourth texts
            // with a comma.
            r.Missing = string.Join(", ", what.Where((w, i) => !met[i]));
            return r;
        }

        static void RitualBlock(Transform col, Player p, bool m, ItemDrop.ItemData item, Rite r)
        {
            T(col, r.Waking ? Lang.T("ПРОБУДЖЕННЯ") : Lang.T("РИТУАЛ"), TalkHang, Caption, F.Body, TextAlignmentOptions.TopLeft).characterSpacing = GiftGap;
            // Points are floored and the need rounded, so 49.9 of 50 shows as 49 / 50.
            RiteLine(col, r.Bar, Lang.F("Шкала довіри: {0}", r.Bar ? Lang.T("повна") : Mathf.FloorToInt(Trust.Points(item)) + " / " + Mathf.RoundToInt(Trust.Need(item))));
            RiteLine(col, r.Heads, Lang.F("{0} ×{1} у сумці (є {2})", r.Step.Name, r.Step.Count, r.Have));
            // Three cases: at the stones, a known distance in metres, or no stone found.
            RiteLine(col, r.Stones, r.Stones ? Lang.T("Ти біля Жертовних каменів") : r.Distance >= 0f ? Lang.F("До Жертовних каменів ~{0} м", Mathf.RoundToInt(r.Distance)) : Lang.T("Дійди до Жертовних каменів"));
            RiteLine(col, r.Hung, r.HungRaw == null ? Lang.F("{0} на камені боса: ще не бачено", r.Step.Name)
                : Lang.F("{0} на камені боса: {1}{2}", r.Step.Name, r.Hung ? Lang.T("висить") : Lang.T("нема"), r.HungLive ? "" : Lang.T(" (як бачив востаннє)")));
            if (r.Off != null) T(col, r.Off, 15f, Bad, F.Italic, TextAlignmentOptions.TopLeft);
            RectTransform row = Rect("Rite", col);
            HBox(row, 8f, TextAnchor.MiddleLeft);
            // The last argument enables the button only when the rite is whole.
            CardButton(row, r.Waking ? Lang.T("Розбудити") : Lang.T("Провести ритуал"), true, () => Act(() => Trust.Ritual(p, m)), "ᛏ", r.All);
        }

        static void RiteLine(Transform col, bool ok, string text)
        {
            // A check in the good colour or a cross in the lost colour; unmet lines also use the
            // softer ink.
            T(col, (ok ? "<color=" + PGoodHex + ">✓</color> " : "<color=" + LostHex + ">✗</color> ") + text, 15f, ok ? Ink : InkSoft, F.Body, TextAlignmentOptions.TopLeft);
        }

        // ---- the settlement board's actions, under its pager.
        static void BoardActs(RectTransform right, Board b)
        {
            RectTransform paper = BoardPaper(right, 5, false);
            T(paper, Lang.T("ДІЇ"), BoardDown, BTitle, F.Head, TextAlignmentOptions.TopLeft).characterSpacing = ChipTitleH;
            // Dining 1 and 2 get their own words; any other value shows as not chosen.
            string dining = b.Dining == 1 ? Lang.T("є") : b.Dining == 2 ? Lang.T("стіл пропав") : Lang.T("не обрано");
            // The dot is 1 for a dining hall, 3 when its table is gone, and 0 when none is chosen.
            BoardAct(paper, Lang.F("Їдальня: {0}", dining), Lang.T("обрати"), b.Choose, b.Dining == 2 ? 3 : b.Dining == 1 ? 1 : 0);
            // The remove row appears whenever Dining is not 0.
            if (b.Dining != 0) BoardAct(paper, Lang.T("Прибрати їдальню"), Lang.T("прибрати"), b.Remove, -1);
            BoardAct(paper, Lang.T("Де стіл їдальні"), Lang.T("показати"), b.ShowTable, -1);
            BoardAct(paper, Lang.T("Межі поселення"), Lang.T("показати"), b.Edges, -1);
            BoardAct(paper, Lang.T("Назва поселення"), Lang.T("змінити"), b.Rename, -1);
        }

        static void BoardAct(Transform to, string text, string link, Action click, int dot)
        {
            // A row whose action is null is not drawn, so a board without an action simply loses
            // that row.
            if (click != null) BoardRowDraw(to, new BoardRow { Text = text, Link = link, Click = click, Dot = dot });
        }

        // ---- two small windows of their own: a play invitation, and a choice of raven.
        static RectTransform SmallWindow(out GameObject root, string name, string title, out RectTransform foot)
        {
            EnsureGameFont();
            // Sort order 30002 puts these windows above the champion bar's 30001.
            root = OverlayCanvas(name, 30002, true);
            RectTransform frame = Rect("Frame", root.transform);
            // Anchored and pivoted at the top centre, then moved 150 units down.
            frame.anchorMin = frame.anchorMax = frame.pivot = new Vector2(0.5f, 1f);
            frame.anchoredPosition = new Vector2(0f, -150f);
            CardPiece(frame.gameObject.AddComponent<Image>(), "card_frame", 32f, GiftGap, C("#2a1b10"));
            VBox(frame, 0f, TextAnchor.UpperCenter, 16, 16, 36, 0);
            // Height follows the content; the width is fixed to NwColH by the next line.
            frame.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            frame.sizeDelta = new Vector2(NwColH, 0f);
            RectTransform paper = Rect("Paper", frame);
            CardPiece(paper.gameObject.AddComponent<Image>(), "card_paper", 24f, AlertCorner, Paper);
            VBox(paper, AlertCorner, TextAnchor.UpperCenter, 24, 24, 20, 18);
            foot = Rect("Foot", frame);
            HBox(foot, GiftGap, TextAnchor.MiddleRight, 6, 0, 12, 14);
            Plaque(frame, title, ChipH, false);
            return paper;
        }

        internal static void ShowInvite(string who, bool munin, float seconds)
        {
            // Hiding first keeps at most one invite window.
            HideInvite();
            RectTransform paper = SmallWindow(out _inviteRoot, "RavenWatch_Invite", Lang.T("Запрошення"), out RectTransform foot);
            _inviteRoot.AddComponent<InviteKeys>();
            T(paper, Lang.F("{0} кличе: {1} хоче погратися з твоїм вороном.", who, Plugin.RavenName(munin)), 18f, PInk, F.Body, TextAlignmentOptions.Center);
            // _inviteTime is kept so the countdown can be rewritten; ceiling means 2.1 s shows as
            // 3.
            _inviteTime = T(paper, Lang.F("ще {0} с · Esc — відхилити", Mathf.CeilToInt(seconds)), 15f, PSoft, F.Italic, TextAlignmentOptions.Center);
            foreach (bool mine in new[] { false, true })
            {
                bool m = mine;
                // Only ravens currently worn get an accept button.
                if (Trust.Worn(m) != null) CardButton(foot, Plugin.RavenName(m), true, () => Tell(JointPlay.Accept(m)), "ᛏ", true);
            }
            CardButton(foot, Lang.T("Ні"), false, () => JointPlay.Decline("no"), "ᚱ", true);
        }

        internal static void HideInvite()
        {
            if (_inviteRoot != null) UnityEngine.Object.Destroy(_inviteRoot);
            _inviteRoot = null; _inviteTime = null;
        }

        internal static void ShowRavenPick(RavenPick pick)
        {
            // Hiding first keeps at most one pick window.
            HidePick();
            RectTransform paper = SmallWindow(out _pickRoot, "RavenWatch_Pick", pick.Title, out RectTransform foot);
            _pickRoot.AddComponent<PickKeys>();
            T(paper, pick.Say, 18f, PInk, F.Italic, TextAlignmentOptions.Center);
            T(paper, pick.Sub, 15f, PSoft, F.Body, TextAlignmentOptions.Center);
            foreach (bool munin in new[] { false, true })
            {
                bool m = munin;
                // A null WhyNot means this raven can be picked; otherwise the reason replaces the
                // note in the bad colour.
                string no = pick.WhyNot(m);
                T(paper, "<b>" + Plugin.RavenName(m) + "</b> · " + (no ?? pick.Note(m)), 15f, no == null ? PInk : Bad, F.Body, TextAlignmentOptions.Center);
                // The button is enabled only when there is no reason against; the window is hidden
                // before the action runs.
                CardButton(foot, Plugin.RavenName(m), no == null, () => { HidePick(); Tell(pick.Act(m)); }, "ᛏ", no == null);
            }
            CardButton(foot, Lang.T("Скасувати"), false, HidePick, "ᚱ", true);
        }

        internal static void HidePick()
        {
            if (_pickRoot != null) UnityEngine.Object.Destroy(_pickRoot);
            _pickRoot = null;
        }

        // ---- the champion's bar: the nearest champion's name, words and health, at the top.
        static void ChampionBarTick()
        {
            Player p = Player.m_localPlayer;
            // Searches only when any champion exists, and only within ChampionBarReach.
            Character c = p != null && Champions.Any ? Champions.Nearest(p.transform.position, ChampionBarReach) : null;
            if (c == null || c.IsDead())
            {
                if (_cbRoot != null) UnityEngine.Object.Destroy(_cbRoot);
                // Resetting the caches to -1 makes the next bar repaint its numbers at once.
                _cbRoot = null; _cbFor = null; _cbHpWas = _cbMaxWas = -1;
                return;
            }
            // The bar is rebuilt from scratch when none exists or the nearest champion changed.
            if (_cbRoot == null || _cbFor != c)
            {
                if (_cbRoot != null) UnityEngine.Object.Destroy(_cbRoot);
                EnsureGameFont();
                _cbFor = c; _cbHpWas = _cbMaxWas = -1;
                Champions.Mods mods = Champions.Of(c);
                _cbRoot = OverlayCanvas("RavenWatch_ChampionBar", 30001, false);
                RectTransform box = Rect("Bar", _cbRoot.transform);
                box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 1f);
                box.anchoredPosition = new Vector2(0f, -40f);
                box.sizeDelta = new Vector2(520f, 70f);
                VBox(box, 2f, TextAnchor.UpperCenter);
                // Without modifiers the name falls back to the character's hover name and the line
                // under it stays empty.
                _cbName = T(box, mods != null ? Champions.Name(mods) + " " + Champions.Stars(mods) : c.GetHoverName(), 20f, PlaqueInk, F.Head, TextAlignmentOptions.Center);
                _cbSub = T(box, mods != null ? Champions.Words(mods) : "", 13f, FootSoft, F.Italic, TextAlignmentOptions.Center);
                RectTransform back = Img(box, "Back", null, new Color(0f, 0f, 0f, 0.6f)).rectTransform;
                Fixed(back.gameObject, 500f, 12f);
                _cbFill = Img(back, "Fill", null, C(LostHex)).rectTransform;
                _cbHp = T(back, "", 11f, Color.white, F.Body, TextAlignmentOptions.Center);
            }
            int hp = Mathf.CeilToInt(c.GetHealth()), max = Mathf.CeilToInt(c.GetMaxHealth());
            // Unchanged values skip the text and fill update.
            if (hp == _cbHpWas && max == _cbMaxWas) return;
            _cbHpWas = hp; _cbMaxWas = max;
            // Example: 37 of 150 gives a fill 0.247 wide; a max of 0 gives an empty bar instead of
            // a division by zero.
            _cbFill.anchorMax = new Vector2(max > 0 ? Mathf.Clamp01(hp / (float)max) : 0f, 1f);
            _cbHp.text = hp + " / " + max;
        }
    }

    // The round arrow under a scrolling column shows only while more of the list lies below.
    internal sealed class BookScrollArrow : MonoBehaviour
    {
        internal ScrollRect Scroll;
        internal GameObject Arrow;

        void LateUpdate()
        {
            if (Scroll == null || Arrow == null || Scroll.content == null || Scroll.viewport == null) return;
            // Shown while content height minus scrolled offset exceeds the viewport by over 1 px:
            // content 900, offset 300, viewport 560 gives 600 > 561, shown; offset 340 gives 560,
            // hidden.
            bool more = Scroll.enabled && Scroll.content.rect.height - Scroll.content.anchoredPosition.y > Scroll.viewport.rect.height + 1f;
            // SetActive is called only on a change, not every frame.
            if (Arrow.activeSelf != more) Arrow.SetActive(more);
        }
    }
}
