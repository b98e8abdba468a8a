using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>A champion hunt. Each slot holds one place and the roll of its boss; the step is
    /// done once every boss is dead. With "guard" the single boss waits by the mound's door and
    /// rises when the player comes out near it.</summary>
    // Older copy; 003_WeldaVex/src/ChampionStep.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class ChampionStep : ErrandStep
    {
        private string[] _slots = new string[0];
        private string _guard = "";
        /// <summary>When the mound boss breaks ground, or 0: set as the player nears the door,
        /// then the boss comes up three seconds later.</summary>
        private float _rise;
        private string[] _stamps;

        protected override void Read()
        {
            _slots = Arg(1, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (Arg(2, "") == "guard")
            {
                _guard = Arg(3, "");
            }
        }

        internal override int Need
        {
            // Each slot owns one bit, so the need is all low bits set: three slots give (1<<3)-1 =
            // 7. An empty list still needs 1, and more than eight slots are capped at eight bits
            // (255).
            get { return (1 << Mathf.Clamp(_slots.Length, 1, 8)) - 1; }
        }

        /// <summary>The flat stamp of the step: errand id, time given and step index.</summary>
        internal static string Stamp(ErrandRun r, int i)
        {
            return r.Id + "@" + r.Given.ToString("0", CultureInfo.InvariantCulture) + "." + i;
        }

        /// <summary>The stamp of place <c>k</c>: the first place keeps the flat stamp, the rest
        /// wear it plus "#k".</summary>
        internal string StampOf(ErrandRun r, int i, int k)
        {
            if (_stamps == null)
            {
                // Stamps are built once and cached for the life of the step object, so they keep
                // the errand id, time given and step index of the first run they were asked for.
                _stamps = new string[Mathf.Max(1, _slots.Length)];
                string basis = Stamp(r, i);
                for (int k2 = 0; k2 < _stamps.Length; k2++)
                {
                    // Place 0 keeps the flat stamp so a single-boss hunt and the first place of a
                    // group share one name; the others get "#1", "#2" and so on.
                    _stamps[k2] = k2 == 0 ? basis : basis + "#" + k2;
                }
            }
            // An index outside the cached range gives "", which matches no place.
            return k >= 0 && k < _stamps.Length ? _stamps[k] : "";
        }

        private static bool Got(ErrandRun r, int i, int k)
        {
            // Count[i] here is a bitmask of dead bosses, one bit per slot, not a running count.
            return (r.Count[i] & (1 << k)) != 0;
        }

        /// <summary>True if a place whose boss is still alive wears this stamp.</summary>
        internal bool Wants(ErrandRun r, int i, string stamp)
        {
            for (int k = 0; k < _slots.Length; k++)
            {
                if (!Got(r, i, k) && StampOf(r, i, k) == stamp)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>One place's roll out of its slot, or null when it is not there.</summary>
        private Champions.Mods Mods(ErrandRun r, int k)
        {
            string spec;
            if (k >= _slots.Length || !r.Slot.TryGetValue(_slots[k], out spec))
            {
                return null;
            }
            // The slot spec is '|'-separated; fields 1 to 4 are who, level, hp and damage, field 5
            // holds '+'-joined affixes and field 6 an optional title. Fewer than five fields gives
            // no boss.
            string[] f = spec.Split('|');
            if (f.Length < 5)
            {
                return null;
            }
            Champions.Mods m = new Champions.Mods
            {
                Who = f[1], Level = Mathf.Clamp(Errands.I(f[2], 2), 1, 10),
                Hp = Errands.F(f[3], 1f), Dmg = Errands.F(f[4], 1f)
            };
            if (f.Length > 5)
            {
                foreach (string a in f[5].Split('+'))
                {
                    if (a.Length > 0)
                    {
                        m.Aff.Add(a);
                    }
                }
            }
            if (f.Length > 6)
            {
                m.Title = f[6];
            }
            return m;
        }

        internal override bool Inside(ErrandRun r, int i, Player p)
        {
            if (p == null)
            {
                return false;
            }
            // A guarded hunt never spawns on approach; its single boss only comes through Guard.
            if (_guard.Length > 0)
            {
                Guard(r, i, p);
                return false;
            }
            for (int k = 0; k < _slots.Length; k++)
            {
                Vector3 pos;
                string spec;
                // Dead places and places without a readable point are skipped, so only live bosses
                // are ensured.
                if (Got(r, i, k) || !r.Slot.TryGetValue(_slots[k], out spec)
                    || !ErrandSteps.Point(spec, out pos))
                {
                    continue;
                }
                Champions.Mods m = Mods(r, k);
                if (m != null)
                {
                    Champions.Ensure(p, StampOf(r, i, k), pos, m);
                }
            }
            // Bosses are killed elsewhere, so entering never completes this step by itself.
            return false;
        }

        /// <summary>The mound: once the player stands outside within 45 m of the door, the ground
        /// shakes over the grid point and three seconds later the boss rises there. A boss that
        /// already rose is brought back; while it lives the fight music holds within 70 m.</summary>
        private void Guard(ErrandRun r, int i, Player p)
        {
            if (Got(r, i, 0))
            {
                return;                                    // finished places need no eyes or ears
            }
            string gridSpec, doorSpec;
            Vector3 grid, door;
            if (!r.Slot.TryGetValue(_slots[0], out gridSpec) || !ErrandSteps.Point(gridSpec, out grid))
            {
                return;
            }
            Champions.Mods boss = Mods(r, 0);
            if (boss == null)
            {
                return;
            }
            // A boss already standing wins over every other branch: only the fight music is tuned,
            // and the rest of the rise is never replayed.
            Character up = Champions.Find(StampOf(r, i, 0), p.GetPlayerID());
            if (up != null)
            {
                if (Vector3.Distance(up.transform.position, p.transform.position) < 70f)
                {
                    FightMusic.Keep();
                }
                else
                {
                    FightMusic.Stop();
                }
                return;
            }
            // The "risen" mark is kept on the run, so after a reload or a lost boss the boss comes
            // back at the grid point with no new shake or message.
            if (_rise <= 0f && r.Mark("risen" + i).Length > 0)
            {
                Champions.Ensure(p, StampOf(r, i, 0), grid, boss);       // it rose before: bring it back
                return;
            }
            // The rise is timed; until the three seconds pass nothing else happens, so the player
            // can walk off and the boss still rises.
            if (_rise > 0f)
            {
                if (Time.time < _rise)
                {
                    return;
                }
                Character shown = Champions.Ensure(p, StampOf(r, i, 0), grid, boss);
                // If the boss cannot be shown yet, _rise stays set and the next tick tries again.
                if (shown == null)
                {
                    return;
                }
                _rise = 0f;
                // The mark is set only after the boss is really shown, so a failed spawn never
                // counts as risen.
                r.SetMark("risen" + i, "1");
                // The run is saved right away so the mark outlives a quit before the fight.
                Errands.Keep(p, r);
                RavenFx.Play("vfx_offering", shown.transform.position, Quaternion.identity);
                if (GameCamera.instance != null)
                {
                    GameCamera.instance.AddShake(shown.transform.position, 40f, 3f, false);
                }
                RavenMsg.Center(p, Lang.F("{0} постав з-під землі!", Champions.Name(boss)), 1);
                FightMusic.Keep();
                return;
            }
            // The trigger needs the player outside and within reach of the door; inside the mound
            // nothing starts.
            if (p.InInterior() || !r.Slot.TryGetValue(_guard, out doorSpec)
                || !ErrandSteps.Point(doorSpec, out door))
            {
                return;
            }
            // The door check is flat: height is ignored and 45² is compared with the squared
            // distance to skip a square root.
            if (new Vector3(p.transform.position.x - door.x, 0f, p.transform.position.z - door.z).sqrMagnitude > 45f * 45f)
            {
                return;
            }
            // _rise lives only on this step object and not on the run, so a reload inside the
            // three seconds drops the rise until the player nears the door again.
            _rise = Time.time + 3f;
            RavenFx.Play("vfx_offering", grid, Quaternion.identity);
            RavenFx.Play("sfx_offering", grid, Quaternion.identity);
            if (GameCamera.instance != null)
            {
                GameCamera.instance.AddShake(grid, 60f, 2f, false);
            }
            RavenMsg.Center(p, Lang.T("Земля над курганом здригнулася…"), 1);
            Errands.Log("guardian of " + r.Id + " rises at " + Mathf.RoundToInt(grid.x) + " " + Mathf.RoundToInt(grid.z));
        }

        internal override void Leave(ErrandRun r, int i, Player p)
        {
            if (_guard.Length > 0)
            {
                // Leaving a guarded hunt always stops the music, even if the boss is still alive.
                FightMusic.Stop();
            }
        }

        /// <summary>A boss wearing this stamp died: the place that still wants it is marked done.</summary>
        internal bool Killed(ErrandRun r, int i, string stamp)
        {
            for (int k = 0; k < _slots.Length; k++)
            {
                if (!Got(r, i, k) && StampOf(r, i, k) == stamp)
                {
                    // Only the first live place with this stamp is marked, so one kill never
                    // finishes two places.
                    r.Count[i] |= 1 << k;
                    if (_guard.Length > 0)
                    {
                        FightMusic.Stop();
                    }
                    return true;
                }
            }
            return false;
        }

        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = Champions.SpawnNear;
            at = Vector3.zero;
            int n = 0;
            float spread = 0f;
            Vector3 first = Vector3.zero;
            foreach (string slot in _slots)
            {
                string spec;
                Vector3 pos;
                if (!r.Slot.TryGetValue(slot, out spec) || !ErrandSteps.Point(spec, out pos))
                {
                    continue;
                }
                if (n == 0)
                {
                    first = pos;
                }
                else
                {
                    // Spread is the largest flat distance from the first point, not between any
                    // two; points at 0, 60 and 80 m apart on a line give 80.
                    spread = Mathf.Max(spread, new Vector2(pos.x - first.x, pos.z - first.z).magnitude);
                }
                at += pos;
                n++;
            }
            if (n == 0)
            {
                return false;
            }
            at /= n;
            // With SpawnNear 30 and a spread of 80 the radius becomes 30 + 40 = 70.
            radius += spread * 0.5f;                      // the scatter between them widens it
            // The circle's centre is shifted by a stable, bounded offset taken from the stamp.
            int stamp = StampOf(r, i, 0).GetStableHashCode();
            // The low 16 bits of the hash give the angle over a full turn and bits 16 to 23 the
            // distance, 0 to 35 m, so the map circle never sits exactly on the bosses but stays
            // the same for each run.
            float angle = (stamp & 0xffff) / 65535f * Mathf.PI * 2f;
            float off = ((stamp >> 16) & 0xff) / 255f * 35f;
            at += new Vector3(Mathf.Cos(angle) * off, 0f, Mathf.Sin(angle) * off);
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (_slots.Length > 1)
            {
                var left = new List<string>();
                var beat = 0;
                for (int k = 0; k < _slots.Length; k++)
                {
                    if (Got(r, i, k))
                    {
                        beat++;
                        continue;
                    }
                    Champions.Mods m = Mods(r, k);
                    if (m != null)
                    {
                        left.Add(Champions.Name(m));
                    }
                }
                // The done text shows once no live place is named, which also happens when the
                // live places have unreadable specs.
                return left.Count == 0
                    ? Lang.F("Переміг ватажків: {0}", _slots.Length)
                    : Lang.F("Знайди й убий ватажків у колі на мапі — {0}/{1}: {2}",
                        beat, _slots.Length, string.Join(", ", left.ToArray()));
            }
            Champions.Mods champ = Mods(r, 0);
            if (champ == null)
            {
                return Lang.T("Убий ватажка");
            }
            // With one slot, any set bit means the boss is dead.
            if (r.Count[i] >= 1)
            {
                return Lang.F("Переміг: {0}", Champions.Name(champ));
            }
            if (_guard.Length > 0)
            {
                return r.Mark("risen" + i).Length > 0
                    ? Lang.F("Здолай: {0} — він біля входу в курган", Champions.Name(champ))
                    : Lang.F("Вийди з кургану: біля входу на тебе чекає {0}", Champions.Name(champ));
            }
            string w = Champions.Words(champ);
            return Lang.F("Знайди й убий: {0}{1} — він десь у колі на мапі",
                Champions.Name(champ), w.Length > 0 ? " (" + w + ")" : "");
        }
    }
#endif

    /// <summary>Clear a marked place: done once no live spawners are left there.</summary>
    // Older copy; 003_WeldaVex/src/ClearStep.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class ClearStep : ErrandStep
    {
        private string _slot = "";
        private float _radius = 40f;
        /// <summary>Live spawners still there, from the last check in <see cref="Inside"/>.</summary>
        private int _left = -1;

        protected override void Read()
        {
            _slot = Arg(1, "");
            // The radius is floored at 10 m; a bad value falls back to 40.
            _radius = Mathf.Max(10f, Errands.F(Arg(2, "40"), 40f));
        }

        internal override int Need
        {
            get { return 1; }
        }

        internal override float Margin
        {
            get { return 70f; }
        }

        private string Slot(ErrandRun r)
        {
            string s;
            return r.Slot.TryGetValue(_slot, out s) ? s : "";
        }

        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = _radius;
            return ErrandSteps.Point(Slot(r), out at);
        }

        internal override bool Inside(ErrandRun r, int i, Player p)
        {
            Vector3 at;
            if (p == null || r.Count[i] >= 1 || !ErrandSteps.Point(Slot(r), out at))
            {
                return false;
            }
            int left;
            // _left holds PlaceClear.Left's result; the out count is only written to the log.
            _left = PlaceClear.Left(at, out left);
            if (_left != 0)
            {
                return false;
            }
            Errands.Log("place " + Slot(r) + " cleared (" + left + " spawners there)");
            r.Count[i] = 1;
            return true;
        }

        internal override void Leave(ErrandRun r, int i, Player p)
        {
            // Reset to -1 so Describe stops showing a stale enemy count once the player walks off.
            _left = -1;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= 1)
            {
                return Lang.T("Місце зачищене");
            }
            // The count shows only while in the zone and after at least one check found enemies.
            if (_left > 0 && Errands.InZone)
            {
                return Lang.F("Зачисть це місце — ще ворогів: {0}", _left);
            }
            Vector3 at;
            if (p == null || !ErrandSteps.Point(Slot(r), out at))
            {
                return Lang.T("Дійди до позначеного на мапі місця й зачисть його");
            }
            Vector3 d = at - p.transform.position;
            d.y = 0f;
            return Lang.F("Дійди до позначеного на мапі місця й зачисть його — ще {0} м",
                Mathf.RoundToInt(d.magnitude));
        }
    }
#endif

    /// <summary>Read a rune stone near the point marked on the map.</summary>
    // Older copy; 003_WeldaVex/src/ReadStep.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class ReadStep : ErrandStep
    {
        private string _slot = "";
        private float _radius = 30f;

        protected override void Read()
        {
            _slot = Arg(1, "");
            // The radius is floored at 5 m; a bad value falls back to 40's sister default of 30.
            _radius = Mathf.Max(5f, Errands.F(Arg(2, "30"), 30f));
        }

        internal override int Need
        {
            get { return 1; }
        }

        private string Slot(ErrandRun r)
        {
            string s;
            return r.Slot.TryGetValue(_slot, out s) ? s : "";
        }

        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = _radius;
            return ErrandSteps.Point(Slot(r), out at);
        }

        /// <summary>Only a stone standing within the radius of the marked point counts.</summary>
        internal bool OnRead(ErrandRun r, int i, Vector3 stone)
        {
            Vector3 at;
            if (r.Count[i] >= 1 || !ErrandSteps.Point(Slot(r), out at))
            {
                return false;
            }
            Vector3 d = stone - at;
            d.y = 0f;
            // A flat squared-distance test, so a stone on a cliff above the point still counts.
            if (d.sqrMagnitude > _radius * _radius)
            {
                return false;
            }
            r.Count[i] = 1;
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= 1)
            {
                return Lang.T("Прочитав рунний камінь");
            }
            Vector3 at;
            if (p == null || !ErrandSteps.Point(Slot(r), out at))
            {
                return Lang.T("Дійди до позначеного на мапі каменя й прочитай його");
            }
            Vector3 d = at - p.transform.position;
            d.y = 0f;
            return Lang.F("Дійди до позначеного на мапі каменя й прочитай його — ще {0} м",
                Mathf.RoundToInt(d.magnitude));
        }
    }
#endif

    /// <summary>Gather a number of some item yourself.</summary>
    // Older copy; 003_WeldaVex/src/LootStep.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class LootStep : ErrandStep
    {
        private string _what = "";
        private int _n = 1;

        protected override void Read()
        {
            _what = Arg(1, "");
            _n = ArgI(2, 1);
        }

        internal override int Need
        {
            get { return _n; }
        }

        internal bool Wants(string prefab)
        {
            return string.Equals(prefab, _what, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Adds a gained amount of the wanted item, up to the need.</summary>
        internal bool OnGain(ErrandRun r, int i, string prefab, int amount)
        {
            if (amount <= 0 || !string.Equals(prefab, _what, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Progress is capped at the need, so extra items never push the count past it.
            r.Count[i] = Mathf.Min(_n, r.Count[i] + amount);
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            return Lang.F("Добудь сам: {0} — {1}/{2}", ErrandSteps.Item(_what), r.Count[i], _n);
        }
    }
#endif

    /// <summary>Tear down a number of some piece with your own hands.</summary>
    // Older copy; 003_WeldaVex/src/DestroyStep.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class DestroyStep : ErrandStep
    {
        private string _what = "";
        private int _n = 1;

        protected override void Read()
        {
            _what = Arg(1, "");
            _n = ArgI(2, 1);
        }

        internal override int Need
        {
            get { return _n; }
        }

        internal bool Wants(string prefab)
        {
            return string.Equals(prefab, _what, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Each wanted piece gone counts one, up to the need.</summary>
        internal bool OnGone(ErrandRun r, int i, string prefab)
        {
            if (!Wants(prefab))
            {
                return false;
            }
            r.Count[i] = Mathf.Min(_n, r.Count[i] + 1);
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            return Lang.F("Зруйнуй: {0} — {1}/{2}", ErrandSteps.Piece(_what), r.Count[i], _n);
        }
    }
#endif

    /// <summary>Sitting by the fire at night with the ravens on the shoulders: seconds of it
    /// counted in steps of ten, or with "dawn" a whole night of it until daybreak.</summary>
    // Older copy; 003_WeldaVex/src/RestStep.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class RestStep : ErrandStep
    {
        /// <summary>Seconds counted at a time.</summary>
        private const int Unit = 10;
        private const float DawnSat = 120f;
        private bool _dawn;
        /// <summary>Seconds of honest sitting by the fire; dawn only completes once this much
        /// sitting preceded it.</summary>
        private float _sat;
        private float _last;
        /// <summary>When the sitting was last seen valid at night (dawn mode).</summary>
        private float _okAt;

        protected override void Read()
        {
            _dawn = Arg(1, "") == "dawn";
            // Seconds are rounded down to whole tens and never below ten: 125 becomes 120, 5
            // becomes 10. Dawn mode needs one completion.
            _n = _dawn ? 1 : Mathf.Max(Unit, ArgI(1, 120) / Unit * Unit);
        }

        internal override int Need
        {
            get { return _n; }
        }

        internal override bool Tick(ErrandRun r, int i, Player p)
        {
            float now = Time.time;
            // dt is capped at 2 s so a pause or hitch never credits a long stretch; the first tick
            // counts nothing.
            float dt = _last > 0f ? Mathf.Min(2f, now - _last) : 0f;
            _last = now;
            if (p == null || r.Count[i] >= _n)
            {
                return false;
            }
            if (_dawn)
            {
                return Dawn(r, i, p, now, dt);
            }
            _why = Why(p);
            if (_why.Length > 0)
            {
                return false;
            }
            _sat += dt;
            if (_sat < Unit)
            {
                return false;
            }
            // Only a whole ten-second spell is taken off; the rest carries into the next spell.
            _sat -= Unit;                                  // a full spell since the last step only
            r.Count[i] = Mathf.Min(_n, r.Count[i] + Unit);
            return true;
        }

        private bool Dawn(ErrandRun r, int i, Player p, float now, float dt)
        {
            if (EnvMan.instance == null)
            {
                return false;
            }
            float f = EnvMan.instance.GetDayFraction();
            string flock = Why(p, false);
            bool ok = flock.Length == 0;
            // In dawn mode the night test is done here, not in Why, so a wrong flock still blocks
            // the sitting by day.
            if (ok && EnvMan.IsNight())
            {
                _sat += dt;
                _okAt = now;
            }
            // Dawn is the day fraction crossing 0.25 between two ticks; the upper bound of 0.4
            // stops a large jump from counting, and _prev starts below zero so the first tick
            // never counts as daybreak.
            bool over = _prev >= 0f && _prev < 0.25f && f >= 0.25f && f < 0.4f;
            _prev = f;
            _why = !ok ? flock : _sat >= DawnSat ? "" : EnvMan.IsNight() ? Lang.T("посидь довше") : Lang.T("чекай ночі");
            if (!over)
            {
                return false;
            }
            // Daybreak counts only if the sitting was valid in the last five seconds and at least
            // 120 s of night sitting came before it.
            if (ok && now - _okAt < 5f && _sat >= DawnSat)
            {
                r.Count[i] = 1;
                return true;
            }
            _sat = 0f;                                      // not sitting right at daybreak — the night starts over
            return false;
        }

        /// <summary>Why the sitting does not count right now, or "" when it does.</summary>
        private static string Why(Player p)
        {
            return Why(p, true);
        }

        private static string Why(Player p, bool night)
        {
            if (night && !EnvMan.IsNight())
            {
                return Lang.T("чекай ночі");
            }
            if (!p.GetSEMan().HaveStatusEffect(CampFire))
            {
                return Lang.T("ближче до вогню");
            }
            // Being attached counts as sitting, but not when attached to a ship.
            if (!p.IsSitting() && (!p.IsAttached() || p.IsAttachedToShip()))
            {
                return Lang.T("сядь");
            }
            // Every raven the player carries must sit on the shoulder.
            bool any = false;
            // Both ravens are checked; a stranger's raven is ignored, but any raven of the
            // player's off the shoulder blocks the count.
            foreach (bool ours in new[] { false, true })
            {
                ItemDrop.ItemData item = Trust.Worn(ours);
                if (item != null && !Trust.Stranger(item, p))
                {
                    if (!Trust.Active(item) || Shoulder.NotOnShoulder(p, ours) != null)
                    {
                        return Lang.F("{0} не на плечі", Plugin.RavenName(ours));
                    }
                    any = true;
                }
            }
            return any ? "" : Lang.T("без ворона на плечі");
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            string step;
            if (_dawn)
            {
                if (r.Count[i] >= 1)
                {
                    return Lang.T("Досидів біля вогню до світанку");
                }
                float f = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f;
                // The day fraction is shown as a clock: 0.5 gives 720 minutes, "12:00".
                int m = Mathf.FloorToInt(f * 24f * 60f);
                step = Lang.F("Досиди біля вогню до світанку з воронами на плечах — зараз {0:00}:{1:00}", m / 60, m % 60);
            }
            else
            {
                step = Lang.F("Посидь уночі біля вогню з воронами на плечах — {0}/{1} с", r.Count[i], _n);
            }
            return r.Count[i] >= _n || _why.Length <= 0 ? step : step + " (" + _why + ")";
        }

        /// <summary>
        /// Default seconds until Read sets the real need.
        /// </summary>
        private int _n = 120;
        private float _prev = -1f;
        private string _why = "";

        private static readonly int CampFire = "CampFire".GetStableHashCode();
    }
#endif

    /// <summary>A riddle: the answer is laid in the nest's bowl and counted here.</summary>
    // Older copy; 003_WeldaVex/src/RiddleStep.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class RiddleStep : ErrandStep
    {
        private string _slot = "";

        protected override void Read()
        {
            _slot = Arg(1, "");
        }

        internal override int Need
        {
            get { return 1; }
        }

        /// <summary>The riddle this step was taken with, or null when the slot is missing.</summary>
        internal Riddles.Riddle Of(ErrandRun r)
        {
            string id;
            return r.Slot.TryGetValue(_slot, out id) ? Riddles.Find(id) : null;
        }

        /// <summary>0 when it is not this errand's answer; otherwise how many were burned.</summary>
        internal int Answer(ErrandRun r, int i, Player p, string prefab, int n, out string why)
        {
            why = null;
            Riddles.Riddle riddle = Of(r);
            if (riddle == null || r.Count[i] >= 1 || !string.Equals(prefab, riddle.Prefab, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            // The whole answer must lie in one bowl at once; a smaller stack does nothing.
            if (n < riddle.Count)
            {
                return 0;                              // not altogether in one bowl yet
            }
            // The inventory is checked again before burning, so an answer that left the bag is
            // refused with a reason.
            if (Trust.Have(p, riddle.Prefab) < riddle.Count)
            {
                why = Lang.T("У сумці цього вже нема.");
                return 0;
            }
            p.GetInventory().RemoveItem(Trust.FindName(p, riddle.Prefab), riddle.Count, -1, false);
            r.Count[i] = 1;
            return riddle.Count;
        }

        internal override string HandIn(ErrandRun r, int i, Player p)
        {
            return Lang.T("Відгадку кладуть у чашу гнізда й віддають Одіну.");
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            Riddles.Riddle riddle = Of(r);
            if (riddle == null)
            {
                return Lang.T("Загадка Одіна");
            }
            return r.Count[i] >= 1
                ? Lang.F("Відгадано: {0}", ErrandSteps.Item(riddle.Prefab))
                : Lang.F("Загадка: «{0}» Поклади відгадку в чашу гнізда ({1} шт.) і віддай Одіну.", Lang.T(riddle.Text), riddle.Count);
        }
    }
#endif

    /// <summary>A step whose kind this build does not know; it never counts.</summary>
    internal sealed class UnknownStep : ErrandStep
    {
        internal override int Need
        {
            get { return 1; }
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            return Lang.F("(крок «{0}», якого ця версія мода не знає)", Arg(0, "?"));
        }
    }

    /// <summary>What the raven says along the errand: one tagged line queued at a time and
    /// spoken from the shoulder after a short delay.</summary>
    internal static class ErrandTalk
    {
        private static string _tag;
        private static bool _munin;
        /// <summary>Important lines are not replaced by an unimportant one waiting in the queue.</summary>
        private static bool _important;
        private static float _at;

        internal static void Given(bool munin)
        {
            Queue("errand_given", munin, 5f, true);
        }

        internal static void Step(bool munin)
        {
            Queue("errand_step", munin, 1.5f, true);
        }

        internal static void Near(bool munin)
        {
            Queue("errand_near", munin, 1f, true);
        }

        internal static void Done(bool munin)
        {
            Queue("errand_done", munin, 2f, true);
        }

        internal static void Refuse(bool munin)
        {
            Queue("errand_refuse", munin, 1f, true);
        }

        /// <summary>Chance that a progress count gets a spoken line.</summary>
        internal static float CountChance = 0.5f;
        /// <summary>Least seconds between two progress lines.</summary>
        internal static float CountPause = 25f;
        private static float _lastCount = -100f;

        internal static void Count(bool munin)
        {
            // Progress lines are both rate-limited and rolled by chance, and the timer advances
            // only when a line is actually queued.
            if (Time.time - _lastCount < CountPause || UnityEngine.Random.value >= CountChance)
            {
                return;
            }
            _lastCount = Time.time;
            Queue("errand_count", munin, 1f, false);
        }

        private static void Queue(string tag, bool munin, float delay, bool important)
        {
            // A waiting important line is never replaced by an unimportant one; any other pair
            // replaces, so the newest line wins.
            if (_tag != null && _important && !important)
            {
                return;                                 // one at a time
            }
            _tag = tag;
            _munin = munin;
            _important = important;
            _at = Time.time + delay;
        }

        internal static void Tick()
        {
            if (_tag == null || Time.time < _at)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null || Plugin.Instance == null)
            {
                _tag = null;                            // nobody to hear it
                return;
            }
            // A line more than twenty seconds late is dropped instead of spoken out of place.
            if (Time.time > _at + 20f)
            {
                _tag = null;                            // too late to bother
                return;
            }
            // The line waits while the player is dead, asleep or a raven is already talking,
            // unless it goes stale first.
            if (p.IsDead() || p.IsSleeping() || RavenSpeech.Has(p.gameObject))
            {
                return;
            }
            if (!_important)
            {
                if (Senses.Fight || !Director.May(Director.Voice.Event))
                {
                    _tag = null;                        // a fight or another voice holds the air
                    return;
                }
            }
            // If the chosen raven is not on the shoulder the other one speaks; with neither
            // present the line keeps waiting.
            bool u = _munin;
            if (!Shoulder.Present(p, u))
            {
                u = !u;
            }
            if (!Shoulder.Present(p, u))
            {
                return;
            }
            // A tag with no phrases is dropped so it does not block the queue.
            if (!Patterns.Has(Plugin.Instance.PhraseDir, u, _tag))
            {
                _tag = null;
                return;
            }
            string msg = Plugin.Instance.ComposeTagged(p, u, _tag);
            _tag = null;
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }
            RavenSkills.SayFromShoulder(p, u, msg);
            // The voice slot is held for as long as the spoken line takes to read.
            Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(msg));
        }
    }
}
