/*
 * Adds a "raven" console command that runs admin actions on the local player's ravens, either on
 * this client or on another player's client through a routed RPC relay. OnConsole lets anyone open
 * the book, puts every other action behind the local admin check, and strips an optional trailing
 * "@Name" target. A line with no target, or one aimed at yourself, goes straight to Run. A line
 * for another player goes to the server (OnAsk), which re-checks the sender against its own admin
 * list, resolves the name to a peer and forwards the line (OnRun); the target runs it and replies
 * directly to the initiator (OnOut). Run splits the line into words and dispatches to small
 * handlers that parse invariant-culture numbers, clamp them, write static tuning fields or item
 * custom data, and return a status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Адмінські команди RavenWatch. Чужому гравцеві команду передає лише
    // сервер, перевіривши ініціатора за своїм adminlist.txt.
    internal static class Commands
    {
        /// <summary>
        /// Only the tab-completion list for the console command: dispatch is decided by the switch
        /// in Run, and a word here without a case there (such as "help" or "book") falls through to
        /// the help text.
        /// </summary>
        private static readonly string[] Words =
        {
            "help", "quick", "visit", "diary", "book", "give", "power", "reroll", "perk",
            "perks", "ready", "info", "shoulder", "tilt", "icons", "trust", "guide", "wings", "stroke",
            "pose", "eyes", "gift", "perf", "cells", "talk", "cross", "emote", "pass",
            "voice", "voices", "gossip", "dummy", "nick", "director", "starve", "sat",
            "legs", "fit", "perch", "sit", "situi", "land", "anim", "flight", "templates", "wingui", "forget", "workshop", "photo", "roost", "test", "sounds", "norov"
        };

        /// <summary>
        /// These names identify the three routed calls, so the strings registered in Register and
        /// used in InvokeRoutedRPC must match exactly on every peer taking part.
        /// </summary>
        private const string RpcAsk = "RavenWatch_AdminCmd";   // гравець → «сервер»
        private const string RpcRun = "RavenWatch_AdminRun";   // «сервер» → потрібний гравець
        private const string RpcOut = "RavenWatch_AdminOut";   // «сервер» → ініціатор

        // Біоми, які гра вже вважає відвіданими (приватне поле Player).
        private static readonly System.Reflection.FieldInfo KnownBiome =
            AccessTools.Field(typeof(Player), "m_knownBiome");
        private static Terminal.ConsoleOptionsFetcher og;

        // ===================================================================
        // Реєстрація
        // ===================================================================
        internal static void Register()
        {
            // Each peer registers all three handlers because the same client can act as initiator
            // (OnOut), target (OnRun) or, when hosting, server (OnAsk); this needs
            // ZRoutedRpc.instance to exist already.
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcRun, OnRun);
            ZRoutedRpc.instance.Register<ZPackage>(RpcOut, OnOut);
        }

        internal static void AddToTerminal()
        {
            // The options callback builds a new List from Words each time, so the console can
            // change the returned list without touching the shared array.
            new Terminal.ConsoleCommand("raven", "[RavenWatch] admin commands for the ravens, see: raven help",
                OnConsole, false, false, false, false, false, false,
                () => new List<string>(Words), false, false, false);
        }

        // Команда консолі «raven …»: для адміна — виконати в себе або,
        // з «@Нік» у кінці, в іншого гравця.
        private static void OnConsole(Terminal.ConsoleEventArgs args)
        {
            // The "book" check comes before the admin gate and only matches exactly two tokens, so
            // "raven book @Name" goes down the admin path; Run has no "book" case, so that returns
            // the help text.
            Terminal ctx = args.Context;

            // Книгу воронів може відкрити будь-хто, і без ворона на плечі.
            if (args.Length == 2 && args[1].ToLowerInvariant() == "book")
            {
                if (Player.m_localPlayer == null)
                    ctx.AddString("raven: персонаж ще не в світі");
                else
                    RavenBook.Open();
                return;
            }

            // Решта — лише для адміна.
            if (!Plugin.IsLocalAdmin())
            { ctx.AddString("raven: лише для адміна сервера"); return; }

            // args[0] is the word "raven" itself, so copying starts at index 1 and only the
            // subcommand and its arguments remain.
            var bits = new List<string>();
            for (int i = 1; i < args.Length; i++) bits.Add(args[i]);

            // Відмітка «@Нік» — виконати в іншого гравця; без відмітки — собі.
            string target = null;
            // Only the last token can be a target. A lone "@" produces an empty name, which the
            // IsNullOrEmpty test below treats as running on yourself.
            if (bits.Count > 0 && bits[bits.Count - 1].StartsWith("@"))
            { target = bits[bits.Count - 1].Substring(1); bits.RemoveAt(bits.Count - 1); }
            // The words are joined back with single spaces because this one string is what travels
            // over the network and what Run splits again.
            string line = string.Join(" ", bits.ToArray());

            // Без цілі чи собі — прямо; іншому гравцеві — через сервер.
            if (string.IsNullOrEmpty(target)
                || (Player.m_localPlayer != null && target == Player.m_localPlayer.GetPlayerName()))
            { ctx.AddString(Run(line)); return; }
            // A self or untargeted run never needs the network; only the relay below depends on
            // the routed RPC instance.
            if (ZRoutedRpc.instance == null)
            { ctx.AddString("raven: немає з'єднання з сервером"); return; }

            // Write order (target, then line) must match the ReadString order in OnAsk, because
            // ZPackage fields are read back in sequence without names.
            var pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcAsk, pkg);
            // This only confirms the request was sent; the real result arrives later through OnOut
            // as a separate message.
            ctx.AddString("raven: надіслано гравцю " + target + "…");
        }

        // Сервер: перевірити, що питає адмін, і переслати команду гравцеві.
        private static void OnAsk(long sender, ZPackage pkg)
        {
            // Non-server peers drop the request, so only the server can relay a command to a third
            // player.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string target = pkg.ReadString();
            string line = pkg.ReadString();
            // The admin check uses the sender id as the server sees it, separate from the
            // initiator's own IsLocalAdmin test, so a client that skips its local gate is still
            // refused here.
            if (!Plugin.IsAdminSender(sender))
            { Reply(sender, "raven: сервер відмовив — тебе немає в adminlist.txt"); return; }

            // Ціль може бути самим хостом — тоді це його власна сесія.
            long to = 0;
            // When the host's own character is the target, its session id is used because the host
            // has no peer entry for itself. The comparison is an exact, case-sensitive name match.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerName() == target)
                to = ZDOMan.GetSessionID();
            else
            {
                var peer = ZNet.instance.GetPeerByPlayerName(target);
                if (peer != null) to = peer.m_uid;
            }
            // Zero is the "not found" sentinel: it stays zero when neither the host name nor any
            // peer matches.
            if (to == 0) { Reply(sender, "raven: гравця " + target + " немає на сервері"); return; }

            var run = new ZPackage();
            // The initiator's id rides in the package so the target can answer it directly through
            // Reply, without another hop through OnAsk.
            run.Write(sender);                // куди нести відповідь
            run.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcRun, run);
        }

        // Гравець: виконай; відповідь — назад тому, хто питав.
        private static void OnRun(long sender, ZPackage pkg)
        {
            // Lines are accepted only from the server peer or from this client's own session (the
            // host routing to itself); anything else is dropped silently, so a client cannot skip
            // the admin check in OnAsk by sending RpcRun directly.
            if (sender != Plugin.ServerPeerId() && sender != ZDOMan.GetSessionID()) return;
            long replyTo = pkg.ReadLong();
            string line = pkg.ReadString();
            // "?" marks a client with no character; Run then returns its "not in the world" text,
            // and that reply still reaches the initiator.
            string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?";
            Reply(replyTo, "[" + me + "] " + Run(line));
        }

        /// <summary>
        /// Shared by the refusal paths in OnAsk and the result path in OnRun; the text is sent as
        /// the only field of an RpcOut package.
        /// </summary>
        private static void Reply(long to, string text)
        {
            var pkg = new ZPackage();
            pkg.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcOut, pkg);
        }

        private static void OnOut(long sender, ZPackage pkg)
        {
            // The text goes to both the console and the chat when each exists, so the reply is
            // visible whichever one the admin is looking at.
            string text = pkg.ReadString();
            if (Console.instance != null) Console.instance.AddString(text);
            if (Chat.instance != null) Chat.instance.AddString(text);
        }

        // ===================================================================
        // Розбір і виконання
        // ===================================================================
        internal static string Run(string line)
        {
            // Splitting on spaces with empty entries removed turns "  give   hugin " into
            // ["give","hugin"]; an empty line gives zero tokens and falls back to "help".
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string cmd = a.Length > 0 ? a[0].ToLowerInvariant() : "help";
            Player p = Player.m_localPlayer;
            // Every case except help may dereference p, so this early return is what lets the
            // handlers below assume a character exists.
            if (p == null && cmd != "help") return "raven: персонаж ще не в світі";

            // Помилка в одній команді (неправильні чи відсутні аргументи)
            // повертається текстом і не ламає решту.
            try
            {
                // Each case returns its own status string; any exception thrown inside a handler,
                // such as a bad index or a null, becomes the catch text instead of stopping the
                // console.
                switch (cmd)
                {
                    // Raven(a, 1) is true only for a second token starting with "m", so "raven
                    // quick" with no name passes false.
                    case "quick": return Plugin.Instance.AdminQuick(Raven(a, 1));
                    case "visit": return Plugin.Instance.AdminVisit(Raven(a, 1));
                    case "diary": return Plugin.Instance.AdminDiary();
                    case "give":  return Give(p, a);
                    case "power": return PowerCmd(p, a);
                    case "reroll": return Reroll(p, a);
                    case "norov": return NorovCmd(p, a);
                    case "perk": return Perk(p, a);
                    case "perks": return Perks.ListIds();
                    // Resetting cooldowns has no argument and no failure text, so the fixed
                    // confirmation is always returned.
                    case "ready":
                        RavenSkills.ResetCooldowns();
                        return "Перезарядки дарів і образи воронів (очікування, щоб знову посадити на плече) скинуто.";
                    case "trust": return TrustCmd(a);
                    // Reload runs before RetryIcons, so the retry works from freshly loaded icons;
                    // the returned text comes from RetryIcons.
                    case "icons": AbilityIcons.Reload(); return "Іконки воронів з моделей: " + RavenItem.RetryIcons();
                    case "info":  return Info(p);
                    case "shoulder": return ShoulderCmd(a);
                    case "tilt": return TiltCmd(a);
                    case "wings": return WingsCmd(a);
                    case "stroke": return StrokeCmd(p, a);
                    case "cells": return CellsCmd(a);
                    case "director": return Director.Describe();
                    // The talk, pass, emote and cross commands pass a lowercased second token;
                    // talk and cross have default words, while pass and emote pass null when no
                    // token is given.
                    case "talk": return RavenTalk.Force(p, a.Length > 1 ? a[1].ToLowerInvariant() : "idle");
                    case "dummy": return Dummy.Cmd(p, a);
                    case "gossip": return Gossip.Cmd(p);
                    case "voice": return Voice.Cmd(p, a);
                    case "voices": return Voice.Samples(p, a);
                    case "pass": return PassTalk.Force(p, a.Length > 1 ? a[1].ToLowerInvariant() : null);
                    case "emote": return EmoteTalk.Force(p, a.Length > 1 ? a[1].ToLowerInvariant() : null);
                    case "cross": return CrossTalk.Force(p, a.Length > 1 ? a[1].ToLowerInvariant() : "greet");
                    // The second token picks the raven by its first letter ("m" means Munin), and
                    // the third token, if present, is passed unchanged as the nick text.
                    case "nick": return Nicks.Cmd(p, a.Length > 1 && a[1].ToLowerInvariant().StartsWith("m"), a.Length > 2 ? a[2] : null);
                    case "guide": return Guide.Reset(p);
                    case "eyes": return EyesCmd(a);
                    case "pose": return PoseCmd(p, a);
                    case "legs": return LegsCmd(a);
                    case "sit": return SitCmd(p, a);
                    case "fit": return FitCmd(p, a);
                    case "perch": return PerchCmd(a);
                    // "anim log" flips the logging flag before the report is built, so the same
                    // call shows the new state; plain "anim" only reports.
                    case "anim":
                        if (a.Length > 1 && a[1].ToLowerInvariant() == "log")
                            AnimDirector.LogOn = !AnimDirector.LogOn;
                        return AnimDirector.Report(p);
                    // Each panel command follows the same pattern: toggle DevPanel with its own
                    // integer argument, then return DevPanel.Said() as the status text.
                    case "test":
                        DevPanel.Toggle(-1);
                        return DevPanel.Said();
                    case "sounds":
                        DevPanel.Toggle(1);
                        return DevPanel.Said();
                    case "wingui":
                        DevPanel.Toggle(4);
                        return DevPanel.Said();
                    case "land":
                        DevPanel.Toggle(0);
                        return DevPanel.Said();
                    case "flight":
                        DevPanel.Toggle(3);
                        return DevPanel.Said();
                    case "templates":
                        DevPanel.Toggle(6);
                        return DevPanel.Said();
                    case "situi":
                        DevPanel.Toggle(10);
                        return DevPanel.Said();
                    case "gift": return GiftCmd(p, a);
                    case "forget": return ForgetCmd(p, a);
                    case "workshop":
                        DevPanel.Toggle(5);
                        return DevPanel.Said();
    case "photo":
                        DevPanel.Toggle(9);
                        return DevPanel.Said();
                    case "roost":
                        return Perches.CallAll(p);
                    case "starve": return StarveCmd(a);
                    case "sat": return SatCmd(a);
                    case "perf": return Perf.Start(10f);
                    // Unknown words, "help" and "book" (which only OnConsole handles) all end
                    // here.
                    default:      return Help();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, so the stack trace never reaches the
                // console or the remote initiator.
                return "raven: помилка — " + ex.Message;
            }
        }

        private static string ForgetCmd(Player p, string[] a)
        {
            // With no biome given, the usage text lists every Heightmap.Biome enum name, including
            // None and All, which the loop below rejects.
            if (a.Length < 2)
                return "raven forget <біом> [біом…] — напр. raven forget Mistlands AshLands\n"
                     + "Біоми: " + string.Join(", ", System.Enum.GetNames(typeof(Heightmap.Biome)));
            var bags = new List<ItemDrop.ItemData>();
            ItemDrop.ItemData h, c;
            // Worn ravens are collected first, then inventory ravens; the Contains check stops a
            // worn item that also shows up in the inventory from being counted and wiped twice.
            RavenItem.Worn(p, out h, out c);
            if (h != null) bags.Add(h);
            if (c != null) bags.Add(c);
            bool t;
            foreach (var it in ((Humanoid)p).GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out t) && !bags.Contains(it)) bags.Add(it);

            // The private known-biome set is read through reflection; if the field is missing or
            // is not a HashSet<string>, hs is null and the game-side removal count stays 0.
            var hs = KnownBiome != null ? KnownBiome.GetValue(p) as HashSet<string> : null;
            var lines = new List<string>();
            for (int i = 1; i < a.Length; i++)
            {
                string arg = a[i];
                // Tokens starting with "@" are skipped so a leftover target tag is not reported as
                // an unknown biome.
                if (arg.StartsWith("@")) continue;
                string biome = null;
                // A case-insensitive match against the enum names yields the canonical spelling,
                // for example "ashlands" becomes "AshLands", which is then used for every lookup
                // below.
                foreach (string b in System.Enum.GetNames(typeof(Heightmap.Biome)))
                    if (string.Equals(b, arg, StringComparison.OrdinalIgnoreCase)) biome = b;
                if (biome == null || biome == "None" || biome == "All")
                { lines.Add(arg + ": такого біому нема"); continue; }

                int mem = 0;
                // Memory.Forget returns a count per raven, and the counts are summed, so the
                // report shows how many memories all collected ravens lost together.
                foreach (var bag in bags) mem += Memory.Forget(bag, biome);
                bool visit = Power.ForgetPlace(p, biome);
                // The known-biome set may hold the "$biome_" token, its localized text or the bare
                // name, so all three forms are removed; for AshLands the token is
                // "$biome_ashlands".
                string token = "$biome_" + biome.ToLowerInvariant();
                string local = Localization.instance != null
                    ? Localization.instance.Localize(token) : token;
                int n = hs != null
                    ? hs.RemoveWhere(k => k == token || k == local
                                         || string.Equals(k, biome, StringComparison.OrdinalIgnoreCase))
                    : 0;
                lines.Add(biome + ": спогадів воронів " + mem + ", перший візит "
                    + (visit ? "скинуто" : "не було") + ", гра забула біом: " + (n > 0 ? "так" : "ні"));
            }
            // bags.Count counts worn and carried ravens together, without duplicates.
            return "Ворони забули (" + bags.Count + " ворон(и) у тебе):\n" + string.Join("\n", lines.ToArray())
                + "\nЗбережеться разом із персонажем (вихід чи автозбереження).";
        }

        /// <summary>
        /// Pure text with no side effects; it is also returned for unknown subcommands and when Run
        /// gets no tokens.
        /// </summary>
        private static string Help() =>
            "RavenWatch, команди адміна (в кінці можна дописати @Нік — виконати в іншого гравця):\n" +
            "  raven quick [hugin|munin]  — швидкий ворон прямо зараз\n" +
            "  raven visit [hugin|munin]  — звичайний ворон прямо зараз\n" +
            "  raven diary                — що Хугін зараз знає про останні хвилини\n" +
            "  raven book                — відкрити Книгу воронів (може будь-хто, і без ворона)\n" +
            "  raven workshop            — Майстерня (вкладка тестового вікна): своя модель з деталей гри\n" +
            "  raven give hugin|munin|stone [кількість] — видати предмет\n" +
            "  raven power hugin|munin|all <число>       — встановити силу ворона (до межі його рівня довіри)\n" +
            "  raven trust hugin|munin <рівень> [очки]  — встановити рівень довіри й очки\n" +
            "  raven reroll [hugin|munin]              — перекинути благо й тягар\n" +
            "  raven perk hugin|munin <благо> <тягар>  — задати точні благо й тягар (список: raven perks)\n" +
            "  raven ready                             — скинути перезарядки, Останній шанс, образи воронів і денне годування\n" +
            "  raven info                              — ворони на тобі: благо й тягар, сила, перезарядки\n" +
            "  raven forget <біом> [біом…]             — ворони й гра забувають землю (напр. AshLands): знову «вперше тут»\n" +
            "  raven shoulder <розмір> [x y z [rx ry rz]] — підібрати, як ворон сидить на плечі (зберігається в конфіг)\n" +
            "  raven tilt <мунін°> [хугін°]             — нахил воронів убік від голови (мінус — до голови)\n" +
            "  raven pose [fury|scream|heal [назовні вгору лікоть [внутр. назовні вгору лікоть [тремтіння]]]] — крила Муніна під дари: показати 3 с, з числами — змінити (до перезапуску)\n" +
            "  raven gift [hugin|munin]                — дарунок від Одіна прямо зараз, як після ритуалу (рівні 3–6)\n" +
            "  raven starve [hugin|munin]              — ситість 0: ворон голодує, перше клювання за 15 с\n" +
            "  raven sat <0-100> [hugin|munin]         — задати ситість (без числа: показати її й улюблену їжу)\n" +
            "  raven fit [on|off|again]                — посадка на плечі по броні/одягу: скільки піднято зараз; again — переміряти\n" +
            "  raven perch [стегно коліно гомілка [опустити см]|swap] — зігнута лапа біля шиї, коли ворон сидить; swap — інша лапа\n" +
            "  raven anim [log]                        — режисер анімацій: що зараз робить кожен ворон і хто його веде; log — лог переходів увімк/вимк\n" +
            "  raven test                              — тестове вікно: Посадка, Політ, Шаблони, Змах крил, Майстерня, Звуки, Пасивки (F8 — мишка: вікно / гра)\n" +
            "  raven land / flight / templates / wingui / workshop / sounds — те саме вікно одразу на своїй вкладці\n" +
            "  raven legs [стегно коліно гомілка пальці|off|on] — лапи в польоті (купол, удар): підтягнуті назад; числа — спробувати (до перезапуску)\n" +
            "  raven eyes [відсоток|off]                — світіння очей воронів: без числа — що в матеріалі (і в лог), з числом — усім стільки %, off — назад за рівнями довіри\n" +
            "  raven icons                             — заново зняти іконки воронів (або взяти твої з config/RavenWatch/icons)\n";

        /// <summary>
        /// True only when token i exists and starts with "m" in any case ("munin", "M", "mun"); a
        /// missing or other token gives false, so Hugin is the default everywhere this is used.
        /// </summary>
        private static bool Raven(string[] a, int i) =>
            a.Length > i && a[i].ToLowerInvariant().StartsWith("m");

        /// <summary>
        /// Needs at least the item word; only the first letter of that word picks the prefab.
        /// </summary>
        private static string Give(Player p, string[] a)
        {
            if (a.Length < 2) return "raven give hugin|munin|stone [кількість]";
            string k = a[1].ToLowerInvariant();
            GameObject prefab = k.StartsWith("h") ? RavenItem.Hugin
                              : k.StartsWith("m") ? RavenItem.Munin
                              : k.StartsWith("s") ? RavenItem.Reroll : null;
            if (prefab == null) return "raven give: hugin, munin або stone";
            int count = 1;
            // A failed TryParse sets count to 0, which the clamp raises to 1; "raven give stone
            // 50" is capped to 20.
            if (a.Length > 2) int.TryParse(a[2], out count);
            count = Mathf.Clamp(count, 1, 20);
            int added = 0;
            // Якщо сумка не візьме — кидаємо предмет біля персонажа.
            for (int i = 0; i < count; i++)
            {
                // Items are added one at a time, so a bag that fills up part way keeps what fit
                // and the rest are spawned one metre forward and one metre up from the player.
                if (p.GetInventory().AddItem(prefab, 1)) added++;
                else
                {
                    UnityEngine.Object.Instantiate(prefab,
                        p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                    added++;
                }
            }
            // Both branches increment added, so it always equals count; the name shown is the
            // prefab's raw shared name.
            return "Видано: " + prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name + " ×" + added;
        }

        /// <summary>
        /// A worn raven of the requested kind wins; otherwise the first matching raven in the
        /// inventory is returned, and null if there is none.
        /// </summary>
        private static ItemDrop.ItemData Find(Player p, bool munin)
        {
            ItemDrop.ItemData h, c;
            RavenItem.Worn(p, out h, out c);
            ItemDrop.ItemData worn = munin ? c : h;
            if (worn != null) return worn;
            bool is_munin;
            foreach (var it in ((Humanoid)p).GetInventory().GetAllItems())
                if (RavenItem.IsRaven(it, out is_munin) && is_munin == munin) return it;
            return null;
        }

        // Клітинки плечей у TalmeVik UI: щоб підібрати, як сядуть ворони,
        // не лазячи в Unity Editor.
        private static string CellsCmd(string[] a)
        {
            // Each of the three numbers is parsed on its own and clamped, so "raven cells 50 x 5"
            // sets Size to 40, leaves OutX unchanged and sets DownY to 5; the values are only kept
            // in the static fields.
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

        private static string PowerCmd(Player p, string[] a)
        {
            // The loop visits Hugin, then Munin. "all" sets both; any other word selects by
            // Raven(a, 1), so a word not starting with "m" selects Hugin.
            float v;
            if (a.Length < 3 || !float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return "raven power hugin|munin|all <число>";
            string who = a[1].ToLowerInvariant();
            var done = new List<string>();
            foreach (bool munin in new[] { false, true })
                if (who == "all" || Raven(a, 1) == munin)
                {
                    ItemDrop.ItemData it = Find(p, munin);
                    if (it == null) continue;
                    Power.SetValue(it, v);             // зажимає до межі рівня довіри
                    // Power is read back after SetValue and floored, so the reply shows the value
                    // actually stored, not the number typed.
                    done.Add(Plugin.RavenName(munin) + ": " + Mathf.FloorToInt(Power.Get(it)));
                }
            return done.Count > 0 ? "Сила — " + string.Join(", ", done.ToArray())
                                  : "Такого ворона немає ні на тобі, ні в сумці.";
        }

        private static string Reroll(Player p, string[] a)
        {
            // With no name given, Munin is chosen only when Hugin is not worn and Munin is; in
            // every other case Hugin is chosen, and Find may still pick a carried raven.
            ItemDrop.ItemData h, c;
            RavenItem.Worn(p, out h, out c);
            bool munin = a.Length > 1 ? Raven(a, 1) : (h == null && c != null);
            ItemDrop.ItemData it = Find(p, munin);
            if (it == null) return "Такого ворона немає ні на тобі, ні в сумці.";
            Perks.Roll(it, munin);
            return Plugin.RavenName(munin) + ": " + Perks.Short(it);
        }

        private static string NorovCmd(Player p, string[] a)
        {
            // With no arguments, the characters, knacks and quirks are listed as "id (name)"
            // lists, so the admin can see the ids the arguments below expect.
            if (a.Length < 2)
            {
                var ch = "";
                foreach (var c in Norov.Characters) ch += (ch.Length > 0 ? ", " : "") + c.Id + " (" + c.Name + ")";
                var kn = "";
                foreach (var k in Norov.Knacks) kn += (kn.Length > 0 ? ", " : "") + k.Id + " (" + k.NameH + ")";
                var qr = "";
                foreach (var q in Norov.QuirkList) qr += (qr.Length > 0 ? ", " : "") + q.Id + " (" + q.Name + ")";
                return "raven norov h|m [характер|-] [хист|-] [примха|-]\nХарактери: " + ch
                     + "\nХисти: " + kn + "\nПримхи: " + qr;
            }
            bool munin = Raven(a, 1);
            ItemDrop.ItemData it = Find(p, munin);
            if (it == null) return "Такого ворона немає ні на тобі, ні в сумці.";
            // Норов чужого ворона міняє лише його господар.
            if (Trust.Stranger(it, p)) return "Це чужий ворон: його норов міняє лише господар.";
            // A "-" or a missing token leaves that part to the fresh roll below instead of forcing
            // an id.
            string ch2 = a.Length > 2 && a[2] != "-" ? a[2] : null;
            string kn2 = a.Length > 3 && a[3] != "-" ? a[3] : null;
            string qr2 = a.Length > 4 && a[4] != "-" ? a[4] : null;
            // Every given id is checked before Reroll, so one bad id returns an error and leaves
            // the raven untouched.
            if (ch2 != null && Norov.CharById(ch2) == null) return "Нема характеру «" + ch2 + "».";
            if (kn2 != null && Norov.KnackById(kn2) == null) return "Нема хисту «" + kn2 + "».";
            if (qr2 != null && Norov.QuirkById(qr2) == null) return "Нема примхи «" + qr2 + "».";
            // Everything is re-rolled first and then only the given parts are overwritten, so
            // "raven norov m - brave" keeps the freshly rolled character and quirk.
            Norov.Reroll(p, it, munin);              // спершу перекинути все
            if (ch2 != null) it.m_customData["RavenWatch_char"] = ch2;
            if (kn2 != null) it.m_customData["RavenWatch_knack"] = kn2;
            if (qr2 != null)
            {
                it.m_customData["RavenWatch_quirks"] = qr2;
                Quirks.Rolled(it, munin);            // свіжа примха — нехай покаже себе
            }
            // The backup is saved only after all custom-data writes, so it holds the final
            // combination.
            Backup.Save(p, it);
            return Plugin.RavenName(munin) + ": " + Norov.CharOf(it).Name + " · "
                + Norov.KnackOf(it).Name(munin) + " · " + Norov.QuirkOf(it).Name
                + " (характер розкрито на " + Mathf.RoundToInt(Norov.Shows(it) * 100f) + "%)";
        }

        private static string Perk(Player p, string[] a)
        {
            // Both perk names are required; Perks.SetExact returns an error text or null, and null
            // means success, so the short perk summary is shown.
            if (a.Length < 4) return "raven perk hugin|munin <благо> <тягар> — список назв: raven perks";
            bool munin = Raven(a, 1);
            ItemDrop.ItemData it = Find(p, munin);
            if (it == null) return "Такого ворона немає ні на тобі, ні в сумці.";
            string err = Perks.SetExact(it, munin, a[2], a[3]);
            return err ?? Plugin.RavenName(munin) + ": " + Perks.Short(it);
        }

        private static string Info(Player p)
        {
            // Only worn ravens are reported, not those in the bag. Power is floored and the trust
            // strength limit is rounded, as in "12/30".
            ItemDrop.ItemData h, c;
            RavenItem.Worn(p, out h, out c);
            if (h == null && c == null) return "На тобі немає воронів.";
            string s = "";
            if (h != null)
                s += "Хугін: " + Perks.Short(h) + "; сила "
                     + Mathf.FloorToInt(Power.Get(h)) + "/" + Mathf.RoundToInt(Trust.Strength(h)) + "\n";
            if (c != null)
                s += "Мунін: " + Perks.Short(c) + "; сила "
                     + Mathf.FloorToInt(Power.Get(c)) + "/" + Mathf.RoundToInt(Trust.Strength(c)) + "\n";
            return s + RavenSkills.CooldownReport();
        }

        private static string TrustCmd(string[] a)
        {
            // The level is passed to Trust.SetLevel without a range check here. Points default to
            // 0, and an unparsable points token also gives 0 because TryParse writes zero on
            // failure.
            int level;
            if (a.Length < 3 || !int.TryParse(a[2], out level))
                return "raven trust hugin|munin <рівень 1-" + Trust.MaxLevel + "> [очки]";
            bool munin = Raven(a, 1);
            // Unlike power and perk, this works only on a raven currently worn, not one in the
            // bag.
            ItemDrop.ItemData it = Trust.Worn(munin);
            if (it == null) return Plugin.RavenName(munin) + " зараз не на тобі.";
            float points = 0f;
            if (a.Length >= 4) float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out points);
            Trust.SetLevel(it, level, points);
            return Plugin.RavenName(munin) + ": довіра рівня " + Trust.Level(it)
                + ", очки " + Mathf.FloorToInt(Trust.Points(it)) + "/" + Mathf.RoundToInt(Trust.Need(it))
                + ", запас сили " + Mathf.RoundToInt(Trust.Strength(it)) + ".";
        }

        private static string WingsCmd(string[] a)
        {
            // Missing or unparsable angles switch the test pose off, so plain "raven wings" works
            // as the off switch. The elbow angle defaults to 0.
            float o, u;
            float el = 0f;
            if (a.Length < 3
                || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out o)
                || !float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out u))
            {
                ShoulderLife.TestWings = false;
                return "raven wings <назовні°> <вгору°> [лікоть°] — показати крила в цій позі; без чисел — вимкнути. Зараз: махи при стрибку й ударі, розправлені у Злеті, відведені назад у Муніна на бігу під Крилами.";
            }
            if (a.Length >= 4) float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out el);
            // The flag is set together with the three angles, so the pose uses this call's values.
            ShoulderLife.TestWings = true;
            ShoulderLife.TestOut = o;
            ShoulderLife.TestUp = u;
            ShoulderLife.TestElbow = el;
            return "Крила: назовні " + o + "°, вгору " + u + "°, лікоть " + el + "°. Вимкнути: raven wings";
        }

        private static string StrokeCmd(Player p, string[] a)
        {
            var ci = CultureInfo.InvariantCulture;
            // "test" makes every raven on a shoulder flap, for the given number or 3 by default.
            // Any other name with a number sets the matching field, and an unknown name is ignored
            // silently.
            string name = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            float v = 0f;
            bool has = a.Length > 2 && float.TryParse(a[2], NumberStyles.Float, ci, out v);
            if (name == "test")
            {
                foreach (bool munin in new[] { false, true })
                {
                    var l = Shoulder.LifeOf(p, munin);
                    if (l != null) l.Flap(has ? v : 3f);
                }
            }
            else if (has)
            {
                switch (name)
                {
                    case "lag": ShoulderLife.StrokeLagElbow = v; break;
                    case "laghand": ShoulderLife.StrokeLagHand = v; break;
                    case "flex": ShoulderLife.StrokeFlexElbow = v; break;
                    case "flexhand": ShoulderLife.StrokeFlexHand = v; break;
                    case "fold": ShoulderLife.StrokeFoldElbow = v; break;
                    case "foldhand": ShoulderLife.StrokeFoldHand = v; break;
                    case "sweep": ShoulderLife.StrokeSweep = v; break;
                    case "twist": ShoulderLife.StrokeTwist = v; break;
                    case "twistsign": ShoulderLife.StrokeTwistSign = v; break;
                    case "beat": ShoulderLife.FlapBeat = v; break;
                    case "hz": ShoulderLife.FlapHz = v; break;
                }
            }
            // The full set of current values is always returned, so a bare "raven stroke" also
            // works as a status read-out.
            return "Змах на плечі: lag " + ShoulderLife.StrokeLagElbow.ToString("0.##", ci)
                 + " laghand " + ShoulderLife.StrokeLagHand.ToString("0.##", ci)
                 + " flex " + ShoulderLife.StrokeFlexElbow.ToString("0.##", ci)
                 + " flexhand " + ShoulderLife.StrokeFlexHand.ToString("0.##", ci)
                 + " fold " + ShoulderLife.StrokeFoldElbow.ToString("0.#", ci)
                 + " foldhand " + ShoulderLife.StrokeFoldHand.ToString("0.#", ci)
                 + " sweep " + ShoulderLife.StrokeSweep.ToString("0.#", ci)
                 + " twist " + ShoulderLife.StrokeTwist.ToString("0.#", ci)
                 + " twistsign " + ShoulderLife.StrokeTwistSign.ToString("0", ci)
                 + " beat " + ShoulderLife.FlapBeat.ToString("0.#", ci)
                 + " hz " + ShoulderLife.FlapHz.ToString("0.##", ci)
                 + ". raven stroke <назва> <число> — змінити; raven stroke test [с] — помахати.";
        }

        private static string FitCmd(Player p, string[] a)
        {
            // Only "off", "on" and "again" change anything; any other word just reports.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            if (sub == "off") ShoulderFit.On = false;
            else if (sub == "on") ShoulderFit.On = true;
            else if (sub == "again") ShoulderFit.Remeasure();
            // MinLift and MaxLift are multiplied by 100 and shown in centimetres, so they are
            // stored in metres.
            return "Посадка по броні: " + (ShoulderFit.On ? "увімкнено" : "вимкнено") + ". "
                 + ShoulderFit.Info(p) + ". Межі " + Mathf.RoundToInt(ShoulderFit.MinLift * 100f)
                 + "…+" + Mathf.RoundToInt(ShoulderFit.MaxLift * 100f) + " см.";
        }

        private static string PerchCmd(string[] a)
        {
            // "swap" toggles which leg bends, and is checked before the numeric path so it is
            // never parsed as a number.
            if (a.Length > 1 && a[1].ToLowerInvariant() == "swap")
                ShoulderLife.PerchSwap = !ShoulderLife.PerchSwap;
            else if (a.Length > 1)
            {
                // Поточне за незаданим — щоб «raven perch 50» не зітер інше.
                float[] v = { ShoulderLife.PerchHip, ShoulderLife.PerchKnee, ShoulderLife.PerchAnkle, Shoulder.PerchDrop * 100f };
                // Slots are hip, knee, ankle and drop in centimetres; tokens past the fourth are
                // ignored. A token that fails to parse sets its slot to 0, because TryParse writes
                // zero on failure.
                for (int i = 1; i < a.Length && i - 1 < v.Length; i++)
                    float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i - 1]);
                ShoulderLife.PerchHip = v[0]; ShoulderLife.PerchKnee = v[1];
                // The drop is stored in metres and shown in centimetres, so "raven perch 40 60 30
                // 5" stores 0.05.
                ShoulderLife.PerchAnkle = v[2]; Shoulder.PerchDrop = v[3] / 100f;
            }
            return "Лапа біля шиї: стегно " + ShoulderLife.PerchHip + "°, коліно " + ShoulderLife.PerchKnee
                 + "°, гомілка " + ShoulderLife.PerchAnkle + "°, ворон нижче на " + Mathf.RoundToInt(Shoulder.PerchDrop * 100f)
                 + " см" + (ShoulderLife.PerchSwap ? " (інша лапа)" : "") + ". Вимкнути згин: raven perch 0 0 0";
        }

        private static string SitCmd(Player p, string[] a)
        {
            // Any arguments are ignored; the report comes entirely from SitSystem.
            return SitSystem.Report(p);
        }

        private static string LegsCmd(string[] a)
        {
            // Setting numbers also clears LegsOff, so a numeric command always takes effect even
            // after "off".
            if (a.Length > 1 && a[1].ToLowerInvariant() == "off") ShoulderLife.LegsOff = true;
            else if (a.Length > 1 && a[1].ToLowerInvariant() == "on") ShoulderLife.LegsOff = false;
            else if (a.Length > 1)
            {
                // Поточне за незаданим — щоб «raven legs 0» не зітер гомілку.
                float[] v = { ShoulderLife.LegHip, ShoulderLife.LegKnee, ShoulderLife.LegAnkle, ShoulderLife.LegToes };
                // Same slot rule as perch: missing tokens keep their current value, and unparsable
                // ones become 0.
                for (int i = 1; i < a.Length && i - 1 < v.Length; i++)
                    float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i - 1]);
                ShoulderLife.LegHip = v[0]; ShoulderLife.LegKnee = v[1];
                ShoulderLife.LegAnkle = v[2]; ShoulderLife.LegToes = v[3];
                ShoulderLife.LegsOff = false;
            }
            return "Лапи в польоті: " + (ShoulderLife.LegsOff ? "як у грі (вимкнено)"
                 : "стегно " + ShoulderLife.LegHip + "°, коліно " + ShoulderLife.LegKnee
                 + "°, гомілка " + ShoulderLife.LegAnkle + "°, пальці " + ShoulderLife.LegToes + "°")
                 + ". Подивитися: потанцюй (ворони зависнуть над плечем) або купол.";
        }

        // Крила Муніна під дари: показати позу на 3 секунди, щоб підібрати на
        // око (так само, як «raven stroke»). Без аргументів — перелік поз.
        private static string PoseCmd(Player p, string[] a)
        {
            // With no pose name, every entry of ShoulderLife.Poses is listed in PoseText form.
            // With a name, the following numbers map onto its seven fields, and the pose is then
            // shown on Munin for 3 seconds.
            var ci = CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (a.Length < 2)
            {
                sb.Append("Пози крил (назовні/вгору/лікоть, внутрішнє крило +назовні/вгору/лікоть, тремтіння):");
                foreach (var kv in ShoulderLife.Poses)
                    sb.Append("\n  ").Append(kv.Key).Append(": ").Append(PoseText(kv.Value));
                return sb.ToString();
            }
            string n = a[1].ToLowerInvariant();
            ShoulderLife.GiftPose g;
            // Pose names are matched in lowercase against the dictionary keys; an unknown name
            // returns the key list.
            if (!ShoulderLife.Poses.TryGetValue(n, out g))
                return "Нема такої пози. Є: " + string.Join(", ", new List<string>(ShoulderLife.Poses.Keys).ToArray());
            // Є числа — міняємо: raven pose fury -12 -12 0 70 145 0 3.
            float[] v = { g.Out, g.Up, g.Elbow, g.InOut, g.InUp, g.InElbow, g.Shake };
            // Token 2 onward fills Out, Up, Elbow, InOut, InUp, InElbow and Shake in that order;
            // fields without a token keep their values, and unparsable tokens become 0.
            for (int i = 2; i < a.Length && i - 2 < v.Length; i++)
                float.TryParse(a[i], NumberStyles.Float, ci, out v[i - 2]);
            g.Out = v[0]; g.Up = v[1]; g.Elbow = v[2]; g.InOut = v[3]; g.InUp = v[4]; g.InElbow = v[5]; g.Shake = v[6];
            ShoulderLife.Moment(p, true, n, 3f);          // true — завжди Мунін
            // The pose text is returned even when Munin is not on the shoulder; the note only says
            // there was nothing to animate.
            return n + ": " + PoseText(g)
                 + (Shoulder.LifeOf(p, true) == null ? " (Мунін не на плечі — нема на кому показати)" : "");
        }

        /// <summary>
        /// Format is "out up elbow | inner out up elbow | shake", one decimal, invariant culture,
        /// the same order the pose command accepts.
        /// </summary>
        private static string PoseText(ShoulderLife.GiftPose g)
        {
            var ci = CultureInfo.InvariantCulture;
            return g.Out.ToString("0.#", ci) + " " + g.Up.ToString("0.#", ci) + " " + g.Elbow.ToString("0.#", ci)
                 + " | " + g.InOut.ToString("0.#", ci) + " " + g.InUp.ToString("0.#", ci) + " " + g.InElbow.ToString("0.#", ci)
                 + " | " + g.Shake.ToString("0.#", ci);
        }

        // Ситість: «raven sat 0 munin» — задати, «raven sat» — подивитися.
        private static string SatCmd(string[] a)
        {
            // If the first argument is a number, the raven name is read from the next token,
            // otherwise from the first: "raven sat munin" shows Munin, "raven sat 0 munin" sets
            // Munin to 0.
            string nums = a.Length > 1 ? a[1] : null;
            float v = -1f;
            bool hasNum = nums != null && float.TryParse(nums, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            bool munin = Raven(a, hasNum ? 2 : 1);
            ItemDrop.ItemData it = Trust.Worn(munin);
            if (it == null) return Plugin.RavenName(munin) + " не на плечі.";
            // A negative number is parsed but not applied, so it only shows the value; "raven sat
            // 150" is clamped to 100.
            if (hasNum && v >= 0f) Satiety.Set(it, Mathf.Clamp(v, 0f, 100f));
            Trust.Food fav = Satiety.FavFood(it, munin);
            // The favourite food reads "not chosen yet" when FavFood returns null, and is marked
            // hidden until FavKnown is true.
            return Plugin.RavenName(munin) + ": ситість " + Mathf.RoundToInt(Satiety.Value(it))
                 + " (" + Satiety.ZoneWord(it) + "), улюблена: "
                 + (fav != null ? fav.Name + (Satiety.FavKnown(it) ? "" : " (ще прихована)") : "ще не вибрана");
        }

        // «raven starve» — ситість 0: ворон голодує, доки його не нагодуєш.
        private static string StarveCmd(string[] a)
        {
            // Works only on a worn raven; the reply states the starvation penalties using
            // Trust.StarveStrikePct and Satiety.StarveCostMul.
            bool munin = Raven(a, 1);
            ItemDrop.ItemData it = Trust.Worn(munin);
            if (it == null) return Plugin.RavenName(munin) + " не на плечі.";
            Trust.StarveNow(munin);
            return Plugin.RavenName(munin) + " голодує (ситість 0): понурий, удар −"
                 + Mathf.RoundToInt(Trust.StarveStrikePct) + "%, дари ×"
                 + Satiety.Num(Satiety.StarveCostMul) + ", клюне за 15 с.";
        }

        /// <summary>
        /// Gifts are allowed only at trust levels 3 to 6; level 7 or above, or below 3, returns the
        /// refusal text with the current level.
        /// </summary>
        private static string GiftCmd(Player p, string[] a)
        {
            bool munin = Raven(a, 1);
            ItemDrop.ItemData it = Trust.Worn(munin);
            if (it == null) return Plugin.RavenName(munin) + " не на плечі.";
            int level = Trust.Level(it);
            if (level < 3 || level >= 7)
                return "Дарунки від Одіна бувають на рівнях "
                     + 3 + "–" + 6 + ", а в " + Plugin.RavenName(munin) + " " + level + "-й.";
            // OdinGift runs first, then TakeNewGift returns the new gift's name or null, and null
            // means every gift is already owned.
            Outfits.OdinGift(munin, it);
            string now = Outfits.TakeNewGift(it);
            if (now == null) return Plugin.RavenName(munin) + " уже має всі дарунки.";
            ItemDrop.ItemData h, c;
            RavenItem.Worn(p, out h, out c);
            // Publish gets both worn ravens, looked up again here, not only the one that received
            // the gift.
            Outfits.Publish(p, h, c);
            // Вдягнути з першого ж кадру, а не чекати опитування в Update.
            Outfits.Dress(Shoulder.LocalModel(munin), Outfits.Code(it));
            return "Одін передав " + Plugin.RavenName(munin) + ": " + now + ".";
        }

        // Світіння очей воронів: «raven eyes» — що в матеріалі й знімок у лог,
        // «raven eyes 200» — усім по 200% від рідного, «raven eyes off» —
        // назад за рівнями довіри. До перезапуску.
        private static string EyesCmd(string[] a)
        {
            if (a.Length >= 2)
            {
                // A trailing "%" is trimmed, so "200%" and "200" both parse to 200, clamped to 0
                // to 1000.
                string num = a[1].TrimEnd('%');
                float v;
                if (float.TryParse(num, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out v))
                {
                    EyeGlow.Override = UnityEngine.Mathf.Clamp(v, 0f, 1000f);
                    EyeGlow.Version++;
                    return "Очі воронів: "
                         + EyeGlow.Override.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                         + "% від рідного світіння. Назад за рівнями: raven eyes off";
                }
                // Any token that is not a number, "off" included, resets the override to -1.
                // Version is bumped on both changes.
                EyeGlow.Override = -1f;
                EyeGlow.Version++;
                return "Очі воронів знову світяться за рівнем довіри: " + EyeGlow.Levels();
            }
            // With no argument nothing is changed; the current state comes from EyeGlow.Describe.
            return EyeGlow.Describe();
        }

        // Нахил воронів: «raven tilt 20» — Мунін; «raven tilt -20 20» —
        // Мунін до голови, Хугін від. Зберігається в конфіг.
        private static string TiltCmd(string[] a)
        {
            // Hugin's tilt starts at its current value, so "raven tilt 90" clamps Munin to 60 and
            // keeps Hugin. A third token that fails to parse sets Hugin to 0.
            float m;
            float h = Shoulder.HuginTilt;
            if (a.Length < 2 || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out m))
                return "raven tilt <мунін°> [хугін°]   зараз: Мунін " + Shoulder.MuninTilt + "°, Хугін " + Shoulder.HuginTilt + "°";
            if (a.Length >= 3) float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out h);
            // SaveTilt takes Hugin first, then Munin, the reverse of the command's argument order;
            // both are clamped to ±60 degrees.
            Plugin.Instance.SaveTilt(Mathf.Clamp(h, -60f, 60f), Mathf.Clamp(m, -60f, 60f));
            Shoulder.Redraw();
            return "Нахил: Мунін " + Shoulder.MuninTilt + "°, Хугін " + Shoulder.HuginTilt + "° (збережено в конфіг)";
        }

        private static string ShoulderCmd(string[] a)
        {
            float s;
            // The size is required; without a parsable size the current setting is shown and
            // nothing is saved.
            if (a.Length < 2 || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out s))
                return "raven shoulder <розмір> [x y z [rx ry rz]]   зараз: " + Shoulder.Describe();

            // Усе — числами через пробіл: рядок ділиться по пробілах.
            float[] v = new float[6];
            Vector3 off = Shoulder.Offset, rot = Shoulder.Rotation;
            // Tokens after the size fill six slots; slots without a token stay 0, and unparsable
            // tokens also give 0.
            for (int i = 0; i < 6 && i + 2 < a.Length; i++)
                float.TryParse(a[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
            // The offset is replaced only when all three x y z tokens are present (five tokens in
            // total), and the rotation only with all six (eight tokens); "raven shoulder 1 0.1
            // 0.2" changes only the size.
            if (a.Length >= 5) off = new Vector3(v[0], v[1], v[2]);
            if (a.Length >= 8) rot = new Vector3(v[3], v[4], v[5]);
            // The size is clamped to 0.05 to 2 and saved with the offset and rotation, then Redraw
            // applies it.
            Plugin.Instance.SaveShoulder(Mathf.Clamp(s, 0.05f, 2f), off, rot);
            Shoulder.Redraw();
            return "Ворони на плечах тепер: " + Shoulder.Describe() + " (збережено в конфіг)";
        }
    }
}
