/*
 * Turns rule text into actions for a resident. Parse keeps a rule only if its first trigger word
 * is a known kind. Fire runs every rule whose kind matches an event, and only when the actor is
 * owned here. Run splits a rule's action on ';' and sends each part to speech, a story event or an
 * order. Expand swaps order keywords for positions or player references. Home reads a stored
 * vector from the actor's data and falls back to its current spot.
 */
using System;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class NpcRule
    {
        public string When = "", Do = "";
        public float Arg;

        /// <summary>
        /// Only the trigger's first word counts. A "near" rule's distance is clamped to 1..40 and
        /// is 5 when no number follows, so "near 90" gives 40.
        /// </summary>
        internal static NpcRule? Parse(string when, string what)
        {
            var head = when.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            if (head.Length == 0 || what.Length == 0) return null;
            var r = new NpcRule {When = head[0], Do = what};
            if (Array.IndexOf(NpcRules.Kinds, r.When) < 0) return null;
            if (r.When == "near") r.Arg = head.Length > 1 ? Mathf.Clamp(Errands.F(head[1], 5), 1, 40) : 5;
            return r;
        }
    }

    internal static class NpcRules
    {
        internal static readonly string[] Kinds = {"spawn", "near", "talk", "hit", "fight_over", "day", "night"};
        internal static readonly int KHome = "RavenWatch_npcHome".GetStableHashCode();
        internal static readonly int KBorn = "RavenWatch_npcBorn".GetStableHashCode();

        /// <summary>Fire a behaviour's rules for one event. Returns true if any rule matched.</summary>
        internal static bool Fire(NpcActor a, string when, Player? subject)
        {
            var def = a.Def;
            // Returns false with nothing run when there is no definition or the actor isn't owned.
            if (def == null || !a.Owned) return false;
            bool any = false;
            // All matching rules run in list order, not just the first.
            foreach (var rule in def.Rules)
                if (rule.When == when) { any = true; Run(a, rule.Do, subject); }
            return any;
        }

        /// <summary>One rule's words, split by ';': "say <text>", "raise <event>", or an order.</summary>
        internal static void Run(NpcActor a, string what, Player? subject)
        {
            foreach (var part in what.Split(';'))
            {
                var cmd = part.Trim();
                if (cmd.Length == 0) continue;
                // Each part has its own try, so one failing part is logged and later parts still
                // run.
                try
                {
                    if (cmd.StartsWith("say "))
                    {
                        var text = cmd.Substring(4).Trim();
                        // "@greet" picks a random Greet entry, or an empty line when there are
                        // none.
                        if (text == "@greet")
                            text = a.Def!.Greet.Count > 0
                                 ? a.Def.Greet[UnityEngine.Random.Range(0, a.Def.Greet.Count)] : "";
                        // Inline phrases use the subject, or else the nearest player within 20.
                        if (text.Contains("{@")) text = a.Form(NpcPhrases.Inline(a, text, subject ?? Player.GetClosestPlayer(a.transform.position, 20f)));
                        a.Say(text, subject);
                    }
                    else if (cmd.StartsWith("raise "))                                          // raise war_drums
                        StoryBus.Raise(cmd.Substring(6).Trim(), a.Id, 0, a.transform.position);
                    else
                        a.Habit(Expand(a, cmd, subject));                  // anything else is an order
                }
                catch (Exception ex) { Npcs.Log($"{a.Id} rule «{cmd}»: {ex.Message}"); }
            }
        }

        /// <summary>Keywords after the order's name: home, here, fire, player.</summary>
        private static string Expand(NpcActor a, string order, Player? subject)
        {
            var w = order.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            // Starting at 1 keeps the order's name unchanged, so "walk home" keeps "walk" and
            // expands only "home".
            for (int i = 1; i < w.Length; i++) switch (w[i])
            {
                case "home": w[i] = Npcs.V(Home(a)); break;
                case "here": w[i] = Npcs.V(a.transform.position); break;
                case "fire": w[i] = Npcs.V(ByFire(a)); break;
                // Without a subject, the closest player within 60 is used, or "none" if there is
                // no player.
                case "player": { var p = subject != null ? subject : Player.GetClosestPlayer(a.transform.position, 60f);
                                 w[i] = p != null ? NpcKit.Ref(p.GetZDOID()) : "none"; break; }
            }
            return string.Join(" ", w);
        }

        internal static Vector3 Home(NpcActor a)
        {
            var z = a.Zdo; if (z == null) return a.transform.position;
            return z.GetVec3(KHome, a.transform.position);
        }
        private static Vector3 ByFire(NpcActor a)
        {
            return NpcKit.ByFire(a.transform.position, 40f, a.transform.position, Home(a));
        }
    }
}
