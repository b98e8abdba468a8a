/*
 * Picks where a crow should land when the player aims the camera, and creates a perch spot there.
 * Look keeps one cached result per crow for a quarter of a second, and otherwise calls Find. Find
 * casts a ray from the game camera and tries a character, then a ground item, then a perch that is
 * not a spot, then a building or ground surface. It returns a Target whose Why holds the reason
 * for refusing, or whose At and Fwd hold the landing point. Go checks hunger and power through
 * WhyNotNow, then Place spawns the spot, charges the crow, clears both cached looks and hands the
 * spot to Perches.Sit. Tick removes idle spots owned here.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace WeldaVex
{
    internal static class SitHere
    {
        /// <summary>
        /// Name of the networked prefab that Place looks up in ZNetScene and spawns as a landing
        /// spot.
        /// </summary>
        internal const string Prefab = "RavenWatch_Spot";
        internal const string DefId = "spot";
        private static readonly string NothingSrc = Lang.K("Наведи приціл на гравця, ручну тварину, дрібницю на землі, будову чи жердину.");
        internal static string Nothing => Lang.T(NothingSrc);
        /// <summary>
        /// Largest distance in metres from the player to a target. Rays reach Range + 15, so
        /// something a little beyond the limit gets a too-far message rather than nothing.
        /// </summary>
        internal static float Range = 40f;
        internal static float Far = 60f;
        /// <summary>
        /// Satiety that Place takes from a crow on each paid flight. PriceText also uses it as the
        /// base of the hunger it shows.
        /// </summary>
        internal static float Hunger = 1.25f;
        /// <summary>
        /// Height above the spot of the upper end of the clearance capsule in Free.
        /// </summary>
        internal static float Room = 0.45f;
        /// <summary>
        /// Sideways distance a landing point is moved when another active spot already sits on it.
        /// </summary>
        internal static float Apart = 0.35f;
        internal static float WaterDeep = 0.3f;  // more standing in the water than this and there is no picking a spot there

        /// <summary>
        /// One hit buffer shared by Find and Seen. Hits beyond the sixteenth are dropped, and each
        /// cast overwrites the hits of the one before it.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// A single shared empty result, so writing to it would change every later empty result.
        /// </summary>
        private static readonly Target None = new Target();

        // Each crow's look is remembered for a quarter of a second, one entry per crow.
        private static readonly Target[] _last = new Target[2];
        /// <summary>
        /// Starts at -9 so that the first freshness check already counts as expired, because
        /// unscaledTime + 9 is well over 0.25.
        /// </summary>
        private static readonly float[] _lastAt = new float[2] { -9f, -9f };
        /// <summary>
        /// Layer mask filled in on first use by the Mask property. Zero means it has not been
        /// computed yet.
        /// </summary>
        private static int _mask;

        private static int _itemMask;

        /// <summary>
        /// Horizontal radius around a burning fireplace inside which OnFire refuses a spot.
        /// </summary>
        internal static float FireClear = 1.2f;

        /// <summary>
        /// The munin flag selects cache slot 1, otherwise slot 0. The result is a shared Target
        /// object, so callers inside the same quarter second get the same instance.
        /// </summary>
        internal static Target Look(Player p, bool munin)
        {
            var idx = munin ? 1 : 0; var other = 1 - idx;
            if (_last[idx] != null && Time.unscaledTime - _lastAt[idx] < 0.25f)
                return _last[idx];
            // The other crow's fresh look is reused, unless it found only a building or the ground.
            if (_last[other] != null && Time.unscaledTime - _lastAt[other] < 0.25f && !_last[other].Building)
            {
                // Both slots now point to the same Target object and keep the other crow's
                // timestamp, so the shared result expires for both at the same time.
                _last[idx] = _last[other];
                _lastAt[idx] = _lastAt[other];
                return _last[idx];
            }
            var t = Find(p, munin);
            _last[idx] = t; _lastAt[idx] = Time.unscaledTime;
            return t;
        }

        // What is in front of the camera — the player's own colliders are set aside.
        private static Target Find(Player p, bool munin)
        {
            if (p == null || GameCamera.instance == null) return None;
            var cam = GameCamera.instance.transform;
            // RaycastNonAlloc does not sort its hits, so the loop below searches for the nearest
            // one itself.
            int n = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, Range + 15f, Mask, QueryTriggerInteraction.Ignore);

            int best = -1;
            for (int i = 0; i < n; i++)
            {
                var col = Hits[i].collider;
                if (col == null) continue;
                // Colliders that belong to the player's own hierarchy are skipped, so the ray can
                // start inside the player's body.
                if (col.transform.IsChildOf(p.transform)) continue;
                if (best < 0 || Hits[i].distance < Hits[best].distance) best = i;
            }

            // The search for a character reaches 0.4 m past the nearest surface. A creature
            // standing just behind the point of contact therefore still wins over the surface.
            var c = SitOn.CharacterAt(cam, p, best >= 0 ? Hits[best].distance + 0.4f : Range + 15f);
            if (c != null)
            {
                // Exactly one of Player or Animal is set, depending on whether the character is a
                // Player.
                var first = new Target { Player = c as Player, Animal = c is Player ? null : c, Name = SitOn.NameOf(c) };
                first.Dist = Vector3.Distance(c.transform.position, p.transform.position);
                // Distances are rounded for the message. For example, 47.6 m with a Range of 40
                // shows as 48 (up to 40).
                first.Why = first.Dist > Range ? Lang.F("Задалеко: {0} м (до {1}).", Mathf.RoundToInt(first.Dist), Mathf.RoundToInt(Range)) : SitOn.WhyNot(c);
                return first;
            }

            var item = ItemAt(cam, best >= 0 ? Hits[best].distance + 0.4f : Range + 15f);
            if (item != null)
            {
                var t = new Target { Item = item, Name = RavenFetch.NameOf(item) };
                t.Dist = Vector3.Distance(item.transform.position, p.transform.position);
                // Items are checked against the fetch range, not against Range.
                t.Why = t.Dist > RavenFetch.Range ? Lang.F("Задалеко: {0} м (до {1}).", Mathf.RoundToInt(t.Dist), Mathf.RoundToInt(RavenFetch.Range)) : RavenFetch.WhyNot(item);
                return t;
            }

            if (best < 0) return None;
            // RaycastHit is a struct, so this copy keeps its values after Seen later refills Hits.
            var hit = Hits[best];
            {
                // A perch that is not a spot is under the pointer: the perch itself is the target.
                var pv = hit.collider.GetComponentInParent<PerchView>();
                if (pv != null && pv.Valid && !pv.IsSpot) return new Target { Perch = pv };
            }

            var piece = hit.collider.GetComponentInParent<Piece>();
            var over = piece != null ? piece.transform : hit.collider.transform;
            // Every result from here on has Building set, which also stops Look from sharing it
            // with the other crow.
            var t2 = new Target { Building = true, Name = piece != null ? NameOf(piece) : NatureName(hit.collider) };
            // Trees and logs are refused only when the collider is not part of a built piece.
            if (piece == null && (hit.collider.GetComponentInParent<TreeBase>() != null || hit.collider.GetComponentInParent<TreeLog>() != null))
            {
                t2.Why = Lang.T("На дерево ворон поки не сідає.");
                return t2;
            }
            var ship = piece != null ? piece.GetComponentInParent<Ship>() : null;
            var vagon = ship == null && piece != null ? piece.GetComponentInParent<Vagon>() : null;
            // A ship is checked before a cart. The ZNetView of whichever is found later lets the
            // spot ride along with it.
            var nv = ship != null ? ship.GetComponent<ZNetView>() : vagon != null ? vagon.GetComponent<ZNetView>() : null;

            if (!Top(hit, out var at))
            {
                t2.Why = Lang.T("Там нема де сісти зверху.");
                return t2;
            }
            if (OnFire(hit.collider, at)) { t2.Why = Lang.T("Там вогонь — ворон не сяде, обпече лапи."); return t2; }
            // The spot is refused when the water surface stands more than WaterDeep above it. For
            // example, a surface at 30.5 over a point at 30.1 gives 0.4, which is refused.
            if (WaterFx.SurfaceAt(at) - at.y > WaterDeep) { t2.Why = Lang.T("Там глибоко — сісти нема на що."); return t2; }
            var dv = at - p.transform.position;
            t2.Dist = dv.magnitude;
            if (t2.Dist > Range) { t2.Why = Lang.F("Задалеко: {0} м (до {1}).", Mathf.RoundToInt(t2.Dist), Mathf.RoundToInt(Range)); return t2; }

            dv.y = 0f;
            // The facing is the horizontal direction from the player to the spot. If the spot is
            // less than 0.1 m away sideways, the player's flattened facing is used instead.
            var fwd = dv.sqrMagnitude > 0.01f ? dv.normalized : Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
            // If the player's forward vector is nearly vertical, its flattened form is near zero,
            // so world forward is used as the last fallback.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;

            if (Taken(at))
            {
                // the spot is taken, so it is shifted sideways — each crow to its own side
                var side = Vector3.Cross(Vector3.up, fwd) * (munin ? -1f : 1f);
                Vector3 alt;
                // Each crow first tries its own side, then the opposite side, and the new point
                // must be on the same collider and not taken.
                if (Beside(hit.collider, at + side * Apart, out alt) || Beside(hit.collider, at - side * Apart, out alt))
                    at = alt;
                else
                {
                    t2.Why = Lang.T("Тут місце лише на одного.");
                    return t2;
                }
            }
            if (!Free(at)) { t2.Why = Lang.T("Над цим місцем щось є — нема де сісти."); return t2; }
            // The root passed here is the piece or collider that was hit, so the landing surface
            // itself does not count as blocking the view.
            if (!Seen(p, at, over)) { t2.Why = Lang.T("Звідси туди не видно."); return t2; }

            t2.At = at; t2.Fwd = fwd;
            // SitOn.OnThing gives the follow value that Place stores on the spot.
            if (nv != null) t2.Follow = SitOn.OnThing(nv, at);
            return t2;
        }

        // a spot inside a burning area, or near a lit fireplace, is refused
        private static bool OnFire(Collider c, Vector3 at)
        {
            // A burning area counts when it reaches within 0.3 of the point.
            if (EffectArea.IsPointInsideArea(at, EffectArea.Type.Burning, 0.3f) != null) return true;
            var fire = c != null ? c.GetComponentInParent<Fireplace>() : null;
            if (fire == null || !fire.IsBurning()) return false;
            // Only horizontal distance counts, so a spot directly above the fire is refused as
            // well.
            var d = at - fire.transform.position; d.y = 0f;
            return d.magnitude < FireClear;
        }

        // A ground item, nearly under the pointer.
        private static ItemDrop ItemAt(Transform cam, float far)
        {
            if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
            RaycastHit hit;
            // A 0.2 sphere instead of a thin ray makes small items easier to aim at. Its length is
            // the same limit Find used for characters.
            if (!Physics.SphereCast(cam.position, 0.2f, cam.forward, out hit, far,
                _itemMask, QueryTriggerInteraction.Ignore)) return null;
            return hit.collider != null ? hit.collider.GetComponentInParent<ItemDrop>() : null;
        }

        private static string NatureName(Collider c)
        {
            // Terrain colliders carry a Heightmap, and they get the ground name. Any other
            // collider that is not a piece is labelled as stone.
            if (c.GetComponentInParent<Heightmap>() != null) return Lang.T("земля");
            return Lang.T("камінь");
        }

        private static string NameOf(Piece piece)
        {
            var k = piece.m_name ?? "";
            if (Localization.instance != null) k = Lang.Game(k);
            // Pieces with an empty name fall back to a generic building label.
            return k.Length > 0 ? k : Lang.T("будова");
        }

        // The surface's own top, found by dropping a ray from above the hit point, just behind it.
        private static bool Top(RaycastHit hit, out Vector3 at)
        {
            var col = hit.collider;
            // The point is pushed 3 cm into the surface along its normal, so that the downward ray
            // still lands on the collider when the hit was on an edge or a side face.
            var c = hit.point - hit.normal * 0.03f;
            // The ray starts 0.3 above the collider's bounds, and its length spans the whole
            // height plus 0.5, so any top face of this collider is within reach.
            float top = col.bounds.max.y + 0.3f;
            var from = new Vector3(c.x, top, c.z);
            RaycastHit th;
            if (col.Raycast(new Ray(from, Vector3.down), out th, top - col.bounds.min.y + 0.5f))
                if (th.normal.y > 0.35f) { at = th.point; return true; }

            // Otherwise the hit itself, if it faces up enough.
            if (hit.normal.y > 0.5f) { at = hit.point; return true; }
            at = Vector3.zero; return false;
        }

        // A free place on the same collider next to the given point
        private static bool Beside(Collider c, Vector3 near, out Vector3 at)
        {
            // Works the same way as Top, but at a given point, and it also rejects a point that is
            // already taken.
            float top = c.bounds.max.y + 0.3f;
            RaycastHit th;
            if (c.Raycast(new Ray(new Vector3(near.x, top, near.z), Vector3.down), out th, top - c.bounds.min.y + 0.5f)
                && th.normal.y > 0.35f && !Taken(th.point)) { at = th.point; return true; }
            at = Vector3.zero; return false;
        }

        // The top of a collider, straight down through its middle
        internal static bool TopOf(Collider c, out Vector3 at)
        {
            // Drops a ray through the middle of the bounds, so it finds the top face only if that
            // face covers the centre.
            var b = c.bounds;
            float top = b.max.y + 0.3f;
            RaycastHit h;
            if (c.Raycast(new Ray(new Vector3(b.center.x, top, b.center.z), Vector3.down), out h, top - b.min.y + 0.5f)
                && h.normal.y > 0.35f) { at = h.point; return true; }
            at = Vector3.zero; return false;
        }

        // An occupied spot already stands there.
        internal static bool Taken(Vector3 at)
        {
            foreach (var p in PerchView.All)
                if (p != null && p.IsSpot && !p.Idle && (p.transform.position - at).sqrMagnitude < 0.09f) return true;
            return false;
        }

        internal static bool Resting(Component c)
        {
            var rb = c != null ? c.GetComponentInParent<Rigidbody>() : null;
            // A component with no rigidbody counts as resting. So does a rigidbody that is
            // kinematic, asleep, or moving slower than 0.2 m/s, because 0.04 is the squared speed.
            return rb == null || rb.isKinematic || rb.IsSleeping() || rb.linearVelocity.sqrMagnitude < 0.04f;
        }

        // Room above the spot for a raven.
        internal static bool Free(Vector3 at)
        {
            // Capsule ends are sphere centres. With radius 0.12 the capsule runs from 0.05 to 0.57
            // above the spot, so it clears the landing surface and covers a crow's height.
            return !Physics.CheckCapsule(at + Vector3.up * 0.17f, at + Vector3.up * Room, 0.12f, Mask, QueryTriggerInteraction.Ignore);
        }

        internal static bool Seen(Player p, Vector3 at, Transform root)
        {
            Vector3 eye = p.GetEyePoint();
            // The ray aims 0.2 above the spot, where a sitting crow would be.
            Vector3 to = at + Vector3.up * 0.2f;
            Vector3 dv = to - eye;
            float d = dv.magnitude;
            // A spot within 0.3 m of the eye always counts as visible.
            if (d < 0.3f) return true;
            // The ray stops 0.15 short of the target, so the surface under the spot is not hit.
            int n = Physics.RaycastNonAlloc(eye, dv / d, Hits, d - 0.15f, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var col = Hits[i].collider;
                if (col == null) continue;
                if (col.transform.IsChildOf(p.transform)) continue;
                if (root != null && col.transform.IsChildOf(root)) continue;
                return false;
            }
            return true;
        }

        private static int Mask
        {
            // Layers a crow can land on or be blocked by. The same mask is used for aiming,
            // clearance and line of sight.
            get { if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "vehicle"); return _mask; }
        }

        internal static float CostOf(bool munin) => Orders.Cost * Norov.CostMul(Trust.Worn(munin));

        // The price in power and the hunger a flight costs.
        internal static string PriceText(bool munin)
        {
            float cost = CostOf(munin);
            // The shown hunger is the base hunger scaled by wear, plus a share of the power cost.
            // It is rounded to one decimal.
            float hunger = Hunger * Satiety.HungerMul(Trust.Worn(munin)) + cost * Satiety.GiftShare;
            return Lang.F("{0} сили · ситість −{1}", Mathf.RoundToInt(Power.Price(munin, cost)), Satiety.Num(Mathf.Round(hunger * 10f) / 10f));
        }

        internal static string WhyNotNow(Player p, bool munin)
        {
            // Checks run in order: the crow must be on the shoulder, must not be in the lowest
            // satiety zones, and must have enough power. The first failing check gives the
            // message.
            var seat = RavenSeat.On(p, munin);
            if (seat == null) return Lang.F("{0} нема на плечі.", Plugin.RavenNameGen(munin));
            if (Satiety.Zone(seat) <= 1)
                return Plugin.RavenName(munin) + (Trust.Starving(seat) ? Lang.T(" голодує — не полетить.") : Lang.T(" голодний — не полетить."));
            if (Power.Get(seat) < Power.Price(munin, CostOf(munin))) return Lang.F("Мало сили: треба {0}.", Mathf.RoundToInt(Power.Price(munin, CostOf(munin))));
            return null;
        }

        /// <summary>
        /// Uses only At, Fwd and Follow from the target, which Find fills only when it found a
        /// landing point.
        /// </summary>
        internal static string Go(Player p, bool munin, Target t)
        {
            string why = WhyNotNow(p, munin);
            if (why != null) return why;
            return Place(p, munin, t.At, Quaternion.LookRotation(t.Fwd, Vector3.up), t.Follow, true);
        }

        internal static string Place(Player p, bool munin, Vector3 at, Quaternion rot, string follow, bool paid)
        { PerchView rv; return Place(p, munin, at, rot, follow, paid, out rv); }

        internal static string Place(Player p, bool munin, Vector3 at, Quaternion rot, string follow, bool paid, string mode)
        { PerchView rv; return Place(p, munin, at, rot, follow, paid, out rv, mode); }

        internal static string Place(Player p, bool munin, Vector3 at, Quaternion rot, string follow, bool paid, out PerchView v)
        { return Place(p, munin, at, rot, follow, paid, out v, ""); }

        /// <summary>
        /// Returns null on success, otherwise a message. Every shorter overload ends up here.
        /// </summary>
        internal static string Place(Player p, bool munin, Vector3 at, Quaternion rot, string follow, bool paid, out PerchView v, string mode)
        {
            v = null;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
            if (prefab == null) return Lang.T("Не вийшло: місця для ворона нема в грі.");

            // Power is checked again here because Place can also be called directly, without
            // WhyNotNow.
            if (paid && Power.Get(RavenSeat.On(p, munin)) < Power.Price(munin, CostOf(munin))) return Lang.F("Мало сили: треба {0}.", Mathf.RoundToInt(Power.Price(munin, CostOf(munin))));

            var go = Object.Instantiate(prefab, at, rot);
            v = go.GetComponent<PerchView>();
            if (v == null || !v.Valid)
            {
                Object.Destroy(go);   // no failed place left sitting where he stood
                v = null;
                return Lang.T("Не вийшло: місце не з'явилося.");
            }
            // Power is spent only after the spot has spawned and is valid, so a failed spawn costs
            // nothing.
            if (paid) Power.Spend(p, munin, CostOf(munin));
            // The follow value is written into the spot's network data, so it travels with the
            // spot.
            if (follow != null) v.Zdo.Set("RavenWatch_follow", follow);
            if (paid)
            {
                Satiety.Flew(munin, Hunger);   // a crow takes it out of him when he flies somewhere
                Trust.Ordered(munin);
            }
            // A new spot changes what Taken reports, so both cached looks are cleared.
            _last[0] = _last[1] = null;   // both remembered looks are stale now
            Perches.Sit(p, v, munin, 0, mode);
            return null;
        }
        // -------- removing a stale spot --------

        private static float _next;
        /// <summary>
        /// Spots to remove are gathered here first, so PerchView.All is not changed while it is
        /// being looped over.
        /// </summary>
        private static readonly List<PerchView> _gone = new List<PerchView>();

        // A spot of ours left idle for three seconds is taken off on its own.
        internal static void Tick()
        {
            SitOn.Tick();
            if (Time.time < _next || ZNetScene.instance == null) return;
            _next = Time.time + 1f;
            _gone.Clear();
            foreach (var p in PerchView.All)
            {
                if (p == null || !p.IsSpot || !p.Owner) continue;
                if (p.Idle) { if (p.IdleSince < 0f) p.IdleSince = Time.time; else if (Time.time - p.IdleSince >= 3f) _gone.Add(p); }
                else p.IdleSince = -1f;
            }
            foreach (var p in _gone) ZNetScene.instance.Destroy(p.gameObject);
            _gone.Clear();
        }

        /// <summary>
        /// The result of aiming: which thing is under the pointer, its name and distance, and
        /// either the reason in Why or the landing point in At and Fwd.
        /// </summary>
        internal sealed class Target
        {
            internal Player Player;
            internal Character Animal;
            internal ItemDrop Item;
            internal PerchView Perch;
            internal bool Building;
            internal string Why;
            internal string Name;
            internal string Follow;
            internal Vector3 At;
            internal Vector3 Fwd;
            internal float Dist;
        }
    }
}
