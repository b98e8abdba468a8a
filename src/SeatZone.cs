using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The seat of a nest (its lit nook): looks and acts as the nest's perch, with the nest's
    /// own title and status line.
    /// </summary>
    internal sealed class SeatZone : MonoBehaviour, Hoverable, Interactable
    {
        internal PerchView Perch;
        internal NestView Nest;
        internal Func<string> Title;
        internal Func<Player, string> Line;

        /// <summary>Which of the player's ravens (false Hugin, true Munin) sit on this perch.</summary>
        internal static List<bool> Mine(Player p, PerchView perch)
        {
            var mine = new List<bool>();
            if (p == null || perch == null || !perch.Valid) return mine;
            foreach (bool munin in new[] { false, true })
                if (perch.SeatOf(p.GetPlayerID(), munin) >= 0) mine.Add(munin);
            return mine;
        }

        public string GetHoverName() { return Title != null ? Title() : Perch != null ? Perch.GetHoverName() : ""; }

        public string GetHoverText()
        {
            if (Perch == null) return GetHoverName();
            string text = Perch.GetHoverText();
            string line = Line != null ? Line(Player.m_localPlayer) : null;
            return string.IsNullOrEmpty(line) ? text : text + "\n<color=#9A9A9A>" + line + "</color>";
        }

        public bool Interact(Humanoid user, bool hold, bool alt) { return Perch != null && Perch.Interact(user, hold, alt); }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
