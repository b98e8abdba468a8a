using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A raven's strength: kept on the raven item (up to Trust.Strength), spent by gifts and
    /// orders, earned a little every day by itself, and more by deeds: Hugin in peace and work
    /// (new places, runes, levels, chores), Munin in battle (kills, raids, nests, deaths).
    /// </summary>
    internal static class Power
    {
        const string Key = "RavenWatch_power";
        const string PlacesKey = "RavenWatch_places";   // "|biome:X|dungeon:x,z|" per character
        const string LoreKey = "RavenWatch_lore";       // hashes of the rune texts this character read
        const string RereadKey = "RavenWatch_reread";   // "day|hash|hash" of the stones read again today
        const string PovKey = "RavenWatch_povTop";

        internal static string KillSpecial = "Troll:10,Abomination:10,StoneGolem:12,Serpent:15,Lox:6,Fenring:6,GoblinBrute:8,Gjall:12,SeekerBrute:10,Morgen:15,FallenValkyrie:15";
        internal static string KillBosses = "Eikthyr:15,gd_king:25,Bonemass:35,Dragon:45,GoblinKing:55,SeekerQueen:65,Fader:80";
        internal static float OtherBoss = 30f, PovLevelGain = 15f, DeathGainMinutes = 10f;
        internal static float NewStoneHugin = 20f, NewStoneMunin = 10f, RereadHugin = 5f;
        internal static int RereadPerDay = 5;
        internal static float ThoughtCost = 1f, MuninThoughtCost = 1f, ScoutCost = 40f, ScreamCost = 30f, FuryCost = 60f,
            LightCost = 20f, LeapCost = 50f, ShadowCost = 60f, DomeCost = 60f, WingsCost = 30f, HealCost = 40f,
            DecoyCost = 35f, FlightCost = 100f, BeastCost = 100f, WardCost = 40f;
        /// <summary>Hugin's chores pay this many times more at night.</summary>
        internal static float NightMul = 1.5f;
        /// <summary>What each raven gathers by itself in a game day, and what a new place, a
        /// death, a near death, a raid and a spawner nest give.</summary>
        internal static float DailyGain = 10f, PlaceGain = 10f, DeathGain = 10f, NearDeathGain = 5f, RaidGain = 20f, NestGain = 5f;
        /// <summary>True while Hugin is out scouting: he gathers nothing then.</summary>
        internal static bool Scouting;
        /// <summary>Path of Valheiman is installed.</summary>
        internal static bool Pov { get; private set; }

        static double _tickAt;
        static float _deathAt = -99999f;
        static string _specialSrc, _bossSrc;
        static Dictionary<string, float> _special, _bosses;

        internal static float GameDaySeconds() => EnvMan.instance != null ? Mathf.Max(60f, EnvMan.instance.m_dayLengthSec) : 1800f;

        internal static float Get(ItemDrop.ItemData item)
        {
            if (item == null) return 0f;
            string raw;
            return item.m_customData != null && item.m_customData.TryGetValue(Key, out raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : Trust.Strength(item);
        }

        internal static void SetValue(ItemDrop.ItemData item, float v)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[Key] = Mathf.Clamp(v, 0f, Trust.Strength(item)).ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static int Current(bool munin) => Mathf.FloorToInt(Get(Trust.Worn(munin)));

        internal static float MaxWorn(bool munin)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            return item == null ? 0f : Trust.Strength(item);
        }

        /// <summary>A cost as this raven pays it now (hunger and habits).</summary>
        internal static float Price(bool munin, float cost) => cost * Satiety.CostMul(munin) * Habits.CostMul(munin);

        internal static bool Afford(bool munin, float cost)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            return item != null && Get(item) >= Price(munin, cost);
        }

        /// <summary>Takes the price from the raven on that shoulder; says so when it is short.</summary>
        internal static bool Spend(Player p, bool munin, float cost)
        {
            ItemDrop.ItemData item = p != null ? RavenSeat.On(p, munin) : null;
            if (item == null) return false;
            float price = Price(munin, cost), has = Get(item);
            if (has < price)
            {
                RavenMsg.Center(p, Lang.F("{0}: мало сили — треба {1}, є {2}.", Plugin.RavenName(munin), Mathf.RoundToInt(price), Mathf.FloorToInt(has)), 0);
                return false;
            }
            SetValue(item, has - price);
            Satiety.UsedGift(munin, price);
            return true;
        }

        /// <summary>Gives back part of a price; returns what landed.</summary>
        internal static float Refund(ItemDrop.ItemData item, float amount)
        {
            if (item == null || amount <= 0f) return 0f;
            float has = Get(item);
            SetValue(item, has + amount);
            return Get(item) - has;
        }

        internal static float Refund(bool munin, float amount) => Refund(Trust.Worn(munin), amount);

        /// <summary>How fast strength comes to this raven now: food, dirt, habits.</summary>
        static float GainMul(ItemDrop.ItemData item, bool munin) => Satiety.GainMul(munin) * Bath.GainMul(item) * Habits.RegenMul(item);

        static float Add(bool munin, float amount, string why)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (item == null || amount <= 0f || !Trust.Active(item) || Trust.Away(item)) return 0f;
            float got = Refund(item, amount * GainMul(item, munin));
            if (why != null) GainNote.Strength(munin, got, why);
            return got;
        }

        /// <summary>Strength for a deed of that side; its share comes as trust too.</summary>
        internal static void Earn(bool munin, float amount, string why)
        {
            if (amount <= 0f) return;
            Add(munin, amount, why);
            Trust.Deed(munin, amount, why);
        }

        /// <summary>A raven back from an outing brings its rest.</summary>
        internal static void Rested(bool munin, float amount) => Add(munin, amount, Lang.T("відпочинок"));

        /// <summary>Every half second: the daily gain, the first step into a land, the gain notes.</summary>
        internal static void Tick(Player me)
        {
            double now = WorldTime.Now;
            if (_tickAt > 0d && now > _tickAt)
            {
                float share = (float)Math.Min(now - _tickAt, 600d) / GameDaySeconds() * DailyGain;
                if (!Scouting) Add(false, share, null);
                Add(true, share, null);
            }
            _tickAt = now;
            if (me != null && me.GetCurrentBiome() != Heightmap.Biome.None && me.GetCurrentBiome() != Heightmap.Biome.Meadows)
                OnPlace(me, "biome:" + me.GetCurrentBiome(), Lang.T("новий край"));
            GainNote.Tick(me);
        }

        internal static void Reset()
        {
            _tickAt = 0d;
            _deathAt = -99999f;
            Scouting = false;
            GainNote.Reset();
        }

        /// <summary>A place key for a spot: its zone.</summary>
        internal static string Spot(Vector3 pos)
        {
            Vector2i z = ZoneSystem.GetZone(pos);
            return z.x + "," + z.y;
        }

        static bool Mark(Player p, string key, string token)
        {
            if (p == null || p.m_customData == null) return false;
            p.m_customData.TryGetValue(key, out string all);
            all = string.IsNullOrEmpty(all) ? "|" : all;
            if (all.Contains("|" + token + "|")) return false;
            p.m_customData[key] = all + token + "|";
            return true;
        }

        /// <summary>Hugin's strength for the first visit of a place.</summary>
        internal static void OnPlace(Player p, string place, string why)
        {
            if (Mark(p, PlacesKey, place)) Earn(false, PlaceGain, why);
        }

        /// <summary>Forgets the first visit of a biome; true when there was one.</summary>
        internal static bool ForgetPlace(Player p, string biome)
        {
            bool was = false;
            foreach (var k in new[] { new[] { PlacesKey, "biome:" + biome }, new[] { Diary.LandsKey, biome } })
                if (p != null && p.m_customData.TryGetValue(k[0], out string all) && all.Contains("|" + k[1] + "|"))
                {
                    p.m_customData[k[0]] = all.Replace("|" + k[1] + "|", "|");
                    was = true;
                }
            return was;
        }

        static float Table(ref string src, ref Dictionary<string, float> map, string now, string prefab)
        {
            if (map == null || src != now)
            {
                src = now;
                map = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                foreach (string pair in (now ?? "").Split(','))
                {
                    string[] kv = pair.Split(':');
                    if (kv.Length == 2 && float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        map[kv[0].Trim()] = v;
                }
            }
            return prefab != null && map.TryGetValue(prefab, out float got) ? got : -1f;
        }

        static float KillWorth(int boss, int stars, string prefab)
        {
            if (boss > 0)
            {
                float b = Table(ref _bossSrc, ref _bosses, KillBosses, prefab);
                return b >= 0f ? b : OtherBoss;
            }
            float s = Table(ref _specialSrc, ref _special, KillSpecial, prefab);
            return s >= 0f ? s * Mathf.Pow(1.5f, stars) : 1f + stars;
        }

        /// <summary>Munin's strength for a kill; a tamed beast of one's own gives none.</summary>
        internal static void OnKill(int boss, int stars, string prefab, bool tamed, string token)
        {
            if (!tamed) Earn(true, KillWorth(boss, stars, prefab), Lang.Game(token));
        }

        /// <summary>Half as much for helping another player kill.</summary>
        internal static void OnAssist(int boss, int stars, string prefab, string token) =>
            Earn(true, KillWorth(boss, stars, prefab) * 0.5f, Lang.Game(token));

        internal static void OnDeath()
        {
            if (DeathGainMinutes > 0f && Time.time - _deathAt < DeathGainMinutes * 60f) return;
            _deathAt = Time.time;
            Add(true, DeathGain, Lang.T("смерть"));
        }

        internal static void OnNearDeath() => Earn(true, NearDeathGain, Lang.T("на волосині"));
        internal static void OnRaid() => Earn(true, RaidGain, Lang.T("набіг"));
        internal static void OnNest() => Earn(true, NestGain, Lang.T("гніздо"));

        internal static void NoticePov() => Pov = AccessTools.TypeByName("PassiveTree.Progress") != null;

        /// <summary>Hugin's strength for each character level above the highest ever reached.</summary>
        internal static void OnPovLevel(Player p, int level)
        {
            if (p == null || level <= 0) return;
            int top = p.m_customData.TryGetValue(PovKey, out string raw) && int.TryParse(raw, out int t) ? t : 0;
            if (level <= top) return;
            p.m_customData[PovKey] = level.ToString();
            if (top > 0 && PovLevelGain > 0f) Earn(false, PovLevelGain * (level - top), Lang.F("рівень {0}", level));
        }

        static string Hash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return h.ToString("x8");
        }

        /// <summary>Runes read: new ones feed both ravens, known ones Hugin, a few stones a day.</summary>
        internal static void Read(Player p, string text)
        {
            if (p == null || p != Player.m_localPlayer || string.IsNullOrEmpty(text)) return;
            string h = Hash(text);
            if (Mark(p, LoreKey, h))
            {
                Earn(false, NewStoneHugin, Lang.T("нові руни"));
                Earn(true, NewStoneMunin, Lang.T("нові руни"));
                Nicks.OnLore(p);
                return;
            }
            string day = (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0).ToString();
            p.m_customData.TryGetValue(RereadKey, out string raw);
            var seen = new List<string>((raw ?? "").Split('|'));
            if (seen[0] != day) seen = new List<string> { day };
            if (seen.Contains(h) || seen.Count > RereadPerDay) return;
            seen.Add(h);
            p.m_customData[RereadKey] = string.Join("|", seen.ToArray());
            Earn(false, RereadHugin, Lang.T("руни знову"));
        }

        /// <summary>The text under the strength bar in the book.</summary>
        internal static string Describe(ItemDrop.ItemData item, bool munin, bool full)
        {
            var sb = new StringBuilder(Lang.F("Зараз {0} з {1}.", Mathf.FloorToInt(Get(item)), Mathf.RoundToInt(Trust.Strength(item))));
            sb.Append("\n\n").Append(munin
                ? Lang.T("Щодня набирається трохи сама, а ще в бою: здобич, боси, набіги, гнізда, твоя смерть і порятунок на волосині.")
                : Lang.T("Щодня набирається трохи сама, а ще в мирі й роботі: нові краї й підземелля, руни, сон, плавання, справи."));
            if (!full || item == null) return sb.ToString();
            float gain = GainMul(item, munin), cost = Price(munin, 1f);
            if (!Mathf.Approximately(gain, 1f)) sb.Append('\n').Append(Lang.F("Зараз сила набирається ×{0}.", Lang.Num(gain, "0.##")));
            if (!Mathf.Approximately(cost, 1f)) sb.Append('\n').Append(Lang.F("Дари зараз коштують ×{0}.", Lang.Num(cost, "0.##")));
            return sb.ToString();
        }
    }

    [HarmonyPatch(typeof(RuneStone), "Interact")]
    internal static class PowerRuneStonePatch
    {
        static void Postfix(RuneStone __instance, Humanoid character, bool hold)
        {
            if (!hold && __instance != null)
                Power.Read(character as Player, string.IsNullOrEmpty(__instance.m_text) ? "stone:" + Power.Spot(__instance.transform.position) : __instance.m_text);
        }
    }

    [HarmonyPatch(typeof(Vegvisit), "Interact")]
    internal static class PowerVegvisirPatch
    {
        static void Postfix(Vegvisit __instance, Humanoid character, bool hold)
        {
            if (!hold && __instance != null && __instance.m_locations.Count > 0)
                Power.Read(character as Player, "vegvisir:" + __instance.m_locations[0].m_locationName);
        }
    }
}
