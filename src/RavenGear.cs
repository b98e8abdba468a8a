using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Gear worn by a raven — a backpack, boots, a neckerchief, a hat.
    ///
    /// Each item is a model file carried on one bone of the raven's skeleton.
    /// Where that bone stands, which way it points and how big it is are measured
    /// once on a plain raven, and the item is placed against that measurement.
    /// </summary>
    internal static class RavenGear
    {
        // What a model file must be for to count as gear.
        internal const string Use = "gear";

        // The four slots a body has for it.
        internal const string Back = "back";
        internal const string Neck = "neck";
        internal const string Legs = "legs";
        internal const string Head = "head";

        internal static readonly string[] SlotIds = { Back, Neck, Legs, Head };
        internal static readonly string[] SlotNames = { "Спина", "Шия", "Лапи", "Шапка" };

        // The holder, and the key a saved outfit and the wardrobe are keyed by —
        // which must not change.
        internal const string HolderName = "RavenWatch_Gear";
        internal const string KeyPrefix = "gear_";
        internal const string PrefabStart = "RavenWatch_";

        // A neck item that is carried by the body rather than on its own bone.
        internal const string FollowBody = "body";

        internal static int Version; // bumped when the wardrobe changes, so the board can redraw

        private static List<Item> _items;
        private static int _savedSeen = -1;
        private static bool _tuningSeen;

        // Bone placements, measured once per raven and bone.
        private static readonly Dictionary<string, Ref> Refs = new Dictionary<string, Ref>();
        private struct Ref { public Quaternion Rot; public float Scale; public Vector3 Pos; }

        internal sealed class Item
        {
            public string Key;
            public string Id;
            public string Name;
            public string Note;
            public string Slot;
            public WsModel Model;
            public bool BuiltIn;
            public Sprite Icon; // rendered on demand
            public bool IconDone; // tried — a file that won't render has no icon
        }
        private static readonly Dictionary<string, Item> ByKey = new Dictionary<string, Item>();

        // ------------------------------------------------------------------ ids

        internal static string PrefabOf(string key) { return PrefabStart + key; }

        internal static string KeyOfPrefab(string prefab)
        {
            // Only prefabs of the form "RavenWatch_gear_…" qualify. The returned key keeps
            // "gear_", so "RavenWatch_gear_hat" gives "gear_hat".
            if (prefab == null || !prefab.StartsWith(PrefabStart + KeyPrefix, StringComparison.Ordinal)) return null;
            return prefab.Substring(PrefabStart.Length);
        }

        // ---------------------------------------------------- what it holds

        // The food bag, which holds food for the raven to eat by itself.
        internal static readonly string[] PouchIds = { "sumka_dlia_hoduvannia" };

        internal static bool IsPouch(string key)
        {
            if (key == null || !key.StartsWith(KeyPrefix, StringComparison.Ordinal)) return false;
            string id = key.Substring(KeyPrefix.Length);
            // Only the listed ids are pouches. The key must carry the "gear_" prefix to be checked
            // at all.
            return Array.IndexOf(PouchIds, id) >= 0;
        }

        // ---------------------------------------- what is shown about a thing

        // The item's own note, what it does, and the trust level it is worn from.
        internal static string Description(WsModel m)
        {
            // The note the maker wrote, unless it merely repeats the name.
            string own = m != null && !string.IsNullOrEmpty(m.Note) && m.Note.Trim().ToLowerInvariant() != (m.Name ?? "").Trim().ToLowerInvariant()
                ? m.Note.Trim() + "\n\n" : "";

            // An id that is empty, or equal to the id made from an empty name, is replaced by one
            // made from the item's name. Add uses the same rule, so the description and the
            // wardrobe agree on the key.
            string id = m != null ? (!string.IsNullOrEmpty(m.Id) && m.Id != Perches.IdFor("") ? m.Id : Perches.IdFor(m.Name)) : "";
            if (IsPouch(KeyPrefix + id)) return own + "Торба на спину ворона. ПКМ — надіти Хугіну, Shift+ПКМ — Мунінові (або в Книзі воронів, вкладка «Образ»). Поклади туди їжу — до "
                + 5 + " шматків. Коли ворон зголодніє, поїсть із неї сам.";
            string t = GearFx.Text(id);

            int level = GearFx.WearLevel(KeyPrefix + id);
            return own + (t != null ? t + "\n\n" : "")
                + "Річ для ворона (" + SlotNames[Array.IndexOf(SlotIds, SlotOf(m))].ToLowerInvariant() + "). Надівається з " + level
                + "-го рівня довіри: ПКМ — Хугіну, Shift+ПКМ — Мунінові (або в Книзі воронів, вкладка «Образ»).";
        }

        // --------------------------------------------------- where it is shown

        // The table the item names, if it is built; else the first built one.
        internal static string TableOf(WsModel m)
        {
            string say = m != null ? m.Station : null;
            for (int i = 0; i < Perches.Tables.Count; i++)
                if (Perches.Tables[i].Built != null && Perches.Tables[i].Prefab == say) return Perches.Tables[i].Prefab;
            // Fallback when the named table is not built: the first built table in Perches.Tables
            // order.
            for (int i = 0; i < Perches.Tables.Count; i++)
                if (Perches.Tables[i].Built != null) return Perches.Tables[i].Prefab;
            return null;
        }

        internal static string SlotOf(WsModel m)
        {
            // A missing or unknown slot counts as the back.
            return m == null || (m.Slot != Legs && m.Slot != Neck && m.Slot != Head) ? Back : m.Slot;
        }

        // The bone a part rides on … and, for a pair, the mirror of it.
        internal static string BoneName(string slot, bool right)
        {
            if (slot == Legs) return right ? "Leg3.R" : "Leg3.L"; // the ends, where a foot is
            if (slot == Neck) return "Spine1";
            if (slot == Head) return "Jaw";
            return "Spine"; // back
        }

        // A neck item that follows the body is carried by the chest bone.
        internal static string FollowOf(WsModel m, string slot)
        {
            if (slot == Neck && m != null && m.Follow == FollowBody) return "Spine";
            return null;
        }

        // ----------------------------------------------------------- the bones

        // Found by name, ignoring case.
        internal static Transform Bone(GameObject raven, string name)
        {
            if (raven == null) return null;
            // The first match in hierarchy order wins. Inactive children are searched too.
            foreach (Transform t in raven.GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        // A bone's measured frame on the plain raven: its rest rotation and size there, which an
        // effect hung on that bone is reckoned from. False when the bone was not measured.
        internal static bool FrameOf(bool munin, string name, out Quaternion rot, out float scale)
        {
            Ref r;
            bool known = RefOf(munin, name, out r);
            rot = known ? r.Rot : Quaternion.identity;
            scale = known ? r.Scale : 1f;
            return known;
        }

        // A holder on a bone that cancels the bone's rest pose, so what hangs in it is placed as
        // on the raven's root; null when the bone is missing or unmeasured.
        internal static Transform Holder(GameObject raven, bool munin, string boneName, string name)
        {
            Transform b = Bone(raven, boneName);
            Ref r;
            if (b == null || !RefOf(munin, boneName, out r)) return null;
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(b, false);
            holder.transform.localRotation = Quaternion.Inverse(r.Rot);
            holder.transform.localScale = Vector3.one / r.Scale;
            return holder.transform;
        }

        // ------------------------------------------------------ the wardrobe

        // The items, sorted by slot and, within a slot, by name.
        internal static List<Item> Items()
        {
            bool t = Outfits.TuningAllowed;
            // Kept until a file is saved or tuning is switched, so a newly saved
            // item shows up at once.
            if (_items != null && _savedSeen == WsFiles.Saved && _tuningSeen == t) return _items;
            _savedSeen = WsFiles.Saved;
            _tuningSeen = t;
            _items = new List<Item>();
            // ByKey and _items are rebuilt together, so a key always maps to an item in the
            // current list.
            ByKey.Clear();

            try
            {
                System.Reflection.Assembly asm = typeof(RavenGear).Assembly;
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // Only embedded resources under this prefix are read. One bad resource ends
                    // the whole built-in pass through the catch below.
                    if (!res.StartsWith("RavenWatch.gear.", StringComparison.Ordinal)) continue;
                    using (Stream s = asm.GetManifestResourceStream(res))
                    using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8))
                        Add(WsFiles.FromText(r.ReadToEnd()), res, true);
                }
            }
            catch (Exception e) { Perches.Log("built-in gear: " + e.Message); }

            // Loose files are read only while tuning is allowed or Perches.FromFiles is set.
            // Otherwise only built-in gear is listed.
            if (t || Perches.FromFiles)
            {
                foreach (string p in WsFiles.List())
                {
                    WsModel m = WsFiles.Load(p);
                    if (m != null) Add(m, p, false);
                }
            }

            // Slots sort in SlotIds order (back, neck, legs, head), then by name. Names compare
            // ordinally, so case and script order decide.
            _items.Sort(delegate (Item a, Item b) {
                if (a.Slot != b.Slot) return Array.IndexOf(SlotIds, a.Slot).CompareTo(Array.IndexOf(SlotIds, b.Slot));
                return string.Compare(a.Name, b.Name, StringComparison.Ordinal);
            });
            // Every rebuild bumps Version, even when nothing changed, so the board redraws.
            Version++;
            return _items;
        }

        private static void Add(WsModel m, string file, bool builtIn)
        {
            if (m == null || m.Use != Use) return;
            if (string.IsNullOrEmpty(m.Name)) m.Name = Path.GetFileNameWithoutExtension(file);
            m.File = file;

            string id = !string.IsNullOrEmpty(m.Id) && m.Id != Perches.IdFor("") ? m.Id : Perches.IdFor(m.Name);
            Item other;
            // Only two file items clash this way. A file item with a built-in's id falls through
            // and replaces the built-in below.
            if (!builtIn && ByKey.TryGetValue(KeyPrefix + id, out other) && !other.BuiltIn)
            {
                string stem = id; int i = 2;
                // The first free number is appended. With "hat" and "hat_2" taken, the new item
                // becomes "hat_3".
                while (ByKey.ContainsKey(KeyPrefix + id)) { id = stem + "_" + i; i++; }
                Perches.Log("gear " + m.Name + ": id «" + stem + "» is taken by " + other.Name + ", shown as " + id + " (give it its own id)");
            }

            // The model is kept built, so the file is not read again.
            Item it = new Item { Id = id, Key = KeyPrefix + id, Name = m.Name, Note = m.Note, Slot = SlotOf(m), Model = m, BuiltIn = builtIn };
            // Any item already under this key is replaced, not doubled. If either copy was built
            // in, the new one stays marked built in.
            if (ByKey.TryGetValue(it.Key, out other))
            {
                it.BuiltIn = other.BuiltIn || builtIn;
                _items.Remove(other);
            }
            ByKey[it.Key] = it;
            _items.Add(it);
        }

        internal static Item Find(string key)
        {
            if (string.IsNullOrEmpty(key) || !key.StartsWith(KeyPrefix, StringComparison.Ordinal)) return null;
            Items();
            Item it;
            return ByKey.TryGetValue(key, out it) ? it : null;
        }

        // Worn — in whichever of the four slots it is worn.
        internal static bool Owned(ItemDrop.ItemData raven, Item it)
        {
            return it != null && Outfits.Worn(raven, Outfits.SlotOfGear(it.Slot)) == it.Key;
        }

        // The picture it is listed under — a stored photo when there is one,
        // else a render of what it is made of.
        internal static Sprite IconOf(Item it)
        {
            if (it == null) return null;
            if (it.IconDone) return it.Icon;
            // The item is marked tried before rendering. A file that throws is not rendered again
            // on every draw until IconAgain clears the flag.
            it.IconDone = true;
            it.Icon = IconPhotos.Get(it.Id);
            if (it.Icon != null) return it.Icon;

            GameObject stage = new GameObject("RavenWatch_GearIcon");
            // The icon stage is placed far from the play area so the render does not pick up the
            // world. The icon stage and the bone stage use different heights.
            stage.transform.position = new Vector3(0f, 9650f, 0f);
            try
            {
                foreach (WsPart p in it.Model.Parts)
                    if (p.Src != "@seat") Perches.Part(stage.transform, p, false);
                it.Icon = Perches.Photo(stage.transform);
            }
            catch (Exception e) { Perches.Log("gear icon " + it.Name + ": " + e.Message); }
            finally { UnityEngine.Object.DestroyImmediate(stage); }
            return it.Icon;
        }

        // Forget the picture so it is rendered again.
        internal static void IconAgain(string id)
        {
            if (_items == null) return;
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Id == id) _items[i].IconDone = false;
        }

        // Where a bone stands and points — taken off a plain raven built for the purpose.
        private static bool RefOf(bool munin, string bone, out Ref r)
        {
            // Hugin and Munin are measured apart, since their skeletons may differ. The key is,
            // for example, "m|Spine1".
            string k = (munin ? "m|" : "h|") + bone;
            if (Refs.TryGetValue(k, out r)) return true;

            GameObject stage = new GameObject("RavenWatch_GearRef");
            stage.transform.position = new Vector3(0f, 9200f, 0f);
            try
            {
                GameObject fake = Perches.Sitter(stage.transform, munin, Shoulder.Scale, -1, null, null);
                Transform t = Bone(fake, bone);
                // A bone the plain raven lacks is not cached, so it is looked for again on the
                // next call. The stage is still destroyed by the finally block.
                if (t == null) return false;

                // The placement is taken relative to the stage, not the world. The stage's own
                // rotation and position drop out, so the value holds for any live raven.
                r.Rot = Quaternion.Inverse(stage.transform.rotation) * t.rotation;
                // Both divisors are floored at 0.0001, so a zero-scaled bone or stage gives a tiny
                // scale instead of a division by zero. The result is later inverted, so it must
                // never be zero either.
                r.Scale = Mathf.Max(0.0001f, Mathf.Abs(t.lossyScale.x) / Mathf.Max(0.0001f, Mathf.Abs(stage.transform.lossyScale.x)));
                // Dividing by the stage scale stores the position as if the raven had scale 1.
                r.Pos = Quaternion.Inverse(stage.transform.rotation) * (t.position - stage.transform.position) / Mathf.Max(0.0001f, Mathf.Abs(stage.transform.lossyScale.x));
                Refs[k] = r;
                return true;
            }
            finally { UnityEngine.Object.DestroyImmediate(stage); }
        }

        // Which raven it is — asked of the raven itself, else told by its mesh.
        internal static bool IsMunin(GameObject raven)
        {
            ShoulderLife sl = raven != null ? raven.GetComponent<ShoulderLife>() : null;
            if (sl != null) return sl.Munin;

            string mesh = MeshOf(raven);
            Raven t = Shoulder.Template(true);
            // Without a ShoulderLife, the skinned mesh name is compared with the template's. A
            // raven with no mesh gives "" and counts as not Munin.
            return mesh.Length > 0 && t != null && t.m_visual != null && MeshOf(t.m_visual) == mesh;
        }

        private static string MeshOf(GameObject g)
        {
            SkinnedMeshRenderer s = g != null ? g.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            return s != null && s.sharedMesh != null ? s.sharedMesh.name : "";
        }

        // ------------------------------------------------------------ wearing

        // Put an item on a raven, replacing what was attached before. A pair is
        // worn on both legs, the second copy mirrored.
        internal static void Attach(GameObject raven, WsModel m, bool munin, int layer, bool left = true)
        {
            // Only holders named HolderName are removed. Outfit pieces, named
            // "RavenWatch_Outfit_…", stay.
            Detach(raven);
            if (raven == null || m == null) return;
            string slot = SlotOf(m);

            if (slot == Legs)
            {
                // With left false, only the right leg is dressed.
                if (left) One(raven, m, munin, layer, BoneName(slot, false), false, null, null);
                One(raven, m, munin, layer, BoneName(slot, true), true, null, null);
            }
            else One(raven, m, munin, layer, BoneName(slot, false), false, null, null, FollowOf(m, slot));
        }

        internal static void Detach(GameObject raven)
        {
            if (raven == null) return;
            // Holders are gathered first and destroyed after, so the hierarchy is not changed
            // while it is being walked. Destroy takes effect at the end of the frame.
            var all = new List<GameObject>();
            foreach (Transform t in raven.GetComponentsInChildren<Transform>(true))
                if (t.name == HolderName) all.Add(t.gameObject);
            foreach (GameObject g in all) UnityEngine.Object.Destroy(g);
        }

        // An item worn as part of an outfit, with its fit and its key.
        internal static void PutOn(GameObject raven, Item it, Outfits.Fit fit)
        {
            if (raven == null || it == null) return;
            bool m = IsMunin(raven);
            if (it.Slot == Legs)
            {
                One(raven, it.Model, m, raven.layer, BoneName(Legs, false), false, fit, it.Key);
                One(raven, it.Model, m, raven.layer, BoneName(Legs, true), true, fit, it.Key);
            }
            else One(raven, it.Model, m, raven.layer, BoneName(it.Slot, false), false, fit, it.Key, FollowOf(it.Model, it.Slot));
        }

        // follow — a second bone the item is carried by, and that its own bone
        // is placed relative to; null leaves it on its own bone.
        private static void One(GameObject raven, WsModel m, bool munin, int layer, string boneName, bool mirror, Outfits.Fit fit, string outfit, string follow = null)
        {
            string carried = string.IsNullOrEmpty(follow) ? boneName : follow;
            Transform b = Bone(raven, carried);
            Ref r, rr;
            // The carrier bone's measurement and the own bone's measurement are both needed, even
            // when they are the same bone.
            if (b == null || !RefOf(munin, carried, out r) || !RefOf(munin, boneName, out rr))
            {
                Perches.Log("gear " + m.Name + ": no bone " + carried);
                return;
            }

            GameObject holder = new GameObject(outfit != null ? "RavenWatch_Outfit_" + outfit : HolderName);
            if (outfit != null) holder.AddComponent<Outfits.Piece>();
            holder.transform.SetParent(b, false);
            // Carried by another bone, the holder is moved to where its own bone stood relative to
            // the carrier on the plain raven. The offset is turned into the carrier's measured
            // frame and divided by its scale, so it lands on the same spot in carrier space.
            holder.transform.localPosition = carried == boneName ? Vector3.zero : Quaternion.Inverse(r.Rot) * (rr.Pos - r.Pos) / r.Scale;
            // The inverse of the measured rotation and scale cancels the bone's rest pose. The
            // item is then authored as if on the raven's root, whatever way the bone points.
            holder.transform.localRotation = Quaternion.Inverse(r.Rot);
            holder.transform.localScale = Vector3.one / r.Scale;

            // A neck item on its own bone also follows the head bone.
            if (carried == "Spine1" && boneName == "Spine1")
            {
                Transform neck = Bone(raven, "Neck");
                Ref nr;
                if (neck != null && RefOf(munin, "Neck", out nr))
                {
                    NeckFollow nf = holder.AddComponent<NeckFollow>();
                    nf.Root = b;
                    nf.Head = neck;
                    nf.PosRoot = holder.transform.localPosition;
                    nf.RotRoot = holder.transform.localRotation;
                    // The head-relative pose is worked out the same way as the holder's position,
                    // but against the Neck bone's measurement.
                    nf.PosHead = Quaternion.Inverse(nr.Rot) * (rr.Pos - nr.Pos) / nr.Scale;
                    nf.RotHead = Quaternion.Inverse(nr.Rot);
                }
            }

            // The parts are put under the holder directly, or under its mirror
            // image for the second copy on a pair.
            Transform root = holder.transform;
            if (mirror)
            {
                GameObject mir = new GameObject("mirror");
                mir.transform.SetParent(holder.transform, false);
                // Flipping X turns the left-leg item into the right one without a second model.
                // The fit below is applied inside the mirror, so it flips too.
                mir.transform.localScale = new Vector3(-1f, 1f, 1f);
                root = mir.transform;
            }
            if (fit != null)
            {
                // The fit sits between the holder and the parts.
                GameObject f = new GameObject("fit");
                f.transform.SetParent(root, false);
                // The fit is applied in the holder's rest frame. Its scale is the overall S times
                // each axis, so S = 2 and SX = 0.5 give 1 on X.
                f.transform.localPosition = new Vector3(fit.X, fit.Y, fit.Z);
                f.transform.localRotation = Quaternion.Euler(fit.RX, fit.RY, fit.RZ);
                f.transform.localScale = new Vector3(fit.S * fit.SX, fit.S * fit.SY, fit.S * fit.SZ);
                root = f.transform;
            }
            foreach (WsPart part in m.Parts)
                if (part.Src != "@seat") Perches.Part(root, part, false);

            // One layer for everything a worn item is made of, and no shadow.
            foreach (Transform t in holder.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer >= 0 ? layer : raven.layer;
            foreach (Renderer rd in holder.GetComponentsInChildren<Renderer>(true))
            {
                rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rd.receiveShadows = false;
            }
        }
    }
}
