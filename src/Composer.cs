/*
 * Builds the short lines the ravens say, using plain-text phrase files kept in one directory.
 * EnsureDefaults creates those files from shipped defaults, or appends new material to files that
 * already exist. Each Compose method follows the same path: it summarizes the diary window and
 * ranks candidate tags by a score that fades with age. It then turns the summary into a dictionary
 * of placeholder values and tries the tags in order until a Patterns composition or a usable file
 * line is found, passing the result through Again and Fill. File reads go through a cache keyed by
 * write time, and static dictionaries (LastTagged, SaidAt, Extra, the names cache) carry state
 * from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Hugin's remarks: the player's story written down when something happens. The wording lives
    /// in small files next to the mod so it can be changed without rebuilding anything.
    ///
    /// The files are grouped by tag ([killer], [death_fire] ...), so a line can be added or a
    /// phrase removed with no bookkeeping — there are no indexes to fall out of step.
    /// Placeholders: {name} {killer} {killer_gen} {killer_ins} {attacker} {attacker_ins} {boss}
    /// {top} {count} {times} {level} {biome}.
    /// </summary>
    internal static class Composer
    {
        /// <summary>
        /// Each file name is combined with the phrase directory passed to every method, and the
        /// contents are read back through Kept, so edits made to these files while the game runs
        /// are picked up.
        /// </summary>
        internal const string TitlesFile = "hugin_event_titles.txt";
        internal const string TextsFile = "hugin_event_texts.txt";
        internal const string TailsFile = "hugin_tails.txt";
        internal const string NamesFile = "creature_names.txt";
        internal const string HuginQuipsFile = "hugin_quips.txt";
        internal const string MuninQuipsFile = "munin_quips.txt";
        // Bump when the shipped quips change, so old files get the new strings appended.
        private const int QuipsRevision = 7;
        /// <summary>
        /// Measured with Vector3.Distance in world units: Sees ignores enemies and other players
        /// farther away than this.
        /// </summary>
        private const float SeeRange = 30f;
        private const float CheckSeconds = 2f;

        /// <summary>
        /// One unseeded System.Random is shared by every roll in this class, so picks differ from
        /// run to run.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Creates each phrase file if it is absent, or extends it if it exists. Only the two quip
        /// files pass QuipsRevision; the others use revision 0, so for them only AppendNewTags
        /// applies. Patterns and RavenTalk receive the same directory in the middle of the
        /// sequence.
        /// </summary>
        internal static void EnsureDefaults(string dir)
        {
            WriteIfMissing(Path.Combine(dir, TitlesFile), Lang.T("Хугін: заголовки над головою для подій. Формат: [подія] текст."), DefaultsEvents.Titles);
            WriteIfMissing(Path.Combine(dir, TextsFile), Lang.T("Хугін: що він каже про події останніх хвилин. Формат: [подія] текст. Підстановки: {name} {killer} {killer_gen} {killer_ins} {attacker} {attacker_gen} {attacker_ins} {boss} {boss_gen} {boss_ins} {top} {top_gen} {top_ins} {top_genpl} {count} {times} {level} {biome} {biome_in} {km}."), DefaultsEvents.Texts);
            WriteIfMissing(Path.Combine(dir, TailsFile), Lang.T("Хугін: короткі хвости, які інколи додаються після фрази про подію."), DefaultsEvents.Tails);
            // The header text only goes into a newly created file; for a file that already exists
            // it is ignored.
            WriteIfMissing(Path.Combine(dir, HuginQuipsFile), Lang.T("Хугін: одна фраза, яку він каже одразу, коли прилітає після події. Формат: [подія] текст. {name} — нік гравця, інші підстановки як у hugin_event_texts.txt, а також статистика персонажа: {deaths_all} {cause_times} {tombs_times} {bosses_all} {kills_all} {killer_kills} {top_kills} {streak_max} {km_all} {air_km} {sail_km} {built_all} {base_hours} {trees_all} {mines_all} {fish_all} {fish_lost} {portals_times} {sleep_all} {food_all} {berries_all} {jumps_all}."), Quips.Hugin, QuipsRevision);
            WriteIfMissing(Path.Combine(dir, MuninQuipsFile), Lang.T("Мунін: одна фраза, яку він каже одразу, коли прилітає після події. Формат: [подія] текст. {name} — нік гравця, інші підстановки як у hugin_event_texts.txt, а також статистика персонажа: {deaths_all} {cause_times} {tombs_times} {bosses_all} {kills_all} {killer_kills} {top_kills} {streak_max} {km_all} {air_km} {sail_km} {built_all} {base_hours} {trees_all} {mines_all} {fish_all} {fish_lost} {portals_times} {sleep_all} {food_all} {berries_all} {jumps_all}."), Quips.Munin, QuipsRevision);
            Patterns.EnsureFiles(dir);
            RavenTalk.Init(dir);
            // The header describes the format that ReadNames parses: a key, '=', then forms
            // separated by '|'.
            WriteIfMissing(Path.Combine(dir, NamesFile), Lang.T("Назви істот у відмінках: ключ = називний | родовий | орудний | родовий множини. Ключ — назва з гри без $."), DefaultsEvents.CreatureNames);
        }

        /// <summary>
        /// A revision of 0 turns off revision tracking, leaving only the tag-based append.
        /// </summary>
        private static void WriteIfMissing(string path, string header, string[] lines)
        {
            WriteIfMissing(path, header, lines, 0);
        }

        /// <summary>
        /// The defaults go through Lang.Lines with the file name first, the same call ReadPlain
        /// makes for its fallback. This way the comparisons and the written file use the same form
        /// of each line.
        /// </summary>
        private static void WriteIfMissing(string path, string header, string[] lines, int revision)
        {
            lines = Lang.Lines(Path.GetFileName(path), lines, false);
            // An existing file is never rewritten, only appended to, so hand edits survive every
            // start.
            if (File.Exists(path))
            {
                if (revision > 0) AppendRevision(path, lines, revision);
                AppendNewTags(path, lines);
                return;
            }
            // A new file gets two '#' header lines, an optional revision mark, and then the
            // defaults. Kept skips the '#' lines when reading.
            var all = new List<string>();
            all.Add("# " + header);
            all.Add(Lang.T("# Рядки з # на початку пропускаються. Файл можна правити під час гри."));
            if (revision > 0) all.Add(RevisionMark(revision));
            all.AddRange(lines);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllLines(path, all.ToArray(), new UTF8Encoding(false));
        }

        private static string RevisionMark(int revision)
        {
            // AppendRevision looks for the prefix "# rev N " including the trailing space. That
            // space keeps revision 7 from matching a line that begins "# rev 70 (".
            return "# rev " + revision + " (" + Lang.T("не видаляй: так мод знає, які фрази вже дописав") + ")";
        }

        // A revision may arrive with phrases already present — written by hand or by an earlier
        // revision. Those are kept as they are; only genuinely new lines are added. So a later
        // revision adds only what changed, and what someone has edited is never overwritten.
        private static void AppendRevision(string path, string[] lines, int revision)
        {
            // The raw lines are read directly, not through Kept, because Kept drops the '#' lines
            // and the revision mark is one of them.
            var existing = File.ReadAllLines(path, Encoding.UTF8);
            string mark = "# rev " + revision + " ";
            var seen = new HashSet<string>();
            foreach (var l in existing)
            {
                // If the mark for this exact revision is already present, nothing is appended.
                // Marks for earlier revisions do not stop it, so going from rev 6 to rev 7 appends
                // once and writes "# rev 7".
                if (l.StartsWith(mark)) return;
                // Existing lines are stored trimmed, so indentation in the file does not make a
                // shipped phrase look new.
                seen.Add(l.Trim());
            }
            var add = new List<string>();
            add.Add(RevisionMark(revision));
            // The mark is written even when every line already exists, so later starts return
            // early at the mark check and skip the comparison.
            foreach (var line in lines) if (!seen.Contains(line)) add.Add(line);
            // The leading "\n" makes the appended block start on a fresh line even if the file
            // does not end with a newline.
            File.AppendAllText(path, "\n" + string.Join("\n", add.ToArray()) + "\n", new UTF8Encoding(false));
        }

        // A new packaged tag — a new [event] block, a new Munin quip — appears in the installed
        // file even though that file already exists from an earlier mod version. Only absent tags
        // are appended; blocks already present, edited or not, are never overwritten.
        private static void AppendNewTags(string path, string[] lines)
        {
            // ReadPlain with no fallback returns the cached, trimmed, comment-free lines. A
            // missing file gives an empty list, so every default counts as new.
            var existing = ReadPlain(path, null);
            var have = new HashSet<string>();
            var haveKeys = new HashSet<string>();   // sh_books = ...: a reaction key owns its whole block
            foreach (var l in existing)
            {
                // A tagged line records its tag, and any line with '=' after its first character
                // records the text before '=' as a key.
                var t = TagOf(l);
                if (t != null) have.Add(t);
                int e = l.IndexOf('=');
                if (e > 0) haveKeys.Add(l.Substring(0, e).Trim());
            }
            var add = new List<string>();
            foreach (var line in lines)
            {
                var t = TagOf(line);
                // A tagged default is appended only when no line with that tag exists at all. For
                // example, a file that keeps a single [kill] line receives none of the shipped
                // [kill] lines, including ones added in a later version.
                if (t != null) { if (!have.Contains(t)) add.Add(line); continue; }
                int e = line.IndexOf('=');
                // An untagged default is appended only when it has a new key before '='. Untagged
                // defaults without '=' are never appended here.
                if (e > 0 && !haveKeys.Contains(line.Substring(0, e).Trim())) add.Add(line);
            }
            // With nothing new, the file is left untouched, so its write time and the Kept cache
            // stay valid.
            if (add.Count == 0) return;
            File.AppendAllText(path, "\n" + string.Join("\n", add.ToArray()) + "\n", new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns the text between a leading '[' and the first ']'. Both "[]" and a line with no
        /// ']' give null, because the tag must be at least one character long.
        /// </summary>
        private static string TagOf(string line)
        {
            if (!line.StartsWith("[")) return null;
            int e = line.IndexOf(']');
            return e > 1 ? line.Substring(1, e - 1) : null;
        }

        /// <summary>
        /// A multiplier by event age in seconds, applied in steps. For example, a single death 150
        /// s ago scores 88 × 0.7 = 61.6, which becomes 62 in Add.
        /// </summary>
        private static float Fresh(float age)
        {
            if (age < 60f) return 1f;
            if (age < 120f) return 0.85f;
            if (age < 240f) return 0.7f;
            if (age < 420f) return 0.5f;
            return 0.35f;
        }

        private static void Add(List<Pick> list, string tag, int score, float age)
        {
            list.Add(new Pick(tag, Mathf.RoundToInt(score * Fresh(age)), age));
        }

        /// <summary>
        /// Each condition below adds at most one pick. A score is a fixed base value faded by the
        /// event's age, and a count threshold decides whether a tag enters at all. The list is
        /// sorted at the end, so the order of the checks does not affect ranking.
        /// </summary>
        private static List<Pick> Rank(Diary.Summary s)
        {
            var picks = new List<Pick>();
            // The boss age comes from s.BossAt, while every other age comes from s.Age for its
            // event kind.
            if (!string.IsNullOrEmpty(s.Boss)) Add(picks, "boss", 100, Time.time - s.BossAt);
            // A boss is ahead of the raid.
            if (s.N(Ev.Raid) > 0) Add(picks, "raid", 86, s.Age(Ev.Raid));
            // Dying twice is not dying once: count the deaths, do not just report the last one.
            int died = s.N(Ev.Death);
            // Two or more deaths give death_many at 92, outranking a raid. A single death maps its
            // cause to a tag at 88, so when both are fresh it still outranks a raid at 86.
            if (died >= 2) Add(picks, "death_many", 92, s.Age(Ev.Death));
            else if (died == 1) Add(picks, DeathTag(s.LastDeathCause), 88, s.Age(Ev.Death));
            if (s.N(Ev.NearDeath) > 0) Add(picks, "near_death", 80, s.Age(Ev.NearDeath));
            if (s.Level > 0) Add(picks, "level", 75, s.Age(Ev.Level));
            // afk needs at least 20 ticks in the window, with at least 70% of them idle, and at
            // least 20 s since Diary.LastActive. With 30 ticks, 21 idle ticks are required.
            if (s.Ticks >= 20 && s.N(Ev.Afk) >= s.Ticks * 0.7f && Time.time - Diary.LastActive >= 20f)
                Add(picks, "afk", 70, s.Age(Ev.Afk));
            if (s.N(Ev.Friendly) > 0) Add(picks, "friendly", 68, s.Age(Ev.Friendly));
            int kills = s.N(Ev.Kill);
            // kill_many (eight or more) and kill (one to seven) cannot both be added.
            if (kills >= 8) Add(picks, "kill_many", 65, s.Age(Ev.Kill));
            if (s.N(Ev.Escaped) > 0) Add(picks, "escaped", 62, s.Age(Ev.Escaped));
            if (s.N(Ev.Flee) > 0) Add(picks, "flee", 60, s.Age(Ev.Flee));
            if (!string.IsNullOrEmpty(s.NewBiome)) Add(picks, "biome", 60, s.Age(Ev.Biome));
            if (s.N(Ev.Dungeon) > 0) Add(picks, "dungeon", 58, s.Age(Ev.Dungeon));
            if (s.N(Ev.Fall) > 0) Add(picks, "fall", 55, s.Age(Ev.Fall));
            // Building scores 57 when there were no kills and 52 otherwise, matching Values, which
            // uses the build count as {count} only when kills are zero.
            if (s.N(Ev.Build) >= 15) Add(picks, "build", kills == 0 ? 57 : 52, s.Age(Ev.Build));
            if (s.N(Ev.Fish) > 0) Add(picks, "fish", 52, s.Age(Ev.Fish));
            // hungry reads Player.m_localPlayer directly and is added only when that player has no
            // active foods, so a full player never gets the tag however many hunger ticks are
            // recorded.
            if (s.N(Ev.Hungry) >= 48 && Player.m_localPlayer != null
                && Player.m_localPlayer.GetFoods().Count == 0)
                Add(picks, "hungry", 22, s.Age(Ev.Hungry));
            if (s.N(Ev.Encumbered) >= 12) Add(picks, "encumbered", 50, s.Age(Ev.Encumbered));
            // swim and sail are dropped entirely, not merely faded, once their last event is 60 s
            // old or more.
            if (s.N(Ev.Swim) >= 8 && s.Age(Ev.Swim) < 60f) Add(picks, "swim", 48, s.Age(Ev.Swim));
            if (kills >= 1 && kills < 8) Add(picks, "kill", 47, s.Age(Ev.Kill));
            if (s.N(Ev.Sail) >= 12 && s.Age(Ev.Sail) < 60f) Add(picks, "sail", 45, s.Age(Ev.Sail));
            if (s.N(Ev.Chop) >= 25) Add(picks, "chop", 42, s.Age(Ev.Chop));
            if (s.N(Ev.Mine) >= 25) Add(picks, "mine", 42, s.Age(Ev.Mine));
            if (s.N(Ev.Portal) > 0) Add(picks, "portal", 40, s.Age(Ev.Portal));
            if (s.N(Ev.Cook) >= 3) Add(picks, "cook", 40, s.Age(Ev.Cook));
            if (s.N(Ev.Craft) >= 3) Add(picks, "craft", 38, s.Age(Ev.Craft));
            if (s.N(Ev.Sleep) > 0) Add(picks, "sleep", 36, s.Age(Ev.Sleep));
            if (s.N(Ev.Pick) >= 15) Add(picks, "pick", 35, s.Age(Ev.Pick));
            if (s.Meters >= 2000) Add(picks, "travel", 35, s.Age(Ev.Travel));
            if (s.N(Ev.Loot) >= 3) Add(picks, "loot", 33, s.Age(Ev.Loot));
            if (s.N(Ev.Pet) > 0) Add(picks, "pet", 30, s.Age(Ev.Pet));
            if (s.N(Ev.Parry) > 0) Add(picks, "parry", 50, s.Age(Ev.Parry));
            if (s.N(Ev.Bow) >= 4) Add(picks, "bow", 46, s.Age(Ev.Bow));
            if (s.N(Ev.Magic) >= 4) Add(picks, "magic", 46, s.Age(Ev.Magic));
            if (s.N(Ev.Ride) >= 6 && !string.IsNullOrEmpty(s.Mount)) Add(picks, "ride", 46, s.Age(Ev.Ride));
            if (s.N(Ev.Dodge) > 0) Add(picks, "dodge", 45, s.Age(Ev.Dodge));
            if (s.N(Ev.Trade) > 0) Add(picks, "trade", 44, s.Age(Ev.Trade));
            if (s.N(Ev.TrophyHang) > 0) Add(picks, "trophy_hang", 44, s.Age(Ev.TrophyHang));
            if (s.N(Ev.Trophy) > 0) Add(picks, "trophy", 43, s.Age(Ev.Trophy));
            if (s.N(Ev.Potion) > 0) Add(picks, "potion", 42, s.Age(Ev.Potion));
            if (s.N(Ev.Cart) >= 6) Add(picks, "cart", 40, s.Age(Ev.Cart));
            if (s.N(Ev.Plant) >= 5) Add(picks, "plant", 40, s.Age(Ev.Plant));
            if (s.N(Ev.Smelt) >= 3) Add(picks, "smelt", 38, s.Age(Ev.Smelt));
            if (s.N(Ev.Repair) > 0) Add(picks, "repair", 37, s.Age(Ev.Repair));
            if (s.N(Ev.Ferment) > 0) Add(picks, "ferment", 36, s.Age(Ev.Ferment));
            if (s.N(Ev.Sit) > 0) Add(picks, "sit", 28, s.Age(Ev.Sit));
            if (s.N(Ev.Cozy) >= 24 && s.Age(Ev.Cozy) < 60f) Add(picks, "cozy", 16, s.Age(Ev.Cozy));
            // night is added only when it is night right now according to EnvMan, regardless of
            // how many night ticks the window holds.
            if (s.N(Ev.Night) >= 24 && EnvMan.IsNight()) Add(picks, "night", 30, s.Age(Ev.Night));
            // The weather outranks the place.
            string weather = WeatherTag();
            // Weather and place picks are added without fading and with age 0: 24 for weather, or
            // 10 for clear weather.
            if (weather != null) picks.Add(new Pick(weather, weather == "weather_clear" ? 10 : 24, 0f));
            Player me = Player.m_localPlayer;
            // The biome enum name is lowercased, so the tag becomes, for example,
            // "here_blackforest".
            if (me != null) picks.Add(new Pick("here_" + me.GetCurrentBiome().ToString().ToLowerInvariant(), 14, 0f));
            picks.Add(new Pick("here", 12, 0f));
            // idle, with score 0 and age 9999, keeps the list from ever being empty and sorts
            // last, so it is the final fallback for every caller.
            picks.Add(new Pick("idle", 0, 9999f));
            // Scores are sorted in descending order. List.Sort is not stable, so equal scores,
            // such as flee and biome at 60 with the same age, may come out in either order.
            picks.Sort((a, b) => b.Score.CompareTo(a.Score));
            return picks;
        }

        // The weather, read from the live environment — what the sky is doing now, not what the
        // day recorded.
        private static string WeatherTag()
        {
            // With no environment manager there is no weather tag.
            if (EnvMan.instance == null) return null;
            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            // A missing environment or name gives "", which matches no test, so the method returns
            // null.
            string name = env != null && env.m_name != null ? env.m_name.ToLowerInvariant() : "";
            // The tests run in this order: storm, snow, rain, fog. A name containing both "snow"
            // and "storm" therefore counts as a storm.
            if (name.Contains("thunder") || name.Contains("storm")) return "weather_storm";
            if (name.Contains("snow")) return "weather_snow";
            if (name.Contains("rain")) return "weather_rain";
            if (name.Contains("mist") || name.Contains("fog")) return "weather_fog";
            Player me = Player.m_localPlayer;
            // Clear weather counts only by day, with a local player who is outdoors.
            if (name.Contains("clear") && !name.Contains("mistlands") && EnvMan.IsDay()
                && me != null && !me.InInterior()) return "weather_clear";
            return null;
        }

        private static string DeathTag(string cause)
        {
            // Causes are compared exactly and case-sensitively. An unknown cause or a null cause
            // falls through to plain "death".
            switch (cause)
            {
                case "creature": return "death_creature";
                case "Fall": return "death_fall";
                case "Drowning":
                case "Water": return "death_drown";
                case "Burning":
                case "CinderFire":
                case "AshlandsLava":
                case "AshlandsOcean": return "death_fire";
                case "Poisoned": return "death_poison";
                case "Freezing": return "death_cold";
                case "Tree": return "death_tree";
                default: return "death";
            }
        }

        // Words of lines that only make sense while the raven sits on the player's shoulder.
        private static string[] ShoulderWords { get { return Lang.ArrP(ShoulderWordsSrc); } }
        /// <summary>
        /// The property calls Lang.ArrP on this array every time it is read, without caching the
        /// result.
        /// </summary>
        private static readonly string[] ShoulderWordsSrc = Lang.Keys(new string[]
            { "плеч", "сиджу на тобі", "на тобі сиджу", "сидимо", "на тобі як на троні", "я на тобі" });

        /// <summary>
        /// The line is lowercased before matching but the words are not, so a word containing
        /// uppercase letters would never match.
        /// </summary>
        private static bool ShoulderOnly(string text)
        {
            string t = text.ToLowerInvariant();
            foreach (string w in ShoulderWords) if (t.Contains(w)) return true;
            return false;
        }

        /// <summary>A quip for a flight in: the top story of the window, without shoulder-only lines.</summary>
        internal static Remark ComposeQuip(string dir, Player p, bool munin, string preferTag, string lastTag, float windowSeconds)
        {
            // The phrase scope from Lang.Phrase() stays open while the whole quip is composed, and
            // is disposed on return even if composing throws.
            using (Lang.Phrase()) return ComposeQuipIn(dir, p, munin, preferTag, lastTag, windowSeconds);
        }
        /// <summary>
        /// Tone.Use runs before anything reads lines, because Usable calls Tone.Take on every
        /// candidate line.
        /// </summary>
        private static Remark ComposeQuipIn(string dir, Player p, bool munin, string preferTag, string lastTag, float windowSeconds)
        {
            Tone.Use(munin);
            Diary.Summary summary = Diary.Summarize(windowSeconds);
            var values = Values(dir, p, summary);
            var quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            var order = new List<string>();
            // preferTag goes first even if Rank did not produce it at all.
            if (!string.IsNullOrEmpty(preferTag)) order.Add(preferTag);
            foreach (Pick pick in Rank(summary))
            {
                // The tag said last time is skipped unless it now scores 80 or more, so a fresh
                // death or raid may repeat. idle is always kept as the last resort.
                if (pick.Tag == lastTag && pick.Score < 80 && pick.Tag != "idle") continue;
                if (!order.Contains(pick.Tag)) order.Add(pick.Tag);
            }
            foreach (var tag in order)
            {
                List<string> fromFile = null;   // filled only when a pattern does not take the turn
                string fromPattern = null;
                // A pattern that cannot be filled falls back to the plain lines, as does a turn
                // the pattern did not win: patterns enrich the mod, they never empty it.
                bool pattern = Patterns.Has(dir, munin, tag);
                // File lines are read only when the tag has no pattern, or when Patterns.Share is
                // below 1. With Share at 1 and a pattern present, the file is consulted only if
                // the pattern fails.
                if (!pattern || Patterns.Share < 1f)
                {
                    fromFile = Usable(quips, tag, values);
                    fromFile.RemoveAll(ShoulderOnly);
                }
                // The pattern is tried when there are no usable file lines, or when the roll falls
                // below Patterns.Share.
                if (pattern) if (fromFile == null || fromFile.Count == 0 || Rng.NextDouble() < Patterns.Share)
                    fromPattern = Patterns.Compose(dir, munin, tag, values, t => AllKnown(t, values) && !ShoulderOnly(t));
                // This second read covers a pattern that failed when the file lines had been
                // skipped.
                if (fromPattern == null && fromFile == null)
                {
                    fromFile = Usable(quips, tag, values);
                    fromFile.RemoveAll(ShoulderOnly);
                }
                // Otherwise a random file line is used. If that list is empty too, the loop moves
                // on to the next tag.
                if (fromPattern == null && fromFile.Count > 0) fromPattern = fromFile[Rng.Next(fromFile.Count)];
                if (fromPattern != null)
                    return new Remark { Tag = tag, Title = Fill(Again(dir, munin, tag, fromPattern, values, t => AllKnown(t, values) && !ShoulderOnly(t)), values) };
            }
            // Returns null only when no tag in the order yields anything, including idle.
            return null;
        }

        // Words of a raven arriving from elsewhere.
        private static readonly string[] VisitWordsSrc = Lang.Keys(new string[]
            { "прилет", "пролітав", "залет", "привітат", "навідат", "перевіряю, чи ти живий" });
        private static string[] VisitWords { get { return Lang.ArrP(VisitWordsSrc); } }

        /// <summary>How often a shoulder reaction pattern is tried first.</summary>
        private const double ShoulderShare = 0.35;

        /// <summary>What the raven says sitting on the player's shoulder: the same story, spoken from there.</summary>
        internal static Remark ComposeShoulderQuip(string dir, Player p, bool munin, string preferTag, float windowSeconds)
        {
            using (Lang.Phrase()) return ComposeShoulderQuipIn(dir, p, munin, preferTag, windowSeconds);
        }
        /// <summary>
        /// Like ComposeQuipIn, but a hostile raven is routed to Hostile, and an unprompted call may
        /// recall a memory first. lastTag is not taken here, so the previous tag is not skipped.
        /// </summary>
        private static Remark ComposeShoulderQuipIn(string dir, Player p, bool munin, string preferTag, float windowSeconds)
        {
            Tone.Use(munin);
            Diary.Summary summary = Diary.Summarize(windowSeconds);
            var values = Values(dir, p, summary);
            // A hostile raven talking about how YOU feel would be laughing AT you.
            if (Trust.Hostile(Trust.Worn(munin))) return Hostile(dir, p, munin, values, Rank(summary));

            // Unprompted, the raven may recall something first.
            Remark remembered;
            // Memory is attempted only when no tag is preferred; the assignment inside the
            // condition keeps the result.
            if (string.IsNullOrEmpty(preferTag)
                && (remembered = Remember(dir, p, munin, Rank(summary), values)) != null) return remembered;

            var quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            var order = new List<string>();
            if (!string.IsNullOrEmpty(preferTag)) order.Add(preferTag);
            foreach (Pick pick in Rank(summary)) if (!order.Contains(pick.Tag)) order.Add(pick.Tag);
            // Accepts a line only when every placeholder is known and it uses none of the visiting
            // words.
            Func<string, bool> fits = t => AllKnown(t, values) && !Visiting(t);
            foreach (var tag in order)
            {
                List<string> shoulder = null;
                string composed = null;
                // A shoulder-specific sh_<tag> pattern, when one exists, is tried first on a
                // ShoulderShare (35%) roll.
                if (Patterns.Has(dir, munin, "sh_" + tag) && Rng.NextDouble() < ShoulderShare)
                    composed = Patterns.Compose(dir, munin, "sh_" + tag, values, fits);
                bool pattern = Patterns.Has(dir, munin, tag);
                // ForShoulder also appends any [sh_<tag>] file lines to the plain lines.
                if (composed == null) if (!pattern || Patterns.Share < 1f) shoulder = ForShoulder(quips, tag, values);
                if (composed == null) if (pattern) if (shoulder == null || shoulder.Count == 0 || Rng.NextDouble() < Patterns.Share)
                    composed = Patterns.Compose(dir, munin, tag, values, fits);
                if (composed == null && shoulder == null) shoulder = ForShoulder(quips, tag, values);
                if (composed == null && shoulder.Count > 0) composed = shoulder[Rng.Next(shoulder.Count)];
                if (composed != null)
                    return new Remark { Tag = tag, Title = Fill(Again(dir, munin, tag, composed, values, fits), values) };
            }
            return null;
        }

        /// <summary>Memory before the story: a raven that still knows things hardly needs to be told.
        /// A loud moment bypasses it — remembering is for the quiet stretches, not for the kill.</summary>
        internal static double MemoryShare = 0.35;
        /// <summary>
        /// Any pick in this list, or any tag starting with "death", stops a memory from being told.
        /// </summary>
        private static readonly string[] Loud = { "raid", "boss", "near_death", "kill", "kill_many",
            "level", "friendly", "escaped", "flee", "biome", "dungeon", "fall", "see_enemy",
            "see_hurt", "encumbered", "hungry" };

        /// <summary>
        /// Returns null unless the worn item remembers this player and the MemoryShare roll passes.
        /// All picks are scanned, so even a low-ranked loud tag blocks the memory.
        /// </summary>
        private static Remark Remember(string dir, Player p, bool munin, List<Pick> picks, Dictionary<string, string> values)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (!Memory.Remembers(item, p) || Rng.NextDouble() >= MemoryShare) return null;
            // The first quiet story is the context.
            string ctx = "idle";
            foreach (Pick pick in picks)
            {
                if (pick.Tag.StartsWith("death") || Array.IndexOf(Loud, pick.Tag) >= 0) return null;
                // The context is the first tag that is not idle, see_ or weather. For example,
                // picks [weather_storm, here_meadows, here, idle] give "here_meadows".
                if (ctx == "idle" && pick.Tag != "idle" && !pick.Tag.StartsWith("see_") && !pick.Tag.StartsWith("weather")) ctx = pick.Tag;
            }
            // The numbers flag comes from a ShoulderShare roll, so options without a memory behind
            // them are allowed only about 35% of the time.
            return Recollect(dir, p, munin, item, ctx, values, Rng.NextDouble() < ShoulderShare);
        }

        /// <summary>What the worn raven remembers, told in a resting context.</summary>
        internal static string ComposeMemory(string dir, Player p, bool munin)
        {
            using (Lang.Phrase()) return ComposeMemoryIn(dir, p, munin);
        }
        /// <summary>
        /// Unlike Remember, this always uses the "rest" context with numbers on, and it does not
        /// roll MemoryShare.
        /// </summary>
        private static string ComposeMemoryIn(string dir, Player p, bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (!Memory.Remembers(item, p)) return null;
            Tone.Use(munin);
            // Values are built over the full Diary.WindowSeconds window.
            var values = Values(dir, p, Diary.Summarize(Diary.WindowSeconds));
            Remark r = Recollect(dir, p, munin, item, "rest", values, true);
            return r == null ? null : r.Title;
        }

        /// <summary>
        /// Finds a nearby player name, asks Memory for options, and tries the first four in order.
        /// The first option that yields text is marked as told and returned.
        /// </summary>
        private static Remark Recollect(string dir, Player p, bool munin, ItemDrop.ItemData item, string ctx, Dictionary<string, string> values, bool numbers)
        {
            string near;
            values.TryGetValue("friend", out near);
            // The friend value set by Sees takes priority; otherwise the first other player found
            // within 15 units is used.
            if (string.IsNullOrEmpty(near) && p != null)
                foreach (Player q in Player.GetAllPlayers())
                    if (q != null && q != p && Vector3.Distance(q.transform.position, p.transform.position) < 15f) { near = q.GetPlayerName(); break; }
            List<Memory.Mem> olds;
            List<Memory.Option> opts = Memory.Options(item, p, ctx, near, out olds);
            var quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            var names = ReadNames(Path.Combine(dir, NamesFile));
            // Up to four options, in the order they are offered.
            for (int k = 0; k < opts.Count && k < 4; k++)
            {
                Memory.Option o = opts[k];
                // An option with no memory behind it is tried only when numbers is true.
                if (o.M == null && !numbers) continue;
                // Memory placeholders go into a copy, so they never leak into the caller's values
                // dictionary.
                var v = new Dictionary<string, string>(values);
                if (o.M != null) Recall(v, names, o.M);
                Func<string, bool> known = t => AllKnown(t, v);
                // A memory that was told before switches to its <tag>_again pattern on a 60% roll,
                // when that pattern exists.
                string tag = o.M != null && o.M.Told > 0 && Patterns.Has(dir, munin, o.Tag + "_again")
                    && Rng.NextDouble() < 0.6 ? o.Tag + "_again" : o.Tag;
                string text = Patterns.Has(dir, munin, tag) ? Patterns.Compose(dir, munin, tag, v, known) : null;
                if (text == null)
                {
                    // The file fallback always reads the plain option tag, even when an _again
                    // pattern was chosen and failed.
                    var lines = Usable(quips, o.Tag, v);
                    if (lines.Count > 0) text = lines[Rng.Next(lines.Count)];
                }
                if (text == null) continue;
                // The memory is marked as told only after some text has been found for it.
                Memory.MarkTold(item, olds, o.M);
                // The tag is always "memory", whatever option produced the line.
                return new Remark { Tag = "memory", Title = Fill(text, v) };
            }
            return null;
        }

        /// <summary>The remembered event, turned into placeholders for the memory lines.</summary>
        private static void Recall(Dictionary<string, string> v, Dictionary<string, string[]> names, Memory.Mem m)
        {
            // Sets only the m_ keys the remembered event supports, so AllKnown rejects lines that
            // need any other key.
            v["m_when"] = Memory.When(m.Day);
            string[] biome;
            // m_where comes from the memory's biome; for biome and dungeon memories it is then
            // replaced by the one named in m.Who.
            if (Biomes.TryGetValue(m.Biome, out biome)) { v["m_where"] = biome[0]; v["m_where_in"] = biome[1]; }
            if (m.Kind == "biome" || m.Kind == "dungeon") { if (Biomes.TryGetValue(m.Who, out biome)) { v["m_where"] = biome[0]; v["m_where_in"] = biome[1]; } }
            else if (m.Kind == "boss")
            {
                // Strike.Bosses, Strike.BossNames and the four Memory.Boss arrays are read at the
                // same index, so they must keep the same order and length.
                int bi = Array.IndexOf(Strike.Bosses, m.Who);
                if (bi >= 0) { v["m_who"] = Strike.BossNames[bi]; v["m_who_acc"] = Memory.BossAcc[bi]; v["m_who_ins"] = Memory.BossIns[bi]; v["m_who_gen"] = Memory.BossGen[bi]; }
                if (m.Extra.Length > 0) v["m_friend"] = m.Extra;
                // m_times is set only for two or more fights, so lines using it never appear for a
                // single one.
                if (m.N >= 2) v["m_times"] = Times(m.N);
            }
            else if (m.Kind == "friend") v["m_friend"] = m.Who;
            else if (m.Kind == "metal") v["m_item"] = Lang.T(m.Who);
            else
            {
                // For death memories, Extra "x" means m.Who holds a cause rather than a creature,
                // and the cause fills m_cause.
                if ((m.Kind == "death" || m.Kind == "fdeath") && m.Extra == "x") { v["m_cause"] = Memory.Cause(m.Who); }
                else if (!string.IsNullOrEmpty(m.Who)) AddCreature(v, names, "m_who", m.Who);
            }
            if (m.Kind == "death" || m.Kind == "fdeath") { if (m.Extra != "x") AddCreature(v, names, "m_who", m.Who); }
            switch (m.Kind)
            {
                case "near": v["m_hp"] = m.N.ToString(); break;
                case "recent":
                    if (m.Extra == "near") v["m_hp"] = m.N.ToString();
                    if (m.Extra == "hard") v["m_lost"] = m.N.ToString();
                    if (m.Extra == "star") v["m_stars"] = Lang.N(m.N, "зірка|зірки|зірок");
                    break;
                case "slaughter": v["m_count"] = Lang.N(m.N, "ворога|ворогів|ворогів"); break;
                // m.N is in metres: for example, 12345 becomes 12.345 and is passed to Lang.Num
                // with the format "0.0".
                case "voyage": v["m_km"] = Lang.F("{0} км", Lang.Num(m.N / 1000f, "0.0")); break;
                case "fall": v["m_m"] = Lang.F("{0} м", m.N); break;
                case "tomb": v["m_min"] = Lang.N(m.N, "хвилину|хвилини|хвилин"); break;
                case "grudge": case "badday": case "death": v["m_times"] = Times(m.N); break;
            }
        }

        /// <summary>
        /// A raven worn by someone other than its owner only complains, about what just happened
        /// or about the stranger wearing it.
        /// </summary>
        private static Remark Hostile(string dir, Player p, bool munin, Dictionary<string, string> values, List<Pick> picks)
        {
            // The tier is set to 1 here and not restored by this method.
            Tone.Tier = 1;
            string owner = Trust.OwnerName(Trust.Worn(munin));
            if (!string.IsNullOrEmpty(owner)) values["owner"] = owner;

            // The first matching pick in score order decides the tag, so a death ranked above a
            // kill gives stranger_death.
            string first = "stranger_talk";
            foreach (Pick q in picks)
            {
                if (q.Tag.StartsWith("death")) { first = "stranger_death"; break; }
                if (q.Tag == "near_death" || q.Tag == "see_hurt") { first = "stranger_near_death"; break; }
                if (q.Tag == "kill" || q.Tag == "kill_many" || q.Tag == "boss") { first = "stranger_kill"; break; }
            }
            Func<string, bool> ok = t => AllKnown(t, values);
            var universal = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            // When first is already stranger_talk, that tag is simply tried twice before
            // stranger_peck.
            foreach (var tag in new[] { first, "stranger_talk", "stranger_peck" })
            {
                string text = Patterns.Has(dir, munin, tag) ? Patterns.Compose(dir, munin, tag, values, ok) : null;
                if (text == null) { var l = Usable(universal, tag, values); if (l.Count > 0) text = l[Rng.Next(l.Count)]; }
                if (text != null) return new Remark { Tag = tag, Title = Fill(text, values) };
            }
            return null;
        }

        /// <summary>Whether a line speaks of arriving from elsewhere.</summary>
        private static bool Visiting(string text)
        {
            string t = text.ToLowerInvariant();
            foreach (var w in VisitWords) if (t.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Plain lines lose any that use a visiting word, while sh_&lt;tag&gt; lines are appended
        /// without that filter.
        /// </summary>
        private static List<string> ForShoulder(List<string> lines, string tag, Dictionary<string, string> values)
        {
            var keep = new List<string>();
            foreach (var line in Usable(lines, tag, values))
            {
                string t = line.ToLowerInvariant();
                bool away = false;
                foreach (var w in VisitWords) if (t.Contains(w)) { away = true; break; }
                if (!away) keep.Add(line);
            }
            // Lines written for a shoulder are said right away, without the visiting that
            // wording presupposes.
            keep.AddRange(Usable(lines, "sh_" + tag, values));
            return keep;
        }

        /// <summary>Hugin remarks on whatever happened during the given window of the run.</summary>
        internal static Remark ComposeThought(string dir, Player p, bool munin, List<string> recent, float windowSeconds)
        {
            using (Lang.Phrase()) return ComposeThoughtIn(dir, p, munin, recent, windowSeconds);
        }
        /// <summary>
        /// Sees adds the see_ picks before the sort, so being badly hurt (95) or seeing an enemy
        /// (90) can outrank most diary stories.
        /// </summary>
        private static Remark ComposeThoughtIn(string dir, Player p, bool munin, List<string> recent, float windowSeconds)
        {
            Tone.Use(munin);
            Diary.Summary summary = Diary.Summarize(windowSeconds);
            var values = Values(dir, p, summary);
            var picks = Rank(summary);
            Sees(dir, p, picks, values);
            picks.Sort((a, b) => b.Score.CompareTo(a.Score));
            if (Trust.Hostile(Trust.Worn(munin))) return Hostile(dir, p, munin, values, picks);
            Remark remembered = Remember(dir, p, munin, picks, values);
            if (remembered != null) return remembered;

            var quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            Func<string, bool> known = t => AllKnown(t, values) && !Visiting(t);
            var offer = new List<string>();
            var offerLines = new List<List<string>>();
            foreach (var pick in picks)
            {
                // Tags in recent are skipped unless they score 85 or more.
                if (recent != null && recent.Contains(pick.Tag) && pick.Score < 85) continue;
                if (offer.Contains(pick.Tag)) continue;
                var fromFile = ForShoulder(quips, pick.Tag, values);
                // A tag is offered if it has file lines or a pattern; at most three tags are
                // offered.
                if (fromFile.Count == 0 && !Patterns.Has(dir, munin, pick.Tag)) continue;
                offer.Add(pick.Tag);
                offerLines.Add(fromFile);
                if (offer.Count >= 3) break;
            }
            while (offer.Count > 0)
            {
                int r = Rng.Next(100);
                // With three offers, a roll below 60 takes the first, 60 to 84 takes the second,
                // and 85 to 99 takes the third. With two offers, any roll of 60 or more takes the
                // second. For example, a roll of 90 with two offers gives index 1.
                int pickIndex = r < 60 || offer.Count == 1 ? 0 : (r < 85 || offer.Count == 2 ? 1 : 2);
                string t = null;
                // The pattern is forced when the offer has no file lines; otherwise it needs a
                // Patterns.Share roll.
                bool pattern = Patterns.Has(dir, munin, offer[pickIndex])
                    && (offerLines[pickIndex].Count == 0 || Rng.NextDouble() < Patterns.Share);
                if (pattern) t = Patterns.Compose(dir, munin, offer[pickIndex], values, known);
                if (t == null && offerLines[pickIndex].Count > 0)
                    t = offerLines[pickIndex][Rng.Next(offerLines[pickIndex].Count)];
                // A failed offer is removed and the choice is rolled again, so the loop ends after
                // at most three failures.
                if (t == null) { offer.RemoveAt(pickIndex); offerLines.RemoveAt(pickIndex); continue; }
                t = Again(dir, munin, offer[pickIndex], t, values, known);
                return new Remark { Tag = offer[pickIndex], Title = Fill(t, values) };
            }
            return null;
        }

        /// <summary>
        /// What Hugin can see from where it sits: the player's wounds, the nearest enemy and how
        /// many there are, the nearest other player, the night, the place.
        /// </summary>
        private static void Sees(string dir, Player p, List<Pick> picks, Dictionary<string, string> values)
        {
            // Without a player, nothing is added and the ranking stays as Rank left it.
            if (p == null) return;
            // Below 35% health, see_hurt at 95 outranks everything except a fresh boss at 100.
            if (p.GetHealthPercentage() < 0.35f) picks.Add(new Pick("see_hurt", 95, 0f));

            Character nearest = null;
            float nearestDist = float.MaxValue;
            int around = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Only living, untamed non-players that BaseAI counts as enemies of p are
                // considered; each one within SeeRange adds to the count.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                float d = Vector3.Distance(p.transform.position, c.transform.position);
                if (d > SeeRange) continue;
                around++;
                if (d < nearestDist) { nearestDist = d; nearest = c; }
            }
            if (nearest != null)
            {
                // The leading '$' is stripped so the key matches the creature_names.txt keys.
                string key = (nearest.m_name ?? "").TrimStart('$');
                var names = Composer.ReadNames(Path.Combine(dir, NamesFile));
                Composer.AddCreature(values, names, "seen", key);
                // When the names file and the game lookup set nothing, the game's localized name
                // is used, or the raw m_name if there is no localization.
                if (!values.ContainsKey("seen")) values["seen"] = Localization.instance != null ? Lang.Game(nearest.m_name) : nearest.m_name;
                values["seen_enemy"] = values["seen"];
                values["seen_count"] = around.ToString();
                picks.Add(new Pick("see_enemy", 90, 0f));
            }

            Player other = null;
            float otherDist = float.MaxValue;
            foreach (Player q in Player.GetAllPlayers())
            {
                if (q == null || q == p || q.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, q.transform.position);
                // Ties keep the first player found, because an equal distance is skipped.
                if (d > SeeRange || d >= otherDist) continue;
                otherDist = d; other = q;
            }
            if (other != null)
            {
                // Recollect later reads this value as the nearby friend.
                values["friend"] = other.GetPlayerName();
                picks.Add(new Pick("see_friend", 40, 0f));
            }
            if (EnvMan.instance != null && EnvMan.IsNight()) picks.Add(new Pick("see_night", 32, 0f));
            // see_place is added only when Values resolved the current biome's forms.
            if (values.ContainsKey("biome_here_in")) picks.Add(new Pick("see_place", 20, 0f));
        }

        /// <summary>
        /// How eventful the window was: a score summed from its loud events.
        /// </summary>
        internal static int Intensity(float windowSeconds)
        {
            // Adds up the loud events, with deaths capped at 3 and near-deaths at 2. For example,
            // a boss, two deaths and a raid give 2 + 2 + 2 = 6.
            Diary.Summary s = Diary.Summarize(windowSeconds);
            int n = 0;
            if (!string.IsNullOrEmpty(s.Boss)) n += 2;
            n += Mathf.Min(s.N(Ev.Death), 3);
            n += Mathf.Min(s.N(Ev.NearDeath), 2);
            if (s.Level > 0) n++;
            if (s.N(Ev.Friendly) > 0) n++;
            if (s.N(Ev.Kill) >= 8) n++;
            if (s.N(Ev.Escaped) > 0) n++;
            if (s.N(Ev.Flee) > 0) n++;
            if (!string.IsNullOrEmpty(s.NewBiome)) n++;
            if (s.N(Ev.Dungeon) > 0) n++;
            if (s.N(Ev.Raid) > 0) n += 2;
            return n;
        }

        /// <summary>A line for a given tag; a raven worn by a stranger only grumbles about the gift instead.</summary>
        internal static string ComposeTag(string dir, Player p, bool munin, string tag)
        {
            using (Lang.Phrase()) return ComposeTagIn(dir, p, munin, tag);
        }
        /// <summary>
        /// Builds values, merges Extra, and may turn the tag into stranger_gift for a hostile
        /// raven. It then prefers a pattern, or picks a file line other than the one said last
        /// under this tag.
        /// </summary>
        private static string ComposeTagIn(string dir, Player p, bool munin, string tag)
        {
            Diary.Summary summary = Diary.Summarize(Diary.WindowSeconds);
            var values = Values(dir, p, summary);
            // Extra entries overwrite computed values that have the same key.
            foreach (var kv in Extra) values[kv.Key] = kv.Value;
            var quips = ReadTagged(Path.Combine(dir, munin ? MuninQuipsFile : HuginQuipsFile), munin ? Quips.Munin : Quips.Hugin);
            Tone.Use(munin);
            // stranger_peck and asleep_talk keep their own tag even when the raven is hostile.
            if (tag != "stranger_peck" && tag != "asleep_talk" && Trust.Hostile(Trust.Worn(munin)))
            {
                string owner = Trust.OwnerName(Trust.Worn(munin));
                if (!string.IsNullOrEmpty(owner)) values["owner"] = owner;
                foreach (RavenAbility ability in RavenAbilities.All)
                {
                    // The first ability whose Id equals the tag, or whose Id plus "_" starts it,
                    // supplies {gift}.
                    if (tag == ability.Id || tag.StartsWith(ability.Id + "_")) { values["gift"] = ability.Plain; break; }
                }
                tag = "stranger_gift";
            }
            Func<string, bool> known = t => AllKnown(t, values);
            var lines = Usable(quips, tag, values);
            if (Patterns.Has(dir, munin, tag) && (lines.Count == 0 || Rng.NextDouble() < Patterns.Share))
            {
                string composed = Patterns.Compose(dir, munin, tag, values, known);
                if (composed != null) return Fill(Again(dir, munin, tag, composed, values, known), values);
            }
            string last;
            // The previous line is removed only when another one is left to choose from; a single
            // line may repeat.
            if (lines.Count > 1 && LastTagged.TryGetValue(tag, out last)) lines.Remove(last);
            if (lines.Count == 0) return null;
            string line = lines[Rng.Next(lines.Count)];
            // Only file lines are recorded here; a composed pattern does not update LastTagged.
            LastTagged[tag] = line;
            // Gutter.Dirty is applied only to Munin's file lines, not to composed patterns.
            return Fill(Again(dir, munin, tag, munin ? Gutter.Dirty(line, Tone.Tier, Beast.On() && Tone.Own) : line, values, known), values);
        }

        /// <summary>
        /// Age is in seconds since the event; the fixed picks use 0, and idle uses 9999.
        /// </summary>
        private struct Pick
        {
            public string Tag;
            public int Score;
            public float Age;
            public Pick(string t, int s, float a) { Tag = t; Score = s; Age = a; }
        }

        /// <summary>
        /// The quip methods set only Title, while Compose sets Text and possibly Title.
        /// </summary>
        internal sealed class Remark
        {
            public string Tag;
            public string Title;
            public string Text;
        }

        // Extra placeholders merged into every tagged line.
        internal static readonly System.Collections.Generic.Dictionary<string, string> Extra = new System.Collections.Generic.Dictionary<string, string>();

        // A creature named in its cases as extra placeholders: key, key_gen, key_ins, key_genpl.
        internal static void ExtraCreature(string key, string token)
        {
            // Without a plugin instance the names dictionary is empty, so AddCreature falls back
            // to the game's localization.
            string dir = Plugin.Instance != null ? Plugin.Instance.PhraseDir : null;
            AddCreature(Extra, dir != null ? ReadNames(Path.Combine(dir, NamesFile)) : new Dictionary<string, string[]>(), key, token);
        }

        // A way in kilometres, as the lines say it.
        internal static string Distance(float meters) { return Lang.F("{0} км", Lang.Num(meters / 1000f, "0.0")); }
        // The line last said under each tag, so the same one is not picked twice in a row.
        private static readonly System.Collections.Generic.Dictionary<string, string> LastTagged = new System.Collections.Generic.Dictionary<string, string>();
        // A thought said again within AgainMinutes may be retold by its _again pattern, and on
        // busier repeats may be led in by an "again_lead" phrase.
        internal static float AgainMinutes = 15f;
        /// <summary>
        /// The chance that a repeated thought is replaced by its key_again pattern.
        /// </summary>
        internal static double AgainChance = 0.6;
        /// <summary>
        /// The chance, from the third telling on, that an again_lead phrase is put in front.
        /// </summary>
        internal static double AgainLeadChance = 0.3;
        /// <summary>
        /// Time.time stamps for each AgainKey; old stamps are removed each time SaidLately runs for
        /// that key.
        /// </summary>
        private static readonly Dictionary<string, List<float>> SaidAt = new Dictionary<string, List<float>>();
        /// <summary>
        /// Only these keys may get an again_lead phrase; every death tag reaches here as "death".
        /// </summary>
        private static readonly string[] AgainLeadTags = { "chop", "mine", "build", "kill", "kill_many", "fish", "pick", "loot",
            "craft", "cook", "portal", "fall", "swim", "sail", "encumbered", "hungry", "hungry_ask", "fed", "plant",
            "smelt", "ferment", "repair", "sit", "trade", "potion", "trophy", "trophy_hang", "cart", "ride", "bow",
            "magic", "parry", "dodge", "raid", "death" };

        /// <summary>The key a repeat is counted under: every death counts as one, a shoulder
        /// reaction as its plain tag.</summary>
        private static string AgainKey(string tag)
        {
            // For example, death_fire and death_many both count as "death", and sh_chop counts as
            // "chop".
            if (tag.StartsWith("death")) return "death";
            if (tag.StartsWith("sh_")) return tag.Substring(3);   // a shoulder reaction recollects its note
            return tag;
        }

        /// <summary>Records that the thought has been put in words just now; returns how many
        /// times it had been said within AgainMinutes before (0 — the first telling).</summary>
        private static int SaidLately(string key)
        {
            // Example: with AgainMinutes at 15 and stamps at 100 s and 500 s, a call at 1100 s has
            // a cutoff of 200 s. It drops the 100 s stamp, returns 1 and stores 1100.
            List<float> times;
            if (!SaidAt.TryGetValue(key, out times)) { times = new List<float>(); SaidAt[key] = times; }
            float from = Time.time - AgainMinutes * 60f;
            times.RemoveAll(t => t < from);
            int count = times.Count;
            times.Add(Time.time);
            return count;
        }

        /// <summary>
        /// n is the number of the telling: 2 through 7 each get their own word, and any other value
        /// gets a general one.
        /// </summary>
        private static string AgainOrdinal(int n)
        {
            switch (n) { case 2: return Lang.T("вдруге"); case 3: return Lang.T("втретє"); case 4: return Lang.T("вчетверте"); case 5: return Lang.T("вп'яте"); case 6: return Lang.T("вшосте"); case 7: return Lang.T("всьоме"); default: return Lang.T("вкотре"); }
        }

        /// <summary>
        /// Only a lowercase first character is raised; an empty string is returned as it is.
        /// </summary>
        private static string Capital(string s) { return s.Length > 0 && char.IsLower(s[0]) ? Lang.UpperFirst(s) : s; }

        /// <summary>
        /// Every call with text and a tag records one telling, even when the text is returned
        /// unchanged. A repeat sets {again_n}, then may swap in the _again pattern or, from the
        /// third telling of a lead tag, prefix again_lead.
        /// </summary>
        private static string Again(string dir, bool munin, string tag, string text, Dictionary<string, string> values, Func<string, bool> known)
        {
            // Null text or an empty tag records nothing.
            if (text == null || string.IsNullOrEmpty(tag)) return text;
            string key = AgainKey(tag);
            int recent = SaidLately(key);
            if (recent == 0) return text;
            // again_n goes into the caller's dictionary, so the Fill that follows can replace it
            // in the returned text.
            values["again_n"] = AgainOrdinal(recent + 1);
            string again = key + "_again";
            if (Patterns.Has(dir, munin, again) && Rng.NextDouble() < AgainChance)
            {
                string r = Patterns.Compose(dir, munin, again, values, known);
                if (r != null) return r;   // the recollection carries the count itself
            }
            // recent >= 2 means at least the third telling within AgainMinutes.
            if (recent >= 2 && Array.IndexOf(AgainLeadTags, key) >= 0
                && Patterns.Has(dir, munin, "again_lead") && Rng.NextDouble() < AgainLeadChance)
            {
                string r = Patterns.Compose(dir, munin, "again_lead", values, known);
                if (r != null) return r + " " + Capital(text);   // "Again, again. Same tree..."
            }
            return text;
        }

        /// <summary>A composed note at a given tone level, with {name} filled in and the wording
        /// fitted to the gender. null when the tag has no pattern.</summary>
        internal static string ComposePerch(string dir, bool munin, string tag, int level, string name, bool female, Dictionary<string, string> extra, int voice = -1)
        {
            using (Lang.Phrase()) return ComposePerchIn(dir, munin, tag, level, name, female, extra, voice);
        }
        /// <summary>
        /// Saves Tone.Tier and Tone.Own, sets them for the given level, and restores them in
        /// finally along with Manner.Clear, even if composing throws.
        /// </summary>
        private static string ComposePerchIn(string dir, bool munin, string tag, int level, string name, bool female, Dictionary<string, string> extra, int voice)
        {
            if (string.IsNullOrEmpty(dir) || !Patterns.Has(dir, munin, tag)) return null;
            var values = new Dictionary<string, string>();
            values["name"] = name ?? "";
            // Extra entries are copied after name, so an extra "name" replaces it.
            if (extra != null) foreach (var kv in extra) values[kv.Key] = kv.Value;
            int tier = Tone.Tier;
            bool own = Tone.Own;
            Tone.Tier = Tone.TierOf(level);
            Tone.Own = false;
            Manner.Use(voice, munin, true);
            try
            {
                string text = Patterns.Compose(dir, munin, tag, values, t => AllKnown(t, values));
                return text == null ? null : Fill(Grammar.Fix(text, female), values);
            }
            finally { Tone.Tier = tier; Tone.Own = own; Manner.Clear(); }
        }

        // A {>first|second} pair: the second form when the other side is female.
        private static readonly System.Text.RegularExpressions.Regex OtherForms =
            new System.Text.RegularExpressions.Regex(@"\{>([^{}|]*)\|([^{}|]*)\}");

        /// <summary>
        /// A composed note that speaks of two sides: its own wording fits its gender, and the
        /// {>…|…} forms fit the other side's gender.
        /// </summary>
        internal static string ComposeCross(string dir, bool munin, string tag, int level, bool female, bool otherFemale, Dictionary<string, string> values, int voice = -1, bool address = false)
        {
            using (Lang.Phrase()) return ComposeCrossIn(dir, munin, tag, level, female, otherFemale, values, voice, address);
        }
        private static string ComposeCrossIn(string dir, bool munin, string tag, int level, bool female, bool otherFemale, Dictionary<string, string> values, int voice, bool address)
        {
            // Unlike ComposePerch, values is the caller's dictionary, and no name entry is added.
            if (string.IsNullOrEmpty(dir) || !Patterns.Has(dir, munin, tag)) return null;
            int tier = Tone.Tier;
            bool own = Tone.Own;
            Tone.Tier = Tone.TierOf(level);
            Tone.Own = false;
            Manner.Use(voice, munin, address);
            try
            {
                string text = Patterns.Compose(dir, munin, tag, values, t => AllKnown(t, values));
                if (text == null) return null;
                // Each {>a|b} becomes b when the other side is female, else a; for example
                // "{>his|her}" gives "her". Neither form may contain braces or '|'.
                text = OtherForms.Replace(text, m => otherFemale ? m.Groups[2].Value : m.Groups[1].Value);
                // Grammar.Fix then fits the remaining wording to this side's own gender.
                return Fill(Grammar.Fix(text, female), values);
            }
            finally { Tone.Tier = tier; Tone.Own = own; Manner.Clear(); }
        }

        // The top reactive story of the window, if it is loud enough and old enough.
        internal static bool ReactiveCandidate(float windowSeconds, int minScore, float minAgeSeconds, out string tag)
        {
            // Skips idle, afk and forked tags. The first remaining pick decides: since the list is
            // sorted, a low score means nothing below it qualifies either. For example, with
            // minScore 60 a top kill at 47 returns false.
            tag = null;
            foreach (var pick in Rank(Diary.Summarize(windowSeconds)))
            {
                if (pick.Tag == "idle" || pick.Tag == "afk") continue;   // not reactive stories
                if (RavenTalk.Forked(pick.Tag)) continue;   // a reaction may open no queued strike
                if (pick.Score < minScore) return false;
                // An age over the window is rejected too; the boss age is measured from BossAt,
                // not from the window.
                if (pick.Age < minAgeSeconds || pick.Age > windowSeconds) return false;
                tag = pick.Tag;
                return true;
            }
            return false;
        }

        /// <summary>A title and text about the top story of the window.</summary>
        internal static Remark Compose(string dir, Player p, string lastTag)
        {
            return Compose(dir, p, lastTag, Diary.WindowSeconds);
        }

        internal static Remark Compose(string dir, Player p, string lastTag, float windowSeconds)
        {
            // A strike always speaks in Hugin's tone.
            Tone.Use(false);
            Diary.Summary summary = Diary.Summarize(windowSeconds);
            var values = Values(dir, p, summary);
            var titles = ReadTagged(Path.Combine(dir, TitlesFile), DefaultsEvents.Titles);
            var texts = ReadTagged(Path.Combine(dir, TextsFile), DefaultsEvents.Texts);
            foreach (Pick pick in Rank(summary))
            {
                // The same repeat rule as the quips: the last tag is skipped below 80, except
                // idle.
                if (pick.Tag == lastTag && pick.Score < 80 && pick.Tag != "idle") continue;
                var lines = Usable(texts, pick.Tag, values);
                string assembled = null;
                // A pattern is used when there are no file lines, or on a VisitAssembled (65%)
                // roll.
                if (Patterns.Has(dir, false, pick.Tag))
                    if (lines.Count == 0 || Rng.NextDouble() < VisitAssembled)
                        assembled = Patterns.Compose(dir, false, pick.Tag, values, t => AllKnown(t, values) && !ShoulderOnly(t));
                // Skips a tag only when it has neither a composed line nor any file lines.
                if (assembled == null && lines.Count == 0) continue;   // no line this time or ever: next pick
                var r = new Remark();
                r.Tag = pick.Tag;
                r.Text = Fill(assembled ?? lines[Rng.Next(lines.Count)], values);
                var th = Usable(titles, pick.Tag, values);
                // Title stays null when the tag has no usable title lines.
                r.Title = th.Count > 0 ? Fill(th[Rng.Next(th.Count)], values) : null;
                // Sometimes Hugin tosses in an aside: a warning, a quip, a taunt.
                if (assembled == null && pick.Tag != "idle" && Rng.Next(100) < 55)
                {
                    // Tails are read untagged: every non-comment line of the file is a candidate.
                    var tails = ReadPlain(Path.Combine(dir, TailsFile), DefaultsEvents.Tails);
                    if (tails.Count > 0) r.Text = r.Text + " " + tails[Rng.Next(tails.Count)];
                }
                return r;
            }
            return null;
        }

        // How often a composed pattern is used over a plain line in a strike.
        internal static double VisitAssembled = 0.65;

        /// <summary>
        /// A key is set only when its data exists, so AllKnown removes lines that would need an
        /// empty placeholder.
        /// </summary>
        private static Dictionary<string, string> Values(string dir, Player p, Diary.Summary s)
        {
            var v = new Dictionary<string, string>();
            var names = ReadNames(Path.Combine(dir, NamesFile));
            v["name"] = p != null ? p.GetPlayerName() : "";
            AddCreature(v, names, "killer", s.LastKiller);
            AddCreature(v, names, "attacker", s.NearDeathBy);
            AddCreature(v, names, "boss", s.Boss);
            AddCreature(v, names, "top", s.TopKill);
            AddCreature(v, names, "prey", s.Escaped);
            AddCreature(v, names, "foe", s.Fled);
            int kills = s.N(Ev.Kill), built = s.N(Ev.Build), fish = s.N(Ev.Fish);
            // {count} is the kill count when there were any kills, otherwise the build count; for
            // example, 0 kills and 20 builds give "20".
            if (kills > 0) v["count"] = kills.ToString();
            if (built > 0 && kills == 0) v["count"] = built.ToString();
            if (fish > 0) v["fish"] = fish.ToString();
            if (s.N(Ev.Death) > 0) v["times"] = Times(s.N(Ev.Death));
            if (s.Level > 0) v["level"] = s.Level.ToString();
            if (s.Meters > 0) v["km"] = Lang.F("{0} км", Lang.Num(s.Meters / 1000f, "0.0"));
            string[] bio;
            // biome_here is where the player stands now, and biome is the newly entered biome from
            // the summary.
            if (p != null && Biomes.TryGetValue(p.GetCurrentBiome().ToString(), out bio))
            { v["biome_here"] = bio[0]; v["biome_here_in"] = bio[1]; }
            if (!string.IsNullOrEmpty(s.NewBiome) && Biomes.TryGetValue(s.NewBiome, out bio))
            { v["biome"] = bio[0]; v["biome_in"] = bio[1]; }
            AddCreature(v, names, "mount", s.Mount);
            string mountOn;
            if (!string.IsNullOrEmpty(s.Mount) && MountOn.TryGetValue(s.Mount, out mountOn)) v["mount_on"] = mountOn;
            Trader(v, s.Trader);
            // Any exception from Stats.Fill is swallowed, so the stat placeholders it would have
            // set are missing and lines using them get filtered out.
            try { Stats.Fill(v, s); } catch { }
            return v;
        }

        /// <summary>
        /// Calls Lang.Map on the source table each time it is read.
        /// </summary>
        private static Dictionary<string, string> MountOn { get { return Lang.Map(MountOnSrc); } }
        private static readonly Dictionary<string, string> MountOnSrc = new Dictionary<string, string>
        {
            { "enemy_lox", Lang.K("на бикоящурі") },
            { "enemy_asksvin", Lang.K("на попелозаврі") },
            { "enemy_wolf", Lang.K("на вовкові") },
            { "enemy_boar", Lang.K("на кабані") },
            { "enemy_deer", Lang.K("на олені") },
            { "enemy_hen", Lang.K("на курці") },
        };

        // Haldor, Hildir and the Bog Witch get their names with case forms; any other trader
        // gets the game's own name for it.
        private static void Trader(Dictionary<string, string> v, string token)
        {
            // Known traders are matched by substring in the lowercased token and get all three
            // forms. Any other trader gets only {trader}, from the game's name.
            if (string.IsNullOrEmpty(token)) return;
            string t = token.ToLowerInvariant();
            string[] fixedName = null;   // name, genitive, instrumental
            if (t.Contains("haldor")) fixedName = new[] { Lang.T("Хальдор"), Lang.T("Хальдора"), Lang.T("Хальдором") };
            else if (t.Contains("hildir")) fixedName = new[] { Lang.T("Хільдір"), Lang.T("Хільдір"), Lang.T("Хільдір") };
            else if (t.Contains("bogwitch")) fixedName = new[] { Lang.T("Болотяна відьма"), Lang.T("Болотяної відьми"), Lang.T("Болотяною відьмою") };
            if (fixedName != null) { v["trader"] = fixedName[0]; v["trader_gen"] = fixedName[1]; v["trader_ins"] = fixedName[2]; return; }
            string g = Localization.instance != null ? Lang.Game(token) : token;
            // A game name that is empty or starts with '[' is dropped, so {trader} stays unset.
            if (!string.IsNullOrEmpty(g) && !g.StartsWith("[")) v["trader"] = g;
        }

        internal static void BiomeForms(Dictionary<string, string> v, string key, string token)
        {
            string[] bio;
            // Does nothing for a null token or an unknown one.
            if (token != null && Biomes.TryGetValue(token, out bio)) { v[key] = bio[0]; v[key + "_in"] = bio[1]; }
        }

        internal static void CreatureForms(string dir, Dictionary<string, string> v, string key, string token)
        {
            // Strips one leading '$' so game tokens match the names file keys.
            AddCreature(v, ReadNames(Path.Combine(dir, NamesFile)), key, token != null && token.StartsWith("$") ? token.Substring(1) : token);
        }

        /// <summary>
        /// Sets key and its three suffixed forms from the names file. Without an entry, it uses the
        /// game's localization of "$token", and key_genpl is never set in that case, so lines using
        /// it are filtered out.
        /// </summary>
        private static void AddCreature(Dictionary<string, string> v, Dictionary<string, string[]> names, string key, string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            string[] n;
            // Entries with fewer than four forms are ignored, and the game name is used instead.
            if (names.TryGetValue(token, out n) && n.Length >= 4)
            {
                v[key] = n[0]; v[key + "_gen"] = n[1]; v[key + "_ins"] = n[2]; v[key + "_genpl"] = n[3]; return;
            }
            // With no localization instance the lookup is "", and no key is set.
            string raw = Localization.instance != null ? Lang.Game("$" + token) : "";
            if (string.IsNullOrEmpty(raw) || raw.StartsWith("[")) return;
            v[key] = raw;
            // When cases are on but only the game name is known, _gen and _ins stay unset, and
            // lines needing them are dropped.
            if (!Lang.Cases) { v[key + "_gen"] = raw; v[key + "_ins"] = raw; }   // without cases every form is the plain name
        }

        internal static string Times(int n)
        {
            return Lang.N(n, "");
        }

        internal static string BiomeName(Heightmap.Biome b, bool at)
        {
            string[] forms;
            // An unknown biome returns its enum name in both forms; at selects the locative form.
            if (!Biomes.TryGetValue(b.ToString(), out forms)) return b.ToString();
            return forms[at ? 1 : 0];
        }
        private static Dictionary<string, string[]> Biomes { get { return Lang.Map(BiomesSrc); } }
        // Keyed by the game's own biome ids. "AshLands" — the enum's real spelling; the
        // game's string tables say "Ashlands".
        private static readonly Dictionary<string, string[]> BiomesSrc = new Dictionary<string, string[]>
        {
            { "Meadows", Lang.Keys(new[] { "Левади", "на Левадах" }) },
            { "BlackForest", Lang.Keys(new[] { "Чорнолісся", "у Чорноліссі" }) },
            { "Swamp", Lang.Keys(new[] { "Болото", "на Болоті" }) },
            { "Mountain", Lang.Keys(new[] { "Гора", "у Горах" }) },
            { "Plains", Lang.Keys(new[] { "Рівнини", "на Рівнинах" }) },
            { "Mistlands", Lang.Keys(new[] { "Імлисті землі", "в Імлистих землях" }) },
            { "AshLands", Lang.Keys(new[] { "Попелисті землі", "у Попелистих землях" }) },
            { "DeepNorth", Lang.Keys(new[] { "Далека північ", "на Далекій півночі" }) },
            { "Ocean", Lang.Keys(new[] { "Океан", "в Океані" }) },
        };

        /// <summary>The lines Hugin may use: under the tag, without [], and every {placeholder} in them fillable.</summary>
        private static List<string> Usable(List<string> lines, string tag, Dictionary<string, string> values)
        {
            // The tag prefix includes ']', so "[kill]" does not match a "[kill_many]" line. The
            // match is ordinal, so tags are case-sensitive.
            var result = new List<string>();
            string head = "[" + tag + "]";
            foreach (string raw in lines)
            {
                if (!raw.StartsWith(head, StringComparison.Ordinal)) continue;
                string text = raw.Substring(head.Length).Trim();
                // Tone.Take may change the text or reject it, and it runs before the length and
                // placeholder checks.
                if (Tone.Take(ref text) && text.Length > 0 && AllKnown(text, values)) result.Add(text);
            }
            return result;
        }

        // Inflection keys and known values pass: a line with a term Hugin cannot know stays out.
        private static bool AllKnown(string text, Dictionary<string, string> values)
        {
            // Each {key} must be a Grammar forms key or present in values. An unclosed '{' ends
            // the scan and the line passes. For example, "{killer_gen}" needs killer_gen to have
            // been set.
            int open = 0;
            while ((open = text.IndexOf('{', open)) >= 0)
            {
                int close = text.IndexOf('}', open);
                if (close < 0) break;
                string key = text.Substring(open + 1, close - open - 1);
                if (!Grammar.IsForms(key) && !values.ContainsKey(key)) return false;
                open = close + 1;
            }
            return true;
        }

        // Every {placeholder} replaced, the grammar fixed, the first letter raised.
        private static string Fill(string text, Dictionary<string, string> values)
        {
            // Replacement follows dictionary order, so a value containing another {key} is
            // replaced only if that key comes later. The literal two characters \n then become a
            // real line break.
            foreach (var kv in values) text = text.Replace("{" + kv.Key + "}", kv.Value);
            text = Grammar.Fix(text);
            if (text.Length > 0) text = Lang.UpperFirst(text);
            return text.Replace("\\n", "\n");
        }

        // The tagged lines of a file, or the shipped ones when the file has none.
        private static List<string> ReadTagged(string path, string[] fallback)
        {
            // Here the fallback array is added unchanged, unlike ReadPlain's fallback, which first
            // goes through Lang.Lines.
            var result = ReadPlain(path, null);
            if (result.Count == 0 && fallback != null) result.AddRange(fallback);
            return result;
        }

        // The non-comment lines of a file, cached by its write time; the file is re-checked at
        // most once every CheckSeconds, so a hand edit is picked up while the game runs.
        private static readonly Dictionary<string, KeyValuePair<DateTime, List<string>>> Files =
            new Dictionary<string, KeyValuePair<DateTime, List<string>>>();
        /// <summary>
        /// realtimeSinceStartup time of the last check per path, used to skip the file-system check
        /// for two seconds.
        /// </summary>
        private static readonly Dictionary<string, float> CheckedAt = new Dictionary<string, float>();
        /// <summary>
        /// Returns the cached list itself. The same object stays in Files, so callers copy it, as
        /// ReadPlain does, rather than modifying it. A missing file returns null and drops its
        /// cache entry.
        /// </summary>
        private static List<string> Kept(string path)
        {
            KeyValuePair<DateTime, List<string>> hit;
            float now = Time.realtimeSinceStartup, seen;
            if (Files.TryGetValue(path, out hit) && CheckedAt.TryGetValue(path, out seen)
                && now - seen < 2f) return hit.Value;   // checked recently: trust the cache, skip the stat
            CheckedAt[path] = now;
            if (!File.Exists(path)) { Files.Remove(path); return null; }
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            // The file is read again only when its UTC write time differs from the cached one;
            // otherwise the same list object is returned.
            if (!Files.TryGetValue(path, out hit) || hit.Key != stamp)
            {
                var lines = new List<string>();
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string l = raw.Trim();
                    // Lines are trimmed, and blank lines and lines beginning with '#' are dropped.
                    if (l.Length == 0 || l[0] == '#') continue;
                    lines.Add(l);
                }
                hit = new KeyValuePair<DateTime, List<string>>(stamp, lines);
                Files[path] = hit;
            }
            return hit.Value;
        }

        // Every line a file holds, without splitting it into sentences.
        private static List<string> ReadPlain(string path, string[] fallback)
        {
            var result = new List<string>();
            var kept = Kept(path);
            if (kept != null) result.AddRange(kept);
            // An empty or missing file falls back to the shipped lines, run through Lang.Lines.
            if (result.Count == 0 && fallback != null) result.AddRange(Lang.Lines(Path.GetFileName(path), fallback, false));
            return result;
        }

        // creature_names.txt: a key = its nominative | genitive | instrumental | genitive-plural.
        private static object _namesFrom;
        private static Dictionary<string, string[]> _names;
        /// <summary>
        /// The parsed dictionary is cached against the identity of the list Kept returns, or
        /// against the defaults array. Kept builds a new list when the file changes, so a rebuild
        /// happens only after an edit.
        /// </summary>
        private static Dictionary<string, string[]> ReadNames(string path)
        {
            var kept = Kept(path);
            // A missing or empty file uses the shipped CreatureNames array as its identity stamp.
            object stamp = kept != null && kept.Count > 0 ? (object)kept : DefaultsEvents.CreatureNames;
            if (_names != null && ReferenceEquals(stamp, _namesFrom)) return _names;
            var result = new Dictionary<string, string[]>();
            var lines = ReadPlain(path, DefaultsEvents.CreatureNames);
            foreach (var line in lines)
            {
                int eq = line.IndexOf('=');
                // Lines without '=', or starting with '=', are skipped.
                if (eq <= 0) continue;
                // Keys lose any leading '$', so "$troll" and "troll" are the same entry.
                string key = line.Substring(0, eq).Trim().TrimStart('$');
                string[] forms = line.Substring(eq + 1).Split('|');
                for (int f = 0; f < forms.Length; f++) forms[f] = forms[f].Trim();
                // A later line with the same key replaces an earlier one.
                result[key] = forms;
            }
            _namesFrom = stamp; _names = result;
            return result;
        }
    }
}
