using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// With Path of Valheiman installed, its monoliths are read like runestones: the first reading
    /// of each feeds the ravens (Power.Read). Their type is found by name at the start of a game,
    /// since it is not known at build time; without it nothing is patched.
    /// </summary>
    internal static class PovMonoliths
    {
        static bool _done;

        internal static void Patch()
        {
            if (_done || !Power.Pov) return;
            _done = true;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch { continue; }
                foreach (Type t in types)
                {
                    if (t.Name.IndexOf("Monolith", StringComparison.OrdinalIgnoreCase) < 0 || !typeof(Component).IsAssignableFrom(t)) continue;
                    MethodInfo m = AccessTools.Method(t, "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
                    if (m == null) continue;
                    new Harmony(Plugin.Guid + ".monoliths").Patch(m, postfix: new HarmonyMethod(typeof(PovMonoliths), nameof(Read)));
                    Plugin.Instance?.Log("Path of Valheiman: monoliths read as runes (" + t.FullName + ")");
                }
            }
        }

        static void Read(Component __instance, Humanoid character, bool hold)
        {
            if (!hold && __instance != null) Power.Read(character as Player, "monolith:" + Power.Spot(__instance.transform.position));
        }
    }
}
