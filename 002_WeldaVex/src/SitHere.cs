/*
 * Works out where a raven can land under the player's crosshair and creates a landing spot there.
 * Look caches one target per raven for a quarter second. Find casts from the game camera and
 * tries, in turn, a character, a loose item, a ready perch, and then the top of a building piece
 * or natural surface. When landing is refused, the target carries a Why text. Go checks the raven
 * on the shoulder, then Place spawns the spot prefab, charges strength and satiety when paid, and
 * seats the raven; each Tick call removes owned spots left empty for about three seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Куди сісти у грі: то звір, то річ, то будова, то жердина.
    internal static class SitHere
    {
        /// <summary>
        /// Zero means not computed yet; the Mask getter fills it on first use.
        /// </summary>
        private static int _mask;
        private static int _itemMask;
        /// <summary>
        /// Slot 0 belongs to one raven and slot 1 to munin; the matching _lastAt entries start at
        /// -9 so neither slot counts as fresh at startup.
        /// </summary>
        private static readonly Target[] _last = new Target[2];
        private static readonly float[] _lastAt = { -9f, -9f };

        internal const string Prefab = "RavenWatch_Spot";
        internal const string DefId = "spot";
        private static readonly string NothingSrc = Lang.K("Наведи приціл на гравця, ручну тварину, дрібницю на землі, будову чи жердину.");
        /// <summary>
        /// Maximum landing distance in metres, compared with Target.Dist for characters and
        /// surfaces; ray lengths add 15 m so a too-far target is still named with a distance
        /// reason.
        /// </summary>
        internal static float Range = 40f;
        internal static float Far = 60f;
        /// <summary>
        /// Satiety taken per paid flight in Place, and the base of the hunger shown by PriceText.
        /// </summary>
        internal static float Hunger = 1.5f;
        /// <summary>
        /// Height of the top of the clearance capsule in Free; Apart is the sideways shift Beside
        /// tries when a spot is taken.
        /// </summary>
        internal static float Room = 0.45f;
        internal static float Apart = 0.35f;

        /// <summary>
        /// Shared by Find and Seen; hits beyond 16 are dropped by RaycastNonAlloc.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly Target None = new Target();

        internal static string Nothing => Lang.T(NothingSrc);
        static int Mask
        {
            get
            {
                // The same layers serve the aim ray, the clearance capsule and the line-of-sight
                // ray.
                if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "vehicle");
                return _mask;
            }
        }

        internal static Target Look(Player p, bool munin)
        {
            int i = munin ? 1 : 0;                     // кожен ворон — свій кеш
            int j = 1 - i;
            // Unscaled time keeps the 0.25 s window the same under time scaling.
            if (_last[i] != null && Time.unscaledTime - _lastAt[i] < 0.25f) return _last[i];
            // свіжий знімок другого ворона годиться, якщо це не будова
            if (_last[j] != null && Time.unscaledTime - _lastAt[j] < 0.25f && !_last[j].Building)
            {
                // Building targets are not shared because their landing point is shifted to a side
                // that depends on which raven asks.
                _last[i] = _last[j];
                _lastAt[i] = _lastAt[j];
                return _last[i];
            }
            Target t = Find(p, munin);
            _last[i] = t;
            _lastAt[i] = Time.unscaledTime;
            return t;
        }
        static Target Find(Player p, bool munin)
        {
            // None is one shared empty target: no Why, no Name, not a building.
            if (p == null || GameCamera.instance == null) return None;
            Transform cam = GameCamera.instance.transform;
            int n = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, Range + 15f, Mask,
                QueryTriggerInteraction.Ignore);

            // найближче влучання, крім самого гравця
            int body = -1;
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                if (c == null || c.transform.IsChildOf(p.transform)) continue;
                if (body < 0 || Hits[i].distance < Hits[body].distance) body = i;
            }

            // спершу персонаж у прицілі: гравець чи звір
            Character who = SitOn.CharacterAt(cam, p, body >= 0 ? Hits[body].distance + 0.4f : Range + 15f);
            if (who != null)
            {
                // A Player goes into Player; any other character goes into Animal.
                Target t = new Target { Player = who as Player, Animal = who is Player ? null : who, Name = SitOn.NameOf(who) };
                t.Dist = Vector3.Distance(who.transform.position, p.transform.position);
                t.Why = t.Dist > Range
                    ? Lang.F("Задалеко: {0} м (до {1}).", Mathf.RoundToInt(t.Dist), Mathf.RoundToInt(Range))
                    : SitOn.WhyNot(who);
                return t;
            }

            // дрібниця на землі — летить і бере (RavenFetch).
            ItemDrop it = ItemAt(cam, body >= 0 ? Hits[body].distance + 0.4f : Range + 15f);
            if (it != null)
            {
                Target ft = new Target { Item = it, Name = RavenFetch.NameOf(it) };
                ft.Dist = Vector3.Distance(it.transform.position, p.transform.position);
                ft.Why = ft.Dist > RavenFetch.Range
                    ? Lang.F("Задалеко: {0} м (до {1}).", Mathf.RoundToInt(ft.Dist), Mathf.RoundToInt(RavenFetch.Range))
                    : RavenFetch.WhyNot(it);
                return ft;
            }

            if (body < 0) return None;   // ні річей, ні гравця, ні звіра — порожнеча, без червоного
            // RaycastHit is a struct, so this copy survives Seen reusing Hits later.
            RaycastHit hit = Hits[body];  // крізь гравця не ставимо

            // готова жердина (не тимчасове місце) — сяде на неї
            PerchView forus = hit.collider.GetComponentInParent<PerchView>();
            // Temporary spots (IsSpot) fall through to the surface logic below.
            if (forus != null && forus.Valid && !forus.IsSpot) return new Target { Perch = forus };

            // будова або природа: земля чи камінь
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            // solid is the root that Seen ignores, so the target's own colliders never block the
            // view.
            Transform solid = piece != null ? piece.transform : hit.collider.transform;
            Target tt = new Target { Building = true, Name = piece != null ? NameOf(piece) : NatureName(hit.collider) };
            if (piece == null && (hit.collider.GetComponentInParent<TreeBase>() != null || hit.collider.GetComponentInParent<TreeLog>() != null))
            {
                tt.Why = Lang.T("На дерево ворон поки не сідає.");
                return tt;
            }
            // на кораблі чи возі місце їде разом із ними
            Ship ship = piece != null ? piece.GetComponentInParent<Ship>() : null;
            // A ship takes precedence; a wagon is only looked up when the piece is not on a ship.
            Vagon wagon = ship == null && piece != null ? piece.GetComponentInParent<Vagon>() : null;
            ZNetView host = ship != null ? ship.GetComponent<ZNetView>() : wagon != null ? wagon.GetComponent<ZNetView>() : null;
            if (!Top(hit, out Vector3 at)) { tt.Why = Lang.T("Там нема де сісти зверху."); return tt; }

            // Distance is measured from the player to the landing point, not to the ray hit.
            Vector3 to = at - p.transform.position;
            tt.Dist = to.magnitude;
            if (tt.Dist > Range) { tt.Why = Lang.F("Задалеко: {0} м (до {1}).", Mathf.RoundToInt(tt.Dist), Mathf.RoundToInt(Range)); return tt; }

            to.y = 0f;
            // If the spot is within 0.1 m horizontally of the player, the player's flattened
            // facing is used; if that is vertical too, world forward.
            Vector3 fwd = to.sqrMagnitude > 0.01f ? to.normalized
                : Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;

            // місце зайняте — пробуємо поряд, кожен ворон спершу зі свого боку
            if (Taken(at))
            {
                // The two ravens get opposite sides; with Apart 0.35 each first tries 0.35 m to
                // its own side, then 0.35 m to the other.
                Vector3 side = Vector3.Cross(Vector3.up, fwd) * (munin ? -1f : 1f);
                if      (Beside(hit.collider, at + side * Apart, out Vector3 spot)) at = spot;
                else if (Beside(hit.collider, at - side * Apart, out spot)) at = spot;
                else { tt.Why = Lang.T("Тут місце лише на одного."); return tt; }
            }

            // Clearance and sight are checked after any sideways shift, on the final point.
            if (!Free(at)) { tt.Why = Lang.T("Над цим місцем щось є — нема де сісти."); return tt; }
            if (!Seen(p, at, solid)) { tt.Why = Lang.T("Звідси туди не видно."); return tt; }

            tt.At = at;
            tt.Fwd = fwd;
            // The follow text is stored on the spot by Place.
            if (host != null) tt.Follow = SitOn.OnThing(host, at);
            return tt;
        }

        // річ на землі під прицілом
        static ItemDrop ItemAt(Transform cam, float far)
        {
            if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
            // A 0.2 m sphere makes small items easier to hit than a thin ray; the length matches
            // the character search.
            if (!Physics.SphereCast(cam.position, 0.2f, cam.forward, out RaycastHit hit, far, _itemMask,
                QueryTriggerInteraction.Ignore)) return null;
            Collider c = hit.collider;
            return c != null ? c.GetComponentInParent<ItemDrop>() : null;
        }

        static string NatureName(Collider c)
        {
            // Terrain is called ground; any other non-piece surface is called stone.
            if (c.GetComponentInParent<Heightmap>() != null) return Lang.T("земля");
            return Lang.T("камінь");
        }

        // перекладена назва будови
        static string NameOf(Piece piece)
        {
            // A null name counts as empty; translation runs only when the game's localization
            // exists, and an empty result falls back to a generic word.
            string s = piece.m_name ?? "";
            if (Localization.instance != null) s = Lang.Game(s);
            return s.Length > 0 ? s : Lang.T("будова");
        }

        // Сідати ворон може лише на поверхню згори: промінь униз над місцем влучання.
        static bool Top(RaycastHit hit, out Vector3 at)
        {
            Collider c = hit.collider;
            // трохи вглиб колайдера від точки влучання, і висота над його верхом
            Vector3 away = hit.point - hit.normal * 0.03f;
            float top = c.bounds.max.y + 0.3f;
            if (c.Raycast(new Ray(new Vector3(away.x, top, away.z), Vector3.down),
                out RaycastHit deck, (top - c.bounds.min.y) + 0.5f) && deck.normal.y > 0.35f)
            {
                at = deck.point; return true;
            }
            // Fallback when the ray already struck an upward face (steeper than 60° is refused).
            if (hit.normal.y > 0.5f) { at = hit.point; return true; }  // вже зверху
            at = Vector3.zero; return false;
        }

        // та сама поверхня поряд, якщо там не зайнято
        static bool Beside(Collider c, Vector3 near, out Vector3 at)
        {
            // Same downward probe as Top, but the point must also be free of an active spot.
            float top = c.bounds.max.y + 0.3f;
            if (c.Raycast(new Ray(new Vector3(near.x, top, near.z), Vector3.down),
                out RaycastHit deck, (top - c.bounds.min.y) + 0.5f) && deck.normal.y > 0.35f
                && !Taken(deck.point)) { at = deck.point; return true; }
            at = Vector3.zero; return false;
        }

        // верх колайдера над його центром
        internal static bool TopOf(Collider c, out Vector3 at)
        {
            // Probes straight down at the bounds centre, so it fails when no upward surface lies
            // under the centre.
            Bounds b = c.bounds;
            float top = b.max.y + 0.3f;
            if (c.Raycast(new Ray(new Vector3(b.center.x, top, b.center.z), Vector3.down),
                out RaycastHit deck, (top - b.min.y) + 0.5f) && deck.normal.y > 0.35f)
            { at = deck.point; return true; }
            at = Vector3.zero; return false;
        }

        internal static bool Taken(Vector3 at)
        {
            // 0.09 is 0.3 m squared; idle spots do not count as taken.
            foreach (PerchView w in PerchView.All)
                if (w != null && w.IsSpot && !w.Idle && (w.transform.position - at).sqrMagnitude < 0.09f)
                    return true;                     // 0,3 м
            return false;
        }

        /// <summary>
        /// The capsule's lower sphere sits at 0.17 m with radius 0.12, so it starts 0.05 m above
        /// the surface and does not touch the perch itself.
        /// </summary>
        internal static bool Free(Vector3 at)
            => !Physics.CheckCapsule(at + Vector3.up * 0.17f, at + Vector3.up * Room, 0.12f, Mask,
                QueryTriggerInteraction.Ignore);

        // чи видно місце з очей гравця: сам гравець і ціль не заважають
        internal static bool Seen(Player p, Vector3 at, Transform root)
        {
            Vector3 from = p.GetEyePoint();
            // The target is 0.2 m above the spot, and the ray stops 0.15 m short of it, so the
            // landing surface itself is not a blocker.
            Vector3 dot = at + Vector3.up * 0.2f;
            Vector3 d = dot - from;
            float dist = d.magnitude;
            if (dist < 0.3f) return true;
            int n = Physics.RaycastNonAlloc(from, d / dist, Hits, dist - 0.15f, Mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                if (c == null || c.transform.IsChildOf(p.transform)) continue;
                if (root != null && c.transform.IsChildOf(root)) continue;
                return false;
            }
            return true;
        }

        internal static float CostOf(bool munin)
            => Orders.Cost * Norov.CostMul(Trust.Worn(munin));

        internal static string PriceText(bool munin)
        {
            float c = CostOf(munin);
            // Shown hunger is the scaled flight hunger plus a share of the cost, rounded to one
            // decimal: 1.84 gives 18.4, then 18, then 1.8.
            float eats = Hunger * Norov.SatietyMul(Trust.Worn(munin))
                       + c * Satiety.GiftShare;
            return Lang.F("{0} сили · ситість −{1}", Mathf.RoundToInt(Power.Price(munin, c)),
                Satiety.Num(Mathf.Round(eats * 10f) / 10f));
        }

        internal static string WhyNotNow(Player p, bool munin)
        {
            ItemDrop.ItemData g = RavenSeat.On(p, munin);
            if (g == null) return Lang.F("{0} нема на плечі.", Plugin.RavenNameGen(munin));
            // Zones 1 and below refuse; the text differs for starving and merely hungry.
            if (Satiety.Zone(g) <= 1)
                return Plugin.RavenName(munin) + (Trust.Starving(g) ? Lang.T(" голодує — не полетить.") : Lang.T(" голодний — не полетить."));
            if (Power.Get(g) < Power.Price(munin, CostOf(munin)))
                return Lang.F("Мало сили: треба {0}.", Mathf.RoundToInt(Power.Price(munin, CostOf(munin))));
            return null;
        }

        internal static string Go(Player p, bool munin, Target t)
        {
            string onBack = WhyNotNow(p, munin);
            if (onBack != null) return onBack;
            // Go uses the At and Fwd prepared by Find and always pays.
            return Place(p, munin, t.At, Quaternion.LookRotation(t.Fwd, Vector3.up), t.Follow, true);
        }

        internal static string Place(Player p, bool munin, Vector3 at, Quaternion rot, string follow, bool paid)
            => Place(p, munin, at, rot, follow, paid, out _);

        internal static string Place(Player p, bool munin, Vector3 at, Quaternion rot, string follow, bool paid,
            out PerchView v)
        {
            v = null;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
            if (prefab == null) return Lang.T("Не вийшло: місця для ворона нема в грі.");

            // Strength is checked again here because Place can be called without Go.
            if (paid && Power.Get(RavenSeat.On(p, munin)) < Power.Price(munin, CostOf(munin)))
                return Lang.F("Мало сили: треба {0}.", Mathf.RoundToInt(Power.Price(munin, CostOf(munin))));

            GameObject o = UnityEngine.Object.Instantiate(prefab, at, rot);
            v = o.GetComponent<PerchView>();
            // A spot that fails to come up valid is destroyed before any charge is made.
            if (v == null || !v.Valid) { UnityEngine.Object.Destroy(o); v = null; return Lang.T("Не вийшло: місце не з'явилося."); }
            if (paid) Power.Spend(p, munin, CostOf(munin));
            if (follow != null) v.Zdo.Set("RavenWatch_follow", follow);   // їде разом із кораблем чи возом
            if (paid) { Satiety.Flew(munin, Hunger); Trust.Ordered(munin); }
            // Clearing both caches makes the next Look cast again and see the new spot as taken.
            _last[0] = _last[1] = null;                 // знімки прицілу вже не свіжі
            Perches.Sit(p, v, munin, 0);
            return null;
        }

        // Свої тимчасові місця, що простояли без ворона 3 с, раз у секунду прибираємо.
        static float _next;
        static readonly List<PerchView> _gone = new List<PerchView>();

        internal static void Tick()
        {
            SitOn.Tick();
            // SitOn.Tick runs on every call; the cleanup below runs at most once per second of
            // game time.
            if (Time.time < _next || ZNetScene.instance == null) return;
            _next = Time.time + 1f;
            _gone.Clear();
            foreach (PerchView w in PerchView.All)
            {
                // Only spots owned by this client are cleaned up.
                if (w == null || !w.IsSpot || !w.Owner) continue;
                // IdleSince -1 marks an active spot; the first idle pass stamps the time. Removal
                // needs 3 s, so with a 1 s tick it happens 3–4 s after the spot empties.
                if (!w.Idle) { w.IdleSince = -1f; continue; }
                if (w.IdleSince < 0f) { w.IdleSince = Time.time; continue; }
                if (Time.time - w.IdleSince >= 3f) _gone.Add(w);
            }
            // Destruction runs in a second pass, outside the enumeration of PerchView.All.
            foreach (PerchView w in _gone)
                ZNetScene.instance.Destroy(w.gameObject);
            _gone.Clear();
        }

        /// <summary>
        /// Find fills at most one of Player, Animal, Item, Perch or Building. A non-null Why is the
        /// refusal text. At, Fwd and Follow are set only on accepted surface targets.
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
