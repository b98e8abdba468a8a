using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class StoryHeart
{
    internal const string First = "heart_first";
    internal const string Found = "heart_found";
    internal const string Built = "heart_built";
    internal const string Spark = "heart_spark";

    // hearth pieces may be built once the world has had its first heart or the hearth was found
    internal static bool Open(Player p) { return StoryWorld.Flag(First) || StoryWorld.Flag(Found); }

    // once the hearth is found, every player is taught its recipes
    internal static void Look(Player p) { if (StoryWorld.Flag(Found)) GivePiece(p); }

    internal static void Actions()
    {
        StoryActions.Register("heartlearn", new StoryActions.Kind
        {
            Dry = "set world world:heart_found", Min = 0,
            Usage = "heartlearn   (серце оселі відкривається всім у цьому світі)",
            Do = (p, q, w, rest) => { Learn(p); return null; },
        });
        // a heart's lamp is lit while the story has set the spark
        NpcHeart.LampLit = () => StoryWorld.Flag(Spark);
        StoryWhere.Prefixed["heart."] = NearAt;
    }

    // "heart.…" — just above the heart nearest the local player; fails when none is near
    private static bool NearAt(string rest, out Vector3 at)
    {
        NpcHeart r = Nearest(Player.m_localPlayer);
        // The point sits 1.5 m above the heart's base. When no heart is near, Vector3.zero is
        // returned together with false.
        at = r != null ? ((Component)r).transform.position + Vector3.up * 1.5f : Vector3.zero;
        return r != null;
    }

    // a scene step that flares the lamp of the nearest heart
    internal static void Steps()
    {
        StoryScenes.Register("heart", new StoryScenes.StepKind(StoryScenes.StepSeen.World)
        {
            Min = 1, Usage = "heart flare [секунд]   (у ліхтарі найближчого серця спалахує вогонь і одразу гасне)",
            Check = st => st.W[1] != "flare" ? "heart flare [секунд]" : null,
            Begin = (p, st) =>
            {
                NpcHeart r = Nearest(p);
                if (r == null) { StoryScenes.Note("heart flare: серця поруч нема"); return; }
                // The duration parses with the invariant culture and falls back to 2.5 s when it
                // is missing or unreadable.
                r.Flare(st.W.Length > 2 && float.TryParse(st.W[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float s) ? s : 2.5f);
            },
        });
    }

    // the loaded heart closest to the player, within 40 m
    private static NpcHeart Nearest(Player p)
    {
        if (p == null) return null;
        NpcHeart r = null;
        // 1600 is the square of 40, so the nearest heart is looked for within 40 m while comparing
        // squared distances and skipping the square root.
        float best = 1600f;
        foreach (NpcHeart h in NpcHeart.Loaded)
        {
            if (h == null) continue;
            float d = (((Component)h).transform.position - ((Component)p).transform.position).sqrMagnitude;
            if (d < best) { best = d; r = h; }
        }
        return r;
    }

    internal static bool IsHeart(Piece piece)
    {
        if (piece == null) return false;
        string n = Utils.GetPrefabName(((Component)piece).gameObject);
        foreach (Perches.Def d in Perches.Hearts) if (d.Prefab == n) return true;
        return false;
    }

    // the first heart piece put down marks the world's first heart
    internal static void Placed(Player p, Piece piece)
    {
        if (!IsHeart(piece)) return;
        StoryWorld.SetFlag(First, true);
        // The built event carries the placer's position.
        StoryBus.Raise(Built, "", 0, ((Component)p).transform.position);
    }

    // a world that already has a heart in it counts as having had its first heart
    private static float _nextLook;

    internal static void ServerTick()
    {
        // Only the server looks, at most once every 30 s.
        if (Time.time < _nextLook || ZNet.instance == null || !ZNet.instance.IsServer()
            || ZoneSystem.instance == null) return;
        _nextLook = Time.time + 30f;
        // Nothing is done once the flag is set, or while no heart exists in the world.
        if (StoryWorld.Flag(First) || !NpcHeart.AnyInWorld()) return;
        StoryWorld.SetFlag(First, true);
        Story.Log("heart: this world had a heart already — «heart_first» set");
    }

    // teaches a piece's recipe
    private static readonly System.Reflection.MethodInfo AddKnown =
        AccessTools.Method(typeof(Player), "AddKnownPiece");

    internal static void Learn(Player p) { StoryWorld.SetFlag(Found, true); GivePiece(p); }

    private static void GivePiece(Player p)
    {
        if (p == null || ZNetScene.instance == null || AddKnown == null) return;
        foreach (Perches.Def d in Perches.Hearts)
        {
            GameObject o = ZNetScene.instance.GetPrefab(d.Prefab);
            Piece pc = o != null ? o.GetComponent<Piece>() : null;
            // Recipes already known are skipped, so learning twice adds nothing.
            if (pc != null && !p.IsRecipeKnown(pc.m_name)) AddKnown.Invoke(p, new object[] { pc });
        }
    }
}

// heart pieces can't be built until the world has opened them
[HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
internal static class StoryHeartGatePatch
{
    private static void Postfix(Player __instance, Piece piece, ref bool __result)
    {
        // This can only turn a granted build into a refusal. It never grants a build the game
        // denied.
        try { if (__result && StoryHeart.IsHeart(piece) && !StoryHeart.Open(__instance)) __result = false; }
        catch (Exception e) { PatchGuard.Fail("StoryHeartGatePatch", e); }
    }
}

// an npc told by the story to hold a named place walks there and stands, emotes or plays a clip,
// cycling between several places when given more than one. The hold is pushed as npc orders.
internal static class StoryHold
{
    internal const string Usage = "npc <хто> hold <місце> [by <місце>] [then <місце> [by <місце>]]… [every <с>] [here] [stand|clip <кліп> [from <кліп>] [out <кліп>]|emote <жест>]";
    private const string Whose = "storyhold";

    internal static void Forget(NpcActor a) { States.Remove(a); }

    /// <summary>
    /// The stable hash gives the same key on every peer, so the held flag in the zdo reads the same
    /// everywhere.
    /// </summary>
    private static readonly int KHeld = "RavenWatch_npcHeld".GetStableHashCode();

    // the world key a hold is kept under
    private static string Key(string who) { return "hold_" + who; }

    // makes the npc hold a place — checked first, so a typo never replaces a hold that was working
    internal static string Set(string who, string text)
    {
        // The text is checked before it is stored, so a bad text leaves the stored hold unchanged.
        string err = Why(text);
        if (err != null) return err;
        StoryWorld.SetText(Key(who), text);
        return null;
    }

    // the grammar on its own: why a hold text would not work, or null
    internal static string Why(string text)
    {
        // The text is lowercased so keywords and names match however they were typed.
        Word w = Parse((text ?? "").ToLowerInvariant());
        if (!w.Good) return Usage;
        foreach (Spot s in w.Spots)
        {
            string why = StoryWhere.Why(s.Thing);
            if (why != null) return "npc hold: " + why;
            if (s.By.Length > 0 && StoryWhere.Why(s.By) != null) return "npc hold by: " + StoryWhere.Why(s.By);
        }
        if (w.Kind == "clip" && BodyClips.Find(w.Pose) == null) return "npc hold: нема кліпу «" + w.Pose + "»";
        if (w.From.Length > 0 && BodyClips.Find(w.From) == null) return "npc hold: нема кліпу «" + w.From + "»";
        if (w.Out.Length > 0 && BodyClips.Find(w.Out) == null) return "npc hold: нема кліпу «" + w.Out + "»";
        return null;
    }

    internal static void Clear(string who) { StoryWorld.SetText(Key(who), ""); }

    internal static string Of(string who) { return StoryWorld.Text(Key(who)); }

    private static Word Parse(string text)
    {
        // Tokens split on spaces. «by» is taken only when a token follows it, and «then» ends the
        // list when nothing follows it.
        string[] t = (text ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        Word w = new Word { Text = text ?? "" };
        if (t.Length == 0) return w;
        int i = 0;
        w.Every = PlaceFor;
        while (true)
        {
            if (i >= t.Length) return w;
            Spot s = new Spot { Thing = t[i++] };
            if (i + 1 < t.Length && t[i] == "by") { s.By = t[i + 1]; i += 2; }
            w.Spots.Add(s);
            if (i + 1 >= t.Length || t[i] != "then") break;
            i++;
        }
        if (i + 1 < t.Length && t[i] == "every")
        {
            // A missing, unparsable, zero or negative period leaves Good false.
            if (!float.TryParse(t[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out w.Every)
                || w.Every <= 0f) return w;
            i += 2;
        }
        if (i < t.Length && t[i] == "here") { w.Here = true; i++; }
        // Nothing left, or «stand», is a complete hold.
        if (t.Length == i || t[i] == "stand") { w.Good = true; return w; }
        if ((t[i] != "clip" && t[i] != "emote") || t.Length < i + 2) return w;
        w.Kind = t[i];
        w.Pose = t[i + 1];
        i += 2;
        // After the pose, only «from x» and «out x» pairs may follow. Any other word stops the
        // parse with Good false.
        for (; i + 1 < t.Length; i += 2)
        {
            if (t[i] == "from") w.From = t[i + 1];
            else if (t[i] == "out") w.Out = t[i + 1];
            else return w;
        }
        // A lone trailing token means i never reaches the end, so the hold is refused.
        w.Good = i == t.Length;
        return w;
    }

    internal static void Tick(NpcActor a)
    {
        // generated npcs are never held; state unseen for a while starts afresh
        if (a.Def == null || a.Def.Generated) return;
        if (!States.TryGetValue(a, out State s)) States[a] = s = new State();
        else if (Time.time - s.Seen > HoldEvery * 3f) States[a] = s = new State();
        s.Seen = Time.time;
        if (Time.time < s.Next) return;
        // Holds are worked at most once every HoldEvery seconds per npc.
        s.Next = Time.time + HoldEvery;

        NpcMind mind = a.Mind;
        ZDO zdo = a.Zdo;
        if (mind == null || zdo == null) return;
        string line = Of(a.Id);
        NpcMind.Plan cur = mind.Of(NpcMind.Layer.Order);
        bool scene = mind.Of(NpcMind.Layer.Scene) != null;
        // While a scene drives the npc, this hold forgets any clip it believed it had started.
        if (scene) s.Clip = s.Looping = false;

        if (line != s.Text)
        {
            s.Leaving = false;
            // a changed hold ends the clip of the old one, with its out clip when it has one
            if (s.Clip)
            {
                s.Clip = s.Looping = false;
                // With no out clip, the old clip is simply stopped.
                a.Order("clip " + (s.Told != null && s.Told.Out.Length > 0 ? s.Told.Out : "none"),
                    NpcMind.Layer.Order, Whose);
            }
            // A hold that had text before releases its gaze when the text changes.
            if (s.Text.Length > 0) a.Order("look none", NpcMind.Layer.Order, Whose);
        }
        s.Text = line;

        bool was = zdo.GetBool(KHeld, false);
        if (line.Length == 0)
        {
            // The release is done once, when the flag flips from held to free.
            if (!was) return;
            zdo.Set(KHeld, false);
            if (cur != null) a.Order("free", NpcMind.Layer.Order, Whose);
            Story.Log("hold: " + a.Id + " free");
            return;
        }

        if (s.Told == null || s.Told.Text != line) s.Told = Parse(line);
        Word w = s.Told;
        if (!w.Good) return;
        if (!was)
        {
            zdo.Set(KHeld, true);
            Story.Log("hold: " + a.Id + " told: " + line);
        }

        // a shared cycle: every npc given «every N» chooses from the same clock, so several that name
        // the same places move together rather than one after another
        int want = w.Spots.Count > 1 && ZNet.instance != null
            ? (int)((long)(ZNet.instance.GetTimeSeconds() / w.Every) % w.Spots.Count) : 0;
        // A first placing (Place -1) goes ahead even mid-talk. A later move waits until the npc is
        // out of talk.
        if (want != s.Place && (s.Place < 0 || !mind.InTalk))
        {
            // Leave returns false while an out clip is still playing, so the npc stays put and the
            // next tick tries again.
            if (!Leave(a, s, w, want)) return;
        }
        // The index is clamped in case the hold now names fewer places than the one last chosen.
        Spot here = w.Spots[Mathf.Min(s.Place, w.Spots.Count - 1)];

        // a place that can't be found leaves the npc as it is
        if (!StoryWhere.Standing(here.Thing, out Vector3 at)) return;
        // the place to stand beside is chosen once per hold and kept; a place on a piece that is gone
        // keeps its last stand
        if (s.SpotFor != line && (here.Thing.IndexOf('.') < 0 || StoryWhere.Piece(here.Thing) != null))
        {
            s.Spot = StoryWhere.StandBy(here.Thing, Side(here, a), at, w.Kind == "clip" && !w.Here, out Vector3 lap) ? lap : at;
            s.SpotFor = line;
        }
        Vector3 head = at + Vector3.up * 0.5f; /* the gaze is held on the place itself */
        if (s.SpotFor == line) at = s.Spot;
        float d = Utils.DistanceXZ(((Component)a).transform.position, at);
        // A clip away from «here» needs the npc within 0.4 m of its stand. Everything else only
        // needs to come within 2.1 m.
        bool close = w.Kind == "clip" && !w.Here;
        if (d > (close ? ClipNear : Near))
        {
            // while walking to the place, a clip of this hold still playing is stopped
            if (w.Kind == "clip" && !scene && OfWord(w, ClipOn(a)))
            {
                s.Clip = s.Looping = false;
                a.Order("clip none", NpcMind.Layer.Order, Whose);
            }
            // A new go order is sent only when none is running or its target is more than 0.3 m
            // from the stand, so orders are not repeated every tick.
            if (cur == null || cur.Kind != NpcMind.Task.Go || Utils.DistanceXZ(cur.To, at) > 0.3f)
                a.Order(Go(at, close), NpcMind.Layer.Order, Whose);
            return;
        }

        // an order already posing the npc is re-sent as a stand at the place
        bool mine = cur != null && cur.Kind == NpcMind.Task.Pose;
        if (w.Kind == "stand")
        {
            if (cur == null || mine) a.Order(Go(at, close), NpcMind.Layer.Order, Whose);
            return;
        }
        if (w.Kind == "emote")
        {
            if (cur == null || cur.Kind != NpcMind.Task.Pose)
            {
                // Any held prop is set down before the emote starts.
                StoryProps.SetDown(a, false, true);
                a.Order("lookat " + V(head), NpcMind.Layer.Order, Whose);
                a.Order("emote " + w.Pose + " loop", NpcMind.Layer.Order, Whose);
            }
            return;
        }

        if (cur == null || mine) a.Order(Go(at, close), NpcMind.Layer.Order, Whose);
        // a scene driving the npc keeps its clips to itself
        if (scene) return;

        // a clip of this hold already playing is taken over rather than restarted
        string live = ClipOn(a);
        // Asked is set ClipFor seconds back, so the check below treats the clip as due and asks
        // for it again at once with a full duration.
        if (!s.Clip && live == w.Pose) { s.Clip = s.Looping = true; s.Asked = Time.time - ClipFor; }
        else if (!s.Clip && w.From.Length > 0 && live == w.From) { s.Clip = true; s.Looping = false; s.Asked = Time.time; }
        if (!s.Clip) StoryProps.SetDown(a, false, true);
        if (!s.Clip && w.From.Length > 0)
        {
            if (!w.Here) a.Order("lookat " + V(head), NpcMind.Layer.Order, Whose);
            a.Order("clip " + w.From, NpcMind.Layer.Order, Whose);
            s.Clip = true; s.Looping = false; s.Asked = Time.time;
            return;
        }
        // the arrival clip runs out before the held one takes over
        PAnimClip pose = w.From.Length > 0 ? BodyClips.Find(w.From) : null;
        // The arrival clip has not yet run its full length, so the held clip is not ordered yet.
        if (s.Clip && !s.Looping && pose != null && Time.time - s.Asked < pose.Length) return;
        // The held clip is asked for ClipFor (600 s) and asked again 60 s before it would run out,
        // so a looping pose never lapses.
        if (s.Clip && s.Looping && Time.time - s.Asked < ClipFor - 60f) return; // still running: asked once, not again
        if (!w.Here) a.Order("lookat " + V(head), NpcMind.Layer.Order, Whose);
        a.Order("clip " + w.Pose + " " + ClipFor.ToString(CultureInfo.InvariantCulture), NpcMind.Layer.Order, Whose);
        s.Clip = s.Looping = true; s.Asked = Time.time;
    }

    // whether the npc is playing the clip (or arrival clip) its hold asks for
    internal static bool KeepsClip(NpcActor a)
    {
        string line = Of(a.Id);
        if (line.Length == 0) return false;
        Word w = Parse(line);
        string clip = ClipOn(a);
        return w.Good && w.Kind == "clip" && clip != null && (clip == w.Pose || clip == w.From);
    }

    private static bool OfWord(Word w, string clip)
    {
        return clip != null && (clip == w.Pose || clip == w.From || clip == w.Out);
    }

    // moving to the next place first finishes the clip held at the last one — with its out clip when
    // it has one — so the way there starts from standing
    private static bool Leave(NpcActor a, State s, Word w, int want)
    {
        if (s.Place >= 0 && s.Clip)
        {
            PAnimClip p = w.Out.Length > 0 ? BodyClips.Find(w.Out) : null;
            if (!s.Leaving)
            {
                s.Leaving = true;
                s.LeftAt = Time.time;
                if (p != null)
                {
                    a.Order("clip " + w.Out, NpcMind.Layer.Order, Whose);
                    return false;
                }
            }
            else if (p != null && Time.time - s.LeftAt < p.Length)
            {
                return false;
            }
            s.Clip = s.Looping = false;
            a.Order("clip none", NpcMind.Layer.Order, Whose);
        }
        // The gaze on the old place is released before moving on.
        if (s.Place >= 0) a.Order("look none", NpcMind.Layer.Order, Whose);
        s.Place = want;
        s.Leaving = false;
        s.SpotFor = ""; /* the stand beside the new place is chosen anew */
        return true;
    }

    // the side a stand is chosen from: the «by» place when it is found, else where the npc stands
    private static Vector3 Side(Spot w, NpcActor a)
    {
        return w.By.Length > 0 && StoryWhere.Find(w.By, out Vector3 by) ? by : ((Component)a).transform.position;
    }

    // whether the npc is playing this clip or one of its parts
    internal static bool InClip(NpcActor a, string clip)
    {
        string c = a != null ? ClipOn(a) : null;
        // A clip's parts are named with a dot after it, such as «name.x».
        return c != null && (c == clip || c.StartsWith(clip + ".", StringComparison.Ordinal));
    }

    private static string ClipOn(NpcActor a)
    {
        BodyAnimator b = BodyAnimator.Of(((Component)a).GetComponent<Character>());
        // Only the clip held in animator layer 2 counts.
        return b != null && b.Holding(2, b.ClipIn(2)) ? b.ClipIn(2) : null;
    }

    /// <summary>
    /// For example: «go 1.00 2.50 -3.00 near 0.3 exact».
    /// </summary>
    private static string Go(Vector3 at, bool close) { return "go " + V(at) + (close ? " near 0.3 exact" : ""); }
    private static string V(Vector3 v) { return v.x.ToString("0.00", CultureInfo.InvariantCulture) + " " + v.y.ToString("0.00", CultureInfo.InvariantCulture) + " " + v.z.ToString("0.00", CultureInfo.InvariantCulture); }

    internal static float ClipNear = 0.4f, PlaceFor = 60f, HoldEvery = 2f, Near = 2.1f, ClipFor = 600f;
    private static readonly Dictionary<NpcActor, State> States = new Dictionary<NpcActor, State>();
    private sealed class State
    {
        public string Text = "", SpotFor = ""; public float Next, Asked; public bool Clip, Looping, Leaving; public Vector3 Spot;
        public Word Told; public float LeftAt;
        public float Seen; public int Place = -1;
    }

    // one place of a hold and what it stands by
    private sealed class Spot
    {
        public string Thing = "", By = "";
    }
    private sealed class Word
    {
        public bool Good, Here;
        public float Every;
        public string Text = "";
        public string Kind = "stand", Pose = "", From = "", Out = "";
        public readonly List<Spot> Spots = new List<Spot>();
    }
}
