using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Champions to hunt in a circle on the map. The step is a list of slots, one champion each,
    // and is done when every slot's champion is slain (one bit per slot in the count).
    //
    // With `guard <slot>` the champion guards a spot instead: it rises out of the ground a few
    // seconds after the hero comes near that spot, and stays risen once it has.
    internal sealed class ChampionStep : ErrandStep
    {
        private string[] _slots = new string[0];
        private string _guard = "";

        // When the guard is due to rise; zero while nothing is rising.
        private float _rise;
        // The stamps of this step's champions, one per slot, built once.
        private string[] _stamps;

        // How near the hero must come to the guarded spot before the guard rises.
        private const float RiseNear = 45f;
        // How long the ground shakes before the guard is up.
        private const float RiseDelay = 3f;
        // Within this distance of a risen guard the fight music keeps playing.
        private const float FightNear = 70f;

        protected override void Read()
        {
            // Empty entries are dropped, so "a,,b" holds two slots.
            _slots = Arg(1, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // The guard argument names another slot, the spot whose nearness makes the champion
            // rise.
            if (Arg(2, "") == "guard") _guard = Arg(3, "");
        }

        /// <summary>
        /// One bit per slot, at most eight: three slots need 0b111 = 7; with no slots one bit is
        /// still needed.
        /// </summary>
        internal override int Need { get { return (1 << Mathf.Clamp(_slots.Length, 1, 8)) - 1; } }

        /// <summary>
        /// The stamp ties a champion to this run and step; the given time is written with the
        /// invariant culture so the text never depends on the locale.
        /// </summary>
        internal static string Stamp(ErrandRun r, int i) { return r.Id + "@" + r.Given.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "." + i; }

        internal string StampOf(ErrandRun r, int i, int k)
        {
            if (_stamps == null)
            {
                // Stamps are built once from the first run seen and cached on the step; slot 0
                // takes the plain stamp, later slots add "#k".
                _stamps = new string[Mathf.Max(1, _slots.Length)];
                string zero = Stamp(r, i);
                for (int s = 0; s < _stamps.Length; s++) _stamps[s] = s == 0 ? zero : zero + "#" + s;
            }
            return k >= 0 && k < _stamps.Length ? _stamps[k] : "";
        }

        private static bool Got(ErrandRun r, int i, int k) { return (r.Count[i] & (1 << k)) != 0; }

        // Whether a champion with this stamp is one this step still needs.
        internal bool Wants(ErrandRun r, int i, string stamp)
        {
            for (int k = 0; k < _slots.Length; k++)
                if (!Got(r, i, k) && StampOf(r, i, k) == stamp) return true;
            return false;
        }

        // The mods of slot `k`, read off the run: `?|who|level|hp|dmg|affix+affix|title`.
        private Champions.Mods Mods(ErrandRun r, int k)
        {
            string set;
            // A slot index past the list or a slot missing from the run gives no mods, and the
            // champion is not spawned.
            if (k >= _slots.Length || !r.Slot.TryGetValue(_slots[k], out set)) return null;
            string[] p = set.Split('|');
            if (p.Length < 5) return null;
            // Level defaults to 2 and is kept within 1..10; hp and damage multipliers default to
            // 1.
            var m = new Champions.Mods { Who = p[1], Level = Mathf.Clamp(Errands.I(p[2], 2), 1, 10), Hp = Errands.F(p[3], 1f), Dmg = Errands.F(p[4], 1f) };
            if (p.Length > 5) foreach (string a in p[5].Split('+')) if (a.Length > 0) m.Aff.Add(a);
            if (p.Length > 6) m.Title = p[6];
            return m;
        }

        internal override bool Inside(ErrandRun r, int i, Player p)
        {
            if (p == null) return false;
            // A guarded step never spawns by the slot loop; only Guard brings its one champion.
            if (_guard.Length > 0) { Guard(r, i, p); return false; }
            for (int k = 0; k < _slots.Length; k++)
            {
                Vector3 at; string set;
                if (Got(r, i, k) || !r.Slot.TryGetValue(_slots[k], out set) || !ErrandSteps.Point(set, out at)) continue;
                Champions.Mods m = Mods(r, k);
                if (m != null) Champions.Ensure(p, StampOf(r, i, k), at, m);
            }
            return false;
        }

        // The guard: shakes the ground when the hero comes near the guarded spot, rises a few
        // seconds later, and is brought back wherever it was once it has risen.
        private void Guard(ErrandRun r, int i, Player p)
        {
            // Only slot 0 is used as the guard.
            if (Got(r, i, 0)) return;
            string door, riser; Vector3 at, near;
            if (!r.Slot.TryGetValue(_slots[0], out door) || !ErrandSteps.Point(door, out at)) return;
            Champions.Mods ward = Mods(r, 0);
            if (ward == null) return;
            Character up = Champions.Find(StampOf(r, i, 0), p.GetPlayerID());
            if (up != null)
            {
                // While the risen guard lives, the fight music follows the hero's distance to it.
                if (Vector3.Distance(up.transform.position, p.transform.position) < FightNear) { FightMusic.Keep(); return; }
                FightMusic.Stop();
                return;
            }
            // Once risen, a missing guard is brought back at once, without shaking again.
            if (_rise <= 0f && r.Mark("risen" + i).Length > 0)
            {
                Champions.Ensure(p, StampOf(r, i, 0), at, ward); return;
            }
            if (_rise > 0f)
            {
                // The guard rises only when the delay has run; if spawning fails it is tried again
                // next tick.
                if (Time.time < _rise) return;
                Character risen = Champions.Ensure(p, StampOf(r, i, 0), at, ward);
                if (risen == null) return;
                _rise = 0f;
                // The risen mark goes into the run and is kept, so the guard stays risen across
                // sessions.
                r.SetMark("risen" + i, "1");
                Errands.Keep(p, r);
                RavenFx.Play("vfx_offering", risen.transform.position, Quaternion.identity);
                if (GameCamera.instance != null) GameCamera.instance.AddShake(risen.transform.position, 40f, 3f, false);
                RavenMsg.Center(p, Lang.F("{0} постав з-під землі!", Champions.Name(ward)), 1);
                FightMusic.Keep();
                return;
            }
            if (p.InInterior() || !r.Slot.TryGetValue(_guard, out riser) || !ErrandSteps.Point(riser, out near)) return;
            // Nearness is measured on the ground plane, so height does not matter.
            Vector3 off = p.transform.position - near;
            off.y = 0f;
            if (off.sqrMagnitude > RiseNear * RiseNear) return;
            // The rise timer lives on the step only, so it does not survive a reload before the
            // guard is up.
            _rise = Time.time + RiseDelay;
            RavenFx.Play("vfx_offering", at, Quaternion.identity);
            RavenFx.Play("sfx_offering", at, Quaternion.identity);
            if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 60f, 2f, false);
            RavenMsg.Center(p, Barrow(r) ? Lang.T("Земля над курганом здригнулася…") : Lang.T("Земля біля схованки здригнулася…"), 1);
            Errands.Log("guardian of " + r.Id + " rises at " + Mathf.RoundToInt(at.x) + " " + Mathf.RoundToInt(at.z));
        }

        // Whether the guarded spot is a barrow: the errand also asks to clear it.
        private bool Barrow(ErrandRun r)
        {
            if (r == null || r.Def == null) return false;
            foreach (string[] step in r.Def.Steps)
                if (step.Length > 1 && step[0] == "clear" && step[1] == _guard) return true;
            return false;
        }

        internal override void Leave(ErrandRun r, int i, Player p)
        {
            if (_guard.Length > 0) FightMusic.Stop();
        }

        internal bool Killed(ErrandRun r, int i, string stamp)
        {
            for (int k = 0; k < _slots.Length; k++)
                if (!Got(r, i, k) && StampOf(r, i, k) == stamp)
                {
                    // Marks the slot's bit; a stamp already counted or not this step's is ignored.
                    r.Count[i] |= 1 << k;
                    if (_guard.Length > 0) FightMusic.Stop();
                    return true;
                }
            return false;
        }

        // The circle: the centroid of the slots, widened by how far apart they are, and pulled
        // toward a corner of its own taken from the stamp — "somewhere around there", not a pinpoint.
        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = Champions.SpawnNear;
            at = Vector3.zero;
            int n = 0; float apart = 0f;
            Vector3 first = Vector3.zero;
            foreach (string name in _slots)
            {
                Vector3 p;
                string set;
                if (!r.Slot.TryGetValue(name, out set) || !ErrandSteps.Point(set, out p)) continue;
                // Spread is the farthest slot from the first one, not the widest pair.
                if (n == 0) first = p; else apart = Mathf.Max(apart, new Vector2(p.x - first.x, p.z - first.z).magnitude);
                at += p;
                n++;
            }
            if (n == 0) return false;
            at /= n;
            radius += apart * 0.5f;
            // The stable hash keeps the offset the same for the same stamp across sessions: 16
            // bits choose the angle and 8 bits a shift of up to 35 m.
            int hash = StampOf(r, i, 0).GetStableHashCode();
            float angle = (hash & 0xFFFF) / 65535f * Mathf.PI * 2f;
            float off = ((hash >> 16) & 0xFF) / 255f * 35f;
            at += new Vector3(Mathf.Cos(angle) * off, 0f, Mathf.Sin(angle) * off);
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (_slots.Length > 1)
            {
                List<string> hearsay = new List<string>(); int up = 0;
                for (int k = 0; k < _slots.Length; k++)
                    if (Got(r, i, k)) up++;
                    else { Champions.Mods m = Mods(r, k); if (m != null) hearsay.Add(Champions.Name(m)); }
                // All slots slain: the text says so instead of listing names.
                if (hearsay.Count == 0) return Lang.F("Перемі{{г|гла}} ватажків: {0}", _slots.Length);
                return Lang.F("Знайди й убий ватажків у колі на мапі — {0}/{1}: {2}", up, _slots.Length, string.Join(", ", hearsay.ToArray()));
            }
            Champions.Mods m2 = Mods(r, 0);
            if (m2 == null) return Lang.T("Убий ватажка");
            if (r.Count[i] >= 1) return Lang.F("Перемі{{г|гла}}: {0}", Champions.Name(m2));
            // A guard whose spot is not a barrow to clear is said to stand by the hidden cache.
            if (_guard.Length > 0 && !Barrow(r))
            {
                if (r.Mark("risen" + i).Length <= 0) return Lang.F("Схованку стереже {0}: він встане, щойно ти будеш поруч", Champions.Name(m2));
                return Lang.F("Здолай: {0} — він біля схованки", Champions.Name(m2));
            }
            if (_guard.Length > 0)
            {
                if (r.Mark("risen" + i).Length <= 0) return Lang.F("Вийди з кургану: біля входу на тебе чекає {0}", Champions.Name(m2));
                return Lang.F("Здолай: {0} — він біля входу в курган", Champions.Name(m2));
            }
            string words = Champions.Words(m2);
            return Lang.F("Знайди й убий: {0}{1} — він десь у колі на мапі", Champions.Name(m2), words.Length > 0 ? " (" + words + ")" : "");
        }
    }
}
