using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Кришка сундука піднімається на мить, поки NPC біля нього.
    ///
    /// Стан — сам Container: ставимо його прапорець використання
    /// (<c>Container.SetInUse</c>), без власної реплікації ZDO.
    ///
    /// Змінювати стан може лише власник ZDO (ZNetView.IsOwner).
    /// </summary>
    internal static class NpcLid
    {
        /// <summary>Хто з NPC тримає сундук відкритим і до якого часу.</summary>
        private static readonly Dictionary<Container, Up> Open = new Dictionary<Container, Up>();

        /// <summary>Відкриває сундук на <paramref name="seconds"/> секунд, якщо ми власник
        /// і сундук ніхто не використовує; той самий NPC лише подовжує час.</summary>
        internal static void Peek(Container c, NpcActor by, float seconds)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (Open.TryGetValue(c, out Up u))
            {
                // The same NPC only extends the time, never shortens it; a different NPC cannot
                // take over a lid that is already open.
                if (u.By == by) u.Until = Mathf.Max(u.Until, Time.time + seconds);
                return;
            }
            // A chest someone else already marked in use is left alone, so a player's open lid is
            // not closed by the tick.
            if (c.IsInUse()) return; // Хтось вже керує цією кришкою.
            Open[c] = new Up { By = by, Until = Time.time + seconds };
            c.SetInUse(true);
        }

        /// <summary>Закриває сундук, якщо його відкрили ми.</summary>
        internal static void Close(Container c)
        {
            // Only chests in Open are touched, so Close never clears an in-use flag set by someone
            // else.
            if (c == null || !Open.Remove(c)) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            // The entry is dropped even after ownership is lost; the flag is then left for the new
            // owner.
            if (nv != null && nv.IsValid() && nv.IsOwner())
                c.SetInUse(false);
        }

        internal static bool Mine(Container c, NpcActor by)
        {
            return c != null && Open.TryGetValue(c, out Up u) && u.By == by;
        }

        /// <summary>Тік: закриває сундуки, чий час минув або чий NPC зник;
        /// знищені сундуки просто забуваються.</summary>
        internal static void Tick()
        {
            if (Open.Count == 0) return;
            // Expired entries are collected first because removing from Open while iterating it
            // would throw.
            Scratch.Clear();
            foreach (KeyValuePair<Container, Up> kv in Open)
                if (kv.Key == null || Time.time >= kv.Value.Until || kv.Value.By == null)
                    Scratch.Add(kv.Key);
            foreach (Container c in Scratch)
            {
                // A destroyed Unity object compares equal to null here; it is only forgotten,
                // since SetInUse cannot be called on it.
                if (c == null)
                {
                    Open.Remove(c);
                    continue;
                }
                Close(c);
            }
        }
        private static readonly List<Container> Scratch = new List<Container>();

        private sealed class Up
        {
            public NpcActor By;
            public float Until;
        }
    }
}
