/*
 * Coordinates the three gifts the two ravens perform together: pwhirl, pload and pclear. Reset and
 * Tick fan out to Whirl, Load, ClearSky and PairFx. Use is the entry point: pressing an active
 * gift ends it; otherwise the gift block, Why, unlock level, cooldown, the gift's own refusal and
 * cost are checked in that order before paying and starting. Status, Ends, Usable and Dot rerun
 * the same checks to drive the ability UI. Say draws a random line from the chosen raven's pool.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Спільні подарунки двох воронів.
    internal static class PairGifts
    {
        internal static void Reset()
        {
            Whirl.Reset();
            Load.Reset();
            ClearSky.Reset();
            PairFx.Reset();
        }

        internal static void Gesture(Player p, string clip)
        {
            // Gestures play only for the local player, and are skipped when animations are off,
            // while flying or mid-attack.
            if (p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            if (!RavenSkills.Animations || OdinWings.Flying() || p.InAttack()) return;
            // Fades in over 0.2 with a speed jittered between 0.95 and 1.05.
            BodyClips.Play(p, PAnimate.Body, clip, 0.2f, UnityEngine.Random.Range(0.95f, 1.05f));
        }

        internal static void Tick()
        {
            // p may be null here; each Tick handles that itself, for example Load.Tick ends the
            // buff.
            Player p = Player.m_localPlayer;
            Whirl.Tick(p);
            Load.Tick(p);
            ClearSky.Tick(p);
            PairFx.Tick();
        }

        // Один плеєр, одне заняття.
        internal static string Blocks(RavenAbility a)
        {
            if (a == null) return null;
            // While carrying, only pload itself passes, so the buff can still be ended.
            if (Load.On() && a.Id != "pload") return Lang.T("Ворони тягнуть ношу — кігті зайняті");
            if (Whirl.On() && a.Id != "pwhirl") return Lang.T("Ворони у вихорі");
            // Clearing the sky blocks only these four abilities, not everything.
            if (ClearSky.Mine() && (a.Id == "dome" || a.Id == "scout" || a.Id == "hdecoy" || a.Id == "mtame"))
                return Lang.T("Ворони розганяють хмари");
            return null;
        }

        internal static string Why(Player p, RavenAbility a)
        {
            // Both ravens must be worn before any per-raven check runs.
            ItemDrop.ItemData h, m; RavenItem.Worn(p, out h, out m);
            if (h == null || m == null) return Lang.T("потрібні обидва ворони на плечах");
            // Hugin (i = 0) is checked before Munin, and the first failing reason is returned.
            for (int i = 0; i < 2; i++)
            {
                bool mun = i == 1;
                ItemDrop.ItemData it = mun ? m : h;
                if (!Shoulder.Arrived(p, mun))
                    return Lang.F("{0} ще летить до тебе", Plugin.RavenName(mun));
                if (Trust.Away(it)) return Trust.AwayText(mun, it);
                if (!Trust.Active(it)) return Lang.F("{0} спить — спершу обряд", Plugin.RavenName(mun));
                if (Trust.Hostile(it)) return Lang.F("{0} не твій", Plugin.RavenName(mun));
                if (Strike.Busy(p, mun)) return Lang.F("{0} в атаці", Plugin.RavenName(mun));
                string q = Quirks.Blocks(p, mun, a.Id); if (q != null) return q;
            }
            // These checks concern the pair as a whole, not one raven.
            if (RavenSkills.Scouting()) return Lang.T("Хугін на розвідці");
            if (Dome.Mine()) return Lang.T("Хугін тримає купол");
            if (Decoy.Mine()) return Lang.T("Хугін дражнить ворога");
            if (Tame.Mine()) return Lang.T("Мунін приборкує звіра");
            return null;
        }

        // Платять ОБИДВА однаковим, від того самого плеєра. Бракує будь-кому — не платять нікому.
        internal static string Short(float cost)
        {
            // Each raven is checked against the same cost; the message names whichever one, or
            // both, falls short.
            bool h = !Power.Afford(false, cost), m = !Power.Afford(true, cost);
            if (!h && !m) return null;
            return h && m ? Lang.T("обом бракує сили") : (h ? Lang.T("Хугіну бракує сили") : Lang.T("Муніну бракує сили"));
        }

        internal static bool Pay(Player p, float cost)
        {
            string gone = Short(cost);
            if (gone != null) { RavenMsg.Center(p, gone, 1); return false; }
            // Short guarantees both can afford it first; with &&, Munin is charged only if Hugin's
            // spend succeeded.
            return Power.Spend(p, false, cost) && Power.Spend(p, true, cost);
        }

        internal static float CostOf(RavenAbility a)
        {
            // Whirl has no upfront price, so its StartMin threshold stands in; the base is then
            // scaled, for example a load cost of 40 times 0.8 gives 32.
            float b = a.Id == "pwhirl" ? Whirl.StartMin : (a.Id == "pload" ? Load.Cost : ClearSky.Cost);
            return b * GiftUp.CostMul(a.Id);
        }

        internal static void Use(Player p, RavenAbility a)
        {
            // Pressing an active gift ends it before any check, so it works during cooldown or
            // while otherwise blocked.
            if (a.Id == "pwhirl" && Whirl.On()) { Whirl.End(p, null); return; }
            if (a.Id == "pload" && Load.On()) { Load.End(p, true); return; }
            if (a.Id == "pclear" && ClearSky.Mine()) { ClearSky.End(p, true); return; }
            string why = RavenSkills.GiftBlock(a) ?? Why(p, a);
            if (why != null) { RavenMsg.Center(p, a.Name + ": " + why, 1); return; }
            if (!RavenAbilities.Unlocked(a)) {
                RavenMsg.Center(p, a.Name + ": " + Lang.F("відкриється, коли обидва ворони будуть на {0}-му рівні довіри",
                    RavenAbilities.UnlockLevel(a)), 1); return;
            }
            float left = RavenSkills.LeftOf(a.Id);
            if (left > 0) { RavenMsg.Center(p, Lang.F("{0}: ворони ще відпочивають. Зачекай {1}",
                a.Name, RavenAbilities.Span(left)), 1); return; }
            string refused = a.Id == "pwhirl" ? Whirl.Refused(p) : (a.Id == "pload" ? Load.Refused(p) : ClearSky.Refused(p));
            if (refused != null) { RavenMsg.Center(p, refused, 1); return; }
            // Whirl only checks that both ravens can afford the threshold; blows are paid one by
            // one in Whirl, which also starts its own cooldown when it ends.
            if (a.Id == "pwhirl") {
                string gone = Short(CostOf(a));
                if (gone != null) { RavenMsg.Center(p, a.Name + ": " + gone, 1); return; }
                Whirl.Start(p);
                return;
            }
            if (!Pay(p, CostOf(a))) return;
            // The cooldown starts only after payment went through.
            RavenSkills.StartCooldown(a.Id);
            if (a.Id == "pload") { Load.Start(p); return; }
            ClearSky.Start(p);
        }

        internal static string Status(RavenAbility a)
        {
            Player p = Player.m_localPlayer;
            if (a.Id == "pwhirl" && Whirl.On())
                return Lang.T("<color=#FFD54F><b>вихор · натисни, щоб повернути воронів</b></color>");
            if (a.Id == "pload" && Load.On())
                return Lang.F("<color=#FFD54F><b>тягнуть ношу · ще {0} · натисни, щоб кинули</b></color>", RavenAbilities.Span(Load.Left()));
            if (a.Id == "pclear" && ClearSky.Mine())
                return Lang.F("<color=#FFD54F><b>ясно · ще {0} · натисни, щоб хмари вернулися</b></color>", RavenAbilities.Span(ClearSky.Left()));
            string blocked = RavenSkills.GiftBlock(a) ?? (p != null ? Why(p, a) : null);
            if (blocked != null) return "<color=#FF5A5A><b>" + blocked + "</b></color>";
            if (!RavenAbilities.Unlocked(a)) return RavenAbilities.LockedText(a);
            // Whirl shows its per-blow price; the other gifts show the upfront cost from each
            // raven.
            string sub = a.Id == "pwhirl" ? Lang.F("−{0} сили за кожен удар (є {1} і {2}) · ", Whirl.PerBlowNow().ToString("0.#"), Power.Current(false), Power.Current(true))
                : Lang.F("−{0} сили в кожного (є {1} і {2}) · ", Mathf.RoundToInt(CostOf(a)), Power.Current(false), Power.Current(true));
            float left = RavenSkills.LeftOf(a.Id);
            string short_ = Short(CostOf(a));
            // A shortage is shown in red only after the cooldown is over; until then ReadyMark
            // shows the wait.
            if (left <= 0 && short_ != null) return sub + "<color=#FF5A5A><b>" + short_ + "</b></color>";
            return sub + RavenAbilities.ReadyMark(left, Lang.T("готовий"));
        }

        internal static bool Ends(RavenAbility a)
        {
            return (a.Id == "pwhirl" && Whirl.On()) || (a.Id == "pload" && Load.On())
                || (a.Id == "pclear" && ClearSky.Mine());
        }

        internal static bool Usable(RavenAbility a)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            if (Ends(a)) return true; // можна завершити й при перезарядці
            if (RavenSkills.GiftBlock(a) != null || Why(p, a) != null || !RavenAbilities.Unlocked(a)) return false;
            return RavenSkills.LeftOf(a.Id) <= 0 && Short(CostOf(a)) == null; // лише відпочинок та брак сили закривають кнопку
        }

        internal static int Dot(RavenAbility a)
        {
            Player p = Player.m_localPlayer;
            // 0 means no player, a raven not worn, or a locked gift.
            if (p == null || Trust.Worn(false) == null || Trust.Worn(true) == null || !RavenAbilities.Unlocked(a)) return 0;
            // 1 means active or ready, 2 blocked or cooling down, 3 only short of power.
            if (Ends(a)) return 1;
            if (RavenSkills.GiftBlock(a) != null || Why(p, a) != null || RavenSkills.LeftOf(a.Id) > 0) return 2;
            return Short(CostOf(a)) != null ? 3 : 1;
        }

        internal static void Say(bool munin, string tag, string[] hugin, string[] mun)
        {
            // munin picks Munin's pool, otherwise Hugin's.
            string[] pool = munin ? mun : hugin;
            RavenSkills.GiftSay(munin, tag, Lang.T(pool[Rng.Next(pool.Length)]));
        }

        /// <summary>
        /// An even chance; true makes Munin speak in Say.
        /// </summary>
        internal static bool Coin() { return Rng.Next(2) == 1; }

        private static readonly System.Random Rng = new System.Random();
    }
}
