using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // The places errands send you to clear: the foes still standing there, and the places you
    // have fought in already (kept on the player, so an errand does not send you back).
    internal static class PlaceClear
    {
        internal static float Radius = 40f;
        const string Key = "RavenWatch_fought";

        // Foes alive within Radius of the place; spawners there come out in 'spawners'. Looking
        // at a place marks it as fought in.
        internal static int Left(Vector3 at, out int spawners)
        {
            spawners = 0;
            foreach (SpawnArea s in Object.FindObjectsOfType<SpawnArea>()) if (Flat(s.transform.position, at) <= Radius) spawners++;
            foreach (CreatureSpawner s in Object.FindObjectsOfType<CreatureSpawner>()) if (Flat(s.transform.position, at) <= Radius) spawners++;
            int left = 0;
            Player p = Player.m_localPlayer;
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && p != null && BaseAI.IsEnemy(p, c) && Flat(c.transform.position, at) <= Radius) left++;
            Mark(p, at);
            return left;
        }

        internal static bool Fought(Vector3 at)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !p.m_customData.TryGetValue(Key, out string raw)) return false;
            foreach (string one in raw.Split(';'))
            {
                string[] xz = one.Split('/');
                if (xz.Length == 2 && float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) && Flat(new Vector3(x, 0f, z), at) <= Radius) return true;
            }
            return false;
        }

        static void Mark(Player p, Vector3 at)
        {
            if (p == null || Fought(at)) return;
            string one = Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture) + "/" + Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture);
            p.m_customData[Key] = p.m_customData.TryGetValue(Key, out string raw) && raw.Length > 0 ? raw + ";" + one : one;
        }

        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }
    }

    // Notices the pieces an errand wants destroyed: one the current step wants that vanishes
    // while you stand near it counts as destroyed (one that only unloads as you walk off does not).
    internal static class DestroyWatch
    {
        internal static float Range = 40f;
        static readonly Dictionary<Piece, KeyValuePair<string, Vector3>> Seen = new Dictionary<Piece, KeyValuePair<string, Vector3>>();
        static readonly List<Piece> Near = new List<Piece>();
        static float _next;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || Time.time < _next) return;
            _next = Time.time + 0.5f;
            foreach (var kv in new List<KeyValuePair<Piece, KeyValuePair<string, Vector3>>>(Seen))
            {
                if (kv.Key != null) continue;
                Seen.Remove(kv.Key);
                if (Vector3.Distance(p.transform.position, kv.Value.Value) < Range * 0.75f) Errands.OnDestroyed(kv.Value.Key);
            }
            Near.Clear();
            Piece.GetAllPiecesInRadius(p.transform.position, Range, Near);
            foreach (Piece pc in Near)
            {
                string prefab = Utils.GetPrefabName(pc.gameObject);
                if (!Seen.ContainsKey(pc) && Errands.DestroyWants(prefab)) Seen[pc] = new KeyValuePair<string, Vector3>(prefab, pc.transform.position);
            }
        }
    }

    // What the hero picks up himself during a loot step counts for it and carries the errand's
    // mark, so the bring step and the bag's slots know it.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup), new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    internal static class ErrandLootPickup
    {
        private static void Prefix(Humanoid __instance, GameObject go, out ItemDrop.ItemData __state)
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            __state = __instance == Player.m_localPlayer && d != null && Errands.LootWants(Utils.GetPrefabName(go)) ? d.m_itemData : null;
            ErrandMark.Put(__state);
        }

        private static void Postfix(bool __result, ItemDrop.ItemData __state)
        {
            if (__result && __state != null) Errands.OnGain(__state.m_dropPrefab.name, __state.m_stack);
        }
    }

    // A rune-stone read by the hero counts for a read step (Errands.OnRead had no caller).
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
    internal static class ErrandRead
    {
        private static void Postfix(RuneStone __instance, Humanoid character, bool __result) { if (__result && character == Player.m_localPlayer) Errands.OnRead(__instance.transform.position); }
    }
}
