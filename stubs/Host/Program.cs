// The host start: a stand-in for what Valheim and BepInEx do for a plug-in, on a console.
// It loads the plug-in from its DLL, makes a single-player world, runs frames, and reads typed
// lines as the game's F5 console, plus a few player actions (see README).
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Out = System.Console;

namespace Host
{
    public static class HostStart
    {
        public const float Dt = 1f / 30f;
        static string _lastGui = "";

        // Loads the plug-in as BepInEx does (and, if asked, that many copies of the stand-in voice mod beside it),
        // then builds the world and the local player.
        public static BepInEx.BaseUnityPlugin Boot(string player = "Ragnar", int voices = 0)
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "game");
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            UnityEngine.UI.UiLog.OnText += (c, t) => Out.WriteLine("[screen] " + c.gameObject.name + ": " + t);
            var plugin = BepInEx.Bootstrap.Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "WeldaVex.dll"));
            for (int i = 0; i < voices; i++) Voice();
            Frames(1);
            ValheimHost.StartWorld("Midgard");
            ValheimHost.SpawnLocalPlayer(player);
            Frames(2);
            return plugin;
        }

        // A voice mod in the plug-ins folder: the stand-in voice engine (stubs/VoiceEngine), loaded as BepInEx loads a plug-in.
        public static void Voice() => BepInEx.Bootstrap.Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "RavenVoiceStandIn.dll"));

        // A joined player's own machine (a process of his own, see ValheimHost.JoinPlayer): his game folder and plug-in,
        // the world as a client of the server, his character beside the host's player. It reads the host's commands on
        // its standard input and answers on its standard output; what it prints goes there too, as O lines.
        static void Client(string[] a)
        {
            var pipe = Out.Out;
            void Put(string l) { pipe.WriteLine(l); pipe.Flush(); }
            Out.SetOut(new Piped(t => Put("O " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(t)))));
            string name = a[1], dir = a[4];
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Waits for the host's next command and runs it; false when the host is gone or the asked frames are done.
            bool Next()
            {
                var l = Out.In.ReadLine();
                if (l == null) Environment.Exit(0);
                var p = l.Split(' ');
                switch (p[0])
                {
                    case "E": return false;
                    case "F": Frame(); break;
                    case "L": Line(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(p[1]))); break;
                    case "M": ZNet.x_Receive(long.Parse(p[1]), Convert.FromBase64String(p[2])); break;
                    case "B":
                        Directory.CreateDirectory(dir);
                        BepInEx.Paths.x_root = dir;
                        ZNet.x_Client(long.Parse(a[2]), long.Parse(a[3]));
                        UnityEngine.UI.UiLog.OnText += (c, t) => Out.WriteLine("[screen] " + c.gameObject.name + ": " + t);
                        BepInEx.Bootstrap.Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "WeldaVex.dll"));
                        Frame();
                        ValheimHost.StartWorld("Midgard");
                        var me = ValheimHost.SpawnLocalPlayer(name);
                        me.transform.position = new Vector3(float.Parse(a[5], inv), float.Parse(a[6], inv), float.Parse(a[7], inv));
                        Frame();
                        ZNet.x_wire = (to, m) => Put("W " + to + " " + Convert.ToBase64String(m));
                        ZNet.x_Hello(name, me.GetZDOID());
                        break;
                }
                Out.Out.Flush();
                Put(".");
                return true;
            }
            s_frames = n => { Out.Out.Flush(); Put("S " + n); while (Next()) { } };
            while (true) Next();
        }
        sealed class Piped : TextWriter
        {
            readonly Action<string> m_put; readonly System.Text.StringBuilder m_buf = new System.Text.StringBuilder();
            public Piped(Action<string> put) { m_put = put; }
            public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
            public override void Write(char c) { m_buf.Append(c); if (c == '\n') Flush(); }
            public override void Flush() { if (m_buf.Length > 0) { m_put(m_buf.ToString()); m_buf.Clear(); } }
        }
        static Action<int> s_frames;   // a client's frames step every world, through the host's loop

        public static void Frames(int n)
        {
            if (s_frames != null) { s_frames(n); return; }
            for (int i = 0; i < n; i++) { ValheimHost.Tagged(null, Frame); ValheimHost.StepClients(); }
        }

        // One frame of this machine's world: its messages, objects, screens; then its changed objects go out.
        static void Frame()
        {
            HostLoop.Frame(Dt);
            var gui = string.Join(" | ", HostLoop.GuiTexts);
            if (gui != _lastGui && gui.Length > 0) Out.WriteLine(gui);
            _lastGui = gui;
            ZNet.x_Flush();
        }

        // The first item in the player's bag made from that prefab (null: none).
        static ItemDrop.ItemData InBag(string prefab) => Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        // The creature of that prefab nearest the player (null: none), and a blow's damage typed after it (10 by default).
        static Character Nearest(string prefab) => Character.GetAllCharacters().Where(c => !(c is Player) && c.name.StartsWith(prefab))
            .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();
        static float BlowDamage(string[] w) => w.Length > 1 ? float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture) : 10f;

        // One typed line: a console command, or a player action that starts with '/'.
        public static void Line(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            var parts = line.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "/key":
                    // "/key LeftShift+R": the keys before the last are held down while the last is pressed.
                    var keys = arg.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
                    foreach (var held in keys.Take(keys.Length - 1)) HostLoop.Hold(held);
                    HostLoop.Press(keys[keys.Length - 1]);
                    Frames(1);
                    foreach (var held in keys.Take(keys.Length - 1)) HostLoop.Release(held);
                    Frames(2);
                    return;
                case "/where":
                    // Where the player is: the spot, and how high above the ground (in the air or on it).
                    var at = Player.m_localPlayer.transform.position;
                    Out.WriteLine(FormattableString.Invariant($"[host] at {at.x:0.#} {at.y:0.#} {at.z:0.#}, {at.y - ZoneSystem.instance.GetGroundHeight(at):0.#} m above the ground, ") + (Player.m_localPlayer.IsOnGround() ? "on the ground" : "in the air"));
                    return;
                case "/hold":
                    // A key held down (until /release), e.g. Shift while pressing E, or Space to climb on Odin's Wings.
                    HostLoop.Hold(Enum.Parse<KeyCode>(arg, true));
                    Frames(1);
                    return;
                case "/release":
                    HostLoop.Release(Enum.Parse<KeyCode>(arg, true));
                    Frames(1);
                    return;
                case "/wait":
                    Frames(Mathf.CeilToInt(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture) / Dt));
                    return;
                case "/click":
                    // "/click #2 <text>": the second control of that text (in the order drawn), as one row's tick among several.
                    var nth = System.Text.RegularExpressions.Regex.Match(arg, @"^#(\d+)\s+(.+)$");
                    HostLoop.Click(nth.Success ? nth.Groups[2].Value : arg, nth.Success ? int.Parse(nth.Groups[1].Value) : 0);
                    Frames(2);
                    return;
                case "/join":
                    // A player joins on his own client (his own machine), beside ours.
                    if (ZNet.instance.IsServer()) ValheimHost.JoinPlayer(arg, Frames);
                    Frames(2);
                    return;
                case "/leave":
                    // A joined player quits the game.
                    if (!ValheimHost.Leave(arg)) Out.WriteLine("[host] no joined player " + arg);
                    Frames(2);
                    return;
                case "/build":
                    // What the hammer does: the piece is placed 2 m ahead of the player.
                    var piece = ZNetScene.instance.GetPrefab(arg)?.GetComponent<Piece>();
                    var me = Player.m_localPlayer;
                    if (piece == null) { Out.WriteLine("[host] no piece " + arg); return; }
                    typeof(Player).GetMethod("PlacePiece", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(me, new object[] { piece, me.transform.position + me.transform.forward * 2f, me.transform.rotation, false, false });
                    Out.WriteLine("[host] built " + arg);
                    Frames(3);
                    return;
                case "/die":
                    // A fatal blow: the game's own death path (grave and all), then a fresh body at the spawn point.
                    // "/die <creature prefab>": the blow is that creature's, spawned beside, through the game's Damage.
                    var dead = Player.m_localPlayer;
                    if (arg.Length == 0) dead.SetHealth(0f);
                    else { var blow = new HitData(dead.GetMaxHealth() * 10f); blow.SetAttacker(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(arg), dead.transform.position + dead.transform.forward * 3f, Quaternion.identity).GetComponent<Character>()); dead.Damage(blow); }
                    Frames(3);
                    if (!dead.IsDead()) return;   // a blow survived (the mod's last chance)
                    Game.instance.SavePlayerProfile(false);
                    ZNetScene.instance.Destroy(dead.gameObject);
                    ValheimHost.SpawnLocalPlayer(dead.GetPlayerName());
                    Frames(3);
                    return;
                case "/as":
                    // A joined player's own line (console or action), played on his client with his frames.
                    var by = arg.Split(' ', 2);
                    if (!ValheimHost.As(by[0], by.Length > 1 ? by[1] : "")) Out.WriteLine("[host] no joined player " + by[0]);
                    return;
                case "/buy":
                    // What trading with Haldor does: his store opens, the item is picked and paid for with the bag's coins.
                    var store = StoreGui.instance;
                    store.Show(UnityEngine.Object.FindObjectsOfType<Trader>().First(t => t.name == "Haldor"));
                    store.SelectItem(store.m_itemList.FindIndex(i => i.m_prefab.name == arg));
                    store.BuySelectedItem();
                    store.Hide();
                    Frames(3);
                    return;
                case "/look":
                    // Walking up to a thing and putting the crosshair on it: the nearest by that hover or prefab name ("/look" alone: nothing).
                    var eye = Player.m_localPlayer;
                    var seen = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b is Hoverable h && b.gameObject != eye.gameObject && arg.Length > 0 && (b.name.StartsWith(arg) || h.GetHoverName().Contains(arg)))
                        .OrderBy(b => Vector3.Distance(b.transform.position, eye.transform.position)).FirstOrDefault();
                    if (seen != null && Vector3.Distance(seen.transform.position, eye.transform.position) > eye.m_maxInteractDistance)
                        eye.transform.position = seen.transform.position + (eye.transform.position - seen.transform.position).normalized * 2f;
                    if (seen != null) { var face = seen.transform.position - eye.transform.position; face.y = 0f; if (face.sqrMagnitude > 0.01f) eye.transform.rotation = Quaternion.LookRotation(face); }   // facing it
                    eye.SetHoverObject(seen?.gameObject);
                    Out.WriteLine("[host] looking at " + (seen != null ? seen.name : "nothing"));
                    if (seen != null) foreach (var shown in seen.GetComponents<MonoBehaviour>().OfType<Hoverable>()) Out.WriteLine("[hover] " + shown.GetHoverText());   // the texts at the crosshair
                    if (seen != null) foreach (var part in seen.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("RavenWatch_Outfit_"))) Out.WriteLine("[host] it wears " + part.name.Substring(18));   // what its models are dressed in, as the eye sees it
                    Frames(1);
                    return;
                case "/mouse":
                    // The mouse: "/mouse <x> <y>" moves it to that screen point (pixels, from the bottom left), "/mouse click" clicks the left button.
                    var xy = arg.Split(' ');
                    if (arg == "click") HostLoop.Press(KeyCode.Mouse0);
                    else Input.mousePosition = new Vector3(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
                    Frames(3);
                    return;
                case "/spawn":
                    // What the game's spawn cheat does: the thing put 1.5 m ahead of the player ("/spawn Coins 100": a stack that is picked up;
                    // "/spawn Greydwarf 1 5": a creature of level 5).
                    var sp = arg.Split(' ');
                    var proto = ZNetScene.instance.GetPrefab(sp[0]);
                    if (proto == null) { Out.WriteLine("[host] no prefab " + sp[0]); return; }
                    var by2 = Player.m_localPlayer.transform;
                    var thing = UnityEngine.Object.Instantiate(proto, by2.position + by2.forward * 1.5f, Quaternion.identity);
                    if (sp.Length > 1 && thing.GetComponent<ItemDrop>() is ItemDrop d) d.m_itemData.m_stack = int.Parse(sp[1]);
                    if (sp.Length > 2 && thing.GetComponent<Character>() is Character lv) lv.SetLevel(int.Parse(sp[2]));
                    Out.WriteLine("[host] spawned " + sp[0]);
                    Frames(3);
                    return;
                case "/hit":
                    // A blow of the player's at the nearest creature of that prefab ("/hit Greydwarf 40": 40 damage), through the game's Damage.
                    var hw = arg.Split(' ');
                    var striker = Player.m_localPlayer;
                    var foe = Nearest(hw[0]);
                    if (foe == null) { Out.WriteLine("[host] no " + hw[0] + " here"); return; }
                    var struck = new HitData(BlowDamage(hw)) { m_point = foe.transform.position, m_dir = (foe.transform.position - striker.transform.position).normalized };
                    struck.SetAttacker(striker);
                    foe.Damage(struck);
                    Out.WriteLine("[host] hit " + foe.name);
                    Frames(3);
                    return;
                case "/blow":
                    // The nearest creature of that prefab strikes the player ("/blow Greydwarf 5": 5 damage), through the game's Damage (a held block, /hold Mouse1, meets it).
                    var bw = arg.Split(' ');
                    var victim = Player.m_localPlayer;
                    var assailant = Nearest(bw[0]);
                    if (assailant == null) { Out.WriteLine("[host] no " + bw[0] + " here"); return; }
                    var strike = new HitData(BlowDamage(bw)) { m_point = victim.GetCenterPoint(), m_dir = (victim.transform.position - assailant.transform.position).normalized, m_blockable = true, m_dodgeable = true };
                    strike.SetAttacker(assailant);
                    victim.Damage(strike);
                    Out.WriteLine("[host] " + assailant.name + " hit you");
                    Frames(3);
                    return;
                case "/move":
                    // A ctrl-click on a bag item while a chest is open: the screen's own OnSelectedItem moves it into the chest.
                    var bagged = InBag(arg);
                    if (bagged == null) Out.WriteLine("[host] no " + arg + " in the bag");
                    else typeof(InventoryGui).GetMethod("OnSelectedItem", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(InventoryGui.instance, new object[] { InventoryGui.instance.m_playerGrid, bagged, bagged.m_gridPos, InventoryGrid.Modifier.Move });
                    Frames(3);
                    return;
                case "/hover":
                    // The pointer resting on a bag item while the bag is open (Tab): its cell's tooltip shows.
                    var hovered = InBag(arg);
                    var cell = hovered == null || !InventoryGui.IsVisible() ? null : InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>().FirstOrDefault(e => e.Position.x == hovered.m_gridPos.x && e.Position.y == hovered.m_gridPos.y);
                    if (cell == null) Out.WriteLine(hovered == null ? "[host] no " + arg + " in the bag" : "[host] the bag is not open");
                    else cell.m_tooltip.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData(null));
                    Frames(1);
                    return;
                case "/attack":
                    // The attack button (left mouse): a blow of the weapon in hand (or the fists) at what is ahead, and the swing played out.
                    // With the crosshair on a thing (/look), the player first steps up to it, into the weapon's reach.
                    var hitter = Player.m_localPlayer; var aim = hitter.GetHoverObject();
                    if (aim != null && Vector3.Distance(aim.transform.position, hitter.transform.position) > 1.5f)
                        hitter.transform.position = aim.transform.position + (hitter.transform.position - aim.transform.position).normalized * 1.5f;
                    HostLoop.Press(KeyCode.Mouse0);
                    Frames(20);
                    return;
                case "/sit":
                    // Sitting down on the ground, as the game's sit emote (the G ring, or /sit in the chat); "/sit" again stands up.
                    var sitter = Player.m_localPlayer;
                    if (sitter.IsSitting()) { sitter.StopEmote(); sitter.AttachStop(); } else sitter.StartEmote("sit", false);
                    Out.WriteLine("[host] " + (sitter.IsSitting() ? "sitting" : "standing"));
                    Frames(3);
                    return;
                case "/type":
                    // Typing on the keyboard: the words go in at the end of the shown input field that has the focus.
                    var field = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_InputField>().LastOrDefault(f => f.isFocused);
                    if (HostLoop.TypeIntoGui(arg)) { }   // an IMGUI window's text field has it
                    else if (field == null) Out.WriteLine("[host] no input field has the focus");
                    else field.text += arg;
                    Frames(2);
                    return;
                case "/useon":
                    // Using a bag item by its hotbar key with the crosshair on a thing (/look): a trophy hung on a stand, and the like.
                    var user = Player.m_localPlayer;
                    var given = InBag(arg);
                    if (given == null) Out.WriteLine("[host] no " + arg + " in the bag");
                    else user.UseItem(null, given, false);
                    Frames(3);
                    return;
                case "/craft":
                    // The craft button of the crafting screen that E on a station opened: the item made by its recipe at that station.
                    var crafter = Player.m_localPlayer;
                    var bench = crafter.GetCurrentCraftingStation();
                    var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == arg && (r.m_craftingStation == null || bench != null && r.m_craftingStation.m_name == bench.m_name));
                    if (!InventoryGui.IsVisible() || recipe == null) { Out.WriteLine(InventoryGui.IsVisible() ? "[host] no recipe for " + arg + " here" : "[host] no crafting screen open (E on a station)"); return; }
                    var gui = InventoryGui.instance;
                    int had = crafter.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name);
                    typeof(InventoryGui).GetField("m_craftRecipe", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(gui, recipe);
                    typeof(InventoryGui).GetMethod("DoCrafting", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(gui, new object[] { crafter });
                    Out.WriteLine(crafter.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name) > had ? "[host] crafted " + arg + (bench != null ? " at " + Localization.instance.Localize(bench.m_name) : "") : "[host] not crafted " + arg + ": it takes " + string.Join(", ", recipe.m_resources.Where(r => r.m_resItem != null).Select(r => r.m_resItem.name + " " + r.GetAmount(1))));
                    Frames(3);
                    return;
                case "/drop":
                    // Dragging a bag item out of the bag: it drops on the ground ahead ("/drop Raspberry 3": three of the stack).
                    var dw = arg.Split(' ');
                    var dropper = Player.m_localPlayer;
                    var dropped = InBag(dw[0]);
                    if (dropped == null) Out.WriteLine("[host] no " + dw[0] + " in the bag");
                    else if (dropper.DropItem(dropper.GetInventory(), dropped, dw.Length > 1 ? int.Parse(dw[1]) : dropped.m_stack)) Out.WriteLine("[host] dropped " + dw[0]);
                    Frames(3);
                    return;
                case "/use":
                    var p = Player.m_localPlayer;
                    var item = InBag(arg);
                    if (item == null) Out.WriteLine("[host] no " + arg + " in the bag");
                    else p.UseItem(p.GetInventory(), item, true);
                    Frames(3);
                    return;
            }
            global::Console.instance.TryRunCommand(line);
            Frames(3);
        }

        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--client") { Client(args); return; }
            Boot(voices: args.Count(a => a == "--voice"));
            Out.WriteLine("[host] world ready; type console lines (raven help), or /key B (/key LeftShift+R), /wait 60, /use <prefab>, /build <piece>, /die [creature], /join <name>, /as <name> <line>, /leave <name>, /look <name>, /buy <prefab>, /spawn <prefab> [n], /hit <prefab> [damage], /blow <prefab> [damage], /move <prefab>, /hover <prefab>, /attack, /sit, /hold <key>, /release <key>, /where, /useon <prefab>, /craft <prefab>, /drop <prefab> [n], /type <text>, /click <text>, /mouse <x> <y>, /mouse click");
            string line;
            while ((line = Out.ReadLine()) != null)
            {
                if (line.Trim() == "/quit") break;
                try { Line(line); }
                catch (Exception e) { Out.WriteLine("[host] " + e.GetType().Name + ": " + e.Message); }
            }
        }
    }
}
