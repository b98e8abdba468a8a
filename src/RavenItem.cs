using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class RavenItem
    {
        internal const string HuginPrefab = "RavenWatch_Hugin";
        internal const string MuninPrefab = "RavenWatch_Munin";
        internal const string RerollPrefab = "RavenWatch_FateStone";
        internal const string LetterPrefab = "RavenWatch_Letter";

        internal static bool Enabled = true;
        internal static int HuginPrice = 1500;
        internal static int MuninPrice = 1500;
        internal static int RerollPrice = 1000;
        internal static int LetterPrice = 50;

        private static readonly string HuginDescription = Lang.K(
            "Ворон думки. Правий клік у сумці — і він сяде тобі на праве плече (пояс лишається вільним). Має одне випадкове благо й один тягар.\n\n"
            + "Дари Хугіна (розвідка, світло, купол, злет, тінь, удар в очі та інші) відкриваються з довірою й заряджаються в мирі. Що він уміє, коли й за скільки сили — у книзі воронів (<color=orange>G</color> → «Ворони»).");

        private static readonly string MuninDescription = Lang.K(
            "Ворон пам'яті. Правий клік у сумці — і він сяде тобі на ліве плече (пояс лишається вільним). Має одне випадкове благо й один тягар.\n\n"
            + "Дари Муніна (крик, лють, попутний вітер, зцілення, кігті та інші) відкриваються з довірою й заряджаються в бою. Що він уміє, коли й за скільки сили — у книзі воронів (<color=orange>G</color> → «Ворони»).");

        internal static readonly string RerollName = Lang.K("Камінь долі ворона");

        private static readonly MethodInfo UpdateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private static readonly MethodInfo LoadImage = AccessTools.Method(typeof(ImageConversion), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
        internal static GameObject Hugin, Munin, Reroll, Letter;
        private static GameObject _holder;
        private static Sprite _huginIcon, _muninIcon;          // repaints for the inventory tiles
        private static Sprite _huginModel, _muninModel;       // renders of the models
        private static float _nextModelTry;
        private static int _modelTries;
        private static Sprite _huginFile, _muninFile;          // icons the player dropped in a folder

        private static bool _filesRead;

        /// <summary>A fresh raven item of its own (its data not shared with the prefab's); null without the prefab.</summary>
        internal static ItemDrop.ItemData NewRaven(bool munin)
        {
            GameObject prefab = munin ? Munin : Hugin;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            ItemDrop.ItemData it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = 1;
            it.m_customData = new Dictionary<string, string>(it.m_customData);
            return it;
        }

        internal static string Name(bool munin)
        {
            return Lang.T(munin ? "Ворон Мунін" : "Ворон Хугін");
        }

        // The stats are the common part; the name, the description and which
        // item we were cloned from are chosen above.
        private static GameObject Clone(GameObject source, string name)
        {
            // With no source prefab nothing is built, and BuildAll tries again on the next
            // registration because the field stays null.
            if (source == null) return null;
            // One inactive holder is created once and kept across scene loads. Clones parented
            // under it stay inactive and survive as prefabs instead of spawning into the world.
            if (_holder == null)
            {
                _holder = new GameObject("RavenWatch_Prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            // The clone is made with worldPositionStays false, so it takes its place under the
            // inactive holder.
            GameObject go = UnityEngine.Object.Instantiate(source, _holder.transform, false);
            go.name = name;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            // Only a prefab with an ItemDrop can become an item. Without one the clone is thrown
            // away, so no half-built object is left under the holder.
            if (drop == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // The clone's drop prefab must point at the clone itself. IsRaven and IsReroll
            // identify items by the drop prefab's name, so without this they would see the source
            // item.
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        /// <summary>
        /// Builds a raven by cloning the game's feathers item under Hugin's or Munin's prefab name.
        /// Returns null when Clone cannot produce an item with an ItemDrop.
        /// </summary>
        private static GameObject BuildRaven(GameObject feathers, bool munin)
        {
            GameObject go = Clone(feathers, munin ? MuninPrefab : HuginPrefab);
            if (go == null) return null;

            ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = Lang.Word(munin ? "rw_item_munin" : "rw_item_hugin", munin ? "Ворон Мунін" : "Ворон Хугін");
            s.m_description = Lang.Word(munin ? "rw_item_munin_desc" : "rw_item_hugin_desc", munin ? MuninDescription : HuginDescription);
            s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            // A raven is one per cell. KeepSingle enforces the same limit later if anything raises
            // it.
            s.m_maxStackSize = 1;
            s.m_weight = 0.5f;
            s.m_value = 0;
            s.m_teleportable = true;
            s.m_questItem = false;

            // tidy the looks: a crow should not arrive glowing or in flames, and
            // there is no recipe — it cannot be crafted, only bought and found.
            s.m_equipStatusEffect = null;

            // Icon tries the player's file first, then a render, then the bundled PNG. Any of them
            // may still be null this early, in which case the cloned icons are kept.
            Sprite icon = Icon(munin);
            if (icon != null) s.m_icons = new Sprite[] { icon };
            return go;
        }

        private static GameObject BuildReroll(GameObject stone)
        {
            GameObject go = Clone(stone, RerollPrefab);
            if (go == null) return null;

            ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = Lang.Word("rw_item_reroll", RerollName);
            s.m_description = Lang.Word("rw_item_reroll_desc", "Використай (правий клік), і ворон, що сидить у тебе на плечі, отримає нове випадкове благо й тягар. Камінь при цьому зникає.");
            s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // The stone stacks to 10, unlike the ravens. Each use removes one.
            s.m_maxStackSize = 10;
            s.m_weight = 0.5f;
            s.m_value = 0;
            s.m_teleportable = true;
            s.m_questItem = false;

            // usable like food, but it feeds nothing and gives no effect
            s.m_food = 0;
            s.m_foodStamina = 0;
            s.m_foodEitr = 0;
            s.m_consumeStatusEffect = null;

            // FateStoneLook.Dress is applied to the clone after the shared data is set.
            FateStoneLook.Dress(go);
            Sprite icon = AbilityIcons.Get("stone");
            if (icon != null) s.m_icons = new Sprite[] { icon };
            return go;
        }

        private static GameObject BuildLetter(GameObject scraps)
        {
            GameObject go = Clone(scraps, LetterPrefab);
            if (go == null) return null;

            ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = Lang.Word("rw_item_letter", "Пергамент");
            s.m_description = Lang.Word("rw_item_letter_desc", "Чистий аркуш для листа. Ворон понесе його будь-кому на сервері: книга воронів (G → «Ворони») → конверт у її кутку. Один лист — один пергамент.");
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            s.m_maxStackSize = 50;
            s.m_weight = 0.1f;
            s.m_value = 0;
            s.m_teleportable = true;
            s.m_questItem = false;

            Sprite icon = AbilityIcons.Get("letter");
            if (icon != null) s.m_icons = new Sprite[] { icon };
            return go;
        }

        // Everything is cloned from the game's own prefabs, found by the
        // lookup the caller hands in.
        private static void BuildAll(Func<string, GameObject> find)
        {
            // One lookup of the feathers serves the ravens and is also the fallback source for the
            // other two items.
            GameObject feathers = find("Feathers");
            // Each prefab is built only while its field is null. Both registration paths call
            // BuildAll, so whichever runs first builds the prefab and the other reuses it.
            if (Hugin == null) Hugin = BuildRaven(feathers, false);
            if (Munin == null) Munin = BuildRaven(feathers, true);
            // a missing stone falls back to the feathers
            if (Reroll == null) Reroll = BuildReroll(find("Thunderstone") ?? feathers);
            if (Letter == null) Letter = BuildLetter(find("LeatherScraps") ?? feathers);
            NpcKeepsake.Build(find, Clone);
        }

        // Into the client's registry AND, with it, the server's — so on a
        // dedicated server the crows are real and a trader can offer them.
        internal static void RegisterNet(ZNetScene scene)
        {
            if (!Enabled || scene == null || scene.m_prefabs == null) return;
            // The lookup by name skips null entries in the scene's prefab list.
            BuildAll(delegate(string n) { return scene.m_prefabs.Find(delegate(GameObject g) { return g != null && g.name == n; }); });
            foreach (GameObject n in new GameObject[] { Hugin, Munin, Reroll, Letter }.Concat(NpcKeepsake.All()))
                if (n != null && !scene.m_prefabs.Contains(n)) scene.m_prefabs.Add(n);
        }

        // Add to the ObjectDB's items and refresh its registry, which is what
        // the trader and the inventory look at.
        internal static void RegisterItems(ObjectDB db)
        {
            // An empty item list means the database is not filled yet, so nothing is built or
            // added. CopyOtherDB calls this again once it is filled.
            if (!Enabled || db == null || db.m_items == null || db.m_items.Count == 0) return;
            Power.NoticePov();
            BuildAll(delegate(string n) { return db.GetItemPrefab(n); });

            bool added = false;
            foreach (GameObject n in new GameObject[] { Hugin, Munin, Reroll, Letter }.Concat(NpcKeepsake.All()))
                if (n != null && !db.m_items.Contains(n))
                {
                    db.m_items.Add(n);
                    added = true;
                }
            // The registry is rebuilt only when something new was added, and only if the private
            // UpdateRegisters method was found by reflection.
            if (added && UpdateRegisters != null) UpdateRegisters.Invoke(db, null);
        }

        /// <summary>
        /// Maps a prefab to its kind: 0 means not a raven, 1 means Hugin, 2 means Munin. It keeps
        /// every prefab it is asked about for the lifetime of the game.
        /// </summary>
        private static readonly Dictionary<GameObject, int> Kinds = new Dictionary<GameObject, int>();

        // 0 — not a raven; 1 — Hugin, 2 — Munin. Cached per prefab: this is
        // asked for every inventory cell.
        internal static bool IsRaven(ItemDrop.ItemData item, out bool munin)
        {
            munin = false;
            GameObject p = item != null ? item.m_dropPrefab : null;
            // An item without a drop prefab is never treated as a raven.
            if (p == null) return false;
            int kind;
            if (!Kinds.TryGetValue(p, out kind))
            {
                string n = p.name;
                kind = n == HuginPrefab ? 1 : n == MuninPrefab ? 2 : 0;
                Kinds[p] = kind;
            }

            munin = kind == 2;
            return kind != 0;
        }
        internal static bool IsReroll(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == RerollPrefab;
        }

        // Odin's feathers are the workshop's feather things ("…item_pero…"); one used acts on a carry errand.
        internal static bool IsFeather(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("RavenWatch_item_pero", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Setting the frame to -1 can never match Time.frameCount, so the next Worn call reads the
        /// seats again. Call this after a seat changes within a frame.
        /// </summary>
        internal static void ForgetWorn() { _wornFrame = -1; }

        // The ravens on the wearer right now, cached for the current frame.
        private static int _wornFrame = -1;
        private static Player _wornBy;
        private static ItemDrop.ItemData _wornHugin, _wornMunin;

        internal static void Worn(Player p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin)
        {
            hugin = null;
            munin = null;
            if (p == null) return;
            // The cache is only reused for the same frame and the same player object. A different
            // player, or a new frame, forces a fresh read.
            if (_wornFrame == Time.frameCount && ReferenceEquals(_wornBy, p))
            {
                hugin = _wornHugin;
                munin = _wornMunin;
                return;
            }

            RavenSeat.SeatedOf(p, out hugin, out munin);

            _wornFrame = Time.frameCount;
            _wornBy = p;
            _wornHugin = hugin;
            _wornMunin = munin;
        }

        // A raven is one per cell. A stack of them that reached a body — a
        // chest, a drop, a save made while the rule was off — is split into
        // single ones, the rest land at the foot when the bag is full.
        private static bool _stackLogged;

        /// <summary>
        /// Runs the stack checks on the prefabs first, then on the given player's bag. With a null
        /// player only the prefabs are corrected.
        /// </summary>
        internal static void KeepSingle(Player p)
        {
            // The prefabs themselves are held at a stack size of 1.
            foreach (GameObject g in new GameObject[] { Hugin, Munin })
            {
                ItemDrop drop = g != null ? g.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_maxStackSize == 1) continue;
                // The stack-size change is logged once per session no matter how often it recurs.
                if (!_stackLogged && Plugin.Instance != null)
                {
                    _stackLogged = true;
                    Plugin.Instance.Log("Ravens: something set their stack size to "
                        + drop.m_itemData.m_shared.m_maxStackSize + "; held at 1.");
                }
                drop.m_itemData.m_shared.m_maxStackSize = 1;
            }

            if (p == null) return;

            Inventory inv = p.GetInventory();
            List<ItemDrop.ItemData> extra = null;
            // Splits are collected in a separate list rather than added during the loop, because
            // adding to the inventory while enumerating GetAllItems is unsafe.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                bool munin;
                if (!IsRaven(it, out munin)) continue;
                if (it.m_shared.m_maxStackSize != 1) it.m_shared.m_maxStackSize = 1;
                if (it.m_stack <= 1) continue;
                if (extra == null) extra = new List<ItemDrop.ItemData>();
                // A stack of N yields N-1 clones plus the original cut down to 1. For example, a
                // stack of 3 gives 2 extra items.
                for (int i = 1; i < it.m_stack; i++)
                {
                    ItemDrop.ItemData one = it.Clone();
                    one.m_stack = 1;
                    // Each copy starts unequipped and with empty custom data, so it carries none
                    // of the original's stored state. The original keeps its data.
                    one.m_equipped = false;
                    one.m_customData = new Dictionary<string, string>();
                    extra.Add(one);
                }
                it.m_stack = 1;
            }
            if (extra == null) return;

            foreach (ItemDrop.ItemData one in extra)
                if (!inv.AddItem(one)) ItemDrop.DropItem(one, 1, p.transform.position + p.transform.forward + Vector3.up, p.transform.rotation);

            // The logged count adds 1 for the original item. Note that it totals every split raven
            // this call, so two stacks are reported together.
            if (Plugin.Instance != null) Plugin.Instance.Log("Ravens: a stack of " + (extra.Count + 1) + " ravens split into single ones.");
            RavenMsg.Center(p, Lang.T("Ворони не терплять тісноти —\nрозсадив їх по клітинках."), 1);
        }

        // --- renders of the models: tried a few times once a player exists.
        internal static void TickIcons()
        {
            // The player's icon folder is read once, on the first tick.
            if (!_filesRead) ReadFiles();
            if (_huginModel != null && _muninModel != null) return;
            // There are at most 6 render attempts, 5 seconds apart in real time. Once both icons
            // exist the method stops.
            if (_modelTries >= 6 || Time.realtimeSinceStartup < _nextModelTry) return;

            // they want a picture to show a player: wait until one exists
            if (Player.m_localPlayer == null) return;

            // first look five seconds after the world is in
            if (_nextModelTry <= 0f)
            {
                _nextModelTry = Time.realtimeSinceStartup + 5f;
                return;
            }
            _nextModelTry = Time.realtimeSinceStartup + 5f;
            _modelTries++;

            RenderIcons();
        }

        // The command: take the icons up again — after dropping a png into
        // the folder.
        internal static string RetryIcons()
        {
            // Clearing the models and the try counter lets the command render again, even after
            // all 6 attempts were used.
            _huginModel = null;
            _muninModel = null;
            _modelTries = 0;
            string done = ReadFiles();
            string rendered = RenderIcons();
            return done + rendered;
        }

        // A player's own PNG beats a render.
        private static string RenderIcons()
        {
            string why = "";
            // A player file replaces the current model first, so that side is never rendered.
            if (_huginFile != null) _huginModel = _huginFile;
            if (_muninFile != null) _muninModel = _muninFile;

            if (_huginModel == null)
            {
                _huginModel = IconRender.Render(false);
                // IconRender.Why is read right after each Render, because the next call may
                // overwrite it.
                why += "Hugin: " + IconRender.Why;
                if (_huginModel != null) UseIcon(Hugin, _huginModel);
            }
            if (_muninModel == null)
            {
                _muninModel = IconRender.Render(true);
                why += (why.Length > 0 ? "; " : "") + "Munin: " + IconRender.Why;
                if (_muninModel != null) UseIcon(Munin, _muninModel);
            }

            if (why.Length > 0 && Plugin.Instance != null)
                Plugin.Instance.Log("Raven icons from the models: " + why);
            return why;
        }
        // the prefab's icon, a copy of it in a player's possession, and a raven
        // already on someone's shoulder
        internal static void UseIcon(GameObject prefab, Sprite icon)
        {
            ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (d != null) d.m_itemData.m_shared.m_icons = new Sprite[] { icon };
            Player p = Player.m_localPlayer;
            if (p != null && prefab != null)
            {
                // a copy in a pocket keeps the icon it was cloned with
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab.name)
                        it.m_shared.m_icons = new Sprite[] { icon };
                foreach (ItemDrop.ItemData it in RavenSeat.Shelved(p))
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab.name)
                        it.m_shared.m_icons = new Sprite[] { icon };
            }
            if (p != null) InvRedraw.Changed(p.GetInventory());
        }

        // Where a player puts their own icons: a folder inside their config
        // folder. Hugin's and Munin's tiles are told apart by the name in the
        // file, never by position.
        internal static string IconDir
        {
            get { return System.IO.Path.Combine(System.IO.Path.Combine(Paths.ConfigPath, "RavenWatch"), "icons"); }
        }

        // Read on the first tick, and again by the command: adding one
        // afterwards takes no restart.
        private static string ReadFiles()
        {
            // The flag is set before the try block, so a failing folder is not retried every tick.
            // Only the command calls this again.
            _filesRead = true;
            string s = "";
            try
            {
                string dir = IconDir;
                if (!System.IO.Directory.Exists(dir))
                {
                    // The folder and a readme are created when the folder is missing. The readme
                    // is written as UTF-8 without a byte order mark.
                    System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "ПРОЧИТАЙ.txt"),
                        Lang.T("Свої іконки воронів: поклади сюди hugin.png і/або munin.png.\n"
                        + "Квадратна PNG із прозорим фоном, найкраще 128x128 (можна 256x256).\n"
                        + "Підхоплюється при вході у світ або одразу командою в консолі: raven icons\n"
                        + "Нема файлу — мод бере свої вбудовані іконки.\n"), new System.Text.UTF8Encoding(false));
                }
                bool hf = System.IO.File.Exists(System.IO.Path.Combine(dir, "hugin.png"));
                bool mf = System.IO.File.Exists(System.IO.Path.Combine(dir, "munin.png"));
                // The sprite comes from AbilityIcons.Get. The hf and mf checks only decide whether
                // the log says "your" or "built-in".
                _huginFile = AbilityIcons.Get("hugin");
                _muninFile = AbilityIcons.Get("munin");
                if (_huginFile != null)
                {
                    _huginModel = _huginFile;
                    // Pushes the file icon onto the prefab and onto copies already owned, not only
                    // onto future clones.
                    UseIcon(Hugin, _huginFile);
                    s += "Hugin: " + (hf ? "your" : "built-in") + " hugin.png; ";
                }
                if (_muninFile != null)
                {
                    _muninModel = _muninFile;
                    UseIcon(Munin, _muninFile);
                    s += "Munin: " + (mf ? "your" : "built-in") + " munin.png; ";
                }
            }
            catch (Exception ex) { s += "icons folder: " + ex.Message + "; "; }

            if (s.Length > 0 && Plugin.Instance != null) Plugin.Instance.Log("Raven icons: " + s);
            return s;
        }

        // The player's file, then a render, then the bundled PNG (tinted red
        // for Munin), loaded on demand and kept.
        internal static Sprite Icon(bool munin)
        {
            Sprite mine = munin ? _muninFile : _huginFile;
            if (mine != null) return mine;
            Sprite rendered = munin ? _muninModel : _huginModel;
            if (rendered != null) return rendered;
            // The bundled sprite is built once per raven and kept in a field, so later calls
            // return it without loading again.
            if (munin ? _muninIcon != null : _huginIcon != null) return munin ? _muninIcon : _huginIcon;

            try
            {
                using (System.IO.Stream st = typeof(RavenItem).Assembly.GetManifestResourceStream("RavenWatch.icon.png"))
                {
                    if (st == null || LoadImage == null) return null;
                    byte[] bytes = new byte[st.Length];
                    // A single Read is trusted to fill the whole buffer, which is sized to the
                    // stream's length.
                    st.Read(bytes, 0, bytes.Length);
                    // The 2x2 size is only a starting size. LoadImage resizes the texture to the
                    // image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    if (!(bool)LoadImage.Invoke(null, new object[] { tex, bytes })) return null;

                    if (munin)
                    {
                        // Thought becomes memory: the same daub, gone crimson.
                        Color32[] px = tex.GetPixels32();
                        // The tint averages the three channels and pushes the average toward red,
                        // keeping alpha. For example, an average of 120 gives (210, 40, 40), and
                        // an average of 200 caps red at 255.
                        for (int i = 0; i < px.Length; i++)
                        {
                            int v = (px[i].r + px[i].g + px[i].b) / 3;
                            px[i] = new Color32((byte)Mathf.Min(255, v + 90), (byte)(v / 3), (byte)(v / 3), px[i].a);
                        }
                        tex.SetPixels32(px);
                        tex.Apply();
                    }

                    Sprite s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                    s.name = munin ? "RavenWatch_MuninIcon" : "RavenWatch_HuginIcon";
                    s.hideFlags = HideFlags.HideAndDontSave;

                    if (munin) _muninIcon = s; else _huginIcon = s;
                    return s;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven icon could not load: " + ex.Message);
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RavenItemNetPatch
    {
        // Harmony matches the parameter by the name __instance.
        static void Prefix(ZNetScene __instance)
        {
            RavenItem.RegisterNet(__instance);
        }
    }
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class RavenItemDbPatch
    {
        static void Postfix(ObjectDB __instance)
        {
            RavenItem.RegisterItems(__instance);
        }
    }
    // The ObjectDB can be refilled from another one after our Awake already
    // ran; register again then.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class RavenItemMenuDbPatch
    {
        static void Postfix(ObjectDB __instance)
        {
            RavenItem.RegisterItems(__instance);
        }
    }

    // Older copy; 003_WeldaVex/src/RavenTraderPatch.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class RavenTraderPatch
    {
        private static readonly Dictionary<string, Trader.TradeItem> Made = new Dictionary<string, Trader.TradeItem>();
        /// <summary>
        /// Only traders whose object name or display name contains "Haldor", in any case, get the
        /// raven goods.
        /// </summary>
        static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
        {
            if (!RavenItem.Enabled || __result == null) return;
            bool haldor = __instance.gameObject.name.IndexOf("Haldor", StringComparison.OrdinalIgnoreCase) >= 0
                || (__instance.m_name != null && __instance.m_name.IndexOf("haldor", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!haldor) return;
            Offer(__result, RavenItem.Hugin, RavenItem.HuginPrice);
            Offer(__result, RavenItem.Munin, RavenItem.MuninPrice);
            Offer(__result, RavenItem.Reroll, RavenItem.RerollPrice);
            Offer(__result, RavenItem.Letter, RavenItem.LetterPrice);
        }

        private static void Offer(List<Trader.TradeItem> list, GameObject prefab, int price)
        {
            // A price of 0 or less takes that item off the trader.
            if (prefab == null || price <= 0) return;
            // If the list already holds an item with the same prefab name, it is not added again.
            for (int i = 0; i < list.Count; i++)
                if (list[i].m_prefab != null && list[i].m_prefab.name == prefab.name) return;

            // cache per prefab so the TradeItem isn't recreated every UI open
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            Trader.TradeItem item;
            // The cached entry is reused only if it still points at the current prefab's ItemDrop.
            // A rebuilt prefab gets a fresh entry, and the price is refreshed from the current
            // setting each time.
            if (Made.TryGetValue(prefab.name, out item) && item.m_prefab == drop)
            {
                item.m_price = price;
                list.Add(item);
                return;
            }

            item = new Trader.TradeItem();
            Made[prefab.name] = item;
            item.m_prefab = drop;
            item.m_stack = 1;
            item.m_price = price;
            // Empty keys and name set explicitly instead of left null, so no gating key or
            // override applies.
            item.m_requiredGlobalKey = "";
            item.m_buyKey = "";
            item.m_incrementKey = "";
            item.m_name = "";
            item.m_tooltip = "";
            item.m_buyPlayerEffects = new EffectList();
            list.Add(item);
        }
    }
#endif

    // Adds to a raven's card: its rank, owner and nickname, whether it still
    // sleeps, then its perks and passives.
    // Older copy; 003_WeldaVex/src/RavenTooltipPatch.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class RavenTooltipPatch
    {
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            bool munin;
            if (!RavenItem.IsRaven(item, out munin)) return;

            // The rank and nickname lines appear only once the raven's perks have been rolled.
            string card = Perks.Rolled(item) ? "\n\n" + Trust.RankLine(munin, item) : "";
            string owner = Trust.OwnerName(item);
            if (!string.IsNullOrEmpty(owner)) card += Lang.F("\nВірний: {0}", owner);
            Nicks.Nick r = Perks.Rolled(item) ? Nicks.Current(item) : null;
            if (r != null) card += Lang.F("\nПрізвисько: <color={0}>{1}</color>", Nicks.Hex(r.K), r.Name);
            __result += card + Sleeping(item) + "\n\n" + Perks.Describe(item) + Perks.Passives(munin, RavenSeat.IsSeated(item));
        }

        private static string Sleeping(ItemDrop.ItemData item)
        {
            // the one the ritual is asking about at the moment
            Trust.Step n = Trust.Steps().Count > 0 ? Trust.Steps()[0] : null;
            string want = n != null ? Lang.F(" ({0} ×{1} біля Жертовних каменів)", n.Name, n.Count) : "";
            if (!Perks.Rolled(item)) return Lang.F("\n\n<color=#9a9a9a>Після покупки ворон спить, поки не розбудиш його ритуалом{0}.</color>", want);
            if (Trust.Active(item)) return "";
            return Lang.F("\n\n<color=#FF5A5A><b>Ворон спить</b></color> — розбуди його ритуалом{0}, тоді запрацюють дари, благо й тягар.", want);
        }
    }
#endif

    // The reroll stone: using it redraws the blessing and the curse of the
    // raven sitting on the wearer's shoulder.
    // Older copy; 003_WeldaVex/src/FateStone.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class RavenRerollPatch
    {
        static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // Any other item goes through the game's normal ConsumeItem.
            if (!RavenItem.IsReroll(item)) return true;
            // The result defaults to false, so every early return reports that nothing was
            // consumed and the stone stays.
            __result = false;

            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(__instance, out hugin, out munin);
            if (hugin == null && munin == null)
            {
                RavenMsg.Center(__instance, Lang.T("Посади на плече ворона,\nякому хочеш змінити долю."), 1);
                return false;
            }
            // With both ravens seated the target is ambiguous, so nothing is rerolled.
            if (hugin != null && munin != null)
            {
                RavenMsg.Center(__instance, Lang.T("На тобі обидва ворони.\nЗніми одного — кому міняти долю?"), 1);
                return false;
            }

            ItemDrop.ItemData t = hugin ?? munin;
            if (Trust.Stranger(t, __instance))
            {
                RavenMsg.Center(__instance, Lang.F("{0} не твій: долю йому міняє лише {1}.", RavenItem.Name(munin != null), Trust.OwnerName(t)), 1);
                return false;
            }

            // The order is roll, then save the backup of the new fate, and only then remove the
            // stone. Any refusal above keeps the stone.
            Perks.Roll(t, munin != null);
            Backup.Save(__instance, t);
            inventory.RemoveOneItem(item);
            RavenMsg.Center(__instance, RavenItem.Name(munin != null) + ": " + Perks.Short(t), 1);
            __result = true;
            // Returning false skips the game's own consume for the stone in every case.
            return false;
        }
    }
#endif

    // Redraws a container's cells on this client through the game's
    // Inventory.Changed, found by reflection.
    // Older copy; 003_WeldaVex/src/FateStone.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal static class InvRedraw
    {
        private static MethodInfo _m;
        private static object[] _args;
        private static bool _looked;

        internal static void Changed(Inventory inv)
        {
            if (inv == null) return;
            // The reflection lookup runs only once. If it failed, every later call is a no-op.
            if (!_looked)
            {
                _looked = true;
                // Inventory.Changed has had several shapes. Call the one with
                // the most bool parameters, all of them false.
                foreach (MethodInfo c in typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (c.Name != "Changed") continue;
                    ParameterInfo[] ps = c.GetParameters();
                    bool all = true;
                    foreach (ParameterInfo q in ps) if (q.ParameterType != typeof(bool)) all = false;
                    if (!all) continue;
                    // Among the overloads whose parameters are all bool, this picks the longest
                    // one. A parameterless overload qualifies too.
                    if (_m == null || ps.Length > _m.GetParameters().Length) _m = c;
                }
                if (_m != null)
                {
                    _args = new object[_m.GetParameters().Length];
                    for (int i = 0; i < _args.Length; i++) _args[i] = false;
                }
                else if (Plugin.Instance != null) Plugin.Instance.Log("Inventory redraw: the game's Inventory.Changed not found");
            }
            if (_m == null) return;
            // The same argument array is reused for every call.
            try { _m.Invoke(inv, _args); }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Inventory redraw failed: " + ex.Message);
            }
        }
    }
#endif
}
