using System;
using System.Collections.Generic;

namespace WeldaVex
{
    /// <summary>
    /// A Harmony patch that fails lets the game go on: the failure is logged once per patch with
    /// its error, then counted quietly, so one broken hook (a game update) never floods the log.
    /// </summary>
    internal static class PatchGuard
    {
        static readonly Dictionary<string, int> Failed = new Dictionary<string, int>();

        internal static void Fail(string patch, Exception e)
        {
            Failed.TryGetValue(patch, out int n);
            Failed[patch] = n + 1;
            if (n == 0 && Plugin.Instance != null) Plugin.Instance.LogError("Patch " + patch + " failed (logged once): " + e);
        }
    }
}
