/*
 * Lets a player mark where he stands under a name and find it later: the «spot» action writes his
 * position as text into the player's custom data, and the «me.» prefix makes StoryWhere resolve
 * such codes through At, which reads the text back.
 */
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // A player's own marks for the story: the step «spot <name>» marks where he stands now, kept
    // on the player; «me.<name>» then finds it (story tp me.<name>, goals, scenes).
    internal static class StorySpot
    {
        private const string Key = "RavenWatch_spot.";

        internal static void Actions()
        {
            StoryActions.Register("spot", new StoryActions.Kind
            {
                Dry = "set me spot:{1}", Min = 1,
                Usage = "spot <назва>   (своя мітка тут, де стоїш; далі — місце me.<назва>)",
                Check = w => Story.GoodName(w[1]) ? null : "spot <назва>: латиниця, цифри, _ - .",
                Do = (p, q, w, rest) => { Mark(p, w[1]); return null; },
            });
            StoryWhere.Prefixed["me."] = At;
        }

        private static void Mark(Player p, string name)
        {
            if (p == null) return;
            Vector3 v = p.transform.position;
            // Stored as «x y z» with at most two decimals, so 12.3456 becomes «12.35»; marking the
            // same name again overwrites it.
            p.m_customData[Key + name] = v.x.ToString("0.##", CultureInfo.InvariantCulture) + " "
                + v.y.ToString("0.##", CultureInfo.InvariantCulture) + " " + v.z.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static bool At(string name, out Vector3 at)
        {
            at = Vector3.zero;
            Player p = Player.m_localPlayer;
            // Only the local player's marks are read; with no player, no mark, or fewer than three
            // numbers, At gives false.
            if (p == null || !p.m_customData.TryGetValue(Key + name, out string raw)) return false;
            string[] f = raw.Split(' ');
            if (f.Length < 3) return false;
            NumberStyles n = NumberStyles.Float;
            CultureInfo c = CultureInfo.InvariantCulture;
            if (!float.TryParse(f[0], n, c, out at.x) || !float.TryParse(f[1], n, c, out at.y) || !float.TryParse(f[2], n, c, out at.z)) return false;
            return true;
        }
    }
}
