using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Where a person likes to be at leisure: by a lit fire, on a seat, at a crafting place, or
    /// at the places a story gives it (Authored). Places near a friend are worth more
    /// (PersonWorth). Also a roof to hide under, its favourite spot, and how cold it is.
    /// </summary>
    internal static class NpcPlaces
    {
        /// <summary>A place: where to stand, what to look at, the thing itself, and how to be there.</summary>
        internal sealed class Place
        {
            public string Kind = "";
            public Vector3 To, Look, Thing;
            public Func<Vector3> Stand;
            public Func<NpcActor, bool> There;
            public bool Sit, Exact;
            public float Extra, Min, Max;
            public string Clip = "", From = "", Out = "";
        }

        /// <summary>The kinds of places and the pose taken there.</summary>
        internal static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>
        {
            { "fire", "warm" }, { "seat", "" }, { "craft", "rest" }, { "rest", "rest" }, { "stand", "" }, { "look", "" }, { "fetch", "" }, { "lean", "lean" },
        };

        internal static Func<NpcActor, List<Place>> Authored;
        internal static Action<NpcActor> ClipBegins;
        internal static readonly List<Func<NpcActor, NpcActor, float>> PersonWorth = new List<Func<NpcActor, NpcActor, float>>();
        static List<Place> _list = new List<Place>();

        /// <summary>raven npc places &lt;who&gt;: the places it would pick now, by kind.</summary>
        internal static void Wire()
        {
            Npcs.Commands["places"] = (p, who, a, aim) =>
            {
                var parts = new List<string>();
                foreach (string kind in new[] { "fire", "seat", "craft" })
                {
                    NpcMind.Plan best = Best(who, kind);
                    parts.Add(kind + ": " + (best != null ? Npcs.V(best.To) : "—"));
                }
                return who.Name + " · " + string.Join("; ", parts.ToArray()) + (Favourite(who, out Vector3 fav) ? " · улюблене: " + Npcs.V(fav) : "");
            };
        }

        internal static List<Place> Begin() { _list = new List<Place>(); return _list; }

        internal static Place Spot(string kind, Vector3 stand, Vector3 look, Vector3 thing)
        {
            var p = new Place { Kind = kind, To = stand, Look = look, Thing = thing };
            _list.Add(p);
            return p;
        }

        /// <summary>A point dist away from at, toward from.</summary>
        internal static Vector3 Side(Vector3 at, Vector3 from, float dist)
        {
            Vector3 d = from - at;
            d.y = 0f;
            return NpcKit.Floor(at + (d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward) * dist);
        }

        static List<Place> Around(NpcActor a, string kind)
        {
            List<Place> story = Authored != null ? Authored(a) : null;
            var r = new List<Place>();
            if (story != null) foreach (Place p in story) if (p.Kind == kind) r.Add(p);
            if (r.Count > 0) return r;
            NpcBase b = NpcBase.For(NpcRules.Home(a));
            Vector3 me = a.transform.position;
            Begin();
            if (kind == "fire") foreach (Component c in b.Round(typeof(Fireplace)) ?? new List<Component>())
                    if (c is Fireplace f && f.IsBurning()) Spot(kind, Side(f.transform.position, me, 1.6f), f.transform.position, f.transform.position);
            if (kind == "seat") foreach (Component c in b.Round(typeof(Chair)) ?? new List<Component>())
                    if (c is Chair ch && NpcMind.MealSeat(ch.transform.position) == ch) Spot(kind, ch.transform.position, ch.transform.position + ch.transform.forward, ch.transform.position).Sit = true;
            if (kind == "craft") foreach (Component c in b.Things(typeof(CraftingStation)) ?? new List<Component>())
                    Spot(kind, Side(c.transform.position, me, 1.4f), c.transform.position, c.transform.position);
            r.AddRange(_list);
            return r;
        }

        static float Worth(NpcActor a, Place p)
        {
            float w = p.Extra - Utils.DistanceXZ(a.transform.position, p.To) * 0.05f;
            foreach (NpcActor o in NpcActor.Live)
                if (o != null && o != a && Utils.DistanceXZ(o.transform.position, p.To) < 4f)
                    foreach (Func<NpcActor, NpcActor, float> f in PersonWorth) w += f(a, o);
            return w;
        }

        /// <summary>The plan for the best place of a kind, or null when there is none.</summary>
        internal static NpcMind.Plan Best(NpcActor a, string kind)
        {
            Place best = null;
            float bw = float.MinValue;
            foreach (Place p in Around(a, kind)) { float w = Worth(a, p) + UnityEngine.Random.value * 0.5f; if (w > bw) { bw = w; best = p; } }
            if (best == null) return null;
            Kinds.TryGetValue(kind, out string pose);
            return new NpcMind.Plan
            {
                Kind = best.Sit ? NpcMind.Task.Sit : NpcMind.Task.Go, To = best.Stand != null ? best.Stand() : best.To,
                Near = best.Exact ? 0.3f : 1f, Looks = true, Look = best.Look, Pose = best.Clip.Length > 0 ? best.Clip : pose ?? "",
            };
        }

        /// <summary>Resting right where it stands.</summary>
        internal static NpcMind.Plan RestHere(NpcActor a) => new NpcMind.Plan { Kind = NpcMind.Task.Idle, To = a.transform.position, Pose = "rest" };

        internal static bool AnyFire(NpcActor a)
        {
            NpcBase b = NpcBase.For(NpcRules.Home(a));
            foreach (Component c in b.Round(typeof(Fireplace)) ?? new List<Component>()) if (c is Fireplace f && f.IsBurning()) return true;
            return false;
        }

        /// <summary>Its own favourite spot: one of the seats and fires of its home, the same one each time.</summary>
        internal static bool Favourite(NpcActor a, out Vector3 at)
        {
            at = Vector3.zero;
            if (a == null || !NpcResident.Is(a)) return false;
            NpcBase b = NpcBase.For(NpcRules.Home(a));
            var all = new List<Component>(b.Round(typeof(Fireplace)) ?? new List<Component>());
            all.AddRange(b.Round(typeof(Chair)) ?? new List<Component>());
            all.RemoveAll(c => c == null);
            if (all.Count == 0) return false;
            all.Sort((x, y) => x.transform.position.x.CompareTo(y.transform.position.x));
            at = all[(int)((uint)a.Id.GetStableHashCode() % (uint)all.Count)].transform.position;
            return true;
        }

        internal static bool Roofed(NpcActor a, NpcBase b, out Vector3 under, out bool inside) => Roofed(a, b, out under, out inside, out _);

        /// <summary>The nearest spot of its base under a roof (a seat or a fire indoors first).</summary>
        internal static bool Roofed(NpcActor a, NpcBase b, out Vector3 under, out bool inside, out string why)
        {
            under = Vector3.zero;
            inside = false;
            why = null;
            if (b == null) { why = "no base"; return false; }
            float bd = float.MaxValue;
            foreach (Type t in new[] { typeof(Chair), typeof(Fireplace), typeof(Bed), typeof(CraftingStation) })
                foreach (Component c in b.Things(t) ?? new List<Component>())
                {
                    if (c == null) continue;
                    Vector3 p = Side(c.transform.position, a.transform.position, 1f);
                    float d = Utils.DistanceXZ(p, a.transform.position);
                    if (d < bd && NpcToil.Roof(p + Vector3.up)) { bd = d; under = p; inside = b.Inside(p); }
                }
            if (bd == float.MaxValue) { why = "no roof at its base"; return false; }
            return true;
        }

        /// <summary>How cold it is outside now, 0 to 1 (freezing weather and night in the cold lands).</summary>
        internal static float Cold()
        {
            if (EnvMan.instance == null) return 0f;
            float c = EnvMan.IsFreezing() ? 1f : EnvMan.IsCold() ? 0.5f : 0f;
            return Mathf.Clamp01(c + (EnvMan.IsNight() ? 0.2f : 0f) * (c > 0f ? 1f : 0f));
        }
    }
}
