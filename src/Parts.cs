using UnityEngine;

namespace WeldaVex
{
    // One failing part must not stop the whole heart. A heart is one method made of
    // sequenced steps; Parts runs each of them guarded. A part that throws is logged
    // and left alone for PauseFor seconds, then tried again.
    internal sealed class Parts
    {
        internal const float PauseFor = 30f;

        private readonly string _who;
        private readonly System.Collections.Generic.List<Part> _parts =
            new System.Collections.Generic.List<Part>();

        internal Parts(string who)
        {
            _who = who;
        }

        internal void Add(string name, System.Action<Player> run)
        {
            _parts.Add(new Part { Name = name, Run = run });
        }

        internal void Add(string name, System.Action run)
        {
            // A part that takes no player is wrapped so every part runs through the same call.
            _parts.Add(new Part { Name = name, Run = p => run() });
        }

        internal void Run(Player p)
        {
            for (int i = 0; i < _parts.Count; i++)
            {
                Part part = _parts[i];
                // A resting part is skipped silently until its pause runs out, then run again with
                // no reset.
                if (Time.time < part.RestUntil)
                {
                    continue;
                }

                try
                {
                    // A part that throws does not stop the loop; the parts after it still run this
                    // pass.
                    part.Run(p);
                }
                catch (System.Exception e)
                {
                    // RestUntil is the only state a failure leaves, so a part that keeps failing
                    // is tried and logged once per 30 s.
                    part.RestUntil = Time.time + PauseFor;
                    if (Plugin.Instance != null)
                    {
                        Plugin.Instance.Log(_who + ": " + part.Name + " failed, rests "
                            + PauseFor + " s: " + e);
                    }
                }
            }
        }

        private sealed class Part
        {
            public string Name;
            public System.Action<Player> Run;
            public float RestUntil;
        }
    }
}
