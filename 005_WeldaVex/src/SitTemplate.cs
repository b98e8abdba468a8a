/*
 * Keyed pose template: a 5×12 grid of per-key, per-bone Vector3 offsets plus the settings for
 * choosing, timing and voicing a sit. At samples a bone between its two nearest keys with
 * smoothstep easing, HasWings scans the grid, and SitRun reads both when it builds and plays one
 * run. Copy duplicates a template by writing it to text and parsing it back.
 */
using UnityEngine;

namespace WeldaVex
{
    // Позування із ключами: 5 ключів — 0, ¼, ½, ¾, 1; між ними плавно.
    // Кожна з 12 деталей — окрема крива.
    internal sealed class SitTemplate
    {
        internal const int Keys = 5;
        internal const int Bones = 12;    // 0..2 — крило, 3..5 — внутрішнє крило
        // тіло: 6 тулуб, 7 шия, 8 голова, 9 хвіст, 10 дзьоб, 11 присід

        internal static readonly string[] BoneNames =
            { "Крило: плече", "Крило: лікоть", "Крило: кисть",
              "Внутрішнє: плече", "Внутрішнє: лікоть", "Внутрішнє: кисть",
              "Тулуб", "Шия", "Голова", "Хвіст", "Дзьоб", "Присід" };

        public string Name = "Новий шаблон";
        public bool Builtin;
        public int Only;           // 0 — обидва, 1 — лише Хуґін, 2 — лише Мунін
        public int Look;

        public float WeightH = 1f, WeightM = 1f;   // як часто обирати; 0 — ніколи
        public readonly bool[] Sits = new bool[10];
        public readonly bool[] Moods = { true, true, true, true };   // який настрій так
        public int Prio = 3;
        public float SecMin = 1.5f, SecMax = 2.5f; // скільки триває; 0 — до кінця кліпу
        public float In = 0.2f, Out = 0.35f;       // приплив і утихання
        public float Rest = 20f;                   // відпочинок після, сек.
        public float Vary = 0.1f;                  // розкид на кожного
        public int Clip = -1;                      // -1 — без голосу, 7 — будь-який із 1..3

        public float Tremble;                      // сила; 0 — без тремтіння
        public float TrembleHz = 7f;               // швидкість, гц
        public float Flap;
        public float KickPitch, KickRoll, KickDip;
        public float BeakHz;

        public float CawH, CawM;
        public float CawPitchH = 1.15f, CawPitchM = 0.9f;
        public float CawVolume = 0.45f;
        public bool Shake;
        public bool Step;
        public bool Mirror;
        public bool Need;
        public float Reach;
        public string[] Suits = new string[0];
        public string Answer = "";
        public float AnswerChance = 0.6f;
        public float AnswerMin = 0.3f, AnswerMax = 0.8f;

        /// <summary>
        /// True when any key has a nonzero offset on one of the six wing bones (0..5), or Tremble
        /// is positive. SitRun copies this into Wings and uses it to decide whether to draw Back.
        /// </summary>
        internal bool HasWings
        {
            get
            {
                for (int k = 0; k < Keys; k++)
                    for (int b = 0; b < 6; b++)
                        if (Pose[k, b] != Vector3.zero) return true;
                return Tremble > 0f;
            }
        }

        /// <summary>
        /// Indexed [key, bone]; rows 0..5 are the wing bones checked by HasWings.
        /// </summary>
        public readonly Vector3[,] Pose = new Vector3[Keys, Bones];

        internal bool For(bool munin)
        {
            // Any Only value other than 0, 1 or 2 matches neither bird.
            return Only == 0 || (Only == 1 && !munin) || (Only == 2 && munin);
        }
        /// <summary>
        /// A negative weight counts as 0.
        /// </summary>
        internal float WeightFor(bool munin) { return Mathf.Max(0f, munin ? WeightM : WeightH); }

        /// <summary>
        /// Stable hash of Name masked to 14 bits (0..16383); renaming a template changes its Id and
        /// so the random draws in SitRun.Make, and two names can share an Id.
        /// </summary>
        internal int Id { get { return StringExtensionMethods.GetStableHashCode(Name) & 0x3FFF; } }

        internal Vector3 At(float u, int bone)
        {
            // Example u = 0.6: x = 2.4, i = 2, f = 0.4, eased to 0.352, so the result is 35.2% of
            // the way from key 2 to key 3.
            float x = Mathf.Clamp01(u) * (Keys - 1);
            // At u = 1, x = 4 and i is held at 3 so that f = 1 lands exactly on key 4.
            int i = Mathf.Min((int)x, Keys - 2);
            float f = Mathf.Clamp01(x - i);
            f = f * f * (3f - 2f * f);
            return Vector3.Lerp(Pose[i, bone], Pose[i + 1, bone], f);
        }

        internal SitTemplate Copy(string name)
        {
            SitTemplate t = SitTemplates.FromText(SitTemplates.ToText(this));
            t.Name = name;
            t.Builtin = false;
            return t;
        }
    }
}
