/*
 * Parses the «saga» story files into chapters and entries, then builds per-player views of them:
 * chapter pages from booked tales and from the player's own quest stage lines, and lists of known
 * people, places and lore. Parsing is lazy and cached in static lists until Reload clears them,
 * and every query calls Load first. What a player has read is kept in one customData string
 * holding a chronicle key and a set of seen entry ids. Seen and SeenEntry write that string, while
 * Fresh, FreshChronicle and Stamp compare the current state against it, so the book can mark news
 * and redraw only on change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The saga (story/saga): chapters, and the entries the book's saga parts list (people,
    /// places, lore). A chapter's page is what happened in the world (the tales booked to it,
    /// StoryTales.Saga) and the player's own way (the saga: lines of the quest stages lived,
    /// Story.Of(p).Saga). What the player has already read lives in customData.
    /// File: «[chapter id]» name/label/lands/epigraph/closing/closed; «[people|places|lore id]»
    /// chapter/name/about/line/quote («who: words»)/map/known.
    /// </summary>
    internal static class StorySaga
    {
        /// <summary>
        /// The file kind passed to StoryFiles.All when loading.
        /// </summary>
        internal const string Kind = "saga";
        /// <summary>
        /// The customData key holding a value of the form «c=chronicle;e=id+id+…».
        /// </summary>
        const string SeenKey = "RavenWatch_sagaSeen";

        /// <summary>
        /// Word is the header keyword in files and Name the section's label. The array's order sets
        /// the order used by Fresh, Stamp and Describe.
        /// </summary>
        internal sealed class Section { public string Word = "", Name = "", None = ""; }
        internal static readonly Section[] Sections =
        {
            new Section { Word = "people", Name = "Люди", None = "Ти ще нікого тут не зна{в|ла}." },
            new Section { Word = "places", Name = "Місця", None = "Ще жодного місця не записано." },
            new Section { Word = "lore", Name = "Перекази", None = "Ще жодного переказу не чу{в|ла}." },
        };

        internal sealed class Chapter
        {
            public string Id = "", Name = "", Label = "", Lands = "", Epigraph = "", Closing = "";
            /// <summary>
            /// Stays null when no «closed» key is given, and Pages then decides closure from the
            /// tale counts.
            /// </summary>
            public List<Cond> Closed;
        }

        internal sealed class Entry
        {
            public string Id = "", Word = "", Chapter = "", Name = "", About = "", Map = "";
            public readonly List<string> Lines = new List<string>();
            public readonly List<KeyValuePair<string, string>> Quotes = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Null means the entry is known once its chapter is reached, or always when it has no
            /// chapter.
            /// </summary>
            public List<Cond> Known;
        }

        /// <summary>An entry as one player knows it.</summary>
        internal sealed class Known
        {
            public Entry Entry;
            /// <summary>
            /// True while the entry's id is not yet in the player's seen set.
            /// </summary>
            public bool Fresh;
            public string Name => Entry.Name;
            public string About => Entry.About;
            public string Map => Entry.Map;
            public List<string> Lines => Entry.Lines;
            public List<KeyValuePair<string, string>> Quotes => Entry.Quotes;
        }

        /// <summary>One chapter's page for one player.</summary>
        internal sealed class Page
        {
            public Chapter Chapter;
            public readonly List<StoryTales.Told> World = new List<StoryTales.Told>();
            public readonly List<string> Own = new List<string>();
            /// <summary>
            /// Of counts the tales booked to the chapter, and Happened counts those with a non-zero
            /// Moment. Only happened tales go into World.
            /// </summary>
            public int Of, Happened;
            public bool Closed;
        }

        static List<Chapter> _chapters;
        static List<Entry> _entries;
        internal static readonly List<string> Errors = new List<string>();

        /// <summary>
        /// Drops both caches so the next query parses every file again, and that parse also clears
        /// Errors.
        /// </summary>
        internal static void Reload() { _chapters = null; _entries = null; }

        static void Load()
        {
            // A non-null _chapters marks the cache as loaded.
            if (_chapters != null) return;
            _chapters = new List<Chapter>();
            _entries = new List<Entry>();
            Errors.Clear();
            foreach (KeyValuePair<string, string> file in StoryFiles.All(Kind))
            {
                Chapter ch = null; Entry en = null;
                foreach (KeyValuePair<int, string> e in StoryFiles.Lines(file.Value))
                {
                    string line = e.Value, where = file.Key + ":" + e.Key + ": ";
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // A header must hold exactly a kind and an id. RemoveEmptyEntries absorbs
                        // extra spaces, so «[ chapter  one ]» reads as kind «chapter», id «one».
                        string[] h = line.Substring(1, line.Length - 2).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // Both targets are cleared before validation, so after a bad header every
                        // following key up to the next good header is skipped without further
                        // errors.
                        ch = null; en = null;
                        if (h.Length != 2 || !Story.GoodName(h[1])) { Errors.Add(where + "погана назва"); continue; }
                        // Name defaults to the id until a «name» key sets it.
                        if (h[0] == "chapter") _chapters.Add(ch = new Chapter { Id = h[1], Name = h[1] });
                        else if (Array.Exists(Sections, s => s.Word == h[0])) _entries.Add(en = new Entry { Id = h[1], Word = h[0], Name = h[1] });
                        else Errors.Add(where + "невідоме «" + h[0] + "» (chapter, people, places, lore)");
                        continue;
                    }
                    int c = line.IndexOf(':');
                    // Lines before any header are skipped silently. Inside a block, a line with no
                    // colon, or one that starts with a colon, is reported.
                    if (c <= 0 || (ch == null && en == null)) { if (ch != null || en != null) Errors.Add(where + "рядок без «:»"); continue; }
                    // Only the first colon splits key from value, so values may contain colons
                    // themselves.
                    string key = line.Substring(0, c).Trim(), val = line.Substring(c + 1).Trim();
                    // At most one of ch and en is set, and a chapter block uses the chapter keys.
                    if (ch != null)
                        switch (key)
                        {
                            case "name": ch.Name = val; break;
                            case "label": ch.Label = val; break;
                            case "lands": ch.Lands = val; break;
                            case "epigraph": ch.Epigraph = val; break;
                            case "closing": ch.Closing = val; break;
                            // Condition parse errors go into the same Errors list.
                            case "closed": ch.Closed = StoryCond.Parse(val, Errors); break;
                            default: Errors.Add(where + "невідоме «" + key + "»"); break;
                        }
                    else
                        switch (key)
                        {
                            case "chapter": en.Chapter = val; break;
                            case "name": en.Name = val; break;
                            case "about": en.About = val; break;
                            case "line": en.Lines.Add(val); break;
                            case "map": en.Map = val; break;
                            case "known": en.Known = StoryCond.Parse(val, Errors); break;
                            case "quote":
                                // A quote splits at its first colon into speaker and words, and
                                // with no such colon past the start the speaker is empty. For
                                // example, «Old man: stay» gives («Old man», «stay»).
                                int w = val.IndexOf(':');
                                en.Quotes.Add(w > 0 ? new KeyValuePair<string, string>(val.Substring(0, w).Trim(), val.Substring(w + 1).Trim())
                                                    : new KeyValuePair<string, string>("", val));
                                break;
                            default: Errors.Add(where + "невідоме «" + key + "»"); break;
                        }
                }
            }
            // Chapter references are checked only after all files are read, so an entry may name a
            // chapter from another file.
            foreach (Entry en in _entries)
                if (en.Chapter.Length > 0 && !_chapters.Exists(x => x.Id == en.Chapter)) Errors.Add(en.Id + ": chapter: нема розділу «" + en.Chapter + "»");
            foreach (string er in Errors) Story.Log("saga: " + er);
            Story.Log("saga: " + _chapters.Count + " chapters, " + _entries.Count + " entries");
        }

        internal static bool HasChapter(string id) { Load(); return _chapters.Exists(c => c.Id == id); }

        internal static string ChapterName(string id)
        {
            Load();
            Chapter c = _chapters.Find(x => x.Id == id);
            // An unknown id returns the id itself, and a null id returns an empty string.
            return c != null ? c.Name : id ?? "";
        }

        /// <summary>The chapters the player has reached, in order: the first, and every one where
        /// something happened in the world or on the player's own way.</summary>
        internal static List<Page> Pages(Player p)
        {
            Load();
            List<Page> pages = new List<Page>();
            if (p == null) return pages;
            List<StoryTales.Told> told = StoryTales.Saga(p, true);
            List<string> own = Story.Of(p).Saga;
            for (int i = 0; i < _chapters.Count; i++)
            {
                Page pg = new Page { Chapter = _chapters[i] };
                foreach (StoryTales.Told t in told)
                {
                    if (t.Chapter != pg.Chapter.Id) continue;
                    pg.Of++;
                    // A tale still counts toward Of when its Moment is 0, but not as happened.
                    if (t.Moment == 0) continue;
                    pg.Happened++;
                    pg.World.Add(t);
                }
                // Happened tales are listed in ascending Moment order.
                pg.World.Sort((a, b) => a.Moment.CompareTo(b.Moment));
                foreach (string e in own)
                {
                    // Each own saga key is resolved to its stage and quest. The stage's Saga text
                    // is added only when the quest belongs to this chapter and the text is
                    // non-empty.
                    StoryQuests.StageDef s = StoryQuests.Entry(e, out StoryQuests.QuestDef q);
                    if (s != null && q != null && q.Chapter == pg.Chapter.Id && s.Saga.Length > 0) pg.Own.Add(s.Saga);
                }
                // An explicit condition list decides closure when given. Otherwise the chapter is
                // closed only when it has booked tales and all of them happened: Of = 3 with
                // Happened = 3 closes it, while Of = 0 never does.
                pg.Closed = pg.Chapter.Closed != null ? StoryCond.All(p, pg.Chapter.Closed) : pg.Of > 0 && pg.Happened == pg.Of;
                // The first chapter is always included. Later ones appear only with a happened
                // tale or an own line, so an empty chapter is dropped even between reached ones.
                if (i == 0 || pg.Happened > 0 || pg.Own.Count > 0) pages.Add(pg);
            }
            return pages;
        }

        /// <summary>The entries of one part that the player knows, in chapter order.</summary>
        internal static List<Known> KnownOf(Player p, string word)
        {
            Load();
            List<Known> list = new List<Known>();
            if (p == null) return list;
            // A chapter counts as reached exactly when Pages lists it.
            List<string> reached = Pages(p).ConvertAll(pg => pg.Chapter.Id);
            HashSet<string> seen = SeenOf(p, out _);
            // Entries come in chapter order, and entries with no chapter are added last.
            foreach (Chapter ch in _chapters) Add(p, word, ch.Id, reached, seen, list);
            Add(p, word, "", reached, seen, list);
            return list;
        }

        static void Add(Player p, string word, string chapter, List<string> reached, HashSet<string> seen, List<Known> into)
        {
            foreach (Entry en in _entries)
            {
                if (en.Word != word || en.Chapter != chapter) continue;
                // An explicit «known» condition decides when given. Otherwise an entry without a
                // chapter is always known, and one with a chapter is known once that chapter is
                // reached.
                bool known = en.Known != null ? StoryCond.All(p, en.Known) : chapter.Length == 0 || reached.Contains(chapter);
                if (known) into.Add(new Known { Entry = en, Fresh = !seen.Contains(en.Id) });
            }
        }

        /// <summary>What the chronicle holds now, as one key: it changes when it grows.</summary>
        static string ChronicleKey(Player p)
        {
            int happened = 0, own = 0, known = 0;
            foreach (Page pg in Pages(p))
            {
                happened += pg.Happened; own += pg.Own.Count;
                foreach (StoryTales.Told t in pg.World) if (t.Known) known++;
            }
            // The three counts are joined with dots. For example, 4 happened, 2 known and 3 own
            // lines give «4.2.3», and any growth changes the key.
            return happened + "." + known + "." + own;
        }

        static HashSet<string> SeenOf(Player p, out string chronicle)
        {
            HashSet<string> seen = new HashSet<string>();
            chronicle = "";
            // A player without the key has read nothing, so the seen set is empty and the stored
            // chronicle is "".
            if (p == null || !p.m_customData.TryGetValue(SeenKey, out string raw)) return seen;
            foreach (string part in raw.Split(';'))
                if (part.StartsWith("c=")) chronicle = part.Substring(2);
                else if (part.StartsWith("e=")) foreach (string id in part.Substring(2).Split('+')) if (id.Length > 0) seen.Add(id);
            return seen;
        }

        static void SaveSeen(Player p, string chronicle, HashSet<string> seen)
        {
            // Overwrites the whole value with the given chronicle key and entry ids.
            p.m_customData[SeenKey] = "c=" + chronicle + ";e=" + string.Join("+", seen);
        }

        /// <summary>The chronicle has been read as it stands.</summary>
        internal static void Seen(Player p)
        {
            if (p == null) return;
            HashSet<string> seen = SeenOf(p, out _);
            // Keeps the seen entries as they are and replaces only the chronicle key with the
            // current one.
            SaveSeen(p, ChronicleKey(p), seen);
        }

        internal static void SeenEntry(Player p, Known k)
        {
            if (p == null || k == null) return;
            HashSet<string> seen = SeenOf(p, out string chronicle);
            // The value is written only when the id was not already in the set.
            if (seen.Add(k.Entry.Id)) SaveSeen(p, chronicle, seen);
        }

        internal static bool FreshChronicle(Player p)
        {
            if (p == null) return false;
            SeenOf(p, out string chronicle);
            string now = ChronicleKey(p);
            // An empty chronicle, «0.0.0», is never fresh. Otherwise any difference from the
            // stored key counts, including when no key was ever stored.
            return now != "0.0.0" && now != chronicle;
        }

        internal static bool FreshIn(Player p, string word) => KnownOf(p, word).Exists(k => k.Fresh);

        internal static bool Fresh(Player p)
        {
            // The chronicle is checked first, then each section in order, stopping at the first
            // fresh one.
            if (FreshChronicle(p)) return true;
            foreach (Section s in Sections) if (FreshIn(p, s.Word)) return true;
            return false;
        }

        /// <summary>Changes whenever the saga page would draw differently.</summary>
        internal static string Stamp(Player p)
        {
            if (p == null) return "";
            p.m_customData.TryGetValue(SeenKey, out string seen);
            int known = 0;
            foreach (Section s in Sections) known += KnownOf(p, s.Word).Count;
            // Joins the chronicle key, the total of known entries and a hash of the stored read
            // state, so reading an entry also changes the stamp.
            return ChronicleKey(p) + "|" + known + "|" + (seen ?? "").GetHashCode();
        }

        /// <summary>raven story saga: the chapters as this player has them.</summary>
        internal static string Describe(Player p)
        {
            Load();
            // The header always gives chapter and entry counts, and the error count only when
            // errors exist.
            StringBuilder sb = new StringBuilder("Сага: " + _chapters.Count + " розділів, " + _entries.Count + " записів"
                + (Errors.Count > 0 ? ", " + Errors.Count + " помилок" : ""));
            foreach (Page pg in Pages(p))
                sb.Append("\n  ").Append(pg.Chapter.Id).Append(" «").Append(pg.Chapter.Name).Append("»: у світі ")
                  .Append(pg.Happened).Append('/').Append(pg.Of).Append(", мій шлях ").Append(pg.Own.Count)
                  .Append(pg.Closed ? ", закінчено" : "");
            foreach (Section s in Sections)
            {
                List<Known> k = KnownOf(p, s.Word);
                // Each section lists the known entry ids, with a * on fresh ones, or a dash when
                // there are none.
                sb.Append("\n  ").Append(s.Name).Append(": ").Append(k.Count > 0 ? string.Join(", ", k.ConvertAll(x => x.Entry.Id + (x.Fresh ? "*" : ""))) : "—");
            }
            if (FreshChronicle(p)) sb.Append("\n  (у літописі є нове)");
            return sb.ToString();
        }
    }
}
