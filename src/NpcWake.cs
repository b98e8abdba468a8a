using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Будити нпц. Сплячого свого резидента можна розбудити, і він це *пам'ятає*: холоднішає до того,
    /// хто розбудив, злиться на нього й кілька ігрових годин ходить у гіршому настрої.
    /// </summary>
    internal static class NpcWake
    {
        /// <summary>Ключ спогаду й фрази «розбудили».</summary>
        internal const string Whose = "woken";

        private static float Hour
        {
            // One game hour is a 24th of the day length; without EnvMan a 1800 s day gives 75 s.
            get { return (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f) / 24f; }
        }

        /// <summary>Будити можна лише свого резидента, що спить і не зайнятий чимось важливішим.</summary>
        internal static bool Can(NpcActor a)
        {
            return a != null && a.Def != null && NpcResident.Is(a) && NpcMenu.MayOrder(a)
                && NpcMind.AsleepOf(a) && NpcMind.LayerNow(a) <= NpcMind.Layer.Goal;
        }

        internal static void Wire()
        {
            // Negative Toward: the memory lowers warmth toward the waker by Colder.
            NpcMemory.AddKind(Whose, new NpcMemory.Kind { Weight = 3f, FadeDays = 3f, Yours = true, Toward = -Colder }, Lang.K("ти розбуди{в|ла} його|її серед сну"), true);
            NpcActor.Acts["wake"] = Act;
            NpcActor.HoverInstead.Add(a => !Can(a) ? null : a.Name + ' ' + Lang.T("(спить)") + "\n"
                + "[<color=yellow><b>" + RavenKeys.LabelOf("gifts") + "</b></color>] " + Lang.T("Розбудити"));
            // Null leaves normal use alone; false blocks use while waking is offered.
            NpcActor.UseInstead.Add((a, p) => !Can(a) ? (bool?)null : false);
            NpcMenu.KeyInstead.Add((a, p) =>
                {
                    if (Can(a)) { a.Act("wake " + p.GetPlayerID().ToString(CultureInfo.InvariantCulture)); return true; }
                    return ((bool?)null);
                });
            NpcToil.MoodFrom.Add(new NpcToil.Share { By = Mood, Down = NpcToil.Why.Woken });
        }

        private static void Act(NpcActor a, string[] w)
        {
            long sayer;
            var mind = a.Mind;
            // Player id must parse invariant and match the sender, or the order is ignored.
            if (w.Length < 2 || mind == null || !a.Owned || !long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sayer) || !NpcActor.SentBy(sayer)) return;
            if (!mind.Asleep) return;
            var p = Player.GetPlayer(sayer);
            var to = new NpcMind.Plan { Kind = NpcMind.Task.Idle, To = a.transform.position,
                Looks = p != null, Look = p != null ? p.GetEyePoint() : Vector3.zero, Word = Lang.K("розбудили") };
            // Wake can refuse when a higher night plan holds it; then no memory, irk or mood is
            // recorded.
            if (!mind.Wake(to, AwakeFor, Whose))
            {
                Npcs.Log(a.Id + ": asleep, and something over its night holds it — not woken");
                return;
            }
            // Stored in whole units of NpcRescue.Now; Mood compares against it in game hours.
            NpcLocker.Set(a, KWokenAt, NpcRescue.Now.ToString("0", CultureInfo.InvariantCulture));
            NpcMemory.Remember(a, Whose, sayer);
            a.Act("irk " + sayer.ToString(CultureInfo.InvariantCulture) + " " + Irk.ToString("0.#", CultureInfo.InvariantCulture));
            NpcPhrases.SayOr(a, Whose, a.Form(Lang.T("Га?.. Я ж сплю. Що сталося?")), voice: NpcActor.Voice.Event);
            Npcs.Log(a.Id + ": woken by " + sayer);
            StoryBus.Raise("npc_woken", a.Id, 0, a.transform.position);
        }

        /// <summary>Гірший настрій, поки не минуло MoodHours після того, як розбудили.</summary>
        private static float Mood(NpcActor a)
        {
            double at;
            string s = NpcLocker.Get(a, KWokenAt);
            if (string.IsNullOrEmpty(s) || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out at)) return 0f;
            // Mood penalty lasts 12 game hours; e.g. a 1800 s day gives 900 s.
            return NpcRescue.Now - at < MoodHours * Hour ? -MoodDown : 0f;
        }

        internal static readonly int KWokenAt = "RavenWatch_npcWokenAt".GetStableHashCode();

        #region Налаштування

        /// <summary>Скільки секунд не спить після того, як розбудили.</summary>
        internal static float AwakeFor = 120f;
        /// <summary>Наскільки злиться на того, хто розбудив.</summary>
        internal static float Irk = 15f;
        /// <summary>Наскільки холоднішає до того, хто розбудив (вага спогаду).</summary>
        internal static float Colder = 4f;
        /// <summary>Скільки балів забирає його настрій.</summary>
        internal static float MoodDown = 10f;
        /// <summary>За скільки ігрових годин минає.</summary>
        internal static float MoodHours = 12f;

        #endregion
    }
}
