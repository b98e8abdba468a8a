using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // Sit by a fire at night with the ravens on the shoulders: either for a number of seconds,
    // counted in steps of ten, or (`dawn`) through the night until the day breaks.
    internal sealed class RestStep : ErrandStep
    {
        private const int Unit = 10;
        // How long a hero must have sat through the night for the dawn to count.
        private const float DawnSat = 120f;

        private bool _dawn;
        private float _sat, _last, _okAt;
        private int _n = 120;
        private float _prev = -1f;
        private string _why = "";

        private static readonly int CampFire = "CampFire".GetStableHashCode();

        protected override void Read()
        {
            _dawn = Arg(1, "") == "dawn";
            // Seconds round down to tens, at least ten: 125 gives 120, 5 gives 10; dawn needs a
            // single count.
            _n = _dawn ? 1 : Mathf.Max(Unit, ArgI(1, 120) / Unit * Unit);
        }

        internal override int Need { get { return _n; } }

        internal override bool Tick(ErrandRun r, int i, Player p)
        {
            float now = Time.time;
            // A gap over 2 s, from a pause or hitch, counts as 2; the first tick counts nothing.
            float dt = _last > 0f ? Mathf.Min(2f, now - _last) : 0f;
            _last = now;
            if (p == null || r.Count[i] >= _n) return false;
            if (_dawn) return Dawn(r, i, p, now, dt);
            _why = Why(p);
            if (_why.Length > 0) return false;
            _sat += dt;
            // Progress moves in whole tens, and leftover time is carried over.
            if (_sat < Unit) return false;
            _sat -= Unit;
            r.Count[i] = Mathf.Min(_n, r.Count[i] + Unit);
            return true;
        }

        // Counts when the day turns up with this hero still sitting clean after a long enough night.
        private bool Dawn(ErrandRun r, int i, Player p, float now, float dt)
        {
            if (EnvMan.instance == null) return false;
            float day = EnvMan.instance.GetDayFraction();
            // Dawn checks the seat without the night rule, so sitting is still seen as the day
            // breaks.
            string why = Why(p, false);
            bool seat = why.Length == 0;
            if (seat && EnvMan.IsNight()) { _sat += dt; _okAt = now; }
            // Day break is the fraction crossing 0.25 between two ticks; the first reading only
            // primes the value.
            bool up = _prev >= 0f && _prev < 0.25f && day >= 0.25f && day < 0.4f;
            _prev = day;
            _why = !seat ? why : _sat >= DawnSat ? "" : EnvMan.IsNight() ? Lang.T("посидь довше") : Lang.T("чекай ночі");
            if (!up) return false;
            // The hero must have sat clean within the last 5 s and for 120 s of night in all;
            // otherwise the night's sitting is reset.
            if (seat && now - _okAt < 5f && _sat >= DawnSat) { r.Count[i] = 1; return true; }
            _sat = 0f;
            return false;
        }

        private static string Why(Player p) { return Why(p, true); }
        private static string Why(Player p, bool night)
        {
            if (night && !EnvMan.IsNight()) return Lang.T("чекай ночі");
            if (!p.GetSEMan().HaveStatusEffect(CampFire)) return Lang.T("ближче до вогню");
            // Sitting, or attached to anything but a ship, counts as seated.
            if (!p.IsSitting() && (!p.IsAttached() || p.IsAttachedToShip())) return Lang.T("сядь");
            bool had = false;
            // Every raven the hero wears must be active and on the shoulder.
            foreach (bool m in new[] { false, true })
            {
                ItemDrop.ItemData raven = Trust.Worn(m);
                // Ravens not worn, or worn but belonging to another hero, are skipped; with none
                // left the rest fails.
                if (raven == null || Trust.Stranger(raven, p)) continue;
                if (!Trust.Active(raven) || Shoulder.NotOnShoulder(p, m) != null) return Lang.F("{0} не на плечі", Plugin.RavenName(m));
                had = true;
            }
            return had ? "" : Lang.T("без ворона на плечі");
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            string doing;
            if (_dawn)
            {
                if (r.Count[i] >= 1) return Lang.T("Досиді{в|ла} біля вогню до світанку");
                float day = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f;
                // The day fraction reads as a clock: 0.25 shows 06:00.
                int minutes = Mathf.FloorToInt(day * 24f * 60f);
                doing = Lang.F("Досиди біля вогню до світанку з воронами на плечах — зараз {0:00}:{1:00}", minutes / 60, minutes % 60);
            }
            else doing = Lang.F("Посидь уночі біля вогню з воронами на плечах — {0}/{1} с", r.Count[i], _n);
            // The reason for waiting is dropped once the step is done.
            if (r.Count[i] >= _n || _why.Length <= 0) return doing;
            return doing + " (" + _why + ")";
        }
    }
}
