/*
 * Works out how willing an NPC is to talk to one player, on a 0–100 scale built as signed parts
 * added to a neutral 50. It keeps two stored strings per NPC: an irritation value that fades over
 * in-game hours and remembers who raised it last, and a per-player conversation fatigue that fades
 * toward zero from either side. Of builds the parts, splitting the NPC's own state from the parts
 * about this player, and Tip renders both groups as rich text. Changes are sent through a.Act as
 * "patience" and "irk" text commands, which SpendAct and IrkAct apply. Wire must run once to put
 * those handlers, the greeting variants, the dialogue deeds and the console command in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex;

/// <summary>Його терпіння: як він почувається сам і як ставиться саме до тебе.
/// Доданки лише додаються; злість і втома від розмови з часом спадають.</summary>
internal static class NpcPatience
{
    /// <summary>
    /// SpendAct keeps at most this many player entries, dropping from the front of the list, where
    /// the least recently changed entries sit.
    /// </summary>
    const int MostSpent = 8;
    /// <summary>
    /// Level bands for the total. Gate is the irritation at which Angry turns true, and Easy is
    /// where AskFrom starts.
    /// </summary>
    internal static float Out = 20f, Dry = 45f, Easy = 75f, Warm = 90f, Gate = 20f;
    /// <summary>
    /// Irritation points lost per in-game hour, before IrkRate scales it.
    /// </summary>
    internal static float IrkFade = 3f;
    /// <summary>
    /// Fatigue points lost per in-game hour, moving toward zero from either sign.
    /// </summary>
    internal static float SpentFade = 4f;
    /// <summary>
    /// Lowest fatigue SpendAct will store; a negative value means the player has been listening.
    /// </summary>
    internal static float Heard = -15f;

    /// <summary>
    /// Length of one in-game hour in seconds: the day length divided by 24. With no EnvMan it falls
    /// back to an 1800 s day, so 75 s.
    /// </summary>
    static float Hour => (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f) / 24f;

    internal static readonly int KIrk = "ZalveLor_npcIrk".GetStableHashCode();
    internal static readonly int KSpent = "ZalveLor_npcSpent".GetStableHashCode();

    /// <summary>
    /// Parses "value|time|player" and subtracts linear fading since the time was written. Example:
    /// 30 written 2 hours ago, with a plain tone: 30 − 3·2 = 24. The result never goes below 0.
    /// </summary>
    internal static float Irk(NpcActor a, out long by)
    {
        by = 0;
        string s = NpcLocker.Get(a, KIrk);
        if (string.IsNullOrEmpty(s)) return 0;
        string[] x = s.Split('|');
        if (x.Length < 3 || !float.TryParse(x[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
            || !double.TryParse(x[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double at)) return 0;
        // If the third field fails to parse, by ends up 0, which the callers treat as "no known
        // player".
        long.TryParse(x[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out by);
        return Mathf.Max(0, v - IrkRate(a) * (float)((NpcRescue.Now - at) / Hour));
    }

    internal static bool Angry(NpcActor a)
    {
        return Irk(a, out _) >= Gate;
    }

    /// <summary>
    /// Threshold for requests: Easy, lowered by NpcThreads.HandEases while this player's "hand"
    /// thread state is positive. A null player gets plain Easy.
    /// </summary>
    internal static float AskFrom(NpcActor a, Player p)
    {
        return Easy - ((p != null && NpcThreads.State(a, p.GetPlayerID(), "hand") > 0) ? NpcThreads.HandEases : 0);
    }

    /// <summary>
    /// A tone containing "весел" doubles the fading and "бурч" halves it. When both are present the
    /// rate is plain IrkFade.
    /// </summary>
    static float IrkRate(NpcActor a)
    {
        var t = NpcPhrases.Tones(a);
        return IrkFade * (t.Contains("весел") ? 2f : 1f) * (t.Contains("бурч") ? 0.5f : 1f);
    }

    /// <summary>Скільки він утомився від розмови з цим гравцем (від'ємне — ти його слухаєш).</summary>
    internal static float Spent(NpcActor a, long player)
    {
        // Linear search; returns 0 when the player has no entry or the entry has faded away.
        foreach (var kv in SpentAll(a))
            if (kv.Key == player) return kv.Value;
        return 0;
    }

    /// <summary>
    /// Parses "player=value@time;" entries. Each value moves toward zero by SpentFade per hour and
    /// stops at zero. Example: 10 stored 1.5 hours ago gives 10 − 4·1.5 = 4.
    /// </summary>
    static List<KeyValuePair<long, float>> SpentAll(NpcActor a)
    {
        var set = new List<KeyValuePair<long, float>>();
        string s = NpcLocker.Get(a, KSpent);
        if (string.IsNullOrEmpty(s)) return set;
        foreach (string part in s.Split(';'))
        {
            int at = part.IndexOf('=');
            int an = part.IndexOf('@');
            // at <= 0 rejects a missing '=' or an empty id. an < at rejects a missing '@' (index
            // −1) and also an '@' placed before '='.
            if (at <= 0 || an < at) continue;
            if (!long.TryParse(part.Substring(0, at), NumberStyles.Integer, CultureInfo.InvariantCulture, out long to) ||
                !float.TryParse(part.Substring(at + 1, an - at - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float by) ||
                !double.TryParse(part.Substring(an + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double when)) continue;
            float faded = SpentFade * (float)((NpcRescue.Now - when) / Hour);
            by = by > 0 ? Mathf.Max(0, by - faded) : Mathf.Min(0, by + faded);
            // Entries that have faded below 0.5 are dropped, so SpendAct's rewrite also removes
            // them from storage.
            if (Mathf.Abs(by) >= 0.5f) set.Add(new KeyValuePair<long, float>(to, by));
        }
        return set;
    }

    /// <summary>Його терпіння до цього гравця зараз, по доданках.</summary>
    internal static float Of(NpcActor a, Player p)
    {
        return Of(a, p, null);
    }

    internal static float Of(NpcActor a, Player p, List<Part> parts)
    {
        return Of(a, p, parts, out _, out _);
    }

    /// <summary>Разом, окремо «до тебе» (toYou) і окремо те, як він почувається сам (now).</summary>
    internal static float Of(NpcActor a, Player p, List<Part> parts, out float toYou, out float now)
    {
        // Null input gives a neutral 50 for all three results.
        toYou = now = 50;
        if (a == null || p == null) return 50;
        // v collects every part. you collects only the parts added after mine becomes true; both
        // start from 50.
        float v = 50;
        float you = 50;    // до цього гравця лише
        bool mine = false; // чи доданок уже стосується цього гравця
        Action<string, float> add = (label, d) =>
        {
            // Parts smaller than 0.5 are skipped completely: they are neither summed nor listed.
            if (Mathf.Abs(d) < 0.5f) return;
            v += d;
            if (mine) you += d;
            parts?.Add(new Part { Label = a.Form(label), Value = d, Yours = mine });
        };

        // Only residents get a mood part, with neutral at 60. Mood 35 gives (35 − 60)·0.4 = −10,
        // and its label includes a reason because mood is below 45.
        if (NpcResident.Is(a))
        {
            float mood = NpcToil.Mood(a);
            string why = mood < 45 ? NpcToil.WhyWord(a) : "";
            add(why.Length > 0 ? Lang.F("Настрій ({0})", why) : Lang.T("Настрій"), (mood - 60) * 0.4f);
        }
        float tired = NpcToil.Tired(a);
        // Tiredness of 80 gives −(80 − 50)·0.35 = −10.5. Anything below 60 adds nothing.
        if (tired >= 60) add(Lang.T("Втомлений|Втомлена"), -(tired - 50) * 0.35f);

        if (NpcFeel.Of(a, out string feeling, out float felt))
        {
            if (feeling == "fright") add(Lang.T("Наляканий|Налякана"), -15 * felt);
            else if (feeling == "joy") add(Lang.T("Радіє"), 10 * felt);
            else if (feeling == "grief") add(Lang.T("Сумує"), -12 * felt);
            else if (feeling == "awe") add(Lang.T("Вражений|Вражена"), 4 * felt);
        }

        var persona = NpcPersona.Of(a);
        // Working costs −8·(0.5 + Diligence), so Diligence 0.5 gives −8. Eating costs a flat −6
        // only when the NPC is not working.
        if (NpcMind.LayerNow(a) == NpcMind.Layer.Job)
            add(Lang.T("Ти відриваєш від роботи"), -8 * (0.5f + persona.Diligence));
        else if (NpcMind.EatingOf(a))
            add(Lang.T("Ти заважаєш їсти"), -6);

        if (NpcNews.RaidNear(a)) add(Lang.T("Набіг поруч"), -10);

        // Chatty 0.5 is neutral. 0.9 gives +8, and 0.2 gives −6 with the "not chatty" label.
        add(persona.Chatty >= 0.5f ? Lang.T("Балакучий|Балакуча") : Lang.T("Небалакучий|Небалакуча"), (persona.Chatty - 0.5f) * 20);
        if (NpcPhrases.Tones(a).Contains("бурч")) add(Lang.T("Бурчун|Бурчунка"), -6);

        long player = p.GetPlayerID();
        float irk = Irk(a, out long irker);
        // Irritation caused by someone else counts only toward the NPC's own state, because mine
        // is still false. It counts in full when no irker is known and at half when another player
        // caused it.
        if (irk >= 0.5f && irker != player)
            add(irker != 0 ? Lang.F("Злий|Зла загалом (через {0})", Who(irker)) : Lang.T("Злий|Зла загалом"), irker == 0 ? -irk : -irk * 0.5f);
        // Every part from here on concerns this player, feeds toYou, and is marked Yours.
        mine = true;

        float bond = NpcAttitude.Of(a, player);
        // Attitude is scaled by 0.35, so a bond of 40 gives +14.
        add(bond >= 0 ? Lang.T("Ставлення до тебе") : Lang.T("Тобі не довіряє"), bond * 0.35f);

        if (irk >= 0.5f && irker == player) add(Lang.T("Злий|Зла через тебе"), -irk);
        // Positive fatigue subtracts. A negative value (the player listened) adds its magnitude.
        float said = Spent(a, player);
        if (said > 0) add(Lang.T("Втомився|Втомилася від розмови з тобою"), -said);
        else if (said < 0) add(Lang.T("Ти слухаєш його|її"), -said);

        toYou = Mathf.Clamp(you, 0, 100);
        // v − you + 50 leaves only the general parts around 50. Example: v = 62 and you = 40 give
        // now = 72.
        now = Mathf.Clamp(v - you + 50, 0, 100);
        return Mathf.Clamp(v, 0, 100);
    }

    internal static float ToYou(NpcActor a, Player p)
    {
        Of(a, p, null, out float toYou, out _);
        return toYou;
    }

    /// <summary>
    /// One contribution as shown in Tip. Yours marks parts added after the player-specific point in
    /// Of.
    /// </summary>
    internal sealed class Part
    {
        public string Label;
        public float Value;
        public bool Yours;
    }

    /// <summary>
    /// Looks up the name only among players returned by GetAllPlayers; any other id gets a generic
    /// phrase.
    /// </summary>
    static string Who(long id)
    {
        foreach (var q in Player.GetAllPlayers())
            if (q != null && q.GetPlayerID() == id) return q.GetPlayerName();
        return Lang.T("іншого гравця");
    }

    /// <summary>
    /// Five fixed bands, each 20 wide, for the NPC's own state.
    /// </summary>
    internal static string NowWord(float v)
    {
        if (v < 20) return Lang.T("кепсько");
        if (v < 40) return Lang.T("похмуро");
        if (v < 60) return Lang.T("звично");
        if (v < 80) return Lang.T("добре");
        return Lang.T("чудово");
    }

    internal static string Level(float v)
    {
        if (v < Out) return Lang.T("Відчепись");
        if (v < Dry) return Lang.T("Сухо");
        if (v < Easy) return Lang.T("Звично");
        if (v < Warm) return Lang.T("Охоче");
        return Lang.T("Від душі");
    }

    internal static string Tip(NpcActor a, Player p)
    {
        return Tip(a, p, out _);
    }

    internal static string Tip(NpcActor a, Player p, out float v)
    {
        return Tip(a, p, out v, out _, out _);
    }

    /// <summary>
    /// Lists the general parts under the "now" heading, then the Yours parts under the "to you"
    /// heading. The sign comes from Value and the number is the rounded magnitude.
    /// </summary>
    internal static string Tip(NpcActor a, Player p, out float v, out float toYou, out float now)
    {
        var parts = new List<Part>();
        v = Of(a, p, parts, out toYou, out now);
        var sb = new StringBuilder();
        sb.Append("<b>").Append(Lang.F("Зараз: {0} — {1}", Mathf.RoundToInt(now), NowWord(now))).Append("</b>\n");
        sb.Append("<i>").Append(a.Form(Lang.T("Як почувається сам|сама."))).Append("</i>\n");
        foreach (var part in parts)
            if (!part.Yours) sb.Append(part.Value > 0 ? "  + " : "  − ")
                                .Append(part.Label).Append("  ").Append(Mathf.RoundToInt(Mathf.Abs(part.Value))).Append('\n');
        sb.Append("<b>").Append(Lang.F("До тебе: {0} — {1}", Mathf.RoundToInt(toYou), NpcAttitude.Adjective(a, NpcAttitude.Level(a, p)))).Append("</b>\n");
        sb.Append("<i>").Append(Lang.T("Лише від цього залежить, чи говоритиме з тобою.")).Append("</i>\n");
        foreach (var part in parts)
            if (part.Yours) sb.Append(part.Value > 0 ? "  + " : "  − ")
                                .Append(part.Label).Append("  ").Append(Mathf.RoundToInt(Mathf.Abs(part.Value))).Append('\n');
        // Anger takes precedence over the thresholds line. Residents also see the request
        // threshold taken from AskFrom.
        if (Angry(a))
            sb.Append(Lang.T("▲ Особисте й прохання закриті: він|вона надто злий|зла.")).Append('\n');
        else if (NpcResident.Is(a))
            sb.Append(Lang.F("Разом {0}: «ще на думці» — від {1}, прохання — від {2}.", Mathf.RoundToInt(v), Mathf.RoundToInt(Dry), Mathf.RoundToInt(AskFrom(a, p)))).Append('\n');
        else
            sb.Append(Lang.F("Разом {0}: «ще на думці» — від {1}.", Mathf.RoundToInt(v), Mathf.RoundToInt(Dry))).Append('\n');
        // The trailing newline is trimmed and the whole text goes through a.Form.
        return a.Form(sb.ToString().TrimEnd('\n'));
    }

    /// <summary>Додає (чи знімає) втому від розмови з цим гравцем.</summary>
    internal static void Spend(NpcActor a, Player p, float by)
    {
        if (a == null || p == null || by == 0) return;
        // Nothing is stored here; the change travels as a "patience <id> <by>" act, which SpendAct
        // applies.
        a.Act("patience " + p.GetPlayerID().ToString(CultureInfo.InvariantCulture) + " " + by.ToString("0.#", CultureInfo.InvariantCulture));
    }

    /// <summary>Злить його через цього гравця.</summary>
    internal static void Irritate(NpcActor a, Player p, float by)
    {
        // Only positive amounts are sent. Calming goes through Command's "irk" or "clear" instead.
        if (a == null || p == null || by <= 0) return;
        a.Act("irk " + p.GetPlayerID().ToString(CultureInfo.InvariantCulture) + " " + by.ToString("0.#", CultureInfo.InvariantCulture));
    }

    static void SpendAct(NpcActor a, string[] w)
    {
        // The act is ignored unless it has three words, the NPC is Owned, both numbers parse, and
        // NpcActor.SentBy accepts the id.
        if (w.Length < 3 || !a.Owned || !long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long who)
            || !float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float by) || !NpcActor.SentBy(who)) return;
        // Continues only when NpcLocker.Get returns a non-null value for the key.
        if (NpcLocker.Get(a, KSpent) == null) return;
        var set = SpentAll(a);
        float was = 0;
        // Removes this player's faded entry and re-adds it at the end with the sum clamped to
        // Heard…100. Example: a faded value of 4 plus 3 gives 7.
        set.RemoveAll(kv => { if (kv.Key != who) return false; was = kv.Value; return true; });
        set.Add(new KeyValuePair<long, float>(who, Mathf.Clamp(was + by, Heard, 100)));
        while (set.Count > MostSpent) set.RemoveAt(0);
        var all = new StringBuilder();
        // All entries are rewritten with the current time. Their already-faded values become the
        // new base, so fading restarts from now.
        string now = NpcRescue.Now.ToString("0", CultureInfo.InvariantCulture);
        foreach (var kv in set)
            all.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('=').Append(kv.Value.ToString("0.#", CultureInfo.InvariantCulture)).Append('@').Append(now).Append(';');
        NpcLocker.Set(a, KSpent, all.ToString());
    }

    /// <summary>Його злість: значення, коли записано, і хто розізлив останнім.</summary>
    static void IrkAct(NpcActor a, string[] w)
    {
        if (w.Length < 3 || !a.Owned || !long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long who)
            || !float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float by) || !NpcActor.SentBy(who)) return;
        if (NpcLocker.Get(a, KIrk) == null) return;
        // New value = faded current irritation + by, clamped to 0…80. Example: 24 + 10 = 34.
        float now = Mathf.Clamp(Irk(a, out long was) + by, 0, 80);
        NpcLocker.Set(a, KIrk, now.ToString("0.#", CultureInfo.InvariantCulture) + "|" + NpcRescue.Now.ToString("0", CultureInfo.InvariantCulture)
                  + "|" + (by > 0 ? who : was).ToString(CultureInfo.InvariantCulture));
        Npcs.Log(a.Id + ": irritated " + now.ToString("0", CultureInfo.InvariantCulture) + " (by " + who + ")");
    }

    static void Themes(NpcActor a, Player p, List<KeyValuePair<string, float>> themes)
    {
        float d = Irk(a, out long _);
        // From irritation 10 upward this adds an "irritated" theme weighted 45·d/40. Example: d =
        // 20 gives 22.5, and the cap of 60 is reached near d ≈ 53.3.
        if (d >= 10f) themes.Add(new KeyValuePair<string, float>("irritated", Mathf.Min(60f, 45f * d / 40f)));
    }

    static string Variant(NpcActor a, Player to, string theme)
    {
        if (to == null || (theme != "see_player" && theme != "talk_again")) return null;
        // A greeting is replaced only while the NPC is angry and the anger was caused by a known
        // player other than the one being greeted.
        if (Irk(a, out long by) < Gate || by == 0 || by == to.GetPlayerID()) return null;
        string greet = NpcAttitude.Level(a, to) == "close" ? "irritated_greet_close" : null;
        // A close attitude uses the close variant when that phrase exists; otherwise the plain
        // irritated greeting is used.
        return greet != null && NpcPhrases.Has(a, greet) ? greet : "irritated_greet";
    }

    internal static void Wire()
    {
        NpcActor.Acts["patience"] = SpendAct;
        NpcActor.Acts["irk"] = IrkAct;
        NpcVoice.Sources.Add(Themes);          // Він сердиться
        NpcPhrases.Variants.Add(Variant);

        NpcPhrases.ValueSources.Add((a, to, v) =>
        {
            // Exposes the irker's name as "irked_by" whenever any irritation remains and the irker
            // is known.
            if (Irk(a, out long by) >= 0.5f && by != 0) v["irked_by"] = Who(by);
        });
        NpcTalk.Deeds["patience"] = (a, p, w) =>
        {
            // A dialogue "patience N" calls Spend with −N, so a positive N reduces fatigue.
            if (w.Length > 1 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float by)) Spend(a, p, -by);
        };
        NpcTalk.Deeds["irritate"] = (a, p, w) =>
        {
            if (w.Length > 1 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float by)) Irritate(a, p, by);
        };

        Register();
        Npcs.Commands["patience"] = Command;
    }

    /// <summary>
    /// The _registered flag makes repeated calls do nothing. The "patience" condition compares the
    /// rounded total from Of for NpcTalk.Him.
    /// </summary>
    internal static void Register()
    {
        if (_registered) return;
        _registered = true;
        StoryCond.Register("patience", new StoryCond.Kind
        {
            Usage = "patience [>=|<|…] N   (його терпіння до тебе: 0…100; охоче ≥ 75)", Min = 1,
            Check = w => StoryCond.CmpCheck(w, 1),
            Test = (p, w) => NpcTalk.Him != null && p != null && StoryCond.Compare(Mathf.RoundToInt(Of(NpcTalk.Him, p)), w, 1),
        });
        StoryCond.Register("angry", new StoryCond.Kind
        {
            Usage = "angry   (злий загалом: особисте й прохання закриті для всіх)",
            Test = (p, w) => NpcTalk.Him != null && Angry(NpcTalk.Him),
        });
    }

    static bool _registered;

    static string Command(Player p, NpcActor who, string[] a, Vector3 aim)
    {
        // a[3] names the subcommand and a[4] holds the number. "irk" sends the act directly, so
        // negative amounts also get through, which Irritate would refuse.
        if (a.Length > 4 && float.TryParse(a[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
        {
            if (a[3] == "irk") { who.Act("irk " + p.GetPlayerID().ToString(CultureInfo.InvariantCulture) + " " + n.ToString("0.#", CultureInfo.InvariantCulture)); return "Сказано (у журналі — що вийшло)."; }
            if (a[3] == "spend") { Spend(who, p, n); return "Сказано."; }
        }
        if (a.Length > 3 && a[3] == "clear")
        {
            // Sends −(current + 1), which IrkAct clamps to 0. Fatigue is sent as its negation so
            // the sum becomes 0, and Spend ignores it if the fatigue is already 0.
            who.Act("irk " + p.GetPlayerID() + " " + (-Irk(who, out _) - 1).ToString("0.#", CultureInfo.InvariantCulture));
            Spend(who, p, -Spent(who, p.GetPlayerID()));
            return "Злість і витрату знято.";
        }
        // With no subcommand, Tip's tags are stripped; the log keeps the line breaks, while the
        // reply is a single line.
        string s = Tip(who, p).Replace("<b>", "").Replace("</b>", "").Replace("<i>", "").Replace("</i>", "");
        Npcs.Log("[patience] " + who.Name + "\n" + s);
        return s.Replace('\n', ' ');
    }
}
