/*
 * Runs the quirks of each raven; a quirk is read from the raven item, and its lasting state is
 * kept in the item's customData. Hooks such as Fed, PickyRefuses, Willful, TimidRefuses,
 * BraveCrit, StrikeHome and OutingDone react to single events: they block an action, return
 * refusal text, or speak a line. Blocks, OrderBlock and KeepsHome turn sulking, sleepiness at
 * night and cold into reasons to refuse. Tick passes both ravens through TickRaven, which runs the
 * timed quirks on the per-raven arrays at the bottom. Index 0 is the non-munin raven and index 1
 * is munin, and each tick publishes a gloom flag per raven through NetFlag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Quirks
    {
        // Ключі на предметі (customData)
        internal const string SulkKey = "RavenWatch_sulk";
        /// <summary>
        /// DislikeKey holds a comma-joined list of food prefab names drawn by Rolled, and
        /// DislikeKnownKey holds the part of it the player has already offered and seen refused.
        /// </summary>
        internal const string DislikeKey = "RavenWatch_dislike";
        internal const string DislikeKnownKey = "RavenWatch_dislikeKnown";
        /// <summary>
        /// Names of the networked gloom flags set at the end of TickRaven; GloomKeyM is used for
        /// munin and GloomKeyH for the other raven.
        /// </summary>
        internal const string GloomKeyH = "RavenWatch_GloomH";
        internal const string GloomKeyM = "RavenWatch_GloomM";
        /// <summary>
        /// These are in game days, not seconds: Thief multiplies them by Power.GameDaySeconds and
        /// by the item's StealWaitMul.
        /// </summary>
        internal static float ThiefDaysMin = 1f;    // ігрових днів між крадіжками
        internal static float ThiefDaysMax = 2f;
        internal static float ThiefCoinChance = 0.5f; // шанс узяти монети, а не їжу
        internal static float ThiefCoins = 10f;
        internal static float GrumbleMin = 15f;       // реальних хвилин між бурчаннями
        internal static float GrumbleMax = 25f;

        internal static float WetRainSeconds = 20f;    // сек дощу, щоб промокнути
        internal static float WetRest = 300f;          // сек між стрясками
        internal static float WetSeconds = 30f;        // сек ефекту Wet
        internal static float LoudMin = 40f;           // сек між гучностями
        internal static float LoudMax = 90f;
        internal static float LoudNoise = 30f;         // AddNoise на один крик
        internal static float ShowoffDelay = 8f;       // сек, на які відкладається наступний удар
        internal static float SulkSeconds = 300f;
        /// <summary>
        /// Both chances are compared against Random.value, so 0.10 refuses about one order in ten
        /// and 0.30 brings junk after about three outings in ten.
        /// </summary>
        internal static float WillfulChance = 0.10f;
        internal static float MagpieChance = 0.30f;
        /// <summary>
        /// Item prefab names looked up in ObjectDB by OutingDone; an entry the ObjectDB lacks
        /// simply yields no gift.
        /// </summary>
        internal static readonly string[] Junk =
            {"Stone", "Wood", "Resin", "BoneFragments", "Flint", "Feathers"};
        /// <summary>
        /// A fraction of full health, compared with GetHealthPercentage, so a boss above 75% counts
        /// as scary to a timid raven.
        /// </summary>
        internal static float TimidHealth = 0.75f;
        internal static float ChillyRest = 600f;
        internal static float PickyShare = 0.34f;      // 30–40% страв кожного класу
        internal static int PickyKeep = 2;             // щонайменше стільки їстівних лишається

        /// <summary>
        /// One cache shared by all items, keyed on the raw dislike string; DislikeSet rebuilds it
        /// whenever the string it reads differs from _dislikeRaw.
        /// </summary>
        private static HashSet<string> _dislikeSet = new HashSet<string>();
        private static string _dislikeRaw;

        /// <summary>
        /// A one-entry cache of SulkLeft for one item within one frame; setting _sulkFrame to -1
        /// forces the next call to reread.
        /// </summary>
        private static ItemDrop.ItemData _sulkItem; private static float _sulkLeft; private static int _sulkFrame = -1;

        /// <summary>
        /// Null player gives null; otherwise the raven item currently sitting on the player for
        /// that side.
        /// </summary>
        private static ItemDrop.ItemData Item(Player p, bool munin)
            => p == null ? null : RavenSeat.On(p, munin);

        // Риса на цьому вороні, і він активний та свій; зябкому й мокрому ще й без захисту від холоду
        private static ItemDrop.ItemData With(Player p, bool munin, string id)
        {
            // Returns the item only if the raven has this quirk and is active, not a stranger's
            // and not away; a chilly or wet raven in cold-proof gear counts as not having the
            // quirk.
            var item = Item(p, munin);
            if (item == null || !Norov.HasQuirk(item, id) || !Trust.Active(item) ||
                Trust.Stranger(item, p) || Trust.Away(item) ||
                ((id == "chilly" || id == "wet") && GearFx.ColdProof(item))) return null;
            return item;
        }

        private static string Name(bool munin) => Plugin.RavenName(munin);

        // Запис у куток екрана
        private static void Corner(Player p, bool munin, string text)
        {
            // Shows text in the top-left message area with the raven's icon; nothing happens
            // without a player.
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, text, 0, RavenItem.Icon(munin));
        }

        // Репліка риси — через Satiety.Say, з плеча
        private static bool Say(Player p, bool munin, string tag, params string[] values)
        {
            // Satiety.Say builds the line for the tag and values; an empty result means nothing to
            // say, and false is returned so callers can react.
            var line = Satiety.Say(p, munin, tag, values);
            if (string.IsNullOrEmpty(line)) return false;
            RavenSkills.SayFromShoulder(p, munin, line);
            return true;
        }

        // Своя репліка — лише коли Director дозволяє
        private static bool SayOwn(Player p, bool munin, string tag, Director.Voice v)
        {
            // Director.Spoke is called only after the line was really said, so a refusal by
            // Satiety.Say does not use up the voice slot.
            if (!Director.May(v)) return false;
            if (!Say(p, munin, tag)) return false;
            Director.Spoke(v, 4f);
            return true;
        }

        // Перебірливий: які страви він не їсть, записується на предмет
        internal static void Rolled(ItemDrop.ItemData item, bool munin)
        {
            // A raven without the picky quirk loses both dislike keys, so a rerolled quirk leaves
            // no stale list.
            if (!Norov.HasQuirk(item, "picky"))
            {
                item.m_customData.Remove(DislikeKey); item.m_customData.Remove(DislikeKnownKey);
                return;
            }
            // 30–40% кожного класу страв, але щонайменше PickyKeep їстівних
            var fav = Satiety.FavOf(item);
            var dislike = new List<string>();
            // Food classes 1 to 5 are handled separately, so each class loses its own share.
            for (var cls = 1; cls <= 5; cls++)
            {
                var pool = new List<Trust.Food>(); var total = 0;
                foreach (var f in Trust.Foods(munin))
                    if (f.Class == cls) { total++; if (f.Prefab != fav) pool.Add(f); }
                // Example: a class of 6 foods with the favourite among them gives round(6 × 0.34)
                // = 2, total − PickyKeep = 4, pool = 5, so 2 are disliked; with 2 foods the cap
                // total − 2 = 0 blocks any, and a negative share just skips the loop.
                var share = Mathf.Min(Mathf.RoundToInt(total * PickyShare), total - PickyKeep, pool.Count);
                for (var i = 0; i < share; i++)
                {
                    // Each pick is removed from the pool, so one food is never listed twice.
                    var pick = UnityEngine.Random.Range(0, pool.Count);
                    dislike.Add(pool[pick].Prefab); pool.RemoveAt(pick);
                }
            }
            // A new roll also clears what the player knew, since the old knowledge no longer
            // matches.
            item.m_customData[DislikeKey] = string.Join(",", dislike.ToArray());
            item.m_customData.Remove(DislikeKnownKey);
        }

        // Код стану: хвилини образи і вже відомі нелюбимі страви
        internal static string Code(ItemDrop.ItemData item)
            => Mathf.CeilToInt(SulkLeft(item) / 60f) + ":" + (Read(item, DislikeKnownKey) ?? "");

        private static List<string> ListOf(ItemDrop.ItemData item, string key)
        {
            // Splits the stored comma list and drops empty entries, so a missing or empty key
            // gives an empty list.
            var raw = Read(item, key); var list = new List<string>();
            if (!string.IsNullOrEmpty(raw))
                foreach (var e in raw.Split(','))
                    if (e.Length > 0) list.Add(e);
            return list;
        }

        private static string Read(ItemDrop.ItemData item, string key) => Norov.Read(item, key);

        /// <summary>
        /// Read each time, but the set is rebuilt only when the stored string changes, so repeated
        /// Dislikes checks on the same item reuse it.
        /// </summary>
        private static HashSet<string> DislikeSet(ItemDrop.ItemData item)
        {
            var raw = Read(item, DislikeKey) ?? "";
            if (raw != _dislikeRaw) { _dislikeRaw = raw; _dislikeSet = new HashSet<string>(ListOf(item, DislikeKey)); }
            return _dislikeSet;
        }

        // Рядок для меню [E]
        internal static string Note(ItemDrop.ItemData item, bool munin)
        {
            var note = "";
            if (Norov.HasQuirk(item, "picky"))
            {
                // Лише те, що вже вручали; решту гравець ще не знає
                var known = ListOf(item, DislikeKey);
                var knownYet = ListOf(item, DislikeKnownKey);
                var names = "";
                foreach (var p in knownYet)
                    if (known.Contains(p))
                        names += (names.Length > 0 ? ", " : "") + FoodName(munin, p);
                var unknown = 0;
                // Counts disliked foods not yet refused in front of the player; these are reported
                // as a number, never by name.
                foreach (var p in known) if (!knownYet.Contains(p)) unknown++;
                note += "\n\nНе їсть: " + (names.Length > 0 ? "<color=#FF6B6B>" + names + "</color>" :
                    "ще не знаєш, що саме") + (unknown > 0 ? $" (і ще {unknown} "
                    + Memory.Plural(unknown, "страву", "страви", "страв") + ", про які ти не знаєш)" : "") + ".";
            }
            // The sulk line is added to the note whether or not the raven is picky.
            var left = SulkLeft(item);
            if (left > 0) note += "\n\n<color=#FF6B6B>Зараз ображений: ще " + RavenAbilities.Span(left) + ".</color>";
            return note;
        }

        private static string FoodName(bool munin, string prefab)
        {
            // Maps a prefab back to its display name for this raven's foods, and falls back to the
            // prefab name when it is not found.
            foreach (var f in Trust.Foods(munin)) if (f.Prefab == prefab) return f.Name;
            return prefab;
        }

        internal static float SulkLeft(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null) return 0f;
            // Раз на кадр — не перечитувати
            if (_sulkFrame == Time.frameCount && ReferenceEquals(_sulkItem, item)) return _sulkLeft;
            _sulkFrame = Time.frameCount; _sulkItem = item;
            // No sulk key means no sulk; otherwise WorldTime.Left gives the seconds remaining from
            // the stored entry.
            _sulkLeft = item.m_customData.ContainsKey(SulkKey) ? WorldTime.Left(item.m_customData, SulkKey) : 0f;
            return _sulkLeft;
        }

        // Текст у [E]: чому цей ворон нічого не робитиме зараз
        internal static string Sulk(Player p, bool munin)
        {
            // Null when not sulking, so callers can treat any string as a block reason.
            var left = SulkLeft(Item(p, munin));
            return left <= 0 ? null : Name(munin) + " ображений — ще " + RavenAbilities.Span(left) + " нічого не робитиме";
        }

        // Ревнощі: коли годують іншого, ревнивий ображається на SulkSeconds
        internal static void Fed(Player p, bool munin)
        {
            // The jealous one is the other raven (!munin), not the one being fed, and a raven
            // already sulking is not sulked again.
            var item = With(p, !munin, "jealous");
            if (item == null || SulkLeft(item) > 0) return;
            WorldTime.Set(item.m_customData, SulkKey, SulkSeconds);
            // The cache reset makes SulkLeft see the new sulk at once, and the sulking flag is set
            // at the jealous raven's index (munin ? 0 : 1) so TickRaven later speaks the
            // end-of-sulk line.
            _sulkFrame = -1; _sulking[munin ? 0 : 1] = true;
            // With SulkSeconds of 300 the message shows 5 minutes.
            Corner(p, !munin, Name(!munin) + " ревнує: " + Mathf.RoundToInt(SulkSeconds / 60f)
                + " хв ні до чого себе не підпустить");
            Say(p, !munin, "quirk_jealous");
        }

        // Улюблена страва ніколи не буває нелюбимою
        internal static bool Dislikes(ItemDrop.ItemData item, string prefab)
            => prefab != null && Norov.HasQuirk(item, "picky") && DislikeSet(item).Contains(prefab)
            && !Satiety.IsFav(item, prefab);

        // Перебірливий відмовляється від нелюбимої страви: вона стає відомою. Повертає рядок або null
        internal static string PickyRefuses(Player p, bool munin, ItemDrop.ItemData item, Trust.Food food)
        {
            // Null means the raven will eat it, so callers go on with feeding.
            if (food == null || !Dislikes(item, food.Prefab)) return null;
            var known = ListOf(item, DislikeKnownKey);
            // The food is added to the known list only once, so repeated refusals do not grow the
            // string.
            if (!known.Contains(food.Prefab))
            {
                known.Add(food.Prefab);
                item.m_customData[DislikeKnownKey] = string.Join(",", known.ToArray());
            }
            Say(p, munin, "quirk_picky", "food", food.Name);
            return Name(munin) + " не їсть: " + food.Name + ". Перебірливий — дай щось інше.";
        }

        private static bool NightNow() => Senses.Night;

        /// <summary>
        /// Sulking blocks every ability; sleepiness blocks only "scout" and only at night.
        /// </summary>
        internal static string Blocks(Player p, bool munin, string ability)
        {
            var sulk = Sulk(p, munin);
            if (sulk != null) return sulk;
            if (ability == "scout" && With(p, munin, "sleepy") != null && NightNow())
                return Name(munin) + " спить: уночі на розвідку не полетить";
            return null;
        }

        // Те саме, коротко, для наказу за номером (3 — розвідка)
        internal static string OrderBlock(Player p, bool munin, int order)
        {
            // The short form of Blocks for numbered orders; order 3 plays the part of "scout".
            var sulk = SulkLeft(Item(p, munin));
            if (sulk > 0) return "ображений, ще " + RavenAbilities.Span(sulk);
            return order == 3 && With(p, munin, "sleepy") != null && NightNow()
                ? "ніч — спить, на розвідку не полетить" : null;
        }

        // Ображений, сонний уночі чи зябкий на холоді лишається вдома
        internal static bool KeepsHome(Player p, bool munin)
        {
            // Checked in order sulk, sleepy at night, then chilly in the cold; the first match
            // keeps the raven home.
            if (SulkLeft(Item(p, munin)) > 0) return true;
            if (With(p, munin, "sleepy") != null && NightNow()) return true;
            return With(p, munin, "chilly") != null && Cold(p);
        }

        /// <summary>
        /// One timestamp shared by the sleepy line (20 s gap) and the timid line (6 s gap), so
        /// either one can hold back the other.
        /// </summary>
        private static float _gateSaidAt = -100f;
        internal static void SaySleepy(Player p, bool munin)
        {
            if (Time.time - _gateSaidAt > 20f) { _gateSaidAt = Time.time; Say(p, munin, "quirk_sleepy"); }
        }

        // Впертий: інколи відмовляється від наказу
        internal static bool Willful(Player p, bool munin, int order)
        {
            // Returns true to tell the caller the order was refused; Orders.Names is indexed by
            // the order number.
            if (With(p, munin, "willful") == null || Random.value >= WillfulChance) return false;
            Corner(p, munin, Name(munin) + ": «" + Orders.Names[order] + "» — не захотів (сила витрачена)");
            Say(p, munin, "quirk_willful");
            return true;
        }

        // Боязкий: не йде на живого боса, поки той здоровіший за TimidHealth
        private static bool Scary(Character c)
            => c != null && c.IsBoss() && !c.IsDead() && c.GetHealthPercentage() > TimidHealth;
        /// <summary>
        /// Only the first target is checked, so a scary boss later in the list does not stop the
        /// raven.
        /// </summary>
        internal static string TimidRefuses(Player p, bool munin, List<Character> targets)
        {
            if (With(p, munin, "timid") == null || targets == null || targets.Count == 0 || !Scary(targets[0]))
                return null;
            if (Time.time - _gateSaidAt > 6f) { _gateSaidAt = Time.time; Say(p, munin, "quirk_timid"); }
            // Example: a boss at 0.90 health with TimidHealth 0.75 shows 15% left to go.
            return Name(munin) + " боїться: спершу підрань боса (ще "
                + Mathf.RoundToInt((targets[0].GetHealthPercentage() - TimidHealth) * 100f) + "% здоров'я до відваги)";
        }

        // Боязкий проти вже підраненого боса: репліка відваги — раз на кожного боса
        private static readonly HashSet<ZDOID> Braved = new HashSet<ZDOID>();
        internal static bool BraveCrit(Player p, bool munin, Character t)
        {
            // Fires only for a boss already below TimidHealth, and only once per boss ZDOID,
            // because the id stays in Braved.
            if (With(p, munin, "timid") == null || t == null || !t.IsBoss() || Scary(t)) return false;
            var id = t.GetZDOID();
            if (Braved.Contains(id)) return false;
            Braved.Add(id);
            Say(p, munin, "quirk_timid_brave");
            return true;
        }

        // Хизується: після криту чи вбивства наступний удар відкладено на ShowoffDelay
        internal static void StrikeHome(Player p, bool munin, bool crit, bool kill)
        {
            // Ordinary hits are ignored; only a crit or a kill delays the next strike.
            if (!crit && !kill) return;
            if (With(p, munin, "showoff") == null) return;
            RavenSkills.Delay(munin ? "mstrike" : "hstrike", ShowoffDelay);
            Corner(p, munin, Name(munin) + " хизується — наступний удар на " + Mathf.RoundToInt(ShowoffDelay) + " с пізніше");
            // Stores the time the showoff line is due, 2.5 s later; TickRaven speaks it once that
            // time has passed.
            _showoffSay[munin ? 1 : 0] = Time.time + 2.5f;
        }

        // Дія моделі ворона на плечі
        internal static void Act(Player p, bool munin, string template)
        {
            // Does nothing if there is no shoulder model or it has no ShoulderLife.
            var m = Shoulder.ModelOf(p, munin);
            var sl = m != null ? m.GetComponent<ShoulderLife>() : null;
            if (sl != null) sl.Act(template, 0f);
        }

        // Хлам: після виходу інколи приносить тобі щось своє
        internal static void OutingDone(Player p, bool munin)
        {
            // A 30% roll after each outing; a failed roll or a missing ObjectDB gives nothing.
            if (With(p, munin, "magpie") == null || Random.value >= MagpieChance || ObjectDB.instance == null) return;
            var token = Junk[Random.Range(0, Junk.Length)];
            var prefab = ObjectDB.instance.GetItemPrefab(token);
            var comp = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // If the prefab is not an item or the inventory refuses it, nothing is announced.
            if (comp == null || !p.GetInventory().AddItem(prefab, 1)) return;
            // Uses the localized item name when Localization exists, otherwise the prefab name.
            var n = Localization.instance != null ? Localization.instance.Localize(comp.m_itemData.m_shared.m_name) : prefab.name;
            Corner(p, munin, Name(munin) + " приніс тобі: " + n);
            Say(p, munin, "quirk_magpie", "item", n);
        }

        private static string Env()
        {
            var e = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            // Lowercased name of the current environment, or an empty string when there is none,
            // which makes every weather check false.
            return e != null && e.m_name != null ? e.m_name.ToLowerInvariant() : "";
        }
        /// <summary>
        /// Weather is matched by substrings of the environment name, so any name holding "rain",
        /// "thunder" or "storm" counts as rain.
        /// </summary>
        private static bool Raining() { var n = Env(); return n.Contains("rain") || n.Contains("thunder") || n.Contains("storm"); }
        private static bool Snowing() { var n = Env(); return n.Contains("snow") || n.Contains("blizzard"); }
        private static bool Outside() => !Senses.Indoors && !Senses.Underground;

        // Холодно: надворі в дощ чи сніг, у горах або на крайній півночі
        internal static bool Cold(Player p)
            => Outside() && (Raining() || Snowing()
                || Senses.Biome == Heightmap.Biome.Mountain || Senses.Biome == Heightmap.Biome.DeepNorth);

        // ---------------- Безперервні (від часу, не кадру) ----------------
        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // Index 0 runs the non-munin raven and index 1 runs munin.
            for (var i = 0; i < 2; i++) TickRaven(p, i == 1);
        }

        private static void TickRaven(Player p, bool munin)
        {
            var me = munin ? 1 : 0; var item = Item(p, munin); var q = item != null ? Norov.QuirkOf(item) : null;
            // Carried means the quirk exists and the raven is active, the player's own and not
            // away; here also requires it to have arrived on the shoulder and not be off it.
            var carried = q != null && Trust.Active(item) && !Trust.Stranger(item, p) && !Trust.Away(item);
            // На плечі
            var here = carried && Shoulder.Arrived(p, munin)
                && !RavenSkills.OffShoulder(p, munin, out _);
            var now = Time.time; var gloom = carried ? SulkLeft(item) : 0f;
            // Кінець образи
            if (_sulking[me] && gloom <= 0)
            { _sulking[me] = false; if (carried && !RavenSkills.Hushed(p)) Say(p, munin, "quirk_jealous_end"); }
            if (gloom > 0) _sulking[me] = true;
            // thrg starts as "sulking" and quirks below may raise it; it is published as the gloom
            // flag.
            var thrg = gloom > 0;
            // A raven that is not carried gets its flag cleared and skips all quirk timers.
            if (!carried) { NetFlag.Set(p, munin ? GloomKeyM : GloomKeyH, false); return; }
            switch (q.Id)
            {
                case "thief":
                    Thief(p, munin, item, here, now); break;
                case "grumbler":
                    // бурчить лише з плеча, не в бою й не ображений
                    if (_grumbleAt[me] < 0)
                        _grumbleAt[me] = now + UnityEngine.Random.Range(GrumbleMin, GrumbleMax) * 60f;
                    else if (now >= _grumbleAt[me] && here && !Senses.Fight && gloom <= 0)
                    {
                        if (SayOwn(p, munin, "quirk_grumble", Director.Voice.Shoulder))
                        { _grumbleAt[me] = now + UnityEngine.Random.Range(GrumbleMin, GrumbleMax) * 60f; Act(p, munin, "Бурчить"); }
                        else _grumbleAt[me] = now + 60f; // наступна спроба за хвилину
                    }
                    break;
                case "wet":
                    if (!GearFx.ColdProof(item)) Wet(p, munin, here, now);
                    break;
                case "loud":
                    // Гучний: коли гравець присідає, час від часу каркає і шумить
                    if (((Character)p).IsCrouching() && here)
                    {
                        if (_loudAt[me] < 0)
                            _loudAt[me] = now + UnityEngine.Random.Range(LoudMin, LoudMax);
                        else if (now >= _loudAt[me])
                        {
                            _loudAt[me] = now + UnityEngine.Random.Range(LoudMin, LoudMax);
                            ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f);
                            ((Character)p).AddNoise(LoudNoise);
                            if (!RavenSkills.Hushed(p)) Say(p, munin, "quirk_loud");
                        }
                    }
                    else _loudAt[me] = -1f;
                    break;
                case "chilly":
                    var chill = Cold(p) && !GearFx.ColdProof(item);   // захищений — не мерзне
                    // Cold raises gloom only while on the shoulder.
                    if (chill) { if (here) thrg = true; }
                    // Speaks only when cold begins (_cold was false), and at most once per
                    // ChillyRest of 600 s.
                    if (chill && !_cold[me])
                    {
                        if (here && now - _chillySaid[me] > ChillyRest)
                            if (SayOwn(p, munin, "quirk_chilly", Director.Voice.Event))
                                _chillySaid[me] = now;
                    }
                    _cold[me] = chill;
                    break;
                case "timid":
                    // Gloom is raised whenever the sensed boss is scary, even off the shoulder.
                    if (Scary(Senses.Boss)) thrg = true;
                    break;
                case "showoff":
                    // Spoken once, after the 2.5 s set by StrikeHome, and then cleared to -1.
                    if (_showoffSay[me] > 0 && now >= _showoffSay[me])
                    { _showoffSay[me] = -1f; if (!RavenSkills.Hushed(p)) Say(p, munin, "quirk_showoff"); Act(p, munin, "Хизується"); }
                    break;
            }
            NetFlag.Set(p, munin ? GloomKeyM : GloomKeyH, thrg);
        }

        // Злодій: раз на 1–2 ігрові дні краде з торби, якщо ситий і на плечі
        private static void Thief(Player p, bool munin, ItemDrop.ItemData item, bool onShoulder, float now)
        {
            var me = munin ? 1 : 0;
            // The first call only schedules; the wait is 1–2 game days times StealWaitMul, and no
            // theft happens on that call.
            if (_thiefAt[me] < 0)
            { _thiefAt[me] = now + UnityEngine.Random.Range(ThiefDaysMin, ThiefDaysMax) * Power.GameDaySeconds() * GearFx.StealWaitMul(item); return; }
            if (now < _thiefAt[me] || !onShoulder || SulkLeft(item) > 0) return;
            // голодний не краде
            if (Satiety.Zone(item) <= 1) return;
            _thiefAt[me] = now + UnityEngine.Random.Range(ThiefDaysMin, ThiefDaysMax) * Power.GameDaySeconds()
                       * GearFx.StealWaitMul(item);
            // Найцінніша страва в торбі
            Trust.Food pick = null;
            // Picks the highest class the player carries, and the most Points within that class.
            foreach (var fo in Trust.Foods(munin)) if (Trust.Have(p, fo.Prefab) > 0)
                    if (pick == null || fo.Class > pick.Class || (fo.Class == pick.Class && fo.Points > pick.Points)) pick = fo;
            var cash = Trust.Have(p, "Coins") > 0;
            // При монетах — монети або їжа; без їжі — лише монети
            if (cash && (pick == null || UnityEngine.Random.value < ThiefCoinChance))
            {
                // Takes up to ThiefCoins; example: a player with 4 coins loses 4, shown as "4
                // монети".
                int coins = Mathf.Min(Mathf.RoundToInt(ThiefCoins), Trust.Have(p, "Coins"));
                p.GetInventory().RemoveItem(Trust.FindName(p, "Coins"), coins);
                var coinsText = coins + " " + Memory.Plural(coins, "монету", "монети", "монет");
                Corner(p, munin, Name(munin) + " поцупив " + coinsText);
                Say(p, munin, "quirk_thief_coins",
                    "coins", coinsText);
                Nicks.OnTheft(p, munin);
                return;
            }
            // Neither coins nor food: the timer has already moved on, so this theft is skipped.
            if (pick == null) return;
            p.GetInventory().RemoveItem(Trust.FindName(p, pick.Prefab), 1);
            Corner(p, munin, Name(munin) + " поцупив із торби: " + pick.Name);
            Say(p, munin, "quirk_thief", "food", pick.Name);
            Nicks.OnTheft(p, munin);
        }

        // Мокрий: після купання чи дощу струшується і намочує гравця
        private static void Wet(Player p, bool munin, bool onShoulder, float now)
        {
            var me = munin ? 1 : 0;
            if (Senses.Swimming) _swam[me] = true;
            // Each call adds 0.5, so WetRainSeconds of 20 is reached after 40 calls spent outside
            // in the rain.
            if (Raining() && Outside()) _wetRain[me] += 0.5f;
            // Wet after leaving the water once having swum, or after enough rain once the raven is
            // out of it (indoors or the rain has stopped).
            bool wet = (_swam[me] && !Senses.Swimming) || (_wetRain[me] >= WetRainSeconds && (!Outside() || !Raining()));
            if (wet && _wetShakeAt[me] < 0) _wetShakeAt[me] = now + 1.5f;
            // The rain counter is reset only after the wet check above, so rain ending still
            // counts before the counter is cleared.
            if (!Raining() && Outside()) _wetRain[me] = 0f;
            if (_wetShakeAt[me] < 0 || now < _wetShakeAt[me]) return;
            // State is cleared even when the shake is not carried out below, so a shake missed off
            // the shoulder or inside WetRest is dropped.
            _wetShakeAt[me] = -1f; _swam[me] = false; _wetRain[me] = 0f;
            if (!onShoulder || now - _wetLast[me] < WetRest) return;
            _wetLast[me] = now;
            var m = Shoulder.ModelOf(p, munin);
            var sl = m != null ? m.GetComponent<ShoulderLife>() : null;
            if (sl != null) sl.ShakeNow();
            // Applies the game's Wet status effect to the player and sets its duration to
            // WetSeconds.
            var se = p.GetSEMan().AddStatusEffect("Wet".GetStableHashCode());
            if (se != null) se.m_ttl = WetSeconds;
            if (!RavenSkills.Hushed(p))
                Say(p, munin, "quirk_wet");
        }

        /// <summary>
        /// Per-raven timestamps; -1 means not scheduled.
        /// </summary>
        private static readonly float[] _showoffSay = { -1f, -1f };
        private static readonly float[] _thiefAt = { -1f, -1f }, _grumbleAt = { -1f, -1f }, _loudAt = { -1f, -1f };
        /// <summary>
        /// The -1000 starting values keep WetRest and ChillyRest from blocking the first shake or
        /// chilly line.
        /// </summary>
        private static readonly float[] _wetRain = { 0, 0 }, _wetShakeAt = { -1f, -1f }, _wetLast = { -1000f, -1000f };
        private static readonly bool[] _swam = new bool[2];
        private static readonly bool[] _sulking = new bool[2];
        private static readonly bool[] _cold = new bool[2];
        private static readonly float[] _chillySaid = { -1000f, -1000f };
    }
}
