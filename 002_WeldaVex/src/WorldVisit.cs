using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace WeldaVex;

// Wild ravens: while you roam, a raven that is free may take off and land on something nearby -
// a sign (reading its words to you), a berry bush (pecking), a fence, post, roof peak or portal,
// something small and shiny on the ground, still water (a drink), a beehive, or a tamed animal
// (on its back). It stays a while and flies back. Near your grave, in your bed and at sea on the
// mast it comes on its own. Not in a fight, not underground, not on a ship, not while swimming or
// sleeping, not on low health, and not right after an order.
internal static class WorldVisit
{
    // x,y,z,text-hash;... - the signs already read aloud
    internal const string SignsKey = "RavenWatch_signs";
    /// <summary>
    /// At most this many read signs are kept in the player's custom data; older entries are dropped
    /// first, so a sign read long ago can be read aloud again.
    /// </summary>
    private const int SignsKept = 80;
    internal const int Sign = 1;        // she reads it to you
    internal const int Berry = 2;       // she pecks at a bush
    internal const int Perch = 3;       // she sits on the rail and looks at you
    internal const int Shiny = 4;       // something small and bright lies near you on the ground

    internal static float Mul = 1f;
    internal static float MinMinutes = 10f;
    internal static float MaxMinutes = 20f;
    internal static float Radius = 15f;
    internal static float IndoorRadius = 12f;       // houses are close in: look less far
    internal static float StayMin = 25f, StayMax = 45f;
    internal static float AfterOrder = 60f;
    internal static float BerrySatiety = 3f;        // a peck keeps her a little
    internal static float PeckSeconds = 2.6f;       // one peck, before the wait for the next
    internal static float BerrySay = 0.5f, PeckEveryMin = 8f, PeckEveryMax = 12f;
    internal static float PerchSay = 0.3f, ShinySay = 0.7f;
    internal const int Grave = 5;
    internal const int Bed = 6;
    internal const int Mast = 7;
    internal static float GraveNear = 20f;          // how close the death point has to be
    internal static float WaterSay = 0.3f;
    internal const int Water = 8;
    internal const int Bees = 9;
    internal const int Beast = 10;
    internal static float BeastSay = 0.5f;
    internal static float BeesStay = 2.5f;          // and off she goes, laughing
    internal static float MastMin = 60f, MastMax = 150f, MastAgainMin = 240f, MastAgainMax = 480f;
    internal static float LandFar = 200f, LandNear = 140f, ShoreNear = 60f;  // how far to look for land / wet
    internal static float MastSay = 0.3f;
    internal static float MastAfterSail = 40f;

    // small, bright, worth a look: coin and the gems worth taking from a pile
    private static readonly HashSet<string> ShinyNames = new HashSet<string>
    { "Coins", "Amber", "AmberPearl", "Ruby", "SilverNecklace", "GemstoneRed", "GemstoneGreen",
      "GemstoneBlue", "Crystal", "Thunderstone" };

    private static readonly string[] PerchWords = { "fence", "pole", "post", "roof_top", "portal", "stake" };

    /// <summary>
    /// One slot per raven. A non-null slot means that raven is out on a visit, and every "is anyone
    /// out" check reads these two slots.
    /// </summary>
    private static readonly Stay[] Now = new Stay[2];       // [0] first raven, [1] Muninn
    /// <summary>
    /// _next below zero means no look has been scheduled yet. The first call to Schedule only sets
    /// a time and sends nobody out. _retry spaces out failed attempts, and _graveAt spaces out the
    /// grave, bed and mast checks.
    /// </summary>
    private static float _next = -1f, _retry, _graveAt;

    internal static bool Active(bool munin) { return Now[munin ? 1 : 0] != null; }

    internal static string Note(bool munin)
    {
        Stay s = Now[munin ? 1 : 0];
        if (s == null) return null;
        string what = s.Kind == Water ? Lang.T("до води напитися")
                    : s.Kind == Bees ? Lang.T("до вулика — ой")
                    : s.Kind == Beast ? Lang.T("подражнити звіра")
                    : s.Kind == Sign ? Lang.T("роздивитися табличку")
                    : s.Kind == Berry ? Lang.T("до куща з ягодами")
                    : s.Kind == Shiny ? Lang.T("до чогось блискучого")
                    : s.Kind == Grave ? Lang.T("до твоєї могили")
                    : s.Kind == Bed ? Lang.T("до тебе на ліжко")
                    : s.Kind == Mast ? Lang.T("на щоглу — дозорцем")
                    : Lang.T("посидіти поруч");
        return Lang.F("{0} полетів {1}. (Повернути — J)", Plugin.RavenName(munin), what);
    }

    internal static void Schedule(Player p)
    {
        if (p == null || Mul <= 0f) return;
        WorldNotice.Tick(p);
        WorldReact.Tick(p);
        if (Time.time >= _graveAt)
        {
            // The grave, bed and mast checks run at most every three seconds. They come before the
            // roaming timer, so they can send a raven out even while the timer is still waiting.
            _graveAt = Time.time + 3f;
            if (ToGrave(p) || ToBed(p) || ToMast(p)) return;
        }
        // The first call only sets the timer, so no raven leaves in the first moments after
        // loading.
        if (_next < 0f) { NextLook(); return; }
        if (Time.time < _next || Time.time < _retry) return;
        // The retry time is set before the checks can fail. A blocked attempt, such as during a
        // fight, waits 30 s before trying again instead of trying every frame.
        _retry = Time.time + 30f;
        if (!CanGo(p)) return;

        bool munin;
        if (!Pick(p, out munin)) return;
        Thing t = Find(p, munin);
        // The long timer is left untouched when nothing is found, so the next look comes after 120
        // s rather than after the full 10 to 20 minutes.
        if (t == null) { _next = Time.time + 120f; return; }     // nothing now - soon again

        // A new wait is drawn only when a visit really started. If placement fails, _next stays in
        // the past and the 30 s retry applies.
        if (Go(p, munin, t)) NextLook();
    }

    // who flies when both can: weighted by each one's chance to go out
    private static bool Pick(Player p, out bool munin)
    {
        bool s = Ready(p, false), m = Ready(p, true);
        // This covers the case where only Muninn is ready. Line 113 overwrites it when both are
        // ready.
        munin = m;
        if (!s && !m) return false;
        float rs = s ? Norov.OutChance(RavenSeat.On(p, false)) : 0f;
        float rm = m ? Norov.OutChance(RavenSeat.On(p, true)) : 0f;
        // A weighted draw between the two ravens. For example, with rs 0.2 and rm 0.6, Muninn is
        // chosen 75% of the time. If both chances are 0, the comparison 0 < 0 is false, so the
        // first raven goes.
        munin = s && m ? Random.value * (rs + rm) < rm : m;
        return true;
    }

    internal static string Force(Player p, bool munin)
    {
        if (p == null) return Lang.T("Нема гравця.");
        if (!CanGo(p)) return Lang.T("Зараз не можна (бій, під землею, корабель, сон, мало здоров'я або щойно був наказ).");
        if (!Ready(p, munin)) return Lang.F("{0} не готовий (не на плечі, спить, голодний, зайнятий).", Plugin.RavenName(munin));
        Thing t = Find(p, munin);
        if (t == null) return Lang.T("Поруч нема нічого, що його цікавить і що видно (табличка, кущ з ягодами, паркан чи стовп, блискуче, вода, вулик, ручна тварина).");
        return Go(p, munin, t) ? Lang.F("{0} летить: {1}.", Plugin.RavenName(munin), KindName(t)) : Lang.T("Не вийшло сісти туди.");
    }

    private static string KindName(Thing t)
    {
        switch (t.Kind)
        {
            case Sign: return Lang.F("табличка «{0}»", t.Text);
            case Berry: return Lang.T("кущ з ягодами");
            case Shiny: return Lang.T("щось блискуче");
            case Grave: return Lang.T("твоя могила");
            case Bed: return Lang.T("ліжко");
            case Mast: return Lang.T("щогла");
            case Water: return Lang.T("вода");
            case Bees: return Lang.T("вулик");
            case Beast: return Lang.T("звір");
            default: return Lang.T("посидіти");
        }
    }

    private static void NextLook()
    {
        // MinMinutes and MaxMinutes are converted to seconds here.
        float minutes = Random.Range(MinMinutes, MaxMinutes) * 60f;
        // Mul scales how often visits happen: 2 halves the wait and 0.5 doubles it. The 0.05 floor
        // caps the wait at 20 times the base. For example, 15 minutes becomes 300 minutes at the
        // floor.
        _next = Time.time + minutes / Mathf.Max(0.05f, Mul);
    }

    private static bool CanGo(Player p)
    {
        // Health01 is a 0 to 1 fraction, so a raven only goes out at half health or more. The last
        // condition keeps any visit from starting within AfterOrder seconds of the last order.
        return !p.IsDead() && !Senses.Underground && !Senses.Fight && !Senses.OnShip && !Senses.Swimming
            && !Senses.Sleeping && Senses.Health01 >= 0.5f && !Shoulder.Hovering(p)
            && Time.time - Outing.LastAt > AfterOrder;
    }

    private static bool Ready(Player p, bool munin)
    {
        // A raven already on a visit is never picked again until its slot is cleared.
        if (Now[munin ? 1 : 0] != null) return false;
        if (!Outing.ReadyRaven(p, munin)) return false;
        ItemDrop.ItemData it = RavenSeat.On(p, munin);
        // only when fed past the lowest zone and allowed to perch
        return it != null && Satiety.Zone(it) > 1 && Perches.WhyNot(p, munin, out _) == null;
    }

    // where you died, within reach: she sits on the stone, once per grave
    private static readonly HashSet<Vector3Int> GravesSat = new HashSet<Vector3Int>();
    /// <summary>
    /// This buffer is shared by the grave and bed scans. Colliders beyond 32 in the 4 m or 2.5 m
    /// sphere are silently ignored.
    /// </summary>
    private static readonly Collider[] Near = new Collider[32];
    private static int _mask;
    private static int _itemMask;

    // your own tombstone at the death point: she sits on top of it, unless a grave watch is already there
    private static bool ToGrave(Player p)
    {
        // Grave, bed and mast visits only start when both ravens are home, so at most one of these
        // special visits happens at a time.
        if (Now[0] != null || Now[1] != null || p.IsDead() || Senses.Fight || Senses.Underground || Game.instance == null) return false;
        PlayerProfile pr = Game.instance.GetPlayerProfile();
        if (pr == null || !pr.HaveDeathPoint()) return false;
        Vector3 dp = pr.GetDeathPoint();
        // Squared distances avoid a square root: 20 m becomes 400. Graves are keyed by whole
        // metres, so the same death point is never sat on twice in one session.
        if ((dp - p.transform.position).sqrMagnitude > GraveNear * GraveNear || GravesSat.Contains(Key(dp))) return false;    // once per grave
        int n = Physics.OverlapSphereNonAlloc(dp, 4f, Near, Mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            TombStone t = Near[i] != null ? Near[i].GetComponentInParent<TombStone>() : null;
            ZNetView zp = t != null ? t.GetComponent<ZNetView>() : null;
            // Only the tombstone whose ZDO "owner" equals this player's ID counts. Another
            // player's grave nearby is skipped.
            if (zp == null || !zp.IsValid() || zp.GetZDO().GetLong("owner", 0L) != p.GetPlayerID()) continue;
            // Another grave watch already sits on this stone, so the whole grave check gives up
            // rather than looking for a second stone.
            if (GraveRavens.HasBird(t)) return false;          // the watch already sits here
            if (SitHere.TopOf(Near[i], out Vector3 at) && SitHere.Free(at))
            {
                if (!Pick(p, out bool megr)) return false;
                // The grave is marked before Go. If placement then fails, this grave is still
                // counted as visited.
                GravesSat.Add(Key(dp));
                return Go(p, megr, new Thing { Kind = Grave, At = at, Root = t.transform });
            }
        }
        return false;
    }

    // the bed you lie in: she sits on its highest point while you sleep
    private static bool ToBed(Player p)
    {
        if (Now[0] != null || Now[1] != null || !p.InBed() || Senses.Fight) return false;
        int n = Physics.OverlapSphereNonAlloc(p.transform.position, 2.5f, Near, Mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Bed b = Near[i] != null ? Near[i].GetComponentInParent<Bed>() : null;
            if (b == null || !Highest(Near[i], out Vector3 at) || !SitHere.Free(at)) continue;
            // Bed visits skip the satiety and readiness checks used elsewhere. The raven only has
            // to be standing on the shoulder and allowed to perch.
            bool s = OnYouStill(p, false), m = OnYouStill(p, true);
            if (!s && !m) return false;
            bool munin = s && m ? Random.value < 0.5f : m;
            return Go(p, munin, new Thing { Kind = Bed, At = at, Root = b.transform });
        }
        return false;
    }

    // still on your shoulder, standing, not out on an errand, and allowed to perch
    private static bool OnYouStill(Player p, bool munin)
    {
        GameObject m = Shoulder.ModelOf(p, munin);
        return m != null && Outing.Of(p, munin) == 0 && AnimDirector.Of(m) == RavenMotion.Stand && Perches.WhyNot(p, munin, out _) == null;
    }

    private static int ItemMask
    {
        // The layer mask is looked up once. A result of 0 means "not yet looked up", so a missing
        // layer is looked up again on every call.
        get { if (_itemMask == 0) _itemMask = LayerMask.GetMask("item"); return _itemMask; }
    }

    // on the ship's mast, once in a while: the view out to sea from up there
    private static float _mastNext, _sailFrom = -1f;
    private static bool ToMast(Player p)
    {
        // This tracks when sailing began and resets to -1 when the player is not sailing. Together
        // with MastAfterSail, a short push from shore never sends a raven to the mast.
        _sailFrom = Senses.Sailing ? (_sailFrom < 0f ? Time.time : _sailFrom) : -1f;    // only after a bit at sea, not a feint from shore
        if (Now[0] != null || Now[1] != null || !Senses.Sailing || Senses.Fight || Time.time < _mastNext || Time.time - _sailFrom < MastAfterSail) return false;
        Ship ship = p.GetStandingOnShip() ?? p.GetControlledShip();
        ZNetView zn = ship != null ? ship.GetComponent<ZNetView>() : null;
        if (ship == null || ship.m_mastObject == null || zn == null || !zn.IsValid()) return false;
        Bounds b = default; bool first = false;
        foreach (Renderer r in ship.m_mastObject.GetComponentsInChildren<Renderer>())
        {
            // The mast bounds are the union of all renderers under the mast object. The landing
            // point is the top centre of that box.
            if (!first) { b = r.bounds; first = true; } else b.Encapsulate(r.bounds);
        }
        if (!first) return false;
        bool s = OnYouStill(p, false) && Fed(p, false), m = OnYouStill(p, true) && Fed(p, true);
        if (!s && !m) return false;
        bool munin = s && m ? Random.value < 0.5f : m;
        // The next mast visit is scheduled before Go, so a failed placement still waits the full 4
        // to 8 minutes, divided by Mul.
        _mastNext = Time.time + Random.Range(MastAgainMin, MastAgainMax) / Mathf.Max(0.05f, Mul);
        Vector3 at = new Vector3(b.center.x, b.max.y + 0.02f, b.center.z);               // on the top beam, a hair of air
        // Follow ties the perch to the ship's network object, so the raven rides along with the
        // moving mast.
        return Go(p, munin, new Thing { Kind = Mast, At = at, Root = ship.transform, Ship = ship, Follow = SitOn.OnThing(zn, at) });
    }

    private static bool Fed(Player p, bool munin)
    {
        ItemDrop.ItemData it = RavenSeat.On(p, munin);
        return it != null && Satiety.Zone(it) > 1;
    }

    // what she sees over the bow: with open water close ahead, the first land further out,
    // straight on or a little to either side, and its biome
    private static Heightmap.Biome LandAhead(Ship ship)
    {
        if (WorldGenerator.instance == null || ZoneSystem.instance == null) return Heightmap.Biome.None;
        // Land counts only if it rises 1.5 m above sea level. Shallows and surf do not count.
        float wl = ZoneSystem.instance.m_waterLevel + 1.5f;                                     // above the sea, below a hill
        Vector3 from = ship.transform.position;
        Vector3 fwd = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
        // land close ahead already: nothing new to spot
        Vector3 near = from + fwd * ShoreNear;
        // If land already lies ShoreNear ahead, the ship is near a coast, so nothing is announced.
        if (WorldGenerator.instance.GetHeight(near.x, near.z) > wl) return Heightmap.Biome.None;
        // The loops check straight ahead, then 25° left, then 25° right, each at 140 m and then
        // 200 m. The first hit wins, so a near hit to the side beats a far hit straight ahead.
        foreach (float off in new[] { 0f, -25f, 25f })
        foreach (float dist in new[] { LandNear, LandFar })
        {
            Vector3 at = from + Quaternion.Euler(0f, off, 0f) * fwd * dist;
            if (WorldGenerator.instance.GetHeight(at.x, at.z) > wl) return WorldGenerator.instance.GetBiome(at);
        }
        return Heightmap.Biome.None;
    }

    private static bool NewLand(Player p, Heightmap.Biome b)
    {
        // Land counts as new only if the "RavenWatch_lands" entry exists and lacks the "|Biome|"
        // token. Without that entry, every land is announced as already known.
        return b != Heightmap.Biome.Ocean && p.m_customData != null && p.m_customData.TryGetValue("RavenWatch_lands", out string v) && v != null
            && !v.Contains("|" + b + "|");
    }

    // the highest upward surface of a collider: sample a 3x3 grid from above, take the highest hit
    private static bool Highest(Collider c, out Vector3 at)
    {
        Bounds b = c.bounds;
        float top = b.max.y + 0.3f;
        bool first = false; at = Vector3.zero;
        for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++)
        {
            // The grid samples at 20%, 50% and 80% across each axis, which keeps away from the
            // very edges of the bounds.
            Vector3 from = new Vector3(Mathf.Lerp(b.min.x, b.max.x, 0.2f + 0.3f * i), top, Mathf.Lerp(b.min.z, b.max.z, 0.2f + 0.3f * j));
            // The ray starts 0.3 m above the top and reaches 0.5 m below the bottom. A hit counts
            // only if the surface's normal.y is at least 0.35, which rules out surfaces steeper
            // than about 70°.
            if (c.Raycast(new Ray(from, Vector3.down), out RaycastHit hit, top - b.min.y + 0.5f) && hit.normal.y >= 0.35f)
            {
                if (!first || hit.point.y > at.y) { at = hit.point; first = true; }
            }
        }
        return first;
    }

    private static int Mask
    {
        get
        {
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "Default_small");
            return _mask;
        }
    }

    /// <summary>
    /// Cols is reused for the piece scan and then the item scan. Results past 128 are dropped.
    /// </summary>
    private static readonly Collider[] Cols = new Collider[128];
    /// <summary>
    /// Several colliders can share one parent. _seen makes sure each sign, bush, piece or item is
    /// offered only once per search.
    /// </summary>
    private static readonly HashSet<Component> _seen = new HashSet<Component>();
    private static readonly List<Thing> _things = new List<Thing>();
    private static readonly HashSet<ZDOID> ShinySeen = new HashSet<ZDOID>();    // each shiny once

    private static Thing Find(Player p, bool munin)
    {
        Vector3 me = p.transform.position;
        // in a house the walls are close: look less far
        float radius = Senses.Indoors ? IndoorRadius : Radius;
        int n = Physics.OverlapSphereNonAlloc(me, radius, Cols, Mask, QueryTriggerInteraction.Ignore);
        _seen.Clear(); _things.Clear();
        ReadSigns(p);
        for (int i = 0; i < n; i++)
        {
            Collider c = Cols[i];
            if (c == null) continue;
            Sign sign = c.GetComponentInParent<Sign>();
            if (sign != null)
            {
                if (!_seen.Add(sign)) continue;
                string text = Clean(sign.GetText());
                // A sign is skipped once read, keyed by position and text. If the text is changed,
                // the key changes and the sign is read again.
                if (text.Length == 0 || _read.Contains(Spot(sign.transform.position, text))) continue;
                Add(p, c, sign.transform, Sign, text, munin ? 2f : 4f);    // signs weigh less for Muninn
                continue;
            }
            Pickable b = c.GetComponentInParent<Pickable>();
            if (b != null)
            {
                if (!_seen.Add(b)) continue;
                if (!IsBerryBush(b) || PeckedToday(b.transform.position)) continue;   // one bush, once a day: the cap on fruit
                Add(p, c, b.transform, Berry, null, munin ? 3f : 2f);          // berries weigh more for Muninn
                continue;
            }
            Piece pc = c.GetComponentInParent<Piece>();
            // The shared _seen set means a piece that is both a beehive and a perch is only
            // offered once. Pieces on a ship never count.
            if (pc == null || !_seen.Add(pc) || pc.GetComponentInParent<Ship>() != null) continue;    // nothing on a ship
            if (Utils.GetPrefabName(pc.gameObject).ToLowerInvariant().Contains("beehive")) { Add(p, c, pc.transform, Bees, null, 0.6f); continue; }
            if (IsPerch(pc)) Add(p, c, pc.transform, Perch, null, 1f);
        }
        // small bright things on the ground within reach
        int m = Physics.OverlapSphereNonAlloc(me, radius, Cols, ItemMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < m; i++)
        {
            ItemDrop d = Cols[i] != null ? Cols[i].GetComponentInParent<ItemDrop>() : null;
            if (d == null || !_seen.Add(d) || !ShinyNames.Contains(Utils.GetPrefabName(d.gameObject))) continue;
            ZNetView zd = d.GetComponent<ZNetView>();
            if (zd == null || !zd.IsValid() || ShinySeen.Contains(zd.GetZDO().m_uid)) continue;
            // The raven lands beside the shiny item, not on it, and only where that spot is free,
            // not taken and visible.
            if (!Ground(d.transform.position, p, out Vector3 sa) || SitHere.Taken(sa) || !SitHere.Free(sa)) continue;
            if (!SitHere.Seen(p, sa, d.transform)) continue;
            _things.Add(new Thing { Kind = Shiny, At = sa, Root = d.transform, Weight = munin ? 4f : 2f, Item = d });
        }
        // a tamed animal nearby: she sits on its back
        foreach (Character ch in Character.GetAllCharacters())
        {
            if (ch == null || ch.IsPlayer() || !ch.IsTamed()) continue;
            if ((ch.transform.position - me).sqrMagnitude > radius * radius) continue;
            if (!SitOn.BackOf(ch, out Vector3 ba, out _, out string follow) || !SitHere.Seen(p, ba, ch.transform)) continue;
            _things.Add(new Thing { Kind = Beast, At = ba, Root = ch.transform, Text = SitOn.NameOf(ch), Follow = follow, Weight = munin ? 2f : 1f });
        }
        // still water: she hops down to the bank edge for a drink. Not under a roof - there is no shore there.
        if (!Senses.Indoors && Shore(p, out Vector3 at))
            _things.Add(new Thing { Kind = Water, At = at, Root = p.transform, Weight = 1f });
        // A weighted random pick. For example, with weights 4, 2 and 1, the first is chosen 4/7 of
        // the time. An empty list gives a total of 0 and returns null.
        float total = 0f;
        foreach (Thing t in _things) total += t.Weight;
        float roll = Random.value * total;
        foreach (Thing t in _things)
        {
            roll -= t.Weight;
            // Using <= lets a roll of exactly 0 pick the first entry.
            if (roll <= 0f) return t;
        }
        return null;
    }

    private static void Add(Player p, Collider c, Transform root, int kind, string text, float weight)
    {
        if (!SitHere.TopOf(c, out Vector3 at) || SitHere.Taken(at) || !SitHere.Free(at)) return;   // a free top nobody else has taken
        if (!SitHere.Seen(p, at, root)) return;    // what he sees is what you see: not through a wall
        _things.Add(new Thing { Kind = kind, At = at, Root = root, Text = text, Weight = weight });
    }

    // a rail, a post, a roof peak, a portal - not a spiked fence
    private static bool IsPerch(Piece piece)
    {
        string n = Utils.GetPrefabName(piece.gameObject).ToLowerInvariant();
        if (n.Contains("sharp")) return false;
        foreach (string w in PerchWords) if (n.Contains(w)) return true;
        return false;
    }

    // ground at the waterline, in rings of a few paces around you
    private static bool Shore(Player p, out Vector3 at)
    {
        at = Vector3.zero;
        if (ZoneSystem.instance == null) return false;
        float water = ZoneSystem.instance.m_waterLevel;
        Vector3 me = p.transform.position;
        foreach (float dist in new[] { 5f, 9f, 13f })
        for (int j = 0; j < 8; j++)
        {
            Vector3 a = me + Quaternion.Euler(0f, j * 45f, 0f) * Vector3.forward * dist;
            float gh = ZoneSystem.instance.GetGroundHeight(a);
            // Ground must lie between 0.15 m below the water and 0.3 m above it. This picks a
            // gently sloping bank.
            if (gh < water - 0.15f || gh > water + 0.3f) continue;     // a bank, not a hill or a pier edge
            // Below the water surface, the landing point is lifted to the water level.
            a.y = Mathf.Max(gh, water);
            if (SitHere.Taken(a) || !SitHere.Free(a) || !SitHere.Seen(p, a, null)) continue;
            at = a; return true;
        }
        return false;
    }

    // ground just beside the thing, sideways from your line of sight, for her to land on
    private static bool Ground(Vector3 thing, Player p, out Vector3 at)
    {
        if (_groundMask == 0) _groundMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
        Vector3 toPlayer = Vector3.ProjectOnPlane(thing - p.transform.position, Vector3.up);
        // The offset is sideways to the line of sight, so the raven does not hide the item behind
        // her. If the player stands right on the item, the offset falls back to world +x.
        Vector3 side = toPlayer.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, toPlayer.normalized) : Vector3.right;
        if (Physics.Raycast(thing + side * 0.3f + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 2.5f, _groundMask, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.5f)
        {
            at = hit.point;
            return true;
        }
        at = Vector3.zero;
        return false;
    }

    private static int _groundMask;

    // grown and not yet picked; an ordinary bush, not a berry bush from another mod
    private static bool IsBerryBush(Pickable b)
    {
        string n = Utils.GetPrefabName(b.gameObject);
        if (n.IndexOf("berry", System.StringComparison.OrdinalIgnoreCase) < 0
            || n.IndexOf("bush", System.StringComparison.OrdinalIgnoreCase) < 0) return false;   // only real bushes: a berry grove or a mod's vine is not an errand
        ZNetView zn = b.GetComponent<ZNetView>();
        // Bushes already picked are skipped, because there is no fruit to peck.
        return zn != null && zn.IsValid() && !zn.GetZDO().GetBool(ZDOVars.s_picked, false);
    }

    private static readonly Regex Tags = new Regex("<[^>]*>");

    // what she reads you: the words hang there, such as they are in this world
    private static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Rich-text tags are stripped, newlines are flattened, and repeated spaces are collapsed.
        string t = Tags.Replace(text, "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        while (t.Contains("  ")) t = t.Replace("  ", " ");
        // 46 characters plus an ellipsis keeps the line within 48 characters.
        return t.Length > 48 ? t.Substring(0, 46).TrimEnd() + "…" : t;                        // a raven cannot read a long notice aloud
    }

    private static bool Go(Player p, bool munin, Thing t)
    {
        Vector3 dir = t.At - p.transform.position; dir.y = 0f;
        Vector3 look = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
        int si = munin ? 1 : 0;
        // A bed visit has no real time limit; it ends when the player leaves the bed. A Bees visit
        // is later cut to BeesStay on arrival.
        float hold = t.Kind == Bed ? 9999f : t.Kind == Grave ? 120f
            : t.Kind == Mast ? Random.Range(MastMin, MastMax) : t.Kind == Bees ? 60f : Random.Range(StayMin, StayMax);
        Stay s = new Stay { Kind = t.Kind, Text = t.Text, At = t.At, Of = t.Root.position, Item = t.Item, Ship = t.Ship, Started = Time.time, Until = Time.time + hold };
        // The slot is filled before Place and cleared again if placement fails. Every failure
        // leaves no trace of a visit.
        Now[si] = s;
        string why = SitHere.Place(p, munin, t.At, Quaternion.LookRotation(look, Vector3.up), t.Follow, false, out PerchView view);   // quiet: a note, not a request
        if (why != null || view == null) { Now[si] = null; return false; }    // could not place her - no stay at all
        s.View = view;
        if (t.Kind == Shiny && t.Item != null)
        {
            ZNetView z = t.Item.GetComponent<ZNetView>();
            // The shiny item is marked seen only after a successful placement, so a failed try
            // does not use it up.
            if (z != null && z.IsValid()) ShinySeen.Add(z.GetZDO().m_uid);    // this one is behind us now
        }
        if (AnimDirector.LogOn && Plugin.Instance != null)
            Plugin.Instance.Log("Raven world: " + Plugin.RavenName(munin) + " visits: " + KindName(t) + ", " + Mathf.RoundToInt(dir.magnitude) + " m off");
        return true;
    }

    internal static void Tick(Player p)
    {
        for (int si = 0; si < 2; si++)
        {
            Stay s = Now[si];
            if (s == null) continue;
            bool munin = si == 1;
            ItemDrop.ItemData it = p != null ? RavenSeat.On(p, munin) : null;
            // The slot is cleared when the raven is no longer on her seat or never reached the
            // spot within 6 s. In that case no quiet recall is issued.
            if (p == null || it == null || s.View == null || (!Perches.OnSpot(it) && Time.time - s.Started > 6f))    // not on the spot after six seconds: she never got there
            { Now[si] = null; continue; }                          // went back to the shoulder (or never left it)
            if (!Perches.OnSpot(it)) continue;                     // hovering or on the way: the clock does not yet run
            // on the mast: note when the sailing stopped
            if (s.Kind == Mast) s.CalmFrom = Senses.Sailing ? -1f : (s.CalmFrom < 0f ? Time.time : s.CalmFrom);
            bool gone = Time.time >= s.Until || p.IsDead() || Senses.Fight || Senses.Underground || Senses.Swimming
                || (s.Kind == Bed ? !p.InBed() : Senses.Sleeping)              // on your bed: she stays while you sleep
                || (s.Kind == Mast && (!Senses.OnShip || s.Ship == null || (s.CalmFrom >= 0f && Time.time - s.CalmFrom > 20f)));   // off the boat, or left at the dock
            // While the raven sits beside it, a missing item means someone picked it up. A comment
            // is made only if the player is still within Radius.
            if (!gone && s.Kind == Shiny && s.Landed && s.Item == null)
            {
                if ((p.transform.position - s.Of).sqrMagnitude < Radius * Radius && Director.May(Director.Voice.Event)) Speak(p, munin, s, "world_shiny_taken", Director.Voice.Event, null);
                gone = true;
            }
            // Arrived runs once, on the first frame the view settles. After that, Act is retried
            // each tick until it sets Done.
            if (!gone && !s.Landed && s.View.Settled(0)) { s.Landed = true; Arrived(p, munin, s, it); }
            else if (!gone && s.Landed && !s.Done) Act(p, munin, s, it);
            if (!gone && s.Landed && (s.Kind == Berry || s.Kind == Water || s.Kind == Beast) && Time.time >= s.NextPeck) PeckAgain(s);    // the head goes down over and over
            if (!gone && s.Landed && s.Kind == Mast && Time.time >= s.NextLook) Lookout(p, munin, s);
            // The quiet recall is only issued for endings that happen on the spot. The early
            // clears above skip it.
            if (gone) { Now[si] = null; Perches.CallQuiet(p, it, munin); }    // back to the shoulder, quietly (not a failed order)
        }
    }

    // she lands and does it right then
    private static void Arrived(Player p, bool munin, Stay s, ItemDrop.ItemData item)
    {
        // The first peck or drink starts on landing. Later pecks follow the NextPeck timer.
        if (s.Kind == Water || s.Kind == Beast) PeckAgain(s);
        if (s.Kind == Bees) { PeckAgain(s); s.Until = Time.time + BeesStay; }   // a dip, a laugh: she is off again
        if (s.Kind == Berry)
        {
            // The day is recorded on arrival, not at the search. A bush left unvisited stays open
            // for today.
            PeckedNow(s.Of);
            PeckAgain(s);                                              // pecks again in a while if she stays
            // a peck feeds her a little, but not when she is already nearly full
            if (Satiety.Value(item) <= 90f) Satiety.Change(item, BerrySatiety);
        }
        Act(p, munin, s, item);
    }

    // the deck keeps turning: what new hangs over the bow, kept a second or two and spoken once
    private static void Lookout(Player p, bool munin, Stay s)
    {
        s.NextLook = Time.time + 2f;
        Heightmap.Biome lb = LandAhead(s.Ship);
        if (lb == Heightmap.Biome.None) { s.LandSeen = false; return; }
        // LandSeen resets only when no land is ahead, so each stretch of coast is announced once.
        if (s.LandSeen || !Director.May(Director.Voice.Event)) return;   // seen already this stretch of ocean, or a breath too soon
        s.LandSeen = true;
        if (NewLand(p, lb)) Speak(p, munin, s, "world_newland", Director.Voice.Event, null, "land", Composer.BiomeName(lb, false));
        else Speak(p, munin, s, "world_land", Director.Voice.Event, null);
    }

    // one more peck: a shared counter the model picks up to play it
    private static void PeckAgain(Stay s)
    {
        // The next peck is the peck's own length plus an 8 to 12 s pause, so about 10.6 to 14.6 s
        // apart.
        s.NextPeck = Time.time + PeckSeconds + Random.Range(PeckEveryMin, PeckEveryMax);
        ZDO z = s.View != null ? s.View.Zdo : null;
        // Only the owner increments the networked counter, so two clients never count the same
        // peck twice.
        if (z != null && s.View.Owner) z.Set("RavenWatch_peck", z.GetInt("RavenWatch_peck", 0) + 1);
    }

    // she is on the spot: read the sign, or say a short warm something sometimes
    private static void Act(Player p, bool munin, Stay s, ItemDrop.ItemData item)
    {
        switch (s.Kind)
        {
            case Sign:
                if (!Director.May(Director.Voice.Event)) return;          // reading can wait a breath
                // A sign counts as read only if a line was actually spoken. If nothing was said,
                // Act tries again on the next tick.
                if (Speak(p, munin, s, "world_sign", Director.Voice.Event, s.Text)) { s.Done = true; Remember(p, s.Of, s.Text); }
                return;
            case Grave:
                if (!Director.May(Director.Voice.Event)) return;
                // Done stays false until a line is spoken, so the grave comment is retried while
                // the visit lasts.
                s.Done = Speak(p, munin, s, "world_grave", Director.Voice.Event, null);
                return;
            case Bed:
                s.Done = true;
                return;
            case Mast:
                s.Done = true;
                if (Random.value < MastSay && Director.May(Director.Voice.Shoulder)) Speak(p, munin, s, "world_mast", Director.Voice.Shoulder, null);
                return;
            case Bees:
                s.Done = true;                           // the dip is enough: the laugh tells the story
                if (Director.May(Director.Voice.Event)) Speak(p, munin, s, "world_bees", Director.Voice.Event, null);
                return;
            case Beast:
                s.Done = true;
                if (Random.value < BeastSay && Director.May(Director.Voice.Shoulder)) Speak(p, munin, s, "world_beast", Director.Voice.Shoulder, null, "beast", s.Text);
                return;
            default:
                s.Done = true;
                float rate = s.Kind == Berry ? BerrySay : s.Kind == Shiny ? ShinySay : s.Kind == Water ? WaterSay : PerchSay;
                // The chance is rolled once. With Done already set, a failed roll means this visit
                // stays silent.
                if (Random.value >= rate || !Director.May(Director.Voice.Shoulder)) return;
                Speak(p, munin, s, s.Kind == Berry ? "world_berry" : s.Kind == Shiny ? "world_shiny" : s.Kind == Water ? "world_water" : "world_perch", Director.Voice.Shoulder, null);
                return;
        }
    }

    private static bool Speak(Player p, bool munin, Stay s, string tag, Director.Voice voice, string sign, string key = null, string value = null)
    {
        string line = sign != null ? Satiety.Say(p, munin, tag, "sign", sign)
            : key != null ? Satiety.Say(p, munin, tag, key, value) : Satiety.Say(p, munin, tag);
        // An empty line returns false, so Sign and Grave visits keep retrying.
        if (string.IsNullOrEmpty(line)) return false;
        s.View.SayHere(0, line);
        Director.Spoke(voice, RavenSpeech.ReadSeconds(line));
        return true;
    }

    // where a thing is, for remembering: rounded metres and a stable hash of its words
    private static string Spot(Vector3 at, string text)
    {
        // Rounding to whole metres lets small changes in the loaded position still match the same
        // sign. The stable hash keeps the key the same across sessions.
        return Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(at.y) + "," + Mathf.RoundToInt(at.z) + "," + text.GetStableHashCode();
    }

    private static readonly HashSet<string> _read = new HashSet<string>();

    private static void ReadSigns(Player p)
    {
        _read.Clear();
        // The set is rebuilt from the player's custom data on every search, so the save is the one
        // source of truth.
        if (p.m_customData == null || !p.m_customData.TryGetValue(SignsKey, out string v) || v.Length == 0) return;
        foreach (string one in v.Split(';'))
            if (one.Length > 0) _read.Add(one);
    }

    private static void Remember(Player p, Vector3 at, string text)
    {
        if (p.m_customData == null) return;
        p.m_customData.TryGetValue(SignsKey, out string v);
        List<string> rows = new List<string>(string.IsNullOrEmpty(v) ? new string[0] : v.Split(';'));
        rows.Add(Spot(at, text));
        while (rows.Count > SignsKept) rows.RemoveAt(0);                    // only the latest are kept
        p.m_customData[SignsKey] = string.Join(";", rows.ToArray());
    }

    // which bush was pecked on which world day, so it is once a day
    private static int Today => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
    private static readonly Dictionary<Vector3Int, int> Pecked = new Dictionary<Vector3Int, int>();

    private static Vector3Int Key(Vector3 at)
    {
        return new Vector3Int(Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y), Mathf.RoundToInt(at.z));
    }

    private static bool PeckedToday(Vector3 at) { return Pecked.TryGetValue(Key(at), out int day) && day == Today; }

    private static void PeckedNow(Vector3 at)
    {
        // When the cache grows past 200 entries it is wiped entirely. The only effect is that some
        // bush may be pecked twice in one day.
        if (Pecked.Count > 200) Pecked.Clear();         // it drifts to at most once a day anyway
        Pecked[Key(at)] = Today;
    }

    private sealed class Thing
    {
        internal int Kind;
        internal Vector3 At;
        internal Transform Root;
        internal string Text;
        internal float Weight;
        internal ItemDrop Item;
        internal string Follow;
        internal Ship Ship;
    }

    private sealed class Stay
    {
        internal int Kind;
        internal PerchView View;
        internal float Started, Until, NextPeck, NextLook;
        internal float CalmFrom = -1f;        // when the sailing stopped, for the mast: close the watch after a bit of quiet
        internal bool Landed, Done, LandSeen;
        internal string Text;
        internal Vector3 At, Of;
        internal ItemDrop Item;
        internal Ship Ship;
    }
}
