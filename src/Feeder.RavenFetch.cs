/*
 * Lets each of a player's two ravens fly to a dropped item, take one unit of it and bring it back,
 * and draws what each raven carries for every nearby client. Go stores the target's network id
 * locally and its position in the player's networked record. Grab runs once ownership of the drop
 * has arrived: it moves one unit into a local Held slot and publishes the prefab name under a
 * Carry key. Tick later hands the unit over, when the raven sits on the shoulder again or too much
 * time has passed. Visuals reads nearby players' Carry keys and builds or removes mesh copies on
 * each raven's jaw, while the Harmony patches forward inventory-screen events to FeederUi and stop
 * items from being placed into the finds inventory.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class FeederUiShowPatch
    {
        /// <summary>
        /// Runs after Show; __0 is the container argument Show received, and any exception from
        /// FeederUi.Opened is swallowed, so a failure there does not disturb the screen that has
        /// just opened.
        /// </summary>
        private static void Postfix(InventoryGui __instance, Container __0)
        {
            try { FeederUi.Opened(__instance, __0); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class FeederUiTickPatch
    {
        /// <summary>
        /// Runs after every Update of the inventory screen; unlike the Show patch, exceptions from
        /// FeederUi.Tick are not caught here.
        /// </summary>
        private static void Postfix(InventoryGui __instance) => FeederUi.Tick(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class FeederUiHidePatch
    {
        /// <summary>
        /// Runs after Hide, so the feeder UI closes together with the inventory screen.
        /// </summary>
        private static void Postfix() => FeederUi.Close();
    }

    /// <summary>Переміщення зі знахідок — одразу до себе в сумку.</summary>
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class FeederFindsMovePatch
    {
        /// <summary>
        /// Reflection handle to the private drag-object field; if the field is not found it stays
        /// null, and the drag check below is simply skipped.
        /// </summary>
        private static readonly FieldInfo DragGoF = AccessTools.Field(typeof(InventoryGui), "m_dragGo");

        /// <summary>
        /// Returning true lets the original OnSelectedItem run; returning false replaces it. Only a
        /// Move-modifier click on an item inside the finds grid is taken over.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (mod != InventoryGrid.Modifier.Move || item == null || grid == null || !FeederView.IsFinds(grid.GetInventory()))
                return true;
            if (DragGoF != null && DragGoF.GetValue(__instance) as GameObject != null)
                return true;                     // щось уже тягнуть — не втручаємось
            Player p = Player.m_localPlayer;
            // The original is skipped even when there is no usable player, so the click does
            // nothing rather than falling back to the default move.
            if (p == null || p.IsTeleporting()) return false;
            // Moves the clicked item from the finds inventory straight into the local player's own
            // inventory.
            p.GetInventory().MoveItemToThis(grid.GetInventory(), item);
            return false;
        }
    }

    /// <summary>У знахідки нічого не кладуть, а зі знахідок — лиш на вільне чи до такої самої купки.</summary>
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class FeederFindsDropPatch
    {
        /// <summary>
        /// A false return stops the original DropItem, with __result already set by Refuse; moves
        /// inside a single inventory are left alone.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            Inventory to = __instance.GetInventory();
            if (to == null || fromInventory == null || fromInventory == to) return true;
            // Anything dropped onto the finds grid is refused, whatever the item.
            if (FeederView.IsFinds(to))
                return Refuse(ref __result, Lang.T("Сюди ворони кладуть свої знахідки — класти сюди не можна."));
            if (item == null || !FeederView.IsFinds(fromInventory)) return true;
            ItemDrop.ItemData other = to.GetItemAt(pos.x, pos.y);
            // A swap means the whole stack is dropped onto an occupied cell whose item cannot
            // merge with it: a different name, a different quality where quality matters, or an
            // unstackable item. For example, dropping 3 of 3 arrows onto 5 identical arrows merges
            // and goes through, while dropping them onto a sword is refused. A partial drag
            // (amount below m_stack) never counts as a swap.
            bool swap = other != null && other != item && item.m_stack == amount
                && (other.m_shared.m_name != item.m_shared.m_name
                    || (item.m_shared.m_maxQuality > 1 && other.m_quality != item.m_quality)
                    || other.m_shared.m_maxStackSize == 1);
            if (!swap) return true;
            return Refuse(ref __result, Lang.T("Поклади знахідку на вільну клітинку — на полицю нічого не кладуть."));
        }

        /// <summary>
        /// Sets the original's result to false and shows the reason in the center of the screen;
        /// the false return lets callers return it directly to skip the original.
        /// </summary>
        private static bool Refuse(ref bool result, string why)
        {
            result = false;
            Player p = Player.m_localPlayer;
            if (p != null)
                p.Message(MessageHud.MessageType.Center, why, 0, null, false);
            return false;
        }
    }

    /// <summary>Ворон іде по річ і приносить її — кожен зі своїм ZDO-ключем:
    /// Munin — …M, Hugin — …H.</summary>
    internal static class RavenFetch
    {
        /// <summary>
        /// WhyNot refuses any item whose shared weight is above this; an item of exactly this
        /// weight passes.
        /// </summary>
        internal static float MaxWeight = 2f;               // важче — не беруть
        internal static float Range = 40f;
        /// <summary>
        /// Written by Go and read by Target; the H and M keys keep the two ravens' targets apart in
        /// the same player record.
        /// </summary>
        internal const string AtH = "RavenWatch_FetchH";    // куди послано: де знайдено
        internal const string AtM = "RavenWatch_FetchM";
        /// <summary>
        /// Hold the carried prefab name, or an empty string when nothing is carried; Visuals reads
        /// them on every client.
        /// </summary>
        internal const string CarryH = "RavenWatch_CarryH";
        internal const string CarryM = "RavenWatch_CarryM";
        /// <summary>Довше за це не тримає — віддає.</summary>
        internal static float Bring = 25f;
        internal static float Rising = 8f;            // без моделі на плечі — стільки чекає зльоту

        // Річ тримається локально в того клієнта, що її підібрав; іншим видно лише
        // назву префаба в Carry-ключі.
        private static readonly ZDOID[] Want = new[] { ZDOID.None, ZDOID.None };
        /// <summary>
        /// Slot 0 belongs to one raven and slot 1 to the other; a non-null entry marks that raven
        /// as busy, and Go refuses a new trip while it is set.
        /// </summary>
        private static readonly ItemDrop.ItemData[] Held = new ItemDrop.ItemData[2];
        /// <summary>
        /// Time of pickup, the start point for both Rising and Bring.
        /// </summary>
        private static readonly float[] HeldAt = new float[2];
        /// <summary>
        /// Distance passed to Go, which Seconds turns into a waiting time.
        /// </summary>
        private static readonly float[] Dist = new float[2];
        /// <summary>
        /// Shared by both slots; it starts far in the past, so the first ownership request in Grab
        /// is never throttled.
        /// </summary>
        private static float _askedAt = -9f;

        /// <summary>
        /// Runs the text through Grammar.Fix for this player and shows it with the icon of the
        /// raven that spoke.
        /// </summary>
        private static void Say(Player p, bool munin, string text)
        {
            if (p != null)
                p.Message(MessageHud.MessageType.TopLeft, Grammar.Fix(text, p),
                    0, RavenItem.Icon(munin), false);
        }

        /// <summary>
        /// Falls back to a generic word when any part of the item data is missing, and localizes
        /// the raw name only once Localization exists.
        /// </summary>
        internal static string NameOf(ItemDrop d)
        {
            if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null)
                return Lang.T("річ");
            string raw = d.m_itemData.m_shared.m_name ?? "";
            return Localization.instance != null ? Lang.Game(raw) : raw;
        }

        /// <summary>Чому не можна принести — або null, якщо можна.</summary>
        internal static string WhyNot(ItemDrop d)
        {
            // Checks run in a fixed order (gone, cannot be lifted, is a raven, too heavy), and the
            // first failing one supplies the reason.
            ZNetView v = d != null ? d.GetComponent<ZNetView>() : null;
            if (d == null || v == null || !v.IsValid())
                return Lang.T("Цього вже нема.");
            // Item data is loaded before it is inspected, because every later check reads
            // m_itemData.
            d.Load();
            if (d.m_itemData == null || d.m_itemData.m_shared == null || d.IsPiece())
                return Lang.T("Це не підняти.");
            bool munin;
            if (RavenItem.IsRaven(d.m_itemData, out munin))
                return Lang.T("Ворона ворон не носить.");
            float need = d.m_itemData.m_shared.m_weight;
            if (need > MaxWeight)
                return Lang.F("Заважке для ворона: {0} кг (до {1}).", Satiety.Num(Mathf.Round(need * 10f) / 10f), Satiety.Num(MaxWeight));
            return null;
        }

        internal static bool Carrying(bool munin) => Held[munin ? 1 : 0] != null;

        /// <summary>Посилає ворона по річ: null — послано (чи мовчки не вийшло), інакше — чому ні.</summary>
        internal static string Go(Player p, bool munin, ItemDrop d, float dist)
        {
            // A null result covers both a sent raven and a silent failure, such as the player
            // record being unavailable.
            string why = WhyNot(d);
            if (why != null) return why;
            int n = munin ? 1 : 0;
            if (Held[n] != null)
                return Lang.F("{0} ще несе попереднє.", Plugin.RavenName(munin));
            var z = NetFlag.Zdo(p, true);
            if (z == null) return null;
            // Want is set before Orders.Give and rolled back if Give refuses, so Grab only acts on
            // trips that were actually ordered.
            Want[n] = d.GetComponent<ZNetView>().GetZDO().m_uid;
            Dist[n] = dist;
            // The find's position goes into the player's networked record, where Target reads it
            // to steer the raven.
            z.Set(munin ? AtM : AtH, d.transform.position);
            if (!Orders.Give(p, munin, 15))
            {
                Want[n] = ZDOID.None;
                return null;
            }
            // Ownership is requested as soon as the raven is sent, because Grab cannot remove
            // anything until this client owns the drop.
            d.RequestOwn();
            return null;
        }

        /// <summary>Ловить річ — лише клієнт гравця, чий це ворон.</summary>
        internal static bool Grab(Player p, bool munin)
        {
            // Returns true when the trip is settled (the item is taken or is gone) and false while
            // it should be retried; only the local player's client acts.
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return false;
            int n = munin ? 1 : 0;
            if (Want[n] == ZDOID.None) return false;
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(Want[n]) : null;
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            ZNetView v = d != null ? d.GetComponent<ZNetView>() : null;
            // The drop vanished or its network view is no longer valid, so the trip ends as done
            // and the player is told the item was already picked up.
            if (d == null || v == null || !v.IsValid())
            {
                Want[n] = ZDOID.None;            // хтось підібрав першим
                Orders.Fetched(p, munin);
                Say(p, munin, Lang.F("{0}: не знайшов — хтось уже підібрав.", Plugin.RavenName(munin)));
                return true;
            }
            if (!v.IsOwner())
            {
                // Ownership is re-requested at most every half second, and that timer is shared by
                // both ravens.
                if (Time.time - _askedAt > 0.5f) { _askedAt = Time.time; d.RequestOwn(); }
                return false;
            }
            d.Load();
            // Only one unit is taken: from a stack of 20, RemoveOne leaves 19 on the ground and
            // the raven holds a clone with stack 1.
            ItemDrop.ItemData one = d.m_itemData.Clone();
            one.m_stack = 1;                   // з купки — по одній
            // The drop prefab name is used so that ObjectDB.GetItemPrefab can find it again in
            // Visuals and Hold; the scene object's name would not match.
            string prefab = one.m_dropPrefab != null ? one.m_dropPrefab.name : Utils.GetPrefabName(d.gameObject);   // ПРЕФАБ, не ім'я об'єкта
            // If removal fails, nothing is held and Want stays set, so a later call tries again.
            if (!d.RemoveOne()) return false;
            Held[n] = one;
            HeldAt[n] = Time.time;
            Want[n] = ZDOID.None;
            // Remembers the network instance, so Tick and BeforeSave can tell the item was picked
            // up in another world session.
            _heldIn = ZNet.instance;
            var z = NetFlag.Zdo(p, true);
            if (z != null) z.Set(munin ? CarryM : CarryH, prefab);
            Orders.Fetched(p, munin);
            return true;
        }

        /// <summary>Дає ворону в дзьоб готову річ за префабом.</summary>
        internal static bool Hold(Player p, bool munin, string prefab, int count)
        {
            // Puts a ready item in a raven's beak by prefab name, with no drop involved; it fails
            // if that raven already holds something or the prefab is unknown.
            int n = munin ? 1 : 0;
            if (p == null || Held[n] != null || ObjectDB.instance == null) return false;
            GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop d = item != null ? item.GetComponent<ItemDrop>() : null;
            if (d == null) return false;
            ItemDrop.ItemData one = d.m_itemData.Clone();
            // The count is clamped to 1..max stack, treating a max stack of 0 as 1: a count of 0
            // gives 1, and 500 with a max stack of 100 gives 100.
            one.m_stack = Mathf.Clamp(count, 1, Mathf.Max(1, one.m_shared.m_maxStackSize));
            one.m_dropPrefab = item;
            Held[n] = one;
            HeldAt[n] = Time.time;
            _heldIn = ZNet.instance;
            var z = NetFlag.Zdo(p, true);
            if (z != null) z.Set(munin ? CarryM : CarryH, prefab);
            return true;
        }

        /// <summary>
        /// Clears only the pending target; anything already held stays held.
        /// </summary>
        internal static void Missed(bool munin) => Want[munin ? 1 : 0] = ZDOID.None;

        /// <summary>Тримає, доки ворон на плечі не сяде; довго — віддає.</summary>
        internal static void Tick(Player p)
        {
            for (int n = 0; n < 2; n++)
                if (Held[n] != null)
                {
                    bool munin = n == 1;
                    if (ZNet.instance != _heldIn) Held[n] = null;   // інший світ — річ не переносимо
                    else if (p != null)
                    {
                        GameObject sgo = Shoulder.ModelOf(p, munin);
                        var sp = sgo != null ? sgo.GetComponent<ShoulderPin>() : null;
                        bool lifted = sp != null && sp.enabled && !sp.InAir && !sp.Landing;    // уже сидить на плечі
                        // With a shoulder model, the item is held until the raven sits down;
                        // without one, it is held for Rising seconds. For example, an item picked
                        // up at t=100 with no model is handed over at 108. Bring caps both cases,
                        // and a dead player gets the item at once.
                        bool hold = sgo != null ? !lifted : (Time.time - HeldAt[n] < Rising);
                        if (hold && !p.IsDead() && Time.time - HeldAt[n] < Bring) continue;
                        Give(p, munin, Held[n]);
                        Held[n] = null;
                        var z = NetFlag.Zdo(p, true);
                        // Clearing the key makes every client remove its copy of the item from
                        // this raven's beak.
                        if (z != null) z.Set(munin ? CarryM : CarryH, "");
                    }
                }
        }

        /// <summary>Перед збереженням — усе, що тримають, віддати, щоб не пропало.</summary>
        internal static void BeforeSave(Player p)
        {
            // Only the local player in the same world session hands items over, so nothing held in
            // an earlier session is added to the wrong save.
            if (p == null || p != Player.m_localPlayer || ZNet.instance != _heldIn) return;
            for (int n = 0; n < 2; n++)
                if (Held[n] != null)
                {
                    Give(p, n == 1, Held[n]);
                    Held[n] = null;
                    var z = NetFlag.Zdo(p, true);
                    if (z != null) z.Set(n == 1 ? CarryM : CarryH, "");
                }
        }

        /// <summary>Куди летіти: де знайдено, інакше — до гравця.</summary>
        internal static UnityEngine.Vector3 Target(Player p, bool munin)
        {
            // Returns the stored find position, or the player's own position when no key is set;
            // with no player it returns the zero vector.
            ZDO z = p != null ? NetFlag.Zdo(p, false) : null;
            var nil = p != null ? p.transform.position : Vector3.zero;
            return z == null ? nil : z.GetVec3(munin ? AtM : AtH, nil);
        }

        // Скільки чекати: залежить від відстані до знахідки.
        internal static float Seconds(Player p, bool munin) => 10f + Dist[munin ? 1 : 0] / 5f;

        /// <summary>
        /// Set by Grab and Hold, and compared in Tick and BeforeSave.
        /// </summary>
        private static ZNet _heldIn;      // світ, у якому тримається

        /// <summary>Віддає річ у сумку, а як нема місця чи гравець мертвий — кидає під ноги.</summary>
        private static void Give(Player p, bool munin, ItemDrop.ItemData one)
        {
            // Builds a label of the localized name, adding ×count when the stack is above 1.
            string what = (Localization.instance != null ? Lang.Game(one.m_shared.m_name) : one.m_shared.m_name)
                + (one.m_stack > 1 ? " ×" + one.m_stack : "");
            // AddItem returns false when there is no room; a dead player skips the inventory
            // entirely.
            if (!p.IsDead() && p.GetInventory().AddItem(one))
                Say(p, munin, Lang.F("{0} приніс: {1}.", Plugin.RavenName(munin), what));
            else
            {
                // Drops the item 0.7 units in front of the player and half a unit up.
                Vector3 at = p.transform.position + p.transform.forward * 0.7f + UnityEngine.Vector3.up * 0.5f;
                ItemDrop.DropItem(one, one.m_stack, at, Quaternion.identity);
                // The message is shown only to a living player.
                if (!p.IsDead())
                    Say(p, munin, Lang.F("{0} приніс: {1} — у сумці нема місця, кинув під ноги.", Plugin.RavenName(munin), what));
            }
        }

        // ---- видимість --------------------------------------------------------
        // Кожен клієнт малює річ у дзьобі сам — за Carry-ключем гравця.

        private static readonly Dictionary<ZDOID, Transform>[] Shown =
            { new Dictionary<ZDOID, Transform>(), new Dictionary<ZDOID, Transform>() };

        /// <summary>Дзьоби всіх гравців поблизу — і свої, і чужі.</summary>
        internal static void Visuals()
        {
            // Nothing is drawn on a dedicated server or before a local player exists.
            var my = Player.m_localPlayer;
            if (my == null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return;
            foreach (var p in Player.GetAllPlayers())
            {
                // Only players within 80 units are handled, compared as squared distances to avoid
                // a square root.
                if (p == null || (p.transform.position - my.transform.position).sqrMagnitude > 80f * 80f) continue;
                ZDO z = NetFlag.Zdo(p, false);
                ZDOID id = p.GetZDOID();
                for (int n = 0; n < 2; n++)
                {
                    bool munin = n == 1;
                    string now = z != null ? z.GetString(munin ? CarryM : CarryH, "") : "";
                    // Nothing is shown and nothing should be shown.
                    if (!Shown[n].TryGetValue(id, out Transform old) && now.Length == 0) continue;
                    // The object name is Tag plus the prefab, so an unchanged name means the right
                    // item is already shown.
                    if (old != null && old.name == Tag + now) continue;
                    // A destroyed Transform compares equal to null in Unity, so stale entries fall
                    // through to Remove without a second Destroy.
                    if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                    Shown[n].Remove(id);
                    if (now.Length == 0) continue;
                    var model = Shoulder.ModelOf(p, munin);
                    Transform jaw = model != null ? Bone(model, "Jaw") : null;
                    Transform beak = jaw != null ? Beak(model, jaw, now) : null;
                    // Only successful builds are stored; a failed one leaves no entry, so the next
                    // call tries again.
                    if (beak != null) Shown[n][id] = beak;
                }
            }
        }

        /// <summary>
        /// Marks objects that Beak builds.
        /// </summary>
        internal class Carried : MonoBehaviour { }   // позначка показаної речі
        /// <summary>
        /// Prefix of a shown copy's name, used by Visuals to compare against the current Carry key.
        /// </summary>
        private const string Tag = "RavenWatch_Carry:";   // префікс імені показаної речі

        /// <summary>
        /// Looks for the named bone under the model through RavenBones.Find.
        /// </summary>
        private static Transform Bone(GameObject r, string name) => r != null ? RavenBones.Find(r.transform, name, false) : null;

        /// <summary>
        /// Builds a component-free copy of the item's meshes under jaw, scales it to a fraction of
        /// the raven's size and moves it to the beak tip; it returns null if nothing visible came
        /// out.
        /// </summary>
        private static Transform Beak(GameObject model, Transform jaw, string prefab)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null) return null;
            // у дзьобі — копії мешів речі, без її компонентів
            GameObject g = new GameObject(Tag + prefab);
            g.AddComponent<Carried>();
            g.layer = model.layer;
            g.transform.SetParent(jaw, false);
            // меші з RavenWatch_Look, якщо є; інакше — LOD0, інакше — усі
            Renderer[] rs;
            // Mesh sources in order of preference: a RavenWatch_Look child, then the first LOD
            // level, then every renderer of the prefab.
            Transform look = item.transform.Find("RavenWatch_Look");
            LODGroup lg = look == null ? item.GetComponentInChildren<LODGroup>(true) : null;
            LOD[] lods = lg != null ? lg.GetLODs() : null;
            rs = look != null ? look.GetComponentsInChildren<Renderer>(true)
                : (lods != null && lods.Length > 0 ? lods[0].renderers : item.GetComponentsInChildren<Renderer>(true));
            Transform src = item.transform;
            foreach (var sr in rs)
            {
                // Only a MeshRenderer with a MeshFilter, or a SkinnedMeshRenderer, supplies a
                // mesh; every other renderer is skipped.
                MeshFilter mf = sr is MeshRenderer ? sr.GetComponent<MeshFilter>() : null;
                SkinnedMeshRenderer skr = sr as SkinnedMeshRenderer;
                Mesh mesh = mf != null ? mf.sharedMesh : (skr != null ? skr.sharedMesh : null);
                if (mesh == null) continue;
                var c = new GameObject("m");
                c.layer = model.layer;
                c.transform.SetParent(g.transform, false);
                // Position, rotation and scale are taken relative to the prefab root, so the copy
                // keeps the item's own layout inside g.
                c.transform.localPosition = src.InverseTransformPoint(sr.transform.position);      // у координати префаба
                c.transform.localRotation = Quaternion.Inverse(src.rotation) * sr.transform.rotation;
                c.transform.localScale = Div(sr.transform.lossyScale, src.lossyScale);
                c.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = c.AddComponent<MeshRenderer>();
                mr.sharedMaterials = sr.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;    // без тіні
            }
            // The model is measured while skipping g, because g already hangs under the jaw and
            // would otherwise inflate the raven's size.
            if (!Measure(g, out Bounds me) || !Measure(model, out Bounds mo, g.transform))
            { UnityEngine.Object.Destroy(g); return null; }
            // розмір — частка від розміру ворона
            float size = Mathf.Max(me.size.x, Mathf.Max(me.size.y, me.size.z));
            // The item's largest side becomes 22% of the raven's: for a raven 1.0 across, the
            // target is 0.22, so an item 0.5 across is scaled by 0.44.
            float want = Mathf.Max(mo.size.x, Mathf.Max(mo.size.y, mo.size.z)) * 0.22f;
            if (size > 0.0001f) g.transform.localScale *= want / size;
            Transform tip = Bone(model, "Jaw1_end");
            Vector3 at = tip != null ? tip.position : jaw.position;
            // Measured again because scaling changed the bounds.
            Measure(g, out me);     // біля кінчика дзьоба
            // Puts the item's center at the beak tip, lowered by 30% of its half-height.
            g.transform.position += at - me.center + Vector3.down * me.extents.y * 0.3f;
            return g.transform;
        }

        /// <summary>Річ у дзьобі або в кігтях моделі.</summary>
        internal static Transform Hold(GameObject model, string prefab, bool claws)
        {
            // Without claws this matches the beak placement used by Visuals; with claws the item
            // hangs under the model root and is gripped by the toe bones.
            if (model == null || string.IsNullOrEmpty(prefab)) return null;
            if (!claws)
            {
                Transform jaw = Bone(model, "Jaw");
                return jaw != null ? Beak(model, jaw, prefab) : null;
            }
            // Parenting to the model root instead of the jaw keeps the item still while the beak
            // animates.
            Transform g = Beak(model, model.transform, prefab);
            if (g == null) return null;
            // Claw items are drawn 1.3 times their beak size.
            g.localScale *= 1.3f;
            var toes = new List<Transform>();
            // Bone names are compared in lower case, so capitalization in the model does not
            // matter.
            foreach (Transform t in RavenBones.Of(model.transform, false))
            {
                string bone = t.name.ToLowerInvariant();
                if (bone == "index1.l" || bone == "index1.r" || bone == "mid1.l" || bone == "mid1.r"
                    || bone == "backtalon1.l" || bone == "backtalon1.r")
                    toes.Add(t);
            }
            // If the copy cannot be measured, it is returned scaled but not positioned.
            if (!Measure(g.gameObject, out Bounds me)) return g;
            if (toes.Count > 0)
            {
                var grip = g.gameObject.AddComponent<ClawGrip>();
                grip.Bird = model.transform;
                grip.Toes = toes.ToArray();
                // A point 20% of the half-height below the item's top, stored in g's local space
                // so it follows g's rotation.
                grip.TopLocal = g.InverseTransformPoint(new Vector3(me.center.x, me.max.y - me.extents.y * 0.2f, me.center.z));
                grip.Follow();
            }
            else if (Measure(model, out Bounds mo, g))
                g.position += new Vector3(mo.center.x, mo.min.y + mo.extents.y * 0.25f, mo.center.z) - me.center - Vector3.up * me.extents.y;   // пальців нема — під тілом
            return g;
        }

        /// <summary>Ділення Vector3 по осях, без ділення на 0.</summary>
        private static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(
            a.x / Mathf.Max(0.0001f, b.x), a.y / Mathf.Max(0.0001f, b.y), a.z / Mathf.Max(0.0001f, b.z));

        /// <summary>Світові Bounds усіх видимих рендерерів, крім частинок і того, що під skip.</summary>
        private static bool Measure(GameObject r, out Bounds b, Transform skip = null)
        {
            // Reports false when no visible renderer was found.
            b = new Bounds();
            // The bounds start from the first renderer, because encapsulating into a default
            // Bounds would always stretch them to include the world origin.
            bool first = false;
            // Inactive renderers are left out because the call passes false.
            foreach (var rend in r.GetComponentsInChildren<Renderer>(false))
            {
                if (rend is ParticleSystemRenderer) continue;
                if (skip != null && rend.transform.IsChildOf(skip)) continue;
                if (!first) { b = rend.bounds; first = true; }
                else b.Encapsulate(rend.bounds);
            }
            return first;
        }
    }

    /// <summary>Тримає річ між пальцями лап і повертає її за напрямом ворона.</summary>
    internal sealed class ClawGrip : MonoBehaviour
    {
        /// <summary>
        /// Set by RavenFetch.Hold before the first Follow.
        /// </summary>
        internal Transform Bird;
        internal Transform[] Toes;
        internal Vector3 TopLocal;

        /// <summary>Ставить верх речі в точку між пальцями.</summary>
        internal void Follow()
        {
            // Does nothing until the bird and toes are set.
            if (Bird == null || Toes == null) return;
            Vector3 c = Vector3.zero;
            int n = 0;
            foreach (var t in Toes) if (t != null) { c += t.position; n++; }
            if (n == 0) return;
            // Averages only the toe bones that still exist; if none remain, the item stays where
            // it is.
            c /= n;
            Vector3 fwd = Bird.forward;
            fwd.y = 0f;          // лише по горизонталі
            // Only yaw is copied, so the item stays upright when the bird pitches; a near-vertical
            // forward vector leaves the rotation unchanged.
            if (fwd.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            transform.position += c - transform.TransformPoint(TopLocal);   // верх речі — у точці між пальців
        }

        /// <summary>
        /// Runs after animation has moved the toe bones each frame, so the grip point is current.
        /// </summary>
        void LateUpdate() => Follow();
    }
}
