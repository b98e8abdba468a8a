/*
 * Holds a weighted catalog of small resident whims, each with a duration range, an eligibility
 * check and a plan factory. Maybe rolls the resident's whim chance, then Pick weighs every
 * eligible whim by its base weight and the resident's nature and draws one at random; the plan
 * built from it goes to the mind for a random time between Min and Max. Force skips eligibility
 * and the roll and starts a whim by id. Washing spots come from the base's first tub or a shore
 * point and are cached per base for a minute. Each Can check is timed through NpcPerf.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Дрібні примхи мешканців: посидіти, погрітися біля вогню, потягнутися, задивитися, помитися.
    internal static class NpcWhims
    {
        /// <summary>
        /// Id is the key for Force, for the nature multiplier and for the perf counter. Word is the
        /// shown text. Min and Max are seconds.
        /// </summary>
        internal sealed class Whim
        {
            public string Id;
            public string Word;
            public float Weight = 1f;
            public float Min = 30f, Max = 60f;
            public bool AtPost;                 // і на варті теж
            /// <summary>
            /// By default every resident is eligible.
            /// </summary>
            public System.Func<NpcResident, bool> Can = r => true;
            /// <summary>
            /// A factory can return null. Maybe then gives nothing.
            /// </summary>
            public System.Func<NpcResident, NpcMind.Plan> Make;
        }

        /// <summary>
        /// Pick walks this list in order when it draws. "eat" has weight 0 and a Can that is always
        /// false, so only Force can start it.
        /// </summary>
        internal static readonly List<Whim> All = new List<Whim>
        {
            new Whim { Id = "rest", Word = Lang.K("перепочиває"), Weight = 4f, Min = 60f, Max = 150f,
                Make = r => NpcPlaces.Best(r.Actor, "seat") ?? NpcPlaces.RestHere(r.Actor) },
            new Whim { Id = "fire", Word = Lang.K("гріється біля вогню"), Weight = 3f, Min = 90f, Max = 180f,
                Can = r => NpcPlaces.AnyFire(r.Actor),
                Make = r => NpcPlaces.Best(r.Actor, "fire") },
            new Whim { Id = "break", Word = Lang.K("перепочиває біля роботи"), Weight = 2f, Min = 25f, Max = 50f,
                Can = r => r.Actor.Worker != null && r.Actor.Worker.Works && !Guard.Hired(r.Actor),
                Make = r => NpcPlaces.Best(r.Actor, "craft") },
            // У гостях: до сусіднього дому.
            new Whim { Id = "guest", Word = Lang.K("гріється в гостях"), Weight = 1f, Min = 60f, Max = 120f,
                Can = r => r.Actor.Def.Settler && NpcPrivate.CanVisit(r),
                Make = r => NpcPrivate.Visit(r) },
            new Whim { Id = "stretch", Word = Lang.K("потягується"), Weight = 1f, Min = 6f, Max = 10f, AtPost = true,
                Make = r =>
                {
                    // Коли його видно — кліп «руки вгору»; інакше або як кліп не вдався — жест.
                    if (r.Actor.Body != null && (!NpcClock.Seen(r.Actor) || !r.Actor.Body.Clip("stretch_up", 0f)))
                        r.Actor.Body.Gesture("flex", false);
                    // An Idle plan at the current spot, so the whim counts as reached at once.
                    return new NpcMind.Plan { Kind = NpcMind.Task.Idle, To = r.transform.position };
                } },
            // Хоч куди дивиться: один раз у випадковий бік.
            new Whim { Id = "gaze", Word = Lang.K("задивився"), Weight = 2f, Min = 8f, Max = 16f, AtPost = true,
                Make = r =>
                {
                    // Picks a random direction 20 m away and looks at a point 2 m above that spot.
                    var off = UnityEngine.Random.insideUnitCircle.normalized * 20f;
                    // Shading the eyes plays on about half of the gazes, and only while the actor
                    // is seen.
                    if (r.Actor.Body != null && NpcClock.Seen(r.Actor) && UnityEngine.Random.value < 0.5f) r.Actor.Body.Clip("shade_eyes", 0f);
                    return new NpcMind.Plan { Kind = NpcMind.Task.Idle, To = r.transform.position,
                        Looks = true, Look = r.transform.position + new UnityEngine.Vector3(off.x, 2f, off.y) };
                } },
            // Митися: до діжки (сидячи) або до берега й на коліна.
            // Точки кешуються на хвилину для кожної бази.
            new Whim { Id = "wash", Word = Lang.K("миється"), Weight = 1.5f, Min = 50f, Max = 80f,
                Can = r => Wash(r) != null, Make = r => Wash(r) },

            // Лагодить.
            new Whim { Id = "mend", Word = Lang.K("лагодить"), Weight = 2.5f, Min = 120f, Max = 180f,
                Can = r => r.Actor.Def.Settler && !Guard.Hired(r.Actor) && NpcChores.CanMend(r),
                Make = r => NpcChores.Plan("mend") },

            // Годує приручених звірів.
            new Whim { Id = "tend", Word = Lang.K("годує звірів"), Weight = 2.5f, Min = 90f, Max = 150f,
                Can = r => r.Actor.Def.Settler && NpcChores.CanTend(r),
                Make = r => NpcChores.Plan("tend") },

            // Дрімає на місці, коли вдача до того схильна і не голодний.
            new Whim { Id = "nap", Word = Lang.K("дрімає"), Weight = 1f, Min = 60f, Max = 180f,
                Can = r => NpcNature.Whim(NpcNature.Of(r.Actor), "nap") > 1f && !NpcHunger.IsHungry(r.Actor),
                Make = r => { var p = NpcPlaces.RestHere(r.Actor); return new NpcMind.Plan { Kind = NpcMind.Task.Go, To = p.To, Near = 1.2f, Pose = "rest" }; } },

            // Іти їсти: лише на вимогу, сама не випадає.
            new Whim { Id = "eat", Word = Lang.K("іде їсти"), Weight = 0f, Min = 240f, Max = 300f,
                Can = r => false, Make = r => NpcMeals.Plan() },
        };

        /// <summary>
        /// Keyed by the base centre. Each value holds the time it was cached and the points: stand
        /// point, look point and a flag whose x is above 0.5 for a tub.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, Vector3[]>> WashAt = new Dictionary<string, KeyValuePair<float, Vector3[]>>();

        // Діжка їхньої бази; нема — місце на березі.
        private static NpcMind.Plan Wash(NpcResident r)
        {
            NpcBase b = r.Base;
            if (b == null || !b.Ready) return null;
            // A centre of (12.4, y, -7.6) gives the key "12,-8".
            string key = Mathf.RoundToInt(b.Centre.x) + "," + Mathf.RoundToInt(b.Centre.z);
            // Refreshes when the entry is missing or 60 s old. A null result is cached too, so a
            // base with nothing to wash at is rescanned only once a minute.
            if (!WashAt.TryGetValue(key, out var hit) || Time.time - hit.Key >= 60f)
            {
                Vector3[] pt = Tub(b);
                // The shore is used only when the base has no tub. The zero flag marks a shore
                // spot.
                if (pt == null && b.ShoreSpot(out Vector3 onS, out Vector3 look))
                    pt = new[] { onS, look, Vector3.zero };
                // Past 50 entries the whole cache is wiped rather than trimmed.
                if (WashAt.Count > 50) WashAt.Clear();
                WashAt[key] = new KeyValuePair<float, Vector3[]>(Time.time, pt);
            }
            // Can and Make both call Wash, and the second call is normally served from this cache.
            Vector3[] p = WashAt[key].Value;
            // Also gives no whim when NpcPrivate.Off holds for this actor, base and spot.
            if (p == null || NpcPrivate.Off(r.Actor, b, p[0])) return null;
            bool inside = p[2].x > 0.5f;
            if (!inside && NpcBackstory.Fact(r.Actor, "боїться_води")) return null; // хто боїться води — до берега не йде
            // At a tub the actor stops 0.4 m away and sits. At the shore it stops 0.8 m away and
            // kneels. In both cases it faces the look point.
            return new NpcMind.Plan { Kind = NpcMind.Task.Go, To = p[0], Near = inside ? 0.4f : 0.8f,
                Pose = inside ? "sit" : "kneel", Looks = true, Look = p[1] };
        }

        // Перша діжка бази: сісти біля неї й дивитися вперед.
        private static Vector3[] Tub(NpcBase b)
        {
            // Only the first non-null tub is used, with a look point 2 m in front of it.
            if (b.Tubs == null) return null;
            foreach (Piece tub in b.Tubs)
            {
                if (tub == null) continue;
                Vector3 p = tub.transform.position;
                return new[] { p, p + tub.transform.forward * 2f, Vector3.right };
            }
            return null;
        }

        // Іноді дає примху, коли розум зайнятий лише примхою або нічим.
        internal static void Maybe(NpcResident r)
        {
            NpcMind m = r.Mind;
            // Gives nothing while the mind runs anything above the whim layer.
            if (m == null || m.NowLayer > NpcMind.Layer.Whim) return;
            if (!m.WhimFree("whim")) return;
            // With a WhimChance of 0.2, about one call in five gets past this line.
            if (Random.value > NpcPersona.Of(r.Actor).WhimChance) return;
            Whim pick = Pick(r);
            if (pick == null) return;
            NpcMind.Plan plan = pick.Make(r);
            if (plan == null) return;
            // Maybe passes false in the flag where Force passes true, and gives up if the mind
            // declines.
            if (!m.TakeWhim(plan, Random.Range(pick.Min, pick.Max), "whim", false)) return;
            Npcs.Log($"{r.Actor.Id}: whim «{pick.Id}» ({Mathf.RoundToInt(plan.Until - Time.time)} s)");
        }

        // Примха на вимогу за назвою; невідома назва — список усіх.
        internal static string Force(NpcResident r, string id)
        {
            foreach (var w in All)
                if (w.Id == id)
                {
                    // Eligibility and the chance roll are skipped here, so any listed whim can be
                    // forced.
                    NpcMind.Plan pl = w.Make(r);
                    if (!r.Mind.TakeWhim(pl, Random.Range(w.Min, w.Max), "whim", true)) return "Ні.";
                    return "Примха «" + w.Word + "» на " + Mathf.RoundToInt(pl.Until - Time.time) + " с.";
                }
            // An unknown id returns the list of all ids.
            var all = new List<string>(); foreach (var w in All) all.Add(w.Id);
            return "Примхи: " + string.Join(", ", all.ToArray());
        }

        // Лічильники часу для кожної перевірки Can.
        private static readonly System.Collections.Generic.Dictionary<string, int> PerfCan = new System.Collections.Generic.Dictionary<string, int>();

        private static bool Can(Whim w, NpcResident r)
        {
            // Registers one perf counter per whim id on first use. The finally block records the
            // time even if Can throws.
            if (!PerfCan.TryGetValue(w.Id, out int c)) PerfCan[w.Id] = c = NpcPerf.Id("whim can: " + w.Id);
            long t0 = NpcPerf.Now();
            try { return w.Can(r); }
            finally { NpcPerf.Add(c, t0); }
        }

        /// <summary>
        /// A reused buffer, grown only when the list outgrows it.
        /// </summary>
        private static float[] _worth = new float[0]; // ваги примх для Pick

        private static Whim Pick(NpcResident r)
        {
            // On watch, only whims marked AtPost can be picked.
            bool guard = Guard.OnWatch(r.Actor);
            NpcNature n = NpcNature.Of(r.Actor);
            float sum = 0f;
            if (_worth.Length < All.Count) _worth = new float[All.Count];
            for (int i = 0; i < All.Count; i++)
            {
                Whim w = All[i];
                // Worth is the base weight times the resident's nature multiplier for that whim.
                // It is zero if the whim is ineligible.
                _worth[i] = (!guard || w.AtPost) && Can(w, r) ? w.Weight * NpcNature.Whim(n, w.Id) : 0f;
                sum += _worth[i];
            }
            // No eligible whim with a positive worth gives no pick.
            if (sum <= 0f) return null;
            // For worths [4, 0, 2] the sum is 6. A roll of 5 drops to 1 after the first, skips the
            // zero, and reaches -1 at index 2.
            float roll = Random.value * sum;
            for (int i = 0; i < All.Count; i++)
            {
                if (_worth[i] <= 0f) continue;
                roll -= _worth[i];
                if (roll <= 0f) return All[i];
            }
            // Reached only if float rounding leaves the roll just above zero.
            return null;
        }
    }
}
