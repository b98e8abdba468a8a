/*
 * Applies small per-breed traits for the two worn ravens, plus a Harmony patch that adds an extra
 * tab to the build menu. The getters return a bonus only when Is() passes for that breed, and a
 * neutral 1 or 0 otherwise. Tick drives the timed traits for each raven slot, with slot index 0
 * when munin is false and 1 when it is true. The slot's due times are kept in NextOre, NextBehind
 * and NextBoast. Ore shares OreSeen, OrePins, _oreLookedAt and _orePinsUntil with ClearOre, and
 * Behind keeps per-creature warning times in Warned.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Дрібні відмінності воронів домашньої породи.
    internal static class BreedTraits
    {
        /// <summary>
        /// Every trait id starts with this prefix, and Tag strips it again when building speech
        /// tags.
        /// </summary>
        private const string P = "br_";

        internal const string Albino = P + "albinos";
        internal const string Rusty = P + "irzhavyi";
        internal const string Grey = P + "syvyi";
        internal const string Pied = P + "strokatyi";
        internal const string OddEye = P + "riznookyi";
        internal const string Star = P + "zorianyi";
        internal const string Ghost = P + "pryzrachnyi";
        internal const string Ember = P + "zharovyi";

        /// <summary>
        /// Tuning values; the values named in minutes are turned into seconds (×60) where they are
        /// used.
        /// </summary>
        internal static float BondMul = 1.5f, TrustMulGrey = 1.15f;
        internal static float LootMul = 1.5f, RareMul = 2f;
        internal static float NightStrikePct = 15f, NightWingMul = 1.1f;
        internal static float LoyalMul = 2f, DeathMul = 0.5f;
        internal static float FireShare = 0.2f;
        internal static float OreRadius = 50f, OreEveryMinutes = 8f, OrePinMinutes = 5f, OreMoveAgain = 40f;
        internal static float BehindRadius = 25f, BehindAngle = 110f, BehindEvery = 40f;
        internal static float BoastPauseMinutes = 25f, BoastChance = 0.35f;

        /// <summary>
        /// These are due times per slot in Time.time seconds. A zero in NextOre or NextBehind means
        /// the trait is due at once, while a zero in NextBoast means a random first delay has not
        /// been chosen yet.
        /// </summary>
        private static readonly float[] NextOre = new float[2], NextBehind = new float[2], NextBoast = new float[2];
        private static readonly bool[] Both = { false, true };
        private static readonly List<Minimap.PinData> OrePins = new List<Minimap.PinData>();
        // ore already pinned; the last 40 spots are kept so the same rock is not shown again
        private static readonly List<Vector3> OreSeen = new List<Vector3>();
        private static readonly Dictionary<Character, float> Warned = new Dictionary<Character, float>();
        /// <summary>
        /// Sentinel far below the world. Its squared distance to the player always exceeds
        /// OreMoveAgain², so the next ore search is not held back by movement.
        /// </summary>
        private static Vector3 _oreLookedAt = new Vector3(0f, -99999f, 0f);
        /// <summary>
        /// Time when every current ore pin is removed together by ClearOre.
        /// </summary>
        private static float _orePinsUntil;

        // the trait counts only for an active bird of this breed that is not a stranger to the local player
        internal static bool Is(ItemDrop.ItemData item, string id) =>
            item != null && Breeds.Rolled(item) == id && Trust.Active(item) && !Trust.Stranger(item, Player.m_localPlayer);

        /// <summary>
        /// For example, a qualifying Albino bird gives 1.5, and any other bird gives 1.
        /// </summary>
        internal static float BondMulOf(ItemDrop.ItemData item) => Is(item, Albino) ? BondMul : 1f;
        internal static float TrustMul(ItemDrop.ItemData item) => Is(item, Grey) ? TrustMulGrey : 1f;
        internal static float LootMulOf(ItemDrop.ItemData item) => Is(item, Pied) ? LootMul : 1f;
        internal static float RareMulOf(ItemDrop.ItemData item) => Is(item, Pied) ? RareMul : 1f;

        /// <summary>
        /// The EnvMan.instance check comes first, so IsNight is asked only once the environment
        /// exists. The result is 15 at night for a qualifying Star bird and 0 otherwise.
        /// </summary>
        internal static float StrikePct(ItemDrop.ItemData item) =>
            Is(item, Star) && EnvMan.instance != null && EnvMan.IsNight() ? NightStrikePct : 0f;

        internal static float WingMul(ItemDrop.ItemData item) =>
            Is(item, Star) && EnvMan.instance != null && EnvMan.IsNight() ? NightWingMul : 1f;

        internal static float LoyalMulOf(ItemDrop.ItemData item) => Is(item, Ghost) ? LoyalMul : 1f;
        internal static float DeathMulOf(ItemDrop.ItemData item) => Is(item, Ghost) ? DeathMul : 1f;
        internal static float FireShareOf(ItemDrop.ItemData item) => Is(item, Ember) ? FireShare : 0f;
        internal static bool ColdProof(ItemDrop.ItemData item) => Is(item, Ember);

        /// <summary>
        /// The line is empty unless there is a night strike bonus. With the default 15f it reads
        /// +15%.
        /// </summary>
        internal static string WhyLine(ItemDrop.ItemData item)
        {
            float s = StrikePct(item);
            return s > 0f ? Lang.F("+ «Нічний птах» (ніч): +{0}%\n", Mathf.RoundToInt(s)) : "";
        }

        /// <summary>
        /// Ids with no case, including "-" and the empty string, get null, so callers must handle
        /// null.
        /// </summary>
        internal static string Text(string id)
        {
            switch (id)
            {
                case Albino:
                    return Lang.T("«Біла ворона»: чужі ворони звикають до нього швидше — дружба й ворожнеча міцніють у півтора раза швидше.");
                case Rusty:
                    return Lang.T("«Чує залізо»: раз на кілька хвилин помічає родовище руди поруч і позначає його на мапі.");
                case Grey:
                    return Lang.T("«Старий мудрець»: довіра росте на 15% швидше.");
                case Pied:
                    return Lang.T("«Сорочий нахил»: приносить здобич у півтора раза частіше, а скарби — удвічі частіше.");
                case OddEye:
                    return Lang.T("«Бачить обома світами»: каркає, коли ворог підкрадається до тебе ззаду.");
                case Star:
                    return Lang.T("«Нічний птах»: уночі б'є на 15% сильніше й літає на 10% швидше.");
                case Ghost:
                    return Lang.T("«Між світами»: після твоєї смерті лишається на плечі вдвічі частіше, а довіри втрачає вдвічі менше.");
                case Ember:
                    return Lang.T("«Тліюче пір'я»: частина удару — вогонь, що підпалює ціль; ніколи не мерзне.");
            }
            return null;
        }

        // тег репліки для породи: id без префікса
        internal static string Tag(string what, string id) => "breed_" + what + "_" + (id.StartsWith(P) ? id.Substring(P.Length) : id);

        /// <summary>
        /// Nothing happens while the player is missing or dead, so pin expiry and timers also wait
        /// until then.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (p == null || p.IsDead()) return;
            // Pins expire on one shared deadline, whichever raven placed them.
            if (OrePins.Count > 0 && Time.time >= _orePinsUntil) ClearOre();
            foreach (bool munin in Both)
            {
                var w = Trust.Worn(munin);
                // A slot is skipped when it has no bird, or the bird is inactive, away, or a
                // stranger to p.
                if (w == null || !Trust.Active(w) || Trust.Away(w) || Trust.Stranger(w, p)) continue;
                string id = Breeds.Rolled(w);
                // An empty or "-" roll means no breed, so neither traits nor boasts apply.
                if (id.Length == 0 || id == "-") continue;
                int k = munin ? 1 : 0;
                if (id == Rusty && Time.time >= NextOre[k]) Ore(p, munin, k);
                if (id == OddEye && Time.time >= NextBehind[k]) Behind(p, munin, k);
                // The first boast for a slot is scheduled randomly 180–600 s ahead.
                if (NextBoast[k] <= 0f) NextBoast[k] = Time.time + UnityEngine.Random.Range(180f, 600f);
                if (Time.time >= NextBoast[k])
                {
                    // The next attempt comes 60 s later whether or not anything is said. Boasts
                    // apply to every breed, not only the two timed traits.
                    NextBoast[k] = Time.time + 60f;
                    // boasts only outside a fight and when the shoulder voice may speak
                    if (!Senses.Fight && Director.May(Director.Voice.Shoulder))
                        PerkFx.Say(munin, Tag("boast", id), BoastChance, BoastPauseMinutes);
                }
            }
        }

        // «відчуває залізо»: раз на OreEveryMinutes, якщо поруч нова руда —
        // у мапу (позначки знімаються через OrePinMinutes)
        private static void Ore(Player p, bool munin, int k)
        {
            // A failed or skipped search is retried in 30 s. Only a find moves the next search to
            // OreEveryMinutes, which is 480 s by default.
            NextOre[k] = Time.time + 30f;
            if (Minimap.instance == null) return;
            // after an empty search, look again only once the player has moved far enough
            Vector3 far = p.transform.position - _oreLookedAt;
            // With the default 40 m, the player must move more than 40 m, which is a squared
            // distance of 1600, from the last empty search spot.
            if (far.sqrMagnitude < OreMoveAgain * OreMoveAgain) return;
            if (!RavenSkills.NearestOre(p.transform.position, OreRadius, OreSeen, out var at, out var drop))
            {
                // Remember where the search came up empty so the same area is not searched again
                // right away.
                _oreLookedAt = p.transform.position;
                return;
            }
            // After a find, reset the sentinel so the next search is not held back by distance.
            _oreLookedAt = new Vector3(0f, -99999f, 0f);
            NextOre[k] = Time.time + OreEveryMinutes * 60f;
            OreSeen.Add(at);
            // Drop the oldest spot once there are more than 40.
            if (OreSeen.Count > 40) OreSeen.RemoveAt(0);
            string name = Lang.Game(drop.m_itemData.m_shared.m_name);
            OrePins.Add(RavenSkills.AddOrePin(at, drop, name));
            // Each new pin pushes back the deadline for all pins, since ClearOre removes the whole
            // list at once.
            _orePinsUntil = Time.time + OrePinMinutes * 60f;
            ScreamFx.CawAll(p, munin, munin ? 0.95f : 1.25f, 0.6f);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("{0} чує залізо: {1} поруч — позначено на мапі", Plugin.RavenName(munin), Lang.Lower(name)));
            PerkFx.Say(munin, "breed_ore", 0.8f, 0f, "ore", Lang.Lower(name));
            Log("Breeds: " + Plugin.RavenName(munin) + " smelt ore (" + drop.name + ") " + Mathf.RoundToInt(Vector3.Distance(p.transform.position, at)) + " m off");
        }

        private static void ClearOre()
        {
            // Null entries are skipped. If the minimap is gone, the list is still emptied.
            if (Minimap.instance != null) foreach (var pin in OrePins) if (pin != null) Minimap.instance.RemovePin(pin);
            OrePins.Clear();
        }

        // «бачить обома світами»: ворог позаду — крик + репліка, з кулдауном на пару
        private static void Behind(Player p, bool munin, int k)
        {
            // The default recheck comes in half a second. Only a real warning pushes it to
            // BehindEvery, which is 40 s.
            NextBehind[k] = Time.time + 0.5f;
            // The dictionary is wiped once it holds more than 16 entries, which also forgets every
            // per-creature cooldown.
            if (Warned.Count > 16) Warned.Clear();
            // The look direction is flattened so the angle test works on the ground plane only.
            var look = p.GetLookDir(); look.y = 0f;
            // Looking almost straight up or down leaves a near-zero horizontal vector with no
            // usable angle.
            if (look.sqrMagnitude < 0.01f) return;
            foreach (var c in Character.GetAllCharacters())
            {
                // Only living, untamed, non-boss enemies of the player count.
                if (c == null || c == p || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.IsBoss() || !BaseAI.IsEnemy(p, c)) continue;
                var delta = c.transform.position - p.transform.position; delta.y = 0f;
                // The enemy must be between 3 m (since 9 = 3²) and BehindRadius away.
                if (delta.sqrMagnitude > BehindRadius * BehindRadius || delta.sqrMagnitude < 9f) continue;
                // At or beyond 110° counts as behind. An enemy directly behind is at 180°, and one
                // to the side is at 90° and is skipped.
                if (Vector3.Angle(look, delta) < BehindAngle) continue; // спереді
                if (!(c.GetBaseAI() is MonsterAI ai) || ai.GetTargetCreature() != p) continue; // тільки той, хто цілиться в тебе
                // Each creature is announced at most once per 180 s.
                if (Warned.TryGetValue(c, out float last) && Time.time - last < 180f) continue;
                Warned[c] = Time.time;
                NextBehind[k] = Time.time + BehindEvery;
                ScreamFx.CawAll(p, munin, munin ? 0.85f : 1.2f, 0.9f);
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0}: позаду — {1}!", Plugin.RavenName(munin), Lang.Game(c.m_name)));
                PerkFx.Say(munin, "breed_behind", 1f, 0f);
                Log("Breeds: " + Plugin.RavenName(munin) + " saw " + Utils.GetPrefabName(c.gameObject) + " behind you, " + Mathf.RoundToInt(delta.magnitude) + " m");
                // At most one warning is given per check.
                break;
            }
        }

        internal static void Revealed(ItemDrop.ItemData item, bool munin, string id)
        {
            // The reveal line is spoken only if this exact item object is the bird worn in that
            // slot.
            if (ReferenceEquals(Trust.Worn(munin), item)) PerkFx.Say(munin, Tag("reveal", id), 1f, 0f);
        }

        // said by Munin when Hugin is not worn, otherwise by either at random
        internal static void Seen(string name)
        {
            // When neither bird is worn, m is still true.
            bool m = (Trust.Worn(false) == null || (UnityEngine.Random.value < 0.5f && Trust.Worn(true) != null));
            PerkFx.Say(m, "breed_seen", 0.7f, 10f, "breed", name);
        }

        /// <summary>
        /// Messages are dropped when the plugin instance does not exist.
        /// </summary>
        private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log(s); }
    }

    // Вікно будівництва: додає власну вкладку до списку вкладок за призначенням.
    [HarmonyPatch]
    internal static class BuildTabPatch
    {
        /// <summary>
        /// Bit 30 is cast into the flags enum to mark the added tab; it is tested by value and not
        /// by name.
        /// </summary>
        private const Piece.UsageTagFlags Mine = (Piece.UsageTagFlags)(1 << 30);

        /// <summary>
        /// The type is looked up by name on every access.
        /// </summary>
        private static System.Type ListType => AccessTools.TypeByName("ByUsagePieceList");
        /// <summary>
        /// When the type cannot be found, Harmony skips this patch.
        /// </summary>
        private static bool Prepare() => ListType != null;
        /// <summary>
        /// The patch targets the constructor that takes one string.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.Constructor(ListType, new[] { typeof(string) });

        /// <summary>
        /// After the constructor runs, the Mine tag and its display name are appended to the list's
        /// two parallel arrays.
        /// </summary>
        private static void Postfix(object __instance)
        {
            try
            {
                var fTags = AccessTools.Field(ListType, "m_usageTags");
                var fNames = AccessTools.Field(ListType, "m_usageTagDisplayNames");
                var tags = fTags?.GetValue(__instance) as Piece.UsageTagFlags[];
                var names = fNames?.GetValue(__instance) as string[];
                // The arrays pair each tag with a name by index, so any mismatch aborts without
                // changes.
                if (tags == null || names == null || tags.Length != names.Length) return;
                // Guards against adding the tab twice.
                if (System.Array.IndexOf(tags, Mine) >= 0) return; // уже є
                // Arrays cannot grow, so copies one slot longer replace the originals.
                var t = new Piece.UsageTagFlags[tags.Length + 1];
                var n = new string[names.Length + 1];
                System.Array.Copy(tags, t, tags.Length);
                System.Array.Copy(names, n, names.Length);
                t[tags.Length] = Mine; n[names.Length] = "RavenWatch";
                fTags.SetValue(__instance, t);
                fNames.SetValue(__instance, n);
            }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Build tab: " + e.Message); }
        }
    }
}
