/*
 * Defines the ten tricks a raven can do while held on the arm and decides which of them a given
 * raven has unlocked. Order hashes the item's Backup id plus the voice flag into a seed, shuffles
 * the ten tricks and keeps five per raven. Open turns the trust level into a count of unlocked
 * slots, and At, Known and Announce read that prefix of the order. Do plays a trick through
 * ArmPerch, lets a seated ShoulderLife react, speaks a line and adds trust when the raven is
 * yours.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Що ворон робить, коли його тримають на руці.
    /// </summary>
    internal static class ArmTricks
    {
        /// <summary>
        /// Trick numbers index the parallel arrays Names, Desc, Icons and Ids, so their order must
        /// stay in step with those lists; Count is their length.
        /// </summary>
        internal const int Scratch = 0;

        internal const int Blow = 1;

        internal const int Peck = 2;

        internal const int World = 3;

        internal const int Other = 4;

        internal const int Wings = 5;

        internal const int Swing = 6;

        internal const int Paw = 7;

        internal const int Pet = 8;

        internal const int Eyes = 9;

        /// <summary>
        /// кількість усіх трюків.
        /// </summary>
        internal const int Count = 10;

        /// <summary>
        /// скільки трюків може бути відкрито на руці.
        /// </summary>
        internal const int Slots = 5;

        /// <summary>
        /// рівень довіри, на якому відкривається перший трюк.
        /// </summary>
        internal const int FirstTrust = 3;

        /// <summary>
        /// скільки трюків ворон уже оголосив.
        /// </summary>
        private const string ToldKey = "RavenWatch_armTricksTold";

        /// <summary>
        /// Each get passes NamesSrc through Lang.Arr; the result is indexed by trick number.
        /// </summary>
        internal static string[] Names
        {
            get { return Lang.Arr(NamesSrc); }
        }
        private static readonly string[] NamesSrc = Lang.Keys(
            "Почухати під дзьобом",
            "Подути на пір'я",
            "Дати дзьобнути палець",
            "Показати світ",
            "На іншу руку",
            "Розправити крила",
            "Погойдати",
            "Дай лапу",
            "Погладити",
            "Очі в очі"
        );

        internal static string[] Desc
        {
            get { return Lang.Arr(DescSrc); }
        }
        private static readonly string[] DescSrc = Lang.Keys(
            "Чухаєш його пальцем під дзьобом, а він заплющує очі й тягне шию.",
            "Підносиш ближче й дмухаєш на пір'я: воно стає дибки, і ворон обтрушується.",
            "Підставляєш палець під дзьоб. Як дзьобне — залежить від ворона.",
            "Піднімаєш руку й повільно повертаєшся довкола: ворон роздивляється місцину й каже, що про неї думає.",
            "Ворон перепурхує на другу руку й лишається там. Ще раз — назад.",
            "Піднімаєш руку, і ворон розкриває крила, хизуючись.",
            "Легенько гойдаєш рукою, як вітер гілку, а ворон тримає рівновагу.",
            "Ворон піднімає лапу, а ти торкаєшся її пальцем.",
            "Другою рукою гладиш ворона на руці.",
            "Підносиш ворона до обличчя, і він дивиться тобі в очі й щось тобі каже."
        );

        /// <summary>
        /// Icons follow the same trick order; Other uses the "o-swap" icon.
        /// </summary>
        internal static readonly string[] Icons = new string[]
        {
            "o-scratch", "o-blow", "o-peck", "o-world", "o-swap", "o-wings", "o-swing", "o-paw", "o-pet", "o-eyes"
        };

        /// <summary>
        /// Ids build speech keys: "arm_new_" plus the id when a trick unlocks, and "arm_t_" plus
        /// the id after a trick is done.
        /// </summary>
        private static readonly string[] Ids = new string[]
        {
            "scratch", "blow", "peck", "world", "other", "wings", "swing", "paw", "pet", "eyes"
        };

        /// <summary>
        /// порядок трюків свій для кожного ворона: детермінований від Backup.Id і голосу, кешується.
        /// </summary>
        private static readonly Dictionary<string, int[]> OrderCache = new Dictionary<string, int[]>();

        /// <summary>
        /// A null item gives an empty id, so all null items share one order per voice. The result
        /// is cached with no eviction, and the same array is returned to every caller.
        /// </summary>
        internal static int[] Order(ItemDrop.ItemData item, bool munin)
        {
            string id = item == null ? null : Backup.Id(item), key = (id ?? "") + (munin ? "m" : "h");
            int[] got;
            if (OrderCache.TryGetValue(key, out got)) return got;
            // FNV-1a, 32 біти.
            uint h = 2166136261u;
            // The hash runs over the same string as the cache key, so one key always maps to one
            // order.
            string k = (id ?? "") + (munin ? "m" : "h");
            for (int i = 0; i < k.Length; i++) { h ^= (char)k[i]; h *= 16777619u; }
            int[] all = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            // Fisher–Yates shuffle driven by xorshift32 (shifts 13, 17, 5) seeded from the hash;
            // each step picks j in the range 0 to i.
            for (int i = all.Length - 1; i > 0; i--)
            {
                h ^= h << 13; h ^= h >> 17; h ^= h << 5;
                int j = (int)(h % (uint)(i + 1));
                int t = all[i]; all[i] = all[j]; all[j] = t;
            }
            // Only the first Slots entries of the shuffle are kept, so each raven gets five of the
            // ten tricks, in unlock order.
            got = new int[Slots];
            Array.Copy(all, 0, got, 0, Slots);
            OrderCache[key] = got;
            return got;
        }

        /// <summary>
        /// скільки трюків відкрито на руці: 0, доки довіра нижча за FirstTrust, далі по одному за рівень, не більше за Slots.
        /// </summary>
        internal static int Open(ItemDrop.ItemData item)
        {
            if (item == null || !Trust.Active(item)) return 0;
            // Example with FirstTrust 3: level 3 opens 1 slot, level 5 opens 3, level 9 gives 7,
            // clamped to 5, and level 1 gives -1, clamped to 0.
            return Mathf.Clamp(Trust.Level(item) - FirstTrust + 1, 0, Slots);
        }

        /// <summary>
        /// рівень довіри, на якому відкривається слот.
        /// </summary>
        internal static int TrustOfSlot(int slot)
        {
            // Inverse of Open: slot 0 unlocks at trust 3 and slot 4 at trust 7, the level where
            // Open first reaches slot + 1.
            return FirstTrust + slot;
        }

        /// <summary>
        /// трюк у слоті або -1, якщо слот ще не відкрито.
        /// </summary>
        internal static int At(ItemDrop.ItemData item, bool munin, int slot)
        {
            // A negative slot or one not yet unlocked yields -1 without computing the order.
            if (slot < 0 || slot >= Open(item)) return -1;
            return Order(item, munin)[slot];
        }

        /// <summary>
        /// назви відкритих трюків через кому, або null, якщо жодного.
        /// </summary>
        internal static string Known(ItemDrop.ItemData item, bool munin)
        {
            int open = Open(item);
            if (open <= 0) return null;
            int[] mine = Order(item, munin);
            string[] names = Names;
            StringBuilder sb = new StringBuilder();
            // Names are listed in unlock order, separated by ", ".
            for (int i = 0; i < open; i++) sb.Append((i > 0 ? ", " : "") + names[mine[i]]);
            return sb.ToString();
        }

        /// <summary>
        /// ворон оголошує щойно відкритий трюк, якщо ще не казав про нього. true, якщо щось сказав.
        /// </summary>
        internal static bool Announce(Player p, bool munin, ItemDrop.ItemData item)
        {
            int open = Open(item), told = 0;
            string s;
            // A missing key or an unparsable value leaves told at 0.
            if (item.m_customData != null && item.m_customData.TryGetValue(ToldKey, out s)) int.TryParse(s, out told);
            if (open <= told) return false;
            // Only the newest slot (open - 1) is announced. If several levels opened at once, the
            // earlier tricks are never announced because told jumps straight to open. When Say
            // returns false nothing is stored, so the announcement is tried again on a later call.
            if (!PerkFx.Say(munin, "arm_new_" + Ids[Order(item, munin)[open - 1]], 1f, 0f, new string[0])) return false;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[ToldKey] = open.ToString();
            return true;
        }

        /// <summary>
        /// виконати трюк на руці: жест, реакція сидячого ворона, репліка й довіра.
        /// </summary>
        internal static void Do(Player p, bool munin, int trick, bool yours)
        {
            ShoulderLife life = Shoulder.LifeOf(p, munin);
            // sit guards every React call, so life is non-null wherever SitDirectorNow is used.
            bool sit = life != null && life.SitNew;
            switch (trick)
            {
                // Unknown trick numbers do nothing, which also keeps Ids[trick] below within
                // range.
                default:
                    return;
                case Scratch:
                    // If the gesture is refused, the trick ends with no reaction, line or trust.
                    if (!ArmPerch.Gesture(p, munin, "arm_scratch_", Gestures.Pri.Answer)) return;
                    if (sit) life.SitDirectorNow.React(life, "Підставляє шию", 0.6f);
                    break;
                case Blow:
                    if (!ArmPerch.Gesture(p, munin, "arm_blow_", Gestures.Pri.Answer)) return;
                    if (sit) life.SitDirectorNow.React(life, "Струшується", 1.2f);
                    break;
                case Peck:
                    // Munin uses its own harder peck gesture set.
                    if (!ArmPerch.Gesture(p, munin, munin ? "arm_peckhard_" : "arm_peck_", Gestures.Pri.Answer)) return;
                    if (sit) life.SitDirectorNow.React(life, "Штурхає", 0.8f);
                    break;
                case World:
                    if (!ArmPerch.Gesture(p, munin, "arm_world_", Gestures.Pri.Answer)) return;
                    if (sit) life.SitDirectorNow.React(life, "Косить оком", 1f);
                    break;
                case Other:
                    if (!ArmPerch.SwapArm(p, munin)) return;
                    break;
                case Wings:
                    if (!ArmPerch.Gesture(p, munin, "arm_wings_", Gestures.Pri.Answer)) return;
                    if (sit) life.SitDirectorNow.React(life, "Розправляє крило", 0.5f);
                    // Flap runs whenever a ShoulderLife exists, seated or not.
                    if (life != null) life.Flap(1.8f);
                    break;
                case Swing:
                    if (!ArmPerch.Gesture(p, munin, "arm_swing_", Gestures.Pri.Answer)) return;
                    if (sit) life.SitDirectorNow.React(life, "Тримається", 0.3f);
                    break;
                case Paw:
                    if (!ArmPerch.Gesture(p, munin, "arm_paw_", Gestures.Pri.Answer)) return;
                    if (sit) life.SitDirectorNow.React(life, "Підібрав лапу", 0.5f);
                    break;
                case Pet:
                case Eyes:
                    // Pet and Eyes skip the shared line below: ArmPerch.Core handles them, and
                    // trust is added only when Core succeeds and the raven is yours.
                    if (ArmPerch.Core(p, munin, trick == Pet ? ArmPerch.ActPet : ArmPerch.ActEyes, yours) && yours) Trust.OnArm(munin);
                    return;
            }
            // Shared ending for every gesture trick and for the arm swap.
            PerkFx.Say(munin, "arm_t_" + Ids[trick], 0.6f, 1.5f, new string[0]);
            if (yours) Trust.OnArm(munin);
        }
    }
}
