/*
 * Turns dialogue scripts into Talk objects, each holding named Nodes with text and Answers, and
 * holds the hire, walk-with and let-go actions that act on an NpcActor. Scripts come from the
 * Builtin array, from More, and from files under Dir. Load parses them all into one raw map, binds
 * each talk's aliases, then Built folds every talk onto its base talk; Find serves the result from
 * a cache that Reload drops. Hire and Unhire read and write the hirer id kept on the actor's Zdo
 * under KHired, and Unhire also clears the actor's locker slots and tells its home and neighbours.
 * The many static fields hold conversation state and tuning values kept on the class itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class NpcTalk
    {
        /// <summary>
        /// Lower bound of WalkWith's clamp on the requested value, so a request of 3 becomes 10.
        /// </summary>
        internal const float FriendNearM = 10.0f;
        internal const float OpenAt = 30.0f;
        internal const float BrushAt = 70.0f;
        internal const float MindAt = 18.0f;
        /// <summary>
        /// Text producers keyed by word; each takes the actor, the player, and returns a string.
        /// </summary>
        internal static readonly Dictionary<string, Func<NpcActor, Player, string>> Words = new Dictionary<string, Func<NpcActor, Player, string>>();
        /// <summary>
        /// Deeds keyed by word; each takes the actor, the player and a string array.
        /// </summary>
        internal static readonly Dictionary<string, Action<NpcActor, Player, string[]>> Deeds = new Dictionary<string, Action<NpcActor, Player, string[]>>();
        const string Worry = "c:";
        const string Tales = "tale";
        const int TaleTries = 8;
        const string Out = "\u0001out";
        internal const string Homes = "homes";
        const float HideFar = 60.0f;
        /// <summary>
        /// Zdo key for the hirer's id, hashed from a fixed name; Hire and Unhire treat a stored 0
        /// as not hired.
        /// </summary>
        internal static readonly int KHired = "RavenWatch_hired_by".GetStableHashCode();
        internal const string AboutPlace = "folkabout";
        const int AboutMost = 6;
        const string DoorPlace = "\u0001door";
        internal const string DressPlace = "dress";
        const int MostListed = 10;
        internal const string GiftPlace = "gift";
        const string GiftRow = "~gift";
        const int GiftsListed = 6;
        internal const string ZonedOut = "zoned_out";
        internal const string MemoKey = "RavenWatch_talks";
        const int MostRows = 160;
        const int MostOfOne = 16;
        const int MostWords = 160;
        internal const string RavenMocked = "raven_mocked";
        const string ToneRow = "~tone";
        const string ColdRow = "~cold";
        internal static float WalkWithFor;
        /// <summary>
        /// Extra script texts that Load parses after Builtin under the same «built-in» label; a
        /// talk id repeated here replaces the earlier talk unless its header ends in «+».
        /// </summary>
        internal static readonly List<string> More = new List<string>();
        /// <summary>
        /// Script texts in the format Parse reads, parsed in order into one shared map, so a «[talk
        /// id+]» header can extend a talk opened earlier in the same element or in an earlier one.
        /// </summary>
        static readonly string[] Builtin =
        {
            "[talk _default]\n" +
            "@tired = ?(tired too much) !(tired big mood drain energy)\n" +
            "@actstrain = ?(stress over 3.8) !(stress big mood drain strain)\n" +
            "@talked = ?(talked above 0.5) !(talked big mood rest rested talk)\n" +
            "@queued = ?(when not (reply idle) or somebody speaks) !talk_queue\n" +
            "? ~hired = ~neutral\n" +
            "? ~liked = ~lifted\n" +
            "? ~disliked = ~ir_seek\n" +
            "? ~angry = ~ir_seek\n" +
            "? ~warm = ~bond\n" +
            "@feel = ?(low) !(lower speak) => feel_low ?(wary) !(lower speak) => feel_wary\n" +
            "> {@say_more} => talk ?hired\n" +
            "> {@say_hired_what} => more_hired ?hired\n" +
            "> {@say_home} => home_say ?hired @feel\n" +
            "> {@say_know} => home_know ?hired @feel\n" +
            "> {@say_doing} => doing ?hired @feel\n" +
            "> {@say_today} => today ?hired @feel\n" +
            "> {@say_tell} => tell ?hired @feel\n" +
            "> {@say_job} => job ?hired @feel\n" +
            "> {@say_kit} => kit ?hired @feel\n" +
            "> {@say_where} => where ?hired @feel\n" +
            "> {@say_about} => about ?hired @feel\n" +
            "> {@say_plan} => plan !hired @feel\n" +
            "> {@say_feel} => nice_mood ?hired @feel\n" +
            "> {@say_life} => life ?hired @feel\n" +
            "> {@say_home_is} => home_is ?hired @feel\n" +
            "> {@say_door_left} => door_left ?hired & followed\n" +
            "> {@say_hire} => hire !hired @feel\n" +
            "> {@say_like} => like_why ?fond @feel\n" +
            "> {@say_do} => do_ask ?asking @feel\n" +
            "> {@say_dress} => dress_ask ?hired @feel\n" +
            "> {@say_gift} => gift_ask ?(meet wary or brother) @feel\n" +
            "> {@say_hug} => hug ?(meet warm or neighbour) & !(hugged) @feel\n" +
            "> {@say_sit} => sit !hired @feel\n" +
            "> {@say_ask_eat} => eat ?hired @feel\n" +
            "> {@say_chest} => chest ?hired @feel\n" +
            "> {@say_who} => who_near ?hired @feel\n" +
            "> {@say_who_gone} => who_left ?left @feel\n" +
            "> {@say_work} => work ?hired @feel\n" +
            "> {@say_request} => request ?hired @feel\n" +
            "> {@say_trade} => trade ?hired @feel\n" +
            "> {@say_walk} => walk ?hired @feel\n" +
            "> {@say_follow_home} => walk ?(hired gone) @feel\n" +
            "> {@say_follow_you} => follow_you ?(hired onfoot) @feel\n" +
            "> {@say_stay} => stay ?hired @feel\n" +
            "> {@say_place} => place ?hired @feel\n" +
            "> {@say_back} => back ?hired @feel\n" +
            "> {@say_good_work} => good_work ?listens @feel\n" +
            "> {@say_describe} => describe ?hired @feel\n" +
            "> {@say_carried} => carried ?hired @feel\n" +
            "> {@say_let_go} => let_go ?hired @feel\n" +
            "> {@say_bye} => end\n" +
            "[talk _default+]\n" +
            "@no_talk = ?(hired gone) !(hired no_talk)\n" +
            "@no_bond = ?(meet normal or cold mean rude or brother) !(neighbour tired_of_jokes)\n" +
            "@no_near = ?!(meet normal or cold mean rude) !(met nobody_near)\n" +
            "@no_about = ?(about speak) !(about nothing_to_say)\n" +
            "@ask_weights = ?(asking) !(asking ok)\n" +
            "> {@say_hired_named} => no_talk ?hired @no_talk\n" +
            "> {@say_tell} => no_talk ?hired @no_talk\n" +
            "> {@say_about} => no_about ?hired @no_about\n" +
            "> {@say_where} => no_about ?hired @no_about\n" +
            "> {~ask} !how does it feel to share? !well and us? !you and being called RavenWatch? !what do you make of us? => ask_instead ?seek ?(asking) @ask_weights @feel\n" +
            "> {~fond} => bond ?seek @feel\n" +
            "> {@say_about} => no_bond ?hired & !(about gone) = 0\n" +
            "> {@say_who} => no_near ?hired & !(who_near gone) = 0\n" +
            "> {@say_like} => talk ?(about gone and who_gone gone) & !((speak and hired) and fond) | !(mood lifted) @no_bond\n" +
            "[talk _default+]\n" +
            "@no_work = ?(asking or (hired and (sits not_sat lay not_lay))) !(asking no_work)\n" +
            "@no_stay = ?asking !(asking no_stay)\n" +
            "> {@say_do} => no_work ?hired @no_work\n" +
            "> {@say_trade} => carry_more ?asking\n" +
            "> {@say_walk} => no_stay ?asking @no_stay\n" +
            "> {@say_follow_home} => no_stay ?asking @no_stay\n" +
            "> {@say_follow_you} => no_stay ?asking @no_stay\n" +
            "> {@say_did_well} => good_at ?why\n" +
            "> {@say_stay} => no_stay ?asking @no_stay\n" +
            "[talk folkabout]\n" +
            "Folk's a big word from ME? But, I try. I try, hm? I tell myself, \"just be nice, Muninn, the next soul might just like you. maybe.\". So I come to this realm, and I find them.\n" +
            "> {@say_talked_to} => about_you\n" +
            "> {@say_naming} => who_more\n" +
            "? (not met not know) Some. I don't know many. There's {named not_met not_here} I've met but never spoken to. Southeast, at a place called Pudgy Plateau.\n" +
            "> {@say_why_here} => who_more\n" +
            "> {@any} => back_you\n" +
            "[talk agree]\n" +
            "> {?asking @say_i_did => need_did}\n" +
            "> {?asking @no => need_told}\n" +
            "> {?asking @no_self => need_self}\n" +
            "> {?asking @cant => need_cant}\n" +
            "> {?!asking @say_yes => good_work}\n" +
            "> {?!asking @no => gift_left}\n" +
            "[talk agree+]\n" +
            "> {?(when naming) @say_yes => who_more_still}\n" +
            "[talk deeds]\n" +
            "> {?(near hired) @say_sit => sit_yes}\n",
            "[talk cut_in]\n" +
            "> {@say_carry_word => worry_when_gone} => carry_passon ?why\n" +
            "> {@say_be_open => no_out} => ok ?why\n" +
            "> {@say_bad_mood => no_out} => ok ?why\n" +
            "> {@say_keep => ok} => end ?why\n" +
            "> {@say_tell => fast} => ok ?why\n" +
            "> {@say_give_hugin => hugin_sets_out} => ok ?why\n" +
            "> {@say_warn_them => warn_sets_out} => ok ?why\n" +
            "[talk agree+]\n" +
            "@their_ways = ?(hired and (ways or gone))\n" +
            "> {@say_they_do => their_ways}\n" +
            "> {@say_need => full_gone}\n" +
            "[talk _default+]\n" +
            "@twice = ?grudge\n" +
            "@pending = ?ask\n" +
            "@can_refuse = ?(asking asklike) !(afterraven sway)\n" +
            "@pushing = ?(twice and pushing) !twice = 3\n" +
            "> {@say_again} => sorry_late ?(sorry late or resent) = 10 & !grudge = 0\n" +
            "> {@sway_push} => after_poll ?(sway idle) = 0 & !(sway pushing) = 0 & !twice = 3\n" +
            "> {@say_again} => pushing_now ?pushing @pushing = 14 & !ask = 1 & !grudge = 0 @twice\n" +
            "> {@say_again} => saying_no ?twice @twice = 6 & !ask = 1 @pending & !grudge = 0\n" +
            "> {@say_again} => say_again ?(@pending and asking) & !(saying_no) = 0 & !grudge = 0\n" +
            "> {@say_lazy} => those_two ?(@pending or @twice) = 6 & !grudge = 0 @can_refuse\n" +
            "> {@say_lying} => quiet_now = 0 !twice = 1 @pending & !grudge = 0\n" +
            "> {@say_out} => ok_out ?why\n" +
            "> {@say_hugin} => hugin_instead ?why\n" +
            "> {@say_agree} => ok !why\n" +
            "[talk webwork]\n" +
            "@proud = ?mood_good\n" +
            "@good_news = ?(where home and (who_near gone or folkabout_gone)) !(where home and (literal me folk))\n" +
            "> {@say_doing} => doing\n" +
            "> {@say_did_work} => good_work ?proud\n" +
            "> {@say_did_well} => good_at ?why\n" +
            "> {@say_who_near} => who_near\n" +
            "> {@say_who} => who_near\n" +
            "> {@say_where_home} => where_home\n" +
            "[talk webbond]\n" +
            "@liked_them = ?like_warm\n" +
            "@feel = ?(low) !(lower speak) => feel_low ?(wary) !(lower speak) => feel_wary\n" +
            "> {@say_more} => talk ?hired\n" +
            "> {@say_home} => home_say ?hired @feel\n" +
            "> {@say_know} => home_know ?hired @feel\n" +
            "> {@say_doing} => doing ?hired @feel\n" +
            "> {@say_today} => today ?hired @feel\n" +
            "> {@say_tell} => tell ?hired @feel\n" +
            "> {@say_job} => job ?hired @feel\n" +
            "> {@say_kit} => kit ?hired @feel\n" +
            "> {@say_where} => where ?hired @feel\n" +
            "> {@say_about} => about ?hired @feel\n" +
            "> {@say_plan} => plan !hired @feel\n" +
            "> {@say_feel} => nice_mood ?hired @feel\n" +
            "> {@say_life} => life ?hired @feel\n" +
            "> {@say_home_is} => home_is ?hired @feel\n" +
            "> {@say_door_left} => door_left ?hired & followed\n" +
            "> {@say_hire} => hire !hired & liked_them @feel\n" +
            "> {@say_dress} => dress_ask ?(hired and liked_them) @feel\n" +
            "> {@say_gift} => gift_ask ?(meet wary or brother) @feel\n" +
            "> {@say_hug} => hug_them ?(meet warm or brother) @feel\n" +
            "> {@say_sit} => sit !(hired and liked_them) @feel\n" +
            "> {@say_chest} => chest ?hired @feel\n" +
            "> {@say_who} => who_near ?hired @feel\n" +
            "> {@say_who_gone} => who_left ?left @feel\n" +
            "> {@say_work} => work ?hired @feel\n" +
            "> {@say_request} => request ?hired @feel\n" +
            "> {@say_trade} => trade ?hired @feel\n" +
            "> {@say_walk} => walk ?hired @feel\n" +
            "> {@say_follow_home} => walk ?(hired and (tired good_time) gone) @feel\n" +
            "> {@say_follow_you} => follow_you ?(hired and needs_help) @feel\n" +
            "> {@say_stay} => stay ?hired @feel\n" +
            "> {@say_place} => place ?hired @feel\n" +
            "> {@say_back} => back ?hired @feel\n" +
            "> {@say_good_work} => good_work ?listens @feel\n" +
            "> {@say_describe} => describe ?hired @feel\n" +
            "> {@say_carried} => carried ?hired @feel\n" +
            "> {@say_let_go} => let_go ?hired @feel\n" +
            "> {@say_ask_price} => no_bond !liked_them @feel\n" +
            "> {@say_bye} => end\n"
        };
        internal static readonly Dictionary<string, Action<Player>> Places = new Dictionary<string, Action<Player>>();
        /// <summary>
        /// Records w[1] as the actor's hirer. Nothing changes when fewer than two words are given,
        /// the actor has no Zdo, w[1] is not a whole number, SentBy rejects it, or the actor is
        /// protected; each stop past the id check is logged.
        /// </summary>
        internal static void Hire(NpcActor a, string[] w)
        {
            if (w.Length < 2 || a.Zdo == null) return;
            long by; if (!long.TryParse(w[1], out by) || !NpcActor.SentBy(by)) return;
            if (NpcLevers.IsProtected(a)) { Npcs.Log(a.Id + ": the story holds it — not hired"); return; }
            // Only a stored non-zero id that differs from the new one refuses: a kept 0 or a kept
            // id equal to by both go on, so hiring again by the same id is remembered once more.
            long kept = a.Zdo.GetLong(KHired, 0L);
            if (kept != 0L && kept != by) { Npcs.Log(a.Id + ": hired already by " + kept + " — not by " + by); return; }
            a.Zdo.Set(KHired, by);
            NpcMemory.Remember(a, "hired", by, "");
            Npcs.Log(a.Id + ": hired by " + w[1]);
        }
        /// <summary>
        /// Asks the actor's Mind to walk with the player found from w[1], passing the value from
        /// w[2]. A missing Mind, fewer than three words, a number that does not parse or no Player
        /// component on the found object ends it without a log; a refusal by Mind.WalkWith is only
        /// logged.
        /// </summary>
        internal static void WalkWith(NpcActor a, string[] w)
        {
            float s;
            // Parsing uses the invariant culture, so «12.5» reads the same whatever the machine's
            // locale.
            if (a.Mind == null || w.Length < 3 || !float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out s)) return;
            var go = NpcKit.Find(NpcKit.Parse(w[1]));
            var comp = go != null ? go.GetComponent<Player>() : null;
            if (comp == null) return;
            // The clamp keeps the value between FriendNearM and 600: «3» becomes 10, «900» becomes
            // 600, «45» stays 45.
            if (!a.Mind.WalkWith(comp, Mathf.Clamp(s, FriendNearM, 600f), "walkwith")) Npcs.Log(a.Id + ": would walk with " + comp.GetPlayerName() + ", but something it must do comes first");
        }
        /// <summary>
        /// Sends the actor off: drops its gear, clears the hirer id and its request, goal, promise
        /// and task slots, tells its home it left, gives grief to fond neighbours, unsettles it and
        /// frees its mind. A missing Zdo or a protected actor stops it before any change.
        /// </summary>
        internal static void Unhire(NpcActor a)
        {
            if (a.Zdo == null) return;
            if (NpcLevers.IsProtected(a)) { Npcs.Log(a.Id + ": the story holds it — not sent off"); return; }
            if (a.Gear != null) a.Gear.DropAll();
            a.Zdo.Set(KHired, 0L);
            NpcLocker.Set(a, NpcRequests.KRequest, "");
            NpcLocker.Set(a, NpcGoals.KGoal, "");
            NpcLocker.Set(a, NpcPromises.KPromise, "");
            NpcLocker.Set(a, NpcTasks.KTask, "");
            NpcMemory.TellHome(a, "neighbour_left", 0L, a.Key);
            // The heart reference is read from the Zdo here, before NpcResident.Unsettle is called
            // below.
            var haunts = NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart));
            foreach (var nb in haunts)
                if (nb != a && NpcAttitude.OfPerson(nb, a) >= 25f) NpcFeel.Tell(nb, "grief", 600f);
            NpcResident.Unsettle(a);
            NpcLocker.Put(a.Zdo, NpcResident.KMovedOut, Vector3.zero);
            // Both Mind calls need a Mind; without one the stored state above is still changed.
            if (a.Mind != null) { a.Mind.ForgetWay(); a.Mind.Do("free"); }
            Npcs.Log(a.Id + ": let go");
        }
        static string Replies(params string[] ids)
        {
            var sb = new StringBuilder();
            foreach (var id in ids)
            {
                // Only the first colon splits, so any later colon stays inside the say word.
                int q = id.IndexOf(':');
                string t = q < 0 ? id : id.Substring(0, q);
                string say = q < 0 ? "ok" : id.Substring(q + 1);
                int g = t.IndexOf('~');
                string prefix = g < 0 ? t : t.Substring(0, g);
                sb.Append('@').Append(prefix).Append('\n')
                  .Append(g < 0 ? "" : "{" + t.Substring(g) + "} ").Append("{@concern_").Append(prefix.Substring(2)).Append("}\n")
                  .Append("> {@say_").Append(say).Append("} => start\n")
                  .Append("> {@say_more} => talk ?hired\n")
                  .Append("> {@say_bye} => end\n");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Folder of talk files, the RavenWatch/talk folder under the BepInEx config path, combined
        /// anew on each read.
        /// </summary>
        internal static string Dir { get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "talk"); } }
        /// <summary>
        /// Finished talks by id after inheritance; null until the first Find loads them, and again
        /// after Reload.
        /// </summary>
        static Dictionary<string, Talk> _all;
        /// <summary>
        /// A null id is looked up as the empty string; an id with no talk gives null.
        /// </summary>
        internal static Talk Find(string id) { if (_all == null) Load(); Talk t; return _all.TryGetValue(id ?? "", out t) ? t : null; }
        /// <summary>
        /// Only drops the cache; parsing waits for the next Find, which also runs Register again.
        /// </summary>
        internal static void Reload() { _all = null; }
        /// <summary>
        /// Rebuilds every talk from scratch: built-in texts, then More, then files, all into one
        /// raw map, so a later source with the same talk id replaces an earlier one and a «+»
        /// header can extend any talk read before it.
        /// </summary>
        static void Load()
        {
            Register();
            var raw = new Dictionary<string, Talk>();
            foreach (var text in Builtin) Parse(raw, text, "built-in");
            foreach (var text in More) Parse(raw, text, "built-in");
            // Each file is parsed in its own try, so an exception in one is logged with its key
            // and the rest still load; talks it added before throwing stay in raw.
            foreach (var f in StoryFiles.All("talk", Dir, RavenLooks.FromFiles))
            {
                try { Parse(raw, f.Value, f.Key); }
                catch (Exception e) { Npcs.Log("talk file " + f.Key + ": " + e.Message); }
            }
            // Aliases are bound before Built, so alias keys are already in each node map when
            // talks built on it copy that map.
            foreach (var t in raw.Values) Aliases(t);
            var all = new Dictionary<string, Talk>();
            // Each top-level id gets a fresh path set, while all memoises across ids, so a base
            // shared by many talks is built once.
            foreach (var id in raw.Keys) Built(id, raw, all, new HashSet<string>());
            _all = all;
        }
        /// <summary>
        /// Points each alias name at the Node its target names in the same talk, sharing that Node
        /// object rather than a copy. Targets are looked up only among this talk's own parsed
        /// nodes, before any base is merged in; a missing target is logged and that alias is
        /// skipped. An alias name equal to an existing node id replaces that node in the map.
        /// </summary>
        static void Aliases(Talk t)
        {
            Node n;
            foreach (var a in t.Alias)
                if (t.Nodes.TryGetValue(a.Value, out n))
                    t.Nodes[a.Key] = n;
                else Npcs.Log("talk «" + t.Id + "»: @" + a.Key + " = " + a.Value + ": no such place");
        }
        /// <summary>
        /// Returns the talk for id with its base chain merged, caching results in all and keeping
        /// the ids on the current path in on. A talk without a base is cached as parsed. A missing
        /// base is logged and the talk is cached alone. A talk met again on its own path is logged
        /// and returned without its base and not cached, which ends the recursion: with A based on
        /// B and B on A, B is merged onto the unbased A, then A onto that B.
        /// </summary>
        static Talk Built(string id, Dictionary<string, Talk> raw, Dictionary<string, Talk> all, HashSet<string> on)
        {
            Talk have;
            if (all.TryGetValue(id, out have)) return have;
            Talk one;
            if (!raw.TryGetValue(id, out one)) return null;
            if (one.Base.Length == 0) return all[id] = one;
            if (!on.Add(id))
            {
                Npcs.Log("talk «" + id + "»: built on itself — its base left out");
                return one;
            }
            // The base is built first, so its own base is already folded in when its nodes are
            // copied below.
            Talk bg = Built(one.Base, raw, all, on);
            if (bg == null) { Npcs.Log("talk «" + id + "»: no talk «" + one.Base + "» to build on"); return all[id] = one; }
            var t = new Talk { Id = id };
            // Base nodes come first, alias keys included, so the child replaces only the ids it
            // names.
            foreach (var n in bg.Nodes) t.Nodes[n.Key] = n.Value;
            foreach (var n in one.Nodes.Values)
            {
                Node old;
                // A plain «@id» node replaces the base node of that id, and an «@id+» node with no
                // base counterpart is taken as it is.
                if (!n.Adds || !t.Nodes.TryGetValue(n.Id, out old)) t.Nodes[n.Id] = n;
                else
                {
                    // Merging makes a new Node, leaving the base talk's node untouched; the
                    // child's text wins when it has any.
                    var node = new Node { Id = n.Id, Says = n.Says.Length > 0 ? n.Says : old.Says };
                    // Child answers go ahead of base ones: a child adding «a» to a base with «b,
                    // c» gives «a, b, c»; ravens follow the same order.
                    node.Answers.AddRange(n.Answers);
                    node.Answers.AddRange(old.Answers);
                    node.Ravens.AddRange(n.Ravens);
                    node.Ravens.AddRange(old.Ravens);
                    t.Nodes[n.Id] = node;
                }
            }
            return all[id] = t;
        }
        static void Parse(Dictionary<string, Talk> into, string text, string from)
        {
            Talk cur = null;
            Node node = null;
            var conds = new List<Cond>();
            // -1 means answers are appended; 0 or more is the insert position used while reopening
            // a node with «@id+», so new answers land at the front in the order written.
            int nextAnswer = -1;
            Answer lastAnswer = null;
            var errors = new List<string>();
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The head sits between «[talk » and the closing bracket: «[talk shop:base]» gives
                // «shop:base». Every header clears the node, so answers need an «@id» line first.
                if (line.StartsWith("[talk ") && line.EndsWith("]"))
                {
                    string head = line.Substring(6, line.Length - 7).Trim();
                    node = null;
                    if (head.EndsWith("+"))
                    {
                        string named = head.Substring(0, head.Length - 1).Trim();
                        // Reopening needs the talk to be in into already; otherwise an error is
                        // noted and cur becomes null, so lines up to the next header are ignored.
                        if (!into.TryGetValue(named, out cur)) { errors.Add("[talk " + named + " +]: no talk «" + named + "» before it"); cur = null; }
                    }
                    else
                    {
                        // The first colon splits id from base, both trimmed: «shop:base» gives id
                        // «shop» and base «base»; with no colon Base is empty. A talk with an id
                        // already in into replaces it.
                        int bc = head.IndexOf(':');
                        cur = new Talk { Id = (bc < 0 ? head : head.Substring(0, bc)).Trim(),
                                         Base = bc < 0 ? "" : head.Substring(bc + 1).Trim() };
                        into[cur.Id] = cur;
                    }
                }
                else if (cur != null)
                {
                    if (line.StartsWith("@"))
                    {
                        string body = line.Substring(1).Trim();
                        int eq = body.IndexOf('=');
                        // Only a name before the «=» makes an alias; «@=x», with nothing before
                        // the sign, becomes a node with id «=x».
                        if (eq > 0)
                        {
                            cur.Alias[body.Substring(0, eq).Trim()] = body.Substring(eq + 1).Trim();
                            // An alias line also ends the current node, so answer and text lines
                            // after it are ignored until the next «@id».
                            node = null; lastAnswer = null;
                            continue;
                        }
                        // «@id+» reuses the node when this talk already has it from this text or
                        // an earlier one; otherwise it becomes a new node marked Adds, which Built
                        // later merges with a base node of that id. A plain «@id» replaces any
                        // node of that id in the talk.
                        bool adds = body.EndsWith("+");
                        lastAnswer = null;
                        node = new Node { Id = adds ? body.Substring(0, body.Length - 1).Trim() : body, Adds = adds };
                        Node have;
                        if (adds && cur.Nodes.TryGetValue(node.Id, out have))
                        { node = have; nextAnswer = 0; conds = new List<Cond>(); }
                        else
                        { nextAnswer = -1; cur.Nodes[node.Id] = node; conds = new List<Cond>(); }
                    }
                    else if (node == null)
                    {
                    }
                    else if (line.StartsWith("~"))
                        ParseRaven(node, line, errors);
                    else if (line.StartsWith("??"))
                        conds = StoryCond.Parse(line.Substring(2).Trim(), errors) ?? new List<Cond>();
                    else if (line.StartsWith(">"))
                    {
                        // «>|» links the new answer to the answer just above through Else; with
                        // none above, an error is noted and Else stays null.
                        bool otherwise = line.StartsWith(">|");
                        var a = ParseAnswer(line.Substring(otherwise ? 2 : 1), errors);
                        if (a != null)
                        {
                            // The conditions from the node's last «??» line are added after the
                            // answer's own ?-conditions.
                            a.When.AddRange(conds);
                            if (otherwise)
                            {
                                if (lastAnswer == null) errors.Add("«>|" + a.Text + "»: no answer above it to be a way of");
                                a.Else = lastAnswer;
                            }
                            // While reopening, each answer is inserted at nextAnswer and moves it
                            // on, so three new answers take places 0, 1 and 2 ahead of the old
                            // ones.
                            if (nextAnswer >= 0) node.Answers.Insert(nextAnswer++, a);
                            else node.Answers.Add(a);
                            lastAnswer = a;
                        }
                    }
                    else
                    {
                        // A text line clears lastAnswer, so a «>|» answer must follow another
                        // answer directly.
                        lastAnswer = null;
                        // Text lines join with newlines: «Hi» then «Bye» give «Hi», a newline,
                        // «Bye».
                        node.Says = node.Says.Length == 0 ? line : node.Says + "\n" + line;
                    }
                }
            }
            foreach (var e in errors) Npcs.Log("talk (" + from + "): " + e);
        }
        /// <summary>
        /// Splits an answer line into its shown text and what follows «=&gt;»: an optional target,
        /// then «once», then «dim», only in that order, then groups of ?-conditions and !-actions.
        /// Each group runs from its ? or ! token to the next one, its words joined by single
        /// spaces. Example: «Go =&gt; shop once ?met bob !give coin» gives Text «Go», To «shop»,
        /// Once set, a condition parsed from «met bob» and the act «give coin». Without «=&gt;» the
        /// whole line is the text and all else stays at defaults.
        /// </summary>
        static Answer ParseAnswer(string s, List<string> errors)
        {
            var a = new Answer();
            int arrow = s.IndexOf("=>");
            if (arrow < 0) { a.Text = s.Trim(); return a; }
            a.Text = s.Substring(0, arrow).Trim();
            var tok = s.Substring(arrow + 2).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            // RemoveEmptyEntries leaves no empty token, so reading the first character cannot
            // fail; a first token starting with ? or ! means no target is given.
            if (tok.Length > 0 && tok[0][0] != '?' && tok[0][0] != '!') { a.To = tok[i++]; }
            // «once» with target «end» is noted as an error, yet Once is still set.
            if (tok.Length > i && tok[i] == "once") { a.Once = true; i++; if (a.To == "end") errors.Add("«" + a.Text + "»: once needs a place to lead to, «end» is none"); }
            if (tok.Length > i && tok[i] == "dim") { a.Dim = true; i++; }
            // Words after the keywords that come before the first ? or ! token are dropped, since
            // cur is still null for them.
            StringBuilder cur = null; bool act = false;
            for (; i < tok.Length; i++)
            {
                string t = tok[i];
                if (t[0] == '?' || t[0] == '!')
                {
                    Flush(a, cur, act, errors);
                    act = t[0] == '!';
                    cur = new StringBuilder(t.Substring(1));
                }
                else if (cur != null) cur.Append(' ').Append(t);
            }
            Flush(a, cur, act, errors);
            return a;
        }
        /// <summary>
        /// Ends one group: a missing or blank group is dropped, an action group is stored as one
        /// string, and a condition group goes through StoryCond.Parse.
        /// </summary>
        static void Flush(Answer a, StringBuilder cur, bool isAct, List<string> errors)
        {
            if (cur == null) return;
            string w = cur.ToString().Trim();
            if (w.Length == 0) return;
            if (isAct) a.Acts.Add(w);
            else a.When.AddRange(StoryCond.Parse(w, errors));
        }
        static bool _registered;
        static Talk _talk;
        static bool _greeted;
        internal static NpcActor With;
        internal static NpcActor Speaker;
        /// <summary>
        /// Passes a shown line to NpcSpeech.Window for the actor in talk and the local player; does
        /// nothing when With is null.
        /// </summary>
        internal static void LineShown(string text)
        {
            if (With != null) NpcSpeech.Window(With, text, Player.m_localPlayer);
        }
        /// <summary>
        /// The actor that answers: Speaker when set, else With; null when neither is set.
        /// </summary>
        internal static NpcActor Him { get { return Speaker ?? With; } }
        static readonly HashSet<string> Noted = new HashSet<string>();
        static List<NpcVoice.Concern> _mind;
        static readonly Dictionary<string, string> _lines = new Dictionary<string, string>();
        static NpcVoice.Concern _top;
        static bool _topDone;
        static string _instead;
        static string _concern;
        static string _youSaid;
        static Row _keepWords;
        static float _pat;
        static bool _brushed;
        static string _prefix;
        static RavenBook.TalkRel _rel;
        internal static float TalesAgain;
        internal static float WalksOff;
        static readonly HashSet<string> Duties = new HashSet<string>();
        static readonly HashSet<string> NotCounted = new HashSet<string>();
        static float _nextHold;
        static float _openedAt;
        static float _touched;
        internal static float CarryDays;
        internal static float OverheardNear;
        internal static float PraiseWarm;
        internal static float AboutAgain;
        internal static string PassonSaid;
        static readonly AskTopic[] Topics;
        internal static float AskWeight;
        internal static float SaidFits;
        internal static float SaidIdle;
        internal static float SaidIdleChance;
        internal static float AskNotBelow;
        internal static float InsistAt;
        internal static float WalkedFor;
        internal static float IgnoredFor;
        internal static float IgnoredMore;
        internal static float IgnoredCost;
        internal static float SorryChance;
        internal static float SorryWarm;
        internal static float SorryCost;
        static bool _doorOpened;
        static bool _sorryTried;
        static bool _doorNoted;
        static string _doorWhy;
        static readonly KeyValuePair<ItemDrop.ItemData.ItemType, string>[] DressSlots;
        internal static float GiftPlainWarm;
        internal static float GiftLikedPatience;
        internal static float GiftIrk;
        static readonly string[] GiftKinds;
        internal static float AlertAt;
        internal static float IdleFor;
        internal static float AlertEvery;
        internal static float AlertIrk;
        internal static float MoreIrk;
        internal static float GoneIrk;
        internal static float StirMoved;
        static bool _alerted;
        static float _nextAlert;
        static float _silenceIrk;
        static Vector3 _mouseAt;
        static List<Row> _rows;
        static string _rowsRaw;
        internal static float ToldFor;
        internal static float FavourOff;
        internal static float CutChance;
        internal static float CutEvery;
        internal static float AgreeHugin;
        internal static float AgreeMunin;
        internal static float ShutTrust;
        internal static float SkipTrust;
        static bool _cutRolled;
        static RavenBook.TalkSay _cutNext;
        static bool _afterRaven;
        static readonly Dictionary<uint, float> CutAfter = new Dictionary<uint, float>();
        static readonly HashSet<string> CutPlaces = new HashSet<string>();
        static readonly string[] Shared;
        internal static float RecallWarm;
        internal static string RecallSaid;
        static string _sway;
        internal static float SwayBase;
        internal static float SwayMost;
        internal static float SwayCost;
        internal static float SwayWrong;
        internal static float SwayThreatIrk;
        internal static float SwayAgain;
        internal static string SwaySaid;
        static readonly Dictionary<string, string[]> SwayText = new Dictionary<string, string[]>();
        internal static float ThirdChance;
        internal static float ThirdNear;
        internal static float ThirdHear;
        internal static float ThirdEvery;
        internal static float ThirdWarm;
        internal static float ThirdLookEvery;
        static bool _thirdRolled;
        static float _thirdLookAt;
        static readonly Dictionary<string, float> ThirdAfter = new Dictionary<string, float>();
        static readonly Dictionary<string, int> PairWarmed = new Dictionary<string, int>();
        internal static float TonePatience;
        internal static float ToneWarm;
        internal static float ToneCold;
        internal static float ToneIrk;
        internal static float ToneRude;
        internal static float TakeHit;
        internal static float TakeMiss;
        internal static float MissPatience;
    }
}
