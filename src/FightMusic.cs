using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class FightMusic
    {
        internal static float Lease = 10f;         // how long the fight music claim stays alive without renewal

        private static string _name;
        private static string Name()
        {
            // The track name is looked up once and then cached for the rest of the session.
            if (_name != null) return _name;
            List<string> names = Audio.GameTracks();
            _name = "combat";
            // The first track whose name contains "boss", in any letter case, is used in place of
            // "combat".
            foreach (string n in names) if (n.IndexOf("boss", System.StringComparison.OrdinalIgnoreCase) >= 0) { _name = n; break; }
            Errands.Log("fight music: «" + _name + "» (the game has: " + string.Join(", ", names.ToArray()) + ")");
            return _name;
        }

        // keeping it up is simply renewing the claim
        internal static void Keep() { Audio.Music("fight", AudioLayer.Fight, Name(), Audio.FightFade, Lease); }
        internal static void Stop() { Audio.MusicOff("fight", Audio.FightFade); }
    }
}
