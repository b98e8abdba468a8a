using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

// A resident keeps his own settlement going when nobody tells him to.
//
// MEND — walk over to a damaged piece and bring it back up. The resident takes a hammer in hand and
// repairs: the swing animation and Piece.Repair are the game's own. The hammer leaves his bag the moment
// he is done.
//
// TEND — a tamed beast inside the base that is hungry, or a feeder running low on either of its two foods:
// fetch what it eats out of the base's chests and put it into the feeder, or down in front of the beast.
static class NpcChores
{
    /// <summary>
    /// Seconds a base's scan is reused before the pieces, beasts and feeders are looked over again.
    /// </summary>
    const float Again = 30f;
    const float MendLow = 0.9f;     // below this a piece needs mending
    const float FeederLow = 3f;     // under this many of either food and the feeder is short
    const float NoWayMost = 4f;     // unreachable pieces in a row before mending lets go

    // What a base needs, kept by base for half a minute.
    static readonly Dictionary<string, Needs> Seen = new Dictionary<string, Needs>();
    /// <summary>
    /// One scan of a base. Broken is also a work list: Mending removes each piece it picks, so a
    /// piece is offered once per scan.
    /// </summary>
    sealed class Needs
    {
        public float At;
        public readonly List<WearNTear> Broken = new List<WearNTear>();
        public readonly List<Character> Hungry = new List<Character>();
        public readonly List<FeederView> Feeders = new List<FeederView>();
    }

    internal static NpcMind.Plan Plan(string chore) => new NpcMind.Plan { Kind = NpcMind.Task.Chore, Pose = chore };
    internal const string Mend = "mend";
    internal const string Tend = "tend";
    const string HammerKey = "RavenWatch_npcHammer";

    // Every piece of the base below MendLow, as of the last scan.
    static object _world;
    internal static List<WearNTear> Broken(NpcBase b)
    {
        if (b == null || !b.Ready) return new List<WearNTear>();
        return Of(b).Broken;
    }

    static Needs Of(NpcBase b)
    {
        // The cache is keyed on base position only, so scans from a previous world must not
        // survive a world change; comparing by reference catches a new ZNet.instance.
        if (!ReferenceEquals(_world, ZNet.instance)) { Seen.Clear(); _world = ZNet.instance; }   // a new world is every base again
        // Key is the base centre rounded to whole metres, e.g. (12.4, 7, -3.6) gives "12,-4"; two
        // bases whose centres round alike share one entry.
        string key = Mathf.RoundToInt(b.Centre.x) + "," + Mathf.RoundToInt(b.Centre.z);
        // Within Again seconds the same Needs object is returned, including any pieces Mending has
        // already taken off its Broken list.
        if (Seen.TryGetValue(key, out Needs old) && Time.time - old.At < Again) return old;
        Needs n = new Needs { At = Time.time };
        if (b.Wears != null)
            foreach (WearNTear w in b.Wears) if (w != null && w.GetHealthPercentage() < MendLow) n.Broken.Add(w);
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && c.IsTamed() && b.Inside(c.transform.position) && c.GetComponent<Tameable>() is Tameable t && t.IsHungry())
                n.Hungry.Add(c);
        foreach (FeederView f in FeederView.All)
            if (f != null && f.Box != null && b.Holds(f.transform.position)) n.Feeders.Add(f);
        // A crude bound: past 50 bases the whole cache is dropped and every base is scanned afresh
        // on its next ask.
        if (Seen.Count > 50) Seen.Clear();
        return Seen[key] = n;
    }

    // Whether there is anything for this resident to do on his base.
    internal static bool CanMend(NpcResident r)
    {
        NpcBase b = r.Base;
        if (b == null || !b.Ready) return false;
        // Health is checked again here because a piece may have been repaired since the scan.
        return Of(b).Broken.Exists(w => w != null && w.GetHealthPercentage() < MendLow);
    }

    internal static bool CanTend(NpcResident r)
    {
        NpcBase b = r.Base;
        if (b == null || !b.Ready) return false;
        Needs n = Of(b);
        // A hungry beast only counts if a reachable chest holds something it eats; hunger alone is
        // not work.
        foreach (Character c in n.Hungry) if (c != null && Food(b, r.transform.position, c, out _, out _)) return true;
        foreach (FeederView f in n.Feeders)
            if (f != null && FeederShort(f, out bool short_) && RavenFood(b, r.transform.position, f, short_, out _, out _)) return true;
        return false;
    }

    // -------------------------------------------------------------------- shared nearby

    // The chests inside the base a resident may take from: placed pieces, not private, not a feeder's own
    // box, and not open in someone's hands.
    static IEnumerable<Container> Chests(NpcBase b, Vector3 me)
    {
        // Feeders' own boxes are left out so a resident never takes food out of one feeder to fill
        // another.
        foreach (Container c in NpcWorker.InBaseOf<Container>(b, me))
            if (c != null && c.GetComponent<Piece>() != null && c.m_privacy != Container.PrivacySetting.Private
                && c.GetComponent<FeederView>() == null && !c.IsInUse()) yield return c;
    }

    // The first thing in the base's chests that this beast eats, and the chest it is in.
    static bool Food(NpcBase b, Vector3 me, Character beast, out ItemDrop.ItemData item, out Container from)
    {
        item = null; from = null;
        MonsterAI ai = beast.GetComponent<MonsterAI>();
        // A beast with no consume list can never be fed, so no chest is searched for it.
        if (ai == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0) return false;
        foreach (Container c in Chests(b, me))
            foreach (ItemDrop.ItemData d in c.GetInventory().GetAllItems())
                if (Eats(ai, d)) { item = d; from = c; return true; }
        return false;
    }

    static bool Eats(MonsterAI ai, ItemDrop.ItemData it)
    {
        foreach (ItemDrop d in ai.m_consumeItems)
            if (d != null && d.m_itemData.m_shared.m_name == it.m_shared.m_name) return true;
        return false;
    }

    // Does this feeder need filling, and which of its two foods is it shorter of.
    static bool FeederShort(FeederView f, out bool meat)
    {
        // "have" counts stacks that fill the true side, "eats" those that fill the false side; an
        // item counted for the first is not counted for the second.
        float have = 0, eats = 0;
        foreach (ItemDrop.ItemData d in f.Box.GetInventory().GetAllItems())
        {
            if (Feeder.FillOf(true, d) > 0) have += d.m_stack;
            else if (Feeder.FillOf(false, d) > 0) eats += d.m_stack;
        }
        // The out flag names the side with fewer items; on a tie it is false.
        meat = have < eats;
        // Short when either side is under FeederLow, e.g. 5 and 2 is short, 3 and 3 is not.
        return have < FeederLow || eats < FeederLow;
    }

    // The food the feeder is shorter of from the chests first, then the other.
    static bool RavenFood(NpcBase b, Vector3 me, FeederView f, bool meat, out ItemDrop.ItemData item, out Container from)
    {
        item = null; from = null;
        // Pass 0 looks for the side the feeder is shorter of, pass 1 flips to the other side, so
        // any food that fits at all is found.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (Container c in Chests(b, me))
                foreach (ItemDrop.ItemData d in c.GetInventory().GetAllItems())
                    if (Feeder.FillOf(meat, d) > 0) { item = d; from = c; return true; }
            meat = !meat;
        }
        return false;
    }

    // -------------------------------------------------------------------- MEND

    // One step of the chore; returns whether it is finished.
    internal static bool Step(NpcMind m, NpcMind.Plan p, float dt)
    {
        NpcActor a = m.Actor;
        NpcResident r = a != null ? a.Resident : null;
        // A resident without a ready base, or an actor no longer a resident, ends the chore at
        // once.
        if (r == null || !NpcResident.Is(a) || !r.Base.Ready) return true;

        if (p.Pose == Mend) return Mending(m, a, r, p, dt);
        if (p.Pose == Tend) return Tending(m, a, r, p, dt);
        return true;
    }

    // Stage 0: decide — one piece to go for, or finished. 1: walk to it. 2: the hammer up and the swings.
    static bool Mending(NpcMind m, NpcActor a, NpcResident r, NpcMind.Plan p, float dt)
    {
        if (p.Stage == 0)
        {
            // Tries counts finished repairs in this plan; after three the chore ends even if more
            // pieces are damaged.
            if (p.Tries >= 3f) return true;                       // three repairs is a tidy-up, not a career
            if (Time.time < p.Hand) { m.Halt(); return false; }   // a piece nobody could stand at does not get walked to every second
            WearNTear best = null;
            float bd = float.MaxValue;
            foreach (WearNTear w in Of(r.Base).Broken)
            {
                if (w == null || w.GetHealthPercentage() >= MendLow) continue;
                float d = (w.transform.position - m.transform.position).sqrMagnitude;
                if (d < bd)
                {
                    bd = d; best = w;
                }
            }
            if (best == null) return true;
            // Removed before the reach checks, so an unreachable piece is not picked again until
            // the next scan replaces the list.
            Of(r.Base).Broken.Remove(best);

            // A piece taken off the list is not tried again until the next scan. One he cannot reach — no
            // path to where he would stand and no door toward it either — is skipped; four of those in a
            // row and the mending lets go.
            {
                Vector3 stand = Stand(best.transform.position, r.Base.Centre);
                // More than 4 m above the ground spot, e.g. a roof beam, is skipped without
                // counting toward NoWayMost.
                if (best.transform.position.y - stand.y > 4f) return false; // out of reach vertically: the hammer is not for this piece
                // A piece is unreachable only when both the path check and any door toward the
                // spot fail; without pathfinding every piece is treated as reachable.
                if (Pathfinding.instance != null && !NpcWalk.Have(m.transform.position, stand)
                    && NpcDoors.Toward(m.transform.position, stand, NpcKit.Walker, null, null) == null)
                {
                    p.Hand = Time.time + 1f;                                // and a short spell before he asks again, whoever asks
                    if ((p.Count += 1f) >= NoWayMost)
                    {
                        Npcs.Log(a.Id + ": no way to " + NoWayMost + " damaged pieces in a row — its mending let go");
                        return true;                                        // and no more hammering at the whole list this pass; the count resets at the next fit piece
                    }
                    return false;
                }
                // A reachable piece breaks the run of unreachable ones.
                p.Count = 0f;
                p.Who = NpcKit.IdOf(best);
                p.To = stand;
                p.Look = best.transform.position;   // he faces the piece from where he comes to stand
                p.Stage = 1;
                m.NewGoal();
                return false;
            }
        }

        GameObject gGo = NpcKit.Find(p.Who);
        WearNTear w2 = gGo != null ? gGo.GetComponent<WearNTear>() : null;
        // Checked every step after stage 0, so if the piece is gone or already near full health he
        // drops the hammer and picks another.
        if (w2 == null || w2.GetHealthPercentage() >= 0.999f)    // one already done by another hand
        {
            Hammer(a, false);
            p.Stage = 0;
            return false;
        }

        if (p.Stage == 1)
        {
            m.Status = Lang.K("іде лагодити");
            if (!m.Walk(dt, p.To, 1.2f)) return false;
            p.Stage = 2;
            // Since and Clock time the swings: a swing fires whenever the time since arrival has
            // passed Clock, and Clock then steps up by 1.3.
            p.Since = Time.time;
            p.Clock = 0f;
            Hammer(a, true);                 // only once he is there
        }

        m.Halt();
        m.Face(p.Look);
        m.Status = Lang.K("лагодить");
        // Waits until the next swing time, e.g. with Clock 2.6 the third swing comes 2.6 s after
        // arrival.
        if (Time.time - p.Since < p.Clock) return false;

        // A swing about every 1.3 s with the held weapon's attack animation; on the fourth the piece is
        // repaired.
        p.Clock += 1.3f;
        Humanoid h = a.GetComponent<Humanoid>();
        ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
        ZSyncAnimation anim = a.GetComponent<ZSyncAnimation>();
        if (anim != null && weapon != null && !string.IsNullOrEmpty(weapon.m_shared.m_attack.m_attackAnimation))
            anim.SetTrigger(weapon.m_shared.m_attack.m_attackAnimation);
        // Clock runs 1.3, 2.6, 3.9, 5.2, so only the fourth swing takes it to 4 or more and
        // reaches the repair.
        if (p.Clock < 4f) return false;

        if (w2.Repair())
        {
            Piece piece = w2.GetComponent<Piece>();
            if (piece != null) piece.m_placeEffect.Create(w2.transform.position, w2.transform.rotation, null, 1f, -1, default);
            Npcs.Log(a.Id + ": mended " + Utils.GetPrefabName(w2.gameObject));
        }
        Hammer(a, false);
        p.Tries++;
        p.Stage = 0;
        if (p.Tries == 1f && Random.value < 0.4f) NpcChatter.Mutter(a, Mend);   // one remark a visit, not one a hammer
        return false;
    }

    // Where a resident stands to mend a piece: a little way from it toward the base's centre, on the ground.
    static Vector3 Stand(Vector3 at, Vector3 centre)
    {
        Vector3 toward = centre - at;
        toward.y = 0f;
        // 1.6 m horizontally toward the centre; a piece within 0.1 m of the centre keeps its own
        // spot since the direction is undefined.
        Vector3 spot = at + (toward.sqrMagnitude > 0.01f ? toward.normalized * 1.6f : Vector3.zero);
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out float ground)) spot.y = ground;
        return spot;
    }

    // Who each tending resident is carrying food to.
    static readonly Dictionary<NpcMind, Character> _beast = new Dictionary<NpcMind, Character>();
    static readonly Dictionary<NpcMind, FeederView> _feeder = new Dictionary<NpcMind, FeederView>();

    // A mind that never finishes its chore would otherwise stay in the maps for good.
    static void Keep()
    {
        if (_beast.Count > 50) _beast.Clear();
        if (_feeder.Count > 50) _feeder.Clear();
    }

    internal static void Hammer(NpcActor a, bool on) => Hold(a, on ? "Hammer" : null);

    internal static void Hold(NpcActor a, string prefabName)
    {
        Humanoid h = a.GetComponent<Humanoid>();
        if (h == null || ObjectDB.instance == null) return;
        // The key marks the item this code gave, so the resident's own gear is never taken out of
        // his bag.
        const string K = HammerKey;
        ItemDrop.ItemData held = null;
        foreach (ItemDrop.ItemData d in h.GetInventory().GetAllItems())
            if (d.m_customData != null && d.m_customData.ContainsKey(K)) { held = d; break; }
        // Not the one asked for: away with it.
        if (held != null && prefabName != null && held.m_customData[K] != prefabName)
        {
            h.UnequipItem(held, false);
            h.GetInventory().RemoveItem(held);
            held = null;
        }
        if (prefabName != null)
        {
            // Already holding the one asked for: only equip it again if it was put away, so
            // repeated calls add no copies.
            if (held != null) { if (!h.IsItemEquiped(held)) h.EquipItem(held, false); return; }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            // Cloned from the prefab's data and tagged, so the new item can be found and removed
            // later.
            ItemDrop.ItemData mine = drop.m_itemData.Clone();
            mine.m_dropPrefab = prefab;
            mine.m_customData[K] = prefabName;
            if (h.GetInventory().AddItem(mine)) h.EquipItem(mine, false);
        }
        else
        {
            if (held == null) return;
            h.UnequipItem(held, false);
            h.GetInventory().RemoveItem(held);
            NpcGear.AtEase(a, h);            // whatever the resident carries for himself, back in his hand
        }
    }

    // -------------------------------------------------------------------- TEND

    // Stage 0: decide who is in need, and what to carry and from where. 1: walk to the chest and take the
    // food out of it. 2: carry it over and put it down.
    static bool Tending(NpcMind m, NpcActor a, NpcResident r, NpcMind.Plan p, float dt)
    {
        Needs n = Of(r.Base);
        if (p.Stage == 0)
        {
            foreach (Character c in n.Hungry)
            {
                if (c == null || c.IsDead()) continue;
                if (!Food(r.Base, m.transform.position, c, out var item, out var from)) continue;
                p.Who = NpcKit.IdOf(from);
                p.Home = c.transform.position;
                p.Food = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                // For a beast up to 2 items are taken, for a feeder up to 5; after stage 1 Count
                // holds what was actually taken.
                p.Count = 2f;
                p.Stage = 1;
                Keep();
                _beast[m] = c;
                m.NewGoal();
                return false;
            }
            foreach (FeederView f in n.Feeders)
            {
                if (f == null || !FeederShort(f, out bool meat)) continue;
                if (!RavenFood(r.Base, m.transform.position, f, meat, out var item, out var from)) continue;
                p.Who = NpcKit.IdOf(from);
                p.Home = f.transform.position;
                p.Food = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                p.Count = 5f;
                p.Stage = 1;
                Keep();
                _feeder[m] = f;
                m.NewGoal();
                return false;
            }
            return true;
        }

        // Stage 1: fetch from the chest — one a player has open is left alone.
        if (p.Stage == 1)
        {
            GameObject chestObj = NpcKit.Find(p.Who);
            Container chest = chestObj != null ? chestObj.GetComponentInChildren<Container>() : null;
            // A chest gone since planning, or food with no prefab name recorded, ends the chore.
            if (chest == null || p.Food.Length == 0) return true;
            m.Status = Lang.K("бере їжу");
            if (!m.Walk(dt, chest.transform.position, 1.8f)) return false;
            // NpcLid.Mine lets him go on with a chest he opened himself; any other user makes him
            // give up.
            if (chest.IsInUse() && !NpcLid.Mine(chest, m.Actor)) return true; // a player opened his chest
            if (!m.Open(chest, 1.2f)) return false;                           // and the lid first
            int taken = 0;
            // Iterated over a copy because RemoveItem changes the inventory being walked.
            foreach (ItemDrop.ItemData d in new List<ItemDrop.ItemData>(chest.GetInventory().GetAllItems()))
            {
                if (taken >= p.Count) break;
                if (d.m_dropPrefab == null || d.m_dropPrefab.name != p.Food) continue;
                // Takes only what is still owed, e.g. Count 5 with stacks of 3 and 4 takes 3 then
                // 2.
                int take = Mathf.Min((int)p.Count - taken, d.m_stack);
                chest.GetInventory().RemoveItem(d, take);
                taken += take;
            }
            if (taken == 0) return true;
            p.Count = taken;
            p.Stage = 2;
            m.Face(chest.transform.position);
            m.NewGoal();
            return false;
        }

        // Stage 2: to the beast or the feeder, and the food put down.
        _beast.TryGetValue(m, out Character beast);
        _feeder.TryGetValue(m, out FeederView feeder);
        // Goes to the live position of the beast or feeder; if the map entry was lost it goes to
        // where the target stood when planned.
        Vector3 to = beast != null ? beast.transform.position : (feeder != null ? feeder.transform.position : p.Home);
        m.Status = beast != null ? Lang.K("несе їжу звірові") : Lang.K("несе їжу воронам");
        if (!m.Walk(dt, to, beast != null ? 2f : 1.6f)) return false;
        m.Face(to);
        Give(a, p, beast, feeder);
        _beast.Remove(m);
        _feeder.Remove(m);
        if (Random.value < 0.4f) NpcChatter.Mutter(a, beast != null ? "tend_beast" : "tend_ravens"); // a few words, now and then
        return true;
    }

    // Put the food down: into the feeder's box by hand, or onto the ground in front of the beast.
    static void Give(NpcActor a, NpcMind.Plan p, Character beast, FeederView feeder)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(p.Food) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        int n = (int)p.Count;
        // Count is zeroed before anything else, so a second call, such as from Left, gives nothing
        // twice.
        p.Stage = 3;
        p.Count = 0;
        if (drop == null || n <= 0) return;

        if (feeder != null && feeder.Box != null)
        {
            ZNetView nz = feeder.Box.GetComponent<ZNetView>();
            if (nz != null && nz.IsValid() && !feeder.Box.IsInUse())
            {
                // The box is only written to once this client owns it; if the claim has not taken
                // yet the food is dropped on the ground instead.
                if (!nz.IsOwner()) nz.ClaimOwnership();
                ItemDrop.ItemData stack = drop.m_itemData.Clone();
                stack.m_dropPrefab = prefab;
                stack.m_stack = n;
                if (nz.IsOwner() && feeder.Box.GetInventory().AddItem(stack))
                {
                    Npcs.Log(a.Id + ": put " + n + " " + p.Food + " into a feeder");
                    return;
                }
            }
            // Not there to be put into: it goes on the ground in front of him.
        }
        // One metre from the beast on the resident's side of it, or 0.8 m in front of him when
        // there is no beast.
        Vector3 at = beast != null ? beast.transform.position + (a.transform.position - (Vector3)beast.transform.position).normalized * 1.0f
                                   : a.transform.position + a.transform.forward * 0.8f;
        ItemDrop.ItemData loose = drop.m_itemData.Clone();
        loose.m_dropPrefab = prefab;
        ItemDrop.DropItem(loose, n, at + Vector3.up * 0.4f, Quaternion.identity);
        Npcs.Log(a.Id + ": put down " + n + " " + p.Food + (beast != null ? " for " + beast.m_name : ""));
    }

    // -------------------------------------------------------------------- shared

    // Whoever stops a chore midway leaves nothing of it behind: the hammer out of his bag, and food already
    // taken out of a chest put down where he stands.
    internal static void Left(NpcMind m, NpcMind.Plan p)
    {
        NpcActor a = m.Actor;
        if (a == null) return;
        // A mend cut off during the swings goes back to walking, so resuming starts the swings
        // again rather than counting as repaired.
        if (p.Pose == Mend) { Hammer(a, false); if (p.Stage == 2) p.Stage = 1; return; }   // a cut-off swing is not a repaired piece
        // Food already taken out of a chest is dropped where he stands rather than lost.
        if (p.Pose == Tend && p.Stage == 2 && p.Count > 0) { Give(a, p, null, null); p.Stage = 0; }
        _beast.Remove(m);
        _feeder.Remove(m);
    }
}
