/*
 * Implements the admin "raven" console command. It either runs a sub-command on the local player
 * or relays it through the server to another player. A remote request makes three routed hops: the
 * admin's client sends RpcAsk to the server, the server checks the admin list and sends RpcRun to
 * the target, and the target sends the result text back to the admin with RpcOut. Run splits the
 * command line and hands the words to a per-verb helper. Most helpers read positional arguments,
 * change a raven item or static tuning values, and return one status string for the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Admin console and chat commands for the ravens. "raven quick" / "raven visit" send a raven right away,
    /// "raven diary" shows what Hugin knows about recent minutes, "raven give hugin|munin|stone [count]" gives items.
    /// Each command also works with "@Nick" at the end — and then runs on that player.
    /// Non-admins may only open "raven book".
    /// </summary>
    internal static class Commands
    {
        private static Terminal.ConsoleOptionsFetcher aop;
        /// <summary>
        /// Feeds console tab-completion only. Run's switch decides which verbs actually do
        /// something, so a word can appear in one list and not the other.
        /// </summary>
        private static readonly string[] Words = { "help", "quick", "visit", "diary", "book", "wipe", "train", "mastery", "give", "power", "reroll", "perk", "perks", "wing", "studio", "ready", "info",
      "shoulder", "tilt", "icons", "cells", "trust", "guide", "wings", "stroke", "pose", "audio", "eyes", "gift", "perf", "netsize", "talk", "cross", "emote", "world",
      "pass", "voice", "voices", "gossip", "dummy", "nick", "director", "starve", "sat", "legs", "fit", "perch", "sit", "situi", "land", "anim", "flight",
      "templates", "wingui", "panim", "forget", "workshop", "photo", "roost", "test", "sounds", "norov", "looks", "wear", "runes", "bind", "errand", "nest",
      "trial", "tree", "back", "home", "favour", "victim", "breed", "bond", "joint", "loot", "play", "share", "gather", "people", "request", "blueprint", "jolt" };
        /// <summary>
        /// Names of the three routed calls: admin to server (Ask), server to target (Run), target
        /// back to admin (Out). Every peer registers all three, because any machine may play any of
        /// these roles.
        /// </summary>
        private const string RpcAsk = "RavenWatch_AdminCmd", RpcRun = "RavenWatch_AdminRun", RpcOut = "RavenWatch_AdminOut";
        /// <summary>
        /// Seconds after sending a remote command during which OnOut still shows replies.
        /// </summary>
        private const float AnswerFor = 60f;
        /// <summary>
        /// Starts at -1 so that no reply is shown before this client has sent anything.
        /// </summary>
        private static float _answerUntil = -1f;
        /// <summary>
        /// Reflected handle to the player's private known-biome set, used by ForgetCmd. If the
        /// lookup finds nothing this is null, and forgetting then leaves the game's biome memory
        /// alone.
        /// </summary>
        private static readonly FieldInfo KnownBiome = AccessTools.Field(typeof(Player), "m_knownBiome");

        /// <summary>
        /// Dereferences ZRoutedRpc.instance directly, so it has to be called only after the
        /// routed-RPC system exists. It runs on every machine, server and clients alike.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcRun, OnRun);
            ZRoutedRpc.instance.Register<ZPackage>(RpcOut, OnOut);
        }

        /// <summary>Registers the "raven" console command with its sub-words for completion.</summary>
        internal static void AddToTerminal()
        {
            // Registers the console command with OnConsole as its handler. The lambda returns a
            // fresh copy of Words each time completion is asked for.
            new Terminal.ConsoleCommand("raven", "[RavenWatch] admin commands for the ravens, see: raven help", OnConsole, false, false, false, false, false, false,
                () => new List<string>(Words), false, false, false);
        }

        /// <summary>
        /// Console entry point. args[0] is "raven" itself, so the sub-command words start at index
        /// 1.
        /// </summary>
        private static void OnConsole(Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            // "raven book" is not an admin command: anyone may leaf through the Book of Ravens,
            if (args.Length == 2 && args[1].ToLowerInvariant() == "book")
            {
                // The book needs a character in the world, so it refuses before opening anything
                // when there is no local player.
                if (Player.m_localPlayer == null) { t.AddString("raven: персонаж ще не в світі"); return; }
                RavenBook.Open(); return;
            }
            // Every verb other than a bare "raven book" stops here unless the local player is a
            // server admin.
            if (!Plugin.IsLocalAdmin()) { t.AddString("raven: лише для адміна сервера"); return; }
            List<string> words = new List<string>();
            for (int i = 1; i < args.Length; i++) words.Add(args[i]);
            string target = null;
            // Only the last word may name a target. For example, "raven give hugin 3 @Nick" gives
            // target "Nick" and line "give hugin 3".
            if (words.Count > 0 && words[words.Count - 1].StartsWith("@"))
            {
                target = words[words.Count - 1].Substring(1);
                words.RemoveAt(words.Count - 1);
            }
            string line = string.Join(" ", words.ToArray());
            // No target, a bare "@", or the player's own name runs locally at once, with no round
            // trip through the server.
            if (string.IsNullOrEmpty(target) || (Player.m_localPlayer != null && target == Player.m_localPlayer.GetPlayerName()))
            {
                t.AddString(Run(line));
                return;
            }
            if (ZRoutedRpc.instance == null) { t.AddString("raven: немає з'єднання з сервером"); return; }
            // Writes the target first and the line second; OnAsk reads them back in exactly that
            // order.
            ZPackage p = new ZPackage();
            p.Write(target);
            p.Write(line);
            // The request goes to the server, not to the target, so the server can check adminlist
            // before anything runs on another player.
            // Opens the window in which OnOut accepts the reply.
            _answerUntil = Time.time + AnswerFor;
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcAsk, p);
            // Only confirms that the request was sent. The real result arrives later through
            // OnOut, if it arrives within AnswerFor seconds.
            t.AddString("raven: надіслано гравцю " + target + "…");
        }

        /// <summary>
        /// Server-side relay. Any non-server machine ignores the call, and a non-admin sender gets
        /// a refusal reply instead of a forward.
        /// </summary>
        private static void OnAsk(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string target = pkg.ReadString();
            string line = pkg.ReadString();
            if (!Plugin.IsAdminSender(sender)) { Reply(sender, "raven: сервер відмовив — тебе немає в adminlist.txt"); return; }
            long uid = 0;
            // The host's own character is checked by name first and addressed through this
            // machine's session id. Any other name is looked up among the connected peers.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerName() == target) uid = ZDOMan.GetSessionID();
            else
            {
                ZNetPeer p = ZNet.instance.GetPeerByPlayerName(target);
                if (p != null) uid = p.m_uid;
            }
            // A uid of 0 means no player with that name was found, so the admin is told and
            // nothing is forwarded.
            if (uid == 0) { Reply(sender, "raven: гравця " + target + " немає на сервері"); return; }
            ZPackage q = new ZPackage();
            // The admin's id travels with the line, so the target can send its reply straight back
            // to the admin rather than through the server.
            q.Write(sender);
            q.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcRun, q);
        }

        /// <summary>
        /// Runs on the target player's machine and executes the relayed line there.
        /// </summary>
        private static void OnRun(long sender, ZPackage pkg)
        {
            // Accepts the command only from the server peer, or from this machine's own session.
            // The second case is the sender when the host forwards a request to its own character.
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            long back = pkg.ReadLong();
            string line = pkg.ReadString();
            string who = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?";
            // Prefixes the result with the target's character name, or "?" if it has none, so the
            // admin can tell whose output it is.
            Reply(back, "[" + who + "] " + Run(line));
        }

        /// <summary>
        /// Sends one text line to the given peer id over RpcOut.
        /// </summary>
        private static void Reply(long to, string text)
        {
            ZPackage r = new ZPackage();
            r.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcOut, r);
        }

        private static void OnOut(long sender, ZPackage pkg)
        {
            // Replies that arrive after the window closes are dropped. While the window is open,
            // any RpcOut text is shown.
            if (Time.time > _answerUntil) return;
            string text = pkg.ReadString();
            // Writes to both the console and the chat, whichever of them exists.
            if (Console.instance != null) Console.instance.AddString(text);
            if (Chat.instance != null) Chat.instance.AddString(text);
        }

        /// <summary>Run one of the "raven ..." parts on this player.</summary>
        internal static string Run(string line)
        {
            // Splitting removes empty entries, so repeated spaces don't shift argument positions,
            // and an empty line falls through to "help".
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = w.Length > 0 ? w[0].ToLowerInvariant() : "help";
            Player p = Player.m_localPlayer;
            // Every verb except "help" needs a character in the world. "help" is still answered
            // without one.
            if (p == null && verb != "help") return "raven: персонаж ще не в світі";
            // Any exception thrown by a helper turns into a one-line error message, so a bad
            // sub-command never breaks the console.
            try
            {
                switch (verb)
                {
                    // Raven(w, 1) picks Munin only when the second word starts with "m". "raven
                    // quick" on its own is Hugin.
                    case "quick": return Plugin.Instance.AdminQuick(Raven(w, 1));
                    case "visit": return Plugin.Instance.AdminVisit(Raven(w, 1));
                    case "diary": return Plugin.Instance.AdminDiary();
                    case "give": return Give(p, w);
                    case "power": return PowerCmd(p, w);
                    case "reroll": return Reroll(p, w);
                    case "norov": return NorovCmd(p, w);
                    case "perk": return Perk(p, w);
                    case "perks": return Perks.ListIds();
                    case "wing": return WingCmd(p, w);
                    case "studio": return Studio.Describe();
                    // Resets cooldowns through RavenSkills and returns a fixed message. It takes
                    // no arguments.
                    case "ready": RavenSkills.ResetCooldowns(); return "Перезарядки дарів і образи воронів (очікування, щоб знову посадити на плече) скинуто.";
                    case "trust": return TrustCmd(w);
                    case "train": return TrainCmd(w);
                    case "mastery": return MasteryCmd(w);
                    case "icons": AbilityIcons.Reload(); return "Іконки воронів з моделей: " + RavenItem.RetryIcons();
                    case "info": return Info(p);
                    case "shoulder": return ShoulderCmd(w);
                    case "tilt": return TiltCmd(w);
                    case "wings": return WingsCmd(w);
                    case "stroke": return StrokeCmd(p, w);
                    case "director": return Director.Describe();
                    // With no second word the talk line is forced as "idle". Pass and emote fall
                    // back to null instead, and cross falls back to "greet".
                    case "talk": return RavenTalk.Force(p, w.Length > 1 ? w[1].ToLowerInvariant() : "idle");
                    case "dummy": return Dummy.Cmd(p, w);
                    case "gossip": return Gossip.Cmd(p);
                    case "voice": return Voice.Cmd(p, w);
                    case "voices": return Voice.Samples(p, w);
                    case "pass": return PassTalk.Force(p, w.Length > 1 ? w[1].ToLowerInvariant() : null);
                    case "emote": return EmoteTalk.Force(p, w.Length > 1 ? w[1].ToLowerInvariant() : null);
                    case "victim": return Victim.Cmd(p, w);
                    case "breed": return Breeds.Cmd(p, w);
                    case "bond": return Bonds.Cmd(p, w);
                    case "joint": return JointPlay.Cmd(p, w);
                    // Orders.Play returns false when play cannot start now, and the text reflects
                    // that.
                    case "play": return Orders.Play(p) ? "Play: started." : "Play: not now (an order going, or a raven hungry or not yours).";
                    case "share": return Share.Cmd(p);
                    case "gather": return Gathering.Cmd(p);
                    case "people": return People.Cmd(p, w);
                    // A second word starting with "m" sets the flag passed to Force; anything
                    // else, or no second word, passes false. The same pattern is used for "world"
                    // and "nick".
                    case "loot": return RavenLoot.Force(p, w.Length > 1 && w[1].ToLowerInvariant().StartsWith("m"));
                    case "world": return WorldVisit.Force(p, w.Length > 1 && w[1].ToLowerInvariant().StartsWith("m"));
                    case "cross": return CrossTalk.Force(p, w.Length > 1 ? w[1].ToLowerInvariant() : "greet");
                    // For "nick", the third word, if present, is passed through as the text and is
                    // not changed.
                    case "nick": return Nicks.Cmd(p, w.Length > 1 && w[1].ToLowerInvariant().StartsWith("m"), w.Length > 2 ? w[2] : null);
                    case "guide": return Guide.Reset(p);
                    case "eyes": return EyesCmd(w);
                    case "looks":
                        // "looks" has three branches: "diag", "bones", and otherwise toggling the
                        // dev panel with its own tab index.
                        if (w.Length > 1 && w[1].ToLowerInvariant() == "diag") return LookDiag.Cmd();
                        // "/looks bones" is the skeleton list,
                        if (w.Length > 1 && w[1].ToLowerInvariant() == "bones") return LookDiag.BonesCmd();
                        // Every dev-panel verb toggles the panel with its own tab index and
                        // returns DevPanel.Said() as the status text.
                        DevPanel.Toggle(11); return DevPanel.Said();
                    case "wear": return RavenWear.Cmd(p, w);
                    case "runes": return RuneBook.Cmd(p, w);
                    case "bind": return BindRun.Cmd(p, w);
                    case "errand": return Errands.Cmd(p, w);
                    case "request": return Requests.Cmd(p, w);
                    case "words": return WeldaVex.Words.Cmd(p, w);
                    case "mead": return Mead.Cmd(p, w);
                    case "habits": return Habits.Cmd(p, w);
                    case "bath": return Bath.Cmd(p, w);
                    case "beastplay": return BeastPlay.Cmd(p, w);
                    case "story": return Story.Cmd(p, w);
                    case "stage": return AnimStage.Cmd(p, w);
                    // Three spellings lead to the same location panel toggle.
                    case "hall": case "loc": case "locations": return LocPanel.Toggle();
                    case "npc": return Npcs.Cmd(p, w);
                    case "jolt": return JoltWatch.Cmd(w);
                    case "nest": return Nest.Cmd(p, w);
                    case "trial": return Trial.Cmd(p, w);
                    case "tree": return RavenTree.Cmd(p, w);
                    case "blueprint": return Blueprint.Cmd(p, w);
                    case "favour": return Favour.Cmd(p, w);
                    case "back": return ErrandMap.Back(p);
                    case "home": return ErrandMap.Home(p);
                    case "pose": return PoseCmd(p, w);
                    case "cells": return CellsCmd(w);
                    case "legs": return LegsCmd(w);
                    case "sit": return SitCmd(p, w);
                    case "fit": return FitCmd(p, w);
                    case "perch": return PerchCmd(w);
                    case "anim":
                        // "/anim log" toggles logging of the animation director's transitions,
                        if (w.Length > 1 && w[1].ToLowerInvariant() == "log") AnimDirector.LogOn = !AnimDirector.LogOn;
                        // The report is returned whether or not "log" flipped the flag, so the
                        // reply after "anim log" still shows the current state.
                        return AnimDirector.Report(p);
                    // "/test" opens the test window,
                    case "test": DevPanel.Toggle(-1); return DevPanel.Said();
                    case "sounds": DevPanel.Toggle(1); return DevPanel.Said();
                    case "audio":
                        // "audio end" calls Audio.EndAll before reporting; a plain "audio" only
                        // reports.
                        if (w.Length > 1 && w[1].ToLowerInvariant() == "end") Audio.EndAll();
                        return Audio.Report();
                    case "wingui": DevPanel.Toggle(4); return DevPanel.Said();
                    case "panim": DevPanel.Toggle(12); return DevPanel.Said();
                    case "land": DevPanel.Toggle(0); return DevPanel.Said();
                    case "flight": DevPanel.Toggle(3); return DevPanel.Said();
                    case "templates": DevPanel.Toggle(6); return DevPanel.Said();
                    case "situi": DevPanel.Toggle(10); return DevPanel.Said();
                    case "gift": return GiftCmd(p, w);
                    case "forget": return ForgetCmd(p, w);
                    case "wipe": return WipeCmd(p, w);
                    // "/workshop" opens the "Workshop" tab of the test window,
                    case "workshop": DevPanel.Toggle(5); return DevPanel.Said();
                    case "photo": DevPanel.Toggle(9); return DevPanel.Said();
                    // "/roost" calls all placed roosts at once,
                    case "roost": return Perches.CallAll(p);
                    // "/starve" сразу ставит ворону ситость 0 — чтобы проверить
                    case "starve": return StarveCmd(w);
                    // "/sat [0-100] [hugin|munin]" adjusts a raven's satiety right now
                    case "sat": return SatCmd(w);
                    // "/perf" measures frame time and FPS for 10 s
                    case "perf": return Perf.Start(10f);
                    case "netsize": return NetSize.Cmd(p);
                    // Unknown verbs and "help" both land here.
                    default: return Help();
                }
            }
            catch (Exception e)
            {
                // Only the exception's message is shown; the stack trace is not printed.
                return "raven: помилка — " + e.Message;
            }
        }

        /// <summary>"raven wipe yes" - removes the mod's items from the backpack and its marks from the character,
        /// for a clean test (ravens on the perches at home remain).</summary>
        private static string WipeCmd(Player p, string[] a)
        {
            // The literal word "yes" acts as a confirmation; anything else only returns the usage
            // text.
            if (a.Length < 2 || a[1].ToLowerInvariant() != "yes")
                return "raven wipe yes — стерти з персонажа все про воронів і сюжет (для тесту; ворони на сідалах удома лишаються)";
            string s = "";
            // StoryOwn.Unown is called once with false and once with true, and both results open
            // the report.
            s = StoryOwn.Unown(p, false) + "\n" + StoryOwn.Unown(p, true) + "\n";
            int i = 0;
            // Walks a copy of the item list, because items are removed from the inventory during
            // the loop.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
            {
                // An item without a drop prefab gets an empty name, so only the IsRaven check can
                // match it.
                string pf = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                bool _munin;
                if (pf.StartsWith("RavenWatch") || RavenItem.IsRaven(it, out _munin))
                {
                    // Equipped items are unequipped before removal, so nothing stays equipped
                    // after its item is gone.
                    if (it.m_equipped) p.UnequipItem(it, false);
                    p.GetInventory().RemoveItem(it);
                    i++;
                }
            }
            int marks = 0;
            // The keys are copied for the same reason as the items: entries are removed while
            // iterating. Every key beginning with "RavenWatch" counts as one mark.
            foreach (string key in new List<string>(p.m_customData.Keys))
                if (key.StartsWith("RavenWatch")) { p.m_customData.Remove(key); marks++; }
            // Story.Reset runs after the inventory and character marks are cleared, and its effect
            // is not part of the counts reported.
            Story.Reset();
            return s + "Речей мода з торби: " + i + ", позначок на персонажі: " + marks
                + ". Вийди зі світу й зайди знову — тоді він чистий.";
        }

        /// <summary>"raven forget <biome> [biome...]" — the crows and the game forget the biome(s): the first-time beats play again.
        /// Only raven memory and game memory of that you have been is touched, the world and story remain.</summary>
        private static string ForgetCmd(Player p, string[] a)
        {
            // With no biome named, lists every Heightmap.Biome enum name as the valid choices.
            if (a.Length < 2) return "raven forget <біом> [біом…] — напр. raven forget Mistlands AshLands\nБіоми: " + string.Join(", ", Enum.GetNames(typeof(Heightmap.Biome)));
            List<ItemDrop.ItemData> ravens = new List<ItemDrop.ItemData>();
            ItemDrop.ItemData whuginE, wmuninE;
            // Worn ravens go into the list first. The inventory pass skips items already listed,
            // so a worn raven that also shows up among inventory items is not counted twice.
            RavenItem.Worn(p, out whuginE, out wmuninE);
            if (whuginE != null) ravens.Add(whuginE);
            if (wmuninE != null) ravens.Add(wmuninE);
            bool _m;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out _m) && !ravens.Contains(it)) ravens.Add(it);
            // The value is used only if reflection found the field and the field really holds a
            // HashSet of strings; otherwise the game part is reported as not forgotten.
            HashSet<string> known = KnownBiome != null ? KnownBiome.GetValue(p) as HashSet<string> : null;
            List<string> lines = new List<string>();
            // Words starting with "@" are skipped as biome names, in case a target marker is still
            // among the words.
            for (int i = 1; i < a.Length; i++) if (!a[i].StartsWith("@"))
            {
                string biome = null;
                // Matches enum names without regard to case. For example, "mistlands" resolves to
                // "Mistlands" and gives the token "$biome_mistlands".
                foreach (string nm in Enum.GetNames(typeof(Heightmap.Biome)))
                    if (string.Equals(nm, a[i], StringComparison.OrdinalIgnoreCase)) biome = nm;
                // "None" and "All" are enum names but not real places, so they are rejected
                // together with unknown words.
                if (biome == null || biome == "None" || biome == "All") { lines.Add(a[i] + ": такого біому нема"); continue; }
                int rav = 0;
                // Adds up what Memory.Forget returns for each raven.
                foreach (ItemDrop.ItemData it in ravens) rav += Memory.Forget(it, biome);
                // The returned flag is shown in the report line for this biome.
                bool first = Power.ForgetPlace(p, biome);
                string token = "$biome_" + biome.ToLowerInvariant();
                string local = Localization.instance != null ? Localization.instance.Localize(token) : token;
                // The game may have stored the biome as the token, its localized text, or the bare
                // name, so an entry matching any of the three is removed.
                int km = known != null ? known.RemoveWhere(k => k == token || k == local || string.Equals(k, biome, StringComparison.OrdinalIgnoreCase)) : 0;
                lines.Add(biome + ": спогадів воронів " + rav + ", перший візит " + (first ? "скинуто" : "не було")
                    + ", гра забула біом: " + (km > 0 ? "так" : "ні"));
            }
            // Changes live on the character and items in memory; the closing text says they are
            // kept when the character is saved.
            return "Ворони забули (" + ravens.Count + " ворон(и) у тебе):\n" + string.Join("\n", lines.ToArray())
                + "\nЗбережеться разом із персонажем (вихід чи автозбереження).";
        }

        /// <summary>
        /// Usage text for the main verbs; several verbs handled in Run are not listed here. The 30
        /// inline is the same cap TrainCmd prints.
        /// </summary>
        private static string Help()
        {
            return "RavenWatch, команди адміна (в кінці можна дописати @Нік — виконати в іншого гравця):\n"
                + "  raven quick [hugin|munin]  — швидкий ворон прямо зараз\n"
                + "  raven visit [hugin|munin]  — звичайний ворон прямо зараз\n"
                + "  raven diary                — що Хугін зараз знає про останні хвилини\n"
                + "  raven book                — відкрити Книгу воронів (може будь-хто, і без ворона)\n"
                + "  raven workshop            — Майстерня (вкладка тестового вікна): своя модель з деталей гри\n"
                + "  raven give hugin|munin|stone [кількість] — видати предмет\n"
                + "  raven power hugin|munin|all <число>       — встановити силу ворона (до межі його рівня довіри)\n"
                + "  raven trust hugin|munin <рівень> [очки]  — встановити рівень довіри й очки\n"
                + "  raven train hugin|munin <рівень>  — встановити рівень вишколу удару (1-" + 30 + ")\n"
                + "  raven mastery hugin|munin reset  — забути обрані прийоми майстерності\n"
                + "  raven reroll [hugin|munin]              — перекинути благо й тягар\n"
                + "  raven perk hugin|munin <благо> <тягар>  — задати точні благо й тягар (список: raven perks)\n"
                + "  raven wing hugin|munin [0.9..1.1]       — темп ворона в повітрі (без числа: показати)\n"
                + "  raven ready                             — скинути перезарядки, Останній шанс, образи воронів і денне годування\n"
                + "  raven info                              — ворони на тобі: благо й тягар, сила, перезарядки\n"
                + "  raven forget <біом> [біом…]             — ворони й гра забувають землю (напр. AshLands): знову «вперше тут»\n"
                + "  raven shoulder <розмір> [x y z [rx ry rz]] — підібрати, як ворон сидить на плечі (зберігається в конфіг)\n"
                + "  raven tilt <мунін°> [хугін°]             — нахил воронів убік від голови (мінус — до голови)\n"
                + "  raven pose [fury|scream|heal [назовні вгору лікоть [внутр. назовні вгору лікоть [тремтіння]]]] — крила Муніна під дари: показати 3 с, з числами — змінити (до перезапуску)\n"
                + "  raven gift [hugin|munin]                — дарунок від Одіна прямо зараз, як після ритуалу (рівні 3–6)\n"
                + "  raven starve [hugin|munin]              — ситість 0: ворон голодує, перше клювання за 15 с\n"
                + "  raven sat <0-100> [hugin|munin]         — задати ситість (без числа: показати її й улюблену їжу)\n"
                + "  raven fit [on|off|again]                — посадка на плечі по броні/одягу: скільки піднято зараз; again — переміряти\n"
                + "  raven perch [стегно коліно гомілка [опустити см]|swap] — зігнута лапа біля шиї, коли ворон сидить; swap — інша лапа\n"
                + "  raven anim [log]                        — режисер анімацій: що зараз робить кожен ворон і хто його веде; log — лог переходів увімк/вимк\n"
                + "  raven test                              — тестове вікно: Посадка, Політ, Шаблони, Змах крил, Майстерня, Звуки, Пасивки (F8 — мишка: вікно / гра)\n"
                + "  raven land / flight / templates / wingui / workshop / sounds — те саме вікно одразу на своїй вкладці\n"
                + "  raven legs [стегно коліно гомілка пальці|off|on] — лапи в польоті (купол, удар): підтягнуті назад; числа — спробувати (до перезапуску)\n"
                + "  raven eyes [відсоток|off]                — світіння очей воронів: без числа — що в матеріалі (і в лог), з числом — усім стільки %, off — назад за рівнями довіри\n"
                + "  raven icons                             — заново зняти іконки воронів (або взяти твої з config/RavenWatch/icons)\n";
        }

        /// <summary>"hugin"/"munin" as the second word (the same format as quick/visit).</summary>
        private static bool Raven(string[] w, int i)
        {
            // Any word starting with "m" means Munin. A missing word, or any other word, means
            // Hugin.
            return w.Length > i && w[i].ToLowerInvariant().StartsWith("m");
        }

        private static string Give(Player p, string[] w)
        {
            if (w.Length < 2) return "raven give hugin|munin|stone [кількість]";
            string which = w[1].ToLowerInvariant();
            // The first letter picks the prefab: h for Hugin, m for Munin, s for the reroll stone.
            // Anything else gives null and the usage reply.
            GameObject pf = which.StartsWith("h") ? RavenItem.Hugin : which.StartsWith("m") ? RavenItem.Munin : which.StartsWith("s") ? RavenItem.Reroll : null;
            if (pf == null) return "raven give: hugin, munin або stone";
            int count = 1;
            // A failed parse sets count to 0, which the clamp then raises to 1. For example, "give
            // stone x" gives 1 and "give stone 50" gives 20.
            if (w.Length > 2) int.TryParse(w[2], out count);
            count = Mathf.Clamp(count, 1, 20);
            int added = 0;
            for (int i = 0; i < count; i++)
            {
                // When the inventory refuses an item, a copy of the prefab is spawned in the world
                // one unit ahead of and one unit above the player, and it still counts as given.
                if (p.GetInventory().AddItem(pf, 1)) added++;
                else { UnityEngine.Object.Instantiate(pf, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity); added++; }
            }
            // The name comes from the prefab's shared item data, not from the items just created.
            return "Видано: " + pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name + " ×" + added;
        }

        // One of your ravens — the worn one first, otherwise it is taken from the backpack.
        private static ItemDrop.ItemData Find(Player p, bool munin)
        {
            // Lookup order is worn, then backpack, then the home perch. The first raven of the
            // requested kind wins, and null means none was found anywhere.
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            ItemDrop.ItemData inv = munin ? m : h;
            if (inv != null) return inv;
            bool mu;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out mu) && mu == munin) return it;
            // Also on the perch at home.
            foreach (ItemDrop.ItemData it in RavenSeat.Shelved(p))
                if (RavenItem.IsRaven(it, out mu) && mu == munin) return it;
            return null;
        }

        private static string PowerCmd(Player p, string[] w)
        {
            float v;
            // Parses with the invariant culture, so "1.5" is read as a number and "1,5" is
            // rejected with the usage text.
            if (w.Length < 3 || !float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return "raven power hugin|munin|all <число>";
            string who = w[1].ToLowerInvariant();
            List<string> done = new List<string>();
            foreach (bool munin in new[] { false, true })
            {
                // "all" sets both ravens. Otherwise only the raven named by the second word is
                // set.
                if (who != "all" && Raven(w, 1) != munin) continue;
                ItemDrop.ItemData it = Find(p, munin);
                if (it != null)
                {
                    Power.SetValue(it, v);
                    // The reported value is read back with Power.Get after setting, floored to a
                    // whole number, so it shows what was stored rather than what was typed.
                    done.Add(Plugin.RavenName(munin) + ": " + Mathf.FloorToInt(Power.Get(it)));
                }
            }
            return done.Count > 0 ? "Сила — " + string.Join(", ", done.ToArray()) : "Такого ворона немає ні на тобі, ні в сумці.";
        }

        private static string Reroll(Player p, string[] w)
        {
            // Without a named raven: the worn one, and if you have none—from the backpack.
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            // With no raven named, Munin is chosen only when Hugin is not worn and Munin is. Every
            // other case, including wearing neither, means Hugin.
            bool munin = w.Length > 1 ? Raven(w, 1) : h == null && m != null;
            ItemDrop.ItemData r = Find(p, munin);
            if (r == null) return "Такого ворона немає ні на тобі, ні в сумці.";
            // Perks.Roll draws a new perk pair for the raven, and Perks.Short summarises the
            // result.
            Perks.Roll(r, munin);
            return Plugin.RavenName(munin) + ": " + Perks.Short(r);
        }

        // "raven norov h|m [character|- [knack|- [quirk|-]]]" — a crow's temper (only its owner may change it).
        private static string NorovCmd(Player p, string[] w)
        {
            // With no arguments, lists every character, knack and quirk id next to its display
            // name.
            if (w.Length < 2)
            {
                string cs = "", ks = "", qs = "";
                foreach (Norov.Character c in Norov.Characters) cs += (cs.Length > 0 ? ", " : "") + c.Id + " (" + c.Name + ")";
                foreach (Norov.Knack k in Norov.Knacks) ks += (ks.Length > 0 ? ", " : "") + k.Id + " (" + k.NameH + ")";
                foreach (Norov.Quirk q in Norov.QuirkList) qs += (qs.Length > 0 ? ", " : "") + q.Id + " (" + q.Name + ")";
                return "raven norov h|m [характер|-] [хист|-] [примха|-]\nХарактери: " + cs + "\nХисти: " + ks + "\nПримхи: " + qs;
            }
            bool munin = Raven(w, 1);
            ItemDrop.ItemData crow = Find(p, munin);
            if (crow == null) return "Такого ворона немає ні на тобі, ні в сумці.";
            // Refuses to change a raven that Trust.Stranger reports as belonging to someone else.
            if (Trust.Stranger(crow, p)) return "Це чужий ворон: його норов міняє лише господар.";
            string ch = w.Length > 2 && w[2] != "-" ? w[2] : null, kn = w.Length > 3 && w[3] != "-" ? w[3] : null,
                   qi = w.Length > 4 && w[4] != "-" ? w[4] : null;
            // All three ids are checked before anything is written, so one bad id leaves the raven
            // untouched.
            if (ch != null && Norov.CharById(ch) == null) return "Нема характеру «" + ch + "».";
            if (kn != null && Norov.KnackById(kn) == null) return "Нема хисту «" + kn + "».";
            if (qi != null && Norov.QuirkById(qi) == null) return "Нема примхи «" + qi + "».";
            // The explicit ids are written after Norov.Reroll, so Reroll cannot overwrite them.
            Norov.Reroll(p, crow, munin);
            if (ch != null) crow.m_customData["RavenWatch_char"] = ch;
            if (kn != null) crow.m_customData["RavenWatch_knack"] = kn;
            // Quirks.Rolled is called only when a quirk id was given explicitly.
            if (qi != null) { crow.m_customData["RavenWatch_quirks"] = qi; Quirks.Rolled(crow, munin); }
            // Backup.Save runs after every change, so whatever Backup keeps reflects the new
            // temper.
            Backup.Save(p, crow);
            return Plugin.RavenName(munin) + ": " + Norov.CharOf(crow).Name + " · " + Norov.KnackOf(crow).Name(munin) + " · " + Norov.QuirkOf(crow).Name
                + " (характер розкрито на " + Mathf.RoundToInt(Norov.Shows(crow) * 100f) + "%)";
        }

        // "raven wing hugin|munin [0.9..1.1]" — the crow's flight tempo.
        private static string WingCmd(Player p, string[] w)
        {
            if (w.Length < 2) return "raven wing hugin|munin [0.9..1.1]";
            bool munin = Raven(w, 1);
            ItemDrop.ItemData it = Find(p, munin);
            if (it == null) return "Такого ворона немає ні на тобі, ні в сумці.";
            float v;
            // A comma is replaced with a dot before the invariant parse, so "0,95" and "0.95" both
            // work. Without a number the command only reports.
            if (w.Length > 2 && float.TryParse(w[2].Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                // Only a parsed number reaches Wing.Set; any range limit is left to Wing.
                Wing.Set(it, v);
                Backup.Save(p, it);
            }
            return Plugin.RavenName(munin) + ": темп " + Wing.Base(it).ToString("0.00") + " (" + Wing.Word(it) + "), зараз " + Wing.Now(it).ToString("0.00");
        }

        private static string Perk(Player p, string[] w)
        {
            if (w.Length < 4) return "raven perk hugin|munin <благо> <тягар> — список назв: raven perks";
            bool munin = Raven(w, 1);
            ItemDrop.ItemData it = Find(p, munin);
            if (it == null) return "Такого ворона немає ні на тобі, ні в сумці.";
            // SetExact returns an error text on failure and null on success. Only success falls
            // through to the summary.
            string alert = Perks.SetExact(it, munin, w[2], w[3]);
            return alert ?? Plugin.RavenName(munin) + ": " + Perks.Short(it);
        }

        private static string Info(Player p)
        {
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            // Looks only at worn ravens; ravens in the backpack or on the perch are not reported
            // here.
            if (h == null && m == null) return "На тобі немає воронів.";
            string s = "";
            // Shows power floored over Trust.Strength rounded, in the form current/limit.
            if (h != null) s += "Хугін: " + Perks.Short(h) + "; сила " + Mathf.FloorToInt(Power.Get(h)) + "/" + Mathf.RoundToInt(Trust.Strength(h)) + "\n";
            if (m != null) s += "Мунін: " + Perks.Short(m) + "; сила " + Mathf.FloorToInt(Power.Get(m)) + "/" + Mathf.RoundToInt(Trust.Strength(m)) + "\n";
            return s + RavenSkills.CooldownReport();
        }

        private static string TrainCmd(string[] w)
        {
            int v;
            // Training level must be a whole number, and the 30 is the cap shown in the usage
            // text.
            if (w.Length < 3 || !int.TryParse(w[2], out v)) return "raven train hugin|munin <рівень 1-" + 30 + ">";
            bool munin = Raven(w, 1);
            // Unlike Find, Trust.Worn looks only at the worn raven, so train, mastery, trust, sat,
            // starve and gift need the raven on the shoulder.
            ItemDrop.ItemData crow = Trust.Worn(munin);
            if (crow == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            Strike.SetLevel(crow, v);
            // Level and blow are read back after SetLevel, so the reply shows the stored level,
            // not the raw input.
            return Plugin.RavenName(munin) + ": вишкіл " + Strike.Level(crow) + "/" + 30 + ", удар " + Mathf.RoundToInt(Strike.Blow(munin, crow)) + ".";
        }

        private static string MasteryCmd(string[] w)
        {
            // The third word must be "reset"; nothing else is accepted.
            if (w.Length < 3 || w[2].ToLowerInvariant() != "reset") return "raven mastery hugin|munin reset";
            bool munin = Raven(w, 1);
            ItemDrop.ItemData crow = Trust.Worn(munin);
            if (crow == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            Mastery.Forget(crow);
            return Plugin.RavenName(munin) + ": прийоми майстерності забуто.";
        }

        private static string TrustCmd(string[] w)
        {
            int v;
            if (w.Length < 3 || !int.TryParse(w[2], out v)) return "raven trust hugin|munin <рівень 1-" + Trust.MaxLevel + "> [очки]";
            bool munin = Raven(w, 1);
            ItemDrop.ItemData crow = Trust.Worn(munin);
            if (crow == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            float pts = 0f;
            // Points are optional. A missing or unparsable value leaves 0.
            if (w.Length >= 4) float.TryParse(w[3], NumberStyles.Float, CultureInfo.InvariantCulture, out pts);
            Trust.SetLevel(crow, v, pts);
            // Reports level, points over what Trust.Need returns, and the strength reserve, all
            // read back after SetLevel.
            return Plugin.RavenName(munin) + ": довіра рівня " + Trust.Level(crow) + ", очки " + Mathf.FloorToInt(Trust.Points(crow)) + "/" + Mathf.RoundToInt(Trust.Need(crow)) + ", запас сили " + Mathf.RoundToInt(Trust.Strength(crow)) + ".";
        }

        /// <summary>"raven wings [назовні вгору [лікоть]]" — show the wings on Muninn in this
        /// pose while no animation is playing, for picking the right position for dual wield/two-handers;
        /// "raven wings" on its own turns it back to the weapon animations.</summary>
        private static string WingsCmd(string[] w)
        {
            float o, u;
            float e = 0f;
            // Both angles are required. If either is missing or not a number, the test pose is
            // switched off and usage plus current behaviour is returned.
            if (w.Length < 3 || !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out o)
                || !float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out u))
            {
                ShoulderLife.TestWings = false;
                return "raven wings <назовні°> <вгору°> [лікоть°] — показати крила в цій позі; без чисел — вимкнути. Зараз: махи при стрибку й ударі, розправлені у Злеті, відведені назад у Муніна на бігу під Крилами.";
            }
            // The elbow angle is optional and stays 0 if missing or unparsable.
            if (w.Length >= 4) float.TryParse(w[3], NumberStyles.Float, CultureInfo.InvariantCulture, out e);
            // These are static fields and no config is written, so they hold only for the current
            // session.
            ShoulderLife.TestWings = true; ShoulderLife.TestOut = o; ShoulderLife.TestUp = u; ShoulderLife.TestElbow = e;
            return "Крила: назовні " + o + "°, вгору " + u + "°, лікоть " + e + "°. Вимкнути: raven wings";
        }

        /// <summary>"raven stroke ..." — the wing stroke on the shoulder. Parameters:
        /// lag/flex/fold/sweep, "test [seconds]" — flap for a moment.</summary>
        private static string StrokeCmd(Player p, string[] w)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string what = w.Length > 1 ? w[1].ToLowerInvariant() : "";
            float val = 0f;
            bool have = w.Length > 2 && float.TryParse(w[2], NumberStyles.Float, inv, out val);
            // "test" flaps both ravens for the given seconds, or 3 s without a number. A raven not
            // on the shoulder has no life object and is skipped.
            if (what == "test")
            {
                foreach (bool munin in new[] { false, true })
                {
                    ShoulderLife l = Shoulder.LifeOf(p, munin);
                    if (l != null) l.Flap(have ? val : 3f);
                }
            }
            else if (have)
            {
                // An unknown parameter name with a valid number is ignored without a message; the
                // reply still lists the current values.
                switch (what)
                {
                    case "lag": ShoulderLife.StrokeLagElbow = val; break;
                    case "laghand": ShoulderLife.StrokeLagHand = val; break;
                    case "flex": ShoulderLife.StrokeFlexElbow = val; break;
                    case "flexhand": ShoulderLife.StrokeFlexHand = val; break;
                    case "fold": ShoulderLife.StrokeFoldElbow = val; break;
                    case "foldhand": ShoulderLife.StrokeFoldHand = val; break;
                    case "sweep": ShoulderLife.StrokeSweep = val; break;
                    case "twist": ShoulderLife.StrokeTwist = val; break;
                    case "twistsign": ShoulderLife.StrokeTwistSign = val; break;
                    case "beat": ShoulderLife.FlapBeat = val; break;
                    case "hz": ShoulderLife.FlapHz = val; break;
                }
            }
            // Values are formatted with the invariant culture, so they can be pasted back into the
            // command as they are.
            return "Змах на плечі: lag " + ShoulderLife.StrokeLagElbow.ToString("0.##", inv)
                + " laghand " + ShoulderLife.StrokeLagHand.ToString("0.##", inv)
                + " flex " + ShoulderLife.StrokeFlexElbow.ToString("0.##", inv)
                + " flexhand " + ShoulderLife.StrokeFlexHand.ToString("0.##", inv)
                + " fold " + ShoulderLife.StrokeFoldElbow.ToString("0.#", inv)
                + " foldhand " + ShoulderLife.StrokeFoldHand.ToString("0.#", inv)
                + " sweep " + ShoulderLife.StrokeSweep.ToString("0.#", inv)
                + " twist " + ShoulderLife.StrokeTwist.ToString("0.#", inv)
                + " twistsign " + ShoulderLife.StrokeTwistSign.ToString("0", inv)
                + " beat " + ShoulderLife.FlapBeat.ToString("0.#", inv)
                + " hz " + ShoulderLife.FlapHz.ToString("0.##", inv)
                + ". raven stroke <назва> <число> — змінити; raven stroke test [с] — помахати.";
        }

        /// <summary>"raven fit" — shoulder fitting by armor: on/off and a count of what is lifted now.</summary>
        private static string FitCmd(Player p, string[] w)
        {
            // Any other word, or none, changes nothing and only reports.
            string sub = w.Length > 1 ? w[1].ToLowerInvariant() : "";
            if (sub == "off") ShoulderFit.On = false;
            else if (sub == "on") ShoulderFit.On = true;
            else if (sub == "again") ShoulderFit.Remeasure();
            // MinLift and MaxLift are multiplied by 100 for display.
            return "Посадка по броні: " + (ShoulderFit.On ? "увімкнено" : "вимкнено")
                + ". " + ShoulderFit.Info(p) + ". Межі "
                + Mathf.RoundToInt(ShoulderFit.MinLift * 100f) + "…+" + Mathf.RoundToInt(ShoulderFit.MaxLift * 100f) + " см.";
        }

        /// <summary>«raven perch» — the leg tucked back near the neck while the crow sits: show the angle numbers.</summary>
        private static string PerchCmd(string[] w)
        {
            // "swap" flips which leg is used each time it is given.
            if (w.Length > 1 && w[1].ToLowerInvariant() == "swap") ShoulderLife.PerchSwap = !ShoulderLife.PerchSwap;
            else if (w.Length > 1)
            {
                float[] v = { ShoulderLife.PerchHip, ShoulderLife.PerchKnee, ShoulderLife.PerchAnkle, Shoulder.PerchDrop * 100f };
                // Up to four positional numbers: hip, knee, ankle, drop. Missing ones keep their
                // current value, but an unparsable one becomes 0 because TryParse writes 0 on
                // failure. For example, "perch 20 x" gives hip 20 and knee 0.
                for (int i = 1; i < w.Length && i - 1 < v.Length; i++) float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i - 1]);
                // The drop is typed in hundredths of the stored unit and divided by 100 on the way
                // in.
                ShoulderLife.PerchHip = v[0]; ShoulderLife.PerchKnee = v[1]; ShoulderLife.PerchAnkle = v[2]; Shoulder.PerchDrop = v[3] / 100f;
            }
            return "Лапа біля шиї: стегно " + ShoulderLife.PerchHip + "°, коліно " + ShoulderLife.PerchKnee
                + "°, гомілка " + ShoulderLife.PerchAnkle + "°, ворон нижче на "
                + Mathf.RoundToInt(Shoulder.PerchDrop * 100f) + " см" + (ShoulderLife.PerchSwap ? " (інша лапа)" : "")
                + ". Вимкнути згин: raven perch 0 0 0";
        }

        /// <summary>
        /// Only a report; the words after "sit" are not read.
        /// </summary>
        private static string SitCmd(Player p, string[] w)
        {
            return SitSystem.Report(p);
        }

        /// <summary>"raven legs" — bend the legs while flying: off/on, numbers — try new ones.</summary>
        private static string LegsCmd(string[] w)
        {
            // "off" and "on" only switch the flag and leave the angles as they are.
            if (w.Length > 1 && w[1].ToLowerInvariant() == "off") ShoulderLife.LegsOff = true;
            else if (w.Length > 1 && w[1].ToLowerInvariant() == "on") ShoulderLife.LegsOff = false;
            else if (w.Length > 1)
            {
                float[] v = { ShoulderLife.LegHip, ShoulderLife.LegKnee, ShoulderLife.LegAnkle, ShoulderLife.LegToes };
                // Same positional rule as perch: hip, knee, ankle, toes. Missing numbers keep
                // their old value, and unparsable ones become 0.
                for (int i = 1; i < w.Length && i - 1 < v.Length; i++)
                    float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i - 1]);
                ShoulderLife.LegHip = v[0]; ShoulderLife.LegKnee = v[1]; ShoulderLife.LegAnkle = v[2]; ShoulderLife.LegToes = v[3];
                // Giving any numbers also switches the bent legs back on.
                ShoulderLife.LegsOff = false;
            }
            return "Лапи в польоті: " + (ShoulderLife.LegsOff
                ? "як у грі (вимкнено)"
                : "стегно " + ShoulderLife.LegHip + "°, коліно " + ShoulderLife.LegKnee + "°, гомілка " + ShoulderLife.LegAnkle + "°, пальці " + ShoulderLife.LegToes + "°")
                + ". Подивитися: потанцюй (ворони зависнуть над плечем) або купол.";
        }

        // Клітинки плечей у TalmeVik UI: щоб підібрати, як сядуть ворони,
        // не лазячи в Unity Editor.
        private static string CellsCmd(string[] a)
        {
            // Unlike perch and legs, an unparsable value here leaves the old one in place, because
            // the assignment happens only after a successful parse.
            var c = CultureInfo.InvariantCulture;
            float v;
            if (a.Length > 1 && float.TryParse(a[1], NumberStyles.Float, c, out v))
                TalmeVikShoulders.Size = UnityEngine.Mathf.Clamp(v, 16f, 40f);
            if (a.Length > 2 && float.TryParse(a[2], NumberStyles.Float, c, out v))
                TalmeVikShoulders.OutX = UnityEngine.Mathf.Clamp(v, -30f, 30f);
            if (a.Length > 3 && float.TryParse(a[3], NumberStyles.Float, c, out v))
                TalmeVikShoulders.DownY = UnityEngine.Mathf.Clamp(v, -30f, 30f);
            return "Плечі TalmeVik UI: розмір " + TalmeVikShoulders.Size.ToString("0.#", c)
                 + ", назовні " + TalmeVikShoulders.OutX.ToString("0.#", c)
                 + ", вниз " + TalmeVikShoulders.DownY.ToString("0.#", c)
                 + " (raven cells <розмір> <назовні> <вниз>; не зберігається — впиши числа в налаштування)";
        }

        /// <summary>"raven pose fury|scream|heal [out up elbow inOut inUp inElbow shake]" — gifts poses.</summary>
        private static string PoseCmd(Player p, string[] w)
        {
            StringBuilder sb = new StringBuilder();
            // With no pose name, lists every pose in ShoulderLife.Poses in the same form that
            // PoseText prints.
            if (w.Length < 2)
            {
                sb.Append("Пози крил (назовні/вгору/лікоть, внутрішнє крило +назовні/вгору/лікоть, тремтіння):");
                foreach (KeyValuePair<string, ShoulderLife.GiftPose> kv in ShoulderLife.Poses)
                    sb.Append("\n  ").Append(kv.Key).Append(": ").Append(PoseText(kv.Value));
                return sb.ToString();
            }
            string name = w[1].ToLowerInvariant();
            ShoulderLife.GiftPose gp;
            if (!ShoulderLife.Poses.TryGetValue(name, out gp))
                return "Нема такої пози. Є: " + string.Join(", ", new List<string>(ShoulderLife.Poses.Keys).ToArray());
            float[] v = { gp.Out, gp.Up, gp.Elbow, gp.InOut, gp.InUp, gp.InElbow, gp.Shake };
            // Numbers start at the third word and fill out, up, elbow, inner out, inner up, inner
            // elbow and shake in that order. Missing ones keep the pose's values, and unparsable
            // ones become 0.
            for (int i = 2; i < w.Length && i - 2 < v.Length; i++)
                float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i - 2]);
            gp.Out = v[0]; gp.Up = v[1]; gp.Elbow = v[2]; gp.InOut = v[3]; gp.InUp = v[4]; gp.InElbow = v[5]; gp.Shake = v[6];
            // Shows the pose on Munin for 3 seconds. The reply notes when Munin is not on the
            // shoulder to show it.
            ShoulderLife.Moment(p, true, name, 3f);
            return name + ": " + PoseText(gp) + (Shoulder.LifeOf(p, true) == null ? " (Мунін не на плечі — нема на кому показати)" : "");
        }

        /// <summary>
        /// Prints a pose as outer angles, inner angles and shake, separated by bars.
        /// </summary>
        private static string PoseText(ShoulderLife.GiftPose g)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return g.Out.ToString("0.#", inv) + " " + g.Up.ToString("0.#", inv) + " " + g.Elbow.ToString("0.#", inv)
                + " | " + g.InOut.ToString("0.#", inv) + " " + g.InUp.ToString("0.#", inv) + " " + g.InElbow.ToString("0.#", inv)
                + " | " + g.Shake.ToString("0.#", inv);
        }

        /// <summary>"raven sat <0..100> [hugin|munin]" - sets satiety; without a number shows it.</summary>
        private static string SatCmd(string[] w)
        {
            float v = -1f;
            // v starts at -1, but a failed parse sets it to 0; the got flag keeps the no-number
            // case from being treated as a value.
            bool got = w.Length > 1 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            // The raven word comes after the number when there is one. "sat 40 munin" reads index
            // 2, while "sat munin" reads index 1.
            bool munin = Raven(w, got ? 2 : 1);
            ItemDrop.ItemData crow = Trust.Worn(munin);
            if (crow == null) return Plugin.RavenName(munin) + " не на плечі.";
            // Negative numbers only show the current state. Other numbers are clamped to 0–100
            // before setting.
            if (got && v >= 0f) Satiety.Set(crow, Mathf.Clamp(v, 0f, 100f));
            Trust.Food fav = Satiety.FavFood(crow, munin);
            // The favourite food is shown as hidden until Satiety.FavKnown is true, and as not
            // chosen when there is none.
            return Plugin.RavenName(munin) + ": ситість " + Mathf.RoundToInt(Satiety.Value(crow)) + " (" + Satiety.ZoneWord(crow) + "), улюблена: "
                + (fav != null ? fav.Name + (Satiety.FavKnown(crow) ? "" : " (ще прихована)") : "ще не вибрана");
        }

        /// <summary>"raven starve [hugin|munin]" - satiety 0: starving for test.</summary>
        private static string StarveCmd(string[] w)
        {
            bool munin = Raven(w, 1);
            if (Trust.Worn(munin) == null) return Plugin.RavenName(munin) + " не на плечі.";
            // Requires the raven to be worn. The reply quotes the strike penalty and cost
            // multiplier constants rather than reading them from the raven.
            Trust.StarveNow(munin);
            return Plugin.RavenName(munin) + " голодує (ситість 0): понурий, удар −"
                + Mathf.RoundToInt(Trust.StarveStrikePct) + "%, дари ×" + Satiety.Num(Satiety.StarveCostMul)
                + ", клюне за 15 с.";
        }

        /// <summary>"raven gift [hugin|munin]" - the gift from Odin "now", as after the ritual:
        /// levels 3-6, takes one new gift on the spot.</summary>
        private static string GiftCmd(Player p, string[] w)
        {
            bool munin = Raven(w, 1);
            ItemDrop.ItemData crow = Trust.Worn(munin);
            if (crow == null) return Plugin.RavenName(munin) + " не на плечі.";
            int lv = Trust.Level(crow);
            // Accepts trust levels 3 through 6 only; level 7 and above are refused, like levels
            // below 3.
            if (lv < 3 || lv >= 7) return "Дарунки від Одіна бувають на рівнях " + 3 + "–" + 6
                + ", а в " + Plugin.RavenName(munin) + " " + lv + "-й.";
            Outfits.OdinGift(munin, crow);
            // A null result means no new gift was left, and nothing is published or dressed.
            string got = Outfits.TakeNewGift(crow);
            if (got == null) return Plugin.RavenName(munin) + " уже має всі дарунки.";
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            // Publishes both worn ravens, then redresses the local Munin or Hugin model with the
            // raven's new outfit code.
            Outfits.Publish(p, h, m);
            Outfits.Dress(Shoulder.LocalModel(munin), Outfits.Code(crow));
            return "Одін передав " + Plugin.RavenName(munin) + ": " + got + ".";
        }

        /// <summary>"raven eyes" — how bright the ravens' eyes are glowing; "<%>" — for everyone at once
        /// %. of their own shine (1000 — ten times brighter, for tuning in the dark); "off" — back to the levels.</summary>
        private static string EyesCmd(string[] w)
        {
            if (w.Length >= 2)
            {
                float v;
                // A trailing percent sign is trimmed, so "250%" and "250" are the same. The value
                // is clamped to 0–1000.
                if (float.TryParse(w[1].TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    EyeGlow.Override = Mathf.Clamp(v, 0f, 1000f);
                    // Version is bumped on every change of Override, including the switch back to
                    // levels below.
                    EyeGlow.Version++;
                    return "Очі воронів: " + EyeGlow.Override.ToString("0.#", CultureInfo.InvariantCulture)
                        + "% від рідного світіння. Назад за рівнями: raven eyes off";
                }
            }
            if (w.Length >= 2)
            {
                // Any other word (off) — back to glowing over levels, and show how.
                EyeGlow.Override = -1f;
                EyeGlow.Version++;
                return "Очі воронів знову світяться за рівнем довіри: " + EyeGlow.Levels();
            }
            // With no argument, nothing changes and only the description is returned.
            return EyeGlow.Describe();
        }

        private static string TiltCmd(string[] w)
        {
            float mun, hug;
            // If only Munin's angle is given, Hugin keeps its current tilt.
            float a = Shoulder.HuginTilt;
            if (w.Length < 2 || !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out mun))
                return "raven tilt <мунін°> [хугін°]   зараз: Мунін " + Shoulder.MuninTilt + "°, Хугін " + Shoulder.HuginTilt + "°";
            if (w.Length >= 3) float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out a);
            // Both tilts are clamped to ±60 degrees. For example, "tilt 80 -70" saves Munin 60 and
            // Hugin -60.
            mun = Mathf.Clamp(mun, -60f, 60f); hug = Mathf.Clamp(a, -60f, 60f);
            // The save order is Hugin first, then Munin, unlike the order typed. Redraw follows so
            // the change is visible right away.
            Plugin.Instance.SaveTilt(hug, mun);
            Shoulder.Redraw();
            return "Нахил: Мунін " + Shoulder.MuninTilt + "°, Хугін " + Shoulder.HuginTilt + "° (збережено в конфіг)";
        }

        private static string ShoulderCmd(string[] w)
        {
            float sc;
            if (w.Length < 2 || !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out sc))
                return "raven shoulder <розмір> [x y z [rx ry rz]]   зараз: " + Shoulder.Describe();
            // Six slots for x y z rx ry rz, read from the third word on. Unparsable or missing
            // ones stay 0.
            float[] f = new float[6];
            Vector3 pos = Shoulder.Offset, rot = Shoulder.Rotation;
            for (int i = 0; i < 6 && i + 2 < w.Length; i++) float.TryParse(w[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i]);
            // Position is replaced only when all three of x y z are given, and rotation only when
            // all six numbers are. For example, "shoulder 0.5 0 0.1 0" changes position but keeps
            // rotation, while two position numbers alone are ignored.
            if (w.Length >= 5) pos = new Vector3(f[0], f[1], f[2]);
            if (w.Length >= 8) rot = new Vector3(f[3], f[4], f[5]);
            // Scale is clamped to 0.05–2 before saving, and Redraw follows so the ravens move at
            // once.
            sc = Mathf.Clamp(sc, 0.05f, 2f);
            Plugin.Instance.SaveShoulder(sc, pos, rot);
            Shoulder.Redraw();
            return "Ворони на плечах тепер: " + Shoulder.Describe() + " (збережено в конфіг)";
        }
    }
}
