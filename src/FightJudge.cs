using UnityEngine;

namespace WeldaVex
{
    // Watches a fight while it happens — when was a hit, a kill, a parry, a dodge, lost health,
    // a potion, running — and when it is over, grades it 1-5 stars with a few words.
    internal static class FightJudge
    {
        internal static float ExchangeGap = 4f;     // seconds since the last blow for it to count as one fight
        internal static float EndAfter = 5f;        // that long with no hit on either side and the fight is over
        internal static float WordWait = 40f;       // a tip is kept that long waiting for a free moment
        internal static float PauseMinutes = 20f;   // no fight-verdict while that is running
        internal static float HurtShare = 0.3f;     // lost at least this much of the health a fight counts without kills
        internal static float TreasureChance = 0.15f;   // a fight of 4★ or more sometimes earns the loot
        internal static float TopTrust = 2f;        // a grade 5 fight is this much trust
        internal static float BehindAngle = 110f;   // a hit taken from there counts as caught unprepared
        internal static int MinKills = 3;
        internal static readonly string[] Grades =
        {
            Lang.K("Як ведмідь у посудній лавці"),    // 1★ — a bear in a crockery shop
            Lang.K("Як п'яний на весіллі"),           // 2★ — drunk at a wedding
            Lang.K("Як годиться"),                    // 3★ — decent, nothing to be ashamed of
            Lang.K("Як воїн"),                        // 4★ — a fighter
            Lang.K("Як у сагах")                      // 5★ — worthy of a saga
        };

        private static bool _on;              // a fight is in progress
        private static float _start;
        private static float _last;
        private static float _taken;          // health lost in it
        private static float _nextJudge;      // no new verdict before this
        private static int _kills;
        private static int _strong;           // bosses and stronger monsters
        private static int _parries;
        private static int _dodges;
        private static int _back;             // blows taken from behind
        private static int _potions;
        private static int _hits;
        private static bool _fled;            // ran while hurt
        private static bool _near;            // was near death
        private static string _word;
        private static bool _wordMunin;
        private static float _wordUntil;
        private static float _hurtAt = -100f;
        private static readonly int[] Acts = new int[2];   // [0] Hugin, [1] Munin — what each did this fight

        /// <summary>
        /// Out-of-range star counts are clamped to 1-5 so that the grade index always stays inside
        /// Grades.
        /// </summary>
        internal static string Grade(int stars) { return Lang.T(Grades[Mathf.Clamp(stars, 1, 5) - 1]); }
        internal static string Stars(int stars)
        {
            stars = Mathf.Clamp(stars, 1, 5);
            return new string('★', stars) + new string('☆', 5 - stars);
        }

        private static void Begin(Player p)
        {
            _on = true;
            _start = _last = Time.time;
            _taken = 0f;
            _kills = _strong = _parries = _dodges = _back = _potions = _hits = 0;
            _fled = _near = false;
            Acts[0] = Acts[1] = 0;
        }

        internal static void Tick(Player p)
        {
            if (p == null) return;
            // Death drops the fight without a verdict and throws away any waiting tip, so nothing
            // is said about a fight the player lost.
            if (p.IsDead()) { _on = false; _word = null; return; }

            float now = Time.time;
            // A fight counts while either side has struck within ExchangeGap seconds. The player
            // hitting a monster and the player being hit both keep it alive.
            bool fighting = now - Senses.HitMonsterAt < ExchangeGap || now - _hurtAt < ExchangeGap;

            // an open tip waits for a free moment, not the middle of the next one
            if (_word != null)
            {
                if (now > _wordUntil) _word = null;
                else if (!fighting && Director.May(Director.Voice.Event) &&
                         PerkFx.Say(_wordMunin, _word, 1f, 0f)) _word = null;
            }

            if (fighting)
            {
                if (!_on) Begin(p);
                _last = now;
                return;
            }
            // This runs only once the fight has gone quiet, because the fighting branch returns
            // early. The fight's length is measured up to the last blow, so EndAfter is not
            // counted in it.
            if (_on && now - _last >= EndAfter) { _on = false; End(p); }
        }

        internal static void On(Ev type)
        {
            if (!_on) return;
            switch (type)
            {
                case Ev.Parry: _parries++; break;
                case Ev.Dodge: _dodges++; break;
                case Ev.Potion: _potions++; break;
                case Ev.Flee: _fled = true; break;
                case Ev.NearDeath: _near = true; break;
            }
        }

        internal static void Kill(int stars, bool boss)
        {
            if (!_on) return;
            _kills++;
            if (stars > 0 || boss) _strong++;
        }

        internal static void Hurt(Player p, Character attacker, float damage)
        {
            if (p == null || attacker == null) return;
            // A blow taken opens a fight on its own, so the hit is counted even if Tick has not
            // yet seen the exchange.
            if (!_on) Begin(p);
            _hurtAt = Time.time;
            _taken += Mathf.Max(0f, damage);
            _hits++;

            // The height component is flattened so that foes above or below the player are judged
            // only by their bearing.
            Vector3 look = p.GetLookDir(); look.y = 0f;
            Vector3 toWho = attacker.transform.position - p.transform.position; toWho.y = 0f;
            // Near-zero vectors are skipped because the angle to them is undefined, such as an
            // attacker standing on the player's spot.
            if (look.sqrMagnitude > 0.01f && toWho.sqrMagnitude > 0.01f && Vector3.Angle(look, toWho) > BehindAngle) _back++;
        }

        // a raven acted in this fight
        internal static void Acted(bool munin) { if (_on) Acts[munin ? 1 : 0]++; }

        private static void End(Player p)
        {
            float max = Mathf.Max(1f, p.GetMaxHealth());
            bool worthTelling = _kills >= MinKills || _strong > 0 || _taken >= max * HurtShare;
            // Small fights and fights inside the pause window end without any verdict, and they do
            // not restart the pause.
            if (!worthTelling || Time.time < _nextJudge) return;

            bool munin;
            // If neither raven can judge, there is no verdict and the pause is not set, so the
            // next worthy fight still gets one.
            if (!Judge(p, out munin)) return;

            float fraction = _taken / max;
            float seconds = _last - _start;
            int score = Score(fraction, seconds);
            // Score bands of 15 points each: 0-34 is 1★, 35-49 is 2★, 50-64 is 3★, 65-79 is 4★, 80
            // and up is 5★. For example, losing half the health with 3 kills and nothing else
            // gives 60 - 22.5 + 9 = 46.5, rounded to 47, which is 2★.
            int stars = score < 35 ? 1 : score < 50 ? 2 : score < 65 ? 3 : score < 80 ? 4 : 5;

            // The pause is set only after a raven has been found to judge, so a fight that gets no
            // verdict does not block the next one.
            _nextJudge = Time.time + PauseMinutes * 60f;
            p.Message(MessageHud.MessageType.TopLeft, Lang.F("{0} оцінює бій: {1} — {2}", Plugin.RavenName(munin), Stars(stars), Grade(stars)));
            Guide.Queue(p, 25, 120f);

            // Only Hugin gives technique tips, and only after 3★ or less. Munin, and any fight
            // without a matching gap, falls back to the plain grade line.
            string mistake = !munin && stars <= 3 ? Mistake(fraction, seconds) : null;
            _word = mistake != null ? "judge_tip_" + mistake : "judge_" + stars;
            _wordMunin = munin;
            _wordUntil = Time.time + WordWait;

            HuginChores.OnFightJudged(stars);
            if (stars == 5)
            {
                Trust.Deed(munin, TopTrust, Lang.T("бій як у сагах"));
                Nicks.OnSaga(p, munin);
                Nest.Deed(p, Nest.SagaMinutes, Lang.T("бій як у сагах"));
            }
            if (stars >= 4) Memory.OnFight(p, score, stars);
            if (stars >= 4 && Random.value < TreasureChance)
            {
                // The log line is written only when the cache is given, which is when Give returns
                // null.
                if (Requests.Give(p, munin, "cache") == null) Log("a fight so good " + Plugin.RavenName(munin) + " shows you its cache");
            }
            Log(Plugin.RavenName(munin) + " judged a fight of " + Mathf.RoundToInt(seconds) + " s: " + score + " (" + stars + "★; kills " + _kills + ", strong " + _strong + ", lost " + Mathf.RoundToInt(fraction * 100f) + "%, parries " + _parries + ", dodges " + _dodges + ", behind " + _back + ", potions " + _potions + (_fled ? ", fled" : "") + (_near ? ", near death" : "") + (mistake != null ? ", tip " + mistake : "") + ")");
        }

        // 0..100: starts from the share of health lost, then parries, dodges, kills and strong foes
        // add, while near death, fleeing, blows from behind, potions and a long fight take away
        private static int Score(float lost, float seconds)
        {
            // Health loss is capped at 150% so that a fight with healing can still score. A clean
            // fight starts at 60, and losing 100% drops it to 15 before any bonuses.
            float score = 60f - 45f * Mathf.Min(lost, 1.5f);
            if (_near) score -= 15f;
            if (_fled) score -= 12f;
            score += Mathf.Min(_parries * 4f, 20f) + Mathf.Min(_dodges * 2f, 10f)
                   + Mathf.Min(_kills * 3f, 15f) + (_strong > 0 ? 8f : 0f);
            score -= Mathf.Min(_back * 3f, 12f) + Mathf.Min(_potions * 3f, 9f);
            if (seconds < 25f && _kills >= MinKills) score += 5f;     // quick
            if (seconds > 180f) score -= 5f;
            return Mathf.Clamp(Mathf.RoundToInt(score), 0, 100);
        }

        // the main gap in the technique — used for the tip after a weaker fight
        private static string Mistake(float lost, float seconds)
        {
            // The checks run in order of priority, and only the first match becomes the tip.
            if (_near) return "close";
            if (_back >= 3) return "back";
            if (lost > 0.6f) return "hurt";
            if (_parries + _dodges == 0 && _hits >= 4) return "noparry";
            if (_potions >= 3) return "potions";
            if (_fled) return "fled";
            if (seconds > 180f) return "slow";
            return null;
        }

        // the raven who is ready to judge, and when both are, the one who acted more in the fight;
        // on a tie it is partly chance, weighted by Munin's character
        private static bool Judge(Player p, out bool munin)
        {
            bool hugin = Ready(p, false);
            bool muninReady = Ready(p, true);
            munin = muninReady;
            if (!hugin && !muninReady) return false;
            if (hugin && muninReady)
            {
                // Whichever raven acted more in this fight is the one that judges it.
                if (Acts[0] != Acts[1]) munin = Acts[1] > Acts[0];
                else
                {
                    Norov.Character who = Norov.CharOf(Trust.Worn(true));
                    // With these characters worn, Munin wins a tie 70% of the time. Otherwise a
                    // tie is an even coin toss.
                    munin = Random.value < (who != null && (who.Id == "bold" || who.Id == "grumpy" || who.Id == "huntsman") ? 0.7f : 0.5f);
                }
            }
            return true;
        }
        private static bool Ready(Player p, bool munin)
        {
            ItemDrop.ItemData ring = Trust.Worn(munin);
            return ring != null && Trust.Active(ring) && !Trust.Away(ring) && !Trust.Stranger(ring, p);
        }

        private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log("Fight judge: " + s); }
    }
}
