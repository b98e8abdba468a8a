using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// "raven stage": puts one of the body clips on the local player, on its own layer, to see it
    /// played in the world, and by the other players through the player's ZDO. Without a clip name
    /// it lists them; "stop" takes it off again.
    /// </summary>
    internal static class AnimStage
    {
        /// <summary>The layer the stage plays on, above what the rules play.</summary>
        internal static int Slot = 3;

        internal static string Cmd(Player p, string[] w)
        {
            BodyAnimator body = p != null ? BodyAnimator.For(p) : null;
            if (body == null) return "Нема тіла гравця.";
            if (w.Length < 2)
            {
                var names = new List<string>(BodyClips.Clips.Keys);
                names.Sort();
                return "raven stage <кліп>|stop [швидкість]\nКліпи: " + string.Join(", ", names.ToArray());
            }
            if (w[1].ToLowerInvariant() == "stop")
            {
                BodyClips.Stop(p, Slot, 0.3f);
                return "Сцену знято.";
            }
            if (BodyClips.Find(w[1]) == null) return "Нема кліпу «" + w[1] + "».";
            float speed = w.Length > 2 && float.TryParse(w[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? Mathf.Clamp(s, 0.1f, 4f) : 1f;
            BodyClips.Play(p, Slot, w[1], 0.3f, speed);
            return "На сцені: " + w[1] + " ×" + speed.ToString("0.##") + " (шар " + Slot + ").";
        }
    }
}
