/*
 * Once a second, decides whether the local player stands inside a place whose cold conditions
 * hold, and forces the game's cold flag during that player's environment update while so. Tick
 * sets Inside, which the Harmony prefix reads, so Tick must be called regularly. A place counts as
 * entered when the position, turned into the place's own frame around its middle, has a floor
 * close below and a roof close above. Middles and part lists are cached per place id.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
     // Marks the local player as inside a cold place while its conditions hold.
     internal static class LocCold
     {
          private static readonly Dictionary<string, Shape> _shapes = new Dictionary<string, Shape>();
          private const float Every = 1f;

          internal static bool Inside;
          private static float _next;

          internal static void Tick()
          {
               if (Time.time < _next) return;
               _next = Time.time + Every;

               var me = Player.m_localPlayer;
               // Cleared before the null check so a missing player reads as outside; the first
               // matching place ends the loop.
               Inside = false;
               if (me == null) return;

               foreach (var l in Locs.All)
                    if (l.ColdWhile.Length > 0 && In(l, me.transform.position)
                         && StoryCond.Holds(null, l.ColdWhile, e => l.Log("cold: " + e), true))
                    { Inside = true; return; }
          }

          private static bool In(Loc l, Vector3 p)
          {
               Vector3 c; Quaternion rot; string map;
               // The frame from LocParts is tried first; otherwise the place's own middle is used,
               // but only when From reports zero or less.
               if (LocParts.AuthorFrame(p, out map, out c, out rot) && map == l.Id
                    && Under(l, Quaternion.Inverse(rot) * (p - c))) return true;

               return l.From(p) <= 0f && Middle(l, out c, out rot) && Under(l, Quaternion.Inverse(rot) * (p - c));
          }

          private static Shape Of(Loc l)
          {
               if (!_shapes.TryGetValue(l.Id, out var s)) _shapes[l.Id] = s = new Shape();
               return s;
          }

          // Where the middle stands in the world, cached until the place moves.
          private static bool Middle(Loc l, out Vector3 c, out Quaternion rot)
          {
               c = Vector3.zero;
               if (!l.Where(out var where, out rot)) return false;

               var s = Of(l);
               // Recomputed only when the place's reported spot changes.
               if (!s.HasMiddle || where != s.Spot)
               {
                    var parts = LocParts.All(l.Id);
                    if (parts.Count == 0) return false;
                    // The middle is the first part's position less its stored offset turned by the
                    // place's rotation; with no offset stored it is the part's own position.
                    s.Middle = parts[0].transform.position
                         - rot * parts[0].GetZDO().GetVec3("RavenWatch_bpAt", Vector3.zero);
                    s.Spot = where;
                    s.HasMiddle = true;
               }
               c = s.Middle;
               return true;
          }

          // Floors under your feet, roof over your head, from where the middle stands.
          private static bool Under(Loc l, Vector3 lp)
          {
               var s = Of(l);
               // Fetched once and reused even after the place moves.
               if (s.Floors == null || s.Roofs == null) { s.Floors = l.Floors(); s.Roofs = l.Roofs(); }
               return Near(s.Floors, lp, FloorNear, false) && Near(s.Roofs, lp, RoofNear, true);
          }

          // Near enough horizontally, somewhere below or above.
          private static bool Near(List<Vector3> parts, Vector3 lp, float near, bool above)
          {
               if (parts == null) return false;
               foreach (var c in parts)
               {
                    float dx = c.x - lp.x, dz = c.z - lp.z;
                    // Squared distances: a part 1 off on both x and z gives 2 ≤ 2.25, so it counts
                    // for floors. Floors must sit below lp.y+1 and roofs above it.
                    if (dx * dx + dz * dz <= near * near && (above ? c.y > lp.y + 1f : c.y < lp.y + 1f))
                         return true;
               }
               return false;
          }

          private sealed class Shape
          {
               internal Vector3 Spot, Middle;
               internal bool HasMiddle;
               internal List<Vector3> Floors, Roofs;
          }

          private const float FloorNear = 1.5f;
          private const float RoofNear = 3.0f;
     }

     // Holds the game's cold flag on for the local player while inside, then puts back what was there.
     [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
     internal static class LocColdPatch
     {
          private static readonly System.Reflection.FieldInfo Flag = AccessTools.Field(typeof(EnvMan), "s_isCold");

          private static bool _was;

          private static void Prefix(Player __instance, out bool __state)
          {
               // False for other players, when outside or when the field is missing, so Finalizer
               // leaves the flag alone.
               __state = LocCold.Inside && __instance == Player.m_localPlayer && Flag != null;
               if (!__state) return;
               _was = (bool)Flag.GetValue(null);
               Flag.SetValue(null, true);
          }

          private static void Finalizer(bool __state)
          {
               // A finalizer also runs when the original method throws, so the flag is put back
               // then too.
               if (__state) Flag.SetValue(null, _was);
          }
     }
}
