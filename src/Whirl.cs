/*
 * Runs a combat burst in which both ravens keep striking foes around the player, paid per blow.
 * Start builds one volley per raven and hands StrikeFlight a target picker, a peck builder and a
 * hit callback; if either launch fails, both flights are ended. Each hit spends power from the
 * raven that struck, and a failure is stored in _dry so the next Tick ends the whirl. Tick also
 * ends it on death, an unworn raven, a stopped flight, a dome or an idle stretch. Watch replays
 * another player's whirl locally without hits, keeping separate target memory per owner in
 * GivenThere.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Вихор: обидва ворони разом б'ють серію по ворогах довкола плеєра.
    internal static class Whirl
    {
        /// <summary>
        /// Search radius in metres; PerBlow is the power per hit and StartMin the power each raven
        /// needs to begin.
        /// </summary>
        internal static float Radius = 10f;
        internal static float PerBlow = 5f;
        internal static float StartMin = 20f;
        internal static float Cooldown = 2400f;
        /// <summary>
        /// Pace goes to StrikeFlight, and BossShare to Strike.VolleyHit.
        /// </summary>
        internal static float Pace = 1.25f;
        internal static float BossShare = 0.5f;
        /// <summary>
        /// Only the first Counted blows are hits that count, and Quiet turns true once that many
        /// have landed.
        /// </summary>
        internal static int Counted = 10;
        internal static float IdleSeconds = 8f;

        private static int _blows;
        private static bool _on;
        private static string _dry;
        private static float _lastBlow;
        /// <summary>
        /// One volley per raven: index 0 is Hugin, 1 is Munin.
        /// </summary>
        private static readonly Strike.Volley[] Volleys = new Strike.Volley[2];
        /// <summary>
        /// Maps each target to the Time.time it was last picked, so picks rotate among foes.
        /// </summary>
        private static readonly Dictionary<Character, float> Given = new Dictionary<Character, float>();
        private static readonly Dictionary<Player, Dictionary<Character, float>> GivenThere = new Dictionary<Player, Dictionary<Character, float>>();

        internal static float FrostShare = 0.25f;

        internal static bool Quiet()
        {
            return _on && _blows >= Counted;
        }

        internal static float PerBlowNow()
        {
            return PerBlow * GiftUp.CostMul("pwhirl");
        }

        internal static bool On()
        {
            return _on;
        }

        internal static void Reset()
        {
            Player p = Player.m_localPlayer;

            if (_on && p != null) { StrikeFlight.WhirlEnd(p, false); StrikeFlight.WhirlEnd(p, true); NetFlag.Set(p, "RavenWatch_WhirlOn", false); }
            _on = false;
            Given.Clear();
            GivenThere.Clear();
            Volleys[0] = Volleys[1] = null;
        }

        internal static string Refused(Player p)
        {
            return Dome.Inside(p.transform.position) ? Lang.T("Під куполом ніхто не б'ється — і ворони теж") : null;
        }

        internal static Character Pick(Player p, Dictionary<Character, float> given)
        {
            if (p == null || p.IsDead()) return null;
            Character best = null; float score = float.MaxValue;
            Vector3 mp = p.transform.position, me = p.GetEyePoint();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Strike.Prey(p, c) || !Foe(p, c)) continue;
                float d = Vector3.Distance(mp, c.transform.position);
                if (d > Radius || !Strike.SeenFromAny(me, c)) continue;
                // Never-picked foes score -999 and win; after that the one picked longest ago
                // wins. Distance times 0.01 breaks ties: an unpicked foe at 2 m scores -998.98,
                // beating one at 8 m at -998.92.
                if (!given.TryGetValue(c, out float g)) g = -999f;
                float score2 = g + d * 0.01f;
                if (score2 < score) { score = score2; best = c; }
            }
            // Past 64 entries the memory is wiped before the new pick is recorded.
            if (best != null) { if (given.Count > 64) given.Clear(); given[best] = Time.time; }
            return best;
        }

        private static bool Foe(Player p, Character c)
        {
            // Any faction other than AnimalsVeg counts as a foe; those only when their MonsterAI
            // targets this player.
            if (c.GetFaction() != Character.Faction.AnimalsVeg) return true;
            MonsterAI ai = c.GetBaseAI() as MonsterAI;
            return ai != null && ai.GetTargetCreature() == p;
        }

        internal static void Start(Player p)
        {
            bool ok = true;
            Given.Clear(); _blows = 0;
            // The loop stops at the first failed launch, so Munin is not sent if Hugin fails.
            for (int i = 0; i < 2 && ok; i++)
            {
                bool mun = i == 1;
                Strike.Volley v = Strike.NewVolley(mun, Trust.Worn(mun));
                v.Blow *= GiftUp.Power("pwhirl");
                // With the facet on, frost is raised to at least FrostShare and never lowered.
                if (Facets.On("pwhirl")) v.Frost = Mathf.Max(v.Frost, FrostShare);
                Volleys[i] = v;
                Func<Character, Strike.Peck> pack = c => Strike.VolleyPeck(v, c);
                // Each iteration declares its own v, so each raven's lambdas hit with that raven's
                // volley.
                ok = StrikeFlight.Whirl(p, mun, () => Pick(p, Given), pack, (k, from) => Hit(p, mun, v, k, from), Pace);
            }

            if (!ok)
            {
                StrikeFlight.WhirlEnd(p, false);
                StrikeFlight.WhirlEnd(p, true);
                RavenMsg.Center(p, Lang.T("Вихор не вдався: ворони не злетіли"), 1);
                return;
            }

            // _lastBlow starts now, so the idle timeout runs from launch.
            _on = true; _dry = null; _lastBlow = Time.time;
            NetFlag.Set(p, "RavenWatch_WhirlOn", true);
            PairGifts.Gesture(p, "pair_whirl");

            PairGifts.Say(PairGifts.Coin(), "pwhirl", Hugin, Munin);
        }

        private static void Hit(Player p, bool munin, Strike.Volley v, int from, Vector3 fromPos)
        {
            Strike.Peck peck = StrikeFlight.PeckOf(p, munin, from);
            // Once _dry is set, later hits are ignored until Tick ends the whirl.
            if (peck == null || peck.Target == null || peck.Target.IsDead() || _dry != null) return;
            float cost = PerBlowNow();
            if (!Power.Afford(munin, cost)) { _dry = Lang.F("Вихор стих: {0} видихся", munin ? Lang.T("Мунін") : Lang.T("Хугін")); return; }
            // An empty _dry ends the whirl with no message.
            if (!Power.Spend(p, munin, cost)) { _dry = ""; return; }
            _lastBlow = Time.time;
            // With Counted at 10, blows 1 to 10 are counted and the 11th onward are not.
            bool counted = _blows < Counted; _blows++;
            Strike.VolleyHit(p, munin, v, peck, fromPos, 1f, BossShare, counted);
            Twists.Pull(p, peck.Target);
        }

        internal static void End(Player p, string why)
        {
            if (!_on) return;
            _on = false;
            StrikeFlight.WhirlEnd(p, false); StrikeFlight.WhirlEnd(p, true);
            if (p != null) NetFlag.Set(p, "RavenWatch_WhirlOn", false);
            for (int i = 0; i < 2; i++) { Strike.VolleyDone(p, i == 1, Volleys[i]); Volleys[i] = null; }
            Given.Clear();
            // The cooldown starts when the whirl ends, not when it starts.
            RavenSkills.StartCooldown("pwhirl");
            if (p == null || p.IsDead()) return;
            if (why != null) RavenMsg.Center(p, why, 1);
            PairGifts.Say(PairGifts.Coin(), "pwhirl_end", HuginEnd, MuninEnd);
        }

        internal static void Tick(Player p)
        {
            if (!_on) return;
            if (p == null || p.IsDead()) { End(p, null); return; }
            if (Trust.Worn(false) == null || Trust.Worn(true) == null || !StrikeFlight.Whirling(p, false) || !StrikeFlight.Whirling(p, true)) { End(p, Lang.T("Вихор урвався")); return; }
            if (Dome.Inside(p.transform.position)) { End(p, Lang.T("Під куполом вихор стих")); return; }
            // _dry is cleared before End, and the empty string becomes a null message.
            if (_dry != null) { string d = _dry; _dry = null; End(p, d.Length > 0 ? d : null); return; }
            // A last blow at 100 s ends the whirl once Time.time passes 108.
            if (Time.time - _lastBlow > IdleSeconds) End(p, Lang.T("Вихор стих: довкола нікого"));
        }

        // Вихор чужого плеєра: його ворони кружляють і в нас, без шкоди.
        internal static void Watch(Player owner, bool on)
        {
            if (owner == null || object.ReferenceEquals(owner, Player.m_localPlayer)) return;
            // Past 8 owners, destroyed players (which compare equal to null in Unity) are pruned.
            if (GivenThere.Count > 8) { List<Player> gone = new List<Player>(); foreach (Player k in GivenThere.Keys) if (k == null) gone.Add(k); foreach (Player k in gone) GivenThere.Remove(k); }
            // Turning off acts only on owners being tracked.
            if (!on) { if (!GivenThere.Remove(owner)) return; StrikeFlight.WhirlEnd(owner, false); StrikeFlight.WhirlEnd(owner, true); return; }
            if (!GivenThere.TryGetValue(owner, out Dictionary<Character, float> given)) { given = new Dictionary<Character, float>(); GivenThere[owner] = given; }
            // Only ravens not already circling are launched, with no hit callback and bare pecks,
            // so nothing is damaged locally.
            for (int i = 0; i < 2; i++) if (!StrikeFlight.Whirling(owner, i == 1)) StrikeFlight.Whirl(owner, i == 1, () => Pick(owner, given), c => new Strike.Peck { Target = c, Id = c.GetZDOID() }, null, Pace);
        }

        private static readonly string[] Hugin = Lang.Keys("Тримайся ближче. Я не люблю ловити тих, хто тікає.", "Ну, хто перший у черзі?", "Кружляємо. Ти просто стій і виглядай грізно.");
        private static readonly string[] Munin = Lang.Keys("Ану всі сюди, падлюки, по черзі!", "Розлітайтесь, бо зараз буде м'ясо!", "Нарешті! Я все життя цього чекав.");
        private static readonly string[] HuginEnd = Lang.Keys("Досить. Крила не залізні.", "Все. Решту добивай сам.", "Перепочинок. Потім продовжимо.");
        private static readonly string[] MuninEnd = Lang.Keys("Фух... Хто живий — тому пощастило.", "Видихся я. Не дивись так.", "Все, кінчилась сила. Наступного разу більше вбивай, буде більше сили.");
    }
}
