using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex {
  /// <summary>
  /// A rescue site: an NPC in need, with foes spawned around it (or around
  /// a lost keepsake of its own), waiting for a player to come and save it.
  /// </summary>
  internal sealed class NpcRescueSite : MonoBehaviour {
    private NpcActor _a;
    private float _next;
    // follow / hide / stay, as the player set it (Mode)
    internal static readonly int KMode = "RavenWatch_rescueMode".GetStableHashCode();
    private float _nextFrost;
    private float _nextCall;
    const string Whose = "rescue";

    // the foes spawned around a need, by biome
    static readonly Dictionary<Heightmap.Biome, string[]> Foes = new Dictionary<Heightmap.Biome, string[]> {
      { Heightmap.Biome.Meadows,       new[] {"Greyling", "Greyling", "Greydwarf", "Neck"} },
      { Heightmap.Biome.BlackForest,   new[] {"Greydwarf", "Greydwarf", "Greydwarf_Elite", "Skeleton"} },
      { Heightmap.Biome.Swamp,         new[] {"Draugr", "Draugr", "Skeleton", "Blob"} },
      { Heightmap.Biome.Mountain,      new[] {"Wolf", "Wolf", "Ulv", "Fenring"} },
      { Heightmap.Biome.Plains,        new[] {"Goblin", "Goblin", "GoblinArcher", "GoblinBrute"} },
      { Heightmap.Biome.Mistlands,     new[] {"Seeker", "Seeker", "SeekerBrute"} },
      { Heightmap.Biome.AshLands,      new[] {"Charred_Melee", "Charred_Melee", "Charred_Archer"} },
    };
    // the beasts around a wounded one, by biome
    static readonly Dictionary<Heightmap.Biome, string[]> Beasts = new Dictionary<Heightmap.Biome, string[]> {
      { Heightmap.Biome.Meadows,       new[] {"Boar", "Neck"} },
      { Heightmap.Biome.BlackForest,   new[] {"Greydwarf"} },
      { Heightmap.Biome.Swamp,         new[] {"Leech", "Draugr"} },
      { Heightmap.Biome.Mountain,      new[] {"Wolf"} },
      { Heightmap.Biome.Plains,        new[] {"Deathsquito", "Goblin"} },
      { Heightmap.Biome.Mistlands,     new[] {"Seeker"} },
      { Heightmap.Biome.AshLands,      new[] {"Asksvin"} },
    };
    // the giant that hunts one, by biome
    static readonly Dictionary<Heightmap.Biome, string[]> Giants = new Dictionary<Heightmap.Biome, string[]> {
      { Heightmap.Biome.BlackForest,   new[] {"Troll"} },
      { Heightmap.Biome.Swamp,         new[] {"Abomination"} },
      { Heightmap.Biome.Mountain,      new[] {"StoneGolem"} },
      { Heightmap.Biome.Plains,        new[] {"GoblinBrute"} },
      { Heightmap.Biome.Mistlands,     new[] {"SeekerBrute"} },
      { Heightmap.Biome.AshLands,      new[] {"Morgen"} },
    };
    private string _lostRef;

    /// <summary>
    /// Cached once; Update returns at once while it is null, so a body without an NpcActor never
    /// runs a rescue.
    /// </summary>
    void Awake() { _a = GetComponent<NpcActor>(); }

    void Update() {
      // Runs at most once a second; every step below is paced by that tick, not by frames.
      if (_a == null || Time.time < _next) return;
      _next = Time.time + 1f;
      var z = _a.Zdo;
      var kind = z != null ? z.GetString(NpcRescue.KKind, "") : "";
      // With no need, the last stage seen is forgotten, so a later need starts its messages
      // afresh.
      if (kind.Length == 0) { _seenStage = -1; return; }
      // Comes before the ownership check, so every client, owner or not, can show the end-of-need
      // messages to its own player.
      Told(z);
      // Only the ZDO's owner spawns foes, moves stages and writes flags; other clients only watch.
      if (!_a.Owned) return;
      // Being hired clears the need at any stage, before the stage is even read.
      if (NpcTalk.Hired(_a)) { Done(z); return; }
      var stage = z.GetInt(NpcRescue.KStage, 0);
      // Stage 3 is a death and 4 an expiry, as set in NpcRescueHits; 2 still gets this far and
      // falls through untouched.
      if (stage >= 3) return;                                 // dead or gone
      if (stage == 0) {
        // set up once a player comes near
        if (Player.GetClosestPlayer(transform.position, 80f) != null) SetUp(z, kind);
        return;
      }
      if (stage == 1) {
        // the ambush springs when a player comes close
        if (kind == "ambush" && NpcLevers.Flag(_a, "ambush")) {
          // A player within 14 springs it; nothing else on this tick waits for that.
          var springer = Player.GetClosestPlayer(transform.position, 14f);
          if (springer != null) Spring(z, springer);
        }
        if (kind == "freezing") Freezing();
        // a lost one calls out now and then while a player is around
        if (kind == "astray" && Time.time >= _nextCall && Player.GetClosestPlayer(transform.position, 110f)) {
          // The call is paced apart from the one-second tick, every 8 to 14 seconds.
          _nextCall = Time.time + Random.Range(8f, 14f);
          NpcChatter.Mutter(_a, "need_astray");
        }
        // Only while the foes flag is up, so a need that spawned nothing never reaches this
        // branch.
        if (NpcLevers.Flag(_a, "foes") && !FoesLeft(z)) {       // all foes dead
          NpcLevers.Do(_a, new[] {"npcunflag", "foes"});
          // For these kinds, clearing the foes is the whole rescue. Captive and wounded only
          // speak, and still need something else to raise the rescued flag.
          if (kind == "surrounded" || kind == "chased" || kind == "giant" || kind == "ambush") NpcLevers.Do(_a, new[] {"npcflag", "rescued"});
          else if (kind == "captive") _a.Say(_a.Form(Lang.T("Вони мертві! Розв'яжи мене, прошу.")));
          else if (kind == "wounded") _a.Say(_a.Form(Lang.T("Їх нема… дякую. Меду б мені…")));
        }
        // Read on the same tick it was raised above, so clearing the foes saves it at once.
        if (NpcLevers.Flag(_a, "rescued")) { Saved(z); return; }            // the mark the quests and dialogues read
        // keep its scene while it is in need
        if (NpcLevers.Flag(_a, "inneed") && _a.Mind != null && _a.Mind.Of(NpcMind.Layer.Scene) == null)
          _a.Mind.Put(NpcMind.Layer.Scene, ScenePlan(_a, kind), Whose);
        if (Random.value < 0.03f && Player.GetClosestPlayer(transform.position, 25f)) NpcChatter.Mutter(_a, "need_" + kind);
      }
    }

    // puts the need in place: foes by the kind, its scene, its blows
    void SetUp(ZDO z, string kind) {
      // Without a world generator the Meadows lists are used.
      var land = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;
      var spawned = new List<string>();
      // Random.Range with ints excludes the top, so this gives 3 or 4 foes.
      if (kind == "surrounded") Spawn(land, transform.position, 3 + Random.Range(0, 2), 7f, spawned);
      else if (kind == "captive") Spawn(land, transform.position, 4 + Random.Range(0, 2), 9f, spawned);
      else if (kind == "wounded") Spawn(land, transform.position, 2, 10f, spawned, beasts: true);
      else if (kind == "giant") Spawn(land, transform.position, 1, 6f, spawned, giant: true);
      else if (kind == "chased") {
        var p = Player.GetClosestPlayer(transform.position, 100f);
        // The pack spawns 14 units on the far side from the nearest player, or ahead of the NPC
        // when none is within 100.
        var away = p != null ? transform.position - p.transform.position : transform.forward;
        // Flattened so the offset stays level when the player stands higher or lower.
        away.y = 0f;
        Spawn(land, transform.position + away.normalized * 14f, 3 + Random.Range(0, 2), 3f, spawned);
      } else if (kind == "lost") {
        // a keepsake dropped some way off, guarded by foes
        var dir = Random.insideUnitCircle.normalized * Random.Range(40f, 70f);
        // 40 to 70 units away in a random direction on the level plane.
        var where = transform.position + new Vector3(dir.x, 0f, dir.y);
        float g;
        where.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(where, out g) ? g : where.y;
        // Cleared first, so a failed drop leaves KLost unwritten rather than holding an old
        // reference.
        _lostRef = null;
        Lost(land, where);
        // KItem below is written even when the drop failed, so the guards and the spoken direction
        // still point at the spot.
        if (_lostRef != null) z.Set(NpcRescue.KLost, _lostRef);
        z.Set(NpcRescue.KItem, where);
        Spawn(land, where, 2 + Random.Range(0, 2), 5f, spawned);    // the guards at the keepsake
        _a.Say(Lang.F("Моя річ лишилась {0} звідси, кроків за {1}. Там вони…", NpcRescue.Direction(transform.position, where), Mathf.RoundToInt(Utils.DistanceXZ(transform.position, where))));
      }
      // Written even when empty, so an old list from an earlier need cannot be read as live foes.
      z.Set(NpcRescue.KFoes, string.Join(",", spawned.ToArray()));
      if (spawned.Count > 0) NpcLevers.Do(_a, new[] {"npcflag", "foes"});
      if (_a.Mind != null) {
        _a.Mind.Put(NpcMind.Layer.Scene, ScenePlan(_a, kind), Whose);
        _a.Mind.Do("fight off", NpcMind.Layer.Scene, Whose);
      }
      // Stage 1 is set only after foes, flags and blows are in place, so the next tick sees a
      // finished setup.
      z.Set(NpcRescue.KStage, 1, false);
      NpcRescueHits.Fill(_a);                                   // how many blows before it falls
      NpcChatter.Mutter(_a, "need_" + kind);
      Npcs.Log(_a.Id + ": in need («" + kind + "»), " + spawned.Count + " foes");
    }

    // how it waits, by the kind of need
    static string Pose(string kind) =>
      kind == "surrounded" || kind == "giant" ? "cower"
      : kind == "captive" || kind == "hungry" || kind == "freezing" || kind == "ambush" ? "sit"
      : kind == "wounded" ? "rest" : "despair";

    // the scene it plays while in need, with speech on
    static NpcMind.Plan ScenePlan(NpcActor a, string kind) { var p = PlanOf(a, kind); p.Speaks = true; return p; }

    // follow the one it was told to follow, go hide where it was told,
    // keep by the player when chased, or else wait in its pose
    static NpcMind.Plan PlanOf(NpcActor a, string kind) {
      var at = a.transform.position;
      var mode = a.Zdo != null ? a.Zdo.GetString(KMode, "") : "";
      var w = mode.Split(' ');
      // The mode is space-separated: "follow <ref>" or "hide <x> <y> <z>".
      if (w[0] == "follow" && w.Length > 1) {
        var who = NpcKit.Resolve(w[1]);
        // An unresolvable or absent target falls through to the other plans instead of following
        // nothing.
        if (!who.IsNone() && NpcKit.Find(who) != null) return new NpcMind.Plan { Kind = NpcMind.Task.Follow, Who = who, Keep = 3f };
      }
      // Invariant culture, so coordinates written with a decimal point parse on any system locale.
      if (w[0] == "hide" && w.Length > 3
          && float.TryParse(w[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hx)
          && float.TryParse(w[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hy)
          && float.TryParse(w[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hz))
        return new NpcMind.Plan { Kind = NpcMind.Task.Go, To = new Vector3(hx, hy, hz), Near = 0.8f, Pose = "sit" };
      // Only a chased one falls back to following the nearest player; every other kind waits in
      // its pose.
      var near = kind == "chased" ? Player.GetClosestPlayer(at, 100f) : null;
      if (near != null) return new NpcMind.Plan { Kind = NpcMind.Task.Follow, Who = near.GetZDOID(), Keep = 2.5f };
      return new NpcMind.Plan { Kind = NpcMind.Task.Pose, Pose = Pose(kind), To = at };
    }

    // <stay here> / <follow me> / <hide>, whatever the need is — remembered
    internal static void Mode(NpcActor a, string mode) {
      // Ignored unless in need at stage 1 and not hired, so no mode is stored for a saved or dead
      // one.
      if (a == null || a.Zdo == null || !NpcRescueHits.InNeed(a)) return;
      // Stored on the ZDO, so PlanOf reads it back whenever the scene is rebuilt, on any owner.
      a.Zdo.Set(KMode, mode);
      var kind = a.Zdo.GetString(NpcRescue.KKind, "");
      if (a.Mind != null) a.Mind.Put(NpcMind.Layer.Scene, ScenePlan(a, kind), Whose);
      // Any mode starting with neither "follow" nor "hide" is taken as stay.
      a.Say(a.Form(Lang.T(mode.StartsWith("follow") ? "Іду за тобою. Не відходь далеко." : mode.StartsWith("hide") ? "Добре, сховаюсь там. Тільки повертайся." : "Чекатиму тут. Повертайся швидше.")));
    }

    // the ambush sprang — foes around the player
    void Spring(ZDO z, Player near) {
      var land = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;
      var spawned = new List<string>();
      // Rings the player who came near, not the NPC, 11 units out.
      Spawn(land, near.transform.position, 4, 11f, spawned);
      z.Set(NpcRescue.KFoes, string.Join(",", spawned.ToArray()));
      // Cleared straight away, so Update never springs the same ambush twice.
      NpcLevers.Do(_a, new[] {"npcunflag", "ambush"});
      if (spawned.Count > 0) NpcLevers.Do(_a, new[] {"npcflag", "foes"});
      _a.Say(_a.Form(Lang.T("Пастка! Вибач… вони змусили мене кликати.")));
      Npcs.Log(_a.Id + ": the ambush sprang, " + spawned.Count + " foes");
    }

    // count foes in a ring of radius r round a point, their refs into the list
    static void Spawn(Heightmap.Biome land, Vector3 round, int count, float r, List<string> into, bool beasts = false, bool giant = false) {
      // A biome missing from the list falls back: giants to BlackForest and everything else to
      // Meadows. Beasts therefore fall back to the Meadows foes, not the Meadows beasts.
      if (!(giant ? Giants : beasts ? Beasts : Foes).TryGetValue(land, out var names))
        names = giant ? Giants[Heightmap.Biome.BlackForest] : Foes[Heightmap.Biome.Meadows];
      for (var i = 0; i < count; i++) {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(names[Random.Range(0, names.Length)]) : null;
        // An unknown prefab name is replaced by Greydwarf, and the slot is skipped only when even
        // that fails.
        if (prefab == null) prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Greydwarf") : null;
        if (prefab == null) continue;
        // Spaced evenly round the ring with about ±0.3 rad of jitter. With count 4, the base
        // angles are 0, π/2, π and 3π/2.
        var angle = i / (float)count * Mathf.PI * 2f + Random.Range(-0.3f, 0.3f);
        var at = round + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * r;
        float gh;
        // Lifted 0.2 above the ground; where no ground is found, the height of the centre is kept.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out gh)) at.y = gh + 0.2f;
        // Each foe is turned to face the centre.
        var go = Object.Instantiate(prefab, at, Quaternion.LookRotation(round - at));
        var view = go.GetComponent<ZNetView>();
        // Only foes with a valid network view are listed, so FoesLeft tracks just those.
        if (view != null && view.IsValid()) into.Add(NpcKit.Save(view.GetZDO(), true));
      }
    }

    // a thing of theirs lost out there — a keepsake, with their name
    internal const string LostOf = "RavenWatch_lostOf";    // the keepsake's mark, the owner's ref
    void Lost(Heightmap.Biome land, Vector3 at) {
      var prefab = NpcKeepsake.Any(land);
      if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab("SilverNecklace");
      var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop == null) return;
      // Cloned, so the prefab's own item data is left untouched when the name and mark are
      // written.
      var item = drop.m_itemData.Clone();
      item.m_dropPrefab = prefab;
      item.m_crafterName = _a.Name;
      // The owner's reference is stored in the item's custom data, so it goes with the item into
      // any inventory, which LostThing then searches.
      item.m_customData[LostOf] = NpcKit.Save(_a.Zdo, true);
      var made = ItemDrop.DropItem(item, 1, at + Vector3.up * 0.5f, Quaternion.identity);
      var vv = made != null ? made.GetComponent<ZNetView>() : null;
      if (vv != null && vv.IsValid()) _lostRef = NpcKit.Save(vv.GetZDO(), true);
    }

    // the keepsake of theirs among a player's things, if any
    internal static ItemDrop.ItemData LostThing(Player p, NpcActor a) {
      if (p == null || a == null || a.Zdo == null) return null;
      var whom = a.Zdo.m_uid;
      foreach (var item in p.GetInventory().GetAllItems())
        if (item.m_customData != null && item.m_customData.TryGetValue(LostOf, out var r) && NpcKit.Resolve(r) == whom) return item;
      return null;
    }

    // a freezing one gets the game's own Frost effect, and warms up at a
    // lit fire nearby
    void Freezing() {
      // A burning fireplace within 4 units that NpcKit.Warms accepts ends the need; Update saves
      // it when it reads the rescued flag.
      if (NpcKit.Nearest<Fireplace>(transform.position, 4f, f => f.IsBurning() && NpcKit.Warms(f)) != null) {
        NpcLevers.Do(_a, new[] {"npcunflag", "freezing"});
        NpcLevers.Do(_a, new[] {"npcflag", "rescued"});
        return;
      }
      if (Time.time < _nextFrost) return;
      // Frost is reapplied every 4 seconds while no such fire is near.
      _nextFrost = Time.time + 4f;
      var c = GetComponent<Character>();
      if (c != null && c.GetSEMan() != null) c.GetSEMan().AddStatusEffect("Frost".GetStableHashCode(), true);
    }

    // tells a nearby player when the need ends: it left, it died, or it was saved
    int _seenStage = -1;
    void Told(ZDO z) {
      var s = z.GetInt(NpcRescue.KStage, 0);
      // Each message fires only on the change out of stage 1, so it shows once and not on every
      // tick.
      if (_seenStage == 1 && s == 4) {
        var pl = Player.m_localPlayer;
        if (pl != null && Vector3.Distance(pl.transform.position, transform.position) < 80f && MessageHud.instance != null)
          MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
            _a.Form(Lang.F("{0} не дочекався|дочекалася тебе й пішов|пішла…", _a.Name)));
      } else if (_seenStage == 1 && s == 3) {
        var pl = Player.m_localPlayer;
        if (pl != null && Vector3.Distance(pl.transform.position, transform.position) < 60f && MessageHud.instance != null)
          MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
            _a.Form(Lang.F("{0} не дочекався|дочекалася допомоги…", _a.Name)));
      } else if (_seenStage == 1 && s == 2 && !NpcTalk.Hired(_a)) {      // saved — "go talk to it"
        var pl = Player.m_localPlayer;
        // Not shown while the local player is already talking to it.
        if (pl != null && NpcTalk.With != _a && Vector3.Distance(pl.transform.position, transform.position) < 60f && MessageHud.instance != null)
          MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
            _a.Form(Lang.F("{0} врятовано! Поговори з ним|нею.", _a.Name)));
      }
      // Updated every tick, so the messages fire only on a tick that sees the stage change.
      _seenStage = s;
    }

    // saved: it stops needing and wanders where it is, remembering who saved it
    void Saved(ZDO z) {
      // Stage 2 stops the stage-1 logic in Update from running again.
      z.Set(NpcRescue.KStage, 2, false);
      z.Set(KMode, "");
      NpcLevers.Do(_a, new[] {"npcunflag", "inneed"});
      if (_a.Mind != null) {
        // The scene is dropped and a 6-unit wander round this spot takes over.
        _a.Mind.Put(NpcMind.Layer.Scene, null, Whose);
        _a.Mind.Put(NpcMind.Layer.Routine, new NpcMind.Plan { Kind = NpcMind.Task.Wander, Home = transform.position, Radius = 6f }, Whose);
      }
      NpcChatter.Mutter(_a, "saved");
      var why = z.GetString(NpcRescue.KKind, "");
      var saver = Player.GetClosestPlayer(transform.position, 40f);
      // Captive, wounded, lost and astray saves are not remembered here. The nearest player within
      // 40 is taken as the saver.
      if (saver != null && (why == "surrounded" || why == "chased" || why == "giant" || why == "ambush" || why == "freezing"))
        NpcMemory.Remember(_a, "rescued", saver.GetPlayerID(), why);
      Npcs.Log(_a.Id + ": saved");
      StoryBus.Raise("npc_saved", _a.Id, 0, transform.position);
    }

    // hired: the need is dropped, with all its flags and its scene
    void Done(ZDO z) {
      z.Set(NpcRescue.KKind, "");
      z.Set(KMode, "");
      // Every need flag is cleared, whichever kind was set, so nothing stale is left behind.
      foreach (var flag in new[] {"inneed", "foes", "captive", "hungry", "wounded", "lost", "surrounded", "freezing", "chased", "giant", "astray", "ambush"})
        if (NpcLevers.Flag(_a, flag)) NpcLevers.Do(_a, new[] {"npcunflag", flag});
      if (_a.Mind != null && _a.Mind.Of(NpcMind.Layer.Scene) != null) _a.Mind.Put(NpcMind.Layer.Scene, null, Whose);
    }

    bool FoesLeft(ZDO z) {
      foreach (var s in z.GetString(NpcRescue.KFoes, "").Split(',')) {
        if (s.Length == 0) continue;
        var fz = ZDOMan.instance.GetZDO(NpcKit.Resolve(s));
        // A foe whose ZDO is gone counts as no longer there.
        if (fz == null) continue;                             // gone
        var v = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(fz) : null;
        var foe = v != null ? v.gameObject : null;
        var c = foe != null ? foe.GetComponent<Character>() : null;
        // A foe that exists but is not loaded here counts as still alive, so the site waits until
        // it can be seen dead.
        if (c == null || !c.IsDead()) return true;
      }
      return false;
    }
  }
}
