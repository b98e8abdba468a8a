/*
 * Plays Hugin's leap visuals and sounds on every client. Each public method broadcasts a named RPC
 * with the player, and Register maps each name to its spawn method. SpawnFeathers plays a vanish
 * sound, a feather ring and dust. SpawnLand uses the landing ring constants and less dust.
 * SpawnFlap plays only a flap sound.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class LeapFx
{
    /// <summary>
    /// Each name is shared by Register and its Broadcast, so they must stay paired.
    /// </summary>
    private const string RpcFeathers = "RavenWatch_LeapFeathers";
    private const string RpcFlap = "RavenWatch_LeapFlap";
    private const string RpcLand = "RavenWatch_LeapLand";

    internal static void Register()
    {
        RavenFx.Register(RpcFeathers, SpawnFeathers);
        RavenFx.Register(RpcFlap, SpawnFlap);
        RavenFx.Register(RpcLand, SpawnLand);
    }

    internal static void Feathers(Player p) => RavenFx.Broadcast(RpcFeathers, p, SpawnFeathers);
    internal static void Flap(Player p) { RavenFx.Broadcast(RpcFlap, p, SpawnFlap); }
    internal static void Land(Player p) => RavenFx.Broadcast(RpcLand, p, SpawnLand);

    private static void SpawnFeathers(Player p)
    {
        try
        {
            WeldaVex.Feathers.VanishSound(p.transform.position + Vector3.up * 1.2f);
            WeldaVex.Feathers.Ring(p.transform.position, WeldaVex.Feathers.RingCount, WeldaVex.Feathers.RingRadius);
            // Dust here uses 14 and 2.5, while the landing uses 8 and 1.6.
            WeldaVex.Feathers.Dust(p.transform.position, 14, 2.5f);
        }
        catch (System.Exception e)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Leap feathers failed: " + e.Message);
        }
    }

    private static void SpawnLand(Player p)
    {
        try
        {
            // The landing ring takes the Land count and radius rather than the launch ring's.
            WeldaVex.Feathers.Ring(p.transform.position, WeldaVex.Feathers.LandCount, WeldaVex.Feathers.LandRadius);
            WeldaVex.Feathers.Dust(p.transform.position, 8, 1.6f);
        }
        catch (System.Exception e)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Leap landing failed: " + e.Message);
        }
    }

    // The flap is sound only.
    private static void SpawnFlap(Player p)
    {
        // Played 1.2 m above the player's feet, facing the player's rotation.
        RavenFx.Play("sfx_raven_flap", p.transform.position + Vector3.up * 1.2f, p.transform.rotation);
    }
}
