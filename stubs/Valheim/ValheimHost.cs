// Stand-in only (no Valheim here): the world start the host program calls, building what a single-player game has once a world is loaded.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public static class ValheimHost
{
    static GameObject s_prefabRoot;
    static int s_joined;

    // Creates the game's singletons (ZNet as the server, ZNetScene, ObjectDB, ZoneSystem, EnvMan, Game, ...), the vanilla prefabs, Haldor and the UI.
    public static void StartWorld(string worldName)
    {
        ZNet.World = new World(worldName);
        new WorldGenerator(ZNet.World);
        s_prefabRoot = new GameObject("_Prefabs");
        s_prefabRoot.SetActive(false); s_prefabRoot.x_assetHolder = true;
        var T = ItemDrop.ItemData.ItemType.Material;
        var items = new List<GameObject>
        {
            Item("Feathers", "$item_feathers", T, 50, 0.1f, 0), Item("Thunderstone", "$item_thunderstone", T, 50, 0.5f, 0),
            Item("LeatherScraps", "$item_leatherscraps", T, 50, 0.5f, 0), Item("Wood", "$item_wood", T, 50, 2f, 0),
            Item("SilverNecklace", "$item_silvernecklace", ItemDrop.ItemData.ItemType.Misc, 50, 0.1f, 30), Item("Amber", "$item_amber", ItemDrop.ItemData.ItemType.Misc, 50, 0.1f, 5),
            Item("AmberPearl", "$item_amberpearl", ItemDrop.ItemData.ItemType.Misc, 50, 0.1f, 10), Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Misc, 999, 0f, 1),
            Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f, 0), Item("RawMeat", "$item_boar_meat", T, 20, 0.5f, 0), Item("Ooze", "$item_ooze", T, 50, 0.2f, 0),
            Food("Raspberry", "$item_raspberries", 7f), Food("Blueberries", "$item_blueberries", 8f), Food("Honey", "$item_honey", 8f),
            Food("Mushroom", "$item_mushroomcommon", 15f), Food("Carrot", "$item_carrot", 10f), Food("FishRaw", "$item_fish_raw", 0f), Food("CookedMeat", "$item_boar_meat_cooked", 30f), Item("Fish1", "$animal_fish1", ItemDrop.ItemData.ItemType.Fish, 1, 1f, 0),
            Item("TrophyEikthyr", "$item_trophy_eikthyr", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0), Item("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0),
            Item("TrophyGreydwarf", "$item_trophy_greydwarf", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0), Item("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, 1, 1f, 0),
            Item("HelmetStrawHat", "$item_helmet_strawhat", ItemDrop.ItemData.ItemType.Helmet, 1, 1f, 0),
        };
        new GameObject("attach").transform.SetParent(items[^1].transform, false);
        items.Find(g => g.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        var others = new List<GameObject>
        {
            Creature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, true), Creature("Greyling", "$enemy_greyling", Character.Faction.ForestMonsters, true),
            Creature("Boar", "$enemy_boar", Character.Faction.AnimalsVeg, false), Creature("Neck", "$enemy_neck", Character.Faction.AnimalsVeg, false),
            Creature("Hatchling", "$enemy_drake", Character.Faction.MountainMonsters, false), Creature("Deer", "$enemy_deer", Character.Faction.AnimalsVeg, false), Prefab("fire_pit", typeof(ZNetView), typeof(Piece), typeof(Fireplace), typeof(EffectArea)), Prefab("sign", typeof(ZNetView), typeof(Piece), typeof(Sign), typeof(BoxCollider)), Prefab("Crow", typeof(ZNetView), typeof(RandomFlyingBird)),
            Prefab("Runestone", typeof(RuneStone)), Prefab("Spawner_GreydwarfNest", typeof(ZNetView), typeof(Piece), typeof(Destructible)), Prefab("piece_chair", typeof(ZNetView), typeof(Piece), typeof(Chair)),
            Prefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(CraftingStation)), Prefab("RaspberryBush", typeof(ZNetView), typeof(Pickable)), Prefab("Karve", typeof(ZNetView), typeof(Piece), typeof(Ship)),
            Skeleton(Prefab("Player", typeof(ZNetView), typeof(ZSyncTransform), typeof(Rigidbody), typeof(Player), typeof(PlayerController))), Prefab("odin", typeof(Odin)), Prefab("Raven", typeof(Raven)),
            Prefab("Player_tombstone", typeof(ZNetView), typeof(TombStone), typeof(Container)),   // E on the stone is the stone's
            Prefab("piece_cookingstation", typeof(ZNetView), typeof(Piece), typeof(CookingStation)),   // the spit: raw meat cooks into a dish
        };
        var spit = others.Find(g => g.name == "piece_cookingstation").GetComponent<CookingStation>();
        spit.m_conversion.Add(new CookingStation.ItemConversion { m_from = items.Find(g => g.name == "RawMeat").GetComponent<ItemDrop>(), m_to = items.Find(g => g.name == "CookedMeat").GetComponent<ItemDrop>(), m_cookTime = 25f });
        spit.m_name = "$piece_cookingstation"; spit.m_slots = new[] { Chain(spit.transform, "slot0"), Chain(spit.transform, "slot1"), Chain(spit.transform, "slot2") };   // three pieces at a time
        others.Find(g => g.name == "Player").GetComponent<Player>().m_tombstone = others.Find(g => g.name == "Player_tombstone");
        var boar = others.Find(g => g.name == "Boar");
        boar.GetComponent<Tameable>().m_fedDuration = 600f;   // a boar can be tamed: a meal keeps it fed 10 minutes
        boar.GetComponent<MonsterAI>().m_consumeItems.AddRange(new[] { "Raspberry", "Blueberries", "Mushroom", "Carrot" }.Select(n => items.Find(g => g.name == n).GetComponent<ItemDrop>()));   // what it eats
        foreach (var (creature, trophy) in new[] { ("Deer", "TrophyDeer"), ("Greydwarf", "TrophyGreydwarf") })   // the trophy a slain one leaves
            others.Find(g => g.name == creature).AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = items.Find(g => g.name == trophy), m_levelMultiplier = false });
        others.Find(g => g.name == "piece_workbench").GetComponent<CraftingStation>().m_name = "$piece_workbench";
        var rudder = new GameObject("rudder", typeof(ShipControlls)); rudder.transform.SetParent(others.Find(g => g.name == "Karve").transform, false); rudder.transform.localPosition = new Vector3(0f, 1f, -3f);   // a boat's helm at the stern
        others.Find(g => g.name == "RaspberryBush").GetComponent<Pickable>().m_itemPrefab = items.Find(g => g.name == "Raspberry");
        var fists = Item("PlayerUnarmed", "$item_unarmed", ItemDrop.ItemData.ItemType.Hands, 1, 0f, 0).GetComponent<ItemDrop>();   // bare hands: the blow of a player with no weapon
        fists.m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed; fists.m_itemData.m_shared.m_damages.m_blunt = 10f;
        others.Find(g => g.name == "Player").GetComponent<Player>().m_unarmedWeapon = fists;
        var fire = others.Find(g => g.name == "fire_pit").GetComponent<EffectArea>(); fire.m_type = EffectArea.Type.Heat | EffectArea.Type.Burning; fire.m_radius = 3f;   // its warmth and its flame
        others.Find(g => g.name == "RaspberryBush").AddComponent<BoxCollider>().center = Vector3.up * 0.5f;   // the bush's body, found by what looks around it
        var chest = Prefab("piece_chest_private", typeof(ZNetView), typeof(Piece), typeof(Container)); others.Add(chest);   // the private chest: only its builder opens it
        chest.GetComponent<Piece>().m_name = chest.GetComponent<Container>().m_name = "$piece_chestprivate"; chest.GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<ObjectDB>().m_items.AddRange(items);
        var bow = ScriptableObject.CreateInstance<Recipe>(); bow.name = "Recipe_Bow"; bow.m_item = items.Find(g => g.name == "Bow").GetComponent<ItemDrop>();   // the crude bow, made at the workbench
        bow.m_craftingStation = others.Find(g => g.name == "piece_workbench").GetComponent<CraftingStation>();
        bow.m_resources = new[] { new Piece.Requirement { m_resItem = items.Find(g => g.name == "Wood").GetComponent<ItemDrop>(), m_amount = 10 }, new Piece.Requirement { m_resItem = items.Find(g => g.name == "LeatherScraps").GetComponent<ItemDrop>(), m_amount = 8 } };
        main.GetComponent<ObjectDB>().m_recipes.Add(bow);
        var scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items); scene.m_prefabs.AddRange(others);
        var zones = main.AddComponent<ZoneSystem>(); zones.AddLocation("StartTemple", Vector3.zero);
        var runestone = Prefab("Runestone", typeof(Location)); Object.Instantiate(others.Find(g => g.name == "Runestone"), runestone.transform, false).name = "Runestone";   // the place holds its stone
        zones.AddLocation("Runestone", new Vector3(-400f, 0f, 0f), runestone); zones.AddLocation("Crypt", new Vector3(0f, 0f, 600f));   // a stone to read (on dry land) and a crypt to clear
        foreach (var t in new[] { typeof(EnvMan), typeof(Game), typeof(RandEventSystem), typeof(Pathfinding), typeof(DungeonDB), typeof(ClutterSystem), typeof(CinematicsManager) }) main.AddComponent(t);
        main.SetActive(true);
        for (int x = -2; x <= 2; x++) for (int z = -2; z <= 2; z++) { var t = new GameObject("Terrain", typeof(Heightmap), typeof(HeightmapCollider)); t.layer = LayerMask.NameToLayer("terrain"); t.transform.position = new Vector3(x * 64f, 0f, z * 64f); }
        ValheimUi.Create();
        foreach (var munin in new[] { false, true })
        {
            var raven = new GameObject(munin ? "Munin" : "Hugin", typeof(Raven)).GetComponent<Raven>();
            raven.m_isMunin = munin; raven.m_name = munin ? "$npc_munin" : "$npc_hugin";
            raven.m_visual = Chain(raven.transform, "visual").gameObject;
            var spine = Chain(raven.m_visual.transform, "Spine");   // the bird's bones that the mod hangs things on
            Chain(spine, "Spine1/Neck/Jaw/Jaw1/Jaw1_end"); Chain(spine, "Leg3.L"); Chain(spine, "Leg3.R");
            SkinnedBody(raven.m_visual.transform);
            // Its animator's controller, with the raven's clips as blank placeholders (idle first: the default state).
            raven.m_visual.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { m_clips = new[] { "idle", "idle2", "idle3", "idle4", "talk", "turnleft", "turnright" }.Select(n => new AnimationClip { name = n, wrapMode = WrapMode.Loop }).ToArray() };
        }
        // The start temple's sacrificial stone of the first boss: its item stand takes Eikthyr's trophy.
        var stone = new GameObject("BossStone_Eikthyr", typeof(BossStone));
        stone.transform.position = Ground(new Vector3(0f, 0f, -40f));
        var stand = new GameObject("itemstand", typeof(ZNetView), typeof(ItemStand)).GetComponent<ItemStand>();
        stand.transform.SetParent(stone.transform, false);
        stand.m_name = "$piece_offerbowl"; stand.m_canBeRemoved = false;
        stand.m_supportedItems.Add(scene.GetPrefab("TrophyEikthyr").GetComponent<ItemDrop>());
        stone.GetComponent<BossStone>().m_itemStand = stand;
        var haldor = new GameObject("Haldor");
        haldor.transform.position = Ground(new Vector3(60f, 0f, 40f));
        var trader = haldor.AddComponent<Trader>();
        foreach (var (name, price) in new[] { ("Hammer", 50), ("Thunderstone", 50), ("AmberPearl", 100) })
            trader.m_items.Add(new Trader.TradeItem { m_prefab = scene.GetPrefab(name).GetComponent<ItemDrop>(), m_price = price });
    }

    // Creates the local player in front of the start temple; the game's profile takes its name.
    public static Player SpawnLocalPlayer(string name)
    {
        var player = NewPlayer(name, Ground(new Vector3(2f, 0f, 2f)), ZDOMan.GetSessionID() * 1000L + 1L);
        player.SetLocalPlayer();
        if (Game.instance.m_playerProfile.GetPlayerID() != player.GetPlayerID()) Game.instance.m_playerProfile = new PlayerProfile(name, player.GetPlayerID());   // a respawn keeps the profile
        else Game.instance.m_playerProfile.LoadPlayerData(player);
        player.OnSpawned(false);
        return player;
    }

    // A joined player's own machine: a process of his own (the host program started as his client, with its own
    // stand-ins, Harmony, plug-in, config and game folder), joined to this one by its standard input and output.
    // To it: F (a frame), L <line>, M <from> <message>, E (the frames it asked for are done). From it: O <text> (what it
    // prints), W <to> <message> (sent on the wire), S <n> (step every world n frames), "." (done). Texts and messages in base64.
    sealed class Client
    {
        public string Name; public long Uid; public System.Diagnostics.Process Proc; public System.Action<int> Frames;
        public void Do(string cmd)
        {
            if (Proc.HasExited) return;
            Proc.StandardInput.WriteLine(cmd); Proc.StandardInput.Flush();
            string l;
            while ((l = Proc.StandardOutput.ReadLine()) != null && l != ".")
            {
                var parts = l.Split(' ');
                switch (parts[0])
                {
                    case "O": System.Console.Write(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(parts[1]))); break;
                    case "W": Wire(Uid, long.Parse(parts[1]), System.Convert.FromBase64String(parts[2])); break;
                    case "S": Tagged(null, () => Frames(int.Parse(parts[1]))); Proc.StandardInput.WriteLine("E"); Proc.StandardInput.Flush(); break;
                }
            }
        }
    }
    static readonly List<Client> s_clients = new List<Client>();

    // A player joins: his client starts beside the host's player (plug-in, world, character) and says hello to the server.
    // `frames` steps every world (the host's, then each client's); his client's own frames go through it.
    public static void JoinPlayer(string name, System.Action<int> frames)
    {
        long server = ZDOMan.GetSessionID(), uid = server + 1000L + ++s_joined;
        ZNet.x_wire = (to, m) => Wire(server, to, m);
        var me = Player.m_localPlayer;
        var at = me != null ? me.transform.position + me.transform.right * 3f : Ground(new Vector3(6f + 3f * s_joined, 0f, 2f));
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            StandardOutputEncoding = System.Text.Encoding.UTF8, WorkingDirectory = System.AppContext.BaseDirectory };
        foreach (var a in new[] { System.IO.Path.Combine(System.AppContext.BaseDirectory, "Host.dll"), "--client", name, uid.ToString(), server.ToString(),
            System.IO.Path.Combine(BepInEx.Paths.GameRootPath, "clients", name), at.x.ToString(inv), at.y.ToString(inv), at.z.ToString(inv) }) start.ArgumentList.Add(a);
        var c = new Client { Name = name, Uid = uid, Frames = frames, Proc = System.Diagnostics.Process.Start(start) };
        s_clients.Add(c);
        Tagged(name, () => c.Do("B"));   // its boot: what it prints, its hello
    }

    // A joined player quits: his client ends, the server drops his peer and his character.
    public static bool Leave(string name)
    {
        var c = s_clients.Find(x => x.Name == name);
        if (c == null) return false;
        s_clients.Remove(c);
        try { c.Proc.StandardInput.Close(); if (!c.Proc.WaitForExit(5000)) c.Proc.Kill(); } catch (System.InvalidOperationException) { }
        ZNet.x_Receive(c.Uid, new byte[] { 6 });
        return true;
    }

    // Runs a typed line on a joined player's client; false if no such player.
    public static bool As(string name, string line)
    {
        var c = s_clients.Find(x => x.Name == name);
        if (c == null) return false;
        Tagged(c.Name, () => c.Do("L " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(line))));
        return true;
    }

    // One frame of each joined client, after the host's.
    public static void StepClients() { foreach (var c in s_clients.ToArray()) Tagged(c.Name, () => c.Do("F")); }

    // The wire: a message from one machine to another (0: to all the others), handled on the receiver's next frame.
    static void Wire(long from, long to, byte[] msg)
    {
        long server = ZDOMan.GetSessionID();
        if (from != server && (to == 0L || to == server)) ZNet.x_Receive(from, msg);
        foreach (var c in s_clients.ToArray()) if (c.Uid != from && (to == 0L || to == c.Uid)) c.Do("M " + from + " " + System.Convert.ToBase64String(msg));
    }

    // What a client prints is tagged with his name ("[Bjorn] [console] ..."); the host's own lines are not.
    static System.IO.TextWriter s_bare;
    static int s_depth;
    public static void Tagged(string tag, System.Action a)
    {
        if (s_depth++ == 0) s_bare = System.Console.Out;
        var old = System.Console.Out;
        System.Console.SetOut(tag == null ? s_bare : new TagWriter(s_bare, "[" + tag + "] "));
        try { a(); } finally { System.Console.SetOut(old); s_depth--; }
    }
    sealed class TagWriter : System.IO.TextWriter
    {
        readonly System.IO.TextWriter m_to; readonly string m_tag; bool m_start = true;
        public TagWriter(System.IO.TextWriter to, string tag) { m_to = to; m_tag = tag; }
        public override System.Text.Encoding Encoding => m_to.Encoding;
        public override void Write(char c) { if (m_start && c != '\r') { m_to.Write(m_tag); m_start = false; } m_to.Write(c); if (c == '\n') m_start = true; }
    }

    static Player NewPlayer(string name, Vector3 at, long playerID)
    {
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(playerID, name);
        var zdo = player.m_nview.GetZDO();
        zdo.Set(ZDOVars.s_playerID, playerID); zdo.Set(ZDOVars.s_playerName, name);
        return player;
    }

    // The player's body: a bare bone tree with the game's bone names, for things that sit on or follow a bone,
    // under its visual with the animator that poses it.
    static GameObject Skeleton(GameObject go)
    {
        var spine = Chain(go.transform, "Visual/Armature/Hips/Spine/Spine1/Spine2");
        go.transform.Find("Visual").gameObject.AddComponent<Animator>();
        Chain(spine, "Neck/Head");
        foreach (var side in new[] { "Left", "Right" })
        {
            Chain(spine, side + "Shoulder/" + side + "Arm/" + side + "ForeArm/" + side + "Hand");
            Chain(spine.parent.parent.parent, side + "UpLeg/" + side + "Leg/" + side + "Foot/" + side + "ToeBase");
        }
        return go;
    }

    static Transform Chain(Transform parent, string path)
    {
        foreach (var name in path.Split('/')) { var t = new GameObject(name).transform; t.SetParent(parent, false); parent = t; }
        return parent;
    }

    static Vector3 Ground(Vector3 p) { p.y = ZoneSystem.instance.GetGroundHeight(p); return p; }

    static GameObject Prefab(string name, params System.Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        foreach (var c in components) go.AddComponent(c);
        if (go.GetComponent<Piece>() != null || go.GetComponent<ItemDrop>() != null) Look(go);
        return go;
    }

    // A piece's or an item's look: a box mesh with a material of its own (the art is a blank placeholder).
    static void Look(GameObject go)
    {
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = go.name + "_mat", mainTexture = new Texture2D(64, 64) };
    }

    // The bird's body, skinned to its bones: a small box at each bone, bound wholly to it, painting its own strip of a blank picture.
    static void SkinnedBody(Transform visual)
    {
        var bones = visual.GetComponentsInChildren<Transform>(true).Where(t => t != visual).ToArray();
        var r = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        r.transform.SetParent(visual, false);
        var box = Mesh.Primitive(PrimitiveType.Cube);
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var w = new List<BoneWeight>(); var t = new List<int>();
        for (int i = 0; i < bones.Length; i++)
        {
            int at = v.Count;
            foreach (var p in box.vertices)
            {
                v.Add(r.transform.InverseTransformPoint(bones[i].position) + p * 0.04f);
                uv.Add(new Vector2((i + 0.5f + (p.x + p.z) * 0.45f) / bones.Length, 0.5f + (p.y + p.z) * 0.45f));
                w.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f });
            }
            t.AddRange(box.triangles.Select(k => k + at));
        }
        var mesh = new Mesh { name = "raven_body" };
        mesh.vertices = v.ToArray(); mesh.uv = uv.ToArray(); mesh.boneWeights = w.ToArray(); mesh.triangles = t.ToArray(); mesh.RecalculateNormals();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * r.transform.localToWorldMatrix).ToArray();
        r.sharedMesh = mesh; r.bones = bones; r.rootBone = bones[0];
        r.sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = "raven_body", mainTexture = new Texture2D(64, 64) };
    }

    static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, int stack, float weight, int value)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        var s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = token; s.m_itemType = type; s.m_maxStackSize = stack; s.m_weight = weight; s.m_value = value;
        return go;
    }

    static GameObject Food(string name, string token, float health)
    {
        var go = Item(name, token, health > 0f ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material, 50, 0.1f, 0);
        var s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_food = health; s.m_foodStamina = health * 1.5f; s.m_foodBurnTime = health > 0f ? 900f : 0f;
        return go;
    }

    static GameObject Creature(string name, string token, Character.Faction faction, bool humanoid)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(ZSyncTransform), humanoid ? typeof(Humanoid) : typeof(Character), typeof(MonsterAI));
        var c = go.GetComponent<Character>();
        c.m_name = token; c.m_faction = faction;
        go.AddComponent<CapsuleCollider>().center = Vector3.up;   // its body, on the characters' layer
        go.layer = LayerMask.NameToLayer("character");
        if (name == "Boar") go.AddComponent<Tameable>();   // the meadows' tameable beast
        return go;
    }
}
