/*
 * Stores, teaches and voices a small vocabulary for each raven. Each raven item keeps its learned
 * words as tab-separated lines in its custom data; Of parses them and Save writes them back. Words
 * arrive through Teach, either typed or by command, or through OnChat, which holds one overheard
 * word until KeepHeard settles it; Forget and SetMoment change the book for sparks. Tick, OnEvent,
 * OnFed and OnKill turn game moments into At or AtBoth calls, which pick a due word through Due,
 * slur it with Mangle according to its use count, and record the use with Said. Timing state is
 * static and shared by both ravens, indexed 0 for Hugin and 1 for Munin.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Words the ravens keep. They are taught or overheard, and the ravens
    /// say them back at their moments:
    ///
    ///   - greet  — coming into the world with them, or coming back;
    ///   - fight  — when combat sets in;
    ///   - death  — after you wake up;
    ///   - food   — when you eat, or feed them;
    ///   - win    — when something big falls (boss or a mob with stars);
    ///   - fire   — resting at a fire;
    ///   - any    — whenever the spirit takes it into its head.
    ///
    /// Each word is said slurred at first and cleaner with every use;
    /// after enough uses it is said clean.
    /// </summary>
    internal static class Words
    {
        /// <summary>
        /// Trust level at which the book opens; below it Slots is 0 and the raven neither learns
        /// nor says words.
        /// </summary>
        internal const int FromLevel = 3;
        /// <summary>
        /// Upper bound Clean applies to a kept word, counted in characters after cutting to
        /// MaxWords.
        /// </summary>
        internal const int MaxChars = 24;
        /// <summary>
        /// Clean keeps at most this many space-separated words.
        /// </summary>
        internal const int MaxWords = 3;

        /// <summary>Uses before the word is said clean.</summary>
        internal const int CleanAt = 8;
        /// <summary>Uses before the slur gets lighter.</summary>
        internal const int LightAt = 3;

        /// <summary>
        /// Seconds of Time.time one raven must stay silent after saying any learned word; Due
        /// checks this first.
        /// </summary>
        internal static float MinGap = 480f;
        /// <summary>
        /// Seconds a single word must rest before it can be said again; its SaidAt lives only in
        /// memory.
        /// </summary>
        internal static float WordGap = 1080f;
        /// <summary>
        /// Base interval for unprompted Any words in Tick, scaled by a fresh random factor each
        /// time.
        /// </summary>
        internal static float AnyEvery = 840f;
        /// <summary>
        /// Chance per shoulder line that Season slips a word in.
        /// </summary>
        internal static float SeasonChance = 0.05f;
        /// <summary>
        /// Chance in At that a moment is voiced at all, rolled before the director and hush checks.
        /// </summary>
        internal static float MomentChance = 0.4f;

        /// <summary>
        /// Chance in OnChat per qualifying chat line; the "hear" command raises it to 1 for a
        /// single call.
        /// </summary>
        internal static float HearChance = 0.06f;
        /// <summary>
        /// Metres within which a chat line that is not a shout can be heard.
        /// </summary>
        internal static float HearRange = 40f;
        /// <summary>
        /// Game days the player must wait after a catch before the next one; it is stored on the
        /// player, so both ravens share it.
        /// </summary>
        internal static int HearEveryDays = 2;
        /// <summary>
        /// A heard word is dropped once more than this many days have passed since it was caught.
        /// </summary>
        internal static int HeardKeepDays = 3;

        /// <summary>
        /// Custom-data key on the raven item that holds the serialized word list.
        /// </summary>
        private const string Key = "RavenWatch_words";
        /// <summary>
        /// Item key that holds the pending heard word as "day\tword".
        /// </summary>
        private const string HeardKey = "RavenWatch_wordHeard";
        /// <summary>
        /// Player key that holds the first game day on which a new word may be heard.
        /// </summary>
        private const string NextHearKey = "RavenWatch_wordNextHear";

        /// <summary>
        /// Stored by numeric value in the word list, so reordering or inserting members changes
        /// what saved words mean; Of clamps read values into 0..6.
        /// </summary>
        internal enum Moment
        {
            Any,
            Greet,
            Fight,
            Death,
            Food,
            Win,
            Fire,
        }

        /// <summary>
        /// Must equal the number of Moment members.
        /// </summary>
        internal const int MomentCount = 7;

        /// <summary>
        /// Sparks charged to forget a word or to move a word that is already fixed.
        /// </summary>
        internal const int Price = 1;

        /// <summary>
        /// One learned word as parsed from the item's custom data; Save writes back every field
        /// except SaidAt.
        /// </summary>
        internal sealed class Word
        {
            /// <summary>
            /// Moment at which the word is said; a new word starts at Any, the enum's zero value.
            /// </summary>
            public Moment When;
            /// <summary>
            /// Number of times the word has been said; Stage turns it into the slur level.
            /// </summary>
            public int Uses;
            /// <summary>
            /// Set once SetMoment moves the word; after that, each further move costs Price.
            /// </summary>
            public bool Fixed;
            public string Text = "";

            /// <summary>Time-based — a death erases nothing.</summary>
            public float SaidAt = -9999f;
        }

        /// <summary>
        /// Maps a serialized list string to its last parsed list, so that a reparse of the same
        /// string can carry SaidAt over by matching Text. Since SaidAt is not serialized, losing an
        /// entry only lets words be said sooner.
        /// </summary>
        private static readonly Dictionary<string, List<Word>> _cache = new Dictionary<string, List<Word>>();
        /// <summary>
        /// Time.time of the last learned word each raven said, index 0 for Hugin and 1 for Munin;
        /// Due enforces MinGap against it, and AtBoth compares it to tell whether anyone spoke.
        /// </summary>
        private static readonly float[] _lastWord = { -9999f, -9999f };
        /// <summary>
        /// True while a word line is being spoken, so any line that reaches Season in that time
        /// passes through unchanged and a word is never seasoned into another word's line.
        /// </summary>
        private static bool _saying;

        /// <summary>
        /// Builds a fresh list on every call from the serialized string; an item without the key,
        /// or with an empty value, gives an empty list. A caller that changes a word must pass that
        /// same list to Save.
        /// </summary>
        internal static List<Word> Of(ItemDrop.ItemData item)
        {
            List<Word> result = new List<Word>();
            if (item == null || item.m_customData == null
                || !item.m_customData.TryGetValue(Key, out string raw) || string.IsNullOrEmpty(raw))
            {
                return result;
            }

            // A cached parse of the identical string, if there is one, supplies the SaidAt values.
            _cache.TryGetValue(raw, out List<Word> before);
            foreach (string line in raw.Split('\n'))
            {
                // Each line is "moment\tuses\tfixed\ttext"; Clean turns tabs and newlines in word
                // text into spaces, so the separators cannot appear inside a word.
                string[] f = line.Split('\t');
                // A three-field line has no fixed flag and is read as fixed.
                if (f.Length == 3)
                {
                    f = new[] { f[0], f[1], "1", f[2] };
                }

                // Lines with fewer fields or with empty text are skipped, so blank lines do no
                // harm.
                if (f.Length >= 4 && f[3].Length > 0)
                {
                    Word w = new Word
                    {
                        When = (Moment)Mathf.Clamp(Errands.I(f[0]), 0, 6),
                        Uses = Errands.I(f[1]),
                        Fixed = f[2] == "1",
                        Text = f[3],
                    };
                    if (before != null)
                    {
                        // Matching is by exact text; two words that differ only in case are never
                        // both present, because Teach rejects case-insensitive duplicates.
                        Word old = before.Find(x => x.Text == w.Text);
                        if (old != null)
                        {
                            w.SaidAt = old.SaidAt;
                        }
                    }

                    result.Add(w);
                }
            }

            // The string just parsed now maps to this list, so later Said and Save calls on the
            // same list keep SaidAt across reparses.
            _cache[raw] = result;
            return result;
        }

        /// <summary>
        /// Serializes the list in Of's four-field format with invariant-culture numbers; an empty
        /// list removes the key instead of storing an empty string.
        /// </summary>
        private static void Save(ItemDrop.ItemData item, List<Word> l)
        {
            if (item == null)
            {
                return;
            }
            if (l.Count == 0)
            {
                item.m_customData.Remove(Key);
                return;
            }
            StringBuilder sb = new StringBuilder();
            foreach (Word w in l)
            {
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(((int)w.When).ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append('\t').Append(w.Uses.ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append('\t').Append(w.Fixed ? '1' : '0')
                  .Append('\t').Append(w.Text);
            }
            string key = sb.ToString();
            item.m_customData[Key] = key;
            // Bounds the cache: once it holds more than 64 strings it is emptied, which only drops
            // remembered SaidAt values.
            if (_cache.Count > 64)
            {
                _cache.Clear();
            }
            // The written string maps to the list just saved, so the next Of on this item sees the
            // same SaidAt values.
            _cache[key] = l;
        }

        /// <summary>
        /// Book size by trust level: 0 below FromLevel, equal to the level from 3 to 6, and 8 from
        /// level 7 up; level 5 gives 5 slots, and level 7 or 9 gives 8.
        /// </summary>
        internal static int Slots(ItemDrop.ItemData item)
        {
            int level = Trust.Level(item);
            if (level < FromLevel)
            {
                return 0;
            }
            if (level < 7)
            {
                return level;
            }
            return 8;
        }

        /// <summary>Present and old enough for a book.</summary>
        internal static bool Open(ItemDrop.ItemData item)
        {
            return Slots(item) > 0;
        }

        /// <summary>
        /// Reparses the word list on each call.
        /// </summary>
        internal static bool HasRoom(ItemDrop.ItemData item)
        {
            return Of(item).Count < Slots(item);
        }

        // ---- stages ---------------------------------------------------------

        internal static int Stage(Word w)
        {
            // 0 to 2 uses give stage 1, 3 to 7 give stage 2, and 8 or more give stage 3; for
            // example, 5 uses is stage 2.
            if (w.Uses >= CleanAt)
            {
                return 3;
            }
            return w.Uses < LightAt ? 1 : 2;
        }

        /// <summary>
        /// True only when the book holds at least CleanAt words and the first CleanAt of them are
        /// all stage 3; with at most 8 slots, this means a full book said clean.
        /// </summary>
        internal static bool AllClean(ItemDrop.ItemData item)
        {
            List<Word> words = Of(item);
            if (words.Count < CleanAt)
            {
                return false;
            }
            for (int i = 0; i < CleanAt; i++)
            {
                if (Stage(words[i]) < 3)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Label for a moment, with Any handled by the default branch.
        /// </summary>
        internal static string MomentName(Moment m)
        {
            switch (m)
            {
                case Moment.Greet: return Lang.T("При зустрічі");
                case Moment.Fight: return Lang.T("У бою");
                case Moment.Death: return Lang.T("Коли гинеш");
                case Moment.Food: return Lang.T("За їжею");
                case Moment.Win: return Lang.T("Після перемоги");
                case Moment.Fire: return Lang.T("Біля вогню");
                default: return Lang.T("Коли захоче");
            }
        }

        /// <summary>
        /// One-line description of a moment; the default branch again covers Any.
        /// </summary>
        internal static string MomentTip(Moment m)
        {
            switch (m)
            {
                case Moment.Greet:
                    return Lang.T("коли ти заходиш у світ або ворон повертається до тебе");
                case Moment.Fight: return Lang.T("коли починається бій");
                case Moment.Death: return Lang.T("коли ти воскресаєш після смерті");
                case Moment.Food: return Lang.T("коли ти їси або годуєш його");
                case Moment.Win: return Lang.T("коли падає бос чи звір із зірками");
                case Moment.Fire: return Lang.T("коли ви грієтесь біля вогню");
                default: return Lang.T("будь-коли сам, а часом вставить у звичайну фразу");
            }
        }

        // ---- learning -------------------------------------------------------

        /// <summary>Keep what a human can say: letters, without markup.
        /// Empty when nothing survives.</summary>
        internal static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            // Builds the text one character at a time: it drops surrogates and control characters,
            // except tab and newline, which become spaces; it drops markup characters; and it
            // collapses runs of spaces.
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                char c = ch;
                if (char.IsSurrogate(c) || char.IsControl(c))
                {
                    if (c != '\t' && c != '\n')
                    {
                        continue;
                    }
                    c = ' ';
                }
                // markup the game would render or swallow — and #/` are how links start
                if ("<>{}[]|@^~$\\/#`*_=%&".IndexOf(c) >= 0)
                {
                    continue;
                }
                // A space is skipped at the start or after another space, so "a   b" becomes "a
                // b", and the later split on single spaces yields no empty parts.
                if (c == ' ' && (sb.Length == 0 || sb[sb.Length - 1] == ' '))
                {
                    continue;
                }
                sb.Append(c);
            }
            string t = sb.ToString().Trim();
            string low = t.ToLowerInvariant();
            // Anything that looks like a web address rejects the whole text, not just that part.
            if (low.Contains("http") || low.Contains("www") || low.Contains(".com")
                || low.Contains(".net") || low.Contains(".gg"))
            {
                return "";
            }
            // Example: "Go,  home now please!" collapses to "Go, home now please!" and is cut to
            // its first three words, "Go, home now". That fits within 24 characters, keeps its
            // inner comma because only the ends are trimmed, and has 9 letters, so it is returned.
            string[] parts = t.Split(' ');
            if (parts.Length > MaxWords)
            {
                t = string.Join(" ", parts, 0, MaxWords);
            }
            if (t.Length > MaxChars)
            {
                // The character cut can split a word in the middle; TrimEnd only removes a
                // trailing space.
                t = t.Substring(0, MaxChars).TrimEnd();
            }
            // Punctuation is trimmed only at the ends and only after cutting, so a cut that lands
            // after a comma leaves no dangling comma.
            t = t.Trim(' ', ',', '.', '-', '!', '?', ':', ';');
            int letters = 0;
            foreach (char c in t)
            {
                if (char.IsLetter(c))
                {
                    letters++;
                }
            }
            // Fewer than two letters, as in "7!" or "a", counts as no word.
            return letters >= 2 ? t : "";
        }

        /// <summary>Teaches him a word. Null on success, otherwise
        /// why not.</summary>
        internal static string Teach(ItemDrop.ItemData item, string typed)
        {
            // Checks run in order: the cleaned text must be non-empty, the book must have a free
            // slot, and the word must not already be known, ignoring case. Only then is the word
            // added and saved.
            string w = Clean(typed);
            if (w.Length == 0)
            {
                return Lang.T("Це не слово. Напиши щось людське — літерами, без посилань.");
            }
            List<Word> words = Of(item);
            if (words.Count >= Slots(item))
            {
                return Lang.T("Йому вже нема куди вчити: спершу прибери одне слово в книзі (ᚨ біля імені).");
            }
            if (words.Exists(x => Same(x.Text, w)))
            {
                return Lang.T("Це слово він уже знає.");
            }
            // A new word has the Any moment, 0 uses and no fixed flag, so its first move with
            // SetMoment is free.
            words.Add(new Word { Text = w });
            Save(item, words);
            return null;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first move of a word costs nothing; once the word is Fixed, each move costs Price.
        /// </summary>
        internal static int MomentPrice(Word w)
        {
            return w.Fixed ? Price : 0;
        }

        /// <summary>
        /// After the index check it always charges Price, and removes the word only if the sparks
        /// were spent. Null means done; otherwise it returns a message.
        /// </summary>
        internal static string Forget(ItemDrop.ItemData item, int index)
        {
            List<Word> words = Of(item);
            if (index < 0 || index >= words.Count)
            {
                return Lang.T("Такого слова вже нема.");
            }
            if (!Requests.SpendSparks(item, Price))
            {
                return NoSparks();
            }
            words.RemoveAt(index);
            Save(item, words);
            return null;
        }

        internal static string SetMoment(ItemDrop.ItemData item, int index, Moment m)
        {
            List<Word> words = Of(item);
            if (index < 0 || index >= words.Count)
            {
                return Lang.T("Такого слова вже нема.");
            }
            Word w = words[index];
            // Choosing the moment the word already has does nothing and spends nothing.
            if (w.When == m)
            {
                return null;
            }
            if (!Requests.SpendSparks(item, MomentPrice(w)))
            {
                return NoSparks();
            }
            w.When = m;
            // Once you say where a word belongs, it stays there.
            w.Fixed = true;
            Save(item, words);
            return null;
        }

        /// <summary>
        /// Message shown when sparks run short, stated with Price.
        /// </summary>
        internal static string NoSparks()
        {
            return Lang.F("Потрібна {0} — їх дають виконані прохання ворона.", Lang.N(Price, Lang.S("іскорка", "іскорки", "іскорок")));
        }

        /// <summary>The last thing he caught off the air. It is held for a
        /// few days, until the player keeps it or lets it go.</summary>
        internal static string Heard(ItemDrop.ItemData item)
        {
            // Reading deletes an expired entry as a side effect, so a stale word disappears the
            // first time anything asks for it.
            if (item == null || !item.m_customData.TryGetValue(HeardKey, out string raw) || string.IsNullOrEmpty(raw))
            {
                return "";
            }
            int cut = raw.IndexOf('\t');
            if (cut < 0)
            {
                return "";
            }
            // Caught on day 10 and read on day 14, the gap of 4 exceeds 3, so the word is dropped;
            // read on day 13, it is still kept.
            if (Day - Errands.I(raw.Substring(0, cut)) > HeardKeepDays)
            {
                item.m_customData.Remove(HeardKey);
                return "";
            }
            return raw.Substring(cut + 1);
        }

        /// <summary>Keeps or drops the heard word. Keeping it teaches it —
        /// Teach refuses once the book is full. Null on success, otherwise
        /// why not.</summary>
        internal static string KeepHeard(ItemDrop.ItemData item, bool keep)
        {
            string word = Heard(item);
            if (word.Length == 0)
            {
                return null;
            }
            // If teaching fails, for example because the book is full, its message is returned and
            // the heard word stays pending, so the player can free a slot and keep it later.
            if (keep)
            {
                string no = Teach(item, word);
                if (no != null)
                {
                    return no;
                }
            }
            // Asked once: kept or let go, it is said no more.
            item.m_customData.Remove(HeardKey);
            return null;
        }

        /// <summary>Pick up on a word said near you in chat. Rare, and at
        /// most once every few days.</summary>
        internal static void OnChat(long sender, Vector3 pos, Talker.Type type, string text)
        {
            // Gates in order: a live local player; a non-empty line that is not a ping and does
            // not start with "$" or "/"; not the game's arrival line; within HearRange unless
            // shouted; past the day gate; and passing HearChance. Only then are the ravens
            // checked.
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || EnvMan.instance == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            if (type == Talker.Type.Ping || text.StartsWith("$", StringComparison.Ordinal) || text.StartsWith("/", StringComparison.Ordinal))
            {
                return;
            }
            if (Arrival(text))
            {
                return;
            }
            if (type != Talker.Type.Shout && Vector3.Distance(p.transform.position, pos) > HearRange)
            {
                return;
            }
            // With no key yet the gate is day 0, so the first catch has no wait.
            int gate = p.m_customData.TryGetValue(NextHearKey, out string g) ? Errands.I(g) : 0;
            if (Day < gate || UnityEngine.Random.value >= HearChance)
            {
                return;
            }

            // A caught word belongs to whoever is wearing a raven then. Both
            // can hear, in which case the coin decides.
            List<bool> ears = new List<bool>();
            foreach (bool m in new[] { false, true })
            {
                ItemDrop.ItemData item = Mine(p, m);
                // A raven can listen only if it is worn and active for this player, its book is
                // open, it is on the shoulder, and it holds no pending heard word.
                if (item != null && Open(item) && Shoulder.Present(p, m) && Heard(item).Length == 0)
                {
                    ears.Add(m);
                }
            }
            if (ears.Count == 0)
            {
                return;
            }

            // If the line yields no word, or the chosen raven already knows it, nothing is stored
            // and the day gate does not move, so the next line may still be caught.
            string word = Catch(text);
            if (word.Length == 0)
            {
                return;
            }
            bool munin = ears[UnityEngine.Random.Range(0, ears.Count)];
            ItemDrop.ItemData teacher = Mine(p, munin);
            if (Of(teacher).Exists(x => Same(x.Text, word)))
            {
                return;
            }

            // Stored as "day\tword" so Heard can age it out. The player gate moves HearEveryDays
            // ahead: a word caught on day 10 means nothing more is heard before day 12.
            teacher.m_customData[HeardKey] = Day.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + word;
            p.m_customData[NextHearKey] = (Day + HearEveryDays).ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The raven repeats the catch at the heaviest slur, and Say with false reports nothing
            // to Director.Spoke.
            Say(p, munin, Fill(Pick(munin ? MuninHeard : HuginHeard), Mangle(word, 1, munin)), false);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("{0} підхопив слово «{1}». Лишити чи викинути — у книзі воронів, ᚨ біля імені.", Plugin.RavenName(munin), word));
            Log(Plugin.RavenName(munin) + " caught a word from the chat: " + word);
            RavenBook.Refresh();
        }

        /// <summary>The arrival line is the game's, not our voice — never
        /// the bird's ear.</summary>
        private static bool Arrival(string text)
        {
            // Compared after trimming and ignoring case, against both the English line and the
            // localized form of the arrival token when localization is loaded.
            string t = text.Trim();
            if (string.Equals(t, "I have arrived!", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string own = Localization.instance != null ? Localization.instance.Localize("$text_player_arrived") : null;
            return !string.IsNullOrEmpty(own) && string.Equals(t, own.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The word worth keeping out of a chat line: what
        /// Clean would keep, which is what he is allowed to learn.</summary>
        private static string Catch(string text)
        {
            // Works on Clean output, so links, markup and overlong text are already gone; a text
            // Clean rejects yields a single empty part and no picks.
            string[] parts = Clean(text).Split(' ');
            // Words of three letters or more; longer ones count twice.
            List<int> picks = new List<int>();
            // Example: "the big wolves" gives picks [0, 1, 2, 2], so "wolves" is chosen half the
            // time, while a two-letter word like "is" is never picked.
            for (int i = 0; i < parts.Length; i++)
            {
                int letters = 0;
                foreach (char c in parts[i])
                {
                    if (char.IsLetter(c))
                    {
                        letters++;
                    }
                }
                if (letters >= 3)
                {
                    picks.Add(i);
                    if (parts[i].Length >= 5)
                    {
                        picks.Add(i);
                    }
                }
            }
            if (picks.Count == 0)
            {
                return "";
            }
            int at = picks[UnityEngine.Random.Range(0, picks.Count)];
            string w = parts[at];
            // With 30% chance, the next word is joined on if the pair fits MaxChars; the result is
            // cleaned again, which trims punctuation at its ends.
            if (UnityEngine.Random.value < 0.3f && at + 1 < parts.Length
                && (w + " " + parts[at + 1]).Length <= MaxChars)
            {
                w += " " + parts[at + 1];
            }
            return Clean(w);
        }

        /// <summary>
        /// The raven item worn on that side, or null when none is worn, when it is not active, or
        /// when Trust.Stranger reports it for this player.
        /// </summary>
        private static ItemDrop.ItemData Mine(Player p, bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            return item != null && p != null && Trust.Active(item) && !Trust.Stranger(item, p) ? item : null;
        }

        private static int Day
        {
            // The game day, or 0 before the environment manager exists.
            get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; }
        }

        // ---- when does he say it -------------------------------------------

        private static Word Due(ItemDrop.ItemData item, int mi, Moment m)
        {
            // Returns a random due word for the moment, or null. It checks the raven's MinGap
            // since any word first, then each word's WordGap since its own SaidAt. Only the first
            // Slots words count, so words beyond the current book size stay silent.
            if (Time.time - _lastWord[mi] < MinGap)
            {
                return null;
            }
            List<Word> all = Of(item);
            int open = Slots(item);
            List<Word> due = new List<Word>();
            for (int i = 0; i < all.Count && i < open; i++)
            {
                if (all[i].When == m && Time.time - all[i].SaidAt >= WordGap)
                {
                    due.Add(all[i]);
                }
            }
            return due.Count > 0 ? due[UnityEngine.Random.Range(0, due.Count)] : null;
        }

        /// <summary>
        /// Records a use: it stamps the raven's gap and the word's SaidAt, then reparses, finds the
        /// word by its text, increments Uses and saves. The reparse picks up this item's cached
        /// list, so the SaidAt values survive, and the log line fires only on the use that reaches
        /// CleanAt.
        /// </summary>
        private static void Said(ItemDrop.ItemData item, int mi, Word w)
        {
            w.SaidAt = _lastWord[mi] = Time.time;
            List<Word> all = Of(item);
            Word found = all.Find(x => x.Text == w.Text);
            if (found == null)
            {
                return;
            }
            found.Uses++;
            found.SaidAt = w.SaidAt;
            Save(item, all);
            if (found.Uses == CleanAt)
            {
                Log(found.Text + ": said clean now");
            }
        }

        /// <summary>A moment happened near the player. No word, no voice.</summary>
        internal static void At(Player p, bool munin, Moment m)
        {
            // A moment is voiced only if the raven is worn, active, not away and on the shoulder
            // with an open book, then passes MomentChance, the director's event voice and the hush
            // check, and finally has a due word.
            if (p == null || p.IsDead())
            {
                return;
            }
            ItemDrop.ItemData item = Mine(p, munin);
            if (item == null || !Open(item) || Trust.Away(item) || !Shoulder.Present(p, munin)) return;
            if (UnityEngine.Random.value >= MomentChance
                || !Director.May(Director.Voice.Event) || RavenSkills.Hushed(p))
            {
                return;
            }
            int mi = munin ? 1 : 0;
            Word w = Due(item, mi, m);
            if (w == null)
            {
                return;
            }
            // The line is built before Said runs, so the slur uses the stage from before this use:
            // the 8th use is still stage 2, and the 9th is clean.
            string line = Fill(Pick(Lines(munin, m)), Mangle(w.Text, Stage(w), munin));
            Said(item, mi, w);
            Say(p, munin, line, true);
        }

        /// <summary>
        /// Tries one raven chosen by a coin flip, then the other only if the first did not speak;
        /// speaking sets that raven's _lastWord to the current time, which changes the sum. At most
        /// one raven speaks per call.
        /// </summary>
        private static void AtBoth(Player p, Moment m)
        {
            bool first = UnityEngine.Random.value < 0.5f;
            float before = _lastWord[0] + _lastWord[1];
            At(p, first, m);
            if (_lastWord[0] + _lastWord[1] == before)
            {
                At(p, !first, m);
            }
        }

        /// <summary>Dropped into a shoulder line — with what he learned.
        /// Kept rare, or a learning bird starts talking all the time.</summary>
        internal static string Season(Player p, bool munin, string line)
        {
            // Returns the line unchanged unless it clears SeasonChance, is not being spoken during
            // another word line, and the raven has an open book and a due Any word. Presence and
            // the director are not checked here.
            if (_saying || p == null || string.IsNullOrEmpty(line) || UnityEngine.Random.value >= SeasonChance)
            {
                return line;
            }
            ItemDrop.ItemData item = Mine(p, munin);
            if (item == null || !Open(item))
            {
                return line;
            }
            int mi = munin ? 1 : 0;
            Word w = Due(item, mi, Moment.Any);
            if (w == null)
            {
                return line;
            }
            string said = Mangle(w.Text, Stage(w), munin);
            Said(item, mi, w);
            // Half the time the word ends the line, with "!" for Munin and "." for Hugin;
            // otherwise it opens the line followed by "!". Either way Up capitalizes it.
            return UnityEngine.Random.value < 0.5f
                ? line.TrimEnd() + " " + Up(said) + (munin ? "!" : ".")
                : Up(said) + "! " + line;
        }

        /// <summary>Said aloud from the shoulder.</summary>
        private static void Say(Player p, bool munin, string line, bool director)
        {
            // The flag stays set only while SayFromShoulder runs, and finally clears it even if
            // that call throws.
            _saying = true;
            try
            {
                RavenSkills.SayFromShoulder(p, munin, line);
            }
            finally
            {
                _saying = false;
            }
            // Only moment lines report their reading time to the director's event voice; catch,
            // try and forget lines do not.
            if (director)
            {
                Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(line));
            }
        }

        /// <summary>The player taught a word and he tries it out.</summary>
        internal static void Tried(Player p, bool munin, string word)
        {
            // Says a tried line at stage 1; {1} in the templates receives the word as taught and
            // {0} its slurred form.
            if (p == null || !Shoulder.Present(p, munin))
            {
                return;
            }
            Say(p, munin, Fill(Pick(munin ? MuninTried : HuginTried), Mangle(word, 1, munin), word), false);
        }

        internal static void Forgot(Player p, bool munin)
        {
            // Spoken only while the raven is on the shoulder; the forget lines take no word.
            if (p != null && Shoulder.Present(p, munin))
            {
                Say(p, munin, Pick(munin ? MuninForget : HuginForget), false);
            }
        }

        // ---- the world's ear -------------------------------------------------

        private static readonly bool[] _was = new bool[2];
        /// <summary>
        /// Time each raven last left the shoulder; -9999 means the first arrival always greets.
        /// </summary>
        private static readonly float[] _goneAt = { -9999f, -9999f };
        /// <summary>
        /// Scheduled greeting time per raven, or -1 when none is pending.
        /// </summary>
        private static readonly float[] _greetAt = { -1f, -1f };
        /// <summary>
        /// Next unprompted Any time per raven, or -1 until the first one is scheduled.
        /// </summary>
        private static readonly float[] _nextAny = { -1f, -1f };
        /// <summary>
        /// Time.time before which Tick skips its once-a-second work.
        /// </summary>
        private static float _slow;
        /// <summary>
        /// Last local player object seen; a different instance means a new session or a respawn.
        /// </summary>
        private static Player _player;
        /// <summary>
        /// Fight state from the previous check, used to detect when combat starts.
        /// </summary>
        private static bool _fight;
        /// <summary>
        /// Set while the player is dead and consumed on the first live tick.
        /// </summary>
        private static bool _dead;
        /// <summary>
        /// A death line stays pending until a raven is back or it times out.
        /// </summary>
        private static bool _deathOwed;
        /// <summary>
        /// Earliest time at which the pending death line may be said.
        /// </summary>
        private static float _deathAt;

        /// <summary>Watches the shoulder: arrival, a long absence, a fight,
        /// a death and the quiet moments.</summary>
        internal static void Tick()
        {
            // The death and player checks run on every call, while the raven work runs at most
            // once a second.
            Player p = Player.m_localPlayer;
            if (p == null || EnvMan.instance == null)
            {
                return;
            }

            if (p.IsDead())
            {
                _dead = true;
                return;
            }

            // A new player object resets all timers. If it follows a death, both ravens are
            // stamped as having just left, instead of the -9999 Reset leaves, so the 60 s rule
            // blocks the arrival greeting.
            if (p != _player)
            {
                _player = p;
                Reset();
                if (_dead)
                {
                    // He woke up after a death: that is no greeting.
                    _goneAt[0] = _goneAt[1] = Time.time;
                    _fight = false;
                }
            }
            // The death line is scheduled 6 to 12 s after waking.
            if (_dead)
            {
                _dead = false;
                _deathOwed = true;
                _deathAt = Time.time + UnityEngine.Random.Range(6f, 12f);
            }

            if (Time.time < _slow)
            {
                return;
            }
            _slow = Time.time + 1f;

            for (int mi = 0; mi < 2; mi++)
            {
                bool munin = mi == 1;
                ItemDrop.ItemData item = Mine(p, munin);
                // "Here" means worn, active, not away and arrived on the shoulder, whether or not
                // the book is open.
                bool here = item != null && !Trust.Away(item) && Shoulder.Arrived(p, munin);

                // A greeting is scheduled 3 to 6 s after arrival, but only if the raven was gone
                // for at least 60 s; a quick hop off and back on stays silent.
                if (here && !_was[mi] && Time.time - _goneAt[mi] >= 60f)
                {
                    _greetAt[mi] = Time.time + UnityEngine.Random.Range(3f, 6f);
                }
                if (!here && _was[mi])
                {
                    _goneAt[mi] = Time.time;
                }
                _was[mi] = here;

                if (here && item != null && Open(item))
                {
                    if (_greetAt[mi] > 0f && Time.time >= _greetAt[mi])
                    {
                        _greetAt[mi] = -1f;
                        At(p, munin, Moment.Greet);
                    }
                    // The first Any time is 0.5 to 1.2 × 840, i.e. 420 to 1008 s after the book is
                    // seen open; later ones are 0.8 to 1.3 × 840, i.e. 672 to 1092 s.
                    if (_nextAny[mi] < 0f)
                    {
                        _nextAny[mi] = Time.time + AnyEvery * UnityEngine.Random.Range(0.5f, 1.2f);
                    }
                    if (Time.time >= _nextAny[mi] && !Senses.Fight && !p.InInterior() && !p.IsSleeping()
                        && Director.May(Director.Voice.Shoulder) && !RavenSkills.Hushed(p))
                    {
                        // The timer moves on even when no word is due, so a blocked word waits a
                        // full interval rather than retrying every second.
                        _nextAny[mi] = Time.time + AnyEvery * UnityEngine.Random.Range(0.8f, 1.3f);
                        Word w = Due(item, mi, Moment.Any);
                        if (w != null)
                        {
                            string line = Fill(Pick(Lines(munin, Moment.Any)), Mangle(w.Text, Stage(w), munin));
                            Said(item, mi, w);
                            _saying = true;
                            try
                            {
                                RavenSkills.SayFromShoulder(p, munin, line);
                            }
                            finally
                            {
                                _saying = false;
                            }
                            // Reported under the shoulder voice rather than the event voice At
                            // uses, and the MomentChance roll does not apply here.
                            Director.Spoke(Director.Voice.Shoulder, RavenSpeech.ReadSeconds(line));
                        }
                    }
                }
            }

            // Only the start of Senses.Fight triggers the fight moment; staying in combat says
            // nothing more.
            bool fight = Senses.Fight;
            if (fight && !_fight)
            {
                AtBoth(p, Moment.Fight);
            }
            _fight = fight;

            // The death line waits until either raven has arrived; if none does within 120 s of
            // the due time, the line is dropped.
            if (_deathOwed && Time.time >= _deathAt)
            {
                if (Shoulder.Arrived(p, false) || Shoulder.Arrived(p, true))
                {
                    _deathOwed = false;
                    AtBoth(p, Moment.Death);
                }
                else if (Time.time - _deathAt > 120f)
                {
                    _deathOwed = false;
                }
            }
        }

        /// <summary>
        /// Eating and cozy events go to both ravens through AtBoth; other event types are ignored.
        /// </summary>
        internal static void OnEvent(Ev type)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            if (type == Ev.Eat)
            {
                AtBoth(p, Moment.Food);
            }
            else if (type == Ev.Cozy)
            {
                AtBoth(p, Moment.Fire);
            }
        }

        /// <summary>
        /// Feeding speaks only for the raven that was fed.
        /// </summary>
        internal static void OnFed(Player p, bool munin)
        {
            At(p, munin, Moment.Food);
        }

        /// <summary>
        /// Any starred or boss kill counts; At returns early when there is no local player.
        /// </summary>
        internal static void OnKill(int stars, bool boss)
        {
            if (boss || stars >= 1)
            {
                AtBoth(Player.m_localPlayer, Moment.Win);
            }
        }

        /// <summary>
        /// Clears the presence, greeting, Any and absence timers for both ravens.
        /// </summary>
        internal static void Reset()
        {
            _was[0] = _was[1] = false;
            _greetAt[0] = _greetAt[1] = -1f;
            _nextAny[0] = _nextAny[1] = -1f;
            _goneAt[0] = _goneAt[1] = -9999f;
            // Gaps stand — a restart is not a reason to cough.
        }

        // ---- the slur -------------------------------------------------------

        /// <summary>Stage 1 slurs heavily, stage 2 lightly, stage 3 is
        /// clean — though Munin still slips now and then.</summary>
        internal static string Mangle(string word, int stage, bool munin)
        {
            // A null or empty word passes through unchanged.
            if (string.IsNullOrEmpty(word))
            {
                return word;
            }
            if (stage >= 3)
            {
                // Munin keeps the words he is taught; one in five is
                // still half-clumsy, and that is on purpose.
                if (!munin || UnityEngine.Random.value >= 0.2f)
                {
                    return word;
                }
                stage = 2;
            }
            // Only the longest space-separated part is slurred, the first one on ties; if that
            // part is shorter than 3 characters, the text comes back unchanged.
            string[] parts = word.Split(' ');
            int pick = 0;
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i].Length > parts[pick].Length)
                {
                    pick = i;
                }
            }
            string w = parts[pick];
            if (w.Length < 3)
            {
                return word;
            }
            // One roll picks the variant; cut is the middle index, rounded down.
            float r = UnityEngine.Random.value;
            int cut = w.Length / 2;
            // Stage 1 with "wolves" (cut 3): below 0.35, a syllable is inserted in the middle, as
            // "wol-…-ves"; below 0.65, it keeps ceil(6 × 0.6) = 4 characters, giving "wolv…";
            // otherwise it stutters the first two letters, giving "wo-wo-wolves".
            if (stage == 1)
            {
                if (r < 0.35f)
                {
                    w = w.Substring(0, cut) + "-" + Lang.T("кррр") + "-" + w.Substring(cut);
                }
                else if (r < 0.65f)
                {
                    w = w.Substring(0, Mathf.Max(2, Mathf.CeilToInt(w.Length * 0.6f))) + "…";
                }
                else
                {
                    string head = w.Substring(0, 2);
                    w = head + "-" + head.ToLowerInvariant() + "-" + char.ToLowerInvariant(w[0]) + w.Substring(1);
                }
            }
            else
            {
                // Stage 2 with "wolves": the vowel nearest index 3 is "e" at index 4, and since
                // the kept head already ends with it, two more are added, giving "wolveees";
                // otherwise a one-letter stutter, "w-wolves", or a trailing syllable after "…".
                // With no vowel, a low roll falls through to the stutter.
                int v = Vowel(w, cut);
                if (r < 0.5f && v >= 0)
                {
                    w = w.Substring(0, v + 1) + new string(w[v], 2) + w.Substring(v + 1);
                }
                else if (r < 0.75f)
                {
                    string head = w.Substring(0, 1);
                    w = head + "-" + w;
                }
                else
                {
                    w = w + "… " + Lang.T("кра");
                }
            }
            parts[pick] = w;
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Searches outward from near at distance 0, 1, 2 and so on, checking the right side before
        /// the left; the set holds Cyrillic and Latin vowels, and -1 means none was found.
        /// </summary>
        private static int Vowel(string w, int near)
        {
            for (int i = 0; i < w.Length; i++)
            {
                int hi = near + i;
                int lo = near - i;
                if (hi < w.Length && "аеєиіїоуюяaeiouy".IndexOf(char.ToLowerInvariant(w[hi])) >= 0)
                {
                    return hi;
                }
                if (lo >= 0 && "аеєиіїоуюяaeiouy".IndexOf(char.ToLowerInvariant(w[lo])) >= 0)
                {
                    return lo;
                }
            }
            return -1;
        }

        /// <summary>
        /// Capitalizes the first character only.
        /// </summary>
        private static string Up(string s)
        {
            return string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Uniform pick; the integer Range excludes its upper bound.
        /// </summary>
        private static string Pick(string[] l)
        {
            return l[UnityEngine.Random.Range(0, l.Length)];
        }

        /// <summary>
        /// Replaces only the literal "{0}", "{1}" and so on markers; other braces in the templates,
        /// such as the choice forms, are left as they are.
        /// </summary>
        private static string Fill(string line, params string[] a)
        {
            for (int i = 0; i < a.Length; i++)
            {
                line = line.Replace("{" + i + "}", a[i] ?? "");
            }
            return line;
        }

        // ---- words for the moments ------------------------------------------

        private static string[] Lines(bool munin, Moment m)
        {
            // Any, like any value not listed, falls to the default pair.
            switch (m)
            {
                case Moment.Greet: return munin ? MuninGreet : HuginGreet;
                case Moment.Fight: return munin ? MuninFight : HuginFight;
                case Moment.Death: return munin ? MuninDeath : HuginDeath;
                case Moment.Food: return munin ? MuninFood : HuginFood;
                case Moment.Win: return munin ? MuninWin : HuginWin;
                case Moment.Fire: return munin ? MuninFire : HuginFire;
                default: return munin ? MuninAny : HuginAny;
            }
        }

        // ---- lines ----------------------------------------------------------

        private static string[] HuginAny
        {
            // Each template property builds a new array on every read, so the templates go through
            // Lang.T at the moment they are used; {0} is the slurred word.
            get
            {
                return new[] {
                    Lang.T("Кра… {0}."),
                    Lang.T("{0}. Так, я це пам'ятаю."),
                    Lang.T("До речі: {0}."),
                    Lang.T("Хм. {0}."),
                    Lang.T("Ти колись каза{в|ла}: «{0}». Я записав."),
                    Lang.T("{0}… Гарне слово."),
                };
            }
        }

        private static string[] MuninAny
        {
            get
            {
                return new[] {
                    Lang.T("{0}! Кар!"),
                    Lang.T("КАР! {0}!"),
                    Lang.T("Слухай: {0}. Ось."),
                    Lang.T("{0}, бля."),
                    Lang.T("Ги. {0}."),
                    Lang.T("{0}! Ха!"),
                };
            }
        }

        private static string[] HuginGreet
        {
            get { return new[] { Lang.T("О, ти тут. {0}!"), Lang.T("{0}! Тобто, привіт."), Lang.T("{0}. Я скучив, якщо що.") }; }
        }

        private static string[] MuninGreet
        {
            get { return new[] { Lang.T("{0}! Явил{ся|ася}."), Lang.T("О, знову ти. {0}."), Lang.T("{0}! Ну, здоров.") }; }
        }

        private static string[] HuginFight
        {
            get { return new[] { Lang.T("{0}! До бою!"), Lang.T("Увага! {0}!"), Lang.T("{0}! Тримайся!") }; }
        }

        private static string[] MuninFight
        {
            get { return new[] { Lang.T("{0}! Мочи!"), Lang.T("КАР! {0}!"), Lang.T("{0}! Рви його!") }; }
        }

        private static string[] HuginDeath
        {
            get { return new[] { Lang.T("{0}… Ну, буває."), Lang.T("Знову? {0}."), Lang.T("{0}. Я нічого не бачив.") }; }
        }

        private static string[] MuninDeath
        {
            get { return new[] { Lang.T("{0}! Ха-ха!"), Lang.T("{Здох|Здохла}. {0}."), Lang.T("{0}! Красиво лі{г|гла}.") }; }
        }

        private static string[] HuginFood
        {
            get { return new[] { Lang.T("{0}. Смачно."), Lang.T("Ням. {0}."), Lang.T("{0}… і крихту мені.") }; }
        }

        private static string[] MuninFood
        {
            get { return new[] { Lang.T("Ням! {0}!"), Lang.T("{0}! Жери швидше."), Lang.T("{0}. Ще давай.") }; }
        }

        private static string[] HuginWin
        {
            get { return new[] { Lang.T("{0}! Перемога!"), Lang.T("{0}! Я так і знав."), Lang.T("Готово. {0}!") }; }
        }

        private static string[] MuninWin
        {
            get { return new[] { Lang.T("{0}! Так йому!"), Lang.T("КАР! {0}! Лежить!"), Lang.T("{0}! Наступного!") }; }
        }

        private static string[] HuginFire
        {
            get { return new[] { Lang.T("Тепло… {0}."), Lang.T("{0}. Добре сидимо."), Lang.T("Під вогонь пасує: {0}.") }; }
        }

        private static string[] MuninFire
        {
            get { return new[] { Lang.T("{0}. І пива б."), Lang.T("Гріємось. {0}."), Lang.T("{0}… Кайф.") }; }
        }

        private static string[] HuginHeard
        {
            get { return new[] { Lang.T("{0}?"), Lang.T("Що-що? {0}? Цікаво."), Lang.T("{0}… Треба запам'ятати.") }; }
        }

        private static string[] MuninHeard
        {
            get { return new[] { Lang.T("Ги! {0}!"), Lang.T("{0}! Кар! Моє тепер."), Lang.T("Хто сказав «{0}»? Беру.") }; }
        }

        /// <summary>
        /// In the tried lines, {1} is the word as taught and {0} its slurred form, which may appear
        /// twice in one line.
        /// </summary>
        private static string[] HuginTried
        {
            get { return new[] { Lang.T("«{1}»… {0}. Здається, вийшло."), Lang.T("{0}. Ні, стривай. {0}! Навчусь."), Lang.T("Записав: «{1}». Ну, майже: {0}.") }; }
        }

        private static string[] MuninTried
        {
            get { return new[] { Lang.T("{0}! Тьху, язик зламаєш. Вивчу."), Lang.T("«{1}»? Нормально. {0}!"), Lang.T("{0}… Бля, ще раз. {0}!") }; }
        }

        private static string[] HuginForget
        {
            get { return new[] { Lang.T("Добре, забуду. Що там було…"), Lang.T("Викреслив. Не дуже й хотілось."), Lang.T("Як скажеш. Вже не пам'ятаю.") }; }
        }

        private static string[] MuninForget
        {
            get { return new[] { Lang.T("Та й хер з ним."), Lang.T("Забув. А шо було?"), Lang.T("Ну й ладно. Тупе було слово.") }; }
        }

        // ---- command --------------------------------------------------------

        internal static string Cmd(Player p, string[] a)
        {
            // An optional second argument selects the raven: "m" or "munin", "h" or "hugin". When
            // it is present the verb sits at index 2; otherwise it sits at index 1 and Hugin is
            // used.
            bool munin = a.Length > 1 && (a[1] == "m" || a[1] == "munin");
            int rest = a.Length > 1 && (a[1] == "m" || a[1] == "h" || a[1] == "munin" || a[1] == "hugin") ? 2 : 1;
            // Uses the worn item directly, without Mine's active and owner checks.
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (item == null)
            {
                return "raven words: no " + Plugin.RavenName(munin) + " on the shoulder";
            }
            string verb = a.Length > rest ? a[rest] : "";
            // Everything after the verb is joined with spaces into a single argument.
            string arg = a.Length > rest + 1 ? string.Join(" ", a, rest + 1, a.Length - rest - 1) : "";
            if (verb == "teach")
            {
                string no = Teach(item, arg);
                if (no == null)
                {
                    // On success the raven tries the cleaned word aloud; the reply shows Teach's
                    // message or the cleaned text.
                    Tried(p, munin, Clean(arg));
                }
                RavenBook.Refresh();
                return no != null ? no : ("taught: " + Clean(arg));
            }
            if (verb == "clear")
            {
                // Drops the list and any pending heard word, with no sparks charged and no slot
                // checks.
                item.m_customData.Remove(Key);
                item.m_customData.Remove(HeardKey);
                RavenBook.Refresh();
                return "words cleared";
            }
            if (verb == "sparks")
            {
                int n = Errands.I(arg, 5);
                Requests.SpendSparks(item, -n);
                RavenBook.Refresh();
                return "sparklets +" + n;
            }
            if (verb == "clean")
            {
                List<Word> l = Of(item);
                foreach (Word w in l)
                {
                    // Raises every word to at least CleanAt uses and leaves higher counts alone.
                    w.Uses = Mathf.Max(w.Uses, CleanAt);
                }
                Save(item, l);
                RavenBook.Refresh();
                return "all said clean";
            }
            if (verb == "hear")
            {
                // Clears the day gate and forces HearChance to 1, restoring it in finally. The
                // other OnChat gates still apply, and the reply shows whatever word is pending
                // afterwards.
                p.m_customData.Remove(NextHearKey);
                float odds = HearChance;
                HearChance = 1f;
                try
                {
                    OnChat(0L, p.transform.position, Talker.Type.Normal, arg);
                }
                finally
                {
                    HearChance = odds;
                }
                return "heard: " + Heard(item);
            }
            if (verb == "say")
            {
                // Clears the raven's gap and every word's SaidAt on the list Of cached, so the
                // next parse inherits -9999. Setting _nextAny to 0 keeps Tick from rescheduling
                // it, since 0 is not below 0, so Tick speaks at its next check once the other
                // conditions hold.
                _lastWord[munin ? 1 : 0] = -9999f;
                foreach (Word w in Of(item))
                {
                    w.SaidAt = -9999f;
                }
                _nextAny[munin ? 1 : 0] = 0f;
                return "next «any» word soon";
            }
            // With no known verb, lists the word count against the slots, each word with its
            // moment and uses, and the pending heard word.
            StringBuilder sb = new StringBuilder(Plugin.RavenName(munin) + ": " + Of(item).Count + "/" + Slots(item));
            foreach (Word w in Of(item))
            {
                sb.Append("\n  " + w.Text + " · " + MomentName(w.When) + " · uses " + w.Uses);
            }
            string heard = Heard(item);
            if (heard.Length > 0)
            {
                sb.Append("\n  heard: " + heard);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Logs only when the plugin instance exists.
        /// </summary>
        internal static void Log(string s)
        {
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Words: " + s);
            }
        }
    }
}
