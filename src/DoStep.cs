using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // A deed a hero does with his own hands: chop, mine, cook, craft, build, pick, tame, fish and the rest.
    // `pick <what>` gathers specific things, `pick forage` any food from the woods or flowers;
    // `tame <beasts>` asks for one of the listed animals; hanging a trophy with `fresh` counts only
    // trophies won in this errand; `sail` counts only while the ship is under way.
    internal sealed class DoStep : ErrandStep
    {
        private Ev _ev;
        private bool _ok;
        private int _n = 1;
        private string _arg = "";

        // Each sailing event stands for five seconds under way.
        private const int HelmSeconds = 5;
        // 40 minutes for a single bond.
        private const float TameSeconds = 40f * 60f;

        // The step's free-form argument: "forage" for bushes and flowers,
        // "fresh" for a trophy won in this errand.
        private const string ForageArg = "forage";
        internal const string FreshArg = "fresh";
        // One key for the freshness pool of an errand; the value is per trophy:
        // "BossStone_Eikthyr:1/Wolf:2" — prefab, colon, how many left to hang.
        internal const string FreshMark = "fresh";

        // The stands a hero has already hung a trophy on: one stand counts once.
        private const string StandsMark = "stands";

        protected override void Read()
        {
            // An unknown deed name leaves the step inert: OnEvent never counts and Wait is zero;
            // Enum.Parse ignores case here.
            try { _ev = (Ev)Enum.Parse(typeof(Ev), Arg(1, ""), true); _ok = true; }
            catch { _ok = false; Errands.Log("step do: unknown deed «" + Arg(1, "") + "»"); }
            // Count defaults to 1 and the free-form argument to empty, which accepts any target.
            _n = ArgI(2, 1); _arg = Arg(3, "");
        }

        internal override int Need { get { return _n; } }
        internal override float Wait
        {
            // Tame waits 40 minutes per bond and Sail 5 seconds per event, so sail 120 waits 600
            // seconds; every other deed waits nothing.
            get { return _ok ? _ev == Ev.Tame ? TameSeconds * _n : _ev == Ev.Sail ? HelmSeconds * _n : 0f : 0f; }
        }

        internal override bool OnEvent(ErrandRun r, int i, Ev type, string arg, int value)
        {
            // Only events of this step's own deed reach the filters below.
            if (!_ok || type != _ev) return false;
            // Sailing counts only under way.
            if (_ev == Ev.Sail && !UnderWay()) return false;
            // Trophy hanging checks the stand and the pool first; otherwise "forage" or a name
            // list filters the event's arg.
            if (_ev == Ev.TrophyHang) { if (!Hung(r, arg)) return false; }
            else if (_arg == ForageArg) { if (!ErrandSteps.Forage(arg)) return false; }
            else if (_arg.Length > 0 && !Any(arg)) return false;
            // Progress is clamped at Need, so extra events past completion still return true but
            // add nothing.
            r.Count[i] = Mathf.Min(_n, r.Count[i] + 1);
            return true;
        }

        // The arg is "stand id|prefab". Each stand counts once; with `fresh` the prefab must still
        // be owed by the run's pool, and hanging it takes one off.
        private bool Hung(ErrandRun r, string arg)
        {
            // A missing bar, or one at position 0, gives an empty stand and the hang is refused.
            int cut = arg != null ? arg.IndexOf('|') : -1;
            string stand = cut > 0 ? arg.Substring(0, cut) : "";
            string prefab = cut > 0 ? arg.Substring(cut + 1) : "";
            if (stand.Length == 0) return false;
            string old = r.Mark(StandsMark);
            // Wrapping both sides in slashes matches whole ids only, so stand "12" is not found
            // inside "112".
            if (("/" + old + "/").Contains("/" + stand + "/")) return false;
            if (_arg == FreshArg)
            {
                string pool = r.Mark(FreshMark);
                // The stand is not recorded when the trophy is not owed, so the same stand can
                // count later with a fresh trophy.
                if (FreshOf(pool, prefab) <= 0) { Errands.Log("trophy hung but not won in this errand: " + prefab); return false; }
                // One trophy is taken off the pool before the stand is marked used.
                r.SetMark(FreshMark, AddFresh(pool, prefab, -1));
            }
            r.SetMark(StandsMark, old.Length > 0 ? old + "/" + stand : stand);
            return true;
        }

        // How many of a prefab the pool still owes.
        internal static int FreshOf(string mark, string prefab)
        {
            // Null reads as an empty pool; the first entry whose prefab matches exactly wins.
            foreach (string entry in (mark ?? "").Split('/'))
            {
                // LastIndexOf splits at the final colon, so a prefab holding a colon still parses.
                int colon = entry.LastIndexOf(':');
                int left;
                if (colon > 0 && entry.Substring(0, colon) == prefab && int.TryParse(entry.Substring(colon + 1), out left)) return left;
            }
            return 0;
        }
        // Trophies still owed across every prefab.
        private static int FreshLeft(ErrandRun r)
        {
            int left = 0;
            int n;
            // Entries without a colon or with an unreadable count are skipped, adding nothing to
            // the total.
            foreach (string entry in r.Mark(FreshMark).Split('/'))
            {
                int colon = entry.LastIndexOf(':');
                if (colon > 0 && int.TryParse(entry.Substring(colon + 1), out n)) left += n;
            }
            return left;
        }
        // The pool with one prefab's count moved by `by` — removed at zero.
        internal static string AddFresh(string mark, string prefab, int by)
        {
            List<string> kept = new List<string>();
            // An absent prefab starts from 0, so AddFresh(pool, "Wolf", 2) on an empty pool gives
            // "Wolf:2".
            int next = FreshOf(mark, prefab) + by;
            foreach (string entry in (mark ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                if (!entry.StartsWith(prefab + ":", StringComparison.Ordinal)) kept.Add(entry);
            if (next > 0) kept.Add(prefab + ":" + next);
            return string.Join("/", kept.ToArray());
        }

        private static bool UnderWay()
        {
            Player p = Player.m_localPlayer;
            Ship ship = p != null ? p.GetControlledShip() : null;
            // Speed is taken by magnitude, so backing up counts too; anything at or below 1.5
            // counts as standing still.
            return ship != null && Mathf.Abs(ship.GetSpeed()) > 1.5f;
        }

        private bool Any(string arg)
        {
            // A list of names, any of which counts, with or without the "enemy_" prefix.
            foreach (string a in _arg.Split(','))
                if (string.Equals(a, arg, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("enemy_" + a, arg, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        // The asked-for beasts by their readable names, joined with " чи ".
        private string Beasts()
        {
            List<string> named = new List<string>();
            foreach (string a in _arg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) named.Add(ErrandSteps.Creature(a));
            // The " чи " joiner goes through Lang.T like the rest of the text.
            return string.Join(Lang.T(" чи "), named.ToArray());
        }
        private string Items()
        {
            List<string> named = new List<string>();
            foreach (string a in _arg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) named.Add(ErrandSteps.Item(a));
            return string.Join(Lang.T(" чи "), named.ToArray());
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            string deed;
            switch (_ev)
            {
                case Ev.Chop: deed = Lang.T("Зрубай дерево"); break;
                case Ev.Mine: deed = Lang.T("Видобудь руду чи камінь"); break;
                case Ev.Cook: deed = Lang.T("Приготуй страву"); break;
                case Ev.Craft: deed = Lang.T("Зроби річ"); break;
                case Ev.Build: deed = Lang.T("Збудуй щось"); break;
                case Ev.Pick: deed = _arg == ForageArg ? Lang.T("Збери ягоди, гриби чи квіти")
                    : _arg.Length > 0 ? Lang.F("Збери: {0}", Items()) : Lang.T("Збери щось"); break;
                case Ev.Tame: deed = _arg.Length > 0 ? Lang.F("Приручи: {0}", Beasts()) : Lang.T("Приручи звіра"); break;
                case Ev.Fish: deed = Lang.T("Злови рибу"); break;
                case Ev.Plant: deed = Lang.T("Посади щось"); break;
                case Ev.Smelt: deed = Lang.T("Переплав руду"); break;
                case Ev.Trophy: deed = Lang.T("Здобудь трофей"); break;
                case Ev.Parry: deed = Lang.T("Відбий удар вчасно"); break;
                case Ev.Potion: deed = Lang.T("Випий зілля"); break;
                case Ev.Ferment: deed = Lang.T("Постав основу меду бродити"); break;
                case Ev.Fuel: deed = _arg.Length > 0 ? Lang.F("Підкинь у вогонь: {0}", ErrandSteps.Item(_arg)) : Lang.T("Підкинь паливо у вогонь"); break;
                case Ev.TrophyHang: deed = _arg == FreshArg
                    ? Lang.F("Вполюй звіра, забери його трофей і повісь на підставку (здобуто й не повішено: {0})", FreshLeft(r)) : Lang.T("Повісь трофей на підставку"); break;
                // Sailing shows whole minutes by integer division: 30 events of 5 s show "2/..."
                // and 11 events show 0.
                case Ev.Sail: return Lang.F("Веди корабель — {0}/{1} хв", (r.Count[i] * HelmSeconds) / 60, (_n * HelmSeconds) / 60);
                // A deed with no text of its own shows its enum name, and an unreadable one shows
                // "?".
                default: deed = _ok ? _ev.ToString() : "?"; break;
            }
            return Lang.F("{0} — {1}/{2}", deed, r.Count[i], _n);
        }
    }
}
