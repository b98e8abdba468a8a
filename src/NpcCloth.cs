using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

// Cloth simulation does not follow a posed body well. So while one of our poses holds a body, its cloth
// components — Unity's Cloth and MagicaCloth — are switched off, and they are switched back on when the
// last hold on that body is released.
static class NpcCloth
{
    /// <summary>
    /// Per-body record: who holds it, and exactly which cloth components this class turned off.
    /// </summary>
    internal static bool DuringClips = true;

    sealed class Held
    {
        public float Look;                                                        // when to look again for cloth newly added
        public readonly HashSet<object> By = new HashSet<object>();               // whoever has asked for it (a mind, or a clip)
        /// <summary>
        /// Only components disabled here are restored, so cloth that was already off stays off.
        /// </summary>
        public readonly List<Component> Off = new List<Component>();              // the cloths WE are resting, and only those
    }
    static readonly Dictionary<GameObject, Held> Bodies = new Dictionary<GameObject, Held>();

    // One per BODY, not per pose: every ask is counted, the cloths leave with the first of them and come
    // back with the last.
    internal static void Hold(GameObject body, object by, bool on)
    {
        if (body == null || by == null) return;
        if (on)
        {
            // Each body is counted once however many poses hold it; the cloth comes off with the
            // first holder and goes back on with the last.
            if (!Bodies.TryGetValue(body, out Held h))
            {
                // Bodies destroyed while held are tidied away once the table grows.
                if (Bodies.Count > 64) Tidy();
                Bodies[body] = h = new Held();
            }
            h.By.Add(by);
            // Looked for again once a second while held, since the figure may gain cloth later.
            if (Time.time >= h.Look) { h.Look = Time.time + 1f; LetGo(body, h); }
            return;
        }
        // A release by an unknown holder, or while other holders remain, changes nothing.
        if (!Bodies.TryGetValue(body, out Held held) || !held.By.Remove(by) || held.By.Count > 0) return;
        // Every ask has been taken back: the cloths that were ours go back on.
        Bodies.Remove(body);
        foreach (Component c in held.Off)
        {
            if (c == null) continue;
            // ClearTransformMotion keeps the cloth from jumping for the distance the body moved
            // while it was off.
            if (c is Cloth cz) { cz.enabled = true; cz.ClearTransformMotion(); }
            if (c is Behaviour b) b.enabled = true;
        }
    }

    static void LetGo(GameObject body, Held h)
    {
        int before = h.Off.Count;
        // Both families are looked for every time, and only enabled ones are switched, so nothing is re-done.
        foreach (Cloth c in body.GetComponentsInChildren<Cloth>())
        {
            if (c == null || !c.enabled) continue;
            c.enabled = false;
            h.Off.Add(c);
        }
        foreach (Behaviour m in body.GetComponentsInChildren<Behaviour>())
        {
            // Matched by type name so the component is found without referencing that library.
            if (m == null || !m.enabled || m.GetType().Name != "MagicaCloth") continue;
            m.enabled = false;
            h.Off.Add(m);
        }
        if (h.Off.Count > before)
            Npcs.Log("cloth: " + body.name.Replace("(Clone)", "")
                + " — " + (h.Off.Count - before) + " piece(s) let go while our pose holds it");
    }

    // Bodies destroyed while held leave dead keys behind.
    static void Tidy()
    {
        var gone = new List<GameObject>();
        foreach (GameObject b in Bodies.Keys) if (b == null) gone.Add(b);
        foreach (GameObject b in gone) Bodies.Remove(b);
    }
}
