using System.Collections.Generic;

namespace WeldaVex
{
    // BodyClips' tables, which no part fills: empty until clips and rules come from the config
    // folder (player_anims/) or the embedded RavenWatch.clips.* files.
    internal static partial class BodyClips
    {
        static BodyClips()
        {
            Limbs = new Limb[0];
            ModeWords = new[] { "" };
            ModeNamesSrc = new[] { "" };
            Next = new Dictionary<string, string>();
            Values = new[] { "speed", "forward", "side", "vy", "turn", "ground", "water", "air", "height", "attack", "accel", "aim", "armed" };   // BodyAnimator's measured slots, in order
            ValueNamesSrc = new string[0];
            GroupNamesSrc = new string[0];
            Groups = new string[0][];
            Clips = new Dictionary<string, PAnimClip>();
            Rules = new List<PAnimRule>();
            Builtin = new string[0];
            BuiltinRules = "";
            Asked = new HashSet<string>();
            Seen = new Dictionary<Player, string>();
        }
    }
}
