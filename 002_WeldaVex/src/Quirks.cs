using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>The quirks — what each raven does by his own nature, not on command: a jealous
    /// pout, a picky eater, a sleepy one, a thief, a grumbler, wet feathers, a loud one, a chilly
    /// one, a timid one, a show-off, a magpie, a willful one. Player-side only; the state rides
    /// the item's customData.</summary>
    internal static class Quirks
    {
        internal const string SulkKey = "RavenWatch_sulk";
        internal const string DislikeKey = "RavenWatch_dislike";
        internal const string DislikeKnownKey = "RavenWatch_dislikeKnown";
        internal const string GloomKeyH = "RavenWatch_GloomH", GloomKeyM = "RavenWatch_GloomM";

        // Feeding spite: fed the OTHER raven, this one pouts for a while and does nothing.
        internal static float SulkSeconds = 300f;                  // the pout: five real minutes
        // Picky eater: about a third of each food class is refused — he says so once you
        // offer it, and from then on it's known. Never the favorite.
        internal static float PickyShare = 0.34f;                  // share of a class refused
        internal static int PickyKeep = 2;                         // foods per class always left eatable
        private static HashSet<string> _dislikeSet = new HashSet<string>();
        private static string _dislikeRaw;
        private static int _sulkFrame = -1;
        private static ItemDrop.ItemData _sulkItem;
        private static float _sulkLeft;
        private static float _gateSaidAt = -100f;
        private static readonly HashSet<ZDOID> Braved = new HashSet<ZDOID>();
        // End-of-showoff lines, queued per raven
        private static readonly float[] _showoffSay = { -1f, -1f };

        // The thief: every one to two days he takes the most valuable food he'd eat,
        // or some coins, from the bag.
        internal static float ThiefDaysMin = 1f, ThiefDaysMax = 2f;  // game days
        internal static float ThiefCoinChance = 0.5f;                // when both food & coins are on offer
        internal static float ThiefCoins = 10f;
        // The grumbler.
        internal static float GrumbleMin = 15f, GrumbleMax = 25f;    // real minutes between grumbles
        // Wet feathers: a soaked raven shakes, dries, and is quieter for a while.
        internal static float WetRainSeconds = 20f;                  // accumulated rainy-outside seconds
        internal static float WetRest = 300f;
        internal static float WetSeconds = 30f;                      // Wet status duration

        // The loud one: caws while you sneak.
        internal static float LoudMin = 40f, LoudMax = 90f;
        internal static float LoudNoise = 30f;

        // The show-off: a crit or a kill delays his next strike.
        internal static float ShowoffDelay = 8f;

        // The willful one skips an order now and then; the magpie brings home junk.
        internal static float WillfulChance = 0.1f;
        internal static float MagpieChance = 0.3f;

        // The timid one: afraid of a boss above this share of health.
        internal static float TimidHealth = 0.75f;
        internal static float ChillyRest = 600f;                     // between shiver lines
        internal static readonly string[] Junk =
            { "Stone", "Wood", "Resin", "BoneFragments", "Flint", "Feathers" };

        // Helpers
        private static ItemDrop.ItemData Item(Player p, bool munin)
        {
            return p == null ? null : RavenSeat.On(p, munin);
        }
        private static ItemDrop.ItemData With(Player p, bool munin, string id)
        {
            ItemDrop.ItemData it = Item(p, munin);
            if (it == null || !Norov.HasQuirk(it, id) || !Trust.Active(it) || Trust.Stranger(it, p) || Trust.Away(it))
                return null;
            if ((id == "chilly" || id == "wet") && GearFx.ColdProof(it)) return null;
            return it;
        }
        private static string Name(bool munin) { return Plugin.RavenName(munin); }
        private static void Corner(Player p, bool munin, string text)
        {
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, text, 0, RavenItem.Icon(munin));
        }

        /// <summary>The raven speaks as himself, from his shoulder. Returns true
        /// when he said something.</summary>
        private static bool Say(Player p, bool munin, string tag, params string[] values)
        {
            string line = Satiety.Say(p, munin, tag, values);
            if (string.IsNullOrEmpty(line)) return false;
            RavenSkills.SayFromShoulder(p, munin, line);
            return true;
        }
        // Daily-life utterances go through the social director.
        private static bool SayOwn(Player p, bool munin, string tag, Director.Voice v)
        {
            if (!Director.May(v)) return false;
            if (!Say(p, munin, tag)) return false;
            Director.Spoke(v, 4f);
            return true;
        }

        /// <summary>A fresh roll: a picky raven draws his dislikes per food class.</summary>
        internal static void Rolled(ItemDrop.ItemData item, bool munin)
        {
            if (!Norov.HasQuirk(item, "picky"))
            {
                item.m_customData.Remove(DislikeKey);
                item.m_customData.Remove(DislikeKnownKey);
                return;
            }
            string fav = Satiety.FavOf(item);                    // never refuse the favorite
            List<string> codes = new List<string>();
            for (int cls = 1; cls <= 5; cls++)
            {
                List<Trust.Food> pool = new List<Trust.Food>();
                int classTotal = 0;
                foreach (Trust.Food food2 in Trust.Foods(munin))
                {
                    if (food2.Class != cls) continue;
                    classTotal++;
                    if (food2.Prefab != fav) pool.Add(food2);
                }
                int quota = Mathf.Min(Mathf.RoundToInt(classTotal * PickyShare),
                                      classTotal - PickyKeep, pool.Count);
                for (int i = 0; i < quota; i++)
                {
                    int at = UnityEngine.Random.Range(0, pool.Count);
                    codes.Add(pool[at].Prefab);
                    pool.RemoveAt(at);
                }
            }
            item.m_customData[DislikeKey] = string.Join(",", codes.ToArray());
            // Known-refused list starts empty.
            item.m_customData.Remove(DislikeKnownKey);
        }
        /// <summary>"minutes:prefabs" — sulk minutes left and known-dislike prefabs.</summary>
        internal static string Code(ItemDrop.ItemData item)
        {
            return Mathf.CeilToInt(SulkLeft(item) / 60f) + ":" + (Read(item, DislikeKnownKey) ?? "");
        }
        private static List<string> ListOf(ItemDrop.ItemData item, string key)
        {
            string s = Read(item, key);
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(s))
                foreach (string prefab in s.Split(','))
                    if (prefab.Length > 0) list.Add(prefab);
            return list;
        }
        private static string Read(ItemDrop.ItemData item, string key)
        {
            return Norov.Read(item, key);
        }
        /// <summary>This raven's dislike codes as a parsed set, cached until the codes change.</summary>
        private static HashSet<string> DislikeSet(ItemDrop.ItemData item)
        {
            string raw = Read(item, DislikeKey) ?? "";
            if (raw != _dislikeRaw)
            {
                _dislikeRaw = raw;
                _dislikeSet = new HashSet<string>(ListOf(item, DislikeKey));
            }
            return _dislikeSet;
        }
        /// <summary>The description addendum: what he's confirmed refusing, how many
        /// you don't know about yet, and how long his pout lasts.</summary>
        internal static string Note(ItemDrop.ItemData item, bool munin)
        {
            string note = "";
            if (Norov.HasQuirk(item, "picky"))
            {
                List<string> refuses = ListOf(item, DislikeKey);
                List<string> knows = ListOf(item, DislikeKnownKey);
                string shown = "";
                foreach (string prefab in knows)
                    if (refuses.Contains(prefab))
                        shown += (shown.Length > 0 ? ", " : "") + FoodName(munin, prefab);
                int unknown = 0;
                foreach (string prefab in refuses)
                    if (!knows.Contains(prefab)) unknown++;
                note += Lang.F("\n\nНе їсть: {0}{1}.",
                    shown.Length > 0 ? "<color=#FF6B6B>" + shown + "</color>" : Lang.T("ще не знаєш, що саме"),
                    unknown > 0 ? Lang.F(" (і ще {0}, про які ти не знаєш)", Lang.N(unknown)) : "");
            }
            float left = SulkLeft(item);
            if (left > 0f) note += Lang.F("\n\n<color=#FF6B6B>Зараз ображений: ще {0}.</color>", RavenAbilities.Span(left));
            return note;
        }
        private static string FoodName(bool munin, string prefab)
        {
            foreach (Trust.Food food2 in Trust.Foods(munin))
                if (food2.Prefab == prefab) return food2.Name;
            return prefab;
        }
        internal static float SulkLeft(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null) return 0f;
            if (_sulkFrame == Time.frameCount && ReferenceEquals(_sulkItem, item)) return _sulkLeft;
            _sulkFrame = Time.frameCount;
            _sulkItem = item;
            _sulkLeft = item.m_customData.ContainsKey(SulkKey) ? WorldTime.Left(item.m_customData, SulkKey) : 0f;
            return _sulkLeft;
        }
        /// <summary>Gate reason while he pouts, or null.</summary>
        internal static string Sulk(Player p, bool munin)
        {
            float left = SulkLeft(Item(p, munin));
            return left > 0f ? Lang.F("{0} ображений — ще {1} нічого не робитиме", Name(munin), RavenAbilities.Span(left)) : null;
        }

        /// <summary>A raven was fed: the other one, if jealous, starts to pout.</summary>
        internal static void Fed(Player p, bool munin)
        {
            ItemDrop.ItemData other = With(p, !munin, "jealous");
            if (other == null || SulkLeft(other) > 0f) return;
            WorldTime.Set(other.m_customData, SulkKey, SulkSeconds);
            _sulkFrame = -1;
            _sulking[munin ? 0 : 1] = true;
            Corner(p, !munin, Lang.F("{0} ревнує: {1} хв ні до чого себе не підпустить",
                Name(!munin), Mathf.RoundToInt(SulkSeconds / 60f)));
            Say(p, !munin, "quirk_jealous");
        }

        /// <summary>Does this raven refuse this prefab — a dislike code and not a favorite?</summary>
        internal static bool Dislikes(ItemDrop.ItemData item, string prefab)
        {
            return prefab != null
                && Norov.HasQuirk(item, "picky")
                && DislikeSet(item).Contains(prefab)
                && !Satiety.IsFav(item, prefab);
        }
        /// <summary>The refusal reason, or null. A refused food becomes known once offered.</summary>
        internal static string PickyRefuses(Player p, bool munin, ItemDrop.ItemData item, Trust.Food food)
        {
            if (food == null || !Dislikes(item, food.Prefab)) return null;
            List<string> known = ListOf(item, DislikeKnownKey);
            if (!known.Contains(food.Prefab))
            {
                known.Add(food.Prefab);
                item.m_customData[DislikeKnownKey] = string.Join(",", known.ToArray());
            }
            Say(p, munin, "quirk_picky", "food", food.Name);
            return Lang.F("{0} не їсть: {1}. Перебірливий — дай щось інше.", Name(munin), food.Name);
        }

        // Sleepy: no scouting at night.
        private static bool NightNow() { return Senses.Night; }
        /// <summary>The shared action reason for a raven that just won't now — or null when he
        /// can. Sulk first, then sleepy (scout only).</summary>
        internal static string Blocks(Player p, bool munin, string ability)
        {
            string sulk = Sulk(p, munin);                       // pout gates every order
            if (sulk != null) return sulk;
            if (ability == "scout" && With(p, munin, "sleepy") != null && NightNow())
                return Lang.F("{0} спить: уночі на розвідку не полетить", Name(munin));
            return null;
        }
        internal static bool AsleepForScout(Player p, bool munin)
        {
            return SulkLeft(Item(p, munin)) <= 0f && With(p, munin, "sleepy") != null && NightNow();
        }
        internal static string OrderBlock(Player p, bool munin, int order)
        {
            float left = SulkLeft(Item(p, munin));
            if (left > 0f) return Lang.F("ображений, ще {0}", RavenAbilities.Span(left));
            if (order == 3 && With(p, munin, "sleepy") != null && NightNow())
                return Lang.T("ніч — спить, на розвідку не полетить");
            return null;
        }
        /// <summary>The quirks that keep a raven home at his post.</summary>
        internal static bool KeepsHome(Player p, bool munin)
        {
            if (SulkLeft(Item(p, munin)) > 0f) return true;                          // in a pout
            if (With(p, munin, "sleepy") != null && NightNow()) return true;   // asleep at night
            if (With(p, munin, "chilly") != null && Cold(p)) return true;          // stays in from the cold
            return false;
        }
        /// <summary>The refusal line for sleepiness (rate-gated).</summary>
        internal static void SaySleepy(Player p, bool munin)
        {
            if (Time.time - _gateSaidAt > 20f) { _gateSaidAt = Time.time; Say(p, munin, "quirk_sleepy"); }
        }

        /// <summary>A willful raven roll: on an order, a small chance to skip the action after
        /// the full cost.</summary>
        internal static bool Willful(Player p, bool munin, int order)
        {
            if (With(p, munin, "willful") == null || UnityEngine.Random.value >= WillfulChance) return false;
            Corner(p, munin, Lang.F("{0}: «{1}» — не захотів (сила витрачена)", Name(munin), Orders.Names[order]));
            Say(p, munin, "quirk_willful");
            return true;
        }

        /// <summary>Is the boss scary to a timid raven — a live boss above TimidHealth?</summary>
        private static bool Scary(Character c)
        {
            return c != null && c.IsBoss() && !c.IsDead() && c.GetHealthPercentage() > TimidHealth;
        }
        /// <summary>The timid refusal while the first target is a scary boss, or null.</summary>
        internal static string TimidRefuses(Player p, bool munin, List<Character> targets)
        {
            if (With(p, munin, "timid") == null || targets == null || targets.Count == 0 || !Scary(targets[0])) return null;
            if (Time.time - _gateSaidAt > 6f) { _gateSaidAt = Time.time; Say(p, munin, "quirk_timid"); }
            return Lang.F("{0} боїться: спершу підрань боса (ще {1}% здоров'я до відваги)",
                Name(munin), Mathf.RoundToInt((targets[0].GetHealthPercentage() - TimidHealth) * 100f));
        }

        /// <summary>Brave, once per boss: the first strike on a boss that's no longer scary.</summary>
        internal static bool BraveCrit(Player p, bool munin, Character t)
        {
            if (With(p, munin, "timid") == null || t == null || !t.IsBoss() || Scary(t)) return false;
            ZDOID id = t.GetZDOID();
            if (Braved.Contains(id)) return false;
            Braved.Add(id);
            Say(p, munin, "quirk_timid_brave");
            return true;
        }

        // Showoff: a crit or a kill delays the next strike.
        internal static void StrikeHome(Player p, bool munin, bool crit, bool kill)
        {
            if (!crit && !kill || With(p, munin, "showoff") == null) return;
            RavenSkills.Delay(munin ? "mstrike" : "hstrike", ShowoffDelay);
            Corner(p, munin, Lang.F("{0} хизується — наступний удар на {1} с пізніше", Name(munin), Mathf.RoundToInt(ShowoffDelay)));
            _showoffSay[munin ? 1 : 0] = Time.time + 2.5f;
        }

        /// <summary>The shoulder model plays one of its acts.</summary>
        internal static void Act(Player p, bool munin, string template)
        {
            GameObject model = Shoulder.ModelOf(p, munin);
            ShoulderLife life = model != null ? model.GetComponent<ShoulderLife>() : null;
            if (life != null) life.Act(template);
        }

        /// <summary>After an outing, the magpie may bring a little junk into the inventory.</summary>
        internal static void OutingDone(Player p, bool munin)
        {
            if (With(p, munin, "magpie") == null || UnityEngine.Random.value >= MagpieChance || ObjectDB.instance == null) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Junk[UnityEngine.Random.Range(0, Junk.Length)]);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || !p.GetInventory().AddItem(prefab, 1)) return;
            string what = Localization.instance != null ? Lang.Game(drop.m_itemData.m_shared.m_name) : prefab.name;
            Corner(p, munin, Lang.F("{0} приніс тобі: {1}", Name(munin), what));
            Say(p, munin, "quirk_magpie", "item", what);
        }

        // Environment / weather.
        private static string Env()
        {
            EnvSetup e = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            return e == null || e.m_name == null ? "" : e.m_name.ToLowerInvariant();
        }
        internal static bool Raining()
        {
            string n = Env();
            return n.Contains("rain") || n.Contains("thunder") || n.Contains("storm");
        }
        internal static bool Snowing() { string n = Env(); return n.Contains("snow") || n.Contains("blizzard"); }
        private static bool Outside()
        {
            return !Senses.Indoors && !Senses.Underground;
        }
        internal static bool Cold(Player p)
        {
            return Outside() && (Raining() || Snowing() || Senses.Biome == Heightmap.Biome.Mountain || Senses.Biome == Heightmap.Biome.DeepNorth);
        }

        // The tick.
        // Per-raven state, indexed Hugin=0, Munin=1.
        private static readonly float[] _thiefAt = { -1f, -1f }, _grumbleAt = { -1f, -1f };
        private static readonly float[] _loudAt = { -1f, -1f };
        private static readonly float[] _wetRain = new float[2];             // accumulated rainy-outside seconds
        private static readonly float[] _wetShakeAt = { -1f, -1f };          // pending shake time
        private static readonly float[] _wetLast = { -1000f, -1000f };
        private static readonly bool[] _swam = new bool[2];
        private static readonly bool[] _sulking = new bool[2];               // one-shot end-of-sulk line per bird
        private static readonly bool[] _cold = new bool[2];
        private static readonly float[] _chillySaid = { -1000f, -1000f };

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            for (int i = 0; i < 2; i++) TickRaven(p, i == 1);
        }

        private static void TickRaven(Player p, bool munin)
        {
            int ix = munin ? 1 : 0;
            ItemDrop.ItemData it = Item(p, munin);
            Norov.Quirk q = it != null ? Norov.QuirkOf(it) : null;
            bool gated = q != null && Trust.Active(it) && !Trust.Stranger(it, p) && !Trust.Away(it);
            string no;
            bool onShoulder = gated && Shoulder.Arrived(p, munin) && !RavenSkills.OffShoulder(p, munin, out no);
            float now = Time.time;
            float left = gated ? SulkLeft(it) : 0f;
            if (_sulking[ix] && left <= 0f)
            {
                _sulking[ix] = false;
                if (gated && !RavenSkills.Hushed(p)) Say(p, munin, "quirk_jealous_end");
            }
            if (left > 0f) _sulking[ix] = true;
            bool timid = left > 0f;
            if (!gated) { NetFlag.Set(p, munin ? GloomKeyM : GloomKeyH, false); return; }

            switch (q.Id)
            {
            case "thief": Thief(p, munin, it, onShoulder, now); break;
            case "grumbler":
                if (_grumbleAt[ix] < 0f) _grumbleAt[ix] = now + Random.Range(GrumbleMin, GrumbleMax) * 60f;
                else if (now >= _grumbleAt[ix] && onShoulder && !Senses.Fight && left <= 0f)
                {
                    if (SayOwn(p, munin, "quirk_grumble", Director.Voice.Shoulder))
                    {
                        _grumbleAt[ix] = now + Random.Range(GrumbleMin, GrumbleMax) * 60f;
                        Act(p, munin, Lang.T("Бурчить"));
                    }
                    else _grumbleAt[ix] = now + 60f;             // another voice has the floor — ask again in a minute
                }
                break;
            case "wet":
                if (GearFx.ColdProof(it)) break;
                Wet(p, munin, onShoulder, now);
                break;
            case "loud":
                // caws while you sneak
                if (!p.IsCrouching() || !onShoulder)
                {
                    _loudAt[ix] = -1f;
                }
                else if (_loudAt[ix] < 0f)
                {
                    _loudAt[ix] = now + Random.Range(LoudMin, LoudMax);
                }
                else if (now >= _loudAt[ix])
                {
                    _loudAt[ix] = now + Random.Range(LoudMin, LoudMax);
                    ScreamFx.Caw(p, munin, munin ? 0.85f : 1.3f);
                    p.AddNoise(LoudNoise);
                    if (!RavenSkills.Hushed(p)) Say(p, munin, "quirk_loud");
                }
                break;
            case "chilly":
            {
                bool now2 = Cold(p) && !GearFx.ColdProof(it);
                if (now2) { if (onShoulder) timid = true; }
                if (now2 && !_cold[ix] && onShoulder && now - _chillySaid[ix] > ChillyRest && SayOwn(p, munin, "quirk_chilly", Director.Voice.Event))
                    _chillySaid[ix] = now;
                _cold[ix] = now2;
                break;
            }
            case "timid":
                if (Scary(Senses.Boss)) timid = true;
                break;
            case "showoff":
                // fires the queued end-of-showoff line
                if (_showoffSay[ix] > 0f && now >= _showoffSay[ix])
                {
                    _showoffSay[ix] = -1f;
                    if (!RavenSkills.Hushed(p)) Say(p, munin, "quirk_showoff");
                    Act(p, munin, Lang.T("Хизується"));
                }
                break;
            }
            NetFlag.Set(p, munin ? GloomKeyM : GloomKeyH, timid);
        }

        // Thief: takes the most valuable food he'd eat, or some coins, from the bag —
        // only on the shoulder, not while sulking, and only once hunger has set in.
        private static void Thief(Player p, bool munin, ItemDrop.ItemData item, bool onShoulder, float now)
        {
            int ix = munin ? 1 : 0;
            if (_thiefAt[ix] < 0f)
            {
                _thiefAt[ix] = now + Random.Range(ThiefDaysMin, ThiefDaysMax) * Power.GameDaySeconds()
                    * GearFx.StealWaitMul(item);
            }
            else if (now >= _thiefAt[ix] && onShoulder && SulkLeft(item) <= 0f
                     && Satiety.Zone(item) > 1)
            {
                _thiefAt[ix] = now + Random.Range(ThiefDaysMin, ThiefDaysMax) * Power.GameDaySeconds()
                    * GearFx.StealWaitMul(item);
                Trust.Food best = null;                          // something he'd EAT
                foreach (Trust.Food f in Trust.Foods(munin)) if (Trust.Have(p, f.Prefab) > 0)
                    if (best == null || f.Class > best.Class || (f.Class == best.Class && f.Points > best.Points)) best = f;
                bool coins = Trust.Have(p, "Coins") > 0;
                if (coins && (best == null || UnityEngine.Random.value < ThiefCoinChance))
                {
                    int n = Mathf.Min(Mathf.RoundToInt(ThiefCoins), Trust.Have(p, "Coins"));
                    p.GetInventory().RemoveItem(Trust.FindName(p, "Coins"), n, -1, false);
                    string what = Lang.N(n);
                    Corner(p, munin, Lang.F("{0} поцупив {1}", Name(munin), what));
                    Say(p, munin, "quirk_thief_coins", "coins", what);
                    Nicks.OnTheft(p, munin);
                }
                else if (best != null)
                {
                    p.GetInventory().RemoveItem(Trust.FindName(p, best.Prefab), 1, -1, false);
                    Corner(p, munin, Lang.F("{0} поцупив із торби: {1}", Name(munin), best.Name));
                    Say(p, munin, "quirk_thief", "food", best.Name);
                    Nicks.OnTheft(p, munin);
                }
            }
        }

        // Wet feathers: after a swim, or once enough rain has soaked him and he's out of it,
        // the raven shakes himself dry.
        private static void Wet(Player p, bool munin, bool onShoulder, float now)
        {
            int ix = munin ? 1 : 0;
            if (Senses.Swimming) _swam[ix] = true;
            if (Raining() && Outside()) _wetRain[ix] += 0.5f;    // rainy-outside seconds
            bool wet = _swam[ix] && !Senses.Swimming
                ? true                                           // out of the water: shake at once
                : _wetRain[ix] >= WetRainSeconds && (!Outside() || !Raining());   // soaked, and now out of the rain
            if (wet && _wetShakeAt[ix] < 0f) _wetShakeAt[ix] = now + 1.5f;
            if (!Raining() && Outside()) _wetRain[ix] = 0f;      // the sky cleared
            if (_wetShakeAt[ix] < 0f || now < _wetShakeAt[ix]) return;
            _wetShakeAt[ix] = -1f;
            _swam[ix] = false; _wetRain[ix] = 0f;
            if (!onShoulder || now - _wetLast[ix] < WetRest) return;
            _wetLast[ix] = now;
            GameObject model = Shoulder.ModelOf(p, munin);
            ShoulderLife life = model != null ? model.GetComponent<ShoulderLife>() : null;
            if (life != null) life.ShakeNow();                   // the shake, right where he sits
            StatusEffect wetSE = p.GetSEMan().AddStatusEffect("Wet".GetStableHashCode(), true);
            if (wetSE != null) wetSE.m_ttl = WetSeconds;
            if (!RavenSkills.Hushed(p)) Say(p, munin, "quirk_wet");
        }
    }
}
