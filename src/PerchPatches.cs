/*
 * Harmony postfixes that connect the game to the perch code. When the scene wakes, perches are
 * registered. When the object database wakes and the local player spawns, the hammer and icons are
 * set up. While a wall perch is being placed, its ghost is moved onto near-vertical surfaces found
 * by the game's own placement ray. Each postfix catches its exceptions and logs them instead of
 * letting them reach the game.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
	[HarmonyPatch(typeof(ZNetScene), "Awake")]
	internal static class PerchScenePatch
	{
		private static void Postfix(ZNetScene __instance)
		{
			try { Perches.Register(__instance); }
			catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Perches: " + ex); }
		}
	}

	// ------------------------------------------ THE GHOST RESTS ON THE GROUND: SHOW THE WALL

	[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
	internal static class PerchWallGhostPatch
	{
		/// <summary>
		/// Private game members found by reflection; without the ghost field or ray method the
		/// postfix does nothing, and without the other two, Invalid skips that step.
		/// </summary>
		private static readonly FieldInfo GhostF = AccessTools.Field(typeof(Player), "m_placementGhost");
		private static readonly FieldInfo StatusF = AccessTools.Field(typeof(Player), "m_placementStatus");
		private static readonly MethodInfo RayM = AccessTools.Method(typeof(Player), "PieceRayTest");
		private static readonly MethodInfo ValidM = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
		/// <summary>
		/// The postfix runs every frame during placement, so only the first failure is logged.
		/// </summary>
		private static bool _told;

		/// <summary>
		/// Built once from the ray method's parameter list and reused on every call, so no new
		/// array is made each frame.
		/// </summary>
		private static object[] _args;
		private static bool[] _bools;

		private static void Postfix(Player __instance)
		{
			try
			{
				if (GhostF == null || RayM == null) return;
				GameObject ghost = GhostF.GetValue(__instance) as GameObject;
				if (ghost == null || !ghost.activeSelf) return;
				Perches.Def d = Perches.DefOf(Utils.GetPrefabName(ghost));
				if (d == null || !d.Wall) return;

				// Read the ray instead of repeating it: same cast, same flags, same layer mask as the
				// game's own placement. Fetch the method's real signature lazily.
				if (_args == null) { ParameterInfo[] p = RayM.GetParameters(); _args = new object[p.Length]; _bools = new bool[p.Length]; for (int i = 0; i < p.Length; i++) _bools[i] = p[i].ParameterType == typeof(bool); }
				object[] a = _args;
				// Reset every call: bool slots get false and the rest null, clearing out-values
				// left from the previous call.
				for (int i = 0; i < a.Length; i++) a[i] = _bools[i] ? (object)false : null;
				bool onwall = (bool)RayM.Invoke(__instance, a);
				// The first two parameters are read as hit point and normal by position; if they
				// are not Vector3 values, zero and up are used.
				Vector3 point = a.Length > 0 && a[0] is Vector3 ? (Vector3)a[0] : Vector3.zero;
				Vector3 normal = a.Length > 1 && a[1] is Vector3 ? (Vector3)a[1] : Vector3.up;
				if (!onwall) return;

				// Only a surface near vertical reads as wall; anything flatter marks the ghost invalid.
				Vector3 flat = new Vector3(normal.x, 0f, normal.z);
				// A normal of (0, 0.3, 0.95) passes; one with y of 0.5 is too flat and marks
				// placement invalid.
				if (Mathf.Abs(normal.y) > 0.35f || flat.sqrMagnitude < 0.01f) { Invalid(__instance); return; }

				ghost.transform.position = point;
				ghost.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
			}
			catch (Exception ex) { if (!_told && Plugin.Instance != null) { _told = true; Plugin.Instance.Log("Perches: wall ghost: " + ex.Message); } }
		}

		private static void Invalid(Player p)
		{
			// The status is set by enum name, so it works whatever the enum's underlying number
			// is.
			if (StatusF != null) StatusF.SetValue(p, Enum.Parse(StatusF.FieldType, "Invalid"));
			if (ValidM != null) ValidM.Invoke(p, new object[] { false });
		}
	}

	// ------------------------------------------ THE PIECE EXISTS AFTER THE SHARED DB: PATCH IT

	[HarmonyPatch(typeof(ObjectDB), "Awake")]
	internal static class PerchDbPatch
	{
		private static void Postfix()
		{
			try { Perches.Hammer(); }
			catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Perches: " + ex); }
		}
	}
	[HarmonyPatch(typeof(Player), "OnSpawned")]
	internal static class PerchSpawnPatch
	{
		private static void Postfix(Player __instance)
		{
			// Only the local player's spawn sets up perches.
			if (__instance != Player.m_localPlayer) return;
			Perches.Spawned();
			try { Perches.Hammer(); Perches.Icons(); } catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Perches: " + ex); }
		}
	}
}
