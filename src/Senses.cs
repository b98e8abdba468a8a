/*
 * Keeps a picture of the local player's situation in static fields that other code reads. Tick
 * refreshes the player flags, health and movement on every call, and calls Scan at most once per
 * second of game time. Scan passes every character through Consider to set FoeNear, Foe and Boss.
 * Walked is a rolling 120-second sum of horizontal steps held in the Steps queue. Fight,
 * Traveling, Pressed and Describe are computed from these fields, and Ahead searches the
 * characters on its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// What the ravens can tell about the world right now, once a second.
    /// </summary>
    internal static class Senses
    {
        /// <summary>
        /// Compared squared in Consider; enemies beyond it never set FoeNear.
        /// </summary>
        internal static float FoeRange = 25f;      // enemies closer than this count as near
        /// <summary>
        /// Foe is picked only within this, so an enemy at 22 m sets FoeNear but leaves Foe null.
        /// </summary>
        internal static float LookRange = 20f;     // the closest enemy within this is the one looked at
        internal static float BossRange = 40f;
        internal static float TravelMeters = 150f; // ground covered in two minutes
        /// <summary>
        /// The timestamps start at -100, so now minus them is at least 100 and no 6-second window
        /// is open at start.
        /// </summary>
        internal static float HurtAt = -100f;
        internal static float HitFoeAt = -100f;
        internal static float HitMonsterAt = -100f;   // a hit on a monster: not a passive animal, not a tame one
        internal static float HurtByFoeAt = -100f;
        /// <summary>
        /// hp / max hp from the last Tick; stays 1 until a player exists.
        /// </summary>
        internal static float Health01 = 1f;

        /// <summary>
        /// Reset only Ready when there is no player; the other flags keep their last values.
        /// </summary>
        internal static bool Underground, Indoors, OnShip, AtHelm, Sailing, Swimming, Sleeping, Night;
        internal static bool Afk, Encumbered, Ready, FoeNear, Attacking, Jumped;
        /// <summary>
        /// Metres of step distance within the last 120 s of game time.
        /// </summary>
        internal static float Walked;

        /// <summary>
        /// Never a boss, because Consider returns before a boss can become Foe.
        /// </summary>
        internal static Character Foe;             // the closest enemy
        internal static Character Boss;            // a boss, if one is near
        internal static Heightmap.Biome Biome;

        internal static bool Traveling
        {
            // Example: Walked 180, no fight, outdoors, not on a ship gives true.
            get { return Walked > TravelMeters && !Fight && !Indoors && !Underground && !OnShip; }
        }

        internal static bool Fight
        {
            get
            {
                float now = Time.time;
                // True while an enemy was near at the last Scan, or for 6 s after either hit
                // timestamp.
                return FoeNear || now - HitFoeAt < 6f || now - HurtByFoeAt < 6f;
            }
        }

        /// <summary>This player is pressed: in a fight, a foe or a boss near (Senses watch the local player).</summary>
        internal static bool Pressed(Player p) => p != null && p == Player.m_localPlayer && (Fight || Boss != null);

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Clearing _atSet stops the next spawn point from counting as a step or a jump.
            // Setting _hpWas to -1 stops it from counting as a hurt.
            if (p == null)
            {
                _atSet = false;
                _hpWas = -1f;
                Ready = false;
                return;
            }
            float now = Time.time;

            Underground = p.InInterior();
            Indoors = p.InShelter();
            Ship atHelm = p.GetControlledShip();
            AtHelm = atHelm != null;
            Ship deck = p.GetStandingOnShip();
            // A player at the helm but not standing on a deck still counts as on that ship.
            if (deck == null) deck = atHelm;
            OnShip = deck != null;
            // Below 1 the ship counts as moored or drifting, not sailing.
            Sailing = OnShip && deck.GetSpeed() > 1f;
            Swimming = p.IsSwimming();
            Sleeping = p.InBed() || p.IsSleeping();
            Night = EnvMan.IsNight();
            Attacking = p.InAttack();
            Biome = p.GetCurrentBiome();
            Encumbered = p.IsEncumbered();
            Ready = true;
            Afk = now - Diary.LastActive > 60f;

            float hp = p.GetHealth();
            float hpMax = Mathf.Max(1f, p.GetMaxHealth());
            // Only a drop larger than max(0.5, 3% of max) stamps HurtAt. With a max of 200 the
            // limit is 6, so 100 to 93 counts and 100 to 95 does not. The first reading is skipped
            // because _hpWas is -1.
            if (_hpWas >= 0f && hp < _hpWas - Mathf.Max(0.5f, hpMax * 0.03f))
                HurtAt = now;
            _hpWas = hp;
            Health01 = hp / hpMax;

            Vector3 at = p.transform.position;
            // Only horizontal distance is measured, so climbing or falling adds nothing.
            float step = _atSet
                ? Vector3.Distance(new Vector3(at.x, 0f, at.z), new Vector3(_at.x, 0f, _at.z))
                : 0f;
            Jumped = _atSet && step > 30f;        // moved too far in one tick to have walked it
            // Jumps, ship motion and jitter under 0.05 m are not added to Walked.
            if (!Jumped && !OnShip && step > 0.05f)
            {
                Steps.Enqueue(new KeyValuePair<float, float>(now, step));
                Walked += step;
            }
            while (Steps.Count > 0 && now - Steps.Peek().Key > 120f) Walked -= Steps.Dequeue().Value;
            if (Walked < 0f) Walked = 0f;       // no negative residue from +=/-= cancellation
            _at = at;
            _atSet = true;

            if (now >= _nextScan)
            {
                _nextScan = now + 1f;
                Scan(p);
            }
        }

        /// <summary>
        /// The new results replace the old ones together, so a foe that has left the area clears
        /// Foe on the next scan.
        /// </summary>
        static void Scan(Player p)
        {
            Vector3 at = p.transform.position;
            Character foe = null, boss = null;
            float best = LookRange * LookRange;
            bool any = false;
            foreach (Character c in Character.GetAllCharacters())
                Consider(c, at, p, ref foe, ref boss, ref best, ref any);
            FoeNear = any;
            Foe = foe;
            Boss = boss;
        }

        static void Consider(Character c, Vector3 at, Player p, ref Character foe, ref Character boss,
            ref float best, ref bool any)
        {
            if (c == null) return;
            if (c == p || c.IsDead() || c.IsPlayer()) return;
            float d = (c.transform.position - at).sqrMagnitude;
            // The boss is taken regardless of enmity and before the range check. It is the first
            // one in the list within 40 m, not the nearest.
            if (c.IsBoss() && d <= BossRange * BossRange && boss == null) boss = c;
            if (d > FoeRange * FoeRange) return;
            // Only enemies count toward FoeNear and Foe.
            if (!BaseAI.IsEnemy(p, c)) return;
            any = true;
            // A boss is reported on its own, not as the closest enemy
            if (c.IsBoss()) return;
            // Strictly nearer replaces, so on a tie the earlier one is kept.
            if (d < best) { best = d; foe = c; }
        }

        // The closest enemy in front of the player, within range
        internal static Character Ahead(Player p, float range)
        {
            Vector3 at = p.transform.position;
            // The facing is flattened to the ground, so looking up or down does not narrow the
            // cone.
            Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
            Character best = null;
            float bestD = range * range;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || c.IsPlayer()) continue;
                Vector3 to = c.transform.position - at;
                float d = to.sqrMagnitude;
                // bestD shrinks as matches are found, so the result is the nearest enemy inside
                // the cone.
                if (d > bestD) continue;
                if (Vector3.Dot(to.normalized, fwd) < 0.4f) continue;    // ~66 degrees either way
                if (!BaseAI.IsEnemy(p, c)) continue;
                bestD = d;
                best = c;
            }
            return best;
        }

        internal static string Describe()
        {
            // Walked is printed either way; Traveling only picks the wording. Health is rounded to
            // a whole percent.
            return Lang.F("Ситуація: {0}{1}{2}{3}{4}{5}{6}, здоров'я {7}%",
                Underground ? Lang.T("під землею") : Indoors ? Lang.T("під дахом") : Lang.T("надворі"),
                Sailing ? Lang.T(", пливе кораблем") : OnShip ? Lang.T(", на кораблі") : "",
                Traveling ? Lang.F(", в дорозі ({0} м за 2 хв)", Mathf.RoundToInt(Walked))
                          : Lang.F(", пройшов {0} м за 2 хв", Mathf.RoundToInt(Walked)),
                Fight ? Lang.T(", БІЙ") : "",
                Swimming ? Lang.T(", пливе") : "",
                Sleeping ? Lang.T(", спить") : "",
                Afk ? Lang.T(", бездіяльний") : "",
                Mathf.RoundToInt(Health01 * 100f));
        }

        static Vector3 _at;
        static bool _atSet;
        static float _nextScan;
        /// <summary>
        /// -1 means there is no previous reading to compare against.
        /// </summary>
        static float _hpWas = -1f;

        // when and how far
        static readonly Queue<KeyValuePair<float, float>> Steps = new Queue<KeyValuePair<float, float>>();
    }
}
