using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Hide a standing person's body from every camera watching them at close
    // range while the inventory is open and the camera is NOT the game's own.
    // The game's own camera is never hidden from — that is normal play. But
    // some other mod (e.g. an inventory-preview camera that orbits the player
    // while the inventory is open) can put its camera right under their feet,
    // and then the body is drawn over that camera: the head — near the camera —
    // kept rendering, the lower body got clipped away by depth, so the
    // companion looked "pulverised" or lost in terraced ground.
    // forceRenderingOff on the whole body stops it being drawn at all for
    // that camera only, and it is restored once that camera is done.
    internal static class NpcForeignCamera
    {
        internal const float Near = 4.5f;

        // A man's root sits at his feet, so the distance is taken from his
        // chest rather than his feet.
        private const float ChestHeight = 1f;

        // A man to be hidden from a given list of cameras, set through Away
        // and cleared by passing nobody.
        private static NpcActor _away;
        /// <summary>
        /// Cleared whenever the man is null, so a list is never kept without a man.
        /// </summary>
        private static List<Camera> _awayBy;

        // Cached renderer list, refetched when the body's hierarchy count
        // changes or one of its entries has been destroyed.
        private sealed class Body
        {
            /// <summary>
            /// -1 never matches a real hierarchy count, so the first call always fetches.
            /// </summary>
            internal int Count = -1;
            internal Renderer[] Parts = new Renderer[0];
        }

        private static readonly Dictionary<NpcActor, Body> Bodies =
            new Dictionary<NpcActor, Body>();

        /// <summary>
        /// Renderers hidden for the camera now drawing, restored before the next camera and after
        /// this one renders.
        /// </summary>
        private static readonly List<Renderer> Off = new List<Renderer>();

        internal static void Away(NpcActor a, List<Camera> by)
        {
            _away = a;
            _awayBy = a != null ? by : null;
        }

        internal static void Wire()
        {
            Camera.onPreCull += Before;
            Camera.onPostRender += After;
            NpcActor.Unloaded.Add(delegate(NpcActor a) { Bodies.Remove(a); });
        }

        private static void Before(Camera cam)
        {
            try
            {
                // Anything left hidden by a camera that did not reach onPostRender is put back
                // first.
                Back();

                // A man away by order is hidden from every camera in his list,
                // whatever its distance.
                if (_away != null && _awayBy != null && cam != null && _awayBy.Contains(cam))
                {
                    foreach (Renderer r in PartsOf(_away))
                    {
                        // A renderer already off was hidden by something else and is left for that
                        // to restore.
                        if (r == null || r.forceRenderingOff) continue;
                        r.forceRenderingOff = true;
                        Off.Add(r);
                    }
                    // Only the ordered man is hidden for a listed camera; the near-camera check is
                    // skipped.
                    return;
                }

                // Only game cameras, and only while the inventory is open.
                if (NpcActor.Live.Count == 0 || cam == null ||
                    cam.cameraType != CameraType.Game || !InventoryGui.IsVisible()) return;
                if (GameCamera.instance == null ||
                    cam.gameObject == GameCamera.instance.gameObject) return; // their own view
                Vector3 camPos = cam.transform.position;
                float nearSq = Near * Near;
                foreach (NpcActor a in NpcActor.Live)
                {
                    if (a == null) continue;
                    // Measured from chest height, since a man has height as
                    // well as a place.
                    Vector3 at = a.transform.position + Vector3.up * ChestHeight;
                    // Squared distances avoid a square root for each person: 4.5 m becomes 20.25.
                    if ((at - camPos).sqrMagnitude > nearSq)
                        continue;
                    foreach (Renderer r in PartsOf(a))
                    {
                        if (r == null || r.forceRenderingOff) continue;
                        r.forceRenderingOff = true;
                        Off.Add(r);
                    }
                }
            }
            catch (Exception e) { Failed(e); }
        }

        private static void After(Camera cam)
        {
            try { Back(); }
            catch (Exception e) { Failed(e); }
        }

        private static void Back()
        {
            if (Off.Count == 0) return;
            foreach (Renderer r in Off)
                if (r != null) r.forceRenderingOff = false;
            Off.Clear();
        }

        private static Renderer[] PartsOf(NpcActor a)
        {
            Body b;
            if (!Bodies.TryGetValue(a, out b)) { b = new Body(); Bodies[a] = b; }

            // A change the transform count can see, or a part that has been
            // destroyed, means the list is fetched again.
            int n = a.transform.hierarchyCount;
            bool dead = false;
            foreach (Renderer r in b.Parts) { if (r == null) { dead = true; break; } }
            if (n != b.Count || dead)
            {
                // Includes inactive children, so parts switched on later are hidden too.
                b.Parts = a.GetComponentsInChildren<Renderer>(true);
                b.Count = n;
            }
            return b.Parts;
        }

        private static void Failed(Exception e)
        {
            // This runs through every camera the game draws (prop preview, map,
            // minimap, reflections) for as long as the actor exists, so one throw
            // here repeats hundreds of times a second. Stop it and put back
            // anything it already hid, rather than logging for the life of the
            // process.
            Camera.onPreCull -= Before;
            // Both handlers go together so no pre-cull remains without the restore that follows
            // it.
            Camera.onPostRender -= After;
            foreach (Renderer r in Off)
                try { if (r != null) r.forceRenderingOff = false; } catch { }
            Off.Clear();
            Npcs.Log("hiding people from other mods' cameras stopped: " + e);
        }
    }
}
