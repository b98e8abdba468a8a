using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Resident life: the time of day, the weather, and occasional
    // remarks on what players are doing -- building, carrying,
    // fighting -- and on the land around the settler's home.
    internal static class NpcVoice
    {
        internal delegate void Source(NpcActor a, Player p, List<KeyValuePair<string, float>> themes);
        internal static readonly int KSeen = "RavenWatch_npcSeen".GetStableHashCode();
        internal static readonly List<Source> Sources = new List<Source>();

        // other mods mute lines
        internal static readonly List<Func<NpcActor, string, bool>> Mutes =
            new List<Func<NpcActor, string, bool>>();

        internal static float YouFoughtFor = 60f;
        private static readonly int WetHash = "Wet".GetStableHashCode();
        private static readonly HashSet<string> BossTrophies = new HashSet<string> {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader"
        };

        // one GetAllItems scan a frame, shared by every settler
        // asking after the same pockets
        private static int _youFrame = -1;
        private static int _youOf;
        private static string _trophy;
        private static bool _boss;
        // who crafted something you carry, and the word for that item
        private static readonly Dictionary<string, string> _made = new Dictionary<string, string>();

        // a hook for another mod that wants to answer when you
        // come back after a long absence
        internal static readonly List<Action<NpcActor, Player>> OnBack =
            new List<Action<NpcActor, Player>>();

        // a stare is answered no sooner than this again (a lever)
        internal static float StareEvery = 120f;

        // set while Concerns gathers themes
        internal static bool Asked;

        internal static float Trusted = 25f;
        internal static float DearAt = 60f;
        internal static float Dear = 1.3f;
        internal static float ToldWeighs = 0.4f;

        internal static string Weather() // "" / the cut word: storm, rain, fog, snow
        {
            EnvSetup e = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            string w = e != null && e.m_name != null ? e.m_name.ToLowerInvariant() : "";
            // Order matters: a name holding both "storm" and "rain" reads as storm, and one
            // holding both "snow" and "fog" as snow.
            if (w.Contains("storm") || w.Contains("thunder")) return "storm";
            if (w.Contains("snow")) return "snow";
            if (w.Contains("rain")) return "rain";
            if (w.Contains("mist") || w.Contains("fog")) return "fog";
            return "";
        }

        internal static string DayPart() // day / morning / evening / night
        {
            if (EnvMan.instance == null) return "day";
            if (EnvMan.IsNight()) return "night";
            float f = EnvMan.instance.GetDayFraction();
            // Splits the day fraction at 0.33 and 0.68, e.g. 0.5 is "day" and 0.7 is "evening";
            // night is checked first and overrides both.
            return f < 0.33f ? "morning" : f > 0.68f ? "evening" : "day";
        }

        // muted by their own row, or by another mod's word
        private static bool Muted(NpcActor a, string theme)
        {
            // The cheap substring test on the stored vars runs before asking for the per-theme
            // flag.
            if (Has(a, "mute_") && NpcLevers.Flag(a, "mute_" + theme)) return true;
            foreach (Func<NpcActor, string, bool> f in Mutes) if (f(a, theme)) return true;
            return false;
        }

        internal static bool Free(NpcActor a)
        {
            if (a == null || a.Mind == null || a.Mind.Asleep || NpcVitals.IsDown(a)
                || NpcTalk.With == a || a.Mind.InTalk || !NpcMind.HeldBy(a).IsNone() || Silent(a))
                return false;
            NpcMind.Plan s = a.Mind.Of(NpcMind.Layer.Scene);
            if (s != null && !s.Speaks) return false; // an anchored scene holds its voice
            // Hush blocks only when the stored text holds "hush" and the flag is set; Has is the
            // cheap check before the flag lookup.
            return !Has(a, "hush") || !NpcLevers.Flag(a, "hush");
        }

        // free to remark even mid-scene (the rain question comes
        // from the shelter) but not when asleep, down, or held
        internal static bool FreeAnywhere(NpcActor a)
        {
            if (a == null || a.Def == null || NpcVitals.IsDown(a) || NpcTalk.With == a
                || !NpcMind.HeldBy(a).IsNone() || Silent(a)) return false;
            // Any layer at or above Sleep blocks the remark, even though scenes are otherwise
            // allowed.
            if (NpcMind.LayerNow(a) >= NpcMind.Layer.Sleep) return false;
            // A settler attached to a bed stays quiet even when the sleep layer is not yet active.
            return a.Body == null || a.Body.AttachedSeen != "attach_bed";
        }

        // one inventory scan a frame, whoever is asking. What was
        // crafted is kept in _made under the crafter's name
        private static void Carried(Player p)
        {
            // The cache is keyed by frame and player together; a second player in the same frame
            // forces a fresh scan and clears what the first one left.
            if (_youFrame == Time.frameCount && _youOf == p.GetInstanceID()) return;
            _youFrame = Time.frameCount; _youOf = p.GetInstanceID();
            _trophy = null; _boss = false;
            _made.Clear();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (it == null || it.m_shared == null) continue;
                // each crafter counted once (several stacks -> one voice)
                if (!string.IsNullOrEmpty(it.m_crafterName) && !_made.ContainsKey(it.m_crafterName))
                    _made[it.m_crafterName] = NpcTalk.ItemWord(it);
                if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                bool boss = it.m_dropPrefab != null && BossTrophies.Contains(it.m_dropPrefab.name);
                // The first trophy found is kept unless a boss trophy turns up later, so a boss
                // trophy always wins over an ordinary one, and the first boss found stays.
                if (_trophy == null || (boss && !_boss)) { _trophy = NpcTalk.ItemWord(it); _boss = boss; }
            }
        }

        // the word for something YOU carry that THIS settler made,
        // found by her key or her name as the crafter; null if none
        private static string ItsMake(NpcActor a, Player p)
        {
            // A settler without a key never matches, even if her name is on a crafted item.
            if (a == null || string.IsNullOrEmpty(a.Key)) return null;
            Carried(p); string v;
            // The crafter is looked up by the settler's key first, then by her display name, so
            // either stamp on the item counts.
            return _made.TryGetValue(a.Key, out v) || _made.TryGetValue(a.Name, out v) ? v : null;
        }

        // what YOU walk in with: wet, a fight, the dark, a trophy
        private static void You(Player p, List<KeyValuePair<string, float>> themes)
        {
            // Only the local player's own status, fights and pockets are read; a remote player
            // adds nothing.
            if (p == null || p != Player.m_localPlayer) return;
            if (p.GetSEMan().HaveStatusEffect(WetHash))
                themes.Add(new KeyValuePair<string, float>("you_wet", 40f));
            // A monster hit within YouFoughtFor seconds (60 by default) counts as just having
            // fought.
            if (Time.time - Senses.HitMonsterAt < YouFoughtFor)
                themes.Add(new KeyValuePair<string, float>("you_fought", 55f));
            if (EnvMan.IsNight())
                themes.Add(new KeyValuePair<string, float>("you_night", 22f));
            Carried(p);
            if (_trophy != null)
                themes.Add(new KeyValuePair<string, float>("you_trophy", _boss ? 60f : 32f));
        }

        // what YOU walk in with, named, so THEIR line can use it;
        // and when THIS settler made something you're carrying
        internal static void YouValues(NpcActor a, Player to, Dictionary<string, string> v)
        {
            if (to == null || to != Player.m_localPlayer) return;
            Carried(to);
            if (_trophy != null) v["trophy"] = _trophy;
            string m = ItsMake(a, to); if (m != null) v["its_make"] = m;
        }

        internal static void YouMade(NpcActor a, Player p, List<KeyValuePair<string, float>> themes)
        {
            if (p != null && p == Player.m_localPlayer && ItsMake(a, p) != null)
                themes.Add(new KeyValuePair<string, float>("you_its_make", 50f));
        }

        private static bool Has(NpcActor a, string part)
        {
            ZDO z = a.Zdo;
            return z != null && NpcLocker.Text(z, NpcLevers.KVars, "").IndexOf(part, StringComparison.Ordinal) >= 0;
        }

        // whether a settler remarks at all
        internal static bool Speaks(NpcActor a)
        {
            string v = a != null && a.Def != null ? a.Def.Voice : "";
            // With no Voice set, only residents or hired settlers remark, and only when not
            // silent.
            if (v.Length == 0) return !Silent(a) && (NpcResident.Is(a) || NpcTalk.Hired(a)); // ambient backdrop
            return !v.StartsWith("quiet", StringComparison.Ordinal);
        }

        // quiet, or no Voice and not the common talk
        private static bool Silent(NpcActor a)
        {
            if (a == null || a.Def == null) return false;
            string v = a.Def.Voice;
            // Empty Voice counts as silent unless the talk id is "common"; a null Voice would
            // throw here.
            return v == "quiet" || (v.Length == 0 && a.Def.TalkId != "common");
        }

        // own-only/quiet never speak the world's words -- only their
        // sketched themes, settler to settler
        internal static bool OwnWordsOnly(NpcActor a)
        {
            return a != null && a.Def != null &&
                   (Silent(a) || a.Def.Voice.StartsWith("own", StringComparison.Ordinal));
        }

        // a Voice may limit WHICH themes a settler gets to choose
        // between: her own phrases, or the themes and groups named
        // after "mixed"
        private static bool VoiceLets(NpcActor a, string theme)
        {
            string v = a.Def != null ? a.Def.Voice : "";
            if (v.Length == 0 || v == "quiet") return true;
            if (NpcPhrases.HasOwn(a, theme)) return true; // her own have it her way
            // A Voice that is neither empty, "quiet" nor "mixed…" allows only themes she has her
            // own phrases for.
            if (!v.StartsWith("mixed", StringComparison.Ordinal)) return false; // house only
            Group g = GroupOf(theme);
            foreach (string t in v.Split(' '))
                if (t.Length > 0 && t != "mixed" && (t == theme || (g != null && t == g.Id))) return true;
            return false;
        }

        // the themes a settler could walk out with, weighted
        internal static List<KeyValuePair<string, float>> Themes(NpcActor a, Player p, bool back, bool stare)
        {
            List<KeyValuePair<string, float>> t = new List<KeyValuePair<string, float>>();
            if (back) t.Add(new KeyValuePair<string, float>("back", 100f));
            if (stare) t.Add(new KeyValuePair<string, float>("stare", 90f));
            string kind; float str;
            if (NpcFeel.Of(a, out kind, out str) && str >= 0.3f) // a feeling says it first
                t.Add(new KeyValuePair<string, float>("feel_" + kind, 65f * str));
            if (p.GetHealthPercentage() < 0.4f)
                t.Add(new KeyValuePair<string, float>("hurt", 80f));
            bool fled, won;
            // fa is taken as seconds since the fight; under 90 gives one after-fight theme. Fled
            // takes precedence over won.
            float fa = NpcMind.FoughtOf(a, out fled, out won); // just out of a fight: before small talk
            if (fa < 90f)
                t.Add(new KeyValuePair<string, float>(fled ? "after_flight" : won ? "after_fight" : "after_fight_lost", 70f));
            if (NpcHunger.IsHungry(a))
                t.Add(new KeyValuePair<string, float>("hungry", 45f));
            else if (a.Hunger != null && Time.time - a.Hunger.LastMeal < 300f)
                t.Add(new KeyValuePair<string, float>("fed", 30f));
            if (NpcResident.Is(a))
            {
                float mood = NpcToil.Mood(a);
                if (mood < 30f)
                {
                    // The reason-specific low theme is weighted 60 against 35 for the generic one,
                    // so a settler names the cause when she has a phrase for it.
                    t.Add(new KeyValuePair<string, float>(LowTheme(a), 60f)); // saying WHY they are low weighs more than the low words
                    t.Add(new KeyValuePair<string, float>("mood_low", 35f));
                }
                else if (mood > 75f) t.Add(new KeyValuePair<string, float>("mood_good", 18f));
                if (NpcToil.Tired(a) >= 70f) t.Add(new KeyValuePair<string, float>("tired", 40f));
                if (NpcToil.Leaving(a)) t.Add(new KeyValuePair<string, float>("leaving", 90f)); // the word beats the weather
                t.Add(new KeyValuePair<string, float>("neighbour", 10f));
            }
            if (a.Worker != null)
            {
                if (a.Worker.JobId == "lumber" || a.Worker.JobId == "miner")
                {
                    string lack0 = NpcHew.Lacks(a, a.Worker.JobId == "lumber");
                    // If a mining area is found, the missing tool is named; without an area the
                    // complaint is about the area itself.
                    if (lack0 != null) { Vector3 m0; t.Add(new KeyValuePair<string, float>(NpcHew.Area(a, out m0) ? (a.Worker.JobId == "lumber" ? "no_axe" : "no_pick") : "no_area", 50f)); }
                }
            }
            long at = a.Zdo != null ? NpcLocker.Long(a.Zdo, NpcResident.KSettledAt) : 0L;
            // "new_home" lasts one in-game day after settling, 1800 s when no environment manager
            // exists.
            if (at > 0 && NpcRescue.Now - at < (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f))
                t.Add(new KeyValuePair<string, float>("new_home", 35f));
            if (p.InPlaceMode())
                t.Add(new KeyValuePair<string, float>("building", 40f));
            if (p.IsEncumbered())
                t.Add(new KeyValuePair<string, float>("heavy", 35f));
            You(p, t);
            ItemDrop.ItemData wpn = p.GetCurrentWeapon();
            if (wpn != null && wpn.m_dropPrefab != null && wpn.m_dropPrefab.name.StartsWith("FishingRod", StringComparison.Ordinal))
                t.Add(new KeyValuePair<string, float>("fishing", 30f));
            if (a.Worker != null && a.Worker.JobId == "guard" && EnvMan.IsNight())
                t.Add(new KeyValuePair<string, float>("night_watch", 25f));
            string land = Land(a);
            if (land.Length > 0) t.Add(new KeyValuePair<string, float>("land_" + land, 12f));
            if (Weather().Length > 0) t.Add(new KeyValuePair<string, float>("weather", 30f));
            string day = DayPart();
            if (day != "day") t.Add(new KeyValuePair<string, float>(day, 15f));
            if (a.Worker != null && a.Worker.Works && NpcMind.LayerNow(a) == NpcMind.Layer.Job)
            {
                t.Add(new KeyValuePair<string, float>("work_" + a.Worker.JobId, 25f));
                t.Add(new KeyValuePair<string, float>("work", 10f));
            }
            if (p == Player.m_localPlayer && Trial.HasRaven(p))
                t.Add(new KeyValuePair<string, float>("raven", 12f));
            t.Add(new KeyValuePair<string, float>("other", 12f)); // a fair, always true remark
            t.Add(new KeyValuePair<string, float>("see_player", 15f));
            t.Add(new KeyValuePair<string, float>("idle", 20f));
            // A failing source is logged and skipped so one broken hook cannot silence every
            // settler.
            foreach (Source s in Sources) try { s(a, p, t); } catch (Exception e) { Npcs.Log("npc remark source: " + e.Message); }
            // Removal comes after every source, including other mods' sources, so a muted theme,
            // one with no phrase, or one her Voice forbids never survives, whoever added it.
            t.RemoveAll(x => Muted(a, x.Key) || !NpcPhrases.Has(a, x.Key) || !VoiceLets(a, x.Key));
            // Lean scales the weight after filtering. A complaint of 35 for a settler with the
            // "бурч" tone becomes 52.5, and then her Nature's factor applies on top.
            for (int i = 0; i < t.Count; i++) t[i] = new KeyValuePair<string, float>(t[i].Key, t[i].Value * Lean(a, t[i].Key));
            // Heaviest first; Tick walks this order and speaks the first theme that yields a
            // phrase.
            t.Sort((x, y) => y.Value.CompareTo(x.Value));
            return t;
        }

        // themes answered by GROUP, not exact theme. Personal groups
        // wait until the settler trusts you.
        internal sealed class Group
        {
            public string Id; public string[] Prefixes; public bool Personal;
        }
        internal static readonly List<Group> Groups = new List<Group> {
            new Group { Id = "complaint", Prefixes = new [] { "hungry", "low_", "mood_low",
                "tired", "unpaid", "no_axe", "no_pick", "no_area", "no_room", "mem_starved", "mem_unpaid", "irritated" } },
            new Group { Id = "fear", Prefixes = new [] { "feel_fright", "raid_", "after_flight",
                "after_fight_lost", "mem_fight_lost", "hurt" } },
            new Group { Id = "joy", Prefixes = new [] { "mood_good", "fed", "feel_joy",
                "after_fight", "mem_fight_won", "mem_goal_done", "mem_request_done", "paid", "arc_hidden_wins", "arc_hidden_respect", "arc_hidden_peace", "mem_promise_kept", "mem_praised_by" } },
            new Group { Id = "news", Prefixes = new [] { "mem_news_", "mem_tale_" } },
            new Group { Id = "travels", Prefixes = new [] { "mem_you_land_" } },
            new Group { Id = "place", Prefixes = new [] { "land_", "weather" } },
            new Group { Id = "past", Personal = true, Prefixes = new [] { "story_", "feel_grief",
                "mem_neighbour_left", "mem_rescued", "mem_revived" } },
            new Group { Id = "others", Personal = true, Prefixes = new [] { "mem_quarrel_", "quarrel" } },
            new Group { Id = "dream", Personal = true, Prefixes = new [] { "goal_" } }, // what they came here FOR
            new Group { Id = "line", Personal = true, Prefixes = new [] { "arc_" } },   // where her own story stands
            new Group { Id = "task", Prefixes = new [] { "task_" } },                   // what they would have you DO
            new Group { Id = "work", Prefixes = new [] { "work", "night_watch" } },
            new Group { Id = "people", Prefixes = new [] { "neighbour", "other", "feud" } },
            new Group { Id = "nature", Prefixes = new [] { "nature_" } },
            new Group { Id = "ask", Prefixes = new [] { "ask_you_" } },
            new Group { Id = "said", Prefixes = new [] { "said_" } },
            new Group { Id = "you", Prefixes = new [] { "you_" } },
            new Group { Id = "leave", Prefixes = new [] { "leaving" } },
        };

        internal static Group GroupOf(string theme)
        {
            // The first group in list order whose prefix matches wins, so order matters. "work" is
            // a prefix of every "work_" theme, and "feel_grief" must not be caught by an earlier
            // group.
            foreach (Group g in Groups) foreach (string p in g.Prefixes) if (theme.StartsWith(p, StringComparison.Ordinal)) return g;
            return null;
        }

        // how much a settler's tones and persona LEAN her toward a
        // theme's group, times what her Nature makes of that group
        internal static float Lean(NpcActor a, string theme)
        {
            Group g = GroupOf(theme);
            if (g == null) return 1f;
            HashSet<string> sk = NpcPhrases.Tones(a);
            NpcPersona ps = NpcPersona.Of(a);
            float m = 1f;
            switch (g.Id)
            {
                case "complaint": if (sk.Contains("бурч")) m *= 1.5f; if (sk.Contains("весел")) m *= 0.7f; break;
                case "joy": if (sk.Contains("весел")) m *= 1.5f; if (sk.Contains("бурч")) m *= 0.6f; break;
                case "fear": if (sk.Contains("боязк")) m *= 1.5f; if (sk.Contains("смілив")) m *= 0.7f; break;
                case "news": case "travels": case "place":
                    if (ps.Curiosity > 0.6f) m *= 1.4f; if (sk.Contains("мол")) m *= 1.2f; break;
                case "past": if (sk.Contains("стар")) m *= 1.3f; break;
                case "others": case "people": if (ps.Chatty > 0.6f) m *= 1.2f; break;
                case "work": if (ps.Diligence > 0.65f) m *= 1.3f; break;
                case "you": if (ps.Curiosity > 0.6f) m *= 1.3f; if (ps.Chatty < 0.3f) m *= 0.6f; break;
            }
            // A theme with no group keeps weight 1; a grouped one multiplies tone, persona and
            // Nature factors.
            return m * NpcNature.Lean(ps.Nature, g.Id);
        }

        // What is on her mind to say to YOU, heaviest first. The row
        // behind each is the group it belongs to -- see Groups above.
        internal sealed class Concern { public string Theme; public float Weight; public bool Personal; }
        internal static List<Concern> Concerns(NpcActor a, Player p)
        {
            List<Concern> cs = new List<Concern>();
            if (a == null || p == null) return cs;
            float liking = NpcAttitude.Of(a, p.GetPlayerID());
            bool trusted = liking >= Trusted && !NpcPatience.Angry(a);
            Asked = true;
            List<KeyValuePair<string, float>> th;
            // Asked is reset in finally so an exception inside Themes cannot leave it set for
            // later calls.
            try { th = Themes(a, p, false, false); } finally { Asked = false; }
            foreach (KeyValuePair<string, float> r in th)
            {
                Group g = GroupOf(r.Key);
                bool pers = g != null && g.Personal;
                // Personal groups are dropped outright until liking reaches Trusted (25) and the
                // settler is not angry.
                if (pers && !trusted) continue; // a personal story waits till they trust you
                // A personal theme from a settler liking you at DearAt (60) or more is raised by
                // Dear: 80 becomes 104. It is then lowered if you ignored it lately, or by
                // ToldWeighs if already told, giving 104 × 0.4 = 41.6.
                float w = r.Value * (pers && liking >= DearAt ? Dear : 1f)
                    * (NpcTalk.IgnoredLately(a, p, r.Key) ? NpcTalk.IgnoredWeighs(a) : NpcTalk.ToldLately(a, p, r.Key) ? ToldWeighs : 1f);
                cs.Add(new Concern { Theme = r.Key, Weight = w, Personal = pers });
            }
            cs.Sort((x, y) => y.Weight.CompareTo(x.Weight));
            return cs;
        }

        // the low-spirits word, set by WHY: a settler says which trouble
        // it is, instead of the shared mood_low.
        internal static string LowTheme(NpcActor a)
        {
            ZDO z = a != null ? a.Zdo : null;
            switch ((NpcToil.Why)(z != null ? NpcLocker.Int(z, NpcToil.KWhy) : 0))
            {
                case NpcToil.Why.NoBed: return "low_nobed";
                case NpcToil.Why.BedOpen: return "low_bedopen";
                case NpcToil.Why.Hungry: return "low_hungry";
                case NpcToil.Why.Starving: return "low_starving";
                case NpcToil.Why.SameFood: return "low_samefood";
                case NpcToil.Why.Tired: return "low_tired";
                case NpcToil.Why.Wet: return "low_wet";
                case NpcToil.Why.Unpaid: return "low_unpaid";
                case NpcToil.Why.NoFire: return "low_nofire";
                default: return "mood_low";
            }
        }

        private static string Land(NpcActor a)
        {
            if (WorldGenerator.instance == null || !NpcResident.Is(a)) return ""; // wilds: no land note
            switch (WorldGenerator.instance.GetBiome(NpcRules.Home(a)))
            {
                case Heightmap.Biome.Meadows: return "meadows";
                case Heightmap.Biome.BlackForest: return "forest";
                case Heightmap.Biome.Swamp: return "swamp";
                case Heightmap.Biome.Mountain: return "mountain";
                case Heightmap.Biome.Plains: return "plains";
                case Heightmap.Biome.Mistlands: return "mist";
                case Heightmap.Biome.AshLands: return "ash";
                case Heightmap.Biome.Ocean: return "sea";
                default: return "";
            }
        }

        // the face is NEW again only after an unbroken absence of
        // three quarters of a day; seen within ten minutes counts once
        private static bool Saw(NpcActor a, Player p)
        {
            ZDO z = a.Zdo;
            if (z == null) return false;
            long now = (long)NpcRescue.Now;
            long day = EnvMan.instance != null ? (long)EnvMan.instance.m_dayLengthSec : 1800L;
            string me = p.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            Dictionary<string, long> seen = new Dictionary<string, long>();
            string line = NpcLocker.Text(z, KSeen, "");
            // Rows are "playerId=seconds" joined by ';'. A row with no '=' or a number that will
            // not parse is skipped, so an empty or damaged value reads as no one seen.
            foreach (string row in line.Split(';'))
            {
                int e = row.IndexOf('=');
                if (e > 0 && long.TryParse(row.Substring(e + 1), out long t)) seen[row.Substring(0, e)] = t;
            }
            bool known = seen.TryGetValue(me, out long then);
            // Seen again within 600 s: the stamp is not refreshed, so walking in and out of range
            // does not keep pushing the absence window forward.
            if (known && now - then < 600) return false; // still in hand -- once at a time
            seen[me] = now;
            // Keeps at most six players per settler; the one seen longest ago is dropped so the
            // stored text cannot grow without bound.
            if (seen.Count > 6)
            {
                string oldest = null; long best = long.MaxValue;
                foreach (KeyValuePair<string, long> kv in seen) if (kv.Value < best) { best = kv.Value; oldest = kv.Key; }
                seen.Remove(oldest);
            }
            List<string> rows = new List<string>();
            foreach (KeyValuePair<string, long> kv in seen) rows.Add(kv.Key + "=" + kv.Value);
            NpcLocker.Put(z, KSeen, string.Join(";", rows.ToArray()));
            // A player is new again only when the time since last seen, less any clock time
            // skipped in between, exceeds three quarters of a day. With a 1800 s day that is more
            // than 1350 s of unbroken absence.
            return known && now - then - NpcClock.Skipped(then, now) > day * 3 / 4; // only an unbroken absence is "new"
        }

        internal static void Tick(NpcActor a)
        {
            if (a == null || !a.Owned || a.Mind == null || a.Def == null || Time.time < a.NextLook) return;
            // Looks around at most every 10 s, whatever happens after.
            a.NextLook = Time.time + 10f;
            Player p = Player.GetClosestPlayer(a.transform.position, 12f);
            if (p == null) return;
            if (!Speaks(a)) return;
            bool fresh = Saw(a, p);
            NpcAttitude.SawYou(a, p);
            if (fresh) NpcMemory.Remember(a, "missed", p.GetPlayerID());
            if (fresh) foreach (Action<NpcActor, Player> f in OnBack) f(a, p);
            // The stare count rises only while the player stands within 4 m and nearly still;
            // three looks in a row, about 30 s, make a stare.
            a.Stared = Utils.DistanceXZ(p.transform.position, a.transform.position) < 4f && p.GetVelocity().magnitude < 0.5f
                ? a.Stared + 1 : 0;
            bool stare = a.Stared >= 3 && Time.time >= a.StareAgain;
            // A stare resets the count and blocks the next one for StareEvery seconds.
            if (stare) { a.Stared = 0; a.StareAgain = Time.time + StareEvery; }
            // A return or a stare skips the remark cooldown; anything else waits for NextRemark.
            if (!fresh && !stare && Time.time < a.NextRemark) return;
            if (!NpcActor.FloorFree(a.transform.position, a)) return;
            // The cooldown is set before the busy checks below, so a busy settler still waits a
            // full cooldown. With Chatty 0.6 a 200 s roll becomes 200 s; with Chatty 0.1 it
            // becomes 300 s.
            a.NextRemark = Time.time + UnityEngine.Random.Range(120f, 300f) * (1.6f - NpcPersona.Of(a).Chatty); // quietness as cooldown
            if (a.Mind.NowLayer == NpcMind.Layer.Fight || !Free(a) || NpcChatter.IsTalking(a)) return;
            List<KeyValuePair<string, float>> themes = Themes(a, p, fresh, stare);
            // Drops the theme spoken last time so one settler does not repeat herself.
            themes.RemoveAll(t => t.Key == a.LastRemark); // the same sentence from the same mouth twice is a loop, not a say
            foreach (KeyValuePair<string, float> c in themes)
            {
                // Themes under 50 are each skipped with chance 0.45; themes at 50 or above are
                // never skipped, and only they are said as loud.
                if (c.Value < 50f && UnityEngine.Random.value > 0.55f) continue;
                string phrase = NpcPhrases.Compose(a, c.Key, p);
                if (string.IsNullOrEmpty(phrase)) continue;
                a.LastRemark = c.Key;
                a.Say(phrase, p, NpcActor.Voice.Unasked, c.Value >= 50f);
                return;
            }
        }
    }
}
