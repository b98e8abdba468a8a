using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The talk's remaining parts: the binds and ways it reads, the answers that promise or that
    /// may be said while he insists, the acts an answer runs, the shut door and the «sorry», the
    /// questions he asks you (and what you told him), his word about his folk, and what you give
    /// into his hand, put on him or feed him.
    /// </summary>
    internal static partial class NpcTalk
    {
        static readonly int KYouAre = "RavenWatch_npcYouAre".GetStableHashCode();

        // A bind of his to you: 1 tied, -1 cut, 0 none.
        static int Bond(Player p, string kind) => With != null && p != null ? NpcThreads.State(With, p.GetPlayerID(), kind) : 0;

        static float Way(NpcActor a, string key) => NpcNature.TalkBy(a, key);

        static bool Promises(Answer a) => a.Acts.Exists(x => x == "promise" || x.StartsWith("promise ", StringComparison.Ordinal));

        // What stays open while he wants his own worry heard first: leaving, his duties, worries.
        static bool Essential(Answer a) => a.To == "end" || Duties.Contains(a.To) || a.To.StartsWith(Worry, StringComparison.Ordinal)
            || a.Acts.Exists(x => x.StartsWith("giverequest", StringComparison.Ordinal));

        /// <summary>One act of an answer: a talk deed, a lever or act on him, else a story action.</summary>
        static void Do(string act, Player p)
        {
            string[] w = act.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || With == null) return;
            if (p != null && OwnAct(With, p, w, act)) return;
            if (Deeds.TryGetValue(w[0], out Action<NpcActor, Player, string[]> deed)) deed(With, p, w);
            else if (Array.IndexOf(NpcLevers.Deeds, w[0]) >= 0) With.Act("lever " + act);
            else if (NpcActor.Acts.ContainsKey(w[0])) With.Act(act);
            else if (StoryActions.Check(act) == null) StoryActions.Do(p, null, act);
            else Npcs.Log(With.Id + ": talk act «" + act + "» is known nowhere");
        }

        /// <summary>The talk's own acts that need you in them: hired by you, a memory of you, after
        /// you, food, mead or a keepsake from your bag.</summary>
        static bool OwnAct(NpcActor a, Player p, string[] w, string act)
        {
            string me = p.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            switch (w[0])
            {
                case "hire": a.Act("hire " + me); return true;
                case "remember":
                case "forget":
                    if (w.Length > 1) a.Act(w[0] + " " + w[1] + " " + me + (w.Length > 2 ? " " + string.Join(" ", w, 2, w.Length - 2) : ""));
                    return true;
                case "follow": a.Order("follow " + NpcKit.Ref(p.GetZDOID()) + " 3"); return true;
                case "walkwith": a.Act("walkwith " + NpcKit.Ref(p.GetZDOID()) + " " + WalkWithFor.ToString(CultureInfo.InvariantCulture)); return true;
                case "travel": a.Order(act); return true;
                case "givefood":
                    ItemDrop.ItemData food = NpcMeals.Plainest(p.GetInventory());
                    if (food != null) Feed(a, p, food);
                    return true;
                case "givemead":
                case "healmead":
                    ItemDrop.ItemData mead = NpcVitals.Mead(p);
                    if (mead != null) a.Pay(p, mead, NpcVitals.IsDown(a) ? "revive " + me : "dosed");
                    return true;
                case "givebackitem":
                    ItemDrop.ItemData lost = NpcRescueSite.LostThing(p, a);
                    if (lost != null) p.GetInventory().RemoveItem(lost);
                    return true;
            }
            return false;
        }

        // ---- the door ----

        /// <summary>At a fresh talk: why he will not talk to you now, or null. A tied «life» never shuts.</summary>
        static string Shut(NpcActor a, Player p, float toYou)
        {
            if (a == null || p == null || toYou < 0f || _doorOpened || Bond(p, "life") > 0) return null;
            Row r = FindRow(p, "o", a, "");
            if (r != null && !Elsewhere(r) && NowSec - r.At < WalkedFor * GameHour) _doorWhy = "walked";
            else if (NpcPatience.Angry(a)) _doorWhy = "angry";
            // A quiet man, or one whose «life» to you is cut, shuts at more patience.
            else if (toYou < NpcPatience.Out * Way(a, "door") * (Bond(p, "life") < 0 ? NpcThreads.CutDoor : 1f)) _doorWhy = "cold";
            else return null;
            return NpcPhrases.Compose(a, "door_" + _doorWhy, p) ?? a.Form(Lang.T("Не зараз. Іди собі."));
        }

        static void ShowDoor(Player p, string seal, RavenBook.TalkRel rel)
        {
            if (!_doorNoted) { _doorNoted = true; RavenBook.TalkNote(DoorNote(_doorWhy, p), false); }
            var ans = new List<Answer>();
            var rows = new List<RavenBook.TalkRow>();
            if (!_sorryTried)
            {
                var sorry = new Answer { Text = Lang.T("Вибач мені."), To = "start" };
                sorry.Acts.Add("doorsorry");
                ans.Add(sorry);
                rows.Add(new RavenBook.TalkRow { Text = sorry.Text, Tip = Lang.T("Може, й відчинить. А може, й ні.") });
            }
            ans.Add(new Answer { To = "end" });
            rows.Add(new RavenBook.TalkRow { Text = Bye(With, p) });
            RavenBook.ShowTalk(With.Name, NpcBody.Spoken(With, seal), rows, i => Pick(ans, rows, i, DoorPlace), Close, rel, null);
        }

        // «Sorry» at the shut door: once a talk; by chance he opens and warms, else it costs patience.
        static void DoorSorry(NpcActor a, Player p, string[] w)
        {
            if (a == null || p == null || _sorryTried) return;
            _sorryTried = true;
            if (UnityEngine.Random.value < SorryChance / (Bond(p, "life") < 0 ? NpcThreads.CutDoor : 1f))
            {
                _doorOpened = true;
                _doorWhy = null;
                NpcAttitude.Tell(a, p.GetPlayerID(), SorryWarm, 100f);
                Warmer(a);
                _prefix = NpcPhrases.Compose(a, "door_sorry_yes", p) ?? a.Form(Lang.T("Гаразд. Кажи вже."));
            }
            else
            {
                NpcPatience.Spend(a, p, SorryCost);
                RavenBook.TalkNote(a.Form(Lang.F("{0}: «вибач» не допомогло", a.Name)), false);
            }
        }

        static string DoorNote(string why, Player p)
        {
            string s = why == "walked" ? Lang.F("{0}: розмову урвано — якийсь час не говоритиме з тобою", With.Name)
                : why == "angry" ? Lang.F("{0}: надто злий|зла, щоб говорити", With.Name)
                : Lang.F("{0}: не хоче з тобою говорити — до тебе замало терпіння", With.Name);
            return With.Form(Grammar.Fix(s, p));
        }

        // ---- his questions, and what you told him ----

        static void WireAsk()
        {
            Deeds["youare"] = (a, p, w) => { if (w.Length > 2) SetYouAre(a, p, w[1], w[2]); };
            Deeds["giverequest"] = (a, p, w) => NpcRequests.Give(a, p);
        }

        /// <summary>
        /// A remark source: he asks what you are like (a topic not yet answered, when it fits or
        /// now and then for the idle ones), or brings up what you told him when it fits again.
        /// </summary>
        internal static void AskThemes(NpcActor a, Player p, List<KeyValuePair<string, float>> t)
        {
            if (a == null || p == null || NpcAttitude.Of(a, p.GetPlayerID()) < AskNotBelow) return;
            foreach (AskTopic k in Topics)
            {
                string v = YouAre(a, p, k.Id);
                bool idle = k.Idle && UnityEngine.Random.value < SaidIdleChance;
                if (v == null) { if (k.Fits(p, null) || idle) t.Add(new KeyValuePair<string, float>("ask_you_" + k.Id, AskWeight)); }
                else if (v != "none" && (k.Fits(p, v) || idle))
                    t.Add(new KeyValuePair<string, float>("said_" + k.Id, k.Fits(p, v) ? SaidFits : SaidIdle));
            }
        }

        // Kept in his locker as "player:topic=answer;…".
        static string YouAre(NpcActor a, Player p, string topic)
        {
            string key = p.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":" + topic + "=";
            foreach (string s in (NpcLocker.Get(a, KYouAre) ?? "").Split(';'))
                if (s.StartsWith(key, StringComparison.Ordinal)) return s.Substring(key.Length);
            return null;
        }

        static void SetYouAre(NpcActor a, Player p, string topic, string v)
        {
            string key = p.GetPlayerID().ToString(CultureInfo.InvariantCulture) + ":" + topic + "=";
            var l = new List<string>((NpcLocker.Get(a, KYouAre) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            l.RemoveAll(s => s.StartsWith(key, StringComparison.Ordinal));
            l.Add(key + v);
            NpcLocker.Set(a, KYouAre, string.Join(";", l.ToArray()));
        }

        // ---- his word about his folk ----

        static void WireAbout()
        {
            Places[AboutPlace] = ShowAbout;
            Deeds["passon"] = PassOn;
            Words["{carried}"] = (a, p) => Carried(p, a) is Row r ? r.Words : "";
            Words["{passon}"] = (a, p) => PassonSaid;
            StoryCond.Register("hasfolk", new StoryCond.Kind
            {
                Usage = "hasfolk   (у його оселі є ще хтось, про кого його можна спитати)",
                Test = (p, w) => Him != null && Him.Zdo != null && NpcHeart.Residents(NpcKit.GetRef(Him.Zdo, NpcResident.KHeart)).Exists(o => o != null && o != Him)
            });
            StoryCond.Register("carried", new StoryCond.Kind
            {
                Usage = "carried   (ти несеш йому чиєсь слово про нього)",
                Test = (p, w) => Carried(p, Him) != null
            });
        }

        /// <summary>A warm or sharp word said of someone goes with you (you may pass it on); said
        /// within earshot, it is heard at once.</summary>
        static void CarryWord(Player p, NpcActor a, NpcActor o, float feel)
        {
            int sign = feel >= 25f ? 1 : feel <= -15f ? -1 : 0;
            if (sign == 0) return;
            Row c = PutRow(p, "c", o, SeedOf(a).ToString(CultureInfo.InvariantCulture));
            c.Count = sign;
            c.At = NowSec;
            c.Words = Clean(a.Name, 40);
            if (Utils.DistanceXZ(a.transform.position, o.transform.position) > OverheardNear) return;
            NpcAttitude.TellPerson(o, a, sign * PraiseWarm);
            RavenBook.TalkNote(o.Form(Lang.F("{0} це почув|почула", o.Name)), sign > 0);
        }

        /// <summary>The newest word about him that you carry, not older than CarryDays.</summary>
        static Row Carried(Player p, NpcActor b)
        {
            if (p == null || b == null) return null;
            uint seed = SeedOf(b);
            Row best = null;
            foreach (Row r in Rows(p))
                if (r.Kind == "c" && r.Seed == seed && r.Count != 0 && !Elsewhere(r) && NowSec - r.At < CarryDays * 24f * GameHour
                    && (best == null || r.At > best.At)) best = r;
            return best;
        }

        /// <summary>You pass the word on: he warms to the one who praised him, or cools.</summary>
        static void PassOn(NpcActor a, Player p, string[] w)
        {
            PassonSaid = "…";
            Row r = Carried(p, a);
            if (r == null) return;
            foreach (NpcActor o in NpcActor.Live)
                if (o != null && SeedOf(o).ToString(CultureInfo.InvariantCulture) == r.Key) NpcAttitude.TellPerson(a, o, r.Count * PraiseWarm);
            PassonSaid = NpcPhrases.Compose(a, r.Count > 0 ? "passon_good" : "passon_bad", p, new Dictionary<string, string> { { "other", r.Words } })
                ?? a.Form(Lang.F(r.Count > 0 ? "{0} так сказав|сказала? Приємно чути." : "{0}? Ну, я це запам'ятаю.", r.Words));
            Rows(p).Remove(r);
            SaveRows(p);
        }

        static void ShowAbout(Player p)
        {
            NpcActor a = With;
            ZDOID heart = a.Zdo != null ? NpcKit.GetRef(a.Zdo, NpcResident.KHeart) : ZDOID.None;
            var rows = new List<KeyValuePair<string, Action>>();
            if (!heart.IsNone())
                foreach (NpcActor o in NpcHeart.Residents(heart))
                {
                    if (o == null || o == a || rows.Count >= AboutMost) continue;
                    NpcActor x = o;
                    rows.Add(new KeyValuePair<string, Action>(Lang.F("А {0}?", o.Name), delegate { About(p, x); }));
                }
            rows.Add(new KeyValuePair<string, Action>(Lang.T("Годі про інших."), delegate { Show("start", p); }));
            Rows(p, rows.Count > 1 ? NpcPhrases.Compose(a, "about_who", p) ?? a.Form(Lang.T("Про кого хочеш знати?"))
                : a.Form(Lang.T("Тут, окрім мене, нікого й нема.")), rows);
        }

        // What he thinks of one of his folk; asked again too soon, he says he already told.
        static void About(Player p, NpcActor o)
        {
            NpcActor a = With;
            if (a == null || o == null) { Close(); return; }
            Row r = FindRow(p, "a", a, o.Key);
            string line;
            if (r != null && !Elsewhere(r) && NowSec - r.At < AboutAgain * GameHour * 24f)
                line = NpcPhrases.Compose(a, "about_again", p) ?? a.Form(Lang.T("Я ж уже казав|казала."));
            else
            {
                float feel = NpcAttitude.OfPerson(a, o);
                string theme = feel >= 25f ? "about_good" : feel <= -15f ? "about_bad" : "about_plain";
                line = NpcPhrases.Compose(a, theme, p, new Dictionary<string, string> { { "other", o.Name } })
                    ?? (feel >= 25f ? Lang.F("{0}? Добра душа.", o.Name) : feel <= -15f ? Lang.F("{0}? Краще й не питай.", o.Name) : Lang.F("{0}? Живе собі.", o.Name));
                r = PutRow(p, "a", a, o.Key);
                r.At = NowSec;
                CarryWord(p, a, o, feel);
                SaveRows(p);
            }
            Rows(p, line, new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>(Lang.T("А ще про когось?"), delegate { ShowAbout(p); }),
                new KeyValuePair<string, Action>(Welcome(a, p), delegate { Show("start", p); }),
            });
        }

        // ---- the hand, the dress, the food ----

        /// <summary>What he holds: a weapon or shield from your bag into his hand, or his back to you.</summary>
        static void ShowHand(Player p)
        {
            NpcActor a = With;
            NpcGear g = a.Gear;
            if (!Claim(a, g)) { Show("start", p); return; }
            var rows = new List<KeyValuePair<string, Action>>();
            ItemDrop.ItemData held = InCells(g, it => it.IsWeapon() || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
            if (held != null)
                rows.Add(new KeyValuePair<string, Action>(Lang.F("Віддай-но {0}.", ItemWord(held)), delegate
                {
                    if (Claim(a, g) && g.Cells.ContainsItem(held)) { ToBag(p, g, held); Geared(a, g); }
                    ShowHand(p);
                }));
            foreach (ItemDrop.ItemData it in InBag(p, x => x.IsWeapon() || x.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield))
            {
                ItemDrop.ItemData x = it;
                rows.Add(new KeyValuePair<string, Action>(Lang.F("Тримай: {0}.", ItemWord(it)), delegate
                {
                    if (Claim(a, g) && ToCells(p, g, x, false)) Geared(a, g);
                    ShowHand(p);
                }));
            }
            rows.Add(new KeyValuePair<string, Action>(Lang.T("Годі."), delegate { Show("start", p); }));
            Rows(p, NpcPhrases.Compose(a, "hand_ask", p) ?? a.Form(Lang.T("Що даси мені в руку?")), rows);
        }

        /// <summary>One place of his dress: put on him a thing of that kind from your bag, or give him back his own.</summary>
        static void ShowDressSlot(Player p, ItemDrop.ItemData.ItemType type, string label)
        {
            NpcActor a = With;
            NpcGear g = a.Gear;
            if (!Claim(a, g)) { ShowDress(p, null); return; }
            var rows = new List<KeyValuePair<string, Action>>();
            ItemDrop.ItemData on = g.LookIn(type);
            if (on != null)
                rows.Add(new KeyValuePair<string, Action>(Lang.F("Зніми {0} — вдягни своє.", ItemWord(on)), delegate
                {
                    if (Claim(a, g) && g.Cells.ContainsItem(on)) { ToBag(p, g, on); Geared(a, g); }
                    ShowDress(p, null);
                }));
            foreach (ItemDrop.ItemData it in InBag(p, x => x.m_shared.m_itemType == type))
            {
                ItemDrop.ItemData x = it;
                rows.Add(new KeyValuePair<string, Action>(Lang.F("Вдягни: {0}.", ItemWord(it)), delegate
                {
                    if (Claim(a, g))
                    {
                        ItemDrop.ItemData old = g.LookIn(type);
                        if (old != null) ToBag(p, g, old);
                        if (ToCells(p, g, x, true)) Geared(a, g);
                    }
                    ShowDress(p, null);
                }));
            }
            rows.Add(new KeyValuePair<string, Action>(Lang.T("Ні, лиши як є."), delegate { ShowDress(p, null); }));
            Rows(p, label + ": " + (on != null ? ItemWord(on) : Lang.T("своє")), rows);
        }

        static void Geared(NpcActor a, NpcGear g)
        {
            g.Keep();
            a.Redress();
        }

        /// <summary>He eats one of it, as much as it fills.</summary>
        static void Feed(NpcActor a, Player p, ItemDrop.ItemData it)
        {
            string word = ItemWord(it).ToLowerInvariant();
            float fill = NpcMeals.Fill(it);
            p.GetInventory().RemoveItem(it, 1);
            a.Act("eat " + fill.ToString("0", CultureInfo.InvariantCulture) + " " + word);
        }
    }
}
