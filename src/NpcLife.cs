using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Everyday life of residents: shelter from rain, hiding during raids,
    /// welcoming the player back and gathering at the heart in the morning.
    /// Shelter is sought once per shower; if no roof is found, the resident
    /// stays out until the next shower.
    /// </summary>
    internal static class NpcLife
    {
        internal const string Rain = "rain";
        internal const string Raid = "raid";
        internal const string Back = "back";
        internal const string Morning = "morning";

        private static void Settle(NpcActor a, State s)
        {
            s.InRaid = false;
            a.Mind.EndWhim(Raid);
            if (Random.value < 0.6f) NpcPhrases.SayOr(a, "raid_over", a.Form(Lang.T("Ух… обійшлося.")), null, NpcActor.Voice.Unasked);
            Blamed(a);
        }

        /// <summary>
        /// After a raid a brave or grumpy fighter of the same heart who fought recently
        /// may quarrel with the one who hid and start an arc about it.
        /// </summary>
        private static void Blamed(NpcActor a)
        {
            // BlameChance 0.35 means roughly one settle in three leads to a check; the first
            // resident who qualifies quarrels, and the loop stops there.
            if (Random.value > BlameChance) return;
            foreach (NpcActor n in NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
            {
                if (n == null || n == a) continue;
                if (!Guard.Is(n) && !NpcNature.Fighter(n)) continue;
                NpcMemory.Entry fight = NpcMemory.Find(n, "fight_won", 0) ?? NpcMemory.Find(n, "fight_lost", 0);
                // Only a fight within FoughtWithin (600) of NpcRescue.Now counts; a won fight is
                // looked up before a lost one.
                if (fight == null || NpcRescue.Now - fight.At > FoughtWithin) continue;
                HashSet<string> tones = NpcPhrases.Tones(n);
                if (!tones.Contains("смілив") && !tones.Contains("бурч")) continue;
                NpcAttitude.Quarrel(n, a, Raid);
                NpcArcs.Begin(a, n, "hidden", "hidden_ashamed");
                return;
            }
        }

        /// <summary>Shower counter: grows each time the weather turns wet.</summary>
        private static int _shower;
        private static bool _wet;

        /// <summary>Is the rain keeping this resident in: wet, not on watch, and a roof not already known to be missing this shower.</summary>
        internal static bool RainHolds(NpcActor a)
        {
            if (EnvMan.instance == null || !EnvMan.IsWet() || Guard.OnWatch(a)) return false;
            State s;
            // A missing roof suppresses shelter only for the shower in which it was found; the
            // next shower raises _shower and the NPC looks again.
            return !States.TryGetValue(a, out s) || !s.NoRoof || s.Shower != _shower;
        }

        /// <summary>Forgets the state of an NPC that left the world.</summary>
        internal static void Forget(NpcActor a)
        {
            States.Remove(a);
        }

        private sealed class State
        {
            public bool Hardy;
            public bool InRaid;
            public bool NoRoof;
            public float Next;
            public int Shower = -1;
            public long Gathered = -1L;
            public int Told = -1;
            public NpcResident R;
        }
        private static readonly Dictionary<NpcActor, State> States = new Dictionary<NpcActor, State>();
        internal static float LookEvery = 3f;
        internal static float RainMost = 240f;
        internal static float RaidMost = 300f;
        internal static float GatherFor = 70f;

        /// <summary>Chance that someone blames the one who hid during a raid.</summary>
        internal static float BlameChance = 0.35f;
        /// <summary>How recent a fight must be to blame.</summary>
        internal static float FoughtWithin = 600f;

        // ----------------------------------------------------------- raid

        /// <summary>Enemies are near home: settlers who are not guards or fighters hide under a roof.</summary>
        private static void Hide(NpcActor a, State s, NpcBase b)
        {
            if (!a.Def.Settler || Guard.Is(a) || NpcNature.Fighter(a) || NpcArcs.Stands(a)) return;
            if (!s.InRaid) { s.InRaid = true; NpcPhrases.SayOr(a, "raid_hide", a.Form(Lang.T("Ховаймося! Швидше в дім!")), null, NpcActor.Voice.Unasked); NpcFeel.Feel(a, "fright", 60f, a.transform.position, false); }
            NpcMind mind = a.Mind;
            NpcMind.Plan w = mind.Of(NpcMind.Layer.Whim);
            if (w != null && w.Whose == Raid) return;
            Vector3 under;
            bool inside;
            if (!NpcPlaces.Roofed(a, b, out under, out inside)) return;
            if (mind.TakeWhim(new NpcMind.Plan { Kind = NpcMind.Task.Go, To = under, Near = 0.8f, Run = true },
                RaidMost, Raid, true))
                Npcs.Log(a.Who + ": a raid — hides under a roof");
        }

        /// <summary>Tick for each resident; does its work once every few seconds.</summary>
        internal static void Tick(NpcActor a)
        {
            State s;
            if (!States.TryGetValue(a, out s))
            {
                // The random first delay spreads residents over LookEvery so they do not all think
                // on the same frame.
                s = new State { Next = Time.time + Random.Range(0f, LookEvery) };
                States[a] = s;
            }
            if (Time.time < s.Next) return;
            s.Next = Time.time + LookEvery;
            if (a.Mind == null || !NpcResident.Is(a)) return;
            if (s.R == null)
            {
                s.R = a.GetComponent<NpcResident>();
                if (s.R == null) return;
            }
            NpcBase b = s.R.Base;
            if (b == null || !b.Ready) return;
            bool wet = EnvMan.instance != null && EnvMan.IsWet();
            // The counter rises only on a dry-to-wet change; it is shared, so the first resident
            // to tick after rain starts advances it for all.
            if (wet && !_wet) _shower++;
            _wet = wet;
            // A raid takes priority: hiding returns before rain and the morning gathering are
            // considered.
            if (RaidNow(s.R.Home)) { Hide(a, s, b); return; }
            else if (s.InRaid) { Settle(a, s); }
            if (RainHolds(a)) Shelter(a, s, b);
            else a.Mind.EndWhim(Rain);
            Gather(a, s);
        }

        private static bool RaidNow(Vector3 home)
        {
            RandomEvent re = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            // The event range is widened by 30 units so hiding starts a little before enemies
            // reach the edge.
            return re != null && Utils.DistanceXZ(re.m_pos, home) < re.m_eventRange + 30f;
        }

        /// <summary>Rain: goes under a roof unless already dry, hardy at work, or no roof is found.</summary>
        private static void Shelter(NpcActor a, State s, NpcBase b)
        {
            NpcMind mind = a.Mind;
            NpcMind.Plan whim = mind.Of(NpcMind.Layer.Whim);
            if (whim != null && whim.Whose == Rain) return;
            // Layers above 3, sleep or another whim in the way all block shelter; the rain whim
            // already running was handled above.
            if ((int)mind.NowLayer > 3 || mind.Asleep || !mind.WhimFree(Rain)) return;
            // Roof check at head height above the feet.
            if (NpcToil.Roof(a.transform.position + Vector3.up * 1.6f))
            { Why(a, s, "dry where it is"); return; }
            if (s.Shower != _shower)
            {
                s.Shower = _shower;
                s.NoRoof = false;
                NpcPersona p = NpcPersona.Of(a);
                NpcSettlers.Look looks = NpcSettlers.Of(a);
                bool old = looks != null && looks.Age == 2;
                // Hardiness is rolled once per shower; Diligence 0.8 and Laziness 0.3 give a 0.5
                // chance. Elders with Age 2 are never hardy.
                s.Hardy = !old && mind.NowLayer == NpcMind.Layer.Job
                    && Random.value < Mathf.Clamp01(p.Diligence - p.Laziness);
            }
            if (s.Hardy && mind.NowLayer == NpcMind.Layer.Job) { Why(a, s, "hardy: works on wet"); return; }
            Vector3 place;
            bool inside;
            string why;
            if (!NpcPlaces.Roofed(a, b, out place, out inside, out why)) { s.NoRoof = true; Why(a, s, why); return; }
            // Indoors the lazier ones are more likely to sit down.
            bool probably = inside && Random.value < 0.35f + NpcPersona.Of(a).Laziness * 0.5f;
            if (!mind.TakeWhim(new NpcMind.Plan { Kind = probably ? NpcMind.Task.Sit : NpcMind.Task.Go, To = place, Near = 0.8f },
                RainMost, Rain, false)) return;
            Npcs.Log(a.Who + ": rain — goes under a roof");
            if (Random.value < 0.3f + NpcPersona.Of(a).Chatty * 0.5f)
                NpcPhrases.SayOr(a, Rain, a.Form(Lang.T("Знову ллє…")), null, NpcActor.Voice.Unasked);
        }

        private static void Why(NpcActor a, State s, string why)
        {
            // The reason for staying out is logged once per shower, not every three seconds.
            if (s.Told == _shower) return;
            s.Told = _shower;
            Npcs.Log(a.Who + ": rain — stays (" + why + ")");
        }

        /// <summary>The player comes back: a free resident turns to look at him,
        /// is glad if he likes him, and waves or nods.</summary>
        internal static void Welcome(NpcActor a, Player p)
        {
            NpcMind mind = a != null ? a.Mind : null;
            // The greeting skips a seated, sleeping or busy resident; the short four-second whim
            // only turns the resident to face the player.
            if (mind == null || p == null || (int)mind.NowLayer > 3
                || mind.SeatedNow || mind.Asleep || !mind.WhimFree(Back)) return;
            if (!mind.TakeWhim(new NpcMind.Plan
            {
                Kind = NpcMind.Task.Idle, To = a.transform.position,
                Looks = true, Look = p.transform.position + Vector3.up * 1.6f
            }, 4f, Back, false)) return;
            if (NpcAttitude.Of(a, p.GetPlayerID()) >= 25f)
                NpcFeel.Feel(a, "joy", 45f, p.transform.position, false);
            Npcs.Log(a.Who + ": welcomes you back");
            if (a.Body == null) return;
            if (NpcPersona.Of(a).Chatty >= 0.5f) a.Body.Gesture("wave", false);
            else a.Body.Clip("fire_nod_l", 0f);
        }

        /// <summary>Between six and seven in the morning, once a day, residents gather
        /// in a circle around their heart, facing it.</summary>
        private static void Gather(NpcActor a, State s)
        {
            if (EnvMan.instance == null || Guard.OnWatch(a)) return;
            float hour = EnvMan.instance.GetDayFraction() * 24f;
            // The window is the 6:00–7:00 game hour; Gathered marks the day when the attempt was
            // made, so a lazy skip still uses up that day.
            if (hour < 6f || hour >= 7f) return;
            long day = EnvMan.instance.GetDay();
            if (s.Gathered == day) return;
            NpcMind mind = a.Mind;
            if ((int)mind.NowLayer > 2 || mind.Asleep || !mind.WhimFree(Morning)) return;
            s.Gathered = day;
            NpcPersona p = NpcPersona.Of(a);
            if (Random.value < p.Laziness * 0.5f) return; // the lazy ones skip it
            ZDOID hid = NpcKit.GetRef(a.Zdo, NpcResident.KHeart);
            ZDO heart = !hid.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(hid) : null;
            if (heart == null) return;
            Vector3 home = heart.GetPosition();
            List<uint> kin = new List<uint>();
            foreach (NpcActor n in NpcActor.Live)
                if (n != null && n.Zdo != null && NpcResident.Is(n) && NpcKit.GetRef(n.Zdo, NpcResident.KHeart) == hid)
                    kin.Add(NpcKit.Seed(n.Zdo));
            kin.Sort();
            // Sorting seeds gives every resident of a heart the same order without any talk
            // between them, so each picks its own slot.
            int at = Mathf.Max(0, kin.IndexOf(NpcKit.Seed(a.Zdo)));
            int many = Mathf.Max(1, kin.Count);
            float aim = at * Mathf.PI * 2f / many;
            // Spots are about 1.4 units apart around the circle, with a radius of at least 3.5;
            // eight residents give 8×1.4/2π ≈ 1.78, so 3.5 is used.
            float near = Mathf.Max(3.5f, many * 1.4f / (Mathf.PI * 2f));
            Vector3 spot = home + new Vector3(Mathf.Sin(aim), 0f, Mathf.Cos(aim)) * near;
            Vector3 ground;
            // If no walkable ground lies within 1.5 of the spot, the raw spot is used.
            Vector3 to = NpcKit.Valid(out ground, spot, 1.5f, NpcKit.Walker) ? ground : spot;
            if (!mind.TakeWhim(new NpcMind.Plan
            {
                Kind = NpcMind.Task.Go, To = to, Near = 0.8f,
                Looks = true, Look = home + Vector3.up * 1f
            }, GatherFor, Morning, false)) return;
            Npcs.Log(a.Who + ": the morning — to its heart");
            if (Random.value < p.Chatty * 0.6f)
                NpcPhrases.SayOr(a, Morning, a.Form(Lang.T("Ну що, з чого почнемо день?")), null, NpcActor.Voice.Unasked);
        }
    }
}
