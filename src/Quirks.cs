using UnityEngine;

namespace WeldaVex;

/// <summary>
/// Quirks: the habits of a raven on your shoulder, one per raven, in his own name and voice.
///
///   «Злодюжка» — every 1–2 game days he steals your coins, or else your best food. He only does it
///                while he's on your shoulder, isn't sulking and has gone hungry.
///   «Скигля»   — grumbles every 15–25 minutes, when there's no fight and he isn't sulking.
///   «Галасливий» — caws now and then while you sneak with him on your shoulder. The noise is real
///                and enemies hear it.
///   «Сирий»    — a swim, or 20 seconds of rain outside, soaks him. He shakes it off and you are left
///                wet. Cold-proof gear keeps him dry.
///   «Мерзляк» — outside in rain or snow, in the Mountains or in the Deep North, he won't go out on his
///                own. Cold-proof gear and cold-proof breeds buy him off.
/// The others — jealous, picky, willful, sleepy, timid, show-off, magpie — are described below.
/// </summary>
internal static class Quirks
{
    internal static float ThiefDaysMin = 1f, ThiefDaysMax = 2f, ThiefCoinChance = 0.5f, ThiefCoins = 10f;
    internal static float GrumbleMin = 15f, GrumbleMax = 25f;
    internal static float WetRainSeconds = 20f, WetRest = 300f, WetSeconds = 30f;
    internal static float LoudMin = 40f, LoudMax = 90f, LoudNoise = 30f;
    internal static float ShowoffDelay = 8f;

    internal const string SulkKey = "RavenWatch_sulk";
    internal static float SulkSeconds = 300f;

    // «Свавільний»: now and then, on his own schedule, he won't take orders for three minutes.
    internal static float WillfulEvery = 900f, WillfulChance = 0.35f, WillfulFor = 180f;

    // «Злиндя»: now and then he comes back from an outing with something he'd «found».
    internal static float MagpieChance = 0.3f;
    internal static readonly string[] Junk =
        { "Stone", "Wood", "Resin", "BoneFragments", "Flint", "Feathers" };
    internal static float TimidHealth = 0.75f;
    internal static float ChillyRest = 600f; // ten minutes between «мерзну» lines
    internal const string DislikeKey = "RavenWatch_dislike";
    internal const string DislikeKnownKey = "RavenWatch_dislikeKnown";
    internal static float PickyShare = 0.34f;
    internal static int PickyKeep = 2;
    static string _dislikeRaw;
    static System.Collections.Generic.HashSet<string> _dislikeSet = new System.Collections.Generic.HashSet<string>();

    internal const string GloomKeyH = "RavenWatch_GloomH", GloomKeyM = "RavenWatch_GloomM";

    static int _sulkFrame = -1;
    static ItemDrop.ItemData _sulkItem;
    static float _sulkLeft;
    static float _gateSaidAt = -100f; // the refusal lines' own small throttle

    static readonly float[] _thiefAt = { -1f, -1f };
    static readonly float[] _grumbleAt = { -1f, -1f };
    static readonly float[] _loudAt = { -1f, -1f };
    static readonly float[] _wetRain = new float[2];
    static readonly float[] _wetShakeAt = { -1f, -1f };
    static readonly float[] _wetLast = { -1000f, -1000f };
    static readonly bool[] _swam = new bool[2];
    static readonly bool[] _sulking = new bool[2];
    static readonly bool[] _cold = new bool[2];
    static readonly bool[] _sour = new bool[2];
    static readonly float[] _chillySaid = { -1000f, -1000f };

    static ItemDrop.ItemData Item(Player p, bool munin)
    {
        if (!p) return null;
        return RavenSeat.On(p, munin);
    }

    static ItemDrop.ItemData With(Player p, bool munin, string id)
    {
        var it = Item(p, munin);
        if (it == null || !Norov.HasQuirk(it, id) || !Trust.Active(it) ||
            Trust.Stranger(it, p) || Trust.Away(it)) return null;
        if ((id == "chilly" || id == "wet") && GearFx.ColdProof(it)) return null;
        if (id == "chilly" && BreedTraits.ColdProof(it)) return null;
        return it;
    }

    static string Name(bool munin) => Plugin.RavenName(munin);

    static void Corner(Player p, bool munin, string text)
    {
        if (p) p.Message(MessageHud.MessageType.TopLeft, text, 0, RavenItem.Icon(munin));
    }

    // Says the line in his voice from the shoulder; false if there was nothing to say.
    static bool Say(Player p, bool munin, string tag, params string[] values)
    {
        string said = Satiety.Say(p, munin, tag, values);
        if (string.IsNullOrEmpty(said)) return false;
        RavenSkills.SayFromShoulder(p, munin, said);
        return true;
    }

    // An unprompted line: only when the director allows this voice right now, which is then marked spoken.
    static bool SayOwn(Player p, bool munin, string tag, Director.Voice v)
    {
        if (!Director.May(v)) return false;
        if (!Say(p, munin, tag, new string[0])) return false;
        Director.Spoke(v, 4f);
        return true;
    }

    // ---- «Перебірливий» --------------------------------------------------

    // On every roll, a picky raven draws the foods he won't eat. He takes about a third of each food
    // class, never his favourite, and always leaves at least two foods in the class.
    internal static void Rolled(ItemDrop.ItemData item, bool munin)
    {
        if (!Norov.HasQuirk(item, "picky"))
        {
            item.m_customData.Remove(DislikeKey);
            item.m_customData.Remove(DislikeKnownKey);
            return;
        }
        string liked = Satiety.FavOf(item);
        var dislike = new System.Collections.Generic.List<string>();
        for (int cls = 1; cls <= 5; cls++)
        {
            var kin = new System.Collections.Generic.List<Trust.Food>();
            int n = 0;
            foreach (var f in Trust.Foods(munin)) if (f.Class == cls)
            {
                n++;
                if (f.Prefab != liked) kin.Add(f);
            }
            int take =
                Mathf.Min(new[] { Mathf.RoundToInt(n * PickyShare), n - PickyKeep, kin.Count });
            for (int i = 0; i < take; i++)
            {
                int k = Random.Range(0, kin.Count);
                dislike.Add(kin[k].Prefab);
                kin.RemoveAt(k);
            }
        }
        item.m_customData[DislikeKey] = string.Join(",", dislike.ToArray());
        item.m_customData.Remove(DislikeKnownKey);
    }

    // A compact state code: minutes of sulking and of willfulness left, and the known dislikes.
    internal static string Code(ItemDrop.ItemData item) =>
        Mathf.CeilToInt(SulkLeft(item) / 60f) + ":" + Mathf.CeilToInt(WillfulLeft(item) / 60f) + ":" +
        (Read(item, DislikeKnownKey) ?? "");

    static System.Collections.Generic.List<string> ListOf(ItemDrop.ItemData item, string key)
    {
        string raw = Read(item, key);
        var l = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(raw)) foreach (string s in raw.Split(','))
                if (s.Length > 0) l.Add(s);
        return l;
    }

    static string Read(ItemDrop.ItemData item, string key) => Norov.Read(item, key);

    // The dislikes as a set, cached against their raw string, since the card redraws every frame.
    static System.Collections.Generic.HashSet<string> DislikeSet(ItemDrop.ItemData item)
    {
        string raw = Read(item, DislikeKey) ?? "";
        if (raw != _dislikeRaw)
        {
            _dislikeRaw = raw;
            _dislikeSet = new System.Collections.Generic.HashSet<string>(ListOf(item, DislikeKey));
        }
        return _dislikeSet;
    }

    internal static string Note(ItemDrop.ItemData item, bool munin)
    {
        string s = "";
        if (Norov.HasQuirk(item, "picky"))
        {
            var all = ListOf(item, DislikeKey);
            var known = ListOf(item, DislikeKnownKey);
            string names = "";
            foreach (string pre in known)
                if (all.Contains(pre)) names += (names.Length > 0 ? ", " : "") + FoodName(munin, pre);
            int hidden = 0;
            foreach (string pre in all) if (!known.Contains(pre)) hidden++;
            s += Lang.F("\n\nНе їсть: {0}{1}.",
                names.Length > 0 ? "<color=#FF6B6B>" + names + "</color>" : Lang.T("ще не знаєш, що саме"),
                hidden > 0 ? Lang.F(" (і ще {0}, про які ти не знаєш)", Lang.N(hidden)) : "");
        }
        float left = SulkLeft(item);
        if (left > 0f) s += Lang.F("\n\n<color=#FF6B6B>Зараз ревнує: ще {0}.</color>", RavenAbilities.Span(left));
        float willful = WillfulLeft(item);
        if (willful > 0f)
            s += Lang.F("\n\n<color=#FF6B6B>Зараз не в настрої: ще {0} не слухає наказів.</color>",
                RavenAbilities.Span(willful));
        return s;
    }

    static string FoodName(bool munin, string prefab)
    {
        foreach (var f in Trust.Foods(munin)) if (f.Prefab == prefab) return f.Name;
        return prefab;
    }

    // ---- jealousy --------------------------------------------------------

    // Seconds of sulking left, cached for the current frame.
    internal static float SulkLeft(ItemDrop.ItemData item)
    {
        if (item == null || item.m_customData == null) return 0f;
        if (_sulkFrame == Time.frameCount && System.Object.ReferenceEquals(_sulkItem, item))
            return _sulkLeft;
        _sulkFrame = Time.frameCount;
        _sulkItem = item;
        _sulkLeft = item.m_customData.ContainsKey(SulkKey) ? WorldTime.Left(item.m_customData, SulkKey) : 0f;
        return _sulkLeft;
    }

    internal static string Sulk(Player p, bool munin)
    {
        float left = SulkLeft(Item(p, munin));
        if (!(left > 0f)) return null;
        return Lang.F("{0} ревнує до іншого ворона («Ревнивий») — ще {1} нічого не робитиме",
            Name(munin), RavenAbilities.Span(left));
    }

    // Feeding one raven makes a jealous other one sulk, unless he already does.
    internal static void Fed(Player p, bool munin)
    {
        var their = With(p, !munin, "jealous");
        if (their == null || SulkLeft(their) > 0f) return;
        WorldTime.Set(their.m_customData, SulkKey, SulkSeconds);
        _sulkFrame = -1;
        _sulking[munin ? 0 : 1] = true;
        Corner(p, !munin, Lang.F("{0} ревнує: {1} хв ні до чого себе не підпустить",
            Name(!munin), Mathf.RoundToInt(SulkSeconds / 60f)));
        Say(p, !munin, "quirk_jealous");
    }

    // Picky only: a food on his list that isn't his favourite.
    internal static bool Dislikes(ItemDrop.ItemData item, string prefab) =>
        prefab != null && Norov.HasQuirk(item, "picky") && DislikeSet(item).Contains(prefab) &&
        !Satiety.IsFav(item, prefab);

    // Refuses a disliked food, remembers it as known and says so.
    internal static string PickyRefuses(Player p, bool munin, ItemDrop.ItemData item, Trust.Food food)
    {
        if (food == null || !Dislikes(item, food.Prefab)) return null;
        var known = ListOf(item, DislikeKnownKey);
        if (!known.Contains(food.Prefab))
        {
            known.Add(food.Prefab);
            item.m_customData[DislikeKnownKey] = string.Join(",", known.ToArray());
        }
        Say(p, munin, "quirk_picky", "food", food.Name);
        return Lang.F("{0} не їсть: {1}. Перебірливий — дай щось інше.", Name(munin), food.Name);
    }

    static bool NightNow() => Senses.Night;

    // ---- orders/following: who refuses, and how --------------------------

    // Sulking blocks every ability; sleeping at night blocks scouting.
    internal static string Blocks(Player p, bool munin, string ability)
    {
        string sulk = Sulk(p, munin);
        if (sulk != null) return sulk;
        if (ability == "scout" && With(p, munin, "sleepy") != null && NightNow())
            return Lang.F("{0} спить («Сонько»): уночі на розвідку не полетить", Name(munin));
        return null;
    }

    internal static bool AsleepForScout(Player p, bool munin)
    {
        return SulkLeft(Item(p, munin)) <= 0f && With(p, munin, "sleepy") != null && NightNow();
    }

    // Orders are blocked by sulking and by a willful spell. Order 3 is also blocked by sleep at night.
    internal static string OrderBlock(Player p, bool munin, int order)
    {
        float sulk = SulkLeft(Item(p, munin));
        if (sulk > 0f) return Lang.F("ревнує («Ревнивий»), ще {0}", RavenAbilities.Span(sulk));
        float willful = With(p, munin, "willful") != null ? WillfulLeft(Item(p, munin)) : 0f;
        if (willful > 0f) return Lang.F("не в настрої («Свавільний»), ще {0}", RavenAbilities.Span(willful));
        if (order == 3 && With(p, munin, "sleepy") != null && NightNow())
            return Lang.T("ніч — спить («Сонько»)");
        return null;
    }

    // ---- their own errands -----------------------------------------------

    // Does this raven stay home for his own reasons: sulking, asleep, cold?
    internal static bool KeepsHome(Player p, bool munin)
    {
        if (SulkLeft(Item(p, munin)) > 0f) return true;
        if (With(p, munin, "sleepy") != null && NightNow()) return true;
        if (With(p, munin, "chilly") != null && Cold(p)) return true;
        return false;
    }

    // The sleepy line, said at most once in 20 seconds across both ravens.
    internal static void SaySleepy(Player p, bool munin)
    {
        if (Time.time - _gateSaidAt > 20f) { _gateSaidAt = Time.time; Say(p, munin, "quirk_sleepy"); }
    }

    // ---- «Свавільний» ----------------------------------------------------

    // Seconds left of a willful spell right now. The schedule is per raven and per period, seeded by
    // his id, so every caller gets the same answer.
    internal static float WillfulLeft(ItemDrop.ItemData item)
    {
        if (!Norov.HasQuirk(item, "willful") || WillfulEvery <= WillfulFor) return 0f;
        double now = WorldTime.Now;
        long era = (long)System.Math.Floor(now / WillfulEvery);
        uint h = Mix((uint)((Backup.Id(item) ?? "").GetHashCode()) ^ (uint)era * 2654435761u);
        if (((h & 0xFFFFu) / 65536f) >= WillfulChance) return 0f;
        double start = era * (double)WillfulEvery + (((h >> 16) & 0xFFFFu) / 65536f) * (WillfulEvery - WillfulFor);
        double left = start + WillfulFor - now;
        return now >= start && left > 0d ? (float)left : 0f;
    }

    static uint Mix(uint x)
    {
        x ^= x >> 16;
        x *= 0x7FEB352Du;
        x ^= x >> 15;
        x *= 0x846CA68Bu;
        x ^= x >> 16;
        return x;
    }

    // ---- «Боязкий» ------------------------------------------------------

    static bool Scary(Character c) => c && c.IsBoss() && !c.IsDead() &&
                                      c.GetHealthPercentage() > TimidHealth;

    // The refusal when the first target is a boss still above his fear threshold, or null. The spoken
    // line is throttled.
    internal static string TimidRefuses(Player p, bool munin, System.Collections.Generic.List<Character> targets)
    {
        if (With(p, munin, "timid") == null || targets == null || targets.Count == 0 ||
            !Scary(targets[0])) return null;
        var c = targets[0];
        if (Time.time - _gateSaidAt > 6f) { _gateSaidAt = Time.time; Say(p, munin, "quirk_timid"); }
        return Lang.F("{0} боїться боса («Боязкий»): спершу підрань його (ще {1}% здоров'я до відваги)",
            Name(munin), Mathf.RoundToInt((c.GetHealthPercentage() - TimidHealth) * 100f));
    }

    // «Боязкий»: a boss already past his fear. The first such hit on each boss is a brave one and is
    // said once.
    static readonly System.Collections.Generic.HashSet<ZDOID> Braved =
        new System.Collections.Generic.HashSet<ZDOID>();

    internal static bool BraveCrit(Player p, bool munin, Character t)
    {
        if (With(p, munin, "timid") == null || !t || !t.IsBoss() || Scary(t)) return false;
        var id = t.GetZDOID();
        if (Braved.Contains(id)) return false;
        Braved.Add(id);
        Say(p, munin, "quirk_timid_brave");
        return true;
    }

    // ---- «Хизливий» ------------------------------------------------------

    static readonly float[] _showoffSay = { -1f, -1f };

    // After a crit or a kill, the show-off delays his next strike and brags a moment later.
    internal static void StrikeHome(Player p, bool munin, bool crit, bool kill)
    {
        if (!crit && !kill) return;
        if (With(p, munin, "showoff") == null) return;
        RavenSkills.Delay(munin ? "mstrike" : "hstrike", ShowoffDelay);
        Corner(p, munin, Lang.F("{0} хизується — наступний удар на {1} с пізніше",
            Name(munin), Mathf.RoundToInt(ShowoffDelay)));
        _showoffSay[munin ? 1 : 0] = Time.time + 2.5f;
    }

    // ---- gear, weather, and the second raven -----------------------------

    // Plays an act on his shoulder model, if he has one.
    internal static void Act(Player p, bool munin, string template)
    {
        var shoulder = Shoulder.ModelOf(p, munin);
        var life = shoulder ? shoulder.GetComponent<ShoulderLife>() : null;
        if (life != null) life.Act(template);
    }

    // ---- «Злиндя» --------------------------------------------------------

    // After an outing, the magpie sometimes brings back a bit of junk and says so.
    internal static bool OutingDone(Player p, bool munin)
    {
        if (With(p, munin, "magpie") == null || Random.value >= MagpieChance || !ObjectDB.instance)
            return false;
        var prefab = ObjectDB.instance.GetItemPrefab(Junk[Random.Range(0, Junk.Length)]);
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !p.GetInventory().AddItem(prefab, 1)) return false;
        string name = Localization.instance != null ? Lang.Game(drop.m_itemData.m_shared.m_name) : prefab.name;
        Corner(p, munin, Lang.F("{0} приніс тобі: {1}", Name(munin), name));
        Say(p, munin, "quirk_magpie", "item", name);
        return true;
    }

    // ---- «Сирий» и «Мерзляк» ---------------------------------------------

    static string _env = "";
    static float _envAt = -1f;
    static bool _rain, _snow;

    // One look at the current environment per half second, shared by all three conditions.
    static void EnvLook()
    {
        if (Time.time < _envAt) return;
        _envAt = Time.time + 0.5f;
        var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        _env = env != null && env.m_name != null ? env.m_name.ToLowerInvariant() : "";
        _rain = _env.Contains("rain") || _env.Contains("thunder") || _env.Contains("storm");
        _snow = _env.Contains("snow") || _env.Contains("blizzard");
    }

    internal static string Env() { EnvLook(); return _env; }
    internal static bool Raining() { EnvLook(); return _rain; }
    internal static bool Snowing() { EnvLook(); return _snow; }
    internal static bool Outside() => !Senses.Indoors && !Senses.Underground;

    internal static bool Cold(Player p)
    {
        if (!Outside()) return false;
        return Raining() || Snowing() ||
               Senses.Biome == Heightmap.Biome.Mountain ||
               Senses.Biome == Heightmap.Biome.DeepNorth;
    }

    // ---- mood ------------------------------------------------------------

    // A short mood label for the card, with the reason in `why`. Null when nothing holds him.
    internal static string Mood(Player p, bool munin, out string why)
    {
        why = null;
        var it = Item(p, munin);
        if (it == null || !Trust.Active(it) || Trust.Stranger(it, p) || Trust.Away(it)) return null;
        float sulk = SulkLeft(it);
        if (sulk > 0f)
        {
            why = Sulk(p, munin) + ".";
            return Lang.F("ревнує {0}", RavenAbilities.Span(sulk));
        }
        float willful = With(p, munin, "willful") != null ? WillfulLeft(it) : 0f;
        if (willful > 0f)
        {
            why = Lang.F("{0} не в настрої («Свавільний»): ще {1} не слухає наказів. «Повернись» слухає завжди.",
                Name(munin), RavenAbilities.Span(willful));
            return Lang.F("не в настрої {0}", RavenAbilities.Span(willful));
        }
        if (With(p, munin, "sleepy") != null && NightNow())
        {
            why = Lang.F("{0} уночі спить («Сонько»): на розвідку не літає й сам не гуляє.", Name(munin));
            return Lang.T("спить");
        }
        if (With(p, munin, "chilly") != null && Cold(p))
        {
            why = Lang.F("{0} мерзне («Мерзляк»): сам не гуляє, поки не стане тепло чи сухо.", Name(munin));
            return Lang.T("мерзне");
        }
        if (With(p, munin, "timid") != null && Scary(Senses.Boss))
        {
            why = Lang.F("{0} боїться боса («Боязкий»): не полетить на нього, поки бос не втратить чверть здоров'я.",
                Name(munin));
            return Lang.T("боїться боса");
        }
        float home = Habits.HomeLeft(p, munin);
        if (home > 0f)
        {
            why = Lang.F("{0} хоче додому («Хатній»): ще {1} два його дари недоступні.",
                Name(munin), RavenAbilities.Span(home));
            return Lang.F("хоче додому {0}", RavenAbilities.Span(home));
        }
        return null;
    }

    // ---- the tick loop ---------------------------------------------------

    internal static void Tick()
    {
        var p = Player.m_localPlayer;
        if (!p || p.IsDead()) return;
        TickRaven(p, false);
        TickRaven(p, true);
    }

    // One raven's tick, with his own clocks.
    static void TickRaven(Player p, bool munin)
    {
        int sr = munin ? 1 : 0;
        var item = Item(p, munin);
        var q = item != null ? Norov.QuirkOf(item) : null;
        bool active = q != null && Trust.Active(item) && !Trust.Stranger(item, p) && !Trust.Away(item);
        var on = active && Shoulder.Arrived(p, munin) && !RavenSkills.OffShoulder(p, munin, out _);
        float now = Time.time;

        float sENow = active ? SulkLeft(item) : 0f;
        if (_sulking[sr] && sENow <= 0f)
        {
            _sulking[sr] = false;
            if (active && !RavenSkills.Hushed(p)) Say(p, munin, "quirk_jealous_end");
        }
        if (sENow > 0f) _sulking[sr] = true;

        // The gloom flag, per raven, shared through NetFlag.
        bool gloomy = sENow > 0f;

        if (!active) { NetFlag.Set(p, munin ? GloomKeyM : GloomKeyH, false); return; }

        switch (q.Id)
        {
            case "thief": Thief(p, munin, item, on, now); break;
            case "grumbler":
                if (_grumbleAt[sr] < 0f)
                    _grumbleAt[sr] = now + Random.Range(GrumbleMin, GrumbleMax) * 60f;
                else if (now >= _grumbleAt[sr] && on && !Senses.Fight && sENow <= 0f)
                {
                    if (SayOwn(p, munin, "quirk_grumble", Director.Voice.Shoulder))
                    {
                        _grumbleAt[sr] = now + Random.Range(GrumbleMin, GrumbleMax) * 60f;
                        Act(p, munin, Lang.T("Бурчить"));
                    }
                    else _grumbleAt[sr] = now + 60f; // not allowed to speak yet: try again in a minute
                }
                break;
            case "wet": if (!GearFx.ColdProof(item)) Wet(p, munin, on, now); break;

            // «Галасливий»: while you sneak with him on your shoulder, he caws every 40–90 seconds.
            // The caw is real noise that enemies hear.
            case "loud":
                if (!p.IsCrouching() || !on) { _loudAt[sr] = -1f; break; }
                if (_loudAt[sr] < 0f)
                    _loudAt[sr] = now + Random.Range(LoudMin, LoudMax);
                else if (now >= _loudAt[sr])
                {
                    _loudAt[sr] = now + Random.Range(LoudMin, LoudMax);
                    ScreamFx.CawAll(p, munin, munin ? 0.85f : 1.3f);
                    p.AddNoise(LoudNoise);
                    if (!RavenSkills.Hushed(p)) Say(p, munin, "quirk_loud");
                }
                break;
            // «Мерзляк»: cold while on the shoulder makes him gloomy. He says a line when the cold
            // sets in, at most once every ChillyRest seconds.
            case "chilly":
                bool cold = Cold(p) && !GearFx.ColdProof(item) && !BreedTraits.ColdProof(item);
                if (cold && on) gloomy = true;
                if (cold && !_cold[sr] && on && now - _chillySaid[sr] > ChillyRest)
                {
                    if (SayOwn(p, munin, "quirk_chilly", Director.Voice.Event)) _chillySaid[sr] = now;
                }
                _cold[sr] = cold;
                break;

            // «Свавільний»: gloomy during a willful spell. He announces it once when it starts.
            case "willful":
                float willful = WillfulLeft(item);
                if (willful > 0f) gloomy = true;
                if (willful > 0f && !_sour[sr])
                {
                    Corner(p, munin, Lang.F("{0} не в настрої («Свавільний»): {1} не слухатиме наказів",
                        Name(munin), RavenAbilities.Span(willful)));
                    if (!RavenSkills.Hushed(p)) Say(p, munin, "quirk_willful");
                }
                _sour[sr] = willful > 0f;
                break;

            // «Боязкий»: gloomy while a boss he fears is around.
            case "timid":
                if (Scary(Senses.Boss)) gloomy = true;
                break;

            // «Хизливий»: the brag after a strike home, once its moment comes.
            case "showoff":
                if (_showoffSay[sr] > 0f && now >= _showoffSay[sr])
                {
                    _showoffSay[sr] = -1f;
                    if (!RavenSkills.Hushed(p)) Say(p, munin, "quirk_showoff");
                    Act(p, munin, Lang.T("Хизується"));
                }
                break;
        }
        NetFlag.Set(p, munin ? GloomKeyM : GloomKeyH, gloomy);
    }

    // ---- «Злодюжка» ------------------------------------------------------

    static void Thief(Player p, bool munin, ItemDrop.ItemData item, bool onShoulder, float now)
    {
        int sr = munin ? 1 : 0;
        if (_thiefAt[sr] < 0f)
        {
            _thiefAt[sr] = now + Random.Range(ThiefDaysMin, ThiefDaysMax) *
                           Power.GameDaySeconds() * GearFx.StealWaitMul(item);
            return;
        }
        if (now < _thiefAt[sr] || !onShoulder || SulkLeft(item) > 0f) return;
        if (Satiety.Zone(item) <= 1) return; // steals only once he has gone hungry
        _thiefAt[sr] = now + Random.Range(ThiefDaysMin, ThiefDaysMax) * Power.GameDaySeconds() *
                       GearFx.StealWaitMul(item);

        // The best food you carry: highest class first, then most feeding points.
        Trust.Food food = null;
        foreach (var f in Trust.Foods(munin))
            if (Trust.Have(p, f.Prefab) > 0 &&
                (food == null || f.Class > food.Class || (f.Class == food.Class && f.Points > food.Points)))
                food = f;

        bool hasCoins = Trust.Have(p, "Coins") > 0;
        if (hasCoins && (food == null || Random.value < ThiefCoinChance))
        {
            int amount = Mathf.Min(Mathf.RoundToInt(ThiefCoins), Trust.Have(p, "Coins"));
            p.GetInventory().RemoveItem(Trust.FindName(p, "Coins"), amount);
            string amountText = Lang.N(amount);
            Corner(p, munin, Lang.F("{0} поцупив {1}", Name(munin), amountText));
            Say(p, munin, "quirk_thief_coins", "coins", amountText);
            Nicks.OnTheft(p, munin);
        }
        else if (food != null)
        {
            p.GetInventory().RemoveItem(Trust.FindName(p, food.Prefab), 1);
            Corner(p, munin, Lang.F("{0} поцупив із торби: {1}", Name(munin), food.Name));
            Say(p, munin, "quirk_thief", "food", food.Name);
            Nicks.OnTheft(p, munin);
        }
    }

    // A swim, or WetRainSeconds of rain outside, soaks him. He shakes it off, leaves you wet and says
    // so, at most once every WetRest seconds.
    static void Wet(Player p, bool munin, bool onShoulder, float now)
    {
        int sr = munin ? 1 : 0;
        if (Senses.Swimming) _swam[sr] = true;
        if (Raining() && Outside()) _wetRain[sr] += 0.5f;
        bool soak = _swam[sr] && !Senses.Swimming ||
                    _wetRain[sr] >= WetRainSeconds && (!Outside() || !Raining());
        if (soak && _wetShakeAt[sr] < 0f) _wetShakeAt[sr] = now + 1.5f;
        if (!Raining() && Outside()) _wetRain[sr] = 0f;

        if (_wetShakeAt[sr] < 0f || now < _wetShakeAt[sr]) return;
        _wetShakeAt[sr] = -1f;
        _swam[sr] = false;
        _wetRain[sr] = 0f;
        if (!onShoulder || now - _wetLast[sr] < WetRest) return;
        _wetLast[sr] = now;
        var shoulder = Shoulder.ModelOf(p, munin);
        var life = shoulder ? shoulder.GetComponent<ShoulderLife>() : null;
        if (life != null) life.ShakeNow();
        var se = p.GetSEMan().AddStatusEffect("Wet".GetStableHashCode());
        if (se) se.m_ttl = WetSeconds;
        if (!RavenSkills.Hushed(p)) Say(p, munin, "quirk_wet");
    }
}
