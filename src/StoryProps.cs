using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Things a story character holds: the player or a person takes one (a game item, or a story
    /// piece lifted from where it stands), carries it in a hand, on the arm or in both hands,
    /// puts it back, sets it down, drops or throws it. What a body holds is one short code on its
    /// ZDO, so everyone sees it; StoryPropView shows it. A person of the story may keep their own
    /// thing (people: carry:), set it down when their hands are wanted and fetch it again.
    /// </summary>
    internal static class StoryProps
    {
        internal const string Usage = "prop take <річ|-> [left|right|arm|free] [square] [size <м>] [from <місце>] · prop put · prop drop · prop throw <куди>";
        static readonly int KProp = "RavenWatch_prop".GetStableHashCode();
        static readonly int KFetch = "RavenWatch_propFetch".GetStableHashCode();

        internal static float Glide = 0.35f, ThrowArc = 0.25f, ThrowTurns = 1f, ThrowSpeed = 8f, FetchWant = 3f;

        /// <summary>What the story asks to hold.</summary>
        internal sealed class Ask
        {
            public string Item = "-", Hand = "r", Piece = "-";
            public float Size;
            public bool Free, Square;
        }

        /// <summary>What a body holds now, as its code says.</summary>
        internal sealed class Held
        {
            public string Item = "-", Hand = "r", Piece = "-";
            public float Size;
            public bool Free, Square, HasRest, Thrown, Fell, HasHome;
            public Vector3 RestAt, HomeAt;
            public Quaternion RestTurn = Quaternion.identity, HomeTurn = Quaternion.identity;

            internal string Code()
            {
                string flags = (Free ? "f" : "") + (Square ? "s" : "") + (HasRest ? "r" : "") + (Thrown ? "t" : "") + (Fell ? "d" : "") + (HasHome ? "h" : "");
                return string.Join("|", Item, Hand, N(Size), flags.Length > 0 ? flags : "-", Piece,
                    V(RestAt), Q(RestTurn), V(HomeAt), Q(HomeTurn));
            }

            internal static Held Of(string code)
            {
                Held h = new Held();
                string[] f = (code ?? "").Split('|');
                if (f.Length > 0 && f[0].Length > 0) h.Item = f[0];
                if (f.Length > 1 && f[1].Length > 0) h.Hand = f[1];
                if (f.Length > 2) float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out h.Size);
                string flags = f.Length > 3 ? f[3] : "";
                h.Free = flags.IndexOf('f') >= 0; h.Square = flags.IndexOf('s') >= 0; h.HasRest = flags.IndexOf('r') >= 0;
                h.Thrown = flags.IndexOf('t') >= 0; h.Fell = flags.IndexOf('d') >= 0; h.HasHome = flags.IndexOf('h') >= 0;
                if (f.Length > 4 && f[4].Length > 0) h.Piece = f[4];
                if (f.Length > 5) h.RestAt = ReadV(f[5]);
                if (f.Length > 6) h.RestTurn = ReadQ(f[6]);
                if (f.Length > 7) h.HomeAt = ReadV(f[7]);
                if (f.Length > 8) h.HomeTurn = ReadQ(f[8]);
                return h;
            }
        }

        /// <summary>How a thing of this kind sits and falls (tuned per item in story/props).</summary>
        internal sealed class Nums
        {
            public float SetAhead = 0.6f, FallFor = 0.5f, FallTilt = 70f;
            public float ArmAlong = 0.6f, ArmDrop = 0.06f, ArmOut = 0.05f, ArmRx, ArmRy = 90f, ArmRz;
        }

        static readonly string[] NumNames = { "ahead", "fallfor", "falltilt", "along", "drop", "out", "rx", "ry", "rz" };
        static Dictionary<string, float[]> _own;

        // ── numbers ──
        static string N(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        static string V(Vector3 v) { return N(v.x) + "," + N(v.y) + "," + N(v.z); }
        static string Q(Quaternion q) { return q.x.ToString("0.####", CultureInfo.InvariantCulture) + "," + q.y.ToString("0.####", CultureInfo.InvariantCulture)
            + "," + q.z.ToString("0.####", CultureInfo.InvariantCulture) + "," + q.w.ToString("0.####", CultureInfo.InvariantCulture); }
        static float[] Floats(string s, int n)
        {
            float[] r = new float[n];
            string[] f = s.Split(',');
            for (int i = 0; i < n && i < f.Length; i++) float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out r[i]);
            return r;
        }
        static Vector3 ReadV(string s) { float[] f = Floats(s, 3); return new Vector3(f[0], f[1], f[2]); }
        static Quaternion ReadQ(string s)
        {
            float[] f = Floats(s, 4);
            Quaternion q = new Quaternion(f[0], f[1], f[2], f[3]);
            return f[0] == 0f && f[1] == 0f && f[2] == 0f && f[3] == 0f ? Quaternion.identity : q;
        }

        /// <summary>An item's own numbers, by NumNames order (NaN = the default); null = none.
        /// story/props: «&lt;item&gt; ahead=0.8 ry=45 …».</summary>
        internal static float[] OwnOf(string item)
        {
            if (_own == null)
            {
                _own = new Dictionary<string, float[]>();
                foreach (KeyValuePair<string, string> file in StoryFiles.All("props"))
                    foreach (KeyValuePair<int, string> line in StoryFiles.Lines(file.Value))
                    {
                        string[] w = line.Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        float[] own = new float[NumNames.Length];
                        for (int i = 0; i < own.Length; i++) own[i] = float.NaN;
                        for (int i = 1; i < w.Length; i++)
                        {
                            int eq = w[i].IndexOf('='), k = eq > 0 ? Array.IndexOf(NumNames, w[i].Substring(0, eq)) : -1;
                            if (k < 0 || !float.TryParse(w[i].Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out own[k]))
                                Story.Log("props: " + file.Key + ":" + line.Key + ": «" + w[i] + "» (" + string.Join("|", NumNames) + "=число)");
                        }
                        _own[w[0]] = own;
                    }
            }
            return item != null && _own.TryGetValue(item, out float[] o) ? o : null;
        }

        internal static Nums NumsOf(float[] own)
        {
            Nums n = new Nums();
            if (own == null) return n;
            float Get(int i, float def) { return i < own.Length && !float.IsNaN(own[i]) ? own[i] : def; }
            n.SetAhead = Get(0, n.SetAhead); n.FallFor = Get(1, n.FallFor); n.FallTilt = Get(2, n.FallTilt);
            n.ArmAlong = Get(3, n.ArmAlong); n.ArmDrop = Get(4, n.ArmDrop); n.ArmOut = Get(5, n.ArmOut);
            n.ArmRx = Get(6, n.ArmRx); n.ArmRy = Get(7, n.ArmRy); n.ArmRz = Get(8, n.ArmRz);
            return n;
        }

        /// <summary>Seconds a thrown thing flies from one spot to another.</summary>
        internal static float FlightFor(Vector3 from, Vector3 to)
        {
            return Mathf.Clamp(Vector3.Distance(from, to) / ThrowSpeed, 0.3f, 2f);
        }

        // ── reading the story's words ──
        /// <summary>«take» words from w[i]: the item, then its options.</summary>
        internal static Ask Read(string[] w, int i, out string why)
        {
            why = null;
            if (w == null || i >= w.Length) { why = Usage; return null; }
            Ask a = new Ask { Item = w[i] };
            for (int k = i + 1; k < w.Length; k++)
                switch (w[k])
                {
                    case "left": a.Hand = "l"; break;
                    case "right": a.Hand = "r"; break;
                    case "arm": a.Hand = "a"; break;
                    case "free": a.Free = true; break;
                    case "square": a.Square = true; break;
                    case "size":
                        if (k + 1 >= w.Length || !float.TryParse(w[++k], NumberStyles.Float, CultureInfo.InvariantCulture, out a.Size) || a.Size < 0f)
                        { why = "size <метрів> — число"; return null; }
                        break;
                    case "from":
                        if (k + 1 >= w.Length) { why = "from <місце> — яке місце?"; return null; }
                        a.Piece = w[++k];
                        break;
                    case "wait": break;
                    default:
                        // a bare word after the item is where it lies
                        if (a.Piece == "-" && k == i + 1) { a.Piece = w[k]; break; }
                        why = "невідоме «" + w[k] + "»: " + Usage; return null;
                }
            if (a.Item == "-" && a.Piece == "-") { why = "«-» — річ самого місця: треба from <місце>"; return null; }
            return a;
        }

        /// <summary>A person's own thing (people: carry:).</summary>
        internal static Ask ReadCarry(string v, out string why)
        {
            return Read((v ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries), 0, out why);
        }

        /// <summary>A step's words from the verb at w[i]: null = fine, else what is wrong.</summary>
        internal static string Check(string[] w, int i)
        {
            if (w == null || i >= w.Length) return Usage;
            switch (w[i])
            {
                case "put": case "drop": return null;
                case "throw": return i + 1 < w.Length ? StoryWhere.Why(w[i + 1]) : "prop throw <куди>";
                case "take":
                    Read(w, i + 1, out string why);
                    return why;
                default: return Usage;
            }
        }

        /// <summary>The place word of a step whose verb is at w[i].</summary>
        internal static string PlaceOf(string[] w, int i)
        {
            if (w == null || i >= w.Length) return null;
            if (w[i] == "throw") return i + 1 < w.Length ? w[i + 1] : null;
            if (w[i] != "take") return null;
            Ask a = Read(w, i + 1, out _);
            return a != null && a.Piece != "-" ? a.Piece : null;
        }

        // ── codes on bodies ──
        static ZDO ZdoOf(Component who)
        {
            if (who is NpcActor a) return a.Zdo;
            ZNetView nv = who != null ? who.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        static string CodeOf(Component who)
        {
            ZDO z = ZdoOf(who);
            return z != null ? z.GetString(KProp, "") : "";
        }

        static Held HeldOf(Component who)
        {
            string code = CodeOf(who);
            return code.Length > 0 ? Held.Of(code) : null;
        }

        static void SetCode(Component who, string code)
        {
            if (who is NpcActor a)
            {
                if (a.Owned) { if (a.Zdo != null) a.Zdo.Set(KProp, code); }
                else a.Act(code.Length > 0 ? "prop " + code : "prop");
                return;
            }
            ZNetView nv = who != null ? who.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            nv.GetZDO().Set(KProp, code);
        }

        /// <summary>The routed acts, so the owner of a person writes what it holds.</summary>
        internal static void Wire()
        {
            NpcActor.Acts["prop"] = (a, w) => { if (a.Zdo != null) a.Zdo.Set(KProp, w.Length > 1 ? w[1] : ""); };
            NpcActor.Acts["propfetch"] = (a, w) => { if (a.Zdo != null) a.Zdo.Set(KFetch, w.Length > 1 && w[1] == "1"); };
        }

        static void SetFetch(NpcActor a, bool may)
        {
            if (a == null) return;
            if (a.Owned) { if (a.Zdo != null) a.Zdo.Set(KFetch, may); }
            else a.Act("propfetch " + (may ? "1" : "0"));
        }

        static Vector3 Ground(Vector3 at)
        {
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetSolidHeight(at);
            return at;
        }

        /// <summary>Where the thing shows now (the view's, else its code's rest).</summary>
        static Vector3 NowAt(Component who, Held h)
        {
            StoryPropView v = StoryPropView.Of(who.gameObject);
            if (v != null && v.Root(out Vector3 at)) return at;
            return h.Hand == "-" ? h.RestAt : who.transform.position + Vector3.up * 1.2f;
        }

        // ── what the story does ──
        /// <summary>Takes the asked thing into the hand: null = done, else why not.</summary>
        internal static string Take(Component who, Ask ask)
        {
            if (who == null || ask == null) return "нема кому";
            Held h = new Held { Item = ask.Item, Hand = ask.Hand, Size = ask.Size, Free = ask.Free, Square = ask.Square, Piece = ask.Piece };
            if (ask.Piece != "-")
            {
                ZNetView piece = StoryWhere.Piece(ask.Piece);
                if (piece == null) return "нема місця «" + ask.Piece + "» (чи його ще не збудовано)";
                if (h.Item == "-") h.Item = Utils.GetPrefabName(piece.gameObject);
                h.HasRest = h.HasHome = true;
                h.RestAt = h.HomeAt = piece.transform.position;
                h.RestTurn = h.HomeTurn = piece.transform.rotation;
            }
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(h.Item) == null && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(h.Item) == null)
                return "нема речі «" + h.Item + "»";
            SetCode(who, h.Code());
            return null;
        }

        /// <summary>The thing is put away: back where it was taken from, or out of the hand.</summary>
        internal static void Put(Component who)
        {
            if (who == null || CodeOf(who).Length == 0) return;
            SetCode(who, "");
        }

        /// <summary>A person sets the thing down on the ground before them.</summary>
        internal static void PutDown(NpcActor a)
        {
            Held h = HeldOf(a);
            if (h == null || h.Hand == "-") return;
            Nums n = NumsOf(OwnOf(h.Item));
            h.Hand = "-"; h.Thrown = h.Fell = false; h.HasRest = true;
            h.RestAt = Ground(a.transform.position + a.transform.forward * n.SetAhead);
            h.RestTurn = Quaternion.Euler(0f, a.transform.eulerAngles.y, 0f);
            SetCode(a, h.Code());
        }

        /// <summary>The thing falls from the hand at the feet; seconds it falls.</summary>
        internal static float Drop(Component who)
        {
            Held h = HeldOf(who);
            if (h == null || h.Hand == "-") return 0f;
            Nums n = NumsOf(OwnOf(h.Item));
            h.Hand = "-"; h.Thrown = false; h.Fell = true; h.HasRest = true;
            h.RestAt = Ground(who.transform.position + who.transform.forward * (n.SetAhead * 0.5f));
            h.RestTurn = who.transform.rotation * Quaternion.Euler(90f, 0f, 0f);
            SetCode(who, h.Code());
            return n.FallFor;
        }

        /// <summary>The thing flies to a spot (at a body: it lands at its feet); seconds it flies.</summary>
        internal static float Throw(Component who, Vector3 to, bool body)
        {
            Held h = HeldOf(who);
            if (h == null || h.Hand == "-") return 0f;
            Vector3 from = NowAt(who, h);
            if (body)
            {
                Vector3 off = who.transform.position - to; off.y = 0f;
                to += off.sqrMagnitude > 0.01f ? off.normalized * 0.5f : Vector3.zero;
            }
            h.Hand = "-"; h.Fell = false; h.Thrown = true; h.HasRest = true;
            h.RestAt = Ground(to);
            h.RestTurn = Quaternion.Euler(0f, who.transform.eulerAngles.y, 0f);
            SetCode(who, h.Code());
            return FlightFor(from, h.RestAt);
        }

        /// <summary>A person's hands are wanted (clip) or the story sets its thing aside (story):
        /// what is in hand goes to the ground. Set down for a clip, it may be fetched again when free;
        /// set down by the story, only once the story says prop fetch.</summary>
        internal static void SetDown(NpcActor a, bool clip, bool story)
        {
            if (a == null || !InHand(a)) return;
            PutDown(a);
            if (clip || story) SetFetch(a, clip);
        }

        /// <summary>Holds a thing in the hand or on the arm (not lying on the ground).</summary>
        internal static bool InHand(NpcActor a)
        {
            Held h = a != null ? HeldOf(a) : null;
            return h != null && h.Hand != "-";
        }

        /// <summary>The person's own thing (people: carry:), if the story gives one.</summary>
        internal static Ask CarryOf(NpcActor a)
        {
            if (a == null) return null;
            StoryPeople.Person p = StoryPeople.All.Find(x => x.Npc == a.Id);
            return p != null ? p.Carry : null;
        }

        /// <summary>Picks its thing up: from where it lies (ground), or straight onto the hand.</summary>
        internal static bool PickUp(NpcActor a, Ask ask, bool ground)
        {
            if (a == null || ask == null) return false;
            Held was = HeldOf(a);
            Held h = new Held { Item = ask.Item, Hand = ask.Hand, Size = ask.Size, Free = ask.Free, Square = ask.Square, Piece = ask.Piece };
            if (was != null && was.Hand == "-" && ground)
            {
                h.Item = was.Item; h.Piece = was.Piece;
                h.HasRest = true; h.RestAt = was.RestAt; h.RestTurn = was.RestTurn;
            }
            if (was != null) { h.HasHome = was.HasHome; h.HomeAt = was.HomeAt; h.HomeTurn = was.HomeTurn; }
            if (h.Item == "-") return false;
            SetCode(a, h.Code());
            SetFetch(a, false);
            return true;
        }

        /// <summary>Where the person's own thing lies, if it lies on the ground; inside = under a roof.</summary>
        internal static bool Lying(NpcActor a, out Vector3 at, out Quaternion rot, out bool inside)
        {
            Held h = a != null ? HeldOf(a) : null;
            at = h != null ? h.RestAt : Vector3.zero;
            rot = h != null ? h.RestTurn : Quaternion.identity;
            inside = false;
            if (h == null || h.Hand != "-") return false;
            Cover.GetCoverForPoint(at + Vector3.up * 0.3f, out _, out inside);
            return true;
        }

        /// <summary>The person may go for its thing when free.</summary>
        internal static bool MayFetch(NpcActor a)
        {
            return a != null && a.Zdo != null && a.Zdo.GetBool(KFetch, false);
        }

        /// <summary>npc &lt;who&gt; prop fetch: it may go for its thing when free.</summary>
        internal static void Fetch(string who)
        {
            SetFetch(Npcs.Find(who), true);
        }

        /// <summary>npc &lt;who&gt; prop carry: its own thing at once back on the hand.</summary>
        internal static void Carry(string who)
        {
            NpcActor a = Npcs.Find(who);
            Ask own = CarryOf(a);
            if (own != null && !InHand(a)) PickUp(a, own, false);
        }

        // ── where things are ──
        /// <summary>The middle of the thing a body holds (or has laid down).</summary>
        internal static bool ThingAt(GameObject body, out Vector3 at)
        {
            at = Vector3.zero;
            StoryPropView v = StoryPropView.Of(body);
            if (v != null && v.Middle(out at)) return true;
            Held h = body != null ? HeldOf(body.GetComponent<NpcActor>() ?? (Component)body.transform) : null;
            if (h == null) return false;
            at = h.Hand == "-" ? h.RestAt : body.transform.position + Vector3.up * 1.2f;
            return true;
        }

        /// <summary>The thing goes where its body goes, or is on its way.</summary>
        internal static bool ThingMoves(GameObject body)
        {
            StoryPropView v = StoryPropView.Of(body);
            if (v != null && v.Moving) return true;
            Held h = body != null ? HeldOf(body.GetComponent<NpcActor>() ?? (Component)body.transform) : null;
            return h == null || h.Hand != "-";
        }

        /// <summary>The middle of a piece as it shows (its meshes), else its root.</summary>
        internal static Vector3 Middle(ZNetView piece)
        {
            if (piece == null) return Vector3.zero;
            Bounds b = default(Bounds);
            bool any = false;
            foreach (Renderer r in piece.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
            }
            return any ? b.center : piece.transform.position;
        }

        // ── keeping the views ──
        static readonly Dictionary<StoryPropView, ZNetView> _hidden = new Dictionary<StoryPropView, ZNetView>();

        static void Show(Component body)
        {
            if (body == null) return;
            string code = CodeOf(body);
            StoryPropView v = StoryPropView.Of(body.gameObject);
            if (v == null)
            {
                if (code.Length == 0) return;
                v = body.gameObject.AddComponent<StoryPropView>();
            }
            v.Set(code);
            Held h = code.Length > 0 ? Held.Of(code) : null;
            if (h != null && h.Piece != "-" && !_hidden.ContainsKey(v))
            {
                ZNetView piece = StoryWhere.Piece(h.Piece);
                if (piece != null) { LocState.Held(piece, true); _hidden[v] = piece; }
            }
            if (code.Length == 0 && v.Back) v.Clear();
            if (code.Length == 0 && !v.Moving) Unhide(v);
        }

        static void Unhide(StoryPropView v)
        {
            if (!_hidden.TryGetValue(v, out ZNetView piece)) return;
            _hidden.Remove(v);
            if (piece != null) LocState.Held(piece, false);
        }

        /// <summary>Every frame: what the players and the people near hold shows.</summary>
        internal static void Look(Player p)
        {
            foreach (Player one in Player.GetAllPlayers()) Show(one);
            foreach (NpcActor a in NpcActor.Live) Show(a);
            // views whose body went away give their pieces back
            foreach (StoryPropView v in new List<StoryPropView>(_hidden.Keys)) if (v == null) Unhide(v);
        }

        /// <summary>The owner's tick of a person: a person of the story keeps its own thing, unless
        /// it lies somewhere (set down, to be fetched).</summary>
        internal static void Keep(NpcActor a)
        {
            if (a == null || CodeOf(a).Length > 0) return;
            Ask own = CarryOf(a);
            if (own == null) return;
            foreach (KeyValuePair<string, NpcActor> cast in StoryScenes.CastNow) if (cast.Value == a) return;
            PickUp(a, own, false);
        }

        /// <summary>A person unloaded: its view and what it hid go.</summary>
        internal static void Forget(NpcActor a)
        {
            StoryPropView v = a != null ? StoryPropView.Of(a.gameObject) : null;
            if (v == null) return;
            Unhide(v);
            v.Clear();
        }
    }
}
