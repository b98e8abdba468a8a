/*
 * Schedules and plays short exchanges between the two ravens, Hugin (H) and Munin (M). Game events
 * arrive through OnEvent, Fed and NewLand. They become either timed reasons in the Reasons map, or
 * immediate moments through Fork, which may voice a talk at once or fall back to a moment line.
 * Tick runs for the local player. It expires reasons, asks Director and CanTalk for permission,
 * and lets Start try waiting reasons in priority order. Play then draws a weighted scene from
 * dialogues.txt, builds its lines with Make, shows them and broadcasts them, and OnTalk shows
 * other players' talks. Until Init sets the folder, Scenes parses the built-in Defaults instead of
 * the file.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Very occasionally the two of them begin a conversation with each other. They choose something to
    // talk about when there is something to say, never every time, and when the weather is colourful
    // they often stay with it. A boss, a loss, a dungeon, a storm.
    internal static class RavenTalk
    {
        private sealed class Step
        {
            /// <summary>
            /// True when Munin speaks this step, false for Hugin.
            /// </summary>
            public bool Munin;
            /// <summary>
            /// Pattern tag passed to the composer; its templates live in the per-raven pattern
            /// files.
            /// </summary>
            public string Tag;
            /// <summary>
            /// An optional step is spoken only if a chattiness roll passes, and the first optional
            /// step skipped or left empty ends the whole talk.
            /// </summary>
            public bool Optional;
        }

        private sealed class Scene
        {
            /// <summary>
            /// Scene name from the bracket header. It is what the recent lists store, so duplicate
            /// names across scenes share one recent-history slot.
            /// </summary>
            public string Id;
            /// <summary>
            /// Reason this scene answers. It defaults to "idle" when the header has no when= key,
            /// and is lower-cased on parse.
            /// </summary>
            public string When;
            /// <summary>
            /// Relative draw weight in Weighted, clamped to 1..20 when parsed, so a scene can never
            /// have zero chance.
            /// </summary>
            public int Weight = 1;
            /// <summary>
            /// At most MaxLines steps; extra step lines under a header are dropped while parsing.
            /// </summary>
            public readonly List<Step> Steps = new List<Step>();
        }

        /// <summary>
        /// Besides distance, this value is also read as a 30-second window by Heavy and Walked.
        /// </summary>
        internal const float HearRange = 30f;      // both of them hear this far
        internal const float SettleSeconds = 4f;   // how long they share a perch before either may speak
        /// <summary>
        /// Caps both the steps kept per scene and the lines accepted from a remote talk in OnTalk.
        /// </summary>
        internal const int MaxLines = 4;

        /// <summary>
        /// Route name shared by Register, Send and OnTalk; every client must use the same string.
        /// </summary>
        private const string RpcTalk = "RavenWatch_Talk";
        /// <summary>
        /// Key in the player's custom data holding the comma-joined ids of recently played scenes.
        /// </summary>
        private const string RecentKey = "RavenWatch_talkRecent";
        private const string FileName = "dialogues.txt";
        /// <summary>
        /// Written into the file as a "# talk rev N" marker; when the marker is missing, Init
        /// appends the default scenes the file lacks.
        /// </summary>
        private const int Revision = 6;

        /// <summary>
        /// Parsed scene cache, rebuilt by Scenes whenever the file's last write time differs from
        /// _stamp.
        /// </summary>
        private static List<Scene> _scenes;
        /// <summary>
        /// Last write time of the file when _scenes was built, or DateTime.MinValue when parsed
        /// from defaults.
        /// </summary>
        private static System.DateTime _stamp;
        private static string _dir;
        /// <summary>
        /// Earliest time Tick may try again. Push pulls it in to at most 20 seconds from now so a
        /// fresh reason is not kept waiting long.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Which raven answers when _replyAt comes due.
        /// </summary>
        private static bool _replyMunin;
        /// <summary>
        /// Last biome name seen by Crossed; null until the first biome event.
        /// </summary>
        private static string _land;
        /// <summary>
        /// Blows counted in the current chopping run; _mine is the same for mining.
        /// </summary>
        private static int _chop;
        private static int _mine;
        /// <summary>
        /// Time of the last chop blow; a gap over 180 seconds restarts the count.
        /// </summary>
        private static float _chopAt;
        private static float _mineAt;

        // A reaction can arrive from a moment that fired off a spawn, before this bench exists.
        private static readonly Dictionary<string, float> Reasons = new Dictionary<string, float>();
        /// <summary>
        /// Optional argument per reason, such as a boss name, a food or the biome left behind;
        /// removed together with its reason.
        /// </summary>
        private static readonly Dictionary<string, string> ReasonArgs = new Dictionary<string, string>();
        /// <summary>
        /// Time of the next idle talk; -1 until Tick schedules the first one.
        /// </summary>
        private static float _nextIdle = -1f;
        /// <summary>
        /// Time at which a pending reply is due; -1 when no reply is waiting.
        /// </summary>
        private static float _replyAt = -1f;

        /// <summary>
        /// Built-in dialogue file text: a "[id] when=reason" header, step lines of "H"/"M" plus a
        /// tag (with "?" for optional steps), then a blank separator. It is passed through
        /// Lang.Lines before being written or parsed.
        /// </summary>
        private static readonly string[] Defaults = new string[]
        {
            "[idle_a] when=idle", "M dlg_idle_m_open", "H dlg_idle_h_reply", "M? dlg_m_close", "",
            "[idle_b] when=idle", "H dlg_idle_h_open", "M dlg_idle_m_reply", "H? dlg_h_close", "M? dlg_m_close", "",
            "[idle_c] when=idle", "M dlg_player_m", "H dlg_player_h", "M? dlg_m_close", "",
            "[rest_a] when=rest", "H dlg_rest_h", "M dlg_rest_m", "H? dlg_h_soft", "",
            "[rest_b] when=rest", "M dlg_rest_m_open", "H dlg_rest_h_reply", "M? dlg_m_close", "",
            "[rain] when=rain", "M dlg_rain_m", "H dlg_rain_h", "M? dlg_rain_m2", "",
            "[fog] when=fog", "H dlg_fog_h", "M dlg_fog_m", "H? dlg_h_close", "",
            "[night] when=night", "M dlg_night_m", "H dlg_night_h", "M? dlg_m_close", "",
            "[boss] when=boss", "H dlg_boss_h", "M dlg_boss_m", "H? dlg_boss_h2", "",
            "[near_death] when=near_death", "M dlg_near_m", "H dlg_near_h", "M? dlg_m_close", "",
            "[death] when=death", "H dlg_death_h", "M dlg_death_m", "H? dlg_h_close", "",
            "[biome] when=biome", "H dlg_biome_h", "M dlg_biome_m", "H? dlg_h_close", "",
            "[fed_hugin] when=fed_hugin", "M dlg_jeal_m", "H dlg_jeal_h", "M? dlg_jeal_m2", "",
            "[fed_munin] when=fed_munin", "H dlg_jealM_h", "M dlg_jealM_m", "H? dlg_h_close", "",
            "[gap_h] when=gap_h", "H dlg_gap_h_brag", "M dlg_gap_m_reply", "H? dlg_h_close", "",
            "[gap_m] when=gap_m", "M dlg_gap_m_brag", "H dlg_gap_h_reply", "M? dlg_m_close", "",
            "[walk] when=walk", "M dlg_walk_m", "H dlg_walk_h", "M? dlg_m_close", "",
            "[sail] when=sail", "H dlg_sail_h", "M dlg_sail_m", "H? dlg_h_close", "",
            "[cross_h] when=cross", "H dlg_cross_h", "M dlg_cross_m_reply", "H? dlg_h_close", "",
            "[cross_m] when=cross", "M dlg_cross_m", "H dlg_cross_h_reply", "M? dlg_m_close", "",
            "[dungeon] when=dungeon", "H dlg_dun_h", "M dlg_dun_m", "H? dlg_dun_h2", "",
            "[fall] when=fall", "M dlg_fall_m", "H dlg_fall_h", "M? dlg_fall_m2", "",
            "[heavy] when=heavy", "M dlg_heavy_m", "H dlg_heavy_h", "M? dlg_heavy_m2", "",
            "[portal] when=portal", "M dlg_portal_m", "H dlg_portal_h", "M? dlg_portal_m2", "",
            "[fish] when=fish", "M dlg_fish_m", "H dlg_fish_h", "M? dlg_fish_m2", "",
            "[chop] when=chop", "H dlg_chop_h", "M dlg_chop_m", "H? dlg_chop_h2", "",
            "[mine] when=mine", "M dlg_mine_m", "H dlg_mine_h", "M? dlg_mine_m2", "",
            "[snow] when=snow", "M dlg_snow_m", "H dlg_snow_h", "M? dlg_snow_m2", "",
            "[storm] when=storm", "H dlg_storm_h", "M dlg_storm_m", "H? dlg_storm_h2", "",
            "[dawn] when=dawn", "H dlg_dawn_h", "M dlg_dawn_m", "H? dlg_dawn_h2", "",
            "[dusk] when=dusk", "M dlg_dusk_m", "H dlg_dusk_m_h", "M? dlg_dusk_m2", "",
            "[friend] when=friend", "H dlg_friend_h", "M dlg_friend_m", "H? dlg_friend_h2", "",
            "[raid] when=raid", "H dlg_raid_h", "M dlg_raid_m", "H? dlg_raid_h2", "",
            "[trade] when=trade", "M dlg_trade_m", "H dlg_trade_h", "M? dlg_trade_m2", "",
            "[ride] when=ride", "H dlg_ride_h", "M dlg_ride_m", "H? dlg_ride_h2", "",
            "[smelt] when=smelt", "M dlg_smelt_m", "H dlg_smelt_h", "M? dlg_smelt_m2", "",
            "[ferment] when=ferment", "M dlg_ferment_m", "H dlg_ferment_h", "M? dlg_ferment_m2", "",
            "[repair] when=repair", "H dlg_repair_h", "M dlg_repair_m", "H? dlg_repair_h2", "",
            "[potion] when=potion", "M dlg_potion_m", "H dlg_potion_h", "M? dlg_potion_m2", "",
            "[sit] when=sit", "H dlg_sit_h", "M dlg_sit_m", "H? dlg_sit_h2", "",
            "[cozy] when=cozy", "H dlg_cozy_h", "M dlg_cozy_m", "H? dlg_cozy_h2", "",
            "[trophy] when=trophy", "M dlg_trophy_m", "H dlg_trophy_h", "M? dlg_trophy_m2", "",
            "[trophy_hang] when=trophy_hang", "H dlg_hang_h", "M dlg_hang_m", "H? dlg_hang_h2", "",
            "[cart] when=cart", "M dlg_cart_m", "H dlg_cart_h", "M? dlg_cart_m2", "",
            "[plant] when=plant", "H dlg_plant_h", "M dlg_plant_m", "H? dlg_plant_h2", "",
            "[perch_a] when=perch", "H dlg_perch_h_open", "M dlg_perch_m_reply", "H? dlg_h_close", "",
            "[perch_b] when=perch", "M dlg_perch_m_open", "H dlg_perch_h_reply", "M? dlg_m_close", ""
        };

        /// <summary>
        /// Creates or upgrades the dialogue file in dir; any IO error is logged and the function
        /// returns, leaving Scenes to use defaults if the file is absent.
        /// </summary>
        internal static void Init(string dir)
        {
            // Stored before the try so Scenes and boss forms can use the folder even if writing
            // the file fails.
            _dir = dir;
            try
            {
                string file = System.IO.Path.Combine(dir, FileName);
                // Revision marker; its presence in the text is the only test for whether an
                // upgrade is needed.
                string rev = "# talk rev " + Revision;
                // A fresh file gets translated help comments, the marker and the full default
                // scene list.
                if (!System.IO.File.Exists(file))
                {
                    List<string> all = new List<string>();
                    all.Add(Lang.T("# Розмови Хугіна й Муніна між собою. Сцена: [назва] when=привід weight=вага, далі кроки по черзі:"));
                    all.Add(Lang.T("#   H або M — хто говорить, далі тег (його шаблони й частини — у hugin_patterns.txt / munin_patterns.txt)."));
                    all.Add(Lang.T("#   H? / M? — крок, якого може й не бути: перший пропущений закінчує розмову, тож пиши його як гарне останнє слово."));
                    all.Add(Lang.T("# Приводи: idle (просто так), rest (біля вогню), walk (довго йдемо), sail (довго пливемо), cross (перейшли в інший край), biome (уперше в новому краї),"));
                    all.Add(Lang.T("#   dungeon (підземелля), fall (падіння), heavy (перевантаження), portal, fish (риба), chop (рубка), mine (руда), snow, storm, dawn, dusk, friend (інший гравець поруч), rain, fog, night, boss, near_death, death, fed_hugin, fed_munin, gap_h, gap_m,"));
                    all.Add(Lang.T("#   perch (обидва на жердині; там же й idle, rest, rain, fog, snow, storm, night, dawn, dusk, friend, gap_h, gap_m)."));
                    all.Add(Lang.T("# Не більше 4 реплік. Файл можна правити під час гри."));
                    all.Add(rev);
                    all.AddRange(Lang.Lines(FileName, Defaults, true));
                    // UTF8Encoding(false) writes no byte-order mark.
                    System.IO.File.WriteAllLines(file, all.ToArray(), new UTF8Encoding(false));
                }
                else
                {
                    string text = System.IO.File.ReadAllText(file, Encoding.UTF8);
                    // An older file keeps the player's own edits; only default scenes whose "[id]"
                    // header text appears nowhere in it are appended.
                    if (!text.Contains(rev))
                    {
                        List<string> add = new List<string>();
                        add.Add("");
                        add.Add(rev);
                        // Stays set from a missing header through its step lines and blank
                        // separator, so a whole scene block is copied. For example, if "[storm]"
                        // is absent, its header, three steps and blank line are all appended.
                        bool miss = false;
                        foreach (string line in Lang.Lines(FileName, Defaults, true))
                        {
                            if (line.StartsWith("["))
                                miss = !text.Contains(line.Substring(0, line.IndexOf(']') + 1));
                            if (miss) add.Add(line);
                        }
                        // Appended rather than rewritten, so the existing content stays untouched;
                        // the marker goes in too, so the next start skips this.
                        System.IO.File.AppendAllText(file, "\n" + string.Join("\n", add.ToArray()) + "\n", new UTF8Encoding(false));
                    }
                }
            }
            catch (System.Exception e)
            {
                Log("Talks file: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the parsed scene list, re-reading the file only when its write time changed, so
        /// edits made during play take effect on the next talk.
        /// </summary>
        private static List<Scene> Scenes()
        {
            // With no folder set the stamp becomes MinValue and the defaults are parsed.
            string file = _dir == null ? null : System.IO.Path.Combine(_dir, FileName);
            System.DateTime stamp = file != null && System.IO.File.Exists(file)
                ? System.IO.File.GetLastWriteTimeUtc(file) : System.DateTime.MinValue;
            // Cache hit: same stamp as the last parse. A missing file matches MinValue and so also
            // stays cached.
            if (_scenes != null && stamp == _stamp) return _scenes;
            _stamp = stamp;
            string[] raw = Lang.Lines(FileName, Defaults, true);
            // If reading fails, raw keeps the defaults, while the new stamp is already stored, so
            // the file is not re-read until it changes again.
            try { if (stamp != System.DateTime.MinValue) raw = System.IO.File.ReadAllLines(file, Encoding.UTF8); }
            catch { }
            List<Scene> list = new List<Scene>();
            Scene cur = null;
            foreach (string l in raw)
            {
                string t = l.Trim();
                // Blank lines and "#" comments are skipped anywhere, including between steps.
                if (t.Length == 0 || t.StartsWith("#")) continue;
                if (t.StartsWith("["))
                {
                    int close = t.IndexOf(']');
                    // A broken header disables the following step lines until the next valid
                    // header, instead of attaching them to the previous scene.
                    if (close < 0) { cur = null; continue; }
                    cur = new Scene();
                    cur.Id = t.Substring(1, close - 1).Trim();
                    cur.When = "idle";
                    // Header options are split on spaces, semicolons or tabs; unknown keys and
                    // parts without "=" are ignored.
                    foreach (string part in t.Substring(close + 1).Split(new char[] { ' ', ';', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        int eq = part.IndexOf('=');
                        if (eq <= 0) continue;
                        string key = part.Substring(0, eq).Trim().ToLowerInvariant();
                        string val = part.Substring(eq + 1).Trim();
                        if (key == "when") cur.When = val.ToLowerInvariant();
                        else if (key == "weight")
                        {
                            // A weight that fails to parse keeps the default of 1.
                            int w; if (int.TryParse(val, out w)) cur.Weight = Mathf.Clamp(w, 1, 20);
                        }
                    }
                    list.Add(cur);
                    continue;
                }
                // Step lines before any header, or past MaxLines, are dropped.
                if (cur == null || cur.Steps.Count >= MaxLines) continue;
                string[] bits = t.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                // A speaker letter with no tag is skipped.
                if (bits.Length < 2) continue;
                string who = bits[0].ToUpperInvariant();
                // A trailing "?" marks the step optional and is stripped before the speaker check.
                bool opt = who.EndsWith("?");
                who = who.TrimEnd('?');
                if (who != "H" && who != "M" && who != "Х" && who != "М") continue; // English or Ukrainian initial
                Step s = new Step();
                // The Cyrillic М counts as Munin, and Х falls through as Hugin.
                s.Munin = who == "M" || who == "М";
                s.Tag = bits[1];
                s.Optional = opt;
                cur.Steps.Add(s);
            }
            // Scenes whose steps were all dropped could never play, so they are removed.
            list.RemoveAll(delegate (Scene s) { return s.Steps.Count == 0; });
            _scenes = list;
            return list;
        }

        // -------------------------------------------------------------- events

        internal static void Push(string reason, string arg, float minutes)
        {
            // Stores an expiry time, not a start time. For example, "boss" with 5 minutes at time
            // 100 lives until 400, and Drop then removes it.
            Reasons[reason] = Time.time + minutes * 60f;
            // A null arg clears any argument left from an earlier push of the same reason.
            if (arg != null) ReasonArgs[reason] = arg; else ReasonArgs.Remove(reason);
            if (_retryAt > Time.time + 20f) _retryAt = Time.time + 20f;
        }

        // a reason that is no longer true is taken back
        internal static void Forget(string reason)
        {
            // Removes the reason and its argument at once, so a later Push starts clean.
            Reasons.Remove(reason);
            ReasonArgs.Remove(reason);
        }

        /// <summary>
        /// Maps game events to talk reasons: some are pushed to wait for Tick, some go straight to
        /// Fork, and counted ones go through Work, Ongoing, Walked or Heavy first.
        /// </summary>
        internal static void OnEvent(Ev type, string arg, int value)
        {
            switch (type)
            {
                case Ev.Kill:   // only a boss is something for the pair to say
                    // A positive value marks a boss kill. The boss name is kept as the argument
                    // for creature forms in Make and is also passed to CrossTalk.
                    if (value > 0) { Push("boss", arg, 5f); CrossTalk.Boss(arg); }
                    break;
                case Ev.Death: Push("death", null, 30f); break;
                case Ev.NearDeath: Push("near_death", null, 4f); break;
                case Ev.Biome: Crossed(arg); break;
                case Ev.Travel: Walked(value); break;
                case Ev.Dungeon: Fork("dungeon", 10f); break;
                case Ev.Fall: Fork("fall", 5f); break;
                // Only records the time here; Through fires the moment later.
                case Ev.Portal:
                    // Do not speak at the moment of the keypress: it happens with the black screen.
                    // Speak once the teleport settles, and only then.
                    _portalAt = Time.time;
                    break;
                case Ev.Fish: Fork("fish", 15f); break;
                case Ev.Chop: Work(true); break;
                case Ev.Mine: Work(false); break;
                case Ev.Encumbered: Heavy(); break;
                // Going idle away from the keyboard throws away walked distance, so walking before
                // and after a break is not added together.
                case Ev.Afk: _walked = 0f; break;
                // Stamps the build time that Look turns into the _built flag for Fits.
                case Ev.Build: _builtAt = Time.time; break;
                case Ev.Raid: Fork("raid", 30f); break;
                case Ev.Trade: Fork("trade", 20f); break;
                case Ev.Smelt: Fork("smelt", 20f); break;
                case Ev.Ferment: Fork("ferment", 20f); break;
                case Ev.Repair: Fork("repair", 15f); break;
                case Ev.Potion: Fork("potion", 15f); break;
                case Ev.Sit: Fork("sit", 20f); break;
                case Ev.Cozy: Ongoing("cozy", 36, 15f, 30f); break;   // a steady hearth fire, not a single spark
                case Ev.Trophy: Fork("trophy", 15f); break;
                case Ev.TrophyHang: Fork("trophy_hang", 15f); break;
                case Ev.Plant: Ongoing("plant", 5, 180f, 20f); break;
                case Ev.Ride: Ongoing("ride", 12, 15f, 20f); break;
                case Ev.Cart: Ongoing("cart", 12, 15f, 20f); break;
            }
        }

        /// <summary>
        /// Reasons that make Tick ask Director for the Event voice instead of the Talk voice.
        /// </summary>
        private static readonly string[] EventReasons =
            { "boss", "death", "near_death", "biome" };
        /// <summary>
        /// Priority order in which waiting reasons are tried by Start; reasons not listed here,
        /// such as weather, are added only on idle turns.
        /// </summary>
        private static readonly string[] WaitingOrder =
            { "boss", "death", "near_death", "biome", "fed_hugin", "fed_munin", "dawn", "dusk", "sail", "walk", "cross" };

        /// <summary>
        /// Time of the last Build event; -999 so _built starts false.
        /// </summary>
        private static float _builtAt = -999f;

        // Where they crossed into and where they came from, and for how long; a coast between two
        // lands is not a crossing.
        internal static float CrossMinutes = 10f;

        /// <summary>
        /// Time of the last pushed crossing; -999 lets the first crossing through.
        /// </summary>
        private static float _crossAt = -999f;

        /// <summary>
        /// Pushes "cross" with the land left behind as its argument, for the "from" forms in Make.
        /// </summary>
        private static void Crossed(string biome)
        {
            string from = _land;
            _land = biome;
            // The first biome seen, a repeat of the same biome, or any step to or from Ocean only
            // updates _land, so a coast walk does not count as a crossing.
            if (from == null || from == biome || biome == "Ocean" || from == "Ocean") return;
            // At most one crossing per CrossMinutes: with 10, a second border within 600 seconds
            // is ignored, though _land still follows.
            if (Time.time - _crossAt < CrossMinutes * 60f) return;
            _crossAt = Time.time;
            Push("cross", from, 2f);
        }

        /// <summary>
        /// Last time each moment reason fired, shared by Fork and Moment to space repeats apart.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> MomentAt =
            new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// Chance that a moment which passes its pause is voiced at all.
        /// </summary>
        internal static float MomentChance = 0.5f;
        /// <summary>
        /// Chance that a voiced moment is tried as a two-raven talk before falling back to a single
        /// moment line.
        /// </summary>
        internal static float TalkChance = 0.5f;

        // A reason the app can show on its own, for the moment-line switches.
        internal static bool Forked(string tag)
        {
            // True for reasons that Fork can turn into a moment line.
            return System.Array.IndexOf(ForkedTags, tag) >= 0;
        }

        /// <summary>
        /// Events counted so far in the current run of each ongoing activity, paired with
        /// OngoingAt, the time of the last event in that run.
        /// </summary>
        private static readonly Dictionary<string, int> OngoingCount = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> OngoingAt = new Dictionary<string, float>();

        /// <summary>
        /// Handles a one-off moment: it waits the pause, rolls MomentChance, asks Director, then
        /// tries a talk or a moment line.
        /// </summary>
        private static void Fork(string reason, float pauseMinutes)
        {
            float at;
            float now = Time.time;
            Player p = Player.m_localPlayer;
            // Nothing is said for a player other than the one Tick is tracking, or during their
            // first 60 seconds.
            if (p == null || p != _for || now < _readyAt) return;
            if (MomentAt.TryGetValue(reason, out at) && now - at < pauseMinutes * 60f) return;
            // Stamped before the chance roll, so a failed roll still uses up the pause; with fish
            // and 15 minutes, the next fish can only try again after 900 seconds.
            MomentAt[reason] = now;
            if (UnityEngine.Random.value >= MomentChance) return;
            if (!Director.May(Director.Voice.Event)) return;
            // One moment in two is said in one breath, only when the ravens are on the shoulders;
            // the other is a line in the speech bubble, as before.
            if (UnityEngine.Random.value < TalkChance
                && !TalkBubble.Playing(p) && CanTalk(p)
                && Play(p, reason, Chattiness(reason)))
                return;
            // Reached when the talk roll fails, a bubble is playing, the ravens cannot talk, or no
            // scene played. The "heavy" reason uses the "encumbered" moment line.
            Plugin.MomentLine(reason == "heavy" ? "encumbered" : reason);
        }
        // A chop is not a reason at a time: each log begins the chop over. A job of
        // fifteen logs in a minute still calls once.
        internal static int WorkBlows = 15;

        /// <summary>
        /// Counts chopping or mining blows and forks a moment every WorkBlows blows in one run.
        /// Each blow restarts a 180-second gap, so a run of 15 logs with pauses under three minutes
        /// fires once, and a longer pause starts the count over.
        /// </summary>
        private static void Work(bool wood)
        {
            float now = Time.time;
            if (wood)
            {
                if (now - _chopAt > 180f) _chop = 0;
                _chopAt = now;
                if (++_chop >= WorkBlows) { _chop = 0; Fork("chop", 15f); }
            }
            else
            {
                if (now - _mineAt > 180f) _mine = 0;
                _mineAt = now;
                if (++_mine >= WorkBlows) { _mine = 0; Fork("mine", 15f); }
            }
        }

        /// <summary>
        /// Time of the last encumbered event; -999 so the first one is fresh.
        /// </summary>
        private static float _heavyAt = -999f;
        private static float _portalAt = -1f;   // armed with the time of the keypress; -1 when idle

        // One key press can set it off twice and carrying a pack sets it off every sweep.
        private static void Heavy()
        {
            // Fresh only if more than 30 seconds (HearRange) passed since the previous call. Every
            // call restamps, so a steady stream of events fires once at its start.
            bool fresh = Time.time - _heavyAt > HearRange;
            _heavyAt = Time.time;
            if (fresh) Fork("heavy", 10f);
        }

        /// <summary>
        /// Every reason Fork may be called with, plus "encumbered", the name Fork uses for the
        /// moment line.
        /// </summary>
        private static readonly string[] ForkedTags = new string[] { "dungeon", "fall", "heavy",
            "encumbered", "portal", "fish", "chop", "mine", "raid", "trade", "smelt", "ferment",
            "repair", "potion", "sit", "trophy", "trophy_hang", "plant", "ride", "cart", "cozy" };

        /// <summary>
        /// Called every Tick to fire the portal moment after a teleport finishes.
        /// </summary>
        private static void Through(Player p)
        {
            if (_portalAt < 0f) return;          // nothing waiting
            // While teleporting, the time keeps moving forward, so the 3-second wait counts from
            // the landing.
            if (p.IsTeleporting()) { _portalAt = Time.time; return; }   // still in it
            if (Time.time - _portalAt < 3f) return;   // it has just landed; give the screen a breath
            _portalAt = -1f;
            Fork("portal", 10f);
        }

        // Dawn and dusk are hours of day, not sunrise and sunset: the day fraction passing 0.25 and
        // then 0.75, caught once apiece, because the fraction never leaves [0,1).
        private static float _dayWas = -1f;

        /// <summary>
        /// Pushes dawn or dusk when the day fraction crosses 0.25 or 0.75 in a small forward step.
        /// </summary>
        private static void Hours()
        {
            if (EnvMan.instance == null) return;
            float f = EnvMan.instance.GetDayFraction();
            // Only steps forward smaller than 0.01 count. From 0.245 to 0.252, dawn fires; a jump
            // from 0.20 to 0.30, such as a sleep skip, or the wrap from 0.99 to 0.01, does not.
            if (_dayWas >= 0f && f > _dayWas && f - _dayWas < 0.01f)
            {
                if (_dayWas < 0.25f && f >= 0.25f) Moment("dawn", 4f, 20f);
                if (_dayWas < 0.75f && f >= 0.75f) Moment("dusk", 4f, 20f);
            }
            // The first reading after a player change (-1) only sets the baseline.
            _dayWas = f;
        }
        /// <summary>
        /// Called on arrival in a biome: the first-visit "biome" reason replaces any waiting
        /// "cross", so the two are not both said.
        /// </summary>
        internal static void NewLand(string biome)
        {
            Reasons.Remove("cross");   // the old edge being left is no longer a thing to remark on
            ReasonArgs.Remove("cross");
            Push("biome", biome, 10f);
        }

        /// <summary>
        /// Pushes a reason unless the same one fired within pauseMinutes; dawn and dusk use a
        /// 20-minute pause.
        /// </summary>
        private static void Moment(string reason, float waitMinutes, float pauseMinutes)
        {
            float at;
            if (MomentAt.TryGetValue(reason, out at) && Time.time - at < pauseMinutes * 60f) return;
            MomentAt[reason] = Time.time;
            Push(reason, null, waitMinutes);
        }

        /// <summary>
        /// Counts repeated events that arrive within gapSeconds of each other and forks once the
        /// count reaches count.
        /// </summary>
        private static void Ongoing(string reason, int count, float gapSeconds, float pauseMinutes)
        {
            float now = Time.time;
            int n;
            float last;
            // A gap longer than gapSeconds starts over, so n becomes 1 after the increment. For
            // cozy (36, 15 s), the moment needs 36 events each within 15 seconds of the last.
            if (!OngoingAt.TryGetValue(reason, out last) || now - last > gapSeconds) n = 0;
            else OngoingCount.TryGetValue(reason, out n);
            OngoingAt[reason] = now;
            if (++n >= count) { n = 0; Fork(reason, pauseMinutes); }
            // Zero is stored after a fire, so the next run counts from scratch.
            OngoingCount[reason] = n;
        }

        // Sailing counts the stretch at sea.
        internal static float SailMinutes = 4f;
        /// <summary>
        /// Seconds counted at sea: each sailing tick adds 0.5 and each tick ashore takes 1 off,
        /// never below zero. With SailMinutes 4, it takes 480 sailing ticks to reach 240.
        /// </summary>
        private static float _sailed = 0f;
        /// <summary>
        /// Snapshot of the surroundings taken by Look and read by Fits while lines are composed.
        /// </summary>
        private static bool _sky, _night, _day, _sword, _built, _woods, _wet;

        /// <summary>
        /// Refreshes the condition flags; it must run before any composition that uses Fits, as
        /// Play and Reply do.
        /// </summary>
        private static void Look()
        {
            _sky = !Senses.Underground && !Senses.Indoors;
            _night = EnvMan.IsNight();
            float f = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
            // The day runs over a wider span (0.2 to 0.82) than the dawn and dusk windows, so the
            // sun may be mentioned right up to those edges.
            _day = f >= 0.2f && f <= 0.82f;
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData w = p != null ? p.GetCurrentWeapon() : null;
            // The weapon flag is true only when the current weapon uses the Swords skill.
            _sword = w != null && w.m_shared != null && w.m_shared.m_skillType == Skills.SkillType.Swords;
            // Build events within the last 600 seconds count as building.
            _built = Time.time - _builtAt <= 600f;   // the hammer in hand, or just put away
            _woods = Woods();
            bool rain, snow, storm, fog;
            Sky(out rain, out snow, out storm, out fog);
            // Snow and fog do not count as wet; only rain and storm do.
            _wet = rain || storm;
        }

        // The pattern is there or it is not: this day's sky or this scene's place. A line that claims
        // stars afloat in a daytime storm never makes it to the air.
        private static bool Fits(string line)
        {
            // Each stem is localised through Lang.TP and matched anywhere in the line, ignoring
            // case. A line containing a stem is rejected when the flag paired with that stem does
            // not hold.
            if (Has(line, Lang.TP("зорі")) || Has(line, Lang.TP("зірк")))
            {
                if (!_sky || !_night) return false;
            }
            if (Has(line, Lang.TP("сонц")))
            {
                if (!_sky || !_day) return false;
            }
            if (Has(line, Lang.TP("мечем")) && !_sword) return false;
            if (Has(line, Lang.TP("будує")) && !_built) return false;
            // The second stem is checked with Word, so it must start a word and not sit inside
            // another.
            if (Has(line, Lang.TP("дерев")) || Word(line, Lang.TP("ліс")))
            {
                if (!_woods) return false;
            }
            // This stem is rejected while it is wet, the opposite way round from the others.
            if (Has(line, Lang.TP("дощ пішов")) && _wet) return false;
            return true;
        }

        /// <summary>
        /// Kept as one delegate instance so Patterns.Fits can be set to it and cleared again around
        /// each composition.
        /// </summary>
        private static readonly System.Func<string, bool> FitsFn = Fits;

        /// <summary>
        /// Case-insensitive substring test, also used on environment names in Sky.
        /// </summary>
        private static bool Has(string line, string word)
        {
            return line.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Tells whether trees can be around: false underground or on a ship, and true only for the
        /// biomes listed.
        /// </summary>
        private static bool Woods()
        {
            if (Senses.Underground || Senses.OnShip) return false;
            switch (Senses.Biome)
            {
                case Heightmap.Biome.Meadows:
                case Heightmap.Biome.BlackForest:
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.Plains:
                case Heightmap.Biome.Mistlands:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True if stem occurs at the start of the line or right after a non-letter. For a stem
        /// "ab", "ab cd" and "x-ab" match, but "cab" does not.
        /// </summary>
        private static bool Word(string l, string stem)
        {
            // Each search starts one character after the last hit, so every occurrence is checked.
            for (int i = l.IndexOf(stem, System.StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = l.IndexOf(stem, i + 1, System.StringComparison.OrdinalIgnoreCase))
                if (i == 0 || !char.IsLetter(l[i - 1])) return true;
            return false;
        }

        /// <summary>
        /// Adds travelled metres and pushes "walk" for 3 minutes once WalkMeters is reached, then
        /// starts over.
        /// </summary>
        private static void Walked(int meters)
        {
            // More than 30 seconds without a travel event drops the tally, so only a continuous
            // walk counts.
            if (Time.time - _walkedAt > HearRange) _walked = 0f;  // left and came back
            _walkedAt = Time.time;
            _walked += meters;
            if (_walked < WalkMeters) return;
            _walked = 0f;
            Push("walk", null, 3f);
        }
        /// <summary>
        /// Distance in metres that makes a walk worth remarking on.
        /// </summary>
        internal static float WalkMeters = 800f;
        private static float _walked = 0f;
        private static float _walkedAt = -999f;

        /// <summary>
        /// Called every Tick; it assumes half-second ticks when it counts time at sea.
        /// </summary>
        private static void Sailing(Player p)
        {
            // Going ashore drains the count instead of zeroing it, so a short stop on a jetty does
            // not lose a long voyage.
            if (!Senses.Sailing) { _sailed = Mathf.Max(0f, _sailed - 1f); return; }
            _sailed += 0.5f;   // one tick, half a second
            if (_sailed < SailMinutes * 60f) return;
            _sailed = 0f;
            Push("sail", null, 3f);
        }

        // One of them was just fed, and the other takes it as badly as words allow.
        internal static void Fed(bool munin, string food)
        {
            // The food is kept as the argument and fills the "food" slot in Make; the reason lives
            // 3 minutes.
            Push(munin ? "fed_munin" : "fed_hugin", food, 3f);
        }

        /// <summary>
        /// Time before which this player's ravens stay silent; it is set 60 seconds ahead when a
        /// new player is seen.
        /// </summary>
        private static float _readyAt = -1f;
        private static Player _for;                 // and starts over for anyone new

        // ------------------------------------------------------------ scheduling

        internal static float EveryMin = 10f;
        /// <summary>
        /// Idle talks are spaced a random 10 to 20 minutes apart by default.
        /// </summary>
        internal static float EveryMax = 20f;

        /// <summary>
        /// Per-frame driver for the local player. It handles due replies and ambient trackers, then
        /// at most one talk attempt per retry window.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (p == null) return;
            float now = Time.time;
            // A new player object resets the delay, the day tracker and all waiting reasons, so
            // nothing carries over from a previous character or session.
            if (p != _for) { _for = p; _readyAt = now + 60f; _dayWas = -1f; Reasons.Clear(); ReasonArgs.Clear(); }
            // A due reply is delivered before the bubble check below.
            if (_replyAt > 0f && now >= _replyAt) { _replyAt = -1f; Reply(p, _replyMunin); }

            // These trackers run even while a bubble is playing, so time at sea, the hour and
            // portal landings are never missed.
            Sailing(p);
            Hours();
            Through(p);

            // A line one of them is mid-way through must not be cut by the changeover for the other.
            if (TalkBubble.Playing(p)) return;

            // The first idle time is drawn lazily, once EveryMin and EveryMax settings are in
            // place.
            if (_nextIdle < 0f) _nextIdle = now + UnityEngine.Random.Range(EveryMin, EveryMax) * 60f;
            bool idle = now >= _nextIdle;
            bool wanted = idle || Reasons.Count > 0;
            // With no waiting reason and no idle due, nothing else runs; the retry gate limits
            // attempts to one every 20 seconds or so.
            if (!wanted || now < _retryAt) return;

            // Expired reasons go before the voice check, so a stale boss no longer claims the
            // Event voice.
            Drop(now);
            if (!Director.May(EventWaiting() ? Director.Voice.Event : Director.Voice.Talk))
            { _retryAt = now + 20f; return; }
            if (!CanTalk(p))
            {
                // While the ravens cannot talk, a waiting first visit to a biome retries after 10
                // seconds and anything else after 30 to 60.
                _retryAt = now + (Reasons.ContainsKey("biome") ? 10f : UnityEngine.Random.Range(30f, 60f));
                return;
            }
            bool sayIdle = now >= _nextIdle;
            // A successful talk, idle or not, pushes the next idle time a full interval away.
            if (Start(p, sayIdle)) _nextIdle = now + UnityEngine.Random.Range(EveryMin, EveryMax) * 60f;
            else if (sayIdle) _nextIdle = now + 60f;   // nothing to say right now; try again soon instead of waiting out a full interval
            _retryAt = now + 20f;
        }

        /// <summary>
        /// Removes every reason whose expiry time has passed. The keys are collected first, because
        /// removing from a Dictionary while enumerating it throws.
        /// </summary>
        private static void Drop(float now)
        {
            List<string> dead = null;
            foreach (KeyValuePair<string, float> pair in Reasons)
                if (now > pair.Value) { if (dead == null) dead = new List<string>(); dead.Add(pair.Key); }
            if (dead != null) foreach (string d in dead) { Reasons.Remove(d); ReasonArgs.Remove(d); }
        }

        /// <summary>
        /// True if a high-priority event reason is waiting.
        /// </summary>
        private static bool EventWaiting()
        {
            foreach (string r in EventReasons)
                if (Reasons.ContainsKey(r)) return true;
            return false;
        }

        /// <summary>
        /// All the conditions for the ravens to speak on their own: the tracked player, past the
        /// start delay, awake and alive, not quieted, no speech in flight, not fighting, and both
        /// ravens the player's own and settled.
        /// </summary>
        private static bool CanTalk(Player p)
        {
            if (p != _for || Time.time < _readyAt) return false;
            if (p.IsDead() || p.IsSleeping()) return false;
            if (Cozy.Quieted) return false;
            if (RavenSpeech.Has(p.gameObject)) return false;   // one of them just spoke; give it a moment
            // Not mid-fight; Senses is ready only after the whole world and player have
            // joined, hence the fallback.
            if (Senses.Ready ? (Senses.Fight || Senses.Attacking || Senses.Swimming || Senses.Health01 < 0.35f)
                : BaseAI.HaveEnemyInRange(p, p.transform.position, 25f))
                return false;
            // Only our ravens may speak.
            if (!Yours(p, RavenSeat.On(p, false)) || !Yours(p, RavenSeat.On(p, true))) return false;
            // They have to have settled first.
            if (!Shoulder.Settled(p, false, SettleSeconds) || !Shoulder.Settled(p, true, SettleSeconds)) return false;
            return true;
        }

        /// <summary>
        /// A raven counts only if seated, active, not away, and not a stranger to this player.
        /// </summary>
        private static bool Yours(Player p, ItemDrop.ItemData r)
        {
            return r != null && Trust.Active(r) && !Trust.Away(r) && !Trust.Stranger(r, p);
        }

        /// <summary>
        /// Tries reasons in order until one scene plays. It returns true on success, and the played
        /// reason is then removed.
        /// </summary>
        private static bool Start(Player p, bool idle)
        {
            List<string> order = new List<string>();
            foreach (string r in WaitingOrder)
                if (Reasons.ContainsKey(r)) order.Add(r);
            if (idle)
            {
                // The sky and the hour are spoken of only when someone said nothing else.
                bool rain, snow, storm, fog;
                Sky(out rain, out snow, out storm, out fog);
                if (storm) order.Add("storm");
                if (snow) order.Add("snow");
                if (rain) order.Add("rain");
                if (Friend(p) != null) order.Add("friend");  // beside another keeper: towards them, not about them
                if (fog) order.Add("fog");
                if (EnvMan.IsNight() && !Senses.Underground) order.Add("night");
                // One of them the other's right hand, at a level apart between them.
                int al = Trust.Level(RavenSeat.On(p, false));
                int bl = Trust.Level(RavenSeat.On(p, true));
                // A trust level gap of two or more adds a brag scene for the stronger raven.
                // Levels 5 and 3 give gap_h; 3 and 4 give neither.
                if (al - bl >= 2) order.Add("gap_h"); else if (bl - al >= 2) order.Add("gap_m");
                // Idle comes last, so it is the fallback that is always tried on an idle turn.
                order.Add("idle");
            }

            // Waiting moments go in their order; the sky, a friend and a trust gap are tried only
            // now and then, unless nothing comes after them.
            foreach (string r in order)
            {
                // A jealous moment is moot once the other one has been fed today too.
                if (r == "fed_hugin" && Trust.FedToday(RavenSeat.On(p, true))) { Reasons.Remove(r); continue; }
                // fed_hugin is dropped when Munin (seat true) was also fed today, and fed_munin
                // when Hugin was.
                if (r == "fed_munin" && Trust.FedToday(RavenSeat.On(p, false))) { Reasons.Remove(r); continue; }
                // The reason may have stopped being true while it waited.
                if (!StillTrue(p, r)) { Reasons.Remove(r); ReasonArgs.Remove(r); continue; }
                // Ambient reasons get a 60 percent roll each, except the last in the list; event
                // reasons are tried every time. On an idle turn the last entry is "idle", so the
                // weather can be skipped in favour of plain chat.
                if (UnityEngine.Random.value <= 0.6f || r == order[order.Count - 1]
                    || (r != "rain" && r != "fog" && r != "night" && r != "snow" && r != "storm"
                    && r != "friend" && r != "gap_h" && r != "gap_m"))
                {
                    // A reason whose scenes all fail stays waiting until it expires.
                    if (Play(p, r, Chattiness(r))) { Reasons.Remove(r); ReasonArgs.Remove(r); return true; }
                }
            }
            return false;
        }

        // The sky is only spoken of out of doors and above ground.
        private static void Sky(out bool rain, out bool snow, out bool storm, out bool fog)
        {
            // Uses the current state from Senses.
            Sky(Senses.Underground, Senses.Indoors, Senses.Biome, out rain, out snow, out storm, out fog);
        }

        /// <summary>
        /// Turns the current environment's name into four flags by matching words in it, ignoring
        /// case. Nothing is set when no environment manager exists or the player is underground.
        /// </summary>
        internal static void Sky(bool underground, bool roofed, Heightmap.Biome biome, out bool rain, out bool snow, out bool storm, out bool fog)
        {
            rain = snow = storm = fog = false;
            if (EnvMan.instance == null || underground) return;
            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            string name = env == null || env.m_name == null ? "" : env.m_name;
            // Ash-like surroundings suppress rain and fog.
            bool ash = biome == Heightmap.Biome.AshLands || Has(name, "ash") || Has(name, "cinder");
            snow = Has(name, "snow");
            // A name with both snow and storm counts as snow only, unless it also names thunder.
            storm = Has(name, "thunder") || (Has(name, "storm") && !snow);
            // A roof hides rain but not snow, storm or fog.
            rain = !ash && !snow && !roofed && Has(name, "rain");
            fog = !ash && (Has(name, "mist") || Has(name, "fog"));
        }

        /// <summary>
        /// Checks, just before playing, whether a waiting reason still matches the world; reasons
        /// not listed stay true.
        /// </summary>
        private static bool StillTrue(Player p, string reason)
        {
            string arg;
            ReasonArgs.TryGetValue(reason, out arg);
            switch (reason)
            {
                // Dawn and dusk must still be within their windows and above ground.
                case "dawn": case "dusk": return HourFits(reason) && !Senses.Underground;
                case "biome": return arg == null || Here(p) == arg;
                // A crossing is moot once the player is back in the land they left, or at sea.
                case "cross": return arg == null || (Here(p) != arg && Here(p) != "Ocean");
                case "sail": return p.GetStandingOnShip() != null;
                // A walk counts only if travel was reported within the last 60 seconds and the
                // player is not on a ship.
                case "walk": return Time.time - _walkedAt < 60f && p.GetStandingOnShip() == null;
            }
            return true;
        }

        /// <summary>
        /// Biome enum name, matching the strings kept as biome and cross arguments.
        /// </summary>
        private static string Here(Player p) { return p.GetCurrentBiome().ToString(); }

        /// <summary>
        /// Windows around the crossing points: dawn 0.22 to 0.34 and dusk 0.72 to 0.84, so a dawn
        /// pushed at 0.25 stays true for about an eighth of a day.
        /// </summary>
        private static bool HourFits(string reason)
        {
            if (EnvMan.instance == null) return false;
            float f = EnvMan.instance.GetDayFraction();
            return reason == "dawn" ? (f >= 0.22f && f < 0.34f) : (f >= 0.72f && f < 0.84f);
        }

        // The nearest other player within 20 metres.
        private static Player Friend(Player p)
        {
            // Starts at 20 metres, so only a player strictly closer is returned; dead and flagged
            // players are skipped.
            Player best = null; float bd = 20f;
            foreach (Player f in Player.GetAllPlayers())
            {
                if (f == null || f == p || f.IsDead()) continue;
                if (Shadow.Flagged(f)) continue;   // behind the veil
                float d = Vector3.Distance(f.transform.position, p.transform.position);
                if (d < bd) { bd = d; best = f; }
            }
            return best;
        }

        // The chance that an optional step is spoken.
        private static float Chattiness(string reason)
        {
            // Each optional step gets its own roll against this value, so two optional steps both
            // pass with the square: at 0.55 about 30 percent, at 0.75 about 56 percent. Reasons
            // not listed use 0.35.
            switch (reason)
            {
                case "rest": return 0.75f;
                case "idle": case "night": case "rain": case "fog": return 0.55f;
                case "gap_h": case "gap_m": case "fed_hugin": case "fed_munin": return 0.5f;
                case "walk": case "sail": return 0.6f;
                case "cross": return 0.5f;
                case "heavy": case "fall": case "portal": return 0.4f;
                case "dungeon": case "fish": case "chop": case "mine":
                case "snow": case "storm": case "dawn": case "dusk": case "friend": return 0.5f;
                case "raid": case "trade": case "ride":
                case "smelt": case "ferment": case "repair":
                case "potion": case "sit": case "cozy": case "trophy": case "trophy_hang":
                case "cart": case "plant": return 0.5f;
                default: return 0.35f;
            }
        }

        // By the fire, now and then.
        internal static float FiresideChance = 0.4f;

        /// <summary>
        /// Fireside hook: after the chance roll and the talk checks it plays a rest scene. It
        /// returns true only if a scene played.
        /// </summary>
        internal static bool Fireside(Player p)
        {
            if (UnityEngine.Random.value > FiresideChance || TalkBubble.Playing(p) || !CanTalk(p)) return false;
            return Play(p, "rest", Chattiness("rest"));
        }

        // -------------------------------------------------- prompt-answer echoes

        // About one in three: the raven is answered about its thought.
        internal static float ReactChance = 0.35f;   // Chance to react to a thought

        // A raven's words, once they are in the air: the other one sometimes has something to say
        // about them, a few seconds later.
        internal static void AfterThought(Player p, bool munin, string line)
        {
            // Replies go only to the local player's own raven lines, and only at the ReactChance
            // rate.
            if (p == null || UnityEngine.Random.value > ReactChance) return;
            ItemDrop.ItemData other = RavenSeat.On(p, !munin);
            // The answering raven must be seated, active, present and not hostile; strangers are
            // allowed here, unlike in CanTalk.
            if (other == null || !Trust.Active(other) || Trust.Away(other) || Trust.Hostile(other)) return;
            if (!Shoulder.Settled(p, !munin, 1f)) return;
            _replyMunin = !munin;
            // The delay is 60 percent of the reading time, kept between 2.5 and 7 seconds. A
            // 5-second line is answered after 3 seconds; a 20-second line after 7.
            _replyAt = Time.time + Mathf.Clamp(RavenSpeech.ReadSeconds(line) * 0.6f, 2.5f, 7f);
        }

        /// <summary>
        /// Delivers a scheduled reply; it checks that the raven is still seated and settled, since
        /// time has passed.
        /// </summary>
        private static void Reply(Player p, bool munin)
        {
            if (Plugin.Instance == null || RavenSeat.On(p, munin) == null || !Shoulder.Settled(p, munin, 0f)) return;
            Look();
            // The line filter is set only for this one composition and cleared in finally, even if
            // composing throws.
            Patterns.Fits = FitsFn;
            string line;
            try { line = Plugin.Instance.ComposeTagged(p, munin, munin ? "dlg_react_m" : "dlg_react_h"); }
            finally { Patterns.Fits = null; }
            if (!string.IsNullOrEmpty(line)) RavenSkills.SayFromShoulder(p, munin, line);
        }

        /// <summary>
        /// Handler for a manual talk command. It returns a localised status message instead of
        /// throwing.
        /// </summary>
        internal static string Force(Player p, string reason)
        {
            if (p == null) return Lang.T("Нема гравця.");
            if (reason == "react")
            {
                // "react" skips the raven checks and schedules a reply from a random raven half a
                // second later, delivered by Tick.
                _replyMunin = UnityEngine.Random.value < 0.5f;
                _replyAt = Time.time + 0.5f;
                return Lang.F("Відповідь на думку від {0}", Plugin.RavenName(_replyMunin));
            }
            if (RavenSeat.On(p, false) == null || RavenSeat.On(p, true) == null)
                return Lang.T("Для розмови потрібні обидва ворони на плечах.");
            if (TalkBubble.Playing(p)) return Lang.T("Вони вже розмовляють.");
            // "any" tries each distinct reason present in the scene file in random order until one
            // plays.
            if (reason == "any")
            {
                List<string> whens = new List<string>();
                foreach (Scene s in Scenes())
                    if (!whens.Contains(s.When)) whens.Add(s.When);
                while (whens.Count > 0)
                {
                    string w = whens[UnityEngine.Random.Range(0, whens.Count)];
                    whens.Remove(w);
                    if (Play(p, w, Chattiness(w))) return Lang.F("Розмова: {0}", w);
                }
                return Lang.T("Жодна сцена зараз не підійшла.");
            }
            // Forcing skips CanTalk, Director and StillTrue; only the seat and bubble checks above
            // apply.
            if (Play(p, reason, Chattiness(reason))) return Lang.F("Розмова: {0}", reason);
            return Lang.F("Нема сцени для «{0}». Приводи: idle, rest, walk, sail, cross, dungeon, fall, heavy, portal, fish, chop, mine, snow, storm, dawn, dusk, friend, rain, fog, night, boss, near_death, death, biome, fed_hugin, fed_munin, gap_h, gap_m, а також react (відповідь на думку) і any (будь-яка).", reason);
        }

        // -------------------------------------------------------------- talking

        private static bool Play(Player p, string reason, float chatty)
        {
            // Plays one scene for reason. It returns false when no scene could be built, leaving
            // the caller to try something else.
            if (Plugin.Instance == null) return false;
            // Flags are refreshed first, so Fits judges lines against the present moment.
            Look();
            List<Scene> pick = new List<Scene>();
            List<Scene> all = Scenes();
            List<string> recent = Recent(p);
            foreach (Scene s in all)
                if (s.When == reason && !recent.Contains(s.Id)) pick.Add(s);
            if (pick.Count == 0)
                foreach (Scene s in all) if (s.When == reason) pick.Add(s);  // every scene heard lately: more than one for this moment, heard often is unavoidable
            while (pick.Count > 0)
            {
                // Drawn without replacement, so a scene that fails to build is not drawn again for
                // this call.
                Scene scene = Weighted(pick);
                pick.Remove(scene);
                List<TalkBubble.Line> lines = Make(p, scene, reason, chatty);
                if (lines != null)
                {
                    // Recorded only on success, so failed attempts do not count as heard.
                    Remember(p, scene.Id);
                    TalkBubble.Play(p, lines, true);
                    Send(p, lines);
                    float said = 0f;
                    foreach (TalkBubble.Line l in lines) said += TalkBubble.Pace(l.Text);
                    // The Director is told how long the talk runs: the sum of the paces of its
                    // lines plus 2 seconds, under the Event voice for urgent reasons and the Talk
                    // voice otherwise.
                    Director.Spoke(reason == "boss" || reason == "death" || reason == "near_death"
                        || reason == "biome" || reason == "heavy" || reason == "fall" || reason == "portal"
                        || reason == "dungeon" ? Director.Voice.Event : Director.Voice.Talk, said + 2f);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Weighted draw. With weights 1, 3 and 1, the total is 5 and pick is 0 to 4: 0 gives the
        /// first scene, 1 to 3 the second, and 4 the third.
        /// </summary>
        private static Scene Weighted(List<Scene> list)
        {
            int total = 0;
            foreach (Scene s in list) total += s.Weight;
            int pick = UnityEngine.Random.Range(0, total);
            foreach (Scene s in list)
            {
                pick -= s.Weight;
                if (pick < 0) return s;
            }
            return list[0];
        }

        /// <summary>
        /// Builds the lines for one scene. It returns null if a required step gives no text, the
        /// friend is gone, or fewer than two lines result.
        /// </summary>
        private static List<TalkBubble.Line> Make(Player p, Scene s, string reason, float chatty)
        {
            List<TalkBubble.Line> lines = new List<TalkBubble.Line>();
            // Composer.Extra is shared state; it is cleared before and after, so slot values never
            // leak between talks.
            Composer.Extra.Clear();
            string arg;
            ReasonArgs.TryGetValue(reason, out arg);
            Patterns.Fits = FitsFn;
            try
            {
                if (reason == "boss" && !string.IsNullOrEmpty(arg) && _dir != null)
                    Composer.CreatureForms(_dir, Composer.Extra, "boss", arg);
                if (reason == "fed_hugin" || reason == "fed_munin")
                    Composer.Extra["food"] = string.IsNullOrEmpty(arg) ? Lang.T("Їжа") : arg;
                if (reason == "cross") Composer.BiomeForms(Composer.Extra, "from", arg);
                if (reason == "friend")
                {
                    Player other = Friend(p);
                    // The friend may have walked off since the reason was chosen; the finally
                    // block still clears the shared state.
                    if (other == null) return null;
                    Composer.Extra["friend"] = other.GetPlayerName();
                }
                string want = null;
                foreach (Step step in s.Steps)
                {
                    if (lines.Count >= MaxLines) break;
                    // The first optional step that fails its roll ends the talk; later steps are
                    // not reached.
                    if (step.Optional && UnityEngine.Random.value > chatty) break;
                    // One step's reply steers the next.
                    Patterns.ThreadWant = want;
                    string text = null;
                    // Up to four attempts to avoid repeating three words already said. The last
                    // attempt is kept even if it still echoes.
                    for (int t = 0; t < 4; t++)
                    {
                        text = Plugin.Instance.ComposeTagged(p, step.Munin, step.Tag);
                        if (string.IsNullOrEmpty(text) || !Echoes(text, lines)) break; // answer with something newer
                    }
                    // The first thread a step reports is kept and steers every later step.
                    if (want == null && Patterns.ThreadGot != null) want = Patterns.ThreadGot;
                    if (string.IsNullOrEmpty(text))
                    {
                        if (step.Optional) break;   // an empty pattern list ends it, rather than being spoken
                        return null;                // the whole scene falls away with it
                    }
                    lines.Add(new TalkBubble.Line { Munin = step.Munin, Text = Grammar.Fix(text, p) });
                }
            }
            finally
            {
                Composer.Extra.Clear();
                Patterns.ThreadWant = null;
                Patterns.Fits = null;
            }
            // A single line is not a conversation, so a scene that ends after one line is dropped
            // and the caller tries another.
            return lines.Count >= 2 ? lines : null;   // a talk is two at least, or not at all
        }

        /// <summary>
        /// Splits into lower-case words made of letters and apostrophes (ASCII and U+2019), so
        /// punctuation does not break echo matches.
        /// </summary>
        private static string[] Words(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            char c;
            string t = s.ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                c = t[i];
                b.Append(char.IsLetter(c) || c == '\'' || c == (char)8217 ? c : ' ');
            }
            return b.ToString().Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        // Three words in a row already said in this talk read as padding.
        private static bool Echoes(string line, List<TalkBubble.Line> said)
        {
            // The first line of a talk cannot echo anything.
            if (said.Count == 0) return false;
            string[] w = Words(line);
            for (int i = 0; i + 2 < w.Length; i++)
            {
                // The spaces around each window mean only whole words match. "the wind turns cold"
                // echoes an earlier "wind turns cold tonight", but "a wind turn" does not match
                // "windturn".
                string three = " " + w[i] + " " + w[i + 1] + " " + w[i + 2] + " ";
                foreach (TalkBubble.Line prev in said)
                    if ((" " + string.Join(" ", Words(prev.Text)) + " ").Contains(three))
                        return true;
            }
            return false;
        }
        /// <summary>
        /// Reads the recent scene ids from the player's custom data, so the history persists with
        /// that data; no entry gives an empty list.
        /// </summary>
        private static List<string> Recent(Player p)
        {
            string s;
            List<string> list = new List<string>();
            if (p.m_customData.TryGetValue(RecentKey, out s)) list.AddRange(s.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
            return list;
        }

        /// <summary>
        /// Moves id to the end and keeps the last eight. Replaying a scene refreshes its place
        /// instead of adding it twice.
        /// </summary>
        private static void Remember(Player p, string id)
        {
            List<string> list = Recent(p);
            list.Remove(id);
            list.Add(id);
            while (list.Count > 8) list.RemoveAt(0);
            p.m_customData[RecentKey] = string.Join(",", list.ToArray());
        }

        // ------------------------------------------------------------ other players

        internal static void Register()
        {
            // Registers the talk route handler; Send's messages are handled only after this runs.
            ZRoutedRpc.instance.Register<ZPackage>(RpcTalk, OnTalk);
        }

        // A line that asks something: it ends in a question mark, closing quotes and dots aside.
        internal static bool Asks(string line)
        {
            // Trailing spaces, quotes, closing brackets, ellipses and dots are stripped before the
            // test, so "Really?»" and "Why?.." both count as questions.
            return !string.IsNullOrEmpty(line) && line.TrimEnd(' ', '"', '»', '…', '.', ')').EndsWith("?");
        }

        /// <summary>
        /// Broadcasts a played talk to everyone; the field order must match the reads in OnTalk.
        /// </summary>
        internal static void Send(Player p, List<TalkBubble.Line> lines)
        {
            // Nothing is sent outside a network session.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetZDOID());
            pkg.Write(p.transform.position);
            pkg.Write(lines.Count);
            foreach (TalkBubble.Line l in lines)
            {
                pkg.Write(l.Munin);
                pkg.Write(l.Text);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTalk, pkg);
        }

        /// <summary>
        /// Shows another player's talk above that player. The sender's own copy is ignored, since
        /// Play has already shown it locally.
        /// </summary>
        private static void OnTalk(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            if (me == null || sender == ZDOMan.GetSessionID()) return;
            ZDOID id = pkg.ReadZDOID();
            Vector3 at = pkg.ReadVector3();
            // At most MaxLines lines are read. A longer packet has its extra lines left unread, so
            // a bad count cannot build a huge list.
            int n = Mathf.Min(pkg.ReadInt(), MaxLines);
            List<TalkBubble.Line> lines = new List<TalkBubble.Line>();
            for (int i = 0; i < n; i++)
                lines.Add(new TalkBubble.Line { Munin = pkg.ReadBool(), Text = pkg.ReadString() });
            // The distance test comes after reading the packet; talks from more than 100 metres
            // away are dropped.
            if (Vector3.Distance(me.transform.position, at) > 100f) return;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == me || o.GetZDOID() != id) continue;
                if (Shadow.Flagged(o)) break;   // the other keeper's veil hides their bubble too
                // The false flag marks a remote copy, unlike the true passed in Play.
                TalkBubble.Play(o, lines, false);
                break;
            }
        }

        /// <summary>
        /// Writes to the plugin log only when the plugin instance exists.
        /// </summary>
        private static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log(s);
        }

        // The perch-talk scene: both ravens talking on a perch. Reason "perch"; the other
        // reasons are the ordinary idle scenes.
        // recent: ids this stream heard lately, kept up to date and at most six long.
        internal static readonly string[] PerchReasons = new string[]
            { "perch", "idle", "rest", "rain", "fog", "snow", "storm", "night",
              "dawn", "dusk", "friend", "gap_h", "gap_m" };

        /// <summary>
        /// Builds a talk for ravens on a perch, with no player involved. Levels, name, gender,
        /// friend and voices come from the caller, and composition goes through
        /// Composer.ComposePerch. It returns null on an unknown reason or when no scene yields two
        /// lines.
        /// </summary>
        internal static List<TalkBubble.Line> PerchTalk(string reason, int levelH, int levelM,
            string name, bool female, string friend, List<string> recent, int voiceH = -1, int voiceM = -1)
        {
            if (Plugin.Instance == null || System.Array.IndexOf(PerchReasons, reason) < 0) return null;
            // A friend scene needs a name to address.
            if (reason == "friend" && string.IsNullOrEmpty(friend)) return null;
            string dir = Plugin.Instance.PhraseDir;

            List<Scene> pick = new List<Scene>();
            foreach (Scene s in Scenes())
                if (s.When == reason && (recent == null || !recent.Contains(s.Id))) pick.Add(s);
            if (pick.Count == 0)
                foreach (Scene s in Scenes()) if (s.When == reason) pick.Add(s);  // every scene heard lately: more than one for this moment, heard often is unavoidable

            Dictionary<string, string> extra = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(friend)) extra["friend"] = friend;
            // "perch" uses idle chattiness, since it has no entry of its own.
            float chatty = Chattiness(reason == "perch" ? "idle" : reason);
            while (pick.Count > 0)
            {
                Scene scene = Weighted(pick);
                pick.Remove(scene);
                List<TalkBubble.Line> lines = new List<TalkBubble.Line>();
                string want = null; bool ok = true;
                try
                {
                    foreach (Step step in scene.Steps)
                    {
                        if (lines.Count >= MaxLines) break;
                        if (step.Optional && UnityEngine.Random.value > chatty) break;
                        // The thread steers later steps as in Make; it is reset in finally for
                        // each scene tried.
                        Patterns.ThreadWant = want;
                        string text = null;
                        // The same four-try echo avoidance as in Make; the last attempt is kept.
                        for (int t = 0; t < 4; t++)
                        {
                            text = Composer.ComposePerch(dir, step.Munin, step.Tag, step.Munin ? levelM : levelH, name, female, extra,
                                step.Munin ? voiceM : voiceH);
                            if (string.IsNullOrEmpty(text) || !Echoes(text, lines)) break;
                        }
                        if (want == null && Patterns.ThreadGot != null) want = Patterns.ThreadGot;
                        // A missing required line marks the scene as failed, so the next weighted
                        // draw is tried.
                        if (string.IsNullOrEmpty(text)) { if (step.Optional) break; ok = false; break; }
                        lines.Add(new TalkBubble.Line { Munin = step.Munin, Text = text });
                    }
                }
                finally { Patterns.ThreadWant = null; }
                if (!ok || lines.Count < 2) continue;
                // The caller's list is updated in place, moved to the end and cut to the six most
                // recent.
                if (recent != null)
                {
                    recent.Remove(scene.Id);
                    recent.Add(scene.Id);
                    while (recent.Count > 6) recent.RemoveAt(0);
                }
                return lines;
            }
            return null;
        }
    }
}
