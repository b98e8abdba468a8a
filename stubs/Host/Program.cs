// The host start: a stand-in for what Valheim and BepInEx do for a plug-in, on a console.
// It loads the plug-in from its DLL, makes a single-player world, runs frames, and reads typed
// lines as the game's F5 console, plus a few player actions (see README).
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Out = System.Console;

namespace Host
{
    public static class HostStart
    {
        public const float Dt = 1f / 30f;
        static string _lastGui = "";

        // Loads the plug-in as BepInEx does, then builds the world and the local player.
        public static BepInEx.BaseUnityPlugin Boot(string player = "Ragnar")
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "game");
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            UnityEngine.UI.UiLog.OnText += (c, t) => Out.WriteLine("[screen] " + c.gameObject.name + ": " + t);
            var plugin = BepInEx.Bootstrap.Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "WeldaVex.dll"));
            Frames(1);
            ValheimHost.StartWorld("Midgard");
            ValheimHost.SpawnLocalPlayer(player);
            Frames(2);
            return plugin;
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                HostLoop.Frame(Dt);
                var gui = string.Join(" | ", HostLoop.GuiTexts);
                if (gui != _lastGui && gui.Length > 0) Out.WriteLine(gui);
                _lastGui = gui;
            }
        }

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
                    HostLoop.Press(Enum.Parse<KeyCode>(arg, true));
                    Frames(3);
                    return;
                case "/wait":
                    Frames(Mathf.CeilToInt(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture) / Dt));
                    return;
                case "/click":
                    HostLoop.Click(arg);
                    Frames(2);
                    return;
                case "/join":
                    ValheimHost.JoinPlayer(arg);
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
                    if (ZNet.instance.GetPeerByPlayerName(by[0]) == null) Out.WriteLine("[host] no joined player " + by[0]);
                    else ValheimHost.As(by[0], () => Line(by.Length > 1 ? by[1] : ""));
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
                    eye.SetHoverObject(seen?.gameObject);
                    Out.WriteLine("[host] looking at " + (seen != null ? seen.name : "nothing"));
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
                    // What the game's spawn cheat does: the thing put 1.5 m ahead of the player ("/spawn Coins 100": a stack that is picked up).
                    var sp = arg.Split(' ');
                    var proto = ZNetScene.instance.GetPrefab(sp[0]);
                    if (proto == null) { Out.WriteLine("[host] no prefab " + sp[0]); return; }
                    var by2 = Player.m_localPlayer.transform;
                    var thing = UnityEngine.Object.Instantiate(proto, by2.position + by2.forward * 1.5f, Quaternion.identity);
                    if (sp.Length > 1 && thing.GetComponent<ItemDrop>() is ItemDrop d) d.m_itemData.m_stack = int.Parse(sp[1]);
                    Out.WriteLine("[host] spawned " + sp[0]);
                    Frames(3);
                    return;
                case "/move":
                    // A ctrl-click on a bag item while a chest is open: the screen's own OnSelectedItem moves it into the chest.
                    var bagged = Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == arg);
                    if (bagged == null) Out.WriteLine("[host] no " + arg + " in the bag");
                    else typeof(InventoryGui).GetMethod("OnSelectedItem", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(InventoryGui.instance, new object[] { InventoryGui.instance.m_playerGrid, bagged, bagged.m_gridPos, InventoryGrid.Modifier.Move });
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
                case "/use":
                    var p = Player.m_localPlayer;
                    var item = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == arg);
                    if (item == null) Out.WriteLine("[host] no " + arg + " in the bag");
                    else p.UseItem(p.GetInventory(), item, true);
                    Frames(3);
                    return;
            }
            global::Console.instance.TryRunCommand(line);
            Frames(3);
        }

        public static void Main()
        {
            Boot();
            Out.WriteLine("[host] world ready; type console lines (raven help), or /key B, /wait 60, /use <prefab>, /build <piece>, /die [creature], /join <name>, /as <name> <line>, /look <name>, /buy <prefab>, /spawn <prefab> [n], /move <prefab>, /type <text>, /click <text>, /mouse <x> <y>, /mouse click");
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
