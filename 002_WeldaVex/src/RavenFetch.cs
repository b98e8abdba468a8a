using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    sealed class ClawGrip : MonoBehaviour
    {
        internal Transform Bird;
        internal Transform[] Toes;
        internal Vector3 TopLocal;

        // Keep the item level, turned with the bird's heading, and move its top
        // point to the middle of the toes.
        internal void Follow()
        {
            if (Bird == null || Toes == null) return;
            Vector3 target = Vector3.zero;
            int n = 0;
            foreach (Transform t in Toes)
            {
                if (t == null) continue;
                target += t.position;
                n++;
            }
            // With every toe gone, dividing by n would give NaN; the item stays where it is.
            if (n == 0) return;
            target /= n;
            Vector3 fwd = Bird.forward;
            fwd.y = 0;
            // A bird pointing straight up or down has almost no level heading; the last rotation
            // is kept rather than turning toward a near-zero vector.
            if (fwd.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            // Shifting by the gap between the toe centre and the world position of TopLocal hangs
            // the item from its top, so items of any height end up gripped at the same place.
            transform.position += target - transform.TransformPoint(TopLocal);
        }

        void LateUpdate()
        {
            Follow();
        }
    }

    static class RavenFetch
    {
        internal static float MaxWeight = 2f;
        internal static float Range = 40f;
        internal static float Bring = 25f;

        // Where the bird is sent, per raven.
        internal const string AtH = "RavenWatch_FetchH";
        internal const string AtM = "RavenWatch_FetchM";

        // The held item, by prefab name.
        internal const string CarryH = "RavenWatch_CarryH";
        internal const string CarryM = "RavenWatch_CarryM";

        // The carried clone is named with this prefix and the prefab name.
        const string Tag = "RavenWatch_Carry:";

        // One thing per bird, indexed by the munin flag.
        static readonly ZDOID[] Want = { ZDOID.None, ZDOID.None };
        static readonly ItemDrop.ItemData[] Held = new ItemDrop.ItemData[2];
        // When it picked up.
        static readonly float[] HeldAt = new float[2];
        // Metres to the item, for the flight time.
        static readonly float[] Dist = new float[2];
        // The carried clone per holder, ours or another player's.
        static readonly Dictionary<ZDOID, Transform>[] Shown = { new Dictionary<ZDOID, Transform>(), new Dictionary<ZDOID, Transform>() };
        // Marks the carried clone.
        internal class Carried : MonoBehaviour { }

        // What the player is told, with the raven's icon.
        static void Say(Player p, bool munin, string text)
        {
            if (p != null) p.Message(MessageHud.MessageType.Center, Grammar.Fix(text, p), 0, RavenItem.Icon(munin), false);
        }

        // The item's name, translated when a localization is loaded.
        internal static string NameOf(ItemDrop d)
        {
            // A null name falls back to a translated word for a generic item.
            if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) return Lang.T("річ");
            string n = d.m_itemData.m_shared.m_name ?? "";
            return Localization.instance == null ? n : Lang.Game(n);
        }

        // Why THIS thing cannot be brought, in words, or null if it can.
        internal static string WhyNot(ItemDrop d)
        {
            ZNetView nv = d != null ? d.GetComponent<ZNetView>() : null;
            // An item already removed or no longer on the network cannot be fetched.
            if (d == null || nv == null || !nv.IsValid()) return Lang.T("Цього вже нема.");
            d.Load();
            if (d.m_itemData == null || d.m_itemData.m_shared == null || d.IsPiece())
                return Lang.T("Це не підняти.");
            {
                bool m;
                // A raven item is not fetched by a raven.
                if (RavenItem.IsRaven(d.m_itemData, out m)) return Lang.T("Ворона ворон не носить.");
            }
            float w = d.m_itemData.m_shared.m_weight;
            if (w > MaxWeight)
                return Lang.F("Заважке для ворона: {0} кг (до {1}).", Satiety.Num(Mathf.Round(w * 10f) / 10f), Satiety.Num(MaxWeight));
            return null;
        }

        internal static bool Carrying(bool munin) { return Held[munin ? 1 : 0] != null; }

        internal static string Go(Player p, bool munin, ItemDrop d, float dist)
        {
            string why = WhyNot(d);
            if (why != null) return why;
            int i = munin ? 1 : 0;
            // Each bird carries one item at a time.
            if (Held[i] != null) return Lang.F("{0} ще несе попереднє.", Plugin.RavenName(munin));
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null) return null;
            // Want is set before Orders.Give so the flight has a target, and is cleared again if
            // the order is refused.
            Want[i] = d.GetComponent<ZNetView>().GetZDO().m_uid;
            Dist[i] = dist;
            // The target is written to the player's shared flag so other clients send the bird to
            // the same spot.
            z.Set(munin ? AtM : AtH, d.transform.position);
            if (!Orders.Give(p, munin, 15)) { Want[i] = ZDOID.None; return null; }
            // Ask for ownership now; Grab waits for it.
            d.RequestOwn();
            return null;
        }

        // Where the flight is for, or the player's own position.
        internal static Vector3 Target(Player p, bool munin)
        {
            ZDO z = p != null ? NetFlag.Zdo(p, false) : null;
            Vector3 fb = p != null ? p.transform.position : Vector3.zero;
            return z == null ? fb : z.GetVec3(munin ? AtM : AtH, fb);
        }

        /// <summary>
        /// Flight time is 10 s plus 1 s for every 5 m; an item 40 m away gives 18 s.
        /// </summary>
        internal static float Seconds(Player p, bool munin) { return 10f + Dist[munin ? 1 : 0] / 5f; }

        // The bird has come down with the thing in its claws. Take it.
        // Refuses until the local player owns the item, asking for it at most twice
        // a second.
        internal static bool Grab(Player p, bool munin)
        {
            // Only the local player takes items, since Held, Want and the ownership requests
            // belong to this client.
            if (p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return false;
            int i = munin ? 1 : 0;
            if (Want[i] == ZDOID.None) return false;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(Want[i]) : null;
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            ZNetView nv = d != null ? d.GetComponent<ZNetView>() : null;
            if (d == null || nv == null || !nv.IsValid())
            {
                // The item is gone, so the fetch ends and the player is told; true stops the bird
                // waiting.
                Want[i] = ZDOID.None;
                Orders.Fetched(p, munin);
                Say(p, munin, Lang.F("{0}: не знайшов — хтось уже підібрав.", Plugin.RavenName(munin)));
                return true;
            }
            // Until the item's ownership comes over, RemoveOne cannot take from it, so Grab
            // returns false and is tried again; the request repeats at most every 0.5 seconds.
            if (!nv.IsOwner()) { if (Time.time - _askedAt > 0.5f) { _askedAt = Time.time; d.RequestOwn(); } return false; }
            d.Load();
            // Only a single copy is carried: the clone gets stack 1 and RemoveOne takes one from
            // the stack in the world.
            ItemDrop.ItemData one = d.m_itemData.Clone();
            one.m_stack = 1;
            string prefab = one.m_dropPrefab != null ? one.m_dropPrefab.name : Utils.GetPrefabName(d.gameObject);
            // If the stack cannot give one up, Want stays set, so a later Grab can try again.
            if (!d.RemoveOne()) return false;
            Held[i] = one;
            HeldAt[i] = Time.time;
            Want[i] = ZDOID.None;
            // Holding on to the network instance lets Tick and BeforeSave notice a new session,
            // whose items would not belong to this one.
            _heldIn = ZNet.instance;
            ZDO z = NetFlag.Zdo(p, true);
            if (z != null) z.Set(munin ? CarryM : CarryH, prefab);
            Orders.Fetched(p, munin);
            return true;
        }

        static float _askedAt = -9f;

        // The thing is not there: the Want clears.
        internal static void Missed(bool munin) { Want[munin ? 1 : 0] = ZDOID.None; }

        static ZNet _heldIn;

        // Hands the held item over once the bird is back at the shoulder, the player
        // dies, the model is gone or Bring seconds have passed.
        internal static void Tick(Player p)
        {
            for (int i = 0; i < 2; i++)
            {
                if (Held[i] == null) continue;
                bool m = i == 1;
                // A new game in the same process: the instances are gone.
                if (ZNet.instance != _heldIn) { Held[i] = null; continue; }
                if (p == null) continue;
                // The model is gone, OR it is back at the shoulder.
                GameObject r = Shoulder.ModelOf(p, m);
                ShoulderPin pin = r != null ? r.GetComponent<ShoulderPin>() : null;
                bool back = pin != null && pin.enabled && !pin.InAir && !pin.Landing;
                // The item is held only while the bird is still flying, the player is alive, the
                // model exists and fewer than Bring seconds have passed; any other case hands it
                // over.
                if (!back && !p.IsDead() && r != null && Time.time - HeldAt[i] < Bring) continue;
                Give(p, m, Held[i]);
                Held[i] = null;
                ZDO z = NetFlag.Zdo(p, true);
                // An empty string clears the carried look for every client that reads this flag.
                if (z != null) z.Set(m ? CarryM : CarryH, "");
            }
        }

        // Hand the held item over before saving, so a quit mid-flight does not lose it.
        internal static void BeforeSave(Player p)
        {
            // Only the local player's own items, from the current session, are handed over.
            if (p == null || p != Player.m_localPlayer || ZNet.instance != _heldIn) return;
            for (int i = 0; i < 2; i++)
            {
                if (Held[i] == null) continue;
                Give(p, i == 1, Held[i]);
                Held[i] = null;
                ZDO z = NetFlag.Zdo(p, true);
                if (z != null) z.Set(i == 1 ? CarryM : CarryH, "");
            }
        }

        static void Give(Player p, bool munin, ItemDrop.ItemData one)
        {
            string name = Localization.instance != null ? Lang.Game(one.m_shared.m_name) : one.m_shared.m_name;
            // A dead player gets nothing in the inventory; the item goes to the ground.
            if (!p.IsDead() && p.GetInventory().AddItem(one))
            { Say(p, munin, Lang.F("{0} приніс: {1}.", Plugin.RavenName(munin), name)); return; }
            // The drop point is 0.7 m in front of the player and 0.5 m up.
            Vector3 at = p.transform.position + p.transform.forward * 0.7f + Vector3.up * 0.5f;
            // No room or no one alive to take it: drop exactly one at the player's feet.
            ItemDrop.DropItem(one, 1, at, Quaternion.identity);
            if (!p.IsDead())
                Say(p, munin, Lang.F("{0} приніс: {1} — у сумці нема місця, кинув під ноги.", Plugin.RavenName(munin), name));
        }

        // The carried item under the jaw of each nearby player's raven, on clients only.
        internal static void Visuals()
        {
            Player me = Player.m_localPlayer;
            if (me == null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return;
            foreach (Player p in Player.GetAllPlayers())
            {
                // 6400 is 80 squared, so only players within 80 m get a carried look.
                if (p == null || (p.transform.position - me.transform.position).sqrMagnitude > 6400f) continue;
                ZDO z = NetFlag.Zdo(p, false);
                ZDOID id = p.GetZDOID();
                for (int i = 0; i < 2; i++)
                {
                    bool m = i == 1;
                    string want = z != null ? z.GetString(m ? CarryM : CarryH) : "";
                    Transform have;
                    // Nothing is shown and nothing is wanted: there is no work for this bird.
                    if (!Shown[i].TryGetValue(id, out have) && want.Length == 0) continue;
                    // The clone is named Tag plus the prefab, so a matching name means the right
                    // item is already shown.
                    if (have != null && have.name == Tag + want) continue;
                    if (have != null) Object.Destroy(have.gameObject);
                    // The entry goes even when the shown transform has been destroyed elsewhere,
                    // so it is rebuilt rather than left stale.
                    Shown[i].Remove(id);
                    if (want.Length == 0) continue;
                    GameObject body = Shoulder.ModelOf(p, m);
                    Transform jaw = body != null ? Bone(body, "Jaw") : null;
                    Transform beak = jaw != null ? Beak(body, jaw, want) : null;
                    // If the model or its jaw is missing the entry stays empty and a build is
                    // tried again on the next call.
                    if (beak != null) Shown[i][id] = beak;
                }
            }
        }

        // The first transform under the model with this name, or null.
        static Transform Bone(GameObject r, string name)
        {
            foreach (Transform t in r.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // The carried item, at the jaw, or in the claws: pinned to the toes when the
        // rig has them, otherwise placed low in front of the body.
        internal static Transform Hold(GameObject model, string prefab, bool claws)
        {
            if (model == null || string.IsNullOrEmpty(prefab)) return null;
            if (!claws)
            {
                Transform jaw = Bone(model, "Jaw");
                return jaw == null ? null : Beak(model, jaw, prefab);
            }
            Transform hold = Beak(model, model.transform, prefab);
            if (hold == null) return null;
            // In the claws the item is drawn 1.3 times larger than at the jaw.
            hold.localScale *= 1.3f;
            List<Transform> toes = new List<Transform>();
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n == "index1.l" || n == "index1.r" || n == "mid1.l" || n == "mid1.r"
                    || n == "backtalon1.l" || n == "backtalon1.r") toes.Add(t);
            }
            // With no visible renderers the item cannot be placed and stays where Beak put it.
            Bounds b; if (!Measure(hold.gameObject, out b)) return hold;
            if (toes.Count > 0)
            {
                ClawGrip g = hold.gameObject.AddComponent<ClawGrip>();
                g.Bird = model.transform;
                g.Toes = toes.ToArray();
                // The top point sits 20% of the half-height below the item's upper edge, kept in
                // the item's local space so Follow can re-find it after the item turns.
                g.TopLocal = hold.InverseTransformPoint(new Vector3(b.center.x, b.max.y - b.extents.y * 0.2f, b.center.z));
                g.Follow();
            }
            else
            {
                Bounds bm;
                if (Measure(model, out bm, hold))
                    hold.position += new Vector3(bm.center.x, bm.min.y + bm.extents.y * 0.25f, bm.center.z) - b.center - Vector3.up * b.extents.y;
            }
            return hold;
        }

        // Per-component division, never by zero.
        static Vector3 Div(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / Mathf.Max(0.0001f, b.x), a.y / Mathf.Max(0.0001f, b.y), a.z / Mathf.Max(0.0001f, b.z));
        }

        // Its world extent, skipping particle FX.
        // skip: renderers under this transform are left out.
        static bool Measure(GameObject r, out Bounds b, Transform skip = null)
        {
            b = new Bounds();
            bool any = false;
            foreach (Renderer rd in r.GetComponentsInChildren<Renderer>(false))
            {
                if (rd is ParticleSystemRenderer) continue;
                // This keeps the carried item out of the bird's own size, which would otherwise
                // grow with it.
                if (skip != null && rd.transform.IsChildOf(skip)) continue;
                if (!any) { b = rd.bounds; any = true; } else b.Encapsulate(rd.bounds);
            }
            return any;
        }

        // A transform under the bird's jaw, carrying copies of the prefab's own meshes
        // scaled to the bird, or null.
        static Transform Beak(GameObject model, Transform jaw, string prefab)
        {
            GameObject src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (src == null) return null;
            // The look's own renderers if it has one, else the first LOD, else all.
            GameObject w = new GameObject(Tag + prefab);
            w.AddComponent<Carried>();
            w.layer = model.layer;
            w.transform.SetParent(jaw, false);
            Renderer[] mrs;
            Transform look = src.transform.Find("RavenWatch_Look");
            LODGroup g = look == null ? src.GetComponentInChildren<LODGroup>(true) : null;
            LOD[] lods = g != null ? g.GetLODs() : null;
            mrs = look != null ? look.GetComponentsInChildren<Renderer>(true)
                : lods != null && lods.Length > 0 ? lods[0].renderers
                : src.GetComponentsInChildren<Renderer>(true);
            Transform root = src.transform;
            foreach (Renderer mr in mrs)
            {
                MeshRenderer sm = mr as MeshRenderer;
                MeshFilter mf = sm != null ? sm.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null) continue;
                GameObject p = new GameObject("m");
                p.layer = model.layer;
                p.transform.SetParent(w.transform, false);
                // Positions, rotations and scales are taken relative to the prefab's root, so the
                // copy keeps the layout of the prefab's own parts whatever the prefab's own
                // placement.
                p.transform.localPosition = root.InverseTransformPoint(sm.transform.position);
                p.transform.localRotation = Quaternion.Inverse(root.rotation) * sm.transform.rotation;
                // Div guards against a zero root scale, which would give infinities.
                p.transform.localScale = Div(sm.transform.lossyScale, root.lossyScale);
                p.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer nm = p.AddComponent<MeshRenderer>();
                nm.sharedMaterials = sm.sharedMaterials;
                // The copy casts no shadow.
                nm.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Scale the whole thing so its largest side is 0.22 of the bird's.
            Bounds o, m2;
            // With nothing drawn on either side there is no size to scale by, so the empty clone
            // is destroyed.
            if (!Measure(w, out o) || !Measure(model, out m2, w.transform))
            { Object.Destroy(w); return null; }
            float iw = Mathf.Max(o.size.x, Mathf.Max(o.size.y, o.size.z));
            // For example, a bird 1 m across and an item 0.5 m at its largest side gives a scale
            // of 0.22 / 0.5 = 0.44.
            float sz = Mathf.Max(m2.size.x, Mathf.Max(m2.size.y, m2.size.z)) * 0.22f;
            if (iw > 0.0001f) w.transform.localScale *= sz / iw;

            // Hang it from the jaw's tip, or the jaw itself when there is none.
            Transform tip = Bone(model, "Jaw1_end");
            Vector3 at = tip != null ? tip.position : jaw.position;
            // The bounds are measured again after scaling, since the centre and extent have
            // changed.
            Measure(w, out o);
            // The item's centre goes to the tip and is then lowered 30% of its half-height so it
            // hangs under the beak.
            w.transform.position += at - o.center + Vector3.down * o.extents.y * 0.3f;
            return w.transform;
        }
    }
}
