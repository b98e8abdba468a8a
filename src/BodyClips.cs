/*
 * Holds body animation clips as timed keys of per-bone vectors and samples them, along with the
 * rules and conditions that decide when a clip plays. A clip's Keys must stay sorted by time,
 * because Value, Along and Fill search them in order. Sort, AddKey and Slice keep that order.
 * Editing goes through AddBone, RemoveBone, AddKey, Fill and Slice. Value turns the keys into a
 * smooth pose at the moment MomentFor picks. A rule parses its When text into PAnimCond tests,
 * re-parses only when the text changes, and holds only if every test holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A clip of named bones, each keyed with one Vector3 per key, with flags for looping, easing
    /// and holding, and caches for bone order and limb use that are rebuilt when bones or keys
    /// change.
    /// </summary>
    internal sealed class PAnimClip
    {
        public string Name;

        public bool Frozen;

        public bool Eased;

        public bool Stays;

        public bool Carried;

        public bool IsPart;

        public bool GroundFeet;

        public float Vary;

        public bool ClothOff;

        public string Drive;

        public float DriveMin;

        /// <summary>
        /// Bones in rank order, built lazily by Ordered; null means it must be rebuilt.
        /// </summary>
        private List<string> _ordered;

        public bool FromFile;

        public bool FromNet;

        /// <summary>
        /// A negative In means no fade was set. The fade is then BodyClips.EasedFade for an eased
        /// clip and 0 otherwise, so In = -1 on an eased clip gives EasedFade, while In = 0.2 gives
        /// 0.2 either way. FadeOut reads Out the same way.
        /// </summary>
        internal float FadeIn => In >= 0f ? In : (Eased ? BodyClips.EasedFade : 0f);

        internal float FadeOut => Out >= 0f ? Out : (Eased ? BodyClips.EasedFade : 0f);

        /// <summary>
        /// True when the clip is frozen, touches something, or poses any leg bone.
        /// </summary>
        internal bool HoldsWalk => Frozen || Touch.Length > 0 || MovesLegs;

        // Whether the clip moves this limb's target across its keys, or turns its pole away from the limb's own.
        internal bool LegSaid(BodyClips.Limb m)
        {
            // Cache key for _legSaid. A change in key or bone count gives a new stamp, which drops
            // every cached answer; for example, 3 keys and 5 bones give 197.
            int stamp = Keys.Count * 64 + Bones.Count;
            if (stamp != _legStamp)
            {
                _legSaid.Clear();
                _legStamp = stamp;
            }
            if (_legSaid.TryGetValue(m.Name, out bool said)) return said;

            string poleName = m.Name + ".p";
            bool first = true;
            Vector3 start = Vector3.zero;
            foreach (PAnimKey k in Keys)
            {
                // The first key holding the limb sets the start, and the limb counts as moved once
                // a later key lies more than BodyAnimator.FootStep from that start.
                if (k.V.TryGetValue(m.Name, out Vector3 v))
                {
                    if (first) { start = v; first = false; }
                    else if (Vector3.Distance(v, start) > BodyAnimator.FootStep) said = true;
                }
                // A pole key, named after the limb plus ".p", counts once its angle from m.Pole
                // passes BodyClips.PoleSame. Near-zero pole vectors are skipped because they have
                // no direction.
                if (k.V.TryGetValue(poleName, out v) && v.sqrMagnitude > 0.0001f
                    && Vector3.Angle(v, m.Pole) > BodyClips.PoleSame) said = true;
            }
            _legSaid[m.Name] = said;
            return said;
        }

        // Whether the clip poses the body, hips, legs or feet.
        internal bool MovesLegs
        {
            get
            {
                // Matched by name: exactly move, body or Hips, names starting with @LeftFoot or
                // @RightFoot, and names ending in Leg, Foot or ToeBase.
                foreach (string b in Bones)
                    if (b == "move" || b == "body" || b == "Hips" || b.StartsWith("@LeftFoot", StringComparison.Ordinal)
                        || b.StartsWith("@RightFoot", StringComparison.Ordinal) || b.EndsWith("Leg", StringComparison.Ordinal)
                        || b.EndsWith("Foot", StringComparison.Ordinal) || b.EndsWith("ToeBase", StringComparison.Ordinal)) return true;
                return false;
            }
        }

        internal int ModeOf(string bone) { return Modes.TryGetValue(bone, out int m) ? m : 0; }
        /// <summary>
        /// Mode 0 is the default and is never stored, so setting 0 removes the entry.
        /// </summary>
        internal void SetMode(string bone, int mode) { if (mode == 0) Modes.Remove(bone); else Modes[bone] = mode; }

        internal List<string> Ordered()
        {
            // A matching count is taken as proof the cache is current; AddBone and RemoveBone also
            // clear it.
            if (_ordered != null && _ordered.Count == Bones.Count) return _ordered;
            _ordered = new List<string>(Bones);
            _ordered.Sort((a, b) => BodyClips.Rank(a).CompareTo(BodyClips.Rank(b)));
            return _ordered;
        }

        internal void Sort()
        {
            // Value, Along and AddKey depend on Keys being in time order.
            Keys.Sort((a, b) => a.T.CompareTo(b.T));
            Events.Sort((a, b) => a.T.CompareTo(b.T));
        }

        internal void AddBone(string bone)
        {
            if (Bones.Contains(bone)) return;
            Bones.Add(bone);
            _ordered = null;
            // A new bone gets zero in each existing key that lacks it, so the keys stay complete.
            foreach (PAnimKey k in Keys) if (!k.V.ContainsKey(bone)) k.V[bone] = Vector3.zero;
        }

        internal void RemoveBone(string bone)
        {
            Bones.Remove(bone);
            Modes.Remove(bone);
            _ordered = null;
            foreach (PAnimKey k in Keys) k.V.Remove(bone);
        }

        // The key at t, made if there isn't one. A new key copies the pose so far at t.
        internal PAnimKey AddKey(float t)
        {
            // Any key within 0.005 s of the clamped time is reused rather than doubled;
            // AddKey(1.003) returns a key at 1.0. The pose is sampled before the new key joins
            // Keys, so the new key copies the curve, and a first key gets zeros.
            t = Mathf.Clamp(t, 0f, Length);
            foreach (PAnimKey k in Keys)
                if (Mathf.Abs(k.T - t) < 0.005f) return k;

            PAnimKey key = new PAnimKey { T = t };
            foreach (string b in Bones) key.V[b] = Keys.Count > 0 ? Value(b, t) : Vector3.zero;
            Keys.Add(key);
            Sort();
            return key;
        }

        // The clip that plays between a part's marks, with times re-based to zero.
        internal PAnimClip Slice(PAnimPart p)
        {
            // from is clamped into the clip and to is kept at least 0.05 s after it. With Length 2
            // and a part from 0.5 to 1.5, the slice is 1 s long: a cut key at 0, the inner keys
            // between 0.505 and 1.495 shifted back by 0.5, and a cut key at 1.0.
            float from = Mathf.Clamp(p.From, 0f, Length);
            float to = Mathf.Clamp(p.To, from + 0.05f, Length);
            PAnimClip s = new PAnimClip
            {
                Name = Name + "." + p.Name,
                Length = to - from,
                Loop = p.How == "loop",
                Stays = p.How == "hold",
                IsPart = true,
                Pivot = Pivot, Frozen = Frozen, Eased = Eased, GroundFeet = GroundFeet, Strength = Strength,
                In = In, Out = Out, Touch = Touch, ClothOff = ClothOff, Prop = Prop, PropHand = PropHand,
                PropScale = PropScale, Vary = Vary, Inertia = Inertia
            };
            s.Bones.AddRange(Bones);
            foreach (KeyValuePair<string, int> m in Modes) s.Modes[m.Key] = m.Value;

            Cut(s, from, from);
            // Inner keys within 0.005 s of either edge are left out so they don't sit on a cut
            // key. Each copy gets its own dictionary and set, so editing the slice leaves this
            // clip untouched.
            foreach (PAnimKey k in Keys)
                if (k.T > from + 0.005f && k.T < to - 0.005f)
                    s.Keys.Add(new PAnimKey { T = k.T - from, V = new Dictionary<string, Vector3>(k.V), Own = k.Own != null ? new HashSet<string>(k.Own) : null });
            Cut(s, to, from);

            // Events are taken in [from, to), marks in [from, to] inclusive, both re-based to the
            // part's start.
            foreach (PAnimEvent ev in Events) if (ev.T >= from && ev.T < to) s.Events.Add(new PAnimEvent { T = ev.T - from, Sound = ev.Sound, Volume = ev.Volume });
            foreach (PAnimEvent m in Marks) if (m.T >= from && m.T <= to) s.Marks.Add(new PAnimEvent { T = m.T - from, Sound = m.Sound });

            // Only the wants that lie inside the part, re-based.
            foreach (string w in Wants)
            {
                string inPart = WantIn(w, from, to);
                if (inPart != null) s.Wants.Add(inPart);
            }
            return s;
        }

        // A want written as "2-3 keep going" clipped to one part. null = unreadable or not inside the part.
        private static string WantIn(string want, float from, float to)
        {
            // "2-3 keep going" with from 1 and to 4 splits into times 2 and 3 and the text "keep
            // going", and gives "1-2 keep going". A single time such as "2.5 wave" keeps b equal
            // to a. A bad number, or a span reaching more than 0.001 outside the part, gives null.
            string[] parts = want.Trim().Split(new[] { ' ' }, 2);
            string[] span = parts[0].Split('-');
            if (!float.TryParse(span[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float a)) return null;
            float b = a;
            if (span.Length > 1 && !float.TryParse(span[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b)) return null;
            if (a < from - 0.001f || b > to + 0.001f) return null;

            string span2 = (a - from).ToString("0.###", CultureInfo.InvariantCulture)
                + (span.Length > 1 ? "-" + (b - from).ToString("0.###", CultureInfo.InvariantCulture) : "");
            return span2 + (parts.Length > 1 ? " " + parts[1] : "");
        }

        // One key per bone at that time, so a part starts and ends where the clip does.
        private void Cut(PAnimClip s, float t, float from)
        {
            PAnimKey k = new PAnimKey { T = t - from };
            // The sample time stays just under Length because a looping clip wraps Length back to
            // 0 in Value, which would give the first pose instead of the last at a part's end.
            foreach (string b in Bones) k.V[b] = Value(b, Mathf.Min(t, Length - 0.001f));
            s.Keys.Add(k);
        }

        // A copy that no longer shares keys or events with the file it was read from.
        internal PAnimClip Copy(string name)
        {
            // Round-trips through the text form from BodyClips.Write and BodyClips.Parse, so the
            // copy shares no lists with this clip.
            PAnimClip c = BodyClips.Parse(BodyClips.Write(this), name);
            c.Name = name;
            return c;
        }

        // How far into the clip it plays. A driven clip maps the drive value from DriveMin to DriveMax onto its length.
        internal float MomentFor(float seconds, float driveValue, bool driven)
        {
            if (driven)
            {
                // With DriveMin 0, DriveMax 10, a drive value of 5 and Length 2, the moment is 1
                // s. InverseLerp clamps values outside the range to the ends, and a DriveMin equal
                // to DriveMax gives 0.
                float k = Mathf.Abs(DriveMax - DriveMin) > 1e-5f ? Mathf.InverseLerp(DriveMin, DriveMax, driveValue) : 0f;
                return k * Length;
            }
            // A clip that doesn't loop stops at its end. A looping one wraps, with the length kept
            // at least 0.001 so Repeat has a non-zero period.
            if (!Loop) return Mathf.Clamp(seconds, 0f, Length);
            return Mathf.Repeat(seconds, Mathf.Max(0.001f, Length));
        }

        // Keys that leave a bone out get the value the curve through the bone's own keys has at their time.
        internal void Fill()
        {
            foreach (string b in Bones)
            {
                List<PAnimKey> own = new List<PAnimKey>();
                foreach (PAnimKey k in Keys) if (k.V.ContainsKey(b)) own.Add(k);
                // Bones keyed in every key, or in none, are skipped.
                if (own.Count == Keys.Count || own.Count == 0) continue;

                Dictionary<PAnimKey, Vector3> give = new Dictionary<PAnimKey, Vector3>();
                // Each missing value comes from Along over the bone's own keys, taken in Keys
                // order, so Keys must already be sorted.
                foreach (PAnimKey k in Keys) if (!k.V.ContainsKey(b)) give[k] = Along(own, b, k.T);
                foreach (KeyValuePair<PAnimKey, Vector3> g in give) g.Key.V[b] = g.Value;
            }
        }

        // The value a bone would have if it had been keyed at t.
        private static Vector3 Along(List<PAnimKey> own, string b, float t)
        {
            int n = own.Count;
            int i = -1;
            // i is the last own key at or before t. Before the first own key or after the last,
            // the nearest end value is held. Slopes at the outer own keys are zero, so the curve
            // flattens there.
            for (int j = 0; j < n; j++) if (own[j].T <= t) i = j;
            if (i < 0) return own[0].V[b];
            if (i >= n - 1) return own[n - 1].V[b];

            float t0 = own[i].T, t1 = own[i + 1].T, d = t1 - t0;
            Vector3 p1 = own[i].V[b], p2 = own[i + 1].V[b];
            Vector3 m1 = i > 0 ? Slope(own[i - 1].V[b], p1, p2, t0 - own[i - 1].T, d) : Vector3.zero;
            Vector3 m2 = i + 2 < n ? Slope(p1, p2, own[i + 2].V[b], d, own[i + 2].T - t1) : Vector3.zero;
            return Hermite(p1, p2, m1, m2, d > 1e-4f ? (t - t0) / d : 0f, d);
        }

        // t is how far into the clip, in seconds; between keys the pose follows a Catmull-Rom curve, or a Hermite curve that doesn't overshoot when eased.
        internal Vector3 Value(string bone, float t)
        {
            int n = Keys.Count;
            if (n == 0) return Vector3.zero;
            if (n == 1) return Get(Keys[0], bone);

            // Only a looping, undriven clip with real length wraps; any other clip clamps t into
            // [0, Length].
            bool wrap = Loop && Drive == null && Length > 1e-3f;
            if (wrap) { t %= Length; if (t < 0f) t += Length; }
            else t = Mathf.Clamp(t, 0f, Length);

            // the keys either side of t; a looping clip wraps round so the last joins the first
            int a = -1;
            for (int i = 0; i < n; i++) if (Keys[i].T <= t) a = i;

            int b, c, d;
            float ta, tb;
            if (wrap)
            {
                // Before a wrapping clip's first key, the segment runs from the last key, placed
                // Length earlier, to the first. When a is the last key, b wraps to 0 and the first
                // key is placed Length later.
                if (a < 0) { a = n - 1; ta = Keys[n - 1].T - Length; b = 0; tb = Keys[0].T; }
                else { ta = Keys[a].T; b = (a + 1) % n; tb = b == 0 ? Keys[0].T + Length : Keys[b].T; }
                c = (a - 1 + n) % n;
                d = (b + 1) % n;
            }
            else
            {
                // A clip that doesn't wrap holds its end keys outside the keyed range, and its
                // outer neighbours c and d are clamped to the ends.
                if (a < 0) return Get(Keys[0], bone);
                if (a >= n - 1) return Get(Keys[n - 1], bone);
                b = a + 1; ta = Keys[a].T; tb = Keys[b].T;
                c = Mathf.Max(a - 1, 0);
                d = Mathf.Min(b + 1, n - 1);
            }

            float span = tb - ta;
            // s is the 0 to 1 fraction of the way from key a to key b; a span under 1e-4 s gives
            // 0, which is key a.
            float s = span > 1e-4f ? Mathf.Clamp01((t - ta) / span) : 0f;
            Vector3 k0 = Get(Keys[c], bone), k1 = Get(Keys[a], bone);
            Vector3 k2 = Get(Keys[b], bone), k3 = Get(Keys[d], bone);

            if (Eased)
            {
                // the ends of a looping clip join across the seam, so they load each other; a clip that stops just holds them
                float t0 = c == a ? 0f : ta - Keys[c].T;
                float t1 = d == b ? 0f : Keys[d].T - tb;
                if (wrap) { t0 = Mathf.Repeat(t0, Length); t1 = Mathf.Repeat(t1, Length); }
                return Hermite(k1, k2, Slope(k0, k1, k2, t0, span), Slope(k1, k2, k3, span, t1), s, span);
            }
            // Uniform Catmull-Rom: it passes through k1 at s 0 and k2 at s 1, uses k0 and k3 only
            // for shape, and ignores uneven key spacing.
            float s2 = s * s, s3 = s2 * s;
            return 0.5f * (2f * k1 + (-k0 + k2) * s + (2f * k0 - 5f * k1 + 4f * k2 - k3) * s2 + (-k0 + 3f * k1 - 3f * k2 + k3) * s3);
        }

        /// <summary>
        /// A key without the bone reads as zero.
        /// </summary>
        private static Vector3 Get(PAnimKey k, string bone) { return k.V.TryGetValue(bone, out Vector3 v) ? v : Vector3.zero; }
        /// <summary>
        /// Slope at the middle point from the two secants. It is 0 if either interval is under 1e-4
        /// or the secants differ in sign or one is flat, which makes a local peak flat. Otherwise
        /// it is their harmonic mean: secants 1 and 3 give 1.5. That mean is never above twice the
        /// smaller secant, which keeps the curve from overshooting.
        /// </summary>
        private static float Slope1(float a, float b, float c, float d0, float d1)
        {
            if (d0 <= 1e-4f || d1 <= 1e-4f) return 0f;
            float before = (b - a) / d0, after = (c - b) / d1;
            return before * after <= 0f ? 0f : 2f * before * after / (before + after);
        }
        private static Vector3 Slope(Vector3 a, Vector3 b, Vector3 c, float d0, float d1)
        {
            return new Vector3(Slope1(a.x, b.x, c.x, d0, d1), Slope1(a.y, b.y, c.y, d0, d1), Slope1(a.z, b.z, c.z, d0, d1));
        }
        /// <summary>
        /// Cubic Hermite over s from 0 to 1. The slopes are per second, so they are scaled by the
        /// span h to fit the unit parameter.
        /// </summary>
        private static Vector3 Hermite(Vector3 p1, Vector3 p2, Vector3 m1, Vector3 m2, float s, float h)
        {
            float s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * p1 + (s3 - 2f * s2 + s) * h * m1 + (3f * s2 - 2f * s3) * p2 + (s3 - s2) * h * m2;
        }

        public float Length = 1f;

        public bool Loop = true;

        public float Pivot = 1.1f;

        public readonly Dictionary<string, string> Follow = new Dictionary<string, string>();

        public float Strength = 1f;

        /// <summary>
        /// -1 means unset; see FadeIn.
        /// </summary>
        public float In = -1f;

        public float Out = -1f;

        public string Say = "";

        public string Touch = "";

        public float Inertia = 1f;

        public string Prop = "";

        public string PropHand = "r";

        public float PropScale = 1f;

        public readonly List<string> Wants = new List<string>();

        public readonly List<PAnimEvent> Marks = new List<PAnimEvent>();

        public readonly List<PAnimPart> Parts = new List<PAnimPart>();

        public float DriveMax = 1f;

        /// <summary>
        /// Every key is meant to hold a value for each name here, which AddBone, RemoveBone and
        /// Fill maintain.
        /// </summary>
        public readonly List<string> Bones = new List<string>();

        private readonly Dictionary<string, bool> _legSaid = new Dictionary<string, bool>();
        private int _legStamp = -1;

        public readonly Dictionary<string, int> Modes = new Dictionary<string, int>();

        /// <summary>
        /// Kept sorted by T.
        /// </summary>
        public readonly List<PAnimKey> Keys = new List<PAnimKey>();

        public readonly List<PAnimEvent> Events = new List<PAnimEvent>();
    }

    /// <summary>
    /// A named rule for Clip that holds while every condition parsed from When holds.
    /// </summary>
    internal sealed class PAnimRule
    {
        internal bool Holds(BodyAnimator a)
        {
            // Parsing is redone only when When changes. An unreadable When leaves _conds null, so
            // the rule never holds. An empty When parses to an empty list, so it always holds.
            if (_conds == null || _parsedFrom != When) { _conds = PAnimCond.Parse(When); _parsedFrom = When; }
            if (_conds == null) return false;
            foreach (PAnimCond c in _conds) if (!c.Holds(a)) return false;
            return true;
        }

        // The same for the older animator (002's PlayerAnimator).
        internal bool Holds(PlayerAnimator a)
        {
            if (_conds == null || _parsedFrom != When) { _conds = PAnimCond.Parse(When); _parsedFrom = When; }
            if (_conds == null) return false;
            foreach (PAnimCond c in _conds) if (!c.Holds(a)) return false;
            return true;
        }

        // Whether the When could be read at all; a broken one disables the rule rather than misplaying.
        internal bool Readable()
        {
            if (_conds == null || _parsedFrom != When) { _conds = PAnimCond.Parse(When); _parsedFrom = When; }
            return _conds != null;
        }

        /// <summary>
        /// A plain ordinal substring test on the raw text; a null When uses nothing.
        /// </summary>
        internal bool Uses(string value) { return When != null && When.IndexOf(value, StringComparison.Ordinal) >= 0; }
        internal bool NeedsTag()
        {
            // An unreadable rule reports true; otherwise the answer is true when any condition is
            // a tag test that isn't negated.
            if (!Readable()) return true;
            foreach (PAnimCond c in _conds) if (c.IsTag) return true;
            return false;
        }

        public string Name = "rule";

        public bool On = true;

        public string Clip = "";

        public float FadeIn = 0.25f;

        public float FadeOut = 0.35f;
        public float Speed = 1f;


        public string When = "";

        public int Slot;
        /// <summary>
        /// The text _conds was parsed from, compared on each use to detect edits.
        /// </summary>
        private string _parsedFrom;
        private List<PAnimCond> _conds;
    }

    /// <summary>
    /// One test from a When text: either that the animator has a tag, or that a named value
    /// compares to a number, optionally negated.
    /// </summary>
    internal sealed class PAnimCond
    {
        /// <summary>
        /// Set for a tag test; null means a value comparison.
        /// </summary>
        private string _tag;

        private string _op;

        private float _num;

        private bool _not;

        internal static List<PAnimCond> Parse(string text)
        {
            List<PAnimCond> list = new List<PAnimCond>();
            if (string.IsNullOrEmpty(text)) return list;
            // Pieces are joined by &, and spaces are removed. "tag:sit & !speed>0.5" gives a tag
            // test and, if speed is in BodyClips.Values, a negated comparison. Empty pieces are
            // skipped, and any bad piece makes the whole result null.
            foreach (string raw in text.Split('&'))
            {
                string p = raw.Trim().Replace(" ", "");
                if (p.Length == 0) continue;
                PAnimCond c = new PAnimCond();
                // A leading ! negates the whole piece, before the tag or operator is looked for.
                if (p.StartsWith("!")) { c._not = true; p = p.Substring(1); }
                if (p.StartsWith("tag:"))
                {
                    c._tag = p.Substring(4);
                    if (c._tag.Length == 0) return null;
                    list.Add(c);
                    continue;
                }
                // Two-character operators are tried first; in "x>=2", trying > first would leave
                // "=2" as the number, which fails to parse. A match at index 0 has no name, so the
                // next operator is tried.
                string[] ops = { ">=", "<=", "!=", ">", "<", "=" };
                bool done = false;
                foreach (string op in ops)
                {
                    int i = p.IndexOf(op, StringComparison.Ordinal);
                    if (i <= 0) continue;
                    // The name's position in BodyClips.Values is what ValueAt reads later; a name
                    // not found there makes the text unreadable.
                    c._index = System.Array.IndexOf(BodyClips.Values, p.Substring(0, i));
                    c._op = op;
                    if (!float.TryParse(p.Substring(i + op.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out c._num)) return null;
                    if (c._index < 0) return null;
                    done = true;
                    break;
                }
                if (!done) return null;
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Only a plain tag test counts, since a negated tag test can hold without the tag.
        /// </summary>
        internal bool IsTag { get { return _tag != null && !_not; } }

        internal bool Holds(BodyAnimator a)
        {
            bool r;
            if (_tag != null) r = a.HasTag(_tag);
            else r = Compare(a.ValueAt(_index));
            return _not ? !r : r;
        }

        internal bool Holds(PlayerAnimator a)
        {
            bool r = _tag != null ? a.HasTag(_tag) : Compare(a.ValueAt(_index));
            return _not ? !r : r;
        }

        private bool Compare(float v)
        {
            // Equality and inequality allow 1e-4 of slack; the default arm handles "=".
            return _op switch
            {
                ">=" => v >= _num,
                "<=" => v <= _num,
                "!=" => Mathf.Abs(v - _num) > 1e-4f,
                ">" => v > _num,
                "<" => v < _num,
                _ => Mathf.Abs(v - _num) <= 1e-4f
            };
        }

        /// <summary>
        /// Index into BodyClips.Values; -1 until parsed.
        /// </summary>
        private int _index = -1;
    }
}
