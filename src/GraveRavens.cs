using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Ravens that sit on players' grave boxes. While the grave is near, each worn raven inside it
    // gets a bird on the stone. When the raven leaves the box, the bird goes back to its owner if
    // he is close and alive, or flies off. A stranger's grave is guarded: touching it earns a peck,
    // and its ravens cannot be taken out of it.
    internal static class GraveRavens
    {
        // seconds / metres
        internal static float ViewRange = 70f;       // how far around to look for graves and their ravens
        internal static float SeeEvery = 1f;         // how often the graves are checked
        internal static float StateSeconds = 45f;
        internal static float SitBase = 0.3f;
        internal static float StuffedSit = 0.25f;
        internal static float PeckShare = 0.2f;      // share of max hp dealt by one peck from a stranger's grave
        internal static float HandRange = 30f;       // how close a grave bird and its owner must be to bring the raven home

        const string OwnerKey = "owner";
        const string PeckRpc = "RavenWatch_GravePeck"; // a visitor of a foreign grave was pecked

        static readonly List<TombStone> Graves = new List<TombStone>();
        // key: tombstone uid + bird id — each raven sits on its own grave box.
        static readonly Dictionary<string, GraveBird> Birds = new Dictionary<string, GraveBird>();
        static readonly HashSet<string> Seen = new HashSet<string>();
        static readonly List<string> Drop = new List<string>();
        static float _next, _peckAt;

        static readonly string[] HuginPeckSrc = Lang.Keys(new string[]
        {
            "Не твоє. І не твоя могила.",
            "Я пам'ятаю обличчя злодіїв.",
            "Поклади, де взяв, — і йди собі.",
            "Ще крок — і дзьобну в око.",
        });
        static readonly string[] MuninPeckSrc = Lang.Keys(new string[]
        {
            "Руки геть від могили, падлюко!",
            "Ще раз — і ляжеш поруч!",
            "Це не твій мотлох, щур!",
            "Нишпориш по мерцях? На!",
        });

        static readonly MethodInfo AddAt = AccessTools.Method(typeof(Inventory), "AddItem",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });

        internal static void Add(TombStone t) { if (t != null && !Graves.Contains(t)) Graves.Add(t); }

        // a stone's deceased (0 for one without an owner, or when the owner's id hasn't come through yet)
        internal static long OwnerOf(TombStone t)
        {
            var zv = t != null ? t.GetComponent<ZNetView>() : null;
            // A stone whose ZDO is not valid yet reads as ownerless (0), just like one that really
            // has no owner.
            return zv != null && zv.IsValid() ? zv.GetZDO().GetLong(OwnerKey, 0) : 0;
        }

        internal static void Tick()
        {
            // The check runs once per SeeEvery (1 s by default) instead of every frame. _next is
            // advanced before the dedicated-server test, so a server also rechecks only this
            // often.
            if (Time.time < _next) return;
            _next = Time.time + SeeEvery;

            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            var cam = Utils.GetMainCamera();
            var me = Player.m_localPlayer;
            if (cam == null && me == null) return;
            // The camera position comes first, so graves are seen from where the view is, even
            // when that is away from the player.
            Vector3 at = cam != null ? cam.transform.position : me.transform.position;

            Seen.Clear();
            for (int i = Graves.Count - 1; i >= 0; i--)
            {
                var t = Graves[i];
                if (t == null) { Graves.RemoveAt(i); continue; }
                // Distances are compared squared, 70² = 4900, to avoid a square root per grave.
                if ((t.transform.position - at).sqrMagnitude > ViewRange * ViewRange) continue;
                var zv = t.GetComponent<ZNetView>();
                var c = t.GetComponent<Container>();
                if (zv == null || !zv.IsValid() || c == null || c.GetInventory() == null) continue;
                long owner = zv.GetZDO().GetLong(OwnerKey, 0);

                int slot = 0;
                foreach (var item in c.GetInventory().GetAllItems())
                {
                    if (!RavenItem.IsRaven(item, out bool munin) || !RavenSeat.WasWorn(item)) continue;
                    // who this bird is, stable across a relog; a raven without an id is keyed by its slot
                    string kid = Backup.Id(item);
                    // The fallback key counts only worn ravens, so it can shift when another raven
                    // in the same box is added or taken out. A bird with such a key can then be
                    // dropped and remade in one check.
                    if (string.IsNullOrEmpty(kid)) kid = (munin ? "m" : "h") + slot;
                    // The stone's uid is part of the key, so the same raven id in two graves gives
                    // two separate birds.
                    string key = zv.GetZDO().m_uid + "/" + kid;
                    Seen.Add(key);
                    // If the bird's object was destroyed, the stored reference compares equal to
                    // null, so a fresh bird is made in its place.
                    if (Birds.TryGetValue(key, out var gb) && gb != null)
                    {
                        // the item may have been replaced in the box — the bird follows the current one
                        gb.Item = item;
                    }
                    else
                    {
                        gb = GraveBird.Make(t, item, munin, owner, kid, slot);
                        if (gb != null) Birds[key] = gb;
                    }
                    slot++;
                }
            }
            // a bird whose raven is no longer in the box — hand it over or let it fly
            Drop.Clear();
            // Birds cannot be removed while it is being enumerated, so the stale keys are gathered
            // into Drop first and removed in the second loop.
            foreach (var k in Birds) if (!Seen.Contains(k.Key)) Drop.Add(k.Key);
            foreach (var k in Drop)
            {
                var b = Birds[k];
                Birds.Remove(k);
                if (b == null) continue;
                // A grave that has left the view range counts as unseen, not as emptied. Its bird
                // is destroyed without a hand-over or a fly-off, so walking away from a grave
                // never sends the raven home.
                if (b.Grave != null && (b.Grave.transform.position - at).sqrMagnitude > ViewRange * ViewRange)
                { Object.Destroy(b.gameObject); continue; } // out of range: removed silently
                Gone(b);
            }
        }

        // the raven is no longer on its grave box
        static void Gone(GraveBird b)
        {
            var owner = PerchView.PlayerOf(b.Owner);
            // Any of three cases sends the bird off instead of home: the owner is not loaded, is
            // dead, or is at or beyond HandRange (30 m by default). The reason passed to Puff
            // names which case applied.
            if (owner == null || owner.IsDead() || Vector3.Distance(owner.transform.position, b.transform.position) >= HandRange)
            { Perches.Puff(b.gameObject, b.Munin, owner == null ? "out of its grave, its owner not here" : owner.IsDead() ? "out of its grave, its owner dead" : "out of its grave, its owner too far"); return; }

            // ShoulderTaken is checked before the drawn model. For the local player, his own raven
            // already back on the seat does not count as taken, so the next line can still puff
            // the bird instead of making it leave.
            if (ShoulderTaken(owner, b)) { b.LeaveUp(); return; } // another raven sits on his shoulder — this one is no longer his
            if (Shoulder.ModelOf(owner, b.Munin) != null) { Perches.Puff(b.gameObject, b.Munin, "out of its grave, already drawn on the shoulder"); return; }

            b.HandOver();
        }

        // his shoulder already holds a raven: for the local player, a worn raven other than
        // the one from the grave; otherwise any raven drawn on his shoulder
        static bool ShoulderTaken(Player owner, GraveBird b)
        {
            if (owner == Player.m_localPlayer)
            {
                var wore = RavenSeat.On(owner, b.Munin);
                // Only a worn raven of the same kind blocks the hand-over, and only when its id
                // differs from this bird's. The bird's own raven already on the seat does not
                // block it.
                if (wore != null) return Backup.Id(wore) != b.RavenId;
            }
            return Shoulder.ModelOf(owner, b.Munin) != null;
        }

        // His raven from this grave is back with him — the bird on the grave box is released:
        // it flies off if a raven is already drawn on his shoulder, otherwise it is handed over.
        internal static void HandOff(Player p, ItemDrop.ItemData item)
        {
            string id = Backup.Id(item);
            if (p == null || string.IsNullOrEmpty(id)) return;
            string key = null;
            foreach (var kv in Birds)
                if (kv.Value != null && kv.Value.RavenId == id && kv.Value.Owner == p.GetPlayerID()) { key = kv.Key; break; }
            if (key == null) return;
            var b = Birds[key];
            Birds.Remove(key);
            // The bird is removed from Birds before it leaves. The next Tick therefore won't also
            // treat it as gone and hand it over a second time.
            if (Shoulder.ModelOf(p, b.Munin) != null) b.LeaveUp();
            else b.HandOver();
        }

        // this grave's bird of the given kind, or else any other bird on it
        static GraveBird BirdAt(TombStone t, bool munin)
        {
            GraveBird other = null;
            foreach (var b in Birds.Values)
                if (b != null && b.Grave == t)
                {
                    if (b.Munin == munin) return b;
                    other = b;
                }
            return other;
        }

        // the kinds of the ravens the grave holds, worn or not
        static List<bool> RavensIn(TombStone t)
        {
            var r = new List<bool>(2);
            var c = t != null ? t.GetComponent<Container>() : null;
            if (c == null || c.GetInventory() == null) return r;
            foreach (var item in c.GetInventory().GetAllItems())
                if (RavenItem.IsRaven(item, out bool munin)) r.Add(munin);
            return r;
        }

        // a grave that isn't his own — an ownerless stone counts as nobody's, not a stranger's
        static bool Foreign(TombStone t, Player p)
        {
            long o = OwnerOf(t);
            // An owner id of 0 means the stone has no owner or its id has not come through yet.
            // Either way the grave is not foreign, so no peck and no refusal happen until the real
            // id arrives.
            return p != null && o != 0 && o != p.GetPlayerID();
        }

        static string[] HuginPeck { get { return Lang.Pool(HuginPeckSrc); } }
        static string[] MuninPeck { get { return Lang.Pool(MuninPeckSrc); } }

        // Thief's peck: the local player touched a foreign grave holding ravens. Shown locally,
        // and to the others over one routed RPC.
        internal static void Touched(TombStone t, Player p)
        {
            if (t == null || p == null || p != Player.m_localPlayer) return;
            if (p.IsDead() || !Foreign(t, p)) return;
            var bs = RavensIn(t);
            // The 0.8 s guard is shared by all graves, so one touch that fires several times still
            // deals a single peck.
            if (bs.Count == 0 || Time.time - _peckAt < 0.8f) return;
            _peckAt = Time.time;
            // a lone raven pecks itself; of two, Munin is the likelier one
            bool munin = bs.Count == 1 ? bs[0] : Random.value < 0.6f;

            // With the default PeckShare of 0.2, a player with 125 max hp loses 25 hp per peck.
            // Health is set directly, so armour and resistances do not apply.
            float dmg = p.GetMaxHealth() * PeckShare;
            p.SetHealth(p.GetHealth() - dmg);
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, p.GetTopPoint(), dmg, true);
            PeckSeen(t, p, munin);
            PlayerReact.Ear(p, munin);
            var lines = munin ? MuninPeck : HuginPeck;
            RavenMsg.Center(p, Plugin.RavenName(munin) + ": «" + lines[Random.Range(0, lines.Length)] + "»");

            var zv = t.GetComponent<ZNetView>();
            if (ZRoutedRpc.instance == null || zv == null || !zv.IsValid()) return;
            var pkg = new ZPackage();
            pkg.Write(zv.GetZDO().m_uid);
            pkg.Write(p.GetZDOID());
            pkg.Write(munin);
            // Target 0 sends the RPC to every peer. Each receiver ignores its own session in
            // OnPeck.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, PeckRpc, pkg);
        }

        // the caw from the grave's bird (or the stone itself), and the bird swoops at the thief
        static void PeckSeen(TombStone t, Player p, bool munin)
        {
            var b = BirdAt(t, munin);
            var from = b != null ? b.transform : t.transform;
            ScreamFx.CawAt(from, from.position + Vector3.up * 0.2f, munin ? 0.85f : 1.3f);
            if (b != null) b.Swoop(p);
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(PeckRpc, OnPeck);
        }

        // another client's peck: shown on the matching tombstone, and the grave's owner takes note of the thief
        static void OnPeck(long sender, ZPackage pkg)
        {
            // The sender already showed the peck locally in Touched. Replaying it here would caw
            // and swoop twice.
            if (sender == ZDOMan.GetSessionID()) return;
            ZDOID uid = pkg.ReadZDOID();
            ZDOID who = pkg.ReadZDOID();
            bool munin = pkg.ReadBool();
            TombStone t = null;
            // Only graves this client has registered through Add can be matched by uid.
            foreach (var g in Graves)
            {
                var zv = g != null ? g.GetComponent<ZNetView>() : null;
                if (zv != null && zv.IsValid() && zv.GetZDO().m_uid == uid) { t = g; break; }
            }
            if (t == null) return; // our side doesn't know this stone yet — silence, not an error
            Player other = null;
            foreach (var q in Player.GetAllPlayers())
                if (q != null && q.GetZDOID() == who) { other = q; break; }
            if (other != null) PeckSeen(t, other, munin);
            // Only the owner of the grave records the visitor, and only when that player is loaded
            // on this client.
            if (other != null && Player.m_localPlayer != null && OwnerOf(t) == Player.m_localPlayer.GetPlayerID()) People.OnGrave(other);
        }

        // the tombstone owning this inventory, if it is a foreign grave
        internal static TombStone ForeignGraveOf(Inventory inv)
        {
            if (inv == null) return null;
            foreach (var t in Graves)
            {
                if (t == null) continue;
                var c = t.GetComponent<Container>();
                // The first grave whose box is this inventory decides the result. A grave that is
                // not foreign ends the search with null, not with a later match.
                if (c != null && c.GetInventory() == inv) return Foreign(t, Player.m_localPlayer) ? t : null;
            }
            return null;
        }

        // the inventory is a grave box that isn't a stranger's
        internal static bool OwnGrave(Inventory inv)
        {
            if (inv == null) return false;
            foreach (var t in Graves)
            {
                if (t == null) continue;
                var c = t.GetComponent<Container>();
                if (c != null && c.GetInventory() == inv) return !Foreign(t, Player.m_localPlayer);
            }
            return false;
        }

        // Out of the player's own grave: every item in it is offered to the raven seat.
        internal static void RavensOut(Inventory from)
        {
            var me = Player.m_localPlayer;
            if (me == null || !OwnGrave(from)) return;
            // The items are copied into a new list because FromGrave may take items out of the box
            // while the loop runs.
            foreach (var item in new List<ItemDrop.ItemData>(from.GetAllItems()))
                RavenSeat.FromGrave(me, from, item);
        }

        // A raven moving out of a foreign grave box is kept there; true means the move is refused.
        internal static bool Keeps(Inventory to, ItemDrop.ItemData item)
        {
            if (!RavenItem.IsRaven(item, out bool munin)) return false;
            foreach (var t in Graves)
            {
                var c = t != null ? t.GetComponent<Container>() : null;
                var inv = c != null ? c.GetInventory() : null;
                // inv != to skips the target box, so a raven being moved inside one grave's own
                // box is not refused.
                if (inv != null && inv != to && inv.ContainsItem(item))
                {
                    // The raven's own grave decides: a raven from a grave that is not foreign
                    // moves freely.
                    if (!Foreign(t, Player.m_localPlayer)) return false;
                    NoTaking(munin); return true;
                }
            }
            return false;
        }

        // the message that a stranger's raven can't be taken
        internal static void NoTaking(bool munin)
        {
            var me = Player.m_localPlayer;
            if (me != null) RavenMsg.Center(me, Lang.F("{0} не дасться: з чужої могили ворона не взяти.", Plugin.RavenName(munin)));
        }

        // "Take all" out of a foreign grave: everything that isn't a raven moves, the ravens stay.
        // Returns false to swallow the game's own call. Taking all out of the player's own grave
        // also brings his ravens out.
        internal static bool TakeAllBut(Inventory to, Inventory from)
        {
            if (to == null || from == null) return true;
            if (ForeignGraveOf(from) == null)
            { if (Player.m_localPlayer != null && to == ((Humanoid)Player.m_localPlayer).GetInventory()) RavensOut(from); return true; }
            var others = new List<ItemDrop.ItemData>();
            var rest = new List<ItemDrop.ItemData>();
            bool any = false, munin = false;
            foreach (var item in from.GetAllItems())
            {
                // With several ravens, the message names the kind of the last one found.
                if (RavenItem.IsRaven(item, out bool m)) { any = true; munin = m; }
                else others.Add(item);
            }
            // A foreign grave with no ravens is left to the game's own take-all.
            if (!any) return true;
            foreach (var item in others)
            {
                bool ok = false;
                // The reflected AddItem overload puts the item back at the same grid cell it had
                // in the grave. A missing method or a failed call counts as "didn't fit".
                if (AddAt != null) { try { ok = (bool)AddAt.Invoke(to, new object[] { item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, false }); } catch { ok = false; } }
                if (ok) from.RemoveItem(item); else rest.Add(item); // one that doesn't fit its old spot goes anywhere free
            }
            // Items that fit nowhere stay in the grave, and the game's take-all is still
            // swallowed.
            foreach (var item in rest) if (to.AddItem(item)) from.RemoveItem(item);
            InvRedraw.Changed(to); InvRedraw.Changed(from);
            NoTaking(munin);
            return false;
        }

        // the owner's nearest grave within range
        internal static TombStone OwnGraveNear(long owner, Vector3 at, float range)
        {
            // Comparing squared distances avoids a square root. Starting from range² means a grave
            // exactly at the range still counts.
            TombStone best = null; float bd = range * range;
            foreach (var t in Graves)
            {
                if (t == null || OwnerOf(t) != owner) continue;
                float d = (t.transform.position - at).sqrMagnitude;
                if (d <= bd) { bd = d; best = t; }
            }
            return best;
        }
        internal static bool HasBird(TombStone t)
        {
            foreach (var b in Birds.Values) if (b != null && b.Grave == t) return true;
            return false;
        }
    }
}
