/*
 * Works out how high a raven should sit on a character's shoulder so it clears the outfit, and
 * caches that lift per character and per raven. Lift checks a signature of the worn renderers on a
 * timer and marks both ravens dirty when it changes. A dirty raven is measured once by Measure.
 * Measure bakes or reads each worn mesh and prefers a triangle directly under the seat, then a
 * narrow disc of vertices around it, then a guess from the chest armour and cloak in ByGear. Every
 * result is the surface height plus Margin, clamped to MinLift..MaxLift.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// Raises a raven's shoulder perch so it clears the worn outfit. Each changed outfit is measured:
/// the lift is the highest surface under the seat plus a small margin, clamped to a fixed range.
/// When no surface can be read, the lift is estimated from the chest armour and cloak.
/// </summary>
internal static class ShoulderFit
{
    /// <summary>
    /// When false, Lift returns 0 for everyone and nothing is measured or cached.
    /// </summary>
    internal static bool On = true;

    // Disc radii around the seat, tried from the narrowest; the first with enough vertices wins.
    internal static readonly float[] Columns = { 0.05f, 0.08f, 0.11f };
    /// <summary>
    /// Vertices closer to the body's vertical axis than the seat's own distance minus this gap are
    /// skipped as neck and head.
    /// </summary>
    internal static float NeckGap = 0.03f;
    /// <summary>
    /// Added on top of the found surface height before clamping, so the raven rests just above it
    /// rather than in it.
    /// </summary>
    internal static float Margin = 0.01f;
    /// <summary>
    /// Clamp range for every result, measured or guessed, in metres relative to the seat; a surface
    /// found 0.1 above the seat gives 0.11, which clamps to 0.08.
    /// </summary>
    internal static float MinLift = -0.2f;
    internal static float MaxLift = 0.08f;
    /// <summary>
    /// Height band below and above the seat, in metres, for both the vertex discs and the triangle
    /// test; anything outside it is ignored.
    /// </summary>
    internal static float Below = 0.25f;
    internal static float Above = 0.15f;

    // Fallbacks by what is worn, used when no surface near the seat can be read.
    internal static float NakedLift = 0f;
    /// <summary>
    /// Used when the chest item's armour is below the hard-coded 8 in ByGear.
    /// </summary>
    internal static float TunicLift = 0.015f;
    internal static float LightLift = 0.025f;
    /// <summary>
    /// Used when chest armour is at or above HeavyArmor; between 8 and HeavyArmor LightLift
    /// applies.
    /// </summary>
    internal static float HeavyLift = 0.04f;
    /// <summary>
    /// Added to whichever chest value applies when a cloak is worn; for example, armour 14 plus a
    /// cloak gives 0.025 + 0.01 = 0.035.
    /// </summary>
    internal static float CapeLift = 0.01f;
    internal static float HeavyArmor = 20f;

    /// <summary>
    /// Cached state for one character; each array has index 0 for Hugin and 1 for Munin.
    /// </summary>
    private sealed class Fit
    {
        /// <summary>
        /// Joined renderer instance IDs from the last check; a different string means the outfit
        /// changed.
        /// </summary>
        public string Sig;
        /// <summary>
        /// Starts true so the first Lift call for each raven measures straight away.
        /// </summary>
        public readonly bool[] Dirty = { true, true };
        public readonly float[] Lift = new float[2];
        public readonly string[] How = { "", "" };
        /// <summary>
        /// Game time of the next signature check; 0 makes the first call check at once.
        /// </summary>
        public float Next;
    }

    /// <summary>
    /// Keyed by the Player object; entries for destroyed players stay until Prune runs.
    /// </summary>
    private static readonly Dictionary<Player, Fit> Fits = new();

    // Reused buffer for baking skinned meshes: no per-measure allocation.
    private static Mesh _baked;

    // The equipment attachment points whose hung renderers are not measured.
    private static List<FieldInfo> _attach;

    // Whether p lies inside triangle abc seen from above, and the triangle's height there.
    private static bool UnderSeat(
        Vector3 p,
        Vector3 a,
        Vector3 b,
        Vector3 c,
        out float y
    )
    {
        // Barycentric test in the XZ plane: for a=(0,0,0), b=(1,0,0), c=(0,0,1) and p at x=z=0.25,
        // d=1, wa=0.5 and wb=wc=0.25. Points on an edge pass, because only negative weights are
        // rejected.
        y = 0f;
        var d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
        // A triangle that is edge-on from above has d near zero and cannot cover the seat.
        if (Mathf.Abs(d) < 1E-10f)
            return false;
        var wa = ((b.z - c.z) * (p.x - c.x) + (c.x - b.x) * (p.z - c.z)) / d;
        var wb = ((c.z - a.z) * (p.x - c.x) + (a.x - c.x) * (p.z - c.z)) / d;
        var wc = 1f - wa - wb;
        if (wa < 0f || wb < 0f || wc < 0f)
            return false;
        // Height interpolated with the same weights; with corner heights 0.1, 0.2 and 0.3 the
        // example gives 0.175.
        y = wa * a.y + wb * b.y + wc * c.y;
        return true;
    }

    // The extra rise for this raven's seat under this character's outfit.
    internal static float Lift(Player p, bool munin, Vector3 seat)
    {
        if (!On || p == null)
            return 0f;
        // Pruning happens only when a new character is added and more than 40 are cached.
        if (!Fits.TryGetValue(p, out var f))
        {
            if (Fits.Count > 40)
                Prune();
            f = new Fit();
            Fits[p] = f;
        }
        // Signatures are rebuilt at most every 0.25 s for the local player and 1.5 s for others,
        // which limits how often Worn walks the hierarchy.
        if (Time.time >= f.Next)
        {
            f.Next = Time.time + (p == Player.m_localPlayer ? 0.25f : 1.5f);
            var sig = Signature(p);
            if (sig != f.Sig)
            {
                f.Sig = sig;
                f.Dirty[0] = f.Dirty[1] = true;
            }
        }
        // The seat passed in is used only when measuring; later calls return the cached lift until
        // the raven is marked dirty again.
        var i = munin ? 1 : 0;
        if (f.Dirty[i])
        {
            // Cleared before measuring, so a throw from Measure does not cause a remeasure on
            // every call.
            f.Dirty[i] = false;
            var start = Slow.Start();
            f.Lift[i] = Measure(p, seat, out var how);
            Slow.End(start, "shoulder fit (armour measured)");
            f.How[i] = how;
            if (ShoulderLife.LogLandings && Plugin.Instance != null)
                Plugin.Instance.Log(
                    "Shoulder fit: "
                        + (munin ? "Munin" : "Hugin")
                        + " on "
                        + p.GetPlayerName()
                        + " "
                        + (f.Lift[i] >= 0f ? "+" : "")
                        + Mathf.RoundToInt(f.Lift[i] * 100f)
                        + " cm ("
                        + how
                        + ")"
                );
        }
        return f.Lift[i];
    }

    // The log panel's reading for one character.
    internal static string Info(Player p)
    {
        // Characters that Lift has never cached get the placeholder text.
        if (p == null || !Fits.TryGetValue(p, out var f))
            return Lang.T("ще не міряно");
        return Lang.F(
            "Хугін {0} ({1}), Мунін {2} ({3})",
            Cm(f.Lift[0]),
            f.How[0],
            Cm(f.Lift[1]),
            f.How[1]
        );
    }

    /// <summary>
    /// Forces both ravens to be measured again on their next Lift call, while keeping the stored
    /// signature.
    /// </summary>
    internal static void Again(Player p)
    {
        if (p != null && Fits.TryGetValue(p, out var f))
            f.Dirty[0] = f.Dirty[1] = true;
    }

    /// <summary>
    /// Dropping the signature and the timer makes the next Lift call rebuild the signature; since
    /// it can't match null, both ravens are marked dirty.
    /// </summary>
    internal static void Remeasure()
    {
        foreach (var f in Fits.Values)
        {
            f.Sig = null;
            f.Next = 0f;
        }
    }

    private static string Cm(float v) =>
        Lang.F("{0} см", (v >= 0f ? "+" : "") + Mathf.RoundToInt(v * 100f));

    /// <summary>
    /// Keeps entries whose Player still compares non-null, which drops destroyed players.
    /// </summary>
    private static void Prune()
    {
        var gone = new List<Player>();
        foreach (var p in Fits.Keys)
            if (p == null)
                gone.Add(p);
        foreach (var p in gone)
            Fits.Remove(p);
    }

    /// <summary>
    /// Depends on the order GetComponentsInChildren returns, so a reordered or swapped renderer
    /// also counts as a change.
    /// </summary>
    private static string Signature(Player p)
    {
        var sb = new StringBuilder();
        foreach (var r in Worn(p))
            sb.Append(r.GetInstanceID()).Append(',');
        return sb.ToString();
    }

    // What the raven can come to rest on: enabled meshes, not hair, beard, or the ravens' own
    // meshes, and nothing hung under an equipment attachment point or the head.
    private static List<Renderer> Worn(Player p)
    {
        var list = new List<Renderer>();
        var attach = new HashSet<Transform>();
        // Attachment transforms are read from VisEquipment fields by reflection; null values are
        // skipped.
        var vis = p.GetComponent<VisEquipment>();
        if (vis != null)
            foreach (var f in Attach())
                if (f.GetValue(vis) is Transform tr && tr != null)
                    attach.Add(tr);
        foreach (var r in p.GetComponentsInChildren<Renderer>(false))
        {
            if (r == null || !r.enabled)
                continue;
            // Only meshes count.
            if (r is not (SkinnedMeshRenderer or MeshRenderer))
                continue;
            var nm = r.name.ToLowerInvariant();
            if (nm.Contains("hair") || nm.Contains("beard"))
                continue;
            // Skips anything under the ravens' own perch or wisp objects, so the birds are never
            // measured as part of the outfit.
            if (r.GetComponentInParent<ShoulderPin>() != null || r.GetComponentInParent<WispLife>() != null)
                continue;
            var hung = false;
            // Walks up to the player's root; a renderer that is itself, or sits under, an
            // attachment point or a transform named Head is excluded.
            for (var t = r.transform; t != null && t != p.transform; t = t.parent)
                if (attach.Contains(t) || t.name == "Head")
                {
                    hung = true;
                    break;
                }
            if (!hung)
                list.Add(r);
        }
        return list;
    }

    // The equipment attachment points: hands, helmet, and the back slots.
    private static List<FieldInfo> Attach()
    {
        // The reflected fields are looked up once and reused; names that don't exist on
        // VisEquipment are left out.
        if (_attach != null)
            return _attach;
        _attach = new List<FieldInfo>();
        string[] names =
        {
            "m_leftHand", "m_rightHand", "m_helmet", "m_backShield",
            "m_backMelee", "m_backTwohandedMelee", "m_backBow", "m_backTool", "m_backAtgeir",
        };
        foreach (var n in names)
        {
            var f = AccessTools.Field(typeof(VisEquipment), n);
            if (f != null)
                _attach.Add(f);
        }
        return _attach;
    }

    private static float Measure(Player p, Vector3 seat, out string how)
    {
        var counts = new int[Columns.Length];
        var heights = new float[Columns.Length];
        var named = new string[Columns.Length];
        for (var i = 0; i < Columns.Length; i++)
            heights[i] = float.MinValue;
        // The widest disc bounds which vertices are counted at all; the narrower discs are subsets
        // of it.
        var widest = Columns[Columns.Length - 1];
        var points = 0;
        var meshes = 0;
        var unreadable = 0;

        var foot = p.transform.position;
        var upDown = seat;
        // The seat's horizontal distance from the character's feet, used as the neck radius.
        var neckAside = new Vector2(upDown.x - foot.x, upDown.z - foot.z).magnitude;

        // The vertex closest to the seat, for the log.
        var nearest = float.MaxValue;
        var nearestUp = 0f;
        var nearestName = "";
        var log = new StringBuilder();

        // The highest triangle directly under the seat.
        var surfMax = float.MinValue;
        var surfName = "";

        // The shared bake target is created once and hidden, so it is not saved with the scene.
        if (_baked == null)
        {
            _baked = new Mesh();
            _baked.hideFlags = HideFlags.HideAndDontSave;
        }

        foreach (var r in Worn(p))
        {
            try
            {
                var skinned = r as SkinnedMeshRenderer;
                var mfilter = skinned == null ? r.GetComponent<MeshFilter>() : null;
                if (
                    (skinned != null ? skinned.sharedMesh == null : mfilter == null || mfilter.sharedMesh == null)
                )
                    continue;
                // Plain meshes whose data can't be read on the CPU are counted as unreadable
                // rather than measured.
                if (skinned == null && !mfilter.sharedMesh.isReadable)
                {
                    unreadable++;
                    continue;
                }
                // Skinned meshes get up to three tries. Pass 0 bakes without scale and places it
                // by position and rotation. Pass 1 bakes with scale under the same placement. Pass
                // 2 bakes without scale under the full local-to-world matrix. The first pass whose
                // bounds sit near the seat is used, and pass 2 is used regardless.
                for (var pass = 0; pass < (skinned != null ? 3 : 1); pass++)
                {
                    Mesh m;
                    Matrix4x4 w;
                    if (skinned != null)
                    {
                        _baked.Clear();
                        skinned.BakeMesh(_baked, pass == 1);
                        // An empty bake is counted as unreadable and stops all passes for this
                        // renderer.
                        if (_baked.vertexCount == 0)
                        {
                            unreadable++;
                            break;
                        }
                        m = _baked;
                        w =
                            pass < 2
                                ? Matrix4x4.TRS(
                                    skinned.transform.position,
                                    skinned.transform.rotation,
                                    Vector3.one
                                )
                                : skinned.transform.localToWorldMatrix;
                    }
                    else
                    {
                        // Plain mesh renderers are in renderer-local space.
                        m = mfilter.sharedMesh;
                        w = r.transform.localToWorldMatrix;
                    }
                    Verts.Clear();
                    m.GetVertices(Verts);
                    var mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                    var mx = -mn;
                    for (var i = 0; i < Verts.Count; i++)
                    {
                        var q = w.MultiplyPoint3x4(Verts[i]);
                        mn = Vector3.Min(mn, q);
                        mx = Vector3.Max(mx, q);
                    }
                    // Whether the mesh's world bounds are plausibly around the seat.
                    var height = mx.y - mn.y;
                    // Bounds must be between 3 cm and 3 m tall and reach within 0.3 m below or 0.5
                    // m above the seat, and within 0.5 m of it on x and z.
                    var valid =
                        height > 0.03f
                        && height < 3f
                        && seat.y > mn.y - 0.3f
                        && seat.y < mx.y + 0.5f
                        && seat.x > mn.x - 0.5f
                        && seat.x < mx.x + 0.5f
                        && seat.z > mn.z - 0.5f
                        && seat.z < mx.z - -0.5f;
                    log.Append(' ')
                        .Append(r.name)
                        .Append(pass switch { 1 => "(2)", 0 => "", _ => "(3)" })
                        .Append(" [")
                        .Append((mn - seat).ToString("F2"))
                        .Append("..")
                        .Append((mx - seat).ToString("F2"))
                        .Append(" scale ")
                        .Append(r.transform.lossyScale.x.ToString("0.###"))
                        .Append(']');
                    // A skinned bake that lands nowhere near the seat is retried with the next pass.
                    if (!valid && skinned != null && pass < 2)
                        continue;
                    // Counts meshes that were actually used.
                    meshes++;

                    // Vertices in the height band around the seat, counted per disc.
                    var hitSc = 0;
                    for (var i = 0; i < Verts.Count; i++)
                    {
                        var v = w.MultiplyPoint3x4(Verts[i]);
                        var up = v.y - seat.y;
                        if (up < -Below || up > Above)
                            continue;
                        var sx = v.x - seat.x;
                        var sz = v.z - seat.z;
                        var sd = sx * sx + sz * sz;
                        // Beside the neck belongs to the head and hair, not a surface to rest on.
                        var fdx = v.x - foot.x;
                        var fdz = v.z - foot.z;
                        // Example: with the seat 0.2 m from the axis, vertices within 0.17 m
                        // horizontally are dropped.
                        if (fdx * fdx + fdz * fdz < (neckAside - NeckGap) * (neckAside - NeckGap))
                            continue;
                        // The nearest vertex is tracked before the disc cut-off, so the log can
                        // name a surface even when no disc is hit.
                        if (sd < nearest)
                        {
                            nearest = sd;
                            nearestUp = up;
                            nearestName = r.name;
                        }
                        if (sd > widest * widest)
                            continue;
                        points++;
                        hitSc++;
                        // A vertex inside the narrowest disc counts for all three discs, and each
                        // disc keeps its highest vertex and that renderer's name.
                        for (var c = 0; c < Columns.Length; c++)
                            if (sd <= Columns[c] * Columns[c])
                            {
                                counts[c]++;
                                if (v.y > heights[c])
                                {
                                    heights[c] = v.y;
                                    named[c] = r.name;
                                }
                            }
                    }
                    log.Append('=').Append(hitSc).Append('/').Append(Verts.Count);
                    // The world-space buffer grows to twice the vertex count when too small and is
                    // reused afterwards.
                    if (_world.Length < Verts.Count)
                        _world = new Vector3[Verts.Count * 2];
                    for (var i = 0; i < Verts.Count; i++)
                        _world[i] = w.MultiplyPoint3x4(Verts[i]);
                    for (var sm = 0; sm < m.subMeshCount; sm++)
                    {
                        Tris.Clear();
                        m.GetTriangles(Tris, sm);
                        for (var t = 0; t + 2 < Tris.Count; t += 3)
                        {
                            var ia = Tris[t];
                            var ib = Tris[t + 1];
                            var ic = Tris[t + 2];
                            // Indices beyond the vertex list are skipped rather than read out of
                            // range.
                            if (
                                ia >= Verts.Count
                                || ib >= Verts.Count
                                || ic >= Verts.Count
                                || !UnderSeat(
                                    seat,
                                    _world[ia],
                                    _world[ib],
                                    _world[ic],
                                    out var y
                                )
                            )
                                continue;
                            var dy = y - seat.y;
                            // Only triangles whose height under the seat falls in the same band
                            // qualify; the highest one across all meshes wins.
                            if (dy >= -Below && dy <= Above && y > surfMax)
                            {
                                surfMax = y;
                                surfName = r.name;
                            }
                        }
                    }
                    // After one pass has been measured, no further passes are tried for this
                    // renderer.
                    break;
                }
            }
            catch
            {
                // Any exception while reading a renderer counts it as unreadable and moves on to
                // the next one.
                unreadable++;
            }
        }
        // Emptied so the shared buffer does not keep the last mesh's vertices.
        Verts.Clear();
        // Detail is logged only for the local player.
        if (ShoulderLife.LogLandings && Plugin.Instance != null && object.ReferenceEquals(p, Player.m_localPlayer))
            Plugin.Instance.Log(
                "Shoulder fit detail: read "
                    + (nearest < float.MaxValue
                        ? "; closest surface "
                            + Mathf.RoundToInt(Mathf.Sqrt(nearest) * 100f)
                            + " cm aside, "
                            + Mathf.RoundToInt(nearestUp * 100f)
                            + " cm up/down, on "
                            + nearestName
                        : "; no surface in the band")
            );

        // Priority: the triangle under the seat, then the narrowest disc with at least 3 vertices,
        // then the gear-based guess.
        if (surfMax > float.MinValue)
        {
            // A surface directly under the seat wins; the disc heights are the next choice.
            how = Lang.F("поверхня під вороном: {0} {1} см (промінь)", surfName, Mathf.RoundToInt((surfMax - seat.y) * 100f));
            return Mathf.Clamp(surfMax + Margin - seat.y, MinLift, MaxLift);
        }
        for (var i = 0; i < Columns.Length; i++)
            if (counts[i] >= 3)
            {
                var h = heights[i];
                // Columns[i]*200 is the disc diameter in centimetres, so the 0.05 radius reads as
                // 10.
                how = Lang.F(
                    "поверхня під вороном: {0} {1} см, стовпчик {2} см, {3} точок",
                    named[i],
                    Mathf.RoundToInt((h - seat.y) * 100f),
                    Mathf.RoundToInt(Columns[i] * 200f),
                    counts[i]
                );
                return Mathf.Clamp(h + Margin - seat.y, MinLift, MaxLift);
            }
        how = Lang.F(
            "за типом одягу{0}",
            unreadable > 0 ? Lang.F(", моделі закриті: {0}", unreadable) : ""
        );
        return ByGear(p);
    }

    private static float ByGear(Player p)
    {
        // The equipped chest and shoulder items are read from Humanoid fields by reflection. A
        // missing field or a failed read leaves the item null, which counts as not worn.
        ItemDrop.ItemData chest = null,
            cloak = null;
        try
        {
            if (ChestField != null)
                chest = ChestField.GetValue(p) as ItemDrop.ItemData;
            if (CapeField != null)
                cloak = CapeField.GetValue(p) as ItemDrop.ItemData;
        }
        catch { }
        var v =
            chest == null
                ? NakedLift
                : chest.m_shared.m_armor < 8f ? TunicLift
                : chest.m_shared.m_armor < HeavyArmor ? LightLift
                : HeavyLift;
        // A cloak adds a little on top.
        if (cloak != null)
            v += CapeLift;
        return Mathf.Clamp(v, MinLift, MaxLift);
    }

    /// <summary>
    /// Shared vertex and index buffers reused across measurements; like _baked and _world, they are
    /// static, so measurements must not overlap.
    /// </summary>
    private static readonly System.Collections.Generic.List<UnityEngine.Vector3> Verts =
        new System.Collections.Generic.List<UnityEngine.Vector3>();
    private static readonly System.Collections.Generic.List<int> Tris =
        new System.Collections.Generic.List<int>();

    private static UnityEngine.Vector3[] _world = new UnityEngine.Vector3[0];

    private static readonly System.Reflection.FieldInfo ChestField = HarmonyLib.AccessTools.Field(
        typeof(Humanoid),
        "m_chestItem"
    );
    private static readonly System.Reflection.FieldInfo CapeField = HarmonyLib.AccessTools.Field(
        typeof(Humanoid),
        "m_shoulderItem"
    );
}
