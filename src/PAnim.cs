using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>One key of a body clip: at time T, the angles (or, for the move channel, the
    /// offset) of the bones it sets. Own holds the bones set on this key by the clip's own rows,
    /// not filled in between.</summary>
    internal sealed class PAnimKey
    {
        public float T;
        public Dictionary<string, Vector3> V = new Dictionary<string, Vector3>();
        public HashSet<string> Own;
        // Whether this key sets the channel by its own row (a filled-in value does not count).
        internal bool Has(string channel) { return Own != null ? Own.Contains(channel) : V.ContainsKey(channel); }
    }

    /// <summary>A sound at time T of a clip (and, as a mark, a named moment).</summary>
    internal sealed class PAnimEvent
    {
        public float T;
        public string Sound = "";
        public float Volume = 1f;
    }

    /// <summary>A named stretch of a clip, From to To seconds, played as How: hold, loop or once.</summary>
    internal sealed class PAnimPart
    {
        public string Name = "";
        public float From, To;
        public string How = "hold";
    }
}
