/*
 * Tracks how dirty each of the player's two ravens gets and what a bath does about it. Dirt is a
 * four-part mix of mud, ash, blood and bones kept as text in the raven item's custom data. Tick
 * samples the player's surroundings every few seconds and adds or rinses dirt. It also times the
 * post-bath shake and occasional spoken hints. Done wipes the dirt, grants a timed "fresh
 * feathers" strike bonus and schedules the shake. Publish packs each raven's visible stage and
 * main dirt kind into one networked int that Seen unpacks for any player. The tub helpers find a
 * nearby water-holding piece and pick spots in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Bath
    {
        /// <summary>
        /// Per-item keys: DirtKey holds the "mud;ash;blood;bones" mix, and FreshKey is a WorldTime
        /// timer. NetKey is the shared int on the player's ZDO that Publish writes.
        /// </summary>
        internal const string DirtKey = "RavenWatch_dirt";
        internal const string FreshKey = "RavenWatch_fresh";
        internal const string NetKey = "RavenWatch_Dirt";

        /// <summary>
        /// Indices into the stored mix, the Scratch array and KindIds. Their order must match the
        /// field order in the DirtKey string.
        /// </summary>
        internal const int Mud = 0, Ash = 1, Blood = 2, Bones = 3;
        internal static readonly string[] KindIds = { "mud", "ash", "blood", "bones" };

        /// <summary>
        /// Per-minute rates. Tick scales them by the sample length. RainPerMin is negative and is
        /// negated before being passed to Rinse.
        /// </summary>
        internal static float SwampPerMin = 1f;
        internal static float AshPerMin = 1.25f;
        internal static float FightPerMin = 0.75f;
        internal static float RainPerMin = -1f;
        internal static float BonesDirt = 7.5f;
        internal static float KillDirt = 0.75f;
        internal static float AgainMin = 25f, AgainMax = 40f;
        internal static float ShakeAfter = 3.5f, ShakeWindow = 20f;
        internal static float WetSeconds = 30f;

        internal const string FreshPctKey = "RavenWatch_freshPct";
        internal const string DirtyMinKey = "RavenWatch_dirtyMin";
        internal const string TubSeenKey = "RavenWatch_tubSeen";

        internal static float FreshMinutes = 20f;
        internal static float FreshTrustMul = 1.15f;
        /// <summary>
        /// At or above FreshUntilDirt the fresh bonus is dropped. FreshFrom and FreshDirtyFrom are
        /// the pre-wash dirt levels that earn FreshPct or FreshDirtyPct. Tubs add FreshTubPct.
        /// </summary>
        internal static float FreshUntilDirt = 50f;
        internal static float FreshFrom = 25f;
        internal static float FreshPct = 10f;
        internal static float FreshDirtyFrom = 50f;
        internal static float FreshDirtyPct = 20f;
        internal static float FreshTubPct = 5f;
        internal static float TubWishShare = 0.15f;
        internal static float HintProud = 20f, HintNeat = 30f, HintAt = 50f, HintBold = 70f;
        internal static float HintMinMin = 6f, HintMaxMin = 10f;
        internal static float ProudShare = 0.5f;
        internal static float TubMul = 1.5f, HandMul = 2f;
        internal static float HandFrom = 10f;
        internal const string Tub = "tub", Hand = "hand";
        internal static float Sink = 0.12f;

        /// <summary>
        /// One shared buffer for Mix. Every call overwrites it, so a caller must finish with one
        /// result before calling Mix or anything that uses it again.
        /// </summary>
        private static readonly float[] Scratch = new float[4];

        /// <summary>
        /// Parses up to four ';'-separated fields. Missing or unparsable fields stay 0, and
        /// negatives are clamped to 0. A null item, null data or no key yields all zeros.
        /// </summary>
        private static float[] Mix(ItemDrop.ItemData item)
        {
            for (int i = 0; i < Scratch.Length; i++) Scratch[i] = 0f;
            if (item == null || item.m_customData == null
                || !item.m_customData.TryGetValue(DirtKey, out var raw)) return Scratch;
            string[] bits = raw.Split(';');
            for (int i = 0; i < Scratch.Length && i < bits.Length; i++)
                if (float.TryParse(bits[i], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float v)) Scratch[i] = Mathf.Max(0f, v);
            return Scratch;
        }

        private static void Store(ItemDrop.ItemData item, float[] m)
        {
            if (item == null || item.m_customData == null) return;
            // Near-zero totals remove the key instead of storing "0;0;0;0". Values are written
            // with at most two decimals, so tiny amounts round away.
            if (m[0] + m[1] + m[2] + m[3] < 0.05f) { item.m_customData.Remove(DirtKey); return; }
            item.m_customData[DirtKey] =
                m[0].ToString("0.##", CultureInfo.InvariantCulture) + ";" +
                m[1].ToString("0.##", CultureInfo.InvariantCulture) + ";" +
                m[2].ToString("0.##", CultureInfo.InvariantCulture) + ";" +
                m[3].ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static float DirtOf(ItemDrop.ItemData item)
        {
            float[] m = Mix(item);
            return m[0] + m[1] + m[2] + m[3];
        }

        /// <summary>
        /// Ties go to the lower index, so a clean raven reports Mud.
        /// </summary>
        internal static int KindOf(ItemDrop.ItemData item)
        {
            float[] m = Mix(item);
            int best = 0;
            for (int i = 1; i < 4; i++) if (m[i] > m[best]) best = i;
            return best;
        }

        internal static float FilthyAt = 80f, FilthyGainPct = 30f;

        private static readonly string[] StageWords = Lang.Keys("чистий", "запорошений", "брудний", "дуже брудний");
        private static readonly string[] StageInk = { "#8FD18F", "#E8D27A", "#FFA552", "#FF6B6B" };
        internal static float DirtyGo = 50f;
        internal static float MinGap = 300f;
        private static readonly float[] ShakeAt = { -1f, -1f };
        private static readonly float[] HintNext = { -1f, -1f };

        /// <summary>
        /// The bounds are literals 25/50/80. Changing FilthyAt or DirtyGo does not move them.
        /// Example: 49.9 is stage 1 and 50 is stage 2.
        /// </summary>
        internal static int Stage(float dirt) { return dirt < 25f ? 0 : dirt < 50f ? 1 : dirt < 80f ? 2 : 3; }

        /// <summary>
        /// Total dirt is capped at 100 by adding only the remaining room. Example: at 98, soiling
        /// by 5 adds 2. Nicks.OnFilthy fires on each soiling that leaves the total at or above
        /// FilthyAt, not just the first.
        /// </summary>
        internal static void Soil(ItemDrop.ItemData item, float by, int kind)
        {
            if (item == null || by <= 0f) return;
            float[] m = Mix(item);
            float room = 100f - (m[0] + m[1] + m[2] + m[3]);
            if (room <= 0f) return;
            m[Mathf.Clamp(kind, 0, 3)] += Mathf.Min(by, room);
            Store(item, m);
            if (DirtOf(item) >= FilthyAt) Nicks.OnFilthy(item, KindOf(item));
        }

        /// <summary>
        /// Scales every kind by the same factor, so proportions are kept. Example: dirt 40 rinsed
        /// by 10 gives factor 0.75. OnClean fires whenever the result is under 25.
        /// </summary>
        private static void Rinse(ItemDrop.ItemData item, float by)
        {
            float[] m = Mix(item);
            float dirt = m[0] + m[1] + m[2] + m[3];
            if (dirt <= 0f) return;
            float left = Mathf.Clamp01((dirt - by) / dirt);
            for (int i = 0; i < 4; i++) m[i] *= left;
            Store(item, m);
            if (dirt - by < 25f) Nicks.OnClean(item);
        }

        /// <summary>
        /// Replaces the whole mix with a single kind, clamped to 0..100.
        /// </summary>
        private static void Set(ItemDrop.ItemData item, float v, int kind)
        {
            float[] m = Mix(item);
            for (int i = 0; i < 4; i++) m[i] = 0f;
            m[Mathf.Clamp(kind, 0, 3)] = Mathf.Clamp(v, 0f, 100f);
            Store(item, m);
        }

        /// <summary>
        /// Only the local player's active, present, own raven gets blood from a kill; the other one
        /// is unaffected.
        /// </summary>
        internal static void Killed()
        {
            var item = With(true);
            if (item != null) Soil(item, KillDirt, Blood);
        }

        // ---- freshly washed ----
        internal static float FreshLeft(ItemDrop.ItemData item)
        {
            if (item == null) return 0f;
            return WorldTime.Left(item.m_customData, FreshKey);
        }

        /// <summary>
        /// While fresh, returns the stored percent, or FreshPct if none was stored. Returns 0 once
        /// the timer has run out.
        /// </summary>
        internal static float StrikePct(ItemDrop.ItemData item)
        {
            if (FreshLeft(item) <= 0f) return 0f;
            return item.m_customData.TryGetValue(FreshPctKey, out string p)
                && float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? v : FreshPct;
        }

        /// <summary>
        /// Example: washed at 60 in a tub gives 20 + 5 = 25. At 30 by hand it gives 10. Below 25
        /// there is no bonus at all.
        /// </summary>
        internal static float FreshFor(float washed, string how)
        {
            if (washed < FreshFrom) return 0f;
            return (washed >= FreshDirtyFrom ? FreshDirtyPct : FreshPct)
                 + (how == Tub ? FreshTubPct : 0f);
        }

        internal static float DirtyMinutes(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData.TryGetValue(DirtyMinKey, out string s)
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
        }

        /// <summary>
        /// The stored value is the world UID. A tub seen in another world does not count here.
        /// </summary>
        internal static bool TubKnown(Player p)
        {
            return p != null && ZNet.instance != null
                && p.m_customData.TryGetValue(TubSeenKey, out string s)
                && s == ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
        }

        private static void NoFresh(ItemDrop.ItemData item)
        {
            item.m_customData.Remove(FreshKey);
            item.m_customData.Remove(FreshPctKey);
        }

        internal static float TrustMul(ItemDrop.ItemData item)
        {
            return FreshLeft(item) > 0f ? FreshTrustMul : 1f;
        }

        internal static float GainMul(ItemDrop.ItemData item)
        {
            // A raven at or above FilthyAt gains at 1 − 30/100 = 0.7 of the normal rate.
            return item != null && DirtOf(item) >= FilthyAt ? 1f - FilthyGainPct / 100f : 1f;
        }

        /// <summary>
        /// One line shows the coloured stage word and the rounded dirt out of 100. When fresh, a
        /// bonus-and-time line is put above it.
        /// </summary>
        internal static string BookNumbers(ItemDrop.ItemData item)
        {
            float dirt = DirtOf(item), fresh = FreshLeft(item);
            int st = Stage(dirt);
            string line = $"<color={StageInk[st]}>{Lang.T(StageWords[st])}</color> · {Mathf.RoundToInt(dirt)} / 100";
            return fresh > 0f
                ? $"<color=#FFD54F>{Lang.F("свіже пір'я +{0}% · ще {1}", Mathf.RoundToInt(StrikePct(item)), RavenAbilities.Clock(fresh))}</color>\n{line}"
                : line;
        }

        /// <summary>
        /// The "most on him" sentence is added only at dirt 1 or more. The filthy note is red while
        /// GainMul is below 1 and grey otherwise.
        /// </summary>
        internal static string BookTip(ItemDrop.ItemData item, bool munin)
        {
            int kind = KindOf(item);
            string more = DirtOf(item) < 1f ? "" :
                Lang.F("\n\nЗараз найбільше на ньому: {0}.",
                    kind == Bones ? Lang.T("кістяний пил") : kind == Blood ? Lang.T("кров") : kind == Ash ? Lang.T("попіл") : Lang.T("болото"));
            return Lang.F("<b>Бруд</b>\n\n{0} брудниться в болотах, у попелі, у бою{1} і в кістках. Дощ трохи змиває, купання — усе.\n\nПомити: сам летить до води чи в купіль; або стань у воду — «Жердина» в наказах стане «Помити».\n\n<b>Свіже пір'я</b> на {2} хв, якщо змито бруд: від {3} — удар +{4}%, від {5} — +{6}%. У гарячій купелі ще +{7}%.{8}",
                Plugin.RavenName(munin), munin ? Lang.T(", від крові вбитих") : "", Mathf.RoundToInt(FreshMinutes),
                Mathf.RoundToInt(FreshFrom), Mathf.RoundToInt(FreshPct), Mathf.RoundToInt(FreshDirtyFrom), Mathf.RoundToInt(FreshDirtyPct),
                Mathf.RoundToInt(FreshTubPct), more)
                + Lang.F("\n\n<color={0}>Дуже брудний (від {1}) набирає силу на {2}% повільніше.</color>",
                    GainMul(item) < 1f ? "#FF6B6B" : "#9A9A9A", Mathf.RoundToInt(FilthyAt), Mathf.RoundToInt(FilthyGainPct));
        }

        // ---------------- the raven itself ----------------
        private static string CharId(ItemDrop.ItemData item)
        {
            Norov.Character c = Norov.CharOf(item);
            return c == null ? "" : c.Id;
        }

        private static bool Neat(string id) { return id == "homebody" || id == "calm" || id == "fidget" || id == "proud"; }
        private static bool Rough(string id) { return id == "bold" || id == "huntsman"; }

        /// <summary>
        /// Character eagerness scaled by dirt: ×4 from 80, ×2 from 50, ×0.5 under 15. Example:
        /// proud at 60 gives 1.6 × 2 = 3.2.
        /// </summary>
        internal static float Eager(ItemDrop.ItemData item)
        {
            float dirt = DirtOf(item);
            float by = CharEager(item);
            return by * (dirt >= 80f ? 4f : dirt >= 50f ? 2f : dirt < 15f ? 0.5f : 1f);
        }

        internal static float CharEager(ItemDrop.ItemData item)
        {
            string id = CharId(item);
            return id == "proud" ? 1.6f : Neat(id) ? 1.3f : id == "bold" ? 0.5f : id == "huntsman" ? 0.7f : 1f;
        }

        internal static bool Dirty(ItemDrop.ItemData item)
        {
            return item != null && DirtOf(item) >= DirtyGo;
        }

        /// <summary>
        /// Picks a random 25–40 minutes, in seconds, divided by eagerness floored at 0.2. Example:
        /// bold (0.5) with a 30-minute draw waits 3600 s.
        /// </summary>
        internal static float Pause(ItemDrop.ItemData item)
        {
            return UnityEngine.Random.Range(AgainMin, AgainMax) * 60f / Mathf.Max(0.2f, CharEager(item));
        }

        /// <summary>
        /// Seconds spent bathing: tub 18–28, hand 7–8. Otherwise it depends on character, and
        /// homebody, calm and proud use SampleEvery (10) to 12.
        /// </summary>
        internal static float StayOf(ItemDrop.ItemData item, string how)
        {
            if (how == Tub) return UnityEngine.Random.Range(18f, 28f);
            if (how == Hand) return UnityEngine.Random.Range(7f, 8f);
            string id = CharId(item);
            return id == "homebody" || id == "calm" || id == "proud" ? UnityEngine.Random.Range(SampleEvery, 12f)
                :
                id == "fidget" ? UnityEngine.Random.Range(5f, 6f) : id == "bold" ? UnityEngine.Random.Range(6f, 7f) : UnityEngine.Random.Range(7f, 9f);
        }

        /// <summary>
        /// No outings at night without the "night" habit, or in cold or freezing weather unless the
        /// raven is cold-proof.
        /// </summary>
        internal static bool Weather(ItemDrop.ItemData item)
        {
            if (EnvMan.instance == null) return false;
            if (EnvMan.IsNight() && !Habits.Has(item, "night")) return false;
            if ((EnvMan.IsCold() || EnvMan.IsFreezing()) && !BreedTraits.ColdProof(item)) return false;
            return true;
        }

        internal static void Done(Player p, bool munin, ItemDrop.ItemData item, string how)
        {
            // The pre-wash dirt must be read before Set clears it. Both the bath hook and the
            // fresh percent depend on it.
            float was = DirtOf(item);
            Set(item, 0f, Mud);
            Nicks.OnBath(p, item, how, was);
            Nicks.OnClean(item);
            // A hand wash done in the tub counts as a tub bath.
            bool inTub = how == Tub || (how == Hand && InTub(p, TubNear(p)));
            float strike = FreshFor(was, inTub ? Tub : how);
            // A weaker wash never replaces a stronger bonus that is still running. An equal one
            // restarts the timer. Strangers get no bonus.
            if (item != null && !Trust.Stranger(item, p) && FreshMinutes > 0f && strike > 0f && strike >= StrikePct(item))
            {
                WorldTime.Set(item.m_customData, FreshKey, FreshMinutes * 60f);
                item.m_customData[FreshPctKey] = strike.ToString("0.#", CultureInfo.InvariantCulture);
            }
            if (item != null) item.m_customData.Remove(DirtyMinKey);
            if (inTub) Requests.OnTubBath(p, munin, item);
            Trust.Played(munin, how == Hand ? Lang.T("миття") : how == Tub ? Lang.T("купання з тобою") : Lang.T("купання"),
                how == Hand ? HandMul : how == Tub ? TubMul : 1f);
            // Tub baths get no shake. Other baths arm a shake ShakeAfter seconds later, and Tick
            // carries it out.
            if (how != Tub) ShakeAt[munin ? 1 : 0] = Time.time + ShakeAfter;
            Publish(p);
            if (AnimDirector.LogOn && Plugin.Instance != null)
                Plugin.Instance.Log("Raven world: " + Plugin.RavenName(munin) + " had a bath"
                    + (string.IsNullOrEmpty(how) ? "" : " (" + how + ")"));
        }

        private static float _nextSample;
        private const float SampleEvery = 10f;

        /// <summary>
        /// ScrubTick runs before the death check so a scrub clip is still stopped if the player
        /// dies.
        /// </summary>
        internal static void Tick(Player p)
        {
            ScrubTick(p);
            if (p == null || p.IsDead()) return;

            // wet bird: shakes a short while after the bath, once he sits on the shoulder
            float now = Time.time;
            for (int i = 0; i < 2; i++)
            {
                // Index 0 is Hugin and 1 is Munin. A pending shake waits for the raven to be
                // freshly seated, not hovering and arrived. It is dropped if that has not happened
                // within ShakeWindow seconds after it came due.
                if (ShakeAt[i] < 0f || now < ShakeAt[i]) continue;
                bool bond = i == 1;
                if (now > ShakeAt[i] + ShakeWindow) { ShakeAt[i] = -1f; continue; }
                var life = Shoulder.LocalLife(bond);
                if (life == null || !life.SitNew || life.Hovering || !Shoulder.Arrived(p, bond)) continue;
                ShakeAt[i] = -1f;
                ShoulderLife.ShakeOff(p, bond);
                Wet(p);
                PlayerReact.Splashed(p, bond);
                PerkFx.Say(bond, "bath_shake", 0.6f, 0f);
            }

            // One sample clock serves both ravens. Each sample counts as SampleEvery/60 minutes,
            // so the swamp adds 1/6 dirt per 10 s.
            if (now < _nextSample) return;
            _nextSample = now + SampleEvery;
            float mins = SampleEvery / 60f;

            Heightmap.Biome land = WorldGenerator.instance == null ? Heightmap.Biome.None
                : WorldGenerator.instance.GetBiome(p.transform.position);
            bool rain = EnvMan.IsWet() && !Senses.Indoors;
            bool outdoors = !Senses.Indoors && !Senses.Underground;

            bool[] both = { false, true };
            for (int i = 0; i < both.Length; i++)
            {
                bool munin = both[i];
                var item = With(munin);
                if (item == null) continue;

                if (outdoors && land == Heightmap.Biome.Swamp) Soil(item, SwampPerMin * mins, Mud);
                if (outdoors && land == Heightmap.Biome.AshLands) Soil(item, AshPerMin * mins, Ash);
                if (Senses.Fight) Soil(item, FightPerMin * mins, Blood);
                if (rain) Rinse(item, -RainPerMin * mins);

                // Crossing FreshUntilDirt ends the fresh bonus. The dirty-minutes counter grows by
                // one sample while at or above FreshDirtyFrom and resets below it.
                if (DirtOf(item) >= FreshUntilDirt) NoFresh(item);
                if (DirtOf(item) >= FreshDirtyFrom)
                    item.m_customData[DirtyMinKey] =
                        (DirtyMinutes(item) + mins).ToString("0.##", CultureInfo.InvariantCulture);
                else
                    item.m_customData.Remove(DirtyMinKey);
                Hint(munin, item, land);
            }
            Publish(p);
        }

        // Now and then, quietly, he says what is on him.
        private static void Hint(bool munin, ItemDrop.ItemData item, Heightmap.Biome land)
        {
            int n = munin ? 1 : 0;
            if (HintNext[n] < 0f)
            {
                HintNext[n] = Time.time + UnityEngine.Random.Range(HintMinMin, HintMaxMin) * 30f;
                return;
            }
            if (Time.time < HintNext[n] || WorldVisit.Active(munin)) return;
            string id = CharId(item);
            int kind = KindOf(item);
            // Speaking thresholds by character: proud 20, other neat ones 30, rough ones 70,
            // everyone else 50.
            if (DirtOf(item) < (id == "proud" ? HintProud : Neat(id) ? HintNeat : Rough(id) ? HintBold : HintAt)) return;
            // The boastful line never goes to a proud raven. It needs a rough character, or Munin
            // mostly bloody, and then only ProudShare of the time.
            bool proud = id != "proud" && (Rough(id) || (munin && kind == Blood))
                && UnityEngine.Random.value < ProudShare;
            bool dry = land == Heightmap.Biome.AshLands || WorldVisit.NoShore;

            // A dirty one asks for his tub now and then, if he knows one.
            bool wish = !proud && DirtOf(item) >= FreshDirtyFrom
                && TubKnown(Player.m_localPlayer) && UnityEngine.Random.value < TubWishShare;
            bool spoke = wish ? PerkFx.Say(munin, "dirt_tub_wish", 1f, 0f)
                : (proud ? PerkFx.Say(munin, "dirt_proud", 1f, 0f, "dirt", DirtWord(kind))
                    : PerkFx.Say(munin, "dirt_hint_" + KindIds[kind] + (dry ? "_dry" : ""), 1f, 0f));
            HintNext[n] = Time.time + (spoke ? UnityEngine.Random.Range(HintMinMin, HintMaxMin) * 60f : 30f);
        }

        internal static string DirtWord(int kind)
        {
            switch (kind)
            {
                case Bones: return Lang.T("мертвечиною");
                case Blood: return Lang.T("кров'ю");
                case Ash: return Lang.T("попелом");
                default: return Lang.T("болотом");
            }
        }

        // ---------------- shoulder look ----------------
        private static void Publish(Player p)
        {
            // Each raven gets a nibble: stage in bits 2–3 and kind in bits 0–1, with Munin's
            // shifted up by 4. Example: Hugin stage 2 ash (9) plus Munin stage 3 blood (14 << 4)
            // gives 233. Stage 0 or a perched raven leaves its nibble 0. The ZDO is written only
            // when the value changes.
            var zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            int bits = 0;
            for (int i = 0; i < 2; i++)
            {
                bool munin = i == 1;
                ItemDrop.ItemData item = RavenSeat.On(p, munin);
                if (item == null || Perches.On(item)) continue;
                int st = Stage(DirtOf(item));
                if (st > 0) bits |= ((st << 2) | KindOf(item)) << (munin ? 4 : 0);
            }
            if (zdo.GetInt(NetKey, 0) != bits) zdo.Set(NetKey, bits);
        }

        /// <summary>
        /// Reverses Publish. With 233, Munin gives 14, so kind 2 and stage 3. Hugin gives kind 1
        /// and stage 2. Without a ZDO both stage and kind read 0.
        /// </summary>
        internal static int Seen(Player pl, bool munin, out int kind)
        {
            var zdo = NetFlag.Zdo(pl, false);
            int v = zdo == null ? 0 : zdo.GetInt(NetKey, 0) >> (munin ? 4 : 0);
            kind = v & 3;
            return (v >> 2) & 3;
        }

        private static void Wet(Player p)
        {
            var seman = p.GetSEMan();
            if (seman == null) return;
            var se = seman.AddStatusEffect("Wet".GetStableHashCode(), true);
            // ttl minus the remaining time is the time already elapsed, so adding WetSeconds
            // leaves exactly 30 s remaining.
            if (se != null) { se.m_ttl = Mathf.Max(se.m_ttl - se.GetRemaningTime(), 0f) + WetSeconds; }
        }

        /// <summary>
        /// The local player's worn raven only if it is active, not away and not a stranger;
        /// otherwise null, and callers skip it.
        /// </summary>
        private static ItemDrop.ItemData With(bool munin)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = Trust.Worn(munin);
            return p == null || item == null || !Trust.Active(item) || Trust.Away(item) || Trust.Stranger(item, p) ? null : item;
        }

        internal sealed class TubAt
        {
            internal Piece Piece;
            internal WaterVolume Water;
            internal Bounds Box;
            internal bool Warm;
        }

        // ---------------- the tub ----------------
        private static readonly Dictionary<string, bool> HasWater = new Dictionary<string, bool>();
        private static readonly List<Piece> Near = new List<Piece>();
        private static float _tubAt = -99f;
        private static TubAt _tub;
        private static Vector3 _tubFrom;

        /// <summary>
        /// Reuses the last result for up to 3 s while the player stays within 2 m and the cached
        /// piece still exists. Otherwise it rescans pieces within 20 m, keeping the nearest that
        /// qualifies.
        /// </summary>
        internal static TubAt TubNear(Player p)
        {
            if (p == null) return null;
            Vector3 at = p.transform.position;
            if (Time.time - _tubAt < 3f && (at - _tubFrom).sqrMagnitude < 4f
                && (_tub == null || _tub.Piece != null)) return _tub;
            _tubAt = Time.time; _tubFrom = at; _tub = null;

            Near.Clear();
            Piece.GetAllPiecesInRadius(at, 20f, Near);
            float best = float.MaxValue;
            foreach (Piece piece in Near)
            {
                if (piece == null) continue;
                float d = (piece.transform.position - at).sqrMagnitude;
                // Distance is checked first so farther pieces skip the component lookups.
                if (d >= best) continue;
                string name = piece.m_name ?? "";
                // Whether a piece name holds a WaterVolume is cached by m_name for the whole
                // session.
                if (!HasWater.TryGetValue(name, out bool has))
                    HasWater[name] = has = piece.GetComponentInChildren<WaterVolume>() != null;
                if (!has) continue;
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Placement previews carry "_planned" in their object name and are skipped.
                if (piece.gameObject.name.IndexOf("_planned", StringComparison.Ordinal) >= 0) continue;
                var water = piece.GetComponentInChildren<WaterVolume>();
                var col = water == null ? null : water.GetComponent<Collider>();
                if (col == null) continue;
                var fire = piece.GetComponentInChildren<Fireplace>();
                best = d;
                _tub = new TubAt
                {
                    Piece = piece, Water = water, Box = col.bounds,
                    Warm = fire != null && fire.IsBurning()
                };
            }
            Near.Clear();
            // Finding a tub marks it as known for this world, which lets a dirty raven ask for it
            // in Hint.
            if (_tub != null && !TubKnown(p) && ZNet.instance != null)
                p.m_customData[TubSeenKey] = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            return _tub;
        }

        private static bool OverTub(TubAt t, Vector3 at)
        {
            var b = t.Box;
            // Over the water itself, not just the tub's footprint — a lawn
            // the box happens to sit above counts as the tub otherwise.
            return at.x > b.min.x && at.x < b.max.x && at.z > b.min.z && at.z < b.max.z
                && at.y > b.min.y - 0.3f && at.y < t.Water.GetWaterSurface(at, 0f) + 0.5f;
        }

        internal static bool InTubAt(Player p, Vector3 at)
        {
            var t = TubNear(p);
            return t != null && t.Piece != null && t.Water != null && OverTub(t, at);
        }

        internal static bool InTub(Player p, TubAt t)
        {
            if (p == null || t == null || t.Piece == null || t.Water == null) return false;
            return p.InWater() && OverTub(t, p.transform.position);
        }

        /// <summary>
        /// Beside fans out 0.7 m from the player toward the tub at 0, −25, +25, −50, +50, −75
        /// degrees. Otherwise it tries the box centre, then 0.35 m out at 60° steps. A candidate
        /// must lie inside the box footprint, sit Sink below the surface and be free per SitHere.
        /// </summary>
        internal static bool TubSpot(Player p, TubAt t, bool beside, out Vector3 at)
        {
            at = Vector3.zero;
            if (t == null || t.Piece == null || t.Water == null) return false;
            Vector3 c = t.Box.center, me = p.transform.position;
            // from the player's side towards the tub, fanned out
            Vector3 away = Vector3.ProjectOnPlane(c - me, Vector3.up);
            Vector3 side = away.sqrMagnitude > 0.04f ? away.normalized : p.transform.right;
            for (int i = 0; i < 6; i++)
            {
                Vector3 want = beside
                    ? me + Quaternion.Euler(0f, (i % 2 == 0 ? 1f : -1f) * 25f * ((i + 1) / 2), 0f) * side * 0.7f
                    : c + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * (i == 0 ? 0f : 0.35f);
                if (!t.Box.Contains(new Vector3(want.x, c.y, want.z))) continue;
                want.y = t.Water.GetWaterSurface(want, 0f) - Sink;
                if (SitHere.Taken(want) || !SitHere.Free(want)) continue;
                at = want; return true;
            }
            return false;
        }

        // water line over his feet
        internal static float Depth(Player p) { return p.GetLiquidLevel() - p.transform.position.y; }

        internal static float WadeFrom = 0.05f, WadeTo = 1.45f, KneelTo = 0.6f;
        private static float _scrubFrom = -1f;

        /// <summary>
        /// Standing over tub water always counts. Elsewhere it needs the player in water, not
        /// swimming, with depth strictly between WadeFrom and WadeTo.
        /// </summary>
        internal static bool Wading(Player p)
        {
            if (p == null || p.IsDead()) return false;
            if (InTub(p, TubNear(p))) return true;
            float d = Depth(p);
            return p.InWater() && !p.IsSwimming() && d > WadeFrom && d < WadeTo;
        }

        private static bool _knelt;

        internal static void Knelt() { _knelt = true; }

        private static void Unkneel(Player p)
        {
            // StopEmote is looked up by reflection once and cached. Any failure while invoking it
            // is swallowed.
            if (_stopEmote == null)
                _stopEmote = AccessTools.Method(typeof(Player), "StopEmote");
            try { if (_stopEmote != null) _stopEmote.Invoke(p, null); } catch { }
        }

        internal static void Scrub(Player p, bool munin)
        {
            if (!RavenSkills.Animations) return;
            BodyClips.Play(p, 2, "wash_raven", 0.3f, 1f);
            _scrubFrom = Time.time;
            _scrubMunin = munin;
        }

        private static bool _scrubMunin;

        /// <summary>
        /// The clip stops after 2.5 s, or at once if the player dies, swims or moves (speed² of 2
        /// or more). It is held up to 12 s while that raven's outing is active. A kneel flagged by
        /// Knelt is undone at the same moment.
        /// </summary>
        private static void ScrubTick(Player p)
        {
            if (_scrubFrom < 0f || p == null) return;
            float t = Time.time - _scrubFrom;
            bool staying = !p.IsDead() && !p.IsSwimming() && p.GetVelocity().sqrMagnitude < 2f;
            if (staying && t < 2.5f) return;
            // A hand-wash keeps going while he is still on his way.
            if (staying && t < 12f && WorldVisit.Active(_scrubMunin)) return;
            _scrubFrom = -1f;
            BodyClips.Stop(p, 2, 0.4f);
            if (_knelt) { _knelt = false; Unkneel(p); }
        }

        /// <summary>
        /// Returns the first reason a hand-wash cannot start, checked in this order, or null when
        /// it can. The last check refuses a raven with dirt under HandFrom.
        /// </summary>
        internal static string HandWhyNot(Player p, bool munin)
        {
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            if (item == null || Perches.On(item)) return Lang.F("{0} не на плечі.", Plugin.RavenName(munin));
            if (Trust.Stranger(item, p)) return Lang.T("Це не твій ворон.");
            if (Senses.Fight) return Lang.T("Не під час бою.");
            if (WorldVisit.Active(munin)) return Lang.F("{0} зараз літає у своїх справах.", Plugin.RavenName(munin));
            string bound = Perches.WhyNot(p, munin, out var _);
            if (bound != null) return bound;
            return DirtOf(item) < HandFrom ? Lang.F("{0} і так чистий.", Plugin.RavenName(munin)) : null;
        }

        private static System.Reflection.MethodInfo _stopEmote;

        internal static string Cmd(Player p, string[] a)
        {
            // a[1] picks the raven (h/hugin or m/munin). When present the subcommand shifts to
            // index 2, so k points at it.
            bool munin = a.Length > 1 && (a[1] == "m" || a[1] == "munin");
            int k = a.Length > 1 && (a[1] == "h" || a[1] == "m" || a[1] == "hugin" || a[1] == "munin") ? 2 : 1;
            var item = Trust.Worn(munin);
            if (item == null) return Plugin.RavenName(munin) + " не на плечі.";

            if (a.Length > k + 1 && a[k] == "dirt" && float.TryParse(a[k + 1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                // An unknown kind name falls back to Mud. Set replaces the whole mix, and a hint
                // is forced 2 s later to show the result.
                int ki = a.Length > k + 2 ? Array.IndexOf(KindIds, a[k + 2]) : Mud;
                Set(item, v, ki < 0 ? Mud : ki);
                if (v >= FreshUntilDirt) NoFresh(item);
                Publish(p);
                HintNext[munin ? 1 : 0] = Time.time + 2f;
            }
            else if (a.Length > k && a[k] == "now") return WorldVisit.BathNow(p, munin);
            else if (a.Length > k && a[k] == "fx") return DirtFx.DropNow(munin);
            else if (a.Length > k && a[k] == "fish") return WorldVisit.FishNow(p);
            else if (a.Length > k && a[k] == Hand) return WorldVisit.HandWash(p, munin)
                ?? Plugin.RavenName(munin) + ": washing by hand";
            else if (a.Length > k && a[k] == Tub)
            {
                var tub = TubNear(p);
                return tub == null ? "no tub within 20 m"
                    : $"tub {Utils.GetPrefabName(tub.Piece.gameObject)}, warm {tub.Warm}, you in it {InTub(p, tub)}, box {tub.Box.size:0.00} from y {tub.Box.min.y:0.00}, water at y {tub.Water.GetWaterSurface(tub.Box.center, 0f):0.00}";
            }

            // The dirt command falls through here to print the status line. The other subcommands
            // return their own text.
            float[] m = Mix(item);
            return $"{Plugin.RavenName(munin)}: dirt {Mathf.RoundToInt(DirtOf(item))} (mud {Mathf.RoundToInt(m[0])}, ash {Mathf.RoundToInt(m[1])}, blood {Mathf.RoundToInt(m[2])}, bones {Mathf.RoundToInt(m[3])}), stage {Stage(DirtOf(item))}, fresh {Mathf.RoundToInt(FreshLeft(item))} s +{Mathf.RoundToInt(StrikePct(item))}%, dirty {Mathf.RoundToInt(DirtyMinutes(item))} min, eager ×{Eager(item).ToString("0.0", CultureInfo.InvariantCulture)}. raven bath [h|m] [dirt <n> [mud|ash|blood|bones] | now | hand | tub | fx | fish]";
        }
    }
}
