using UnityEngine;

namespace WeldaVex
{
    // When a match at a fire ends, each of the two seated men may close it
    // with a pose of his own.
    internal static class NpcFireside
    {
        // Most end with a pose of their own, not only some; someone who does
        // not move afterwards looks parked rather than talked-to.
        internal static float EndChance = 0.75f;

        /// <summary>
        /// Each side is tried on its own, so one may pose while the other does not.
        /// </summary>
        internal static void End(NpcActor a, NpcActor b, bool finished)
        {
            Close(a, b, finished);
            Close(b, a, finished);
        }

        private static void Close(NpcActor who, NpcActor other, bool finished)
        {
            if (who == null) return;

            // An interrupted match gives nobody an account of why it stopped,
            // so it is left to end on its own rather than be filled in.
            if (!finished || other == null || who.Mind == null || !who.Mind.SeatedNow ||
                Random.value > EndChance) return;

            // The clip name is built from mood and side, for example "fire_laugh_sit_r".
            who.Habit("clip fire_" + Mood(who) + "_sit_" + Side(who, other));
        }

        // Left or right of him: the man was sitting down, so this is genuinely
        // which side along the log the other one was, not the game's guess.
        private static string Side(NpcActor who, NpcActor other)
        {
            // A positive dot with his right vector means the other sits to his right; exactly
            // level counts as right.
            return Vector3.Dot(other.transform.position - who.transform.position,
                who.transform.right) >= 0f ? "r" : "l";
        }

        // A pose of their own rather than one shared out at random, so what a
        // man does when the talk runs out says something about him: the one
        // who liked the match best commits to it; someone talkative has
        // something to add; most say yes and leave it be.
        private static string Mood(NpcActor who)
        {
            // How warm he is sets how much of him that is: both the way most
            // of them end it and how often the loud exit gets out.
            float chatty = 0.15f + NpcPersona.Of(who).Chatty * 0.4f;
            float r = Random.value;
            if (r < chatty) return "laugh";
            // Proud and sheepish each take a fixed 0.1 band after laugh; whatever is left over is
            // a nod.
            if (r < chatty + 0.1f) return "proud";
            if (r < chatty + 0.2f) return "sheepish";
            return "nod";
        }
    }
}
