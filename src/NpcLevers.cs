/*
 * Applies story commands ("levers") to one NPC and lets story conditions read what they store. Do
 * dispatches on the first word. Flags and variables are kept as one "name=value;…" string under
 * KVars in the NPC's ZDO, and trait overrides as a space-separated "name=value" string under
 * KTraits; SetVar, Parse and Join round-trip those strings. Var, Flag and Num read the variables
 * back. Register installs three story conditions once; each resolves its NPC through Who.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Універсальні важелі сюжету над NPC.
    ///
    ///   • Прапорці та змінні на NPC (ZDO): <c>npcflag</c>, <c>npcunflag</c>, <c>npcvar</c>;
    ///     умови сюжету — <c>npcflag</c>, <c>npcvar</c>, <c>npcis</c>.
    ///   • Риси: <c>trait &lt;риса&gt; &lt;значення|+x|-x&gt;</c>; вдача — <c>trait nature &lt;назва&gt;</c>.
    ///   • Заборона роботи: <c>nojob &lt;робота&gt;</c> ставить прапорець
    ///     <c>nojob_&lt;робота&gt;</c>, <c>okjob</c> його знімає.
    /// </summary>
    internal static class NpcLevers
    {
        /// <summary>
        /// ZDO keys for the two stored strings: variables are separated by ';', trait overrides by
        /// a space.
        /// </summary>
        internal static readonly int KVars = "RavenWatch_npcVars".GetStableHashCode();
        internal static readonly int KTraits = "RavenWatch_npcTraits".GetStableHashCode();
        /// <summary>Прапорець захисту сюжету — ставить <c>protect</c>, знімає <c>unprotect</c>.</summary>
        internal const string Protected = "protected";

        /// <summary>
        /// The same ten command words that the switch in Do accepts.
        /// </summary>
        internal static readonly string[] Deeds =
            { "npcflag", "npcunflag", "npcvar", "trait", "knack", "become",
              "protect", "unprotect", "nojob", "okjob" };

        /// <summary>
        /// TraitOf accepts only these names, and the "no such trait" reply lists them.
        /// </summary>
        internal static readonly string[] TraitNames =
            { "walk", "stoop", "height", "build", "diligence", "laziness",
              "curiosity", "chrono", "chatty", "bravery" };

        /// <summary>
        /// Set on the first Register call so that later calls do nothing.
        /// </summary>
        private static bool _registered;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal const string Usage =
            "npcflag|npcunflag <назва> · npcvar <назва> <значення|+N|-N> · " +
            "trait <риса> <значення|+x|-x> · knack <робота|melee|bow> <×|+x|-x> · " +
            "become <шаблон> · protect · unprotect · nojob|okjob <робота>";

        /// <summary>Виконує важіль над NPC; діє лише там, де NPC свій.</summary>
        internal static string Do(NpcActor a, string[] w)
        {
            // A null actor, an actor without a ZDO, or an empty word array gets the same reply.
            ZDO z = a != null ? a.Zdo : null;
            if (z == null || w.Length == 0) return "нема кого";
            // Nothing is written unless this client owns the NPC; otherwise the reply comes from
            // NpcKit.Busy.
            if (!a.Owned) return NpcKit.Busy(a);
            switch (w[0].ToLowerInvariant())
            {
                case "npcflag":
                    if (w.Length < 2) return Usage;
                    SetVar(z, w[1], "1");
                    return "прапорець " + w[1];

                case "npcunflag":
                    if (w.Length < 2) return Usage;
                    SetVar(z, w[1], null);
                    return "без прапорця " + w[1];

                case "npcvar":
                {
                    // +N / -N зсуває числову змінну, а не замінює її.
                    if (w.Length < 3) return Usage;
                    string v = w[2];
                    // A value is shifted only when it starts with a sign and parses. If "mood"
                    // holds "3", "+2" stores "5"; on a missing variable, "-0.5" stores "-0.5".
                    // Anything else is stored verbatim, and results are kept to two decimals (1/3
                    // becomes "0.33").
                    if ((v[0] == '+' || v[0] == '-') &&
                        float.TryParse(v, NumberStyles.Float, Inv, out float dv))
                        v = (Num(a, w[1]) + dv).ToString("0.##", Inv);
                    SetVar(z, w[1], v);
                    return w[1] + " = " + v;
                }

                case "trait":
                {
                    // Вдача — це назва, не число: <c>trait nature &lt;назва&gt;</c>.
                    if (w.Length < 3) return Usage;
                    string lk = w[1].ToLowerInvariant();
                    // The nature name goes into the same trait string as the numeric traits. The
                    // ZDO is written first, then Rebind and SyncFight run.
                    if (lk == "nature")
                    {
                        if (NpcNature.Find(w[2]) == null) return "нема такої вдачі: " + w[2];
                        Dictionary<string, string> m = Parse(NpcLocker.Text(z, KTraits, ""), ' ');
                        m[lk] = w[2];
                        NpcLocker.Put(z, KTraits, Join(m, ' '));
                        a.Rebind();
                        NpcNature.SyncFight(a);
                        return "вдача: " + w[2];
                    }
                    // was is the persona's current value. With was 0.4, "+0.2" writes 0.6, while
                    // "0.9" simply replaces it. The reported new value is read back from the
                    // persona after Rebind, not taken from the written number.
                    if (!TraitOf(NpcPersona.Of(a), lk, out float was))
                        return "нема такої риси: " + lk + " (" + string.Join(", ", TraitNames) + ")";
                    if (!float.TryParse(w[2], NumberStyles.Float, Inv, out float dv)) return Usage;
                    if (w[2][0] == '+' || w[2][0] == '-') dv = was + dv;
                    Dictionary<string, string> t = Parse(NpcLocker.Text(z, KTraits, ""), ' ');
                    t[lk] = dv.ToString("0.###", Inv);
                    NpcLocker.Put(z, KTraits, Join(t, ' '));
                    a.Rebind();
                    NpcNature.SyncFight(a);
                    return lk + " " + was.ToString("0.##", Inv) + " → " +
                           NpcPersona.Of(a).Get(lk).ToString("0.##", Inv);
                }

                case "become":
                {
                    // Зміна шаблону: become <шаблон>
                    if (w.Length < 2) return Usage;
                    // An unknown template is rejected before Npcs.KId is overwritten.
                    if (NpcDefs.Find(w[1]) == null) return "нема шаблону " + w[1];
                    z.Set(Npcs.KId, w[1]);
                    a.Rebind();
                    return "тепер це " + w[1];
                }

                case "knack":
                {
                    // Only the skill name is lower-cased; the amount goes to NpcKnack.Set as
                    // typed.
                    return w.Length < 3 ? Usage : NpcKnack.Set(a, w[1].ToLowerInvariant(), w[2]);
                }

                case "protect":
                    // Protection is an ordinary variable named "protected", so npcflag conditions
                    // see it and npcunflag protected also clears it.
                    SetVar(z, Protected, "1");
                    return "під захистом сюжету";

                case "unprotect":
                    SetVar(z, Protected, null);
                    return "без захисту сюжету";

                case "nojob":
                {
                    // Прапорець забороняє роботу; якщо NPC саме на ній — знімаємо.
                    if (w.Length < 2) return Usage;
                    // The flag name keeps w[1]'s case, matching the key NoJob builds. The current
                    // job is dropped only when its JobId equals w[1] exactly.
                    SetVar(z, "nojob_" + w[1], "1");
                    if (a.Worker != null && a.Worker.JobId == w[1]) NpcWorker.SetJob(a, "", null);
                    return "не візьме роботу " + w[1];
                }

                case "okjob":
                {
                    // Знімає заборону сюжету; вдача може й далі не дозволяти роботу.
                    if (w.Length < 2) return Usage;
                    SetVar(z, "nojob_" + w[1], null);
                    // The flag is removed either way; a non-null WontTake result only changes the
                    // reply.
                    if (NpcNature.WontTake(a, w[1]) != null)
                        return "сюжет не забороняє, але вдача не дає: " + w[1];
                    return "знову візьме роботу " + w[1];
                }

                default:
                    // An unknown command word returns the usage line.
                    return Usage;
            }
        }

        /// <summary>Прибирає з рядка persona записи <c>nature=…</c> і повідомляє
        /// про невідомі вдачі.</summary>
        internal static string[] NoNature(NpcDef d, string from, string v)
        {
            var line = new List<string>();
            // Splits on space, comma and semicolon. Every "nature=…" token is dropped from the
            // result, and only unknown natures are reported. 7 is the length of "nature=".
            foreach (string tok in v.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (!tok.StartsWith("nature=", StringComparison.Ordinal))
                    line.Add(tok);
                else if (NpcNature.Find(tok.Substring(7)) == null)
                    NpcDefs.Problem(d, from, "persona: вдачі «" + tok.Substring(7) + "» нема");
            return line.ToArray();
        }

        // ------------------------------------------------------------------

        /// <summary>Символи ; та = у значенні замінюються, щоб не ламати формат.</summary>
        private static void SetVar(ZDO z, string name, string value)
        {
            // Reads, modifies and rewrites the whole string; a null value removes the name. A
            // value "a=b;c" is stored as "a-b,c", so Parse still splits it correctly.
            Dictionary<string, string> m = Parse(NpcLocker.Text(z, KVars, ""), ';');
            if (value == null) m.Remove(name);
            else m[name] = value.Replace(";", ",").Replace("=", "-");
            NpcLocker.Put(z, KVars, Join(m, ';'));
        }

        private static Dictionary<string, string> Parse(string s, char sep)
        {
            var d = new Dictionary<string, string>();
            // A null string gives an empty map. Entries without '=' or with an empty name are
            // skipped, a repeated name keeps its last value, and the value runs from the first
            // '='.
            foreach (string kv in (s ?? "").Split(sep))
            {
                int i = kv.IndexOf('=');
                if (i > 0) d[kv.Substring(0, i).Trim()] = kv.Substring(i + 1).Trim();
            }
            return d;
        }

        private static string Join(Dictionary<string, string> d, char sep)
        {
            // Pairs come out in dictionary enumeration order; an empty map gives "".
            var b = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in d)
            {
                if (b.Length > 0) b.Append(sep);
                b.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return b.ToString();
        }

        internal static string Var(NpcActor a, string name)
        {
            ZDO z = a != null ? a.Zdo : null;
            // Null when the actor or its ZDO is missing or the name was never set.
            return z != null && Parse(NpcLocker.Text(z, KVars, ""), ';').TryGetValue(name, out string v) ? v : null;
        }

        internal static bool Flag(NpcActor a, string name)
        {
            string v = Var(a, name);
            // Any non-empty value other than "0" counts as set, so "false" is true here.
            return v != null && v != "0" && v.Length > 0;
        }

        internal static float Num(NpcActor a, string name)
        {
            // Missing or non-numeric values read as 0, which npcvar's +N/−N shifts start from.
            return float.TryParse(Var(a, name) ?? "", NumberStyles.Float, Inv, out float v) ? v : 0f;
        }

        /// <summary>Чи NPC під захистом сюжету.</summary>
        internal static bool IsProtected(NpcActor a) => Flag(a, Protected);

        internal static string NoJob(NpcActor a, string job)
        {
            // A null or empty job is never blocked; a blocked job returns the localized refusal,
            // otherwise null.
            return !string.IsNullOrEmpty(job) && Flag(a, "nojob_" + job)
                ? Lang.T("Цієї роботи не візьме.") : null;
        }

        private static bool TraitOf(NpcPersona p, string name, out float v)
        {
            v = 0f;
            // Exact, case-sensitive match; Do lower-cases the name before calling.
            if (Array.IndexOf(TraitNames, name) < 0) return false;
            v = p.Get(name);
            return true;
        }

        internal static string Traits(NpcActor a)
        {
            ZDO z = a != null ? a.Zdo : null;
            // Raw override string, or "" when there is no ZDO.
            return z != null ? NpcLocker.Text(z, KTraits, "") : "";
        }

        // ----------------------------------------------------------- story

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            // In each Test, a[1] is the first word after the keyword. The optional NPC sits at
            // index 2 for npcflag and npcis, and at index 4 for npcvar, after the operator and
            // number.
            StoryCond.Register("npcflag", new StoryCond.Kind
            {
                Usage = "npcflag <назва> [npc]   (у нього цей прапорець)", Min = 1,
                Test = (p, a) => { NpcActor b = Who(a, 2); return b != null && Flag(b, a[1]); }
            });
            StoryCond.Register("npcvar", new StoryCond.Kind
            {
                Usage = "npcvar <назва> <= | != | > | < | >= | <=> <число> [npc]", Min = 3,
                Test = (p, a) => { NpcActor b = Who(a, 4); return b != null && Compare(Num(b, a[1]), a[2], a[3]); }
            });
            StoryCond.Register("npcis", new StoryCond.Kind
            {
                Usage = "npcis <шаблон> [npc]   (він тепер цей шаблон)", Min = 1,
                Test = (p, a) => { NpcActor b = Who(a, 2); return b != null && b.Id == a[1]; }
            });
        }

        internal static NpcActor Who(string[] a, int at)
        {
            // With no NPC word, the conditions use NpcTalk.Him. Otherwise the first live actor
            // whose Id or Tag matches is used; none means the condition is false.
            if (a.Length <= at) return NpcTalk.Him;
            foreach (NpcActor n in NpcActor.Live)
                if (n != null && (n.Id == a[at] || n.Tag == a[at])) return n;
            return null;
        }

        private static bool Compare(float have, string op, string num)
        {
            // An unparseable number or an unknown operator makes the condition false. Equality
            // uses Mathf.Approximately, so a sum like 0.1+0.2 still equals 0.3.
            if (!float.TryParse(num, NumberStyles.Float, Inv, out float v)) return false;
            switch (op)
            {
                case "=": case "==": return Mathf.Approximately(have, v);
                case "!=": return !Mathf.Approximately(have, v);
                case ">": return have > v;
                case "<": return have < v;
                case ">=": return have >= v;
                case "<=": return have <= v;
                default: return false;
            }
        }

        internal static string Describe(NpcActor a)
        {
            // Shows the raw variable string and, only when present, the story trait overrides.
            string vars = a.Zdo != null ? NpcLocker.Text(a.Zdo, KVars, "") : "";
            string tr = Traits(a);
            return "шаблон " + a.Id + (vars.Length > 0 ? "; змінні: " + vars : "; змінних нема") +
                   (tr.Length > 0 ? "; риси від сюжету: " + tr : "");
        }
    }
}
