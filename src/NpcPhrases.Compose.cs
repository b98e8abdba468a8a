namespace WeldaVex;

using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// NPC live words: every NPC says only what their own words could say;
/// tones in compositions are the speaker's own state, closed list.
/// Vocabulary comes from phrase files; conditions are routed through StoryCond.
/// </summary>
internal static partial class NpcPhrases {
    private sealed class Book {
        public readonly Dictionary<string, List<string>> Templates = new Dictionary<string, List<string>>();
        public readonly Dictionary<string, List<string>> Parts = new Dictionary<string, List<string>>();
    }

    private static void Parse(Book b, string text, bool over = false) {
        List<string> cur = null;
        HashSet<string> defined = over ? new HashSet<string>() : null;
        foreach (string raw in text.Split('\n')) {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) continue;
            if (line.StartsWith("@")) {
                string name = line.Substring(1).Trim();
                // Override parse: the first time a pack names a part it replaces the existing
                // entries, and later blocks with the same name in the same pack append. The «@»
                // prefix keeps part names apart from theme names in «defined».
                if (over && defined.Add("@" + name)) b.Parts.Remove(name); // the pack's parts: theirs, not grafted onto vanilla's
                if (!b.Parts.TryGetValue(name, out cur)) b.Parts[name] = cur = new List<string>();
                continue;
            }
            if (line.StartsWith("[")) {
                int close = line.IndexOf(']');
                // A «[» line with no closing bracket is ignored entirely.
                if (close < 0) continue;
                string key = line.Substring(1, close - 1).Trim(), body = line.Substring(close + 1).Trim();
                // [theme ? conditions] body — a template that speaks only when
                // its conditions hold (one separator, « ?»).
                int q = key.IndexOf(" ?", StringComparison.Ordinal);
                string theme = q < 0 ? key : key.Substring(0, q).Trim();
                // The condition travels inside the body as \x01cond\x01body, so the template list
                // stays a plain list of strings until Holds peels the condition off.
                if (q >= 0) body = "\x01" + key.Substring(q + 2).Trim() + "\x01" + body;
                // The same rule for templates: the pack's first line for a theme wipes the
                // existing ones, and its further lines add to them.
                if (over && defined.Add(theme)) b.Templates.Remove(theme);
                if (!b.Templates.TryGetValue(theme, out List<string> vs)) b.Templates[theme] = vs = new List<string>();
                // Resetting cur stops the free lines after a template from being appended to the
                // last part.
                vs.Add(body); cur = null; continue;
            }
            // Lines outside any «@» block and not in brackets are dropped.
            if (cur != null) cur.Add(line);
        }
    }

    /// <summary>Does THIS NPC have words for the theme: own(role:theme),
    /// else — unless they speak only their own words — the shared
    /// theme(theme), else nothing.</summary>
    internal static bool Has(NpcActor a, string theme)
        => a != null && ((B.Templates.ContainsKey(theme) && !NpcVoice.OwnWordsOnly(a)) || HasOwn(a, theme));

    /// <summary>Own words only.</summary>
    internal static bool HasOwn(NpcActor a, string theme)
        => a != null && a.Def != null && B.Templates.ContainsKey(a.Def.Id + ":" + theme);
    /// <summary>Your own side of the exchange: a «say_…» theme is YOUR line to
    /// this NPC — opener («say_hi») or a dialog answer word. It speaks through
    /// the phrase pipeline, but is remembered apart from the NPCs' lines
    /// (see Compose).</summary>
    internal static bool Yours(string theme)
        => theme != null && theme.StartsWith("say_", StringComparison.Ordinal);

    internal static string Compose(NpcActor a, string theme, Player to)
        => Compose(a, theme, to, null);
    /// <summary>extra — call-time values for one composition (e.g. «player» for the
    /// welcome).</summary>
    internal static string Compose(NpcActor a, string theme, Player to, Dictionary<string, string> extra) {
        if (a == null) return null;
        // An own-words speaker says only its own themes, or the player's side.
        if (NpcVoice.OwnWordsOnly(a) && !HasOwn(a, theme) && !Yours(theme)) return null;
        // Steady mode composes once and neither checks nor records repetition.
        if (_steady != null) return ComposeOnce(a, theme, to, extra); // one try, no memory
        long perf = NpcPerf.Now();
        string s = null;
        bool q = Yours(theme);
        for (int t = 0; t < Tries; t++) {
            s = ComposeOnce(a, theme, to, extra);
            // While Trying is set, the first result is returned and nothing is remembered.
            if (s == null || Trying) break;
            // Up to Tries drafts are made. If all of them are stale, the last one is spoken
            // anyway.
            if ((q ? YouSaid.Contains(s) : SaidLately(a, to, s)) == false) break; // this one is fresh — keep it
        }
        if (s != null && !Trying) {
            // The player's own lines share one global list, and only distinct strings are added to
            // it.
            if (!q) Remember(a, to, s); // NPC lines: remembered per speaker and hearer
            else if (!YouSaid.Contains(s)) { YouSaid.Add(s); while (YouSaid.Count > YouSaidMost) YouSaid.RemoveAt(0); }
        }
        NpcPerf.Add(PerfWords, perf);
        return s;
    }
    private static bool SaidLately(NpcActor a, Player to, string s) {
        // Per-speaker memory is keyed by the seed of the speaker's ZDO. A speaker without a ZDO
        // has no such memory.
        if (a.Zdo != null && Said.TryGetValue(NpcKit.Seed(a.Zdo), out List<string> own) && own.Contains(s)) return true;
        if (to == null || to != Player.m_localPlayer) return false;
        // Heard lines only count for the local player and expire after HeardFor seconds.
        foreach (var h in Heard) if (h.Key == s && Time.time - h.Value < HeardFor) return true;
        return false;
    }
    private static void Remember(NpcActor a, Player to, string s) {
        if (a.Zdo != null) {
            uint k = NpcKit.Seed(a.Zdo);
            // Once more than 128 speakers are tracked, the whole map is dropped rather than
            // trimmed.
            if (!Said.TryGetValue(k, out List<string> m)) { if (Said.Count > 128) Said.Clear(); Said[k] = m = new List<string>(); }
            m.Add(s);
            while (m.Count > SaidMost) m.RemoveAt(0);
        }
        if (to != null && to == Player.m_localPlayer) {
            Heard.Add(new KeyValuePair<string, float>(s, Time.time));
            while (Heard.Count > HeardMost || (Heard.Count > 0 && Time.time - Heard[0].Value > HeardFor)) Heard.RemoveAt(0);
        }
    }
    private static string ComposeOnce(NpcActor a, string theme, Player to, Dictionary<string, string> extra) {
        foreach (var v in Variants) {
            string variant = v(a, to, theme);
            if (string.IsNullOrEmpty(variant) || variant == theme) continue;
            string direct = One(a, variant, to, extra);
            if (direct != null) return direct;
        }
        return One(a, theme, to, extra);
    }
    private static string One(NpcActor a, string theme, Player to, Dictionary<string, string> extra) {
        List<string> own = null;
        if (a.Def != null) B.Templates.TryGetValue(a.Def.Id + ":" + theme, out own);
        B.Templates.TryGetValue(theme, out List<string> ours);
        if ((own == null || own.Count == 0) && (ours == null || ours.Count == 0)) return null;
        var tones = Tones(a);
        var toned = new HashSet<string>();
        var fitOwn = Fitting(own, a, tones, to, toned);
        var fitOurs = Fitting(ours, a, tones, to, toned);
        // When both pools fit, the speaker's own lines win about 60% of the time; otherwise the
        // non-empty pool is used.
        bool preferOwn = fitOwn.Count > 0 && (fitOurs.Count == 0 || Next() < .6);
        if (fitOwn.Count == 0 && fitOurs.Count == 0) return null;
        var v = Values(a, to); // slot values for this speaker and hearer
        if (extra != null) foreach (var e in extra) v[e.Key] = e.Value;
        string baked = Pick(a, preferOwn ? own : ours, preferOwn ? fitOwn : fitOurs, tones, v, to, toned);
        // If the preferred pool yields nothing after its attempts, the other pool gets a turn.
        if (baked == null) baked = Pick(a, preferOwn ? ours : own, preferOwn ? fitOurs : fitOwn, tones, v, to, toned);
        return baked;
    }
    private static string Pick(NpcActor a, List<string> templates, List<string> fit, HashSet<string> tones,
        Dictionary<string, string> values, Player to, HashSet<string> toned) {
        for (int attempt = 0; attempt < 40 && fit.Count > 0; attempt++) {
            string raw = Fresh(templates, fit, toned.Count > 0 ? toned : null);
            string phrased = Expand(Unmark(raw), tones, values);
            if (phrased != null) phrased = Fill(phrased, values);
            // A template whose parts or slots cannot be filled leaves this draw's list, so the 40
            // attempts never retry it.
            if (phrased == null) { fit.Remove(raw); continue; }
            phrased = Grammar.Fix(phrased, to); // player is the hearer
            return Tidy(a.Form(phrased));
        }
        return null;
    }

    private static List<string> Fitting(List<string> templates, NpcActor a, HashSet<string> tones, Player to, HashSet<string> toned) {
        var fit = new List<string>();
        if (templates == null) return fit;
        foreach (var t in templates) {
            var raw = t;
            if (!Holds(ref raw, a, to)) continue;
            // The «~» gate is read after Holds has stripped the condition, so a tone mark must
            // come right after the condition brackets.
            bool gated = raw.Length > 0 && raw[0] == '~';
            if (!Tone(ref raw, tones)) continue;
            fit.Add(raw);
            if (gated) toned.Add(raw); // their line for their mood: weighs more in the draw
        }
        return fit;
    }
    /// <summary>«[phrase ? condition] line»: holds → the line joins the
    /// pool; doesn't → gone before weighting, so nothing else changes.
    /// Conditions not purely about the speaker's situation need the local
    /// player as hearer.</summary>
    private static bool Holds(ref string line, NpcActor a, Player to) {
        // The \x01 pair is the condition wrapper that Parse builds for «[theme ? cond]». A body
        // without it is unconditional. Comparing the char to the number 1 tests the same marker.
        if (line.Length == 0 || line[0] != 1) return true;
        int close = line.IndexOf('\x01', 1);
        if (close < 0) return true;
        string cond = line.Substring(1, close - 1);
        line = line.Substring(close + 1);
        if (!Conds.TryGetValue(cond, out List<Cond> parsed)) {
            NpcTalk.Register(); // the condition verbs must be known before the first parse
            var errs = new List<string>();
            Conds[cond] = parsed = StoryCond.Parse(cond, errs);
            foreach (string er in errs) Npcs.Log("npc words «" + cond + "»: " + er);
        }
        // In steady mode conditional templates never fit. The condition is still parsed and cached
        // first, so its errors are logged anyway.
        if (_steady != null) return false; // dev conditions: FALSE (don't make the line real)
        Player wearer = to;
        if (!OwnConds.TryGetValue(cond, out bool ours)) {
            ours = true;
            foreach (Cond c in parsed)
                if (c.A.Length == 0 || !Situations.Contains(c.A[0]) || Array.IndexOf(c.A, "me") >= 0) ours = false;
            OwnConds[cond] = ours;
        }
        // Player-dependent conditions are dropped for any hearer other than the local player,
        // including no hearer at all.
        if (!ours && (wearer == null || wearer != Player.m_localPlayer)) return false;
        // Speaker is swapped in for evaluation and restored in finally, so a throwing condition
        // cannot leave the wrong speaker set.
        var wasSpeaker = NpcTalk.Speaker;
        NpcTalk.Speaker = a; // the condition is evaluated for this speaker
        try { return StoryCond.All(wearer, parsed); }
        finally { NpcTalk.Speaker = wasSpeaker; }
    }

    /// <summary>The caller's written fallback — used when no composed line
    /// comes out.</summary>
    internal static void SayOr(NpcActor a, string theme, string written,
        Dictionary<string, string> extra = null, NpcActor.Voice voice = NpcActor.Voice.Event) {
        if (a == null || !NpcVoice.Free(a)) return;
        // Unasked remarks wait until the floor around the speaker is free.
        if (voice == NpcActor.Voice.Unasked && !NpcActor.FloorFree(a.transform.position, a)) return;
        string words = Compose(a, theme, Player.GetClosestPlayer(a.transform.position, 20f), extra);
        // An own-words speaker with nothing of its own stays silent.
        if (string.IsNullOrEmpty(words) && NpcVoice.OwnWordsOnly(a)) return;
        a.Say(!string.IsNullOrEmpty(words) ? words : written, null, voice);
    }

    // Inline: «it's {@listen_proposal}!» — a line with holes for phrases:
    // each hole is composed for this speaker, and the rest of the line stays.
    internal static string Inline(NpcActor a, string text, Player to) {
        if (string.IsNullOrEmpty(text) || text.IndexOf("{@", StringComparison.Ordinal) < 0) return text;
        StringBuilder sb = new StringBuilder();
        int i = 0;
        while (i < text.Length) {
            int open = text.IndexOf("{@", i, StringComparison.Ordinal);
            if (open < 0) { sb.Append(text.Substring(i)); break; }
            int close = text.IndexOf('}', open);
            if (close < 0) { sb.Append(text.Substring(i)); break; }
            sb.Append(text.Substring(i, open - i));
            // Each hole is composed separately, with its own repetition memory. A hole with no
            // words becomes empty, and Tidy closes the gap.
            sb.Append(Compose(a, text.Substring(open + 2, close - open - 2).Trim(), to) ?? "");
            i = close + 1;
        }
        return Tidy(sb.ToString());
    }

    /// <summary>A mind's own closed tone list derived from persona and age,
    /// memoized per persona; recomputed when the age changes.</summary>
    private sealed class TonesOf { public int Age; public HashSet<string> Set; }
    internal static HashSet<string> Tones(NpcActor a) {
        var p = NpcPersona.Of(a);
        var look = NpcSettlers.Of(a); // designed age wins
        // Without a designed look, age comes from stoop: above .45 gives 2, otherwise 1. Age 0
        // only arrives from the look.
        int age = look != null ? look.Age : (p.Stoop > .45f ? 2 : 1);
        if (TonesKept.TryGetValue(p, out TonesOf memo) && memo.Age == age) return memo.Set;
        var set = MakeTones(p, age);
        // Remove before Add, so a memo with a stale age is replaced; Add would fail on an existing
        // key.
        TonesKept.Remove(p); TonesKept.Add(p, new TonesOf { Age = age, Set = set });
        return set;
    }
    private static HashSet<string> MakeTones(NpcPersona p, int age) {
        var set = new HashSet<string>();
        if (age == 2) set.Add("стар"); if (age == 1) set.Add("дор");
        if (p.Bravery > .6f) set.Add("смілив"); if (p.Bravery < .4f) set.Add("боязк");
        if (age == 0) set.Add("мол");
        // Example: Laziness .7 and Chatty .4 give (.7 + .6) / 2 = .65, above .55, so that tone is
        // added. An age-2 speaker with Chatty below .5 always gets it.
        if ((p.Laziness + (1f - p.Chatty)) * .5f > .55f || (age == 2 && p.Chatty < .5f)) set.Add("бурч");
        if (p.Chatty > .6f && p.Laziness < .5f) set.Add("весел");
        if (p.Nature != null && p.Nature.Tone.Length > 0) set.Add(p.Nature.Tone);
        return set;
    }
    /// <summary>Peel ~mood off one part, keeping only moods we feel.</summary>
    private static bool Tone(ref string line, HashSet<string> tones) {
        if (!line.StartsWith("~")) return true;
        int sp = line.IndexOf(' ');
        // A bare «~mood» with no text leaves an empty line.
        string mood = sp > 0 ? line.Substring(1, sp - 1) : line.Substring(1);
        line = sp > 0 ? line.Substring(sp + 1) : "";
        return tones.Contains(mood);
    }
    /// <summary>Slot values for one composition: {name} = the hearer, {npc} =
    /// the speaker, {job}, {base} = their home's name, {other} = the nearest
    /// other NPC, {neighbour} or {alone}, {food}, {weather}, {daypart}, plus
    /// whatever the registered value sources add.</summary>
    private static Dictionary<string, string> Values(NpcActor a, Player to) {
        var v = new Dictionary<string, string>();
        if (to != null) v["name"] = to.GetPlayerName();
        v["npc"] = a.Name;
        if (a.Worker != null && a.Worker.Works) v["job"] = Lang.W(a.Worker.Job.Word);
        ZDOID kh = NpcKit.GetRef(a.Zdo, NpcResident.KHeart);
        // If several loaded homes match, the last one's name is kept.
        foreach (var h in NpcHeart.Loaded)
            if (h != null && h.Id == kh && h.Name.Length > 0) v["base"] = h.Name;
        // the nearest other NPC with a mind, within 10 m
        NpcActor near = null; float nd = 100f;
        foreach (var o in NpcActor.Live) {
            if (o == null || o == a || o.Mind == null) continue;
            float dd = (o.transform.position - a.transform.position).sqrMagnitude;
            if (dd < nd) { nd = dd; near = o; }
        }
        if (near != null) v["other"] = near.Name;
        // another resident of the same home, by name; nobody else → the empty {alone} slot
        var sameHall = new List<string>();
        foreach (var o in NpcHeart.Residents(kh)) if (o != a) sameHall.Add(o.Name);
        if (sameHall.Count > 0) v["neighbour"] = sameHall[Rng.Next(sameHall.Count)];
        else v["alone"] = "";
        // the last meal, remembered for ten minutes
        if (a.Hunger != null && a.Hunger.LastFood.Length > 0 && Time.time - a.Hunger.LastMeal < 600f) v["food"] = a.Hunger.LastFood;
        // A failing value source is logged and skipped. Weather and daypart are set afterwards, so
        // those two keys always end up with the built-in values.
        foreach (var src in ValueSources) { try { src(a, to, v); } catch (Exception e) { Npcs.Log("npc words values: " + e.Message); } }
        string wx = NpcVoice.Weather(); if (wx.Length > 0) v["weather"] = Lang.T(wx == "storm" ? "буря" : wx == "snow" ? "сніг" : wx == "fog" ? "туман" : "дощ");
        string dp = NpcVoice.DayPart(); v["daypart"] = Lang.T(dp == "night" ? "ніч" : dp == "morning" ? "ранок" : dp == "evening" ? "вечір" : "день");
        return v;
    }

    /// <summary>Templates hold part slots — «{part}» draws one part for this
    /// speaker, «{part?}» draws one or nothing, by chance. Tone markers peel
    /// per part.</summary>
    private static string Expand(string template, HashSet<string> tones, Dictionary<string, string> values) {
        var sb = new StringBuilder();
        int i = 0;
        while (i < template.Length) {
            int open = template.IndexOf('{', i);
            if (open < 0) { sb.Append(template.Substring(i)); break; }
            int close = template.IndexOf('}', open);
            if (close < 0) { sb.Append(template.Substring(i)); break; }
            sb.Append(template.Substring(i, open - i));
            string name = template.Substring(open + 1, close - open - 1);
            bool optional = name.EndsWith("?");
            string key = optional ? name.Substring(0, name.Length - 1) : name;
            if (B.Parts.TryGetValue(key, out List<string> options)) {
                // An optional part is expanded half the time. An optional part with nothing
                // fitting adds nothing, while a required one rejects the template.
                if (!optional || Next() >= .5) {
                    var fit = new List<string>();
                    HashSet<string> toned = null;
                    foreach (var o in options) {
                        var part = o;
                        if (!Tone(ref part, tones)) continue;
                        // Filling is only a trial here. The part's slots are filled later,
                        // together with the whole line.
                        if (part.IndexOf('{') >= 0 && Fill(part, values) == null) continue; // a part whose slots can't be filled is left out
                        fit.Add(part);
                        if (o.Length > 0 && o[0] == '~') (toned ?? (toned = new HashSet<string>())).Add(part); // toned parts weigh more in the draw
                    }
                    // The keep-back window is keyed by the part's full option list, shared by all
                    // templates using that part.
                    if (fit.Count > 0) sb.Append(Unmark(Fresh(options, fit, toned))); else if (!optional) return null;
                }
            } else sb.Append(template.Substring(open, close - open + 1));
            i = close + 1;
        }
        return sb.ToString();
    }
    /// <summary>Fills {field} slots. {field|wording} and {@phrase} pass through intact.
    /// null = hole unfilled: the caller drops the template and draws again.</summary>
    private static string Fill(string s, Dictionary<string, string> values) {
        int i = 0; var sb = new StringBuilder();
        while (i < s.Length) {
            int open = s.IndexOf('{', i);
            if (open < 0) { sb.Append(s.Substring(i)); break; }
            int close = s.IndexOf('}', open);
            if (close < 0) { sb.Append(s.Substring(i)); break; }
            sb.Append(s.Substring(i, open - i));
            string name = s.Substring(open + 1, close - open - 1);
            if (name.IndexOf('|') >= 0 || name.StartsWith("@")) { // «|wording» or an inline {@phrase}: handed to the caller intact
                sb.Append(s.Substring(open, close - open + 1));
            } else if (values.TryGetValue(name, out string v)) sb.Append(v);
            else return null; // unknown slot: never print the braces
            i = close + 1;
        }
        return sb.ToString();
    }

    /// <summary>Variety from count: a keep-back window per template list.
    /// own = the toned lines of THIS draw, weighted ToneWeight against 1.
    /// Dev mode: no window — the draw uses the steady dice and skips lines
    /// whose marks were already told.</summary>
    private static string Fresh(List<string> owner, List<string> fit, HashSet<string> own = null)
    {
        if (_steady != null)
        {
            var snap = fit;
            if (_told != null)
            {
                snap = new List<string>();
                foreach (var c in fit)
                {
                    bool clean = true;
                    foreach (var m in MarksOf(c)) if (_told.Contains(m)) clean = false;
                    if (clean) snap.Add(c);
                }
                if (snap.Count == 0) snap = fit; // content exhausted: repeat is the only honest option
            }
            string chosen = snap[Next(snap.Count)];
            if (_told != null) foreach (var m in MarksOf(chosen)) _told.Add(m);
            return chosen;
        }
        // The keep-back memory is keyed by the template list itself, not by theme, so own and
        // shared lists keep separate windows.
        if (!Recent.TryGetValue(owner, out List<string> told)) Recent[owner] = told = new List<string>();
        var free = new List<string>();
        foreach (var c in fit) if (!told.Contains(c)) free.Add(c);
        // If every fitting line is held back, the draw falls back to the whole fitting set.
        if (free.Count == 0) free = fit; // content exhausted: repetition is the only honest option
        // tone-marked lines are likelier, not exclusive
        string pick2 = null;
        if (own != null && ToneWeight > 1f) {
            // Weighted draw. With ToneWeight 3, two toned and three plain free lines give w = 2·3
            // + 3 = 9, so each toned line has chance 3/9 and each plain one 1/9. If rounding
            // leaves r2 above zero, pick2 stays null and the uniform draw below takes over.
            double w = 0; foreach (string c in free) w += own.Contains(c) ? ToneWeight : 1f;
            double r2 = Rng.NextDouble() * w;
            foreach (string c in free) { r2 -= own.Contains(c) ? ToneWeight : 1f; if (r2 <= 0) { pick2 = c; break; } }
        }
        string pick = pick2 ?? free[Rng.Next(free.Count)];
        told.Add(pick);
        // window: about half the fitting lines, between 6 and KeepBackMost, never all of them
        int want = Mathf.Clamp(fit.Count - 1, 0, Mathf.Clamp(fit.Count / 2, 6, KeepBackMost));
        while (told.Count > want) told.RemoveAt(0);
        return pick;
    }

    // ── spoken text: no doubled spaces from empty slots, sentence initials ──
    private static string Tidy(string s) {
        var sb = new StringBuilder();
        bool space = false;
        string t = s.Trim();
        foreach (char c in t) {
            if (c == ' ') { space = true; continue; }
            // Collapsed spaces are dropped before punctuation, so an empty slot before «,» leaves
            // no gap.
            if (space && sb.Length > 0 && ",.!?:;…".IndexOf(c) < 0) sb.Append(' ');
            space = false;
            sb.Append(c);
        }
        // sentence initial capitals — the author writes grammar, never case
        for (int k = 0; k < sb.Length; k++)
            if (char.IsLower(sb[k]) && (k == 0 || (k >= 2 && sb[k - 1] == ' ' && ".!?…".IndexOf(sb[k - 2]) >= 0)))
                sb[k] = char.ToUpper(sb[k]);
        return sb.ToString();
    }
}
