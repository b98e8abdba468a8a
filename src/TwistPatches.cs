/*
 * Harmony patches that hand game events to Twists helpers. They cover the local player's hits on
 * enemies, damage taken by the local player or by Munin-tamed animals, stagger, blocking by
 * non-player humanoids, sail force, plant growth time and the auto-pickup range. Most patch bodies
 * catch exceptions and report them through PatchGuard.Fail. The bool-returning prefixes then
 * return true, so the game's own method still runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// Удари гравця по ворогах: побічні дії золотих рун.
[HarmonyPatch(typeof(Character), "Damage")]
static class TwistBlowPatch
{
	static void Prefix(Character __instance, HitData hit)
	{
		try
		{
			Player pl = Player.m_localPlayer;
			// Only hits by the local player on an untamed enemy count, excluding hits on the
			// player and hits whose m_skillRaiseAmount is -1 or lower.
			if (pl == null || hit == null || ReferenceEquals(__instance, pl)) return;
			if (hit.m_attacker != pl.GetZDOID() || hit.m_skillRaiseAmount <= -1f) return;
			if (hit.GetTotalDamage() <= 0f) return;
			if (__instance.IsTamed() || !BaseAI.IsEnemy(pl, __instance)) return;
			Twists.YourBlow(pl, __instance, hit);
		}
		catch (Exception e) { PatchGuard.Fail("TwistBlowPatch", e); }
	}
}

// Шкода по гравцю й по звірях, приручених із Муніном.
[HarmonyPatch(typeof(Character), "ApplyDamage")]
static class TwistTakenPatch
{
	static void Prefix(Character __instance, HitData hit)
	{
		try
		{
			if (hit == null || __instance == null) return;
			if (ReferenceEquals(__instance, Player.m_localPlayer))
			{
				// A multiplier of exactly 1 skips ApplyModifier. The early return keeps the local
				// player out of the tamed-animal branch below.
				float m = Twists.TakenMul(hit.GetAttacker());

				if (m != 1f)
				{
					hit.ApplyModifier(m);
				}
				return;
			}
			if (!__instance.IsTamed()) return;
			ZNetView v = __instance.GetComponent<ZNetView>();
			ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;
			// Only animals whose ZDO carries the Munin-tamed flag are affected, and their damage
			// is divided by TameTough.
			if (z != null && z.GetBool("RavenWatch_MuninTamed")) hit.ApplyModifier(1f / Twists.TameTough);
		}
		catch (Exception e) { PatchGuard.Fail("TwistTakenPatch", e); }
	}
}
// У люті гравця ніщо не хитає.
[HarmonyPatch(typeof(Character), "Stagger")]
static class TwistStaggerPatch
{
	static bool Prefix(Character __instance)
	{
		// Returning false skips the stagger. That happens only for the local player while in blood
		// fury and when Twists.Two holds for bloodfury. An exception lets the stagger happen.
		try { return !ReferenceEquals(__instance, Player.m_localPlayer) || !BloodFury.On(__instance) || !Twists.Two("bloodfury"); }
		catch (Exception e) { PatchGuard.Fail("TwistStaggerPatch", e); return true; }
	}
}

// Зламаний щит не блокує.
[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
static class TwistGuardPatch
{
	static bool Prefix(Humanoid __instance, ref bool __result)
	{
		try
		{
			// Players are never affected. For other humanoids with a broken guard, the result is
			// forced to false and the original block logic is skipped.
			if (__instance == null || __instance.IsPlayer() || !Twists.GuardBroken(__instance)) return true;
			__result = false;
			return false;
		}
		catch (Exception e) { PatchGuard.Fail("TwistGuardPatch", e); }
		return true;
	}
}

// Корабель із гравцем на борту йде під вітрилом швидше.
[HarmonyPatch(typeof(Ship), "GetSailForce")]
static class TwistSailPatch
{
	/// <summary>
	/// m_players is read by reflection. If the field is not found, the sail force is left
	/// unchanged.
	/// </summary>
	static readonly FieldInfo Players = AccessTools.Field(typeof(Ship), "m_players");

	static void Postfix(Ship __instance, ref Vector3 __result)
	{
		try
		{
			List<Player> list = Players != null ? Players.GetValue(__instance) as List<Player> : null;
			if (list == null) return;
			foreach (Player pl in list)
			{
				if (pl == null || !WingsFx.On(pl)) continue;
				ZDO zdo = NetFlag.Zdo(pl, false);
				// The return applies the multiplier once, however many qualifying players are
				// aboard.
				if (zdo != null && zdo.GetBool("RavenWatch_WindSail")) { __result *= Twists.SailMul; return; }
			}
		}
		catch (Exception e) { PatchGuard.Fail("TwistSailPatch", e); }
	}
}

// Рослини ростуть швидше там, де діє дар.
[HarmonyPatch(typeof(Plant), "TimeSincePlanted")]
static class TwistGrowPatch
{
	static void Postfix(Plant __instance, ref double __result)
	{
		try
		{
			// Only positive elapsed times are scaled. The plant then sees more time since planting
			// inside the area where Twists.Growing holds.
			if (__result > 0 && Twists.Growing(__instance.transform.position)) __result *= Twists.GrowMul;
		}
		catch (Exception e) { PatchGuard.Fail("TwistGrowPatch", e); }
	}
}

// Ворони самі підбирають речі довкола: ширший радіус автопідбирання.
[HarmonyPatch(typeof(Player), "AutoPickup")]
static class TwistPickupPatch
{
	[HarmonyPriority(Priority.Low)]
	static void Prefix(Player __instance, out float __state)
	{
		// A value of -1 tells the postfix that nothing was changed and there is nothing to
		// restore.
		__state = -1f;
		try
		{
			if (!ReferenceEquals(__instance, Player.m_localPlayer) || !Load.On() || !Twists.Two("pload")) return;
			__state = __instance.m_autoPickupRange;
			// Max makes sure the range only ever widens.
			__instance.m_autoPickupRange = Mathf.Max(__instance.m_autoPickupRange, Twists.PickupReach);
		}
		catch (Exception e) { PatchGuard.Fail("TwistPickupPatch", e); }
	}

	[HarmonyPriority(Priority.High)]
	static void Postfix(Player __instance, float __state)
	{
		// The original range is restored after each pickup so the wider range never persists. With
		// Harmony priorities, this High postfix restores it before lower-priority postfixes run,
		// and the Low prefix widens it only after higher-priority prefixes have run.
		if (__state >= 0 && __instance != null) __instance.m_autoPickupRange = __state;
	}
}
