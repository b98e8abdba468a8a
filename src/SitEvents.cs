/*
 * Keeps a short shared list of recent bird-relevant events for all directors to read. Raise prunes
 * entries older than Keep seconds, drops a repeat of the last kind within 0.2 s unless forced, and
 * gives each entry an increasing Id that directors use to read it once. FromDiary maps diary
 * activity onto these kinds, and SitOf maps kinds onto the slot indices SitDirector uses for
 * chances and cooldowns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    static class SitEvents
    {
        public sealed class E
        {
            /// <summary>
            /// Strictly increasing from 1, so a director's _seen of 0 reads every entry once.
            /// </summary>
            public int Id;
            public SitEv Kind;
            public float At;
            public int Taken; // бит 1 — Хугін узяв, бит 2 — Мунін; кожному досталась власна відповідь
            public bool Forced;
        }

        /// <summary>
        /// Shared by both birds. Each reads the entries itself, and Taken is written back by
        /// whichever reacts.
        /// </summary>
        public static readonly List<E> Recent = new List<E>();
        static int _next = 1;
        public static float Keep = 3f;

        public static void Raise(SitEv kind, bool forced = false)
        {
            // Pruning runs only when a new event is raised, so stale entries can remain until
            // then. Directors also skip entries older than 1 s.
            for (int i = Recent.Count - 1; i >= 0; i--)
                if (Time.time - Recent[i].At > Keep) Recent.RemoveAt(i);
            // Example: two Work events 0.1 s apart produce one entry, while a forced one is always
            // added.
            if (!forced && Recent.Count > 0 && Recent[Recent.Count - 1].Kind == kind
                && Time.time - Recent[Recent.Count - 1].At < 0.2f) return;
            Recent.Add(new E { Id = _next++, Kind = kind, At = Time.time, Forced = forced });
        }

        // Мапа сфер із Щоденника: хто що зробив — про те й лелечуть.
        public static void FromDiary(Ev type)
        {
            switch (type)
            {
                case Ev.Kill:
                    Raise(SitEv.Kill);
                    break;
                case Ev.Chop: case Ev.Mine: case Ev.Build: case Ev.Craft:
                case Ev.Cook: case Ev.Fish: case Ev.Plant: case Ev.Smelt:
                case Ev.Ferment: case Ev.Repair:
                    Raise(SitEv.Work);
                    break;
                case Ev.Eat:
                    Raise(SitEv.Eat);
                    break;
                case Ev.Pick: case Ev.Loot: case Ev.Trophy:
                    Raise(SitEv.Pick);
                    break;
                case Ev.Pet:
                    Raise(SitEv.Pet);
                    break;
                case Ev.Fall:
                    Raise(SitEv.Fall);
                    break;
                default: break; // смерть, подорож, подих, буря, страж, зілля, біом — самі
            }
        }

        /// <summary>
        /// Slots 1–8, with every unlisted kind in slot 8. Slot 0 and slot 9 are left for idle and
        /// pair picks.
        /// </summary>
        public static int SitOf(SitEv e)
        {
            switch (e)
            {
                case SitEv.Hurt: return 1;
                case SitEv.Fall: return 2;
                case SitEv.Boss: return 3;
                case SitEv.Kill: return 4;
                case SitEv.Work: return 5;
                case SitEv.Eat: return 6;
                case SitEv.Pick: return 7;
                default: return 8;
            }
        }
    }
}
