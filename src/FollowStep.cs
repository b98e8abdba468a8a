using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // A raven from the player's shoulder flies ahead along a laid-out route,
    // perching at each point until the player catches up. The step is done
    // when the player reaches the last point.
    internal sealed class FollowStep : ErrandStep
    {
        // Radius of the rune ring at the start of the route.
        private const float StartRing = 12f;
        // How close the player must be to a point to count as being there.
        private const float Reach = 12f;
        // Past this the perched raven calls the player along.
        private const float Lag = 30f;
        /// <summary>
        /// Least number of seconds between two calls of the perched raven to a lagging player.
        /// </summary>
        private const float CallGap = 10f;
        // Close enough to the start for its ring and stake to show.
        private const float Seen = 80f;
        // Seconds after a hit given or taken during which the guide waits.
        private const float Fight = 8f;
        // Further than this off the route, the player is told to get back on it.
        private const float Back = 25f;
        /// <summary>
        /// Largest number of points Walk lays out, start included, which caps a route at 59 steps.
        /// </summary>
        private const int MaxPoints = 60;

        // The slot holding the route, and the points parsed from it.
        private string _slot = "";
        /// <summary>
        /// Kept per step instance; _ptsFor is the coded string it was parsed from.
        /// </summary>
        private List<Vector3> _pts = new List<Vector3>();
        /// <summary>
        /// Null at first, so the first call always parses, even when the slot holds an empty
        /// string.
        /// </summary>
        private string _ptsFor;
        private float _callAt;
        private bool _backTold;
        private bool _stuckTold;

        // With "auto", the raven sets off by itself once the player is at the start.
        private bool _auto;

        protected override void Read()
        {
            _slot = Arg(1, "");
            _auto = Arg(2, "") == "auto";
        }

        internal override int Need { get { return 1; } }

        // The time to walk the whole route at the trial pace.
        internal override float Wait
        {
            get
            {
                float m = 0f;
                for (int i = 1; i < _pts.Count; i++)
                    m += Flat(_pts[i - 1], _pts[i]);
                // Horizontal length in metres divided by TrialPace; at a pace of 3, a 600 m route
                // gives 200.
                return m / ErrandMods.TrialPace;
            }
        }

        private static string Key(int i)
        {
            // Key of this step's mark in the run, distinct for each step index.
            return "follow" + i;
        }

        // Parsed from the slot the route was written to, and reparsed when that
        // changes.
        private List<Vector3> Points(ErrandRun r)
        {
            string coded;
            if (!r.Slot.TryGetValue(_slot, out coded))
                coded = "";
            if (coded == _ptsFor)
                return _pts;
            _ptsFor = coded;
            _pts = new List<Vector3>();
            // Element 0 is the repeated last point that Route puts first, so parsing starts at 1;
            // unreadable parts are dropped.
            string[] parts = coded.Split('|');
            for (int i = 1; i < parts.Length; i++)
            {
                Vector3 p;
                if (ErrandSteps.Point(parts[i], out p))
                    _pts.Add(p);
            }
            return _pts;
        }

        // The mark is "index:m/h" — which guide-point is leading, and which
        // raven is flying it.
        private static bool State(ErrandRun r, int i, out int at, out bool munin)
        {
            string mark = r.Mark(Key(i));
            int c = mark.IndexOf(':');
            // An index that does not parse gives 0; without a ':' the step counts as not started.
            at = c > 0 ? Errands.I(mark.Substring(0, c), 0) : 0;
            munin = c > 0 && mark.Substring(c + 1) == "m";
            return c > 0;
        }

        // The errand's own raven guides, unless it is not free and the other one is.
        private static bool Guide(Player p, ErrandRun r)
        {
            // Switches to the other raven only when the errand's own one is not free and the other
            // one is.
            if (!Free(p, r.Munin) && Free(p, !r.Munin)) return !r.Munin;
            return r.Munin;
        }

        // A raven on the shoulder that is not perched somewhere.
        private static bool Free(Player p, bool munin)
        {
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            return item != null && !Perches.On(item);
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            // Heights are dropped so distances are measured on the map.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // On the ground, where the raven can be seen.
        private static Vector3 Ground(Vector3 v)
        {
            // Without a zone system the height is left as given.
            if (ZoneSystem.instance != null) v.y = ZoneSystem.instance.GetSolidHeight(v);
            return v;
        }

        // The guide-point nearest to the player on the map.
        private int Nearest(Player p, List<Vector3> pts)
        {
            int at = 0;
            float best = float.MaxValue;
            for (int i = 0; i < pts.Count; i++)
            {
                float d = Flat(p.transform.position, pts[i]);
                if (d < best) { best = d; at = i; }
            }
            return at;
        }

        // The raven is perched within a few metres of the point.
        private static bool Sits(ItemDrop.ItemData item, Vector3 point)
        {
            Vector3 spot;
            return item != null && Perches.On(item) && Perches.SpotPos(item, out spot)
                   && Flat(spot, point) < 4f;
        }

        // The way along the route through a guide-point, so the raven faces
        // along the bend.
        private static Quaternion Facing(List<Vector3> pts, int k)
        {
            // The segment from the previous to the next point; at either end the point itself
            // stands in for the missing neighbour.
            Vector3 seg = (k + 1 < pts.Count ? pts[k + 1] : pts[k])
                          - (k > 0 ? pts[k - 1] : pts[k]);
            seg.y = 0f;
            // Under 0.1 m of horizontal travel there is no clear way, so no turn is made.
            if (!(seg.sqrMagnitude > 0.01f)) return Quaternion.identity;
            return Quaternion.LookRotation(seg.normalized, Vector3.up);
        }

        // The guide is on its way or perched where it was sent.
        private bool Leading(ErrandRun r, int i, Player p)
        {
            int at;
            bool munin;
            List<Vector3> pts = Points(r);
            if (!State(r, i, out at, out munin) || at >= pts.Count) return false;
            // Perches.Busy is taken to cover a raven still in flight; Sits covers one already
            // perched within 4 m of the point.
            return Perches.Busy(munin) || Sits(RavenSeat.On(p, munin), pts[at]);
        }

        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            List<Vector3> pts = Points(r);
            at = Vector3.zero;
            radius = StartRing;
            if (pts.Count == 0) return false;
            int index;
            bool munin;
            if (!State(r, i, out index, out munin))
            {
                at = pts[0];
                radius = StartRing;
                return true;
            }
            // The stored index is clamped, so a shorter reparsed route still gives a valid point.
            at = pts[Mathf.Clamp(index, 0, pts.Count - 1)];
            return true;
        }

        internal override string ActLabel(ErrandRun r, int i, Player p, out string why)
        {
            why = null;
            List<Vector3> pts = Points(r);
            int at;
            bool munin;
            bool begun = State(r, i, out at, out munin);
            // No action once the step is done or while the guide is leading.
            if (r.Count[i] >= 1 || p == null || pts.Count < 2
                || (begun && Leading(r, i, p))) return "";
            bool wantMunin = Guide(p, r);
            ItemDrop.ItemData shoulder = RavenSeat.On(p, wantMunin);
            if (shoulder == null)
                why = Lang.T("з вороном на плечі");
            else if (Perches.On(shoulder) || Perches.Busy(wantMunin))
                why = Lang.T("коли ворон на плечі");
            else if (!begun && Flat(p.transform.position, pts[0]) > Reach)
                why = Lang.T("на місці старту");
            else if (begun && Flat(p.transform.position, pts[Nearest(p, pts)]) > Back)
                why = Lang.T("на маршруті");
            return begun ? Lang.T("Веди далі") : Lang.T("Веди мене");
        }

        // Sends the guide ahead to the next point.
        internal override string Act(ErrandRun r, int i, Player p)
        {
            List<Vector3> pts = Points(r);
            int at;
            bool was;
            bool wantMunin = Guide(p, r);
            // The player's nearest point decides how far the guide is sent, not the stored index.
            int now = Nearest(p, pts);
            // Sent on from the point the player is nearest to.
            int next = !State(r, i, out at, out was)
                ? 1
                : Flat(p.transform.position, pts[now]) <= Reach
                    ? Mathf.Min(pts.Count - 1, now + 1)
                    : now;
            // A non-null reason means the raven did not fly, and the mark is left as it was.
            string why = Perches.Lead(p, wantMunin, Ground(pts[next]), Facing(pts, next));
            if (why != null) return why;
            r.SetMark(Key(i), next.ToString(CultureInfo.InvariantCulture) + ":" + (wantMunin ? "m" : "h"));
            _backTold = false;
            // A hand-given send caws; the automatic send in Tick does not.
            ScreamFx.CawAll(p, wantMunin, 1f, 1f);
            RavenMsg.Center(p, Lang.F("{0} злетів уперед. Іди за ним.", Plugin.RavenName(wantMunin)), 1);
            return null;
        }

        internal override bool Tick(ErrandRun r, int i, Player p)
        {
            List<Vector3> pts = Points(r);
            if (p == null || r.Count[i] >= 1) return false;
            if (pts.Count < 2)
            {
                // No route to follow: the step passes rather than holding the
                // errand for good.
                Errands.Log("follow: no route in slot «" + _slot + "» — the step passes");
                // Marks the step done; true reports the change.
                r.Count[i] = 1;
                return true;
            }

            int at;
            bool munin;
            if (!State(r, i, out at, out munin))
            {
                // Not started yet: show the ring and stake at the start once
                // the player is near.
                if (Flat(p.transform.position, pts[0]) < Seen)
                {
                    RuneRing.Want(pts[0], StartRing);
                    RuneRing.WantStake(pts[0]);
                }
                // An auto step sends the raven off by itself once it can.
                string later;
                // _callAt also limits auto sends to one try every 3 seconds.
                if (_auto && Time.time > _callAt)
                    if (ActLabel(r, i, p, out later).Length > 0 && later == null)
                    {
                        _callAt = Time.time + 3f;
                        Act(r, i, p);
                        Errands.Keep(p, r);
                    }
                return false;
            }
            // Clamped, since a new route in the slot may have fewer points than the stored index.
            at = Mathf.Clamp(at, 0, pts.Count - 1);

            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            bool sits = Sits(item, pts[at]);

            // The guide is back on the shoulder: tell the player once how to
            // send it on.
            if (!sits && !Perches.Busy(munin))
            {
                if (!_backTold)
                {
                    _backTold = true;
                    RavenMsg.Center(p, Lang.F("{0} повернувся до тебе. Повернись на маршрут і скажи «Веди далі» — у колі J чи в книзі.", Plugin.RavenName(munin)), 1);
                }
                return false;
            }
            _backTold = false;
            // Still flying: nothing to check until it perches.
            if (!sits) return false;

            float d = Flat(p.transform.position, pts[at]);
            // During a fight the guide waits.
            bool fight = Time.time - Senses.HitFoeAt < Fight
                         || Time.time - Senses.HurtByFoeAt < Fight;
            // Within Reach of the perched guide and no hit for Fight seconds.
            if (d <= Reach && !fight)
            {
                // At the last point the step finishes and the guide is called back without a
                // sound.
                if (at >= pts.Count - 1)
                {
                    r.Count[i] = 1;
                    Perches.CallSilent(p, item, munin);
                    return true;
                }

                // Up with the guide — send it on to the next point, without a caw.
                int next = at + 1;
                string why = Perches.Lead(p, munin, Ground(pts[next]), Facing(pts, next));
                if (why != null)
                {
                    // Told to the player once, and logged.
                    if (!_stuckTold)
                    {
                        _stuckTold = true;
                        RavenMsg.Center(p, why, 1);
                        Errands.Log("follow: the guide did not fly on — " + why);
                    }
                    return false;
                }
                _stuckTold = false;
                r.SetMark(Key(i), next.ToString(CultureInfo.InvariantCulture) + ":" + (munin ? "m" : "h"));
                Errands.Keep(p, r);
                return false;
            }

            // The player lags behind: the guide calls, at most once every few
            // seconds.
            if (d > Lag && Time.time > _callAt)
            {
                _callAt = Time.time + CallGap;
                Transform spot = Perches.SpotOf(item);
                if (spot != null)
                    ScreamFx.CawAt(spot, spot.position + Vector3.up * 0.3f, 1f, 1f, false, Voice.CodeOn(p, munin));
            }
            return false;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= 1) return Lang.T("Дійш{ов|ла} туди, куди вів ворон");
            List<Vector3> pts = Points(r);
            if (pts.Count < 2 || p == null) return Lang.T("Іди за вороном");

            int at;
            bool munin;
            if (!State(r, i, out at, out munin))
                return Lang.F("Дійди до рунного кілка на місці старту й скажи ворону «Веди мене» — ще {0} м",
                    Mathf.RoundToInt(Mathf.Max(0f, Flat(p.transform.position, pts[0]) - Reach)));

            string name = Plugin.RavenName(munin);
            // Point 0 is the start, so points are counted 1 to Count-1.
            string s = Lang.F("Іди за вороном: {0} сидить попереду — точка {1} з {2}", name, Mathf.Clamp(at, 1, pts.Count - 1), pts.Count - 1);
            if (!Leading(r, i, p)) s += Lang.T(" (він повернувся до тебе: «Веди далі» на маршруті)");
            return s;
        }

        // ------------------------------------------------------------ laying

        // Length of one step of a walked route, in metres.
        internal static float Step = 30f;
        // Turns tried, in order, when the way ahead is blocked.
        private static readonly float[] Turns = { 0f, 25f, -25f, 50f, -50f, 75f, -75f, 100f, -100f };

        // Lays out a route: either to the point filled into slot[2], or a walk
        // of a random length between slot[2] and slot[3]. It starts from the end
        // of a route filled in under "from:", or else from a spot around the
        // player. The result is the last point, then every point, joined by '|'.
        internal static string Route(Player p, string[] slot, Dictionary<string, string> filled, float within, out string why)
        {
            why = null;
            if (p == null || WorldGenerator.instance == null)
            {
                why = Lang.T("Світ ще не готовий.");
                return null;
            }

            Vector3 target = Vector3.zero;
            bool toPlace = false;
            float length = 0f;
            string t;
            // A target point in the filled value named by slot[2] leads there; otherwise the route
            // walks a random length, 300 to 500 m by default.
            if (slot.Length > 2 && filled != null && filled.TryGetValue(slot[2], out t)
                && ErrandSteps.ParsePoint(t, out target))
                toPlace = true;
            else
                length = UnityEngine.Random.Range(
                    slot.Length > 2 ? Errands.F(slot[2], 300f) : 300f,
                    slot.Length > 3 ? Errands.F(slot[3], 500f) : 500f);

            // A route that goes on from an earlier one keeps that one's heading.
            string placed = null;
            float away = float.NaN;
            // When more than one "from:" entry is given, the last one found wins.
            foreach (string s in slot)
                if (s.StartsWith("from:") && filled != null) filled.TryGetValue(s.Substring(5), out placed);
            if (placed != null)
            {
                // The heading of the earlier route's last leg.
                string[] pel = placed.Split('|');
                Vector3 a;
                Vector3 b;
                // At least three parts are needed: the repeated last point plus two route points
                // form the final leg.
                if (pel.Length > 2 && ErrandSteps.ParsePoint(pel[pel.Length - 2], out a)
                    && ErrandSteps.ParsePoint(pel[pel.Length - 1], out b) && Flat(a, b) > 1f)
                    away = Angle(b - a);
            }

            // Six tries before giving up.
            for (int a = 0; a < 6; a++)
            {
                string anchor;
                // With an earlier route, each try starts again from its last point, which comes
                // first in its coded string.
                if (placed != null) anchor = placed; else
                {
                    anchor = ErrandSteps.Around(p, 100f, 300f, within, out why);
                }
                if (anchor == null) continue;

                Vector3 back;
                if (!ErrandSteps.ParsePoint(anchor, out back)) continue;

                // The lands the player may be led through; meadows are always allowed.
                string lands;
                // Allowed lands are stored as "|A|B|"; the default "|" allows only meadows.
                if (!p.m_customData.TryGetValue("RavenWatch_lands", out lands)) lands = "|";

                // Along the earlier route's heading with some spread, or at random.
                List<Vector3> path = Walk(back, toPlace, target, length, lands,
                    float.IsNaN(away) ? away : away + UnityEngine.Random.Range(-40f, 40f));
                if (path == null) continue;

                // The "x/z|x/z|x/z…" string the rest of the run reads the route back from.
                StringBuilder sb = new StringBuilder(ErrandSteps.Pt(path[path.Count - 1].x))
                    .Append('/').Append(ErrandSteps.Pt(path[path.Count - 1].z));
                foreach (Vector3 pt in path) sb.Append('|').Append(ErrandSteps.Pt(pt.x)).Append('/').Append(ErrandSteps.Pt(pt.z));
                why = null;
                return sb.ToString();
            }

            // Keeps the last reason from Around if it gave one.
            why = why ?? Lang.T("Ворон не знайшов дороги, якою тебе повести.");
            return null;
        }

        // Heading of a direction on the map, in degrees — north is 0, east 90.
        private static float Angle(Vector3 d)
        {
            // With x as east and z as north, (1,0,0) gives 90.
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        // \brief Walk a trail out step by step.
        // @param start where the trail begins.
        // @param toPlace whether the trail ends at target rather than after length.
        // @param heading0 the way the first step is aimed, or NaN to pick it at random.
        private static List<Vector3> Walk(Vector3 start, bool toPlace, Vector3 target,
            float length, string lands, float heading0)
        {
            List<Vector3> walk = new List<Vector3>() { start };
            Vector3 at = start;
            float heading = toPlace ? Angle(target - start)
                : float.IsNaN(heading0) ? UnityEngine.Random.Range(0f, 360f) : heading0;
            float walked = 0f;
            while (walk.Count < MaxPoints)
            {
                // Within 45 m, one and a half steps, the target is added as the last point.
                if (toPlace && Flat(at, target) <= Step * 1.5f)
                {
                    walk.Add(target);
                    return walk;
                }
                // Length counts whole 30 m steps, so the walk ends at or just past length.
                if (!toPlace && walked >= length) return walk;

                // Straight at the target, or the current heading with a little
                // wander; then the turns are tried in order.
                float intended = toPlace ? Angle(target - at) : heading + UnityEngine.Random.Range(-15f, 15f);
                bool moved = false;
                foreach (float turn in Turns)
                {
                    float h = (intended + turn) * Mathf.Deg2Rad;
                    Vector3 step = at + new Vector3(Mathf.Sin(h), 0f, Mathf.Cos(h)) * Step;
                    if (!Walkable(at, step, lands)) continue;
                    // Not back onto the point before the last one.
                    if (walk.Count > 1 && Flat(step, walk[walk.Count - 2]) < Step * 0.9f) continue;
                    at = step;
                    heading = intended + turn;
                    walked += Step;
                    walk.Add(step);
                    moved = true;
                    break;
                }
                // A dead end, where no turn is walkable, fails the whole walk, and Route tries
                // again.
                if (!moved) return null;
            }

            // Running out of points before reaching a target means failure; a walk by length keeps
            // what it has.
            return toPlace ? null : walk;
        }

        private static bool Walkable(Vector3 from, Vector3 to, string lands)
        {
            // Stay inside the world's edge.
            if (to.x * to.x + to.z * to.z > 9800f * 9800f) return false;

            // A water level of 30 is used when there is no zone system.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            WorldGenerator world = WorldGenerator.instance;
            Vector3 mid = (from + to) * 0.5f;
            float fromH = world.GetHeight(from.x, from.z);
            float height = world.GetHeight(to.x, to.z);

            // Not under the water, nor on the very edge of it.
            if (height < water + 1f || world.GetHeight(mid.x, mid.z) < water + 0.5f) return false;

            // No steep climbs or drops along the step.
            if (Mathf.Abs(height - fromH) > 9f
                || Mathf.Abs(world.GetHeight(mid.x, mid.z) - fromH) > 6f
                || Mathf.Abs(height - world.GetHeight(mid.x, mid.z)) > 6f) return false;

            // The biome is checked only at the step's end, not at its midpoint.
            Heightmap.Biome b = world.GetBiome(to.x, to.z, 0.02f, false);
            // Never the ocean; meadows always, other lands only when allowed.
            return b != Heightmap.Biome.Ocean
                   && (b == Heightmap.Biome.Meadows || lands.Contains("|" + b + "|"));
        }
    }
}
