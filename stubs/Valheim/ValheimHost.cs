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
            Food("Mushroom", "$item_mushroomcommon", 15f), Food("Carrot", "$item_carrot", 10f), Food("FishRaw", "$item_fish_raw", 0f), Item("Fish1", "$animal_fish1", ItemDrop.ItemData.ItemType.Fish, 1, 1f, 0),
            Item("TrophyEikthyr", "$item_trophy_eikthyr", ItemDrop.ItemData.ItemType.Trophy, 20, 2f, 0),
            Item("HelmetStrawHat", "$item_helmet_strawhat", ItemDrop.ItemData.ItemType.Helmet, 1, 1f, 0),
        };
        new GameObject("attach").transform.SetParent(items[^1].transform, false);
        items.Find(g => g.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        var others = new List<GameObject>
        {
            Creature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, true), Creature("Greyling", "$enemy_greyling", Character.Faction.ForestMonsters, true),
            Creature("Boar", "$enemy_boar", Character.Faction.AnimalsVeg, false), Creature("Neck", "$enemy_neck", Character.Faction.AnimalsVeg, false),
            Creature("Hatchling", "$enemy_drake", Character.Faction.MountainMonsters, false), Prefab("fire_pit", typeof(ZNetView), typeof(Piece), typeof(Fireplace), typeof(EffectArea)), Prefab("sign", typeof(ZNetView), typeof(Piece), typeof(Sign), typeof(BoxCollider)), Prefab("Crow", typeof(ZNetView), typeof(RandomFlyingBird)),
            Prefab("Runestone", typeof(RuneStone)), Prefab("Spawner_GreydwarfNest", typeof(ZNetView), typeof(Piece)),
            Skeleton(Prefab("Player", typeof(ZNetView), typeof(ZSyncTransform), typeof(Player), typeof(PlayerController))), Prefab("odin", typeof(Odin)), Prefab("Raven", typeof(Raven)),
            Prefab("Player_tombstone", typeof(ZNetView), typeof(TombStone), typeof(Container)),   // E on the stone is the stone's
        };
        others[^4].GetComponent<Player>().m_tombstone = others[^1];
        var fire = others.Find(g => g.name == "fire_pit").GetComponent<EffectArea>(); fire.m_type = EffectArea.Type.Heat | EffectArea.Type.Burning; fire.m_radius = 3f;   // its warmth and its flame
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<ObjectDB>().m_items.AddRange(items);
        var scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items); scene.m_prefabs.AddRange(others);
        var zones = main.AddComponent<ZoneSystem>(); zones.AddLocation("StartTemple", Vector3.zero);
        zones.AddLocation("Runestone", new Vector3(400f, 0f, 0f)); zones.AddLocation("Crypt", new Vector3(0f, 0f, 600f));   // a stone to read and a crypt to clear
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
        }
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

    // Adds a second player as if a client had joined: its peer on the server and its character, owned by that peer.
    public static Player JoinPlayer(string name)
    {
        long uid = ZDOMan.GetSessionID() + 1000L + ++s_joined;
        var home = ZDOMan.s_sessionID; ZDOMan.s_sessionID = uid;   // the client makes its own character
        var player = NewPlayer(name, Ground(new Vector3(6f + 3f * s_joined, 0f, 2f)), uid * 1000L + 1L);
        ZDOMan.s_sessionID = home;
        player.m_nview.GetZDO().SetOwner(uid);
        var peer = new ZNetPeer(uid, name, "remote-" + s_joined) { m_characterID = player.GetZDOID(), m_refPos = player.transform.position };
        ZNet.instance.AddPeer(peer);
        return player;
    }

    // Runs a call on a joined player's client (played on this machine): his session and character while it lasts.
    public static void As(string name, System.Action call) { ZNet.instance.HostRun(ZNet.instance.GetPeerByPlayerName(name).m_uid, call); }

    static Player NewPlayer(string name, Vector3 at, long playerID)
    {
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(playerID, name);
        var zdo = player.m_nview.GetZDO();
        zdo.Set(ZDOVars.s_playerID, playerID); zdo.Set(ZDOVars.s_playerName, name);
        return player;
    }

    // The player's body: a bare bone tree with the game's bone names, for things that sit on or follow a bone.
    static GameObject Skeleton(GameObject go)
    {
        var spine = Chain(go.transform, "Visual/Armature/Hips/Spine/Spine1/Spine2");
        Chain(spine, "Neck/Head");
        foreach (var side in new[] { "Left", "Right" })
        {
            Chain(spine, side + "Shoulder/" + side + "Arm/" + side + "ForeArm/" + side + "Hand");
            Chain(spine.parent.parent.parent, side + "UpLeg/" + side + "Leg/" + side + "Foot");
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
