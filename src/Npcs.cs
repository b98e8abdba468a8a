/*
 * Builds two NPC bodies when the scene registers its prefabs and adds them, with a locker prefab,
 * to ZNetScene under fixed names. The human body is a copy of the game's Player with the
 * player-only components removed and replaced by a Humanoid and NPC components; the other body is
 * a copy of the odin prefab. Spawn turns a definition id into one of these bodies, sets the static
 * NextId only while the body is instantiated, and stamps owner, tag and home into its network
 * data. Find and Nearest choose among live actors, and Cmd handles the 'raven npc' console
 * subcommands in three stages: built-ins first, then the Commands table, then orders to one NPC.
 * Register must run before Spawn, because Spawn looks the bodies up by these prefab names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using static Pathfinding;
using UnityEngine;

namespace WeldaVex
{
    internal static class Npcs
    {
        /// <summary>
        /// Add also keys m_namedPrefabs by the stable hash of these names, so every GetPrefab
        /// lookup in Spawn depends on these exact strings.
        /// </summary>
        internal const string HumanPrefab = "RavenWatch_npc_human";
        internal const string OdinPrefab = "RavenWatch_npc_odin";
        /// <summary>
        /// KBy stores the spawning player's id, which is 0 for an NPC that belongs to the world,
        /// and KTag stores the optional tag; nothing here writes KId.
        /// </summary>
        internal static readonly int KId = "RavenWatch_npc".GetStableHashCode();
        internal static readonly int KBy = "RavenWatch_npcBy".GetStableHashCode();
        internal static readonly int KTag = "RavenWatch_npcTag".GetStableHashCode();
        /// <summary>
        /// An inactive parent that is kept across scene loads, so the cloned bodies under it stay
        /// inactive as templates. Instances made from them in Spawn have no parent and come up
        /// active.
        /// </summary>
        static GameObject _holder;
        /// <summary>
        /// Built bodies are cached, so a later Register adds the same objects again instead of
        /// cloning new ones.
        /// </summary>
        static GameObject _human, _odin, _locker;

        // Называет spawnу.
        internal static string NextId = "";
        /// <summary>
        /// Matched by the exact type name, so a component with any other name is kept, even if it
        /// derives from one of these types.
        /// </summary>
        static readonly HashSet<string> PlayerOnly = new HashSet<string> { "PlayerController", "Talker", "Skills", "Player" };

        /// <summary>
        /// Checked by Cmd after the target NPC is resolved and before the built-in orders, so a key
        /// here overrides a built-in order of the same name. Cmd lowercases the subcommand, so only
        /// lowercase keys can ever match.
        /// </summary>
        internal static readonly Dictionary<string, Func<Player, NpcActor, string[], Vector3, string>> Commands = new Dictionary<string, Func<Player, NpcActor, string[], Vector3, string>>();

        /// <summary>
        /// Can be called more than once. Each body is built only while its cache is null, so a
        /// build that failed is tried again on the next call, and Add ignores a null body.
        /// </summary>
        internal static void Register(ZNetScene scene)
        {
            if (scene == null) return;
            NpcModules.Wire();
            if (_holder == null)
            {
                _holder = new GameObject("RavenWatch_Npcs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            // A build that throws is logged and leaves that body null; the other builds and
            // registrations still go ahead.
            if (_human == null) try { _human = BuildHuman(scene); } catch (Exception e) { Log("human body: " + e); }
            if (_odin == null) try { _odin = BuildOdin(scene); } catch (Exception e) { Log("odin body: " + e); }
            if (_locker == null) _locker = NpcLocker.Build(_holder.transform);
            Add(scene, _locker, "RavenWatch_npc_locker");
            Add(scene, _human, HumanPrefab);
            Add(scene, _odin, OdinPrefab);
            LeftToUs();
        }

        static bool _leftToUs;

        // Path of Valheiman гоняет всех существ — наших под тегом RavenWatch
        // оставляет нам: без звёзд, без редкости, без модификаторов.
        static void LeftToUs()
        {
            // The flag is set before the attempt, so a missing API or an exception is not tried
            // again later in the same process.
            if (_leftToUs) return;
            _leftToUs = true;
            try
            {
                // GetType can throw for some assemblies, and those are skipped. The scan stops at
                // the first assembly that has the type; if that type lacks LeaveAlone(string,
                // string), the code logs and returns without checking the other assemblies.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type api;
                    try { api = asm.GetType("Valheiman.Api.Creatures"); }
                    catch { continue; }
                    if (api == null) continue;
                    var leave = AccessTools.Method(api, "LeaveAlone", new[] { typeof(string), typeof(string) });
                    if (leave == null)
                    {
                        Log("Path of Valheiman: its creatures' API has no LeaveAlone — our people may get stars");
                        return;
                    }
                    // Static call with a null target, passing the prefab name and the "RavenWatch"
                    // tag for each of the two bodies.
                    leave.Invoke(null, new object[] { HumanPrefab, "RavenWatch" });
                    leave.Invoke(null, new object[] { OdinPrefab, "RavenWatch" });
                    Log("Path of Valheiman: our people left to us (no stars, no rarity, no modifiers)");
                    return;
                }
            }
            catch (Exception e) { Log("Path of Valheiman's creatures API: " + e.Message); }
        }

        /// <summary>
        /// Writes the named map directly through reflection, so GetPrefab(name) resolves right
        /// away. The indexer replaces any entry that already has the same hash, and m_prefabs gets
        /// the object only once.
        /// </summary>
        static void Add(ZNetScene scene, GameObject go, string name)
        {
            if (go == null) return;
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            var named = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            if (named != null) named[name.GetStableHashCode()] = go;
        }

        // Копия игрока без игрока.
        static GameObject BuildHuman(ZNetScene scene)
        {
            // Works on a clone of Player parented under the inactive holder, so none of the
            // clone's components run while the clone is being rebuilt.
            var player = scene.GetPrefab("Player");
            if (player == null) { Log("the game's Player prefab not found: no human NPCs"); return null; }
            var go = UnityEngine.Object.Instantiate(player, _holder.transform, false);
            go.name = HumanPrefab;
            var from = go.GetComponent<Player>();
            if (from == null) { Log("Player component missing on the copy"); UnityEngine.Object.Destroy(go); return null; }

            // The Character and Humanoid field values are taken from the Player component before
            // it is destroyed, then set on the new Humanoid. GetValue on these declaring types
            // requires Player to derive from Humanoid.
            var keep = new List<KeyValuePair<FieldInfo, object>>();
            keep.AddRange(Serialized(from, typeof(Character)));
            keep.AddRange(Serialized(from, typeof(Humanoid)));
            // Runs up to five passes, because a component can fail to go while another still
            // depends on it. The loop stops early once a pass finds nothing left to strip.
            for (int pass = 0; pass < 5; pass++)
            {
                var strip = new List<Component>();
                foreach (var c in go.GetComponents<Component>())
                    if (c != null && PlayerOnly.Contains(c.GetType().Name)) strip.Add(c);
                if (strip.Count == 0) break;
                foreach (var c in strip) UnityEngine.Object.DestroyImmediate(c);
            }
            // If any player-only component survives all five passes, the whole human body is
            // dropped and the method returns null.
            foreach (var c in go.GetComponents<Component>())
                if (c != null && PlayerOnly.Contains(c.GetType().Name))
                { Log("could not take out " + c.GetType().Name + ": no human NPCs"); UnityEngine.Object.Destroy(go); return null; }

            var human = go.AddComponent<Humanoid>();
            // Each field is set on its own; a field that fails to set is skipped and keeps the
            // Humanoid default.
            foreach (var pair in keep) { try { pair.Key.SetValue(human, pair.Value); } catch { } }
            human.m_name = "NPC";
            human.m_group = "ravenwatch_npc";
            human.m_faction = Character.Faction.Players;
            human.m_boss = false;
            human.m_health = 200f;
            // Empty item lists mean no default or random gear comes with the body.
            human.m_defaultItems = new GameObject[0];
            human.m_randomWeapon = new GameObject[0];
            human.m_randomArmor = new GameObject[0];
            human.m_randomShield = new GameObject[0];
            human.m_randomSets = new Humanoid.ItemSet[0];
            human.m_randomItems = new Humanoid.RandomItem[0];
            var mind = go.AddComponent<NpcMind>();
            mind.m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim; // по воде не ходит
            mind.m_viewRange = 30f;
            mind.m_viewAngle = 140f;
            mind.m_hearRange = 15f;
            mind.m_idleSoundChance = 0f; // своя речь, ванильного гомона не надо
            // With an interval this long, random roaming effectively never fires.
            mind.m_randomMoveInterval = 9999f;
            mind.m_jumpInterval = 0f;
            mind.m_avoidWater = true;
            mind.m_avoidFire = true;
            mind.m_afraidOfFire = false; // не метаться в огне, а обходить
            go.AddComponent<NpcBody>();
            go.AddComponent<NpcGait>();
            go.AddComponent<NpcSpeech>();
            go.AddComponent<NpcEat>();
            go.AddComponent<NpcPose>();
            go.AddComponent<NpcFall>();
            var actor = go.AddComponent<NpcActor>();
            // The vanish effect is borrowed from odin's despawn effect; without the odin prefab,
            // m_vanish keeps its default.
            var odinPrefab = scene.GetPrefab("odin");
            var odin = odinPrefab != null ? odinPrefab.GetComponent<Odin>() : null;
            if (odin != null) actor.m_vanish = odin.m_despawn;
            go.AddComponent<NpcResident>();
            go.AddComponent<NpcWorker>();

            // Личный ящик на дочернем объекте, сеть — у корня.
            var gear = new GameObject("Gear");
            gear.transform.SetParent(go.transform, false);
            var box = gear.AddComponent<Container>();
            // Points the container at the root's ZNetView, so the inventory lives on the NPC's own
            // network object rather than on the child.
            box.m_rootObjectOverride = go.GetComponent<ZNetView>();
            box.m_name = "Спорядження";
            box.m_width = 5;
            // A 5 by 2 grid gives 10 slots.
            box.m_height = 2;
            box.m_privacy = Container.PrivacySetting.Public;
            box.m_checkGuardStone = false;
            // Only the background and the open and close effects are copied from the wooden chest;
            // if that prefab is missing, the box still works with default visuals.
            var chest = scene.GetPrefab("piece_chest_wood");
            var look = chest != null ? chest.GetComponent<Container>() : null;
            if (look != null) { box.m_bkg = look.m_bkg; box.m_openEffects = look.m_openEffects; box.m_closeEffects = look.m_closeEffects; }
            go.AddComponent<NpcGear>();
            go.AddComponent<NpcVitals>();
            go.AddComponent<NpcHunger>();
            go.AddComponent<NpcToil>();
            go.AddComponent<NpcRescueSite>();

            var View = go.GetComponent<ZNetView>();
            // Marked persistent, unlike the odin body, which is set non-persistent.
            if (View != null) { View.m_persistent = true; View.m_type = ZDO.ObjectType.Default; }
            var anim = go.GetComponentInChildren<Animator>(true);
            if (anim != null) anim.updateMode = AnimatorUpdateMode.Normal;
            int chara = LayerMask.NameToLayer("character");
            // The layer is forced to character unless it is already character or character_net.
            if (go.layer != chara && go.layer != LayerMask.NameToLayer("character_net")) go.layer = chara;
            var names = new StringBuilder();
            foreach (var c in go.GetComponents<Component>()) if (c != null) names.Append(c.GetType().Name).Append(' ');
            Log("human body made: " + keep.Count + " fields from the player; " + names.ToString().Trim());
            return go;
        }

        // Копия Одина.
        static GameObject BuildOdin(ZNetScene scene)
        {
            // The Odin component is only a check and a source of the despawn effect. The copy
            // loses it below.
            var asgard = scene.GetPrefab("odin");
            var prefab = asgard != null ? asgard.GetComponent<Odin>() : null;
            if (prefab == null) { Log("the game's odin not found: no Odin NPC"); return null; }
            var go = UnityEngine.Object.Instantiate(asgard, _holder.transform, false);
            go.name = OdinPrefab;
            var manner = go.GetComponent<Odin>();
            var actor = go.AddComponent<NpcActor>();
            // The despawn effect is read from the scene's own prefab before the copy's Odin
            // component is destroyed.
            actor.m_vanish = prefab.m_despawn;
            // Removed at once rather than at frame end, so the Odin behaviour is already gone when
            // the template is registered.
            if (manner != null) UnityEngine.Object.DestroyImmediate(manner);
            var View = go.GetComponent<ZNetView>();
            if (View != null) View.m_persistent = false;
            // Нет твёрдого коллайдера — добавляем свою капсулу.
            bool solid = false;
            // Any non-trigger collider anywhere in the hierarchy, including inactive ones, counts
            // as solid.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                if (!col.isTrigger) solid = true;
            if (!solid)
            {
                // The capsule is centred at 1 m with a height of 2 m, so it spans y 0 to 2 with a
                // radius of 0.4 m.
                var hull = go.AddComponent<CapsuleCollider>();
                hull.center = new Vector3(0f, 1f, 0f);
                hull.height = 2f;
                hull.radius = 0.4f;
                go.layer = LayerMask.NameToLayer("character");
            }
            var parts = new StringBuilder();
            foreach (var c in go.GetComponentsInChildren<Component>(true)) if (c != null) parts.Append(c.GetType().Name).Append(' ');
            Log("odin body made" + (solid ? "" : " (capsule added)") + ": " + parts.ToString().Trim());
            return go;
        }

        // Сериализованные поля предка, по значению из `from`.
        static IEnumerable<KeyValuePair<FieldInfo, object>> Serialized(Component from, Type declaring)
        {
            // Yields public or [SerializeField] instance fields declared on exactly this type,
            // skipping readonly and [NonSerialized] fields. The iterator is lazy, and AddRange in
            // BuildHuman runs it before the Player is destroyed, which this needs.
            foreach (var f in declaring.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsNotSerialized) continue;
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                yield return new KeyValuePair<FieldInfo, object>(f, f.GetValue(from));
            }
        }

        /// <summary>
        /// Returns null, with a log line, if the definition is unknown, the body was never built or
        /// the instance has no NpcActor.
        /// </summary>
        internal static NpcActor Spawn(string id, Vector3 at, Quaternion turn, long by, string tag)
        {
            var def = NpcDefs.Find(id);
            if (def == null) { Log("no npc «" + id + "»"); return null; }
            // def.Odin chooses the odin body; any other definition gets the human body.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.Odin ? OdinPrefab : HumanPrefab) : null;
            if (prefab == null) { Log("no body for «" + id + "» (" + (def.Odin ? OdinPrefab : HumanPrefab) + " not made)"); return null; }
            // The point is first moved off other NPCs, then passed to NpcKit.Floor. The stored
            // home is this adjusted point, not the one asked for.
            at = Free(at);
            at = NpcKit.Floor(at);
            NextId = id;
            GameObject go;
            // The finally clears NextId even if Instantiate throws.
            try { go = UnityEngine.Object.Instantiate(prefab, at, turn); }
            finally { NextId = ""; }
            var actor = go != null ? go.GetComponent<NpcActor>() : null;
            if (actor == null) return null;
            var View = actor.Zdo;
            // A null tag is stored as an empty string.
            if (View != null) { View.Set(KBy, by); View.Set(KTag, tag ?? ""); View.Set(NpcRules.KHome, at); }
            actor.Appear();
            Log("spawned " + id + (string.IsNullOrEmpty(tag) ? "" : $" as «{tag}»") + " at " + Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(at.z) + (by != 0 ? " for " + by : " (the world's)"));
            return actor;
        }

        /// <summary>
        /// Tries the point itself, then 8 directions at 45° steps on rings of 1.3 m and 2.6 m. For
        /// example, k = 2 on ring 1 gives (1.3, 0, 0) relative to the point. If all 16 spots are
        /// taken, the original point is returned.
        /// </summary>
        static Vector3 Free(Vector3 at)
        {
            if (!Taken(at)) return at;
            for (int ring = 1; ring <= 2; ring++)
                for (int k = 0; k < 8; k++)
                {
                    var p = at + Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward * 1.3f * ring;
                    if (!Taken(p)) return p;
                }
            return at;
        }

        /// <summary>
        /// Uses only XZ distance, so an NPC on another floor directly above still counts as in the
        /// way.
        /// </summary>
        static bool Taken(Vector3 p)
        {
            foreach (var npc in NpcActor.Live)
                if (npc != null && Utils.DistanceXZ(npc.transform.position, p) < 1.2f) return true;
            return false;
        }

        // По ключу, id, тегу или имени.
        internal static NpcActor Find(string idOrTag)
        {
            NpcActor best = null;
            float bestDist = float.MaxValue;
            var player = Player.m_localPlayer;
            foreach (var a in NpcActor.Live)
            {
                if (a == null) continue;
                if (a.Id != idOrTag && a.Tag != idOrTag && !string.Equals(a.Name, idOrTag, StringComparison.OrdinalIgnoreCase) && !string.Equals(a.Key, idOrTag, StringComparison.OrdinalIgnoreCase)) continue;
                float d = player != null ? Vector3.Distance(a.transform.position, player.transform.position) : 0f;
                if (d < bestDist) { bestDist = d; best = a; }
            }
            return best;
        }

        /// <summary>
        /// Only actors strictly closer than range count; returns null if there are none.
        /// </summary>
        internal static NpcActor Nearest(Vector3 at, float range)
        {
            NpcActor best = null;
            float bestDist = range;
            foreach (var a in NpcActor.Live)
            {
                if (a == null) continue;
                float d = Vector3.Distance(a.transform.position, at);
                if (d < bestDist) { bestDist = d; best = a; }
            }
            return best;
        }

        internal static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Npc: " + s);
        }

        // Команди ('raven npc …') — той, що в грі, поруч; зір — туди, куди дивишся.
        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
            var sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            var who = a.Length > 2 ? (a[2] == "near" ? Nearest(p.transform.position, 30f) : Find(a[2])) : null;
            var aim = Aim(p);
            switch (sub)
            {
                case "list":
                    var sb = new StringBuilder("NPC (" + NpcDefs.All().Count + "):");
                    foreach (var d in NpcDefs.All()) sb.Append("\n  ").Append(d.Id).Append(" — ").Append(d.Name).Append(" · ").Append(d.Body);
                    sb.Append("\nЖиві поруч (" + NpcActor.Live.Count + "):");
                    foreach (var n in NpcActor.Live) if (n != null) sb.Append("\n  ").Append(n.Describe(p));
                    return sb.ToString();
                case "spawn":
                    if (a.Length < 3) return "raven npc spawn <id> [тег]";
                    // Places the NPC 3 m in front of the player, turned to face back toward them,
                    // owned by the player's id and tagged with a[3] when given.
                    var at = p.transform.position + p.transform.forward * 3f;
                    var made = Spawn(a[2], at, Quaternion.LookRotation(-p.transform.forward), p.GetPlayerID(), a.Length > 3 ? a[3] : "");
                    return made != null ? "З'явився: " + made.Describe(p) : "Не вийшло (див. лог «Npc:»).";
                case "rescue":
                    var mouth = p.transform.position;
                    return NpcRescue.Test(mouth, a.Length > 2 ? a[2] : "");
                // With a target, dumps that NPC's network data and its locker's. Without one,
                // weighs every live NPC and sums the bytes.
                case "net":
                    var t = who != null ? who.Zdo : null;
                    var box = who != null ? NpcLocker.Of(who, false) : null;
                    if (who != null)
                    {
                        var dump = NetSize.Dump(t, who.Id) + "\n" + NetSize.Dump(box, "шафка");
                        Log("[npc net]\n" + dump);
                        return dump;
                    }
                    var all = new StringBuilder("Вага NPC у мережі (одне надсилання; поки рухається — до 20 разів на секунду кожному гравцю поруч):\n");
                    int sum = 0;
                    foreach (var npc in NpcActor.Live)
                    {
                        if (npc == null || npc.Zdo == null) continue;
                        string hidden;
                        int bytes = NetSize.Weigh(npc.Zdo, out hidden);
                        sum += bytes;
                        all.Append("  ").Append(npc.Id).Append(" [").Append(npc.Zdo.Type).Append("]: ").Append(bytes)
                           .Append(" Б (").Append(NetSize.PerSecond(bytes).ToString("0.0")).Append(" КБ/с у русі)")
                           .Append(hidden.Length > 0 ? "  — " + hidden : "").Append('\n');
                    }
                    all.Append("Разом: ").Append(sum).Append(" Б, до ").Append(NetSize.PerSecond(sum).ToString("0.0")).Append(" КБ/с, якщо всі рухаються.");
                    Log("[npc net]\n" + all);
                    return all.ToString();
                case "self":
                    return NpcSelf.Check();
                case "reload":
                    NpcDefs.Reload();
                    NpcTalk.Reload();
                    NpcChatter.Reload();
                    NpcPhrases.Reload();
                    return "Перечитано: " + NpcDefs.All().Count + ".";
                case "walk":
                    return NpcWalk.Command(p, a);
                case "stress":
                    return NpcStress.Cmd(p, a);
                case "perf":
                    return NpcPerf.Command(a);
                case "tune":
                    // для настройки в игре, без новой сборки: значение — до перезапуска.
                    return a.Length > 2 ? Studio.Field(a[2], a.Length > 3 ? a[3] : null)
                                       : "raven npc tune Клас.Поле [значення] — число на цій грі до перезапуску (тест без нової збірки)";
                case "removeall":
                    int gone = 0;
                    // Walks over a copy, so Live can change during removal without breaking the
                    // loop.
                    foreach (var n in NpcActor.Live.ToArray()) { if (n != null) { n.Remove(); gone++; } }
                    return "Прибрано: " + gone + ".";
            }
            // Every subcommand after the built-ins needs a resolved target. An empty subcommand
            // passes on with who null.
            if (sub.Length > 0 && who == null) return "Нема такого NPC поруч (raven npc list).";
            NpcActor ev;
            string text, hp2;
            // Extension commands come before the built-in orders. They get a null target only when
            // the subcommand is empty.
            if (Commands.TryGetValue(sub, out var ext)) return ext(p, who, a, aim);
            switch (sub)
            {
                // Orders are plain text, with positions written by V; "run" is appended only when
                // a[3] is exactly "run".
                case "go":   who.Order("go " + V(aim) + (a.Length > 3 && a[3] == "run" ? " run" : "")); return "Іде туди, куди ти дивишся.";
                case "come": who.Order("go " + V(p.transform.position) + " run"); return "Іде до тебе.";
                // The trailing 3 is passed on as the follow argument after the player's reference.
                case "follow": who.Order("follow " + NpcKit.Ref(p.GetZDOID()) + " 3"); return "Іде за тобою.";
                case "stay": who.Order("stay"); return "Стоїть.";
                case "free": who.Order("free"); return "Відпущено: повертається до своїх справ.";
                case "look": who.Order("look " + NpcKit.Ref(p.GetZDOID())); return "Дивиться на тебе.";
                case "tp":   who.Order("tp " + V(aim)); return "Переставлено.";
                case "say":
                    ev = who;
                    // Joins every argument from a[3] on with spaces, or uses "…" when there are
                    // none.
                    text = a.Length > 3 ? string.Join(" ", a, 3, a.Length - 3) : "…";
                    ev.Say(text); return "Сказав.";
                case "clip": if (a.Length < 4) return "raven npc clip <хто> <кліп>|none [секунд]"; who.Order("clip " + a[3] + (a.Length > 4 ? " " + a[4] : "")); return "Кліп: " + a[3];
                case "remove": who.Remove(); return "Пішов.";
                case "down":
                    // Only the game that owns the NPC, and only when it has Vitals, can knock it
                    // out.
                    if (!who.Owned || who.Vitals == null) return "Його веде інша гра.";
                    who.Vitals.KnockOut(false);
                    return "Упав без тями (тест падіння, NpcFall).";
                case "up": who.Act("revive"); return "Приходить до тями.";
                case "wander":
                    // The radius comes from a[3], defaulting to "8", and is centred on the aim
                    // point.
                    who.Order("wander " + (a.Length > 3 ? a[3] : "8") + " " + V(aim));
                    return "Походжає там, куди ти дивишся.";
                case "sit":
                    who.Order("sit " + V(aim));
                    return "Сідає (на лаву чи стілець біля того місця, куди ти дивишся, або на землю).";
                case "stand": who.Order("stand"); return "Встав.";
                case "emote":
                    if (a.Length < 4) return "raven npc emote <хто> <wave|point|bow|sit|relax|cheer|nonono|thumbsup|…> [loop]";
                    who.Order("emote " + a[3] + (a.Length > 4 && a[4] == "loop" ? " loop" : ""));
                    return "Жест: " + a[3] + ".";
                case "fight":
                    hp2 = a.Length > 3 ? a[3] : "flee";
                    who.Order("fight " + hp2);
                    return "Бій: " + (a.Length > 3 ? a[3] : "flee") + ".";
                case "attack":
                    // Picks the nearest living non-player character within 15 m of the aim point
                    // that has no NpcActor, so NPCs never target one another this way.
                    Character foe = null; float fd = 15f;
                    foreach (var c in Character.GetAllCharacters())
                        if (c != null && !c.IsPlayer() && !c.IsDead() && c.GetComponent<NpcActor>() == null)
                        { float d = Vector3.Distance(c.transform.position, aim); if (d < fd) { fd = d; foe = c; } }
                    if (foe == null) return "Нема ворога біля того місця, куди ти дивишся.";
                    who.Order("attack " + NpcKit.Ref(foe.GetZDOID()));
                    return "Атакує: " + foe.m_name + ".";
                // Any subcommand not handled above, including an empty one, gets the usage text.
                default:
                    return "raven npc list | spawn <id> [тег] | go <хто> [run] | come | follow | stay | free | settle <хто> [here] | unsettle | job <хто> stoker|smelter|gatherer|cleaner|none | chest <хто> (ящик, куди дивишся) | bed <хто> (ліжко, куди дивишся) | base | whim <хто> [id] (eat — поїсти) | hunger <хто> [0–100] | hall <хто> (до Дому воронів) | rescue [surrounded|captive|hungry|wounded|lost] (подія біля серця) | net (вага в мережі) | perf [reset] (вартість NPC, черга перевірок) | lever <хто> <важіль…> | vars <хто> | request <хто> (попросить зараз) | chat <хто> (заговорить із сусідом зараз) | toil <хто> (втома, настрій, ремесло, платня) | pay <хто> (іде по платню зараз) | gear <хто> | look | wander <хто> [r] | sit | stand | emote <хто> <жест> [loop] | fight <хто> flee|wary|off|defend|hunt | attack <хто> | say <хто> <текст> | tp | remove <хто> | removeall | reload  (хто: id, тег або near)";
            }
        }

        // Взгляд игрока — луч из камеры.
        internal static Vector3 Aim(Player p)
        {
            // Casts from the camera, or from the player if there is no camera, up to 60 m against
            // the listed layers. On a miss, it uses a point 10 m ahead of the player.
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            if (Physics.Raycast(cam.position, cam.forward, out var hit, 60f, mask)) return hit.point;
            return p.transform.position + p.transform.forward * 10f;
        }

        /// <summary>
        /// Invariant culture with at most two decimals, separated by spaces; for example (1.234, 5,
        /// -0.5) becomes "1.23 5 -0.5".
        /// </summary>
        internal static string V(Vector3 v) => v.x.ToString("0.##", CultureInfo.InvariantCulture) + " " + v.y.ToString("0.##", CultureInfo.InvariantCulture) + " " + v.z.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
