/*
 * Keeps a table of story action words, each mapped to a Kind that gives the number of words it
 * needs, a check for a script line and a delegate that runs it. Check and CheckGoto validate lines
 * ahead of time. Do splits a line into words, looks up the kind (going into a verb table for npc)
 * and calls its delegate with the player, the quest (null in a scene), the words and the raw text
 * after the first word. The static constructor fills the table, and Register can add or replace
 * entries. The player an NPC follows is kept in world text under a key per NPC, which the npc
 * verbs, PersonWord and LeadWatch all read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // Сюжетні записи — одна спільна книжка дій для квестів і сцен.
    internal static class StoryActions
    {
        // ближче за цю відстань НПС іде за тим, хто його покликав; далі — сповіщає
        // «піде, коли будеш ближче»
        private const float LeadNear = 50f;

        /// <summary>
        /// Describes one action word; for a verb action the outer Kind carries only Min, VerbAt,
        /// Usage and Verbs, and the chosen verb's own Kind supplies Check and Do.
        /// </summary>
        internal sealed class Kind
        {
            // у перевірці друкарки (Check): хоч скільки слів треба після слова
            public int Min;

            // у довідці (Check)
            public string Usage;

            // лише для квестів: у сцені нема сенсу (Check)
            public bool QuestOnly;

            // Dry: як виглядає крок у сухому огляді дерева
            public string Dry;

            // друкарка: null — порожньо; інакше чому не так
            public Func<string[], string> Check;

            // дієслівні дії (npc …): дієслово на місці VerbAt і його власний Kind
            public Dictionary<string, Kind> Verbs;

            /// <summary>
            /// Index of the verb in the word array; for npc it is 2, so in «npc bob stay» the verb
            /// is «stay», and the verb's Min counts the words after it.
            /// </summary>
            public int VerbAt;

            // слова кроку й решта рядка (далі текст дається як є)
            public Func<Player, StoryQuests.QuestDef, string[], string, string> Do;
        }

        /// <summary>
        /// Keyed by the lowercase first word; Check and Do lowercase that word before the lookup,
        /// while verb keys are matched exactly as written.
        /// </summary>
        private static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>();

        /// <summary>
        /// Builds a Do delegate for an npc verb that acts only when the named NPC is nearby, is not
        /// held by another player's scene and is not led by another player within LeadNear;
        /// otherwise it posts a note. The delegate always returns null, so it never switches a
        /// quest stage.
        /// </summary>
        private static Func<Player, StoryQuests.QuestDef, string[], string, string> PersonWord(Action<Player, NpcActor> say)
        {
            return (p, q, w, rest) =>
            {
                NpcActor a = StoryScenes.Actor(w[1], p.transform.position);
                if (a == null)
                {
                    StoryQuests.Note("npc: нема «" + w[1] + "» поруч");
                    return null;
                }
                if (StoryScenes.HeldByOther(a))
                {
                    StoryQuests.Note("npc: «" + w[1] + "» зараз у сцені іншого гравця — не чіпаю");
                    return null;
                }
                // Leader gives null when nobody leads, when the leader is absent or dead, or when
                // the leader is LeadNear or farther away, so a distant leader does not block this
                // player.
                Player led = Leader(a);
                if (led != null && led != p)
                {
                    // її покликав інший — не мовчки забираю, бо той інший ще десь рядом і не знає
                    StoryQuests.Note("npc: «" + w[1] + "» уже йде за " + led.GetPlayerName() + " — не перебиваю");
                    return null;
                }
                say(p, a);
                return null;
            };
        }

        // ID гравця, за яким іде НПС (0 — ніхто)
        private static string LeadKey(string who) { return "lead_" + who; }
        /// <summary>
        /// Missing, empty or non-numeric text reads as 0, which means no leader.
        /// </summary>
        private static long LeadOf(string who)
        {
            long id;
            return long.TryParse(StoryWorld.Text(LeadKey(who)), out id) ? id : 0L;
        }
        private static void Lead(string who, long player)
        {
            // Clearing writes an empty string rather than «0», and LeadOf reads that back as 0.
            StoryWorld.SetText(LeadKey(who), player != 0 ? player.ToString(CultureInfo.InvariantCulture) : "");
        }
        // скасовує свого провідника, але не чужого, поки той поруч
        private static void LeadMineOff(Player p, string who)
        {
            long led = LeadOf(who);
            // Keeps another player's lead while PlayerHere still finds that player alive; unlike
            // Leader, distance is not checked here.
            if (led == 0 || (led != p.GetPlayerID() && LeaderHere(led))) return;
            Lead(who, 0);
        }
        internal static void LeadWatch(NpcActor a)
        {
            // Skips an NPC that has no mind, already has a Scene-layer order or is down, so a
            // running scene or a follow already issued on that layer is not overwritten.
            if (a.Mind == null || a.Mind.Of(NpcMind.Layer.Scene) != null || NpcVitals.IsDown(a)) return;
            Player led = Leader(a);
            if (led != null)
                a.Order("follow " + NpcKit.Ref(led.GetZDOID()) + " 3", NpcMind.Layer.Scene);
        }
        internal static long LeadNow(NpcActor a) { return a != null ? LeadOf(a.Id) : 0L; }
        internal static void LeadOff(NpcActor a, long led)
        {
            long now = LeadOf(a.Id);
            // Clears the lead only if it still names the given player, so a caller holding an old
            // id cannot wipe out a lead that another player has taken since.
            if (now != 0 && now == led) Lead(a.Id, 0L);
        }
        /// <summary>
        /// Returns the first live player with that ID; a dead player counts as absent.
        /// </summary>
        private static Player PlayerHere(long id)
        {
            foreach (Player q in Player.GetAllPlayers())
                if (q != null && q.GetPlayerID() == id && !q.IsDead()) return q;
            return null;
        }
        private static bool LeaderHere(long id) { return PlayerHere(id) != null; }
        // лише той, за ким іде НПС, і лише коли він поруч
        private static Player Leader(NpcActor a)
        {
            long id = LeadOf(a.Id);
            Player q = id != 0 ? PlayerHere(id) : null;
            // The distance test is strict: a leader 49 m away counts and one 50 m away does not.
            return q != null && Vector3.Distance(q.transform.position, a.transform.position) < LeadNear ? q : null;
        }

        /// <summary>
        /// Uses the indexer, so it replaces an existing word, while the static constructor's Add
        /// would throw on a duplicate.
        /// </summary>
        internal static void Register(string word, Kind k) { Kinds[word] = k; }

        // у торбу гравцеві; нема місця — до його ніг
        private static void Give(Player p, string prefab, int n)
        {
            GameObject prefabGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop id = prefabGo != null ? prefabGo.GetComponent<ItemDrop>() : null;
            if (id == null)
            {
                Story.Log("give: no item " + prefab);
                return;
            }
            var item = id.m_itemData.Clone();
            item.m_dropPrefab = prefabGo;
            // Holds the stack to the range 1 to the max stack size, taking that size as at least
            // 1; asking for 0 gives 1, and asking for 500 of an item that stacks to 50 gives 50.
            item.m_stack = Mathf.Clamp(n, 1, Mathf.Max(1, item.m_shared.m_maxStackSize));
            if (p.GetInventory().AddItem(item))
            {
                p.ShowPickupMessage(item, item.m_stack);
                return;
            }
            // When the inventory refuses the item, it lands one unit in front of the player and
            // one unit up.
            ItemDrop.DropItem(item, item.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// Splits on spaces and tabs and drops empty pieces, so runs of whitespace never make empty
        /// words.
        /// </summary>
        private static string[] Words(string a) { return a.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries); }

        // чому дія не проходить перевірку; null — проходить
        internal static string Check(string a) { return Check(a, false); }

        /// <summary>
        /// Checks in this order: known word, allowed in a scene, enough words, then for verb
        /// actions a known verb and the verb's own word count, and last the kind's own Check.
        /// </summary>
        internal static string Check(string a, bool inScene)
        {
            string[] w = Words(a);
            if (w.Length == 0) return null;   // порожньо — сценарій просто повз
            Kind k;
            if (!Kinds.TryGetValue(w[0].ToLowerInvariant(), out k))
                return "невідома дія «" + w[0] + "» (є: " + string.Join(", ", new List<string>(Kinds.Keys).ToArray()) + ")";
            if (inScene && k.QuestOnly) return w[0] + " — лише в квесті, не в сцені";
            // Min counts the words after the first; «var x» has one such word and fails var's Min
            // of 2.
            if (w.Length - 1 < k.Min)
                return "дія «" + a + "»: мало слів (" + k.Usage + ")";
            if (k.Verbs != null)
            {
                Kind v;
                // npc has a Min of 2, so by this point w holds at least three words and w[VerbAt]
                // exists.
                if (!k.Verbs.TryGetValue(w[k.VerbAt], out v))
                    return w[0] + ": невідоме «" + w[k.VerbAt] + "» (" + k.Usage + ")";
                // Counts the words after the verb: «npc bob prop fetch» gives 4 - 1 - 2 = 1, which
                // meets prop's Min of 1; follow, stay and free have a Min of 0.
                if (w.Length - 1 - k.VerbAt < v.Min)
                    return "дія «" + a + "»: мало слів (" + (v.Usage ?? k.Usage) + ")";
                return v.Check != null ? v.Check(w) : null;
            }
            return k.Check != null ? k.Check(w) : null;
        }

        /// <summary>
        /// Records an error when a goto line names a stage the quest lacks; «goto end» passes
        /// without a stage lookup.
        /// </summary>
        internal static void CheckGoto(StoryQuests.QuestDef q, string a, string at, List<string> errors)
        {
            string[] w = Words(a);
            if (w.Length >= 2 && w[0] == "goto" && w[1] != "end" && q.Stage(w[1]) == null)
                errors.Add(at + "goto — нема етапу «" + w[1] + "»");
        }

        /// <summary>
        /// Runs one line without calling Check first. Unknown words, quest-only words when q is
        /// null, a missing or unknown verb, or a kind with no Do all return null. Otherwise it
        /// returns what the kind's Do returns: goto gives the stage name, end gives an empty string
        /// and the rest give null.
        /// </summary>
        internal static string Do(Player p, StoryQuests.QuestDef q, string a)
        {
            string[] w = Words(a);
            Kind k;
            if (w.Length == 0 || !Kinds.TryGetValue(w[0].ToLowerInvariant(), out k)) return null;
            if (k.QuestOnly && q == null) return null;
            Kind v;
            if (k.Verbs != null)
            {
                if (w.Length <= k.VerbAt || !k.Verbs.TryGetValue(w[k.VerbAt], out v)) return null;
                k = v;
            }
            if (k.Do == null) return null;
            // все після першого слова, байт у байт як у рядку
            string rest = w.Length > 1 ? a.Substring(a.IndexOf(w[1], w[0].Length)) : "";
            return k.Do(p, q, w, rest);
        }

        /// <summary>
        /// Add throws on a duplicate key, so each built-in word can appear only once in this block.
        /// </summary>
        static StoryActions()
        {
            Kinds.Add("flag", new Kind { Dry = "set me flag:{1}", Min = 1, Usage = "flag <назва>",
                Do = (p, q, w, rest) => { Story.SetFlag(p, w[1], true); return null; } });
            Kinds.Add("unflag", new Kind { Dry = "clear me flag:{1}", Min = 1, Usage = "unflag <назва>",
                Do = (p, q, w, rest) => { Story.SetFlag(p, w[1], false); return null; } });
            Kinds.Add("var", new Kind { Dry = "set me var:{1}", Min = 2, Usage = "var <назва> N|+N|-N",
                Do = (p, q, w, rest) =>
                {
                    // A leading + or - adds: «+5» has its plus trimmed before Errands.I, while
                    // «-3» keeps its minus. Any other value sets the var, with a leading =
                    // trimmed, so «=7» and «7» act alike.
                    if (w[2].StartsWith("+") || w[2].StartsWith("-")) Story.AddVar(p, w[1], Errands.I(w[2].TrimStart('+'), 0));
                    else Story.SetVar(p, w[1], Errands.I(w[2].TrimStart('='), 0), false);
                    return null;
                } });

            // The choice name must pass Story.GoodName and contain no dot; the path only has to
            // pass Story.GoodName.
            Kinds.Add("choose", new Kind { Dry = "set me chose:{1}", Min = 2, Usage = "choose <вибір> <шлях>   (записати вибір, наче гравець пройшов той шлях)",
                Check = w => (Story.GoodName(w[1]) && w[1].IndexOf('.') < 0 && Story.GoodName(w[2])) ? null : "choose <вибір без крапок> <шлях>",
                Do = (p, q, w, rest) => { StoryQuests.Choose(p, w[1], w[2]); return null; } });

            // The count word is optional, and without it the count is 1.
            Kinds.Add("give", new Kind { Dry = "none", Min = 1, Usage = "give <предмет> [N]   (у торбу гравцеві; нема місця — до ніг)",
                Do = (p, q, w, rest) => { Give(p, w[1], w.Length > 2 ? Errands.I(w[2], 1) : 1); return null; } });

            Kinds.Add("world", new Kind { Dry = "set world world:{1}", Min = 1, Usage = "world <назва>",
                Do = (p, q, w, rest) => { StoryWorld.SetFlag(w[1], true); return null; } });
            Kinds.Add("unworld", new Kind { Dry = "clear world world:{1}", Min = 1, Usage = "unworld <назва>",
                Do = (p, q, w, rest) => { StoryWorld.SetFlag(w[1], false); return null; } });
            Kinds.Add("wvar", new Kind { Dry = "set world wvar:{1}", Min = 2, Usage = "wvar <назва> N|+N|-N",
                Do = (p, q, w, rest) =>
                {
                    // Takes the same number forms as var, but adds by reading the world var and
                    // writing the sum back.
                    if (w[2].StartsWith("+") || w[2].StartsWith("-")) StoryWorld.SetVar(w[1], StoryWorld.Var(w[1]) + Errands.I(w[2].TrimStart('+'), 0));
                    else StoryWorld.SetVar(w[1], Errands.I(w[2].TrimStart('='), 0));
                    return null;
                } });

            // Returns the stage name as Do's result, and the quest engine switches to it.
            Kinds.Add("goto", new Kind { Dry = "go", Min = 1, Usage = "goto <етап>", QuestOnly = true,
                Do = (p, q, w, rest) => w[1] });   // етап перемикає сам рушій
            Kinds.Add("end", new Kind { Dry = "go", Min = 0, Usage = "end [done|failed]", QuestOnly = true,
                Check = w => (w.Length <= 1 || w[1] == "done" || w[1] == "failed") ? null : "end done|failed",
                Do = (p, q, w, rest) => { StoryQuests.Finish(p, q, w.Length > 1 ? w[1] : "done"); return ""; } });

            Kinds.Add("msg", new Kind { Dry = "none", Min = 1, Usage = "msg <текст>",
                Do = (p, q, w, rest) =>
                {
                    // Passes rest, the untouched text after msg, to Lang.T, so a message can hold
                    // spaces; nothing is shown when there is no MessageHud.
                    if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Lang.T(rest));
                    return null;
                } });

            // The argument is optional and becomes an empty string when absent.
            Kinds.Add("raise", new Kind { Dry = "raise", Min = 1, Usage = "raise <подія> [arg]",
                Do = (p, q, w, rest) => { StoryBus.Raise(w[1], w.Length > 2 ? w[2] : "", 0); return null; } });
            Kinds.Add("scene", new Kind { Dry = "scene", Min = 1, Usage = "scene <id>",
                Do = (p, q, w, rest) => { StoryScenes.TryPlay(w[1]); return null; } });

            {
                // The outer npc kind needs a name and a verb; each entry in the verb table below
                // brings its own Min, Check and Do.
                var npc = new Kind { Min = 2, VerbAt = 2, Usage = "npc <хто> follow|stay|free|hold <місце> …|live <набір>|prop fetch|carry",
                    Verbs = new Dictionary<string, Kind>
                    {
                        { "prop", new Kind { Dry = "none", Min = 1,
                            Usage = "npc <хто> prop fetch|carry   (своя річ: fetch — сюжет змусив поставити, може йти по неї, коли вільна; " +
                                    "carry — одразу знову на руці, де б не лежала: «test:» сцени, що її ставить)",
                            Check = w => (w.Length >= 4 && (w[3] == "fetch" || w[3] == "carry")) ? null : "npc <хто> prop fetch|carry",
                            Do = (p, q, w, rest) =>
                            {
                                // Any word other than carry goes to Fetch.
                                if (w[3] == "carry") StoryProps.Carry(w[1]); else StoryProps.Fetch(w[1]);
                                return null;
                            } } },
                        { "hold", new Kind { Dry = "order {1} hold", Min = 1,
                            Usage = "npc <хто> hold <місце> [by <місце>] [then <місце> [by <місце>]]… " +
                                    "[every <с>] [here] [stand|clip <кліп> [from <кліп>] [out <кліп>]|emote <жест>]",
                            Check = w => StoryHold.Why(string.Join(" ", w, 3, w.Length - 3)),
                            Do = (p, q, w, rest) =>
                            {
                                // Joins the words from the fourth on with single spaces, passes
                                // them to StoryHold.Set and reports any error text it returns as a
                                // note.
                                string bad = StoryHold.Set(w[1], string.Join(" ", w, 3, w.Length - 3));
                                if (bad != null) StoryQuests.Note(bad);
                                return null;
                            } } },
                        { "live", new Kind { Dry = "order {1} live", Min = 1,
                            Usage = "npc <хто> live <набір місць>",
                            Check = w => w.Length != 4 ? "npc <хто> live <набір місць>" : StoryLife.Why(w[1], w[3]),
                            Do = (p, q, w, rest) => { StoryLife.Set(w[1], w[3]); return null; } } },
                        { "follow", new Kind { Dry = "order {1} follow",
                            Do = (p, q, w, rest) =>
                            {
                                long led = LeadOf(w[1]);
                                // Refuses only when another player leads and is still present; a
                                // lead left by an absent or dead player is taken over.
                                if (led != 0 && led != p.GetPlayerID() && LeaderHere(led))
                                {
                                    StoryQuests.Note("npc: «" + w[1] + "» уже йде за іншим гравцем — не перебиваю");
                                    return null;
                                }
                                // Records the lead even when the NPC is out of reach, so LeadWatch
                                // can start the follow once this player comes within LeadNear.
                                Lead(w[1], p.GetPlayerID());
                                NpcActor a = StoryScenes.Actor(w[1], p.transform.position);
                                if (a != null && !StoryScenes.HeldByOther(a))
                                    a.Order("follow " + NpcKit.Ref(p.GetZDOID()) + " 3", NpcMind.Layer.Scene);
                                else StoryQuests.Note("npc: «" + w[1] + "» " + (a == null ? "не поруч" : "у сцені іншого гравця")
                                    + " — піде за тобою, коли будеш ближче " + LeadNear + " м");
                                return null;
                            } } },
                        { "stay", new Kind { Dry = "order {1} stay", Do = (p, q, w, rest) =>
                            { LeadMineOff(p, w[1]); return PersonWord((pp, a) => a.Order("stay", NpcMind.Layer.Scene)).Invoke(p, q, w, rest); } } },
                        { "free", new Kind { Dry = "order {1} free", Do = (p, q, w, rest) =>
                            {
                                // Drops any hold and this player's lead first. Then, only if the
                                // NPC is near and not in a scene cast, it clears the NPC's look
                                // target and frees it, subject to PersonWord's checks.
                                StoryHold.Clear(w[1]);
                                LeadMineOff(p, w[1]);
                                NpcActor a = StoryScenes.Actor(w[1], p.transform.position);
                                if (a == null || StoryScenes.InCast(a)) return null;
                                return PersonWord((pp, b) => { b.Order("look none", NpcMind.Layer.Scene); b.Order("free", NpcMind.Layer.Scene); }).Invoke(p, q, w, rest);
                            } } },
                    } };
                Kinds.Add("npc", npc);
            }

            // Check rejects an unknown place through Locs.Get; Do looks the place up again and
            // opens the gate for «open» and shuts it for any other word.
            Kinds.Add("gate", new Kind { Dry = "set world gate:{1}={2}", Min = 2, Usage = "gate <місце> open|shut   (головна брама місця: відімкнути для всього світу чи знову замкнути)",
                Check = w => Locs.Get(w[1]) == null ? "нема місця «" + w[1] + "»" : (w[2] == "open" || w[2] == "shut") ? null : "gate <місце> open|shut",
                Do = (p, q, w, rest) => { LocState.SetGate(Locs.Get(w[1]), w[2] == "open"); return null; } });
        }
    }
}
