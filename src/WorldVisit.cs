/*
 * Sends one of the player's two ravens on short visits to nearby world objects, and drives each
 * visit until it ends. Schedule runs the priority checks for grave, bed, mast, fishing and bathing
 * every few seconds. Then, on a randomized timer, it picks a raven with Pick, gathers weighted
 * Thing candidates with Find and starts one with Go. Go stores a Stay in the two-slot Now array,
 * index 0 for the first raven and 1 when the munin flag is set, and places the perch. Tick must
 * then run each frame to land, speak, peck, grumble or keep lookout, and to clear the slot when
 * the visit is lost or its time runs out. Lasting memory sits in player and item custom data (read
 * signs, fish per day), while pecked spots, sat graves, seen shinies and measured mast tops live
 * in static collections for the session.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace WeldaVex
{
    internal static class WorldVisit
    {
        /// <summary>
        /// Player custom-data key holding a semicolon-joined list of Spot strings for signs and
        /// rune stones already read. At most SignsKept entries are kept, and the oldest is dropped
        /// first.
        /// </summary>
        internal const string SignsKey = "RavenWatch_signs";
        private const int SignsKept = 80;
     
        /// <summary>
        /// Visit kinds stored in Thing.Kind and Stay.Kind. Word, Note, KindName, Go and Act all
        /// branch on these values, so a new kind needs a branch in each or it gets their fallback
        /// text and behaviour.
        /// </summary>
        internal const int Sign = 1, Berry = 2, Perch = 3, Shiny = 4, Grave = 5, Bed = 6, Mast = 7,
            Water = 8, Bees = 9, Beast = 10, TraderHead = 11, Fire = 12, Rune = 13, Birds = 14, Ride = 15, Bones = 16, Bathe = 18;
        /// <summary>
        /// Item custom-data key storing "day:count" of fish brought on that game day; FishToday
        /// reads it and Brought writes it.
        /// </summary>
        private const string FishDayKey = "RavenWatch_fishDay";
        /// <summary>
        /// Routed RPC name for trader grumbles. Register must bind it to OnGrumble, which shows the
        /// line on the other clients.
        /// </summary>
        private const string GrumbleRpc = "RavenWatch_TraderGrumble";
        /// <summary>
        /// Tuning values. Timers are divided by Mul, clamped to at least 0.05, and Mul at or below
        /// zero stops Schedule, fishing and timed baths. MinMinutes and MaxMinutes are in minutes
        /// and the other times in seconds. The Say values are chances in 0..1 that a line is tried.
        /// </summary>
        internal static float Mul = 1, MinMinutes = 10, MaxMinutes = 20, Radius = 15, IndoorRadius = 12, StayMin = 25, StayMax = 45,
            AfterOrder = 60,
            BerrySatiety = 3, PeckSeconds = 2.6f, BerrySay = 0.5f, PeckEveryMin = 8, PeckEveryMax = 12, PerchSay = 0.3f, ShinySay = 0.7f,
            GraveNear = 20;
        /// <summary>
        /// Fishing tuning. FishNear is the outer probe ring in metres, and FishDeep is how far the
        /// ground must lie under sea level. FishAgainMin..Max are the seconds between tries,
        /// shortened by FishHungryMul when the munin raven is hungry.
        /// </summary>
        internal static float FishNear = 14, FishDeep = 0.8f, FishHangMin = 2.5f, FishHangMax = 4f,
            FishAgainMin = 600, FishAgainMax = 1200, FishHungryMul = 0.4f, FishSatiety = 25, FishSay = 0.7f;
        /// <summary>
        /// Maps the biome at the catch point to the fish prefab. FishCaught falls back to "Fish1"
        /// for a biome not listed or a prefab ObjectDB lacks. FishInBag uses the values to tell
        /// whether the player already carries any of these fish.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, string> FishOf = new Dictionary<Heightmap.Biome, string>
        {
            { Heightmap.Biome.Meadows, "Fish1" }, { Heightmap.Biome.BlackForest, "Fish2" },
            { Heightmap.Biome.Ocean, "Fish3" }, { Heightmap.Biome.Mountain, "Fish4_cave" },
            { Heightmap.Biome.Swamp, "Fish5" }, { Heightmap.Biome.DeepNorth, "Fish6" },
            { Heightmap.Biome.Plains, "Fish7" }, { Heightmap.Biome.Mistlands, "Fish9" },
            { Heightmap.Biome.AshLands, "Fish11" } };
        /// <summary>
        /// Fire visits last FireStayMin..Max seconds. A ride visit ends once the raven is more than
        /// RideFar metres from the player.
        /// </summary>
        internal static float FireStayMin = 50, FireStayMax = 80, FireSay = 0.6f, RideSay = 0.5f, RideFar = 35;
        /// <summary>
        /// Trader grumbles: the first comes GrumbleFirst seconds after landing, then one every
        /// GrumbleEveryMin..Max seconds, at most Grumbles per visit.
        /// </summary>
        internal static float GrumbleFirst = 2.5f, GrumbleEveryMin = 12, GrumbleEveryMax = 18;
        internal static int Grumbles = 2;
        /// <summary>
        /// Bones visits last BonesStayMin..Max seconds. BonesEmptySay is the chance of a line when
        /// the dig finds nothing.
        /// </summary>
        internal static float BonesStayMin = 18, BonesStayMax = 26, BonesEmptySay = 0.4f;

        /// <summary>
        /// Parallel arrays that Dig indexes together: find name, largest count and chance. One roll
        /// is walked through the chances in order, so their sum, here 0.44, is the chance of
        /// finding anything.
        /// </summary>
        private static readonly string[] BoneFinds = { "BoneFragments", "Coins", "Amber" };
        private static readonly int[] BoneMost = { 2, 12, 1 };
        private static readonly float[] BoneChance = { 0.3f, 0.1f, 0.04f };
      
        /// <summary>
        /// BeesStay replaces the stay once the raven lands on a hive, so bee visits are short.
        /// </summary>
        internal static float WaterSay = 0.3f, BeastSay = 0.5f, BeesStay = 2.5f;
        /// <summary>
        /// Mast timings are in seconds. LandNear and LandFar are look-ahead distances for
        /// LandAhead, and ShoreNear is its close check: land already that near silences the call.
        /// </summary>
        internal static float MastMin = 60, MastMax = 150, MastAgainMin = 240, MastAgainMax = 480,
            LandFar = 200, LandNear = 140, ShoreNear = 60, MastSay = 0.3f;
        /// <summary>
        /// Seconds of unbroken sailing before the first mast visit may start, counted from
        /// _sailFrom.
        /// </summary>
        internal static float MastAfterSail = 40;
        /// <summary>
        /// Prefab names of ground items that Find treats as shiny, matched exactly against
        /// Utils.GetPrefabName.
        /// </summary>
        private static readonly HashSet<string> ShinyNames = new HashSet<string>
        {
            "Coins", "Amber", "AmberPearl", "Ruby", "SilverNecklace", "GemstoneRed",
            "GemstoneGreen", "GemstoneBlue", "Crystal", "Thunderstone"
        };
        /// <summary>
        /// Lower-case substrings that mark a build piece as a perch in IsPerch, after names
        /// containing "sharp" are ruled out.
        /// </summary>
        private static readonly string[] PerchWords =
            { "fence", "pole", "post", "roof_top", "portal", "stake" };
        /// <summary>
        /// One active visit per raven. A non-null slot marks that raven busy, which fails Ready,
        /// and any filled slot blocks every priority check.
        /// </summary>
        private static readonly Stay[] Now = new Stay[2];
        /// <summary>
        /// _next is when the next scheduled look is due and stays negative until NextLook first
        /// runs. _retry spaces attempts 30 s apart, and _graveAt paces the priority checks to every
        /// 3 s. _mastNext holds off mast visits, and _sailFrom is when sailing began, or -1.
        /// </summary>
        private static float _next = -1, _retry, _graveAt, _mastNext, _sailFrom = -1;
        /// <summary>
        /// Rounded death points already visited, so each grave gets at most one visit per session.
        /// </summary>
        private static readonly HashSet<Vector3Int> GravesSat = new HashSet<Vector3Int>();
        private static readonly Collider[] Near = new Collider[32];
        /// <summary>
        /// _fishNext and _bathNext stay negative until their first check seeds them. _bathLast is
        /// when the last bath started. _bathShoreAt is the time until which a failed shore search
        /// holds shore baths off.
        /// </summary>
        private static float _fishNext = -1, _bathNext = -1, _bathLast = -999, _bathShoreAt;
        /// <summary>
        /// _tubNext delays a tub bath. _inTub keeps the last check's tub state so that stepping
        /// into a tub can be detected.
        /// </summary>
        private static float _tubNext;
        private static bool _inTub;
        /// <summary>
        /// Largest number of fish one raven brings per game day, counted through FishDayKey.
        /// </summary>
        internal static int FishPerDay = 3;
        /// <summary>
        /// Horizontal distance in metres from the mast pivot within which MeasureMast counts mesh
        /// points as lying on the mast axis.
        /// </summary>
        internal static float MastAxisNear = 0.5f;
        /// <summary>
        /// Mast tops in ship-local space, keyed by ship prefab name, so each ship type is measured
        /// once. They are turned into world space on every use.
        /// </summary>
        private static readonly Dictionary<string, Vector3> MastTops = new Dictionary<string, Vector3>();
        /// <summary>
        /// Layer masks built lazily on first use; zero means not built yet.
        /// </summary>
        private static int _mask, _itemMask;
        /// <summary>
        /// Shared non-alloc buffer for Find's wide scans. Colliders beyond its 128 slots are not
        /// returned by Physics.
        /// </summary>
        private static readonly Collider[] Cols = new Collider[128];
        /// <summary>
        /// Components already handled in the current Find, so an object with several colliders
        /// yields at most one candidate.
        /// </summary>
        private static readonly HashSet<Component> _seen = new HashSet<Component>();
        /// <summary>
        /// A candidate target from Find or a priority check. At is the landing point, Root the
        /// object it belongs to and Weight its share in the random draw. Follow is an attach id
        /// handed to SitHere.Place, and Bird is the target of a hunt.
        /// </summary>
        private sealed class Thing
        {
            internal int Kind;
            internal Vector3 At;
            internal Transform Root;
            internal string Text;
            internal float Weight;
            internal ItemDrop Item;
            internal string Follow;
            internal Ship Ship;
            internal Trader Npc;
            internal ZDOID Bird;
        }
        /// <summary>
        /// Candidate list reused by every Find and cleared at its start.
        /// </summary>
        private static readonly List<Thing> _things = new List<Thing>();
        /// <summary>
        /// Network ids of shiny items already visited, so the same item is not chosen again during
        /// the session.
        /// </summary>
        private static readonly HashSet<ZDOID> ShinySeen = new HashSet<ZDOID>();
        /// <summary>
        /// Lower-case substrings that mark bone piles in IsBones.
        /// </summary>
        private static readonly string[] BoneWords =
            { "bonepile", "bone_pile", "bones", "skull", "skeleton", "giant_ribs", "ribcage" };
        /// <summary>
        /// State of one running visit in Now. Until is the end time. Landed turns true once the
        /// perch view settles, and Done once Act has dealt with the arrival. Of is where the target
        /// stood at the start; it keys pecked spots and remembered signs.
        /// </summary>
        private sealed class Stay
        {
            internal int Kind;
            internal PerchView View;
            internal float Started, Until, NextPeck, NextLook, NextGrumble;
            internal bool Landed, Done, LandSeen;
            internal string Text;
            internal Vector3 At, Of;
            internal ItemDrop Item;
            internal Ship Ship;
            /// <summary>
            /// Time the ship stopped sailing during a mast visit, or -1 while it sails. Tick ends
            /// the visit after 20 s of calm.
            /// </summary>
            internal float CalmFrom = -1;
            internal Trader Npc;
            internal int Grumbled;
        }

        /// <summary>
        /// True while the given raven has a visit in its slot.
        /// </summary>
        internal static bool Active(bool munin) { return Now[munin ? 1 : 0] != null; }

        /// <summary>
        /// Status phrase for the raven's current visit, or null when it has none. Every kind
        /// constant has a case, so the fallback only serves an unlisted value.
        /// </summary>
        internal static string Word(bool munin)
        {
            Stay s = Now[munin ? 1 : 0];
            if (s == null) return null;
            switch (s.Kind)
            {
                case Sign: return Lang.T("читає табличку");
                case Berry: return Lang.T("зриває ягоди");
                case Perch: return Lang.T("сів на жердину");
                case Shiny: return Lang.T("летить по блискітку");
                case Grave: return Lang.T("сидить на могилі");
                case Bed: return Lang.T("вмостився на ліжку");
                case Mast: return Lang.T("на щоглі");
                case Bathe: return Lang.T("купається");
                case Water: return Lang.T("п'є воду");
                case Bees: return Lang.T("дражнить бджіл");
                case Beast: return Lang.T("сидить на звірі");
                case TraderHead: return Lang.T("сидить на торговці");
                case Fire: return Lang.T("гріється біля вогню");
                case Rune: return Lang.T("роздивляється руни");
                case Birds: return Lang.T("ганяє птахів");
                case Ride: return Lang.T("катається");
                case Bones: return Lang.T("порпається в кістках");
                default: return Lang.T("роздивляється");
            }
        }

        /// <summary>
        /// Builds the message shown when a visit starts: a phrase for the kind, set into a line
        /// that names the raven. For Bathe, Text picks the phrase ("hand", "tub" or anything else).
        /// Perch has no branch and gets the final fallback phrase.
        /// </summary>
        internal static string Note(bool munin)
        {
            Stay s = Now[munin ? 1 : 0];
            if (s == null) return null;
            string where = s.Kind == TraderHead ? Lang.F("сісти на голову: {0}", s.Text) :
                s.Kind == Fire ? Lang.T("погрітися біля вогню") :
                s.Kind == Rune ? Lang.T("почитати рунічний камінь") :
                s.Kind == Ride ? Lang.T("на чужий корабель чи віз") :
                s.Kind == Bones ? Lang.T("порпатися в кістках") :
                s.Kind == Water ? Lang.T("до води напитися") :
                s.Kind == Bees ? Lang.T("до вулика — ой") :
                s.Kind == Beast ? Lang.T("подражнити звіра") :
                s.Kind == Sign ? Lang.T("роздивитися табличку") :
                s.Kind == Berry ? Lang.T("до куща з ягодами") :
                s.Kind == Shiny ? Lang.T("до чогось блискучого") :
                s.Kind == Grave ? Lang.T("до твоєї могили") :
                s.Kind == Bed ? Lang.T("до тебе на ліжко") :
                s.Kind == Mast ? Lang.T("на щоглу — дозорцем") :
                s.Kind == Bathe ? (s.Text == "hand" ? Lang.T("до тебе у воду") :
                    s.Text == "tub" ? Lang.T("до тебе в купіль") : Lang.T("помитися")) :
                Lang.T("посидіти поруч");
            return Lang.F("{0} полетів {1}. (Повернути — J)", Plugin.RavenName(munin), where);
        }

        /// <summary>
        /// Per-frame entry point for starting visits. Priority checks run at most every 3 s, and
        /// the first that starts a visit ends the call. A scheduled look waits for both _next and
        /// _retry. Once past them, every attempt moves _retry 30 s ahead, so a failed CanGo or Pick
        /// waits at least that long. No candidate puts the next look 120 s away. A successful Go
        /// rerolls the full interval, while a failed Go leaves only the retry delay.
        /// </summary>
        internal static void Schedule(Player p)
        {
            if (p == null || Mul <= 0) return;
            // The notice and react ticks run on every call that passes the null and Mul checks,
            // whether or not a visit is due.
            WorldNotice.Tick(p);
            WorldReact.Tick(p);
            // The order sets priority: grave before bed, bed before mast, mast before fishing,
            // fishing before bathing.
            if (Time.time >= _graveAt) { _graveAt = Time.time + 3; if (ToGrave(p) || ToBed(p) || ToMast(p) || ToFish(p) || ToBath(p)) return; }
            // The first call only seeds the timer, so no scheduled visit starts on that frame.
            if (_next < 0) { NextLook(); return; }
            if (Time.time < _next || Time.time < _retry) return;
            _retry = Time.time + 30;
            if (!CanGo(p)) return;
            bool munin;
            if (!Pick(p, out munin)) return;
            Thing t = Find(p, munin);
            if (t == null) { _next = Time.time + 120; return; }
            if (Go(p, munin, t)) NextLook();
        }

        /// <summary>
        /// Chooses which raven goes. Each ready raven weighs OutChance times VisitW of its item.
        /// With both ready, the munin raven wins when a roll in [0, wm+ws) falls below ws; with wm
        /// 0.3 and ws 0.6 it wins two times in three. If both weights are zero the roll is 0 and
        /// the first raven goes. With one ready it is chosen, and with none the method returns
        /// false.
        /// </summary>
        private static bool Pick(Player p, out bool munin)
        {
            bool m = Ready(p, false), s = Ready(p, true);
            munin = s;
            if (!m && !s) return false;
            float wm = m ? Norov.OutChance(RavenSeat.On(p, false)) * Norov.VisitW(RavenSeat.On(p, false)) : 0,
                  ws = s ? Norov.OutChance(RavenSeat.On(p, true)) * Norov.VisitW(RavenSeat.On(p, true)) : 0;
            munin = m && s ? UnityEngine.Random.value * (wm + ws) < ws : s;
            return true;
        }

        /// <summary>
        /// Ordered visit that skips the timers but still needs CanGo, Ready and a candidate. Every
        /// outcome, success included, returns a message for the player.
        /// </summary>
        internal static string Force(Player p, bool munin)
        {
            if (p == null) return Lang.T("Нема гравця.");
            if (!CanGo(p))
                return Lang.T("Зараз не можна (бій, під землею, корабель, сон, мало здоров'я або щойно був наказ).");
            if (!Ready(p, munin)) return Lang.F("{0} не готовий (не на плечі, спить, голодний, зайнятий).", Plugin.RavenName(munin));
            Thing t = Find(p, munin);
            if (t == null) return Lang.T("Поруч нема нічого, що його цікавить і що видно (табличка, кущ з ягодами, паркан чи стовп, блискуче, вода, вулик, ручна тварина, торговець, вогонь, рунічний камінь, птахи, чужий корабель чи віз, кістки).");
            return Go(p, munin, t) ? Lang.F("{0} летить: {1}.", Plugin.RavenName(munin), KindName(t)) : Lang.T("Не вийшло сісти туди.");
        }

        /// <summary>
        /// Short name of the target for messages and the log. Sign and Rune include their cleaned
        /// text, and TraderHead includes the trader's name.
        /// </summary>
        private static string KindName(Thing t)
        {
            switch (t.Kind)
            {
                case Sign: return Lang.F("табличка «{0}»", t.Text);
                case Berry: return Lang.T("кущ з ягодами");
                case Shiny: return Lang.T("щось блискуче");
                case Grave: return Lang.T("твоя могила");
                case Bed: return Lang.T("ліжко");
                case Mast: return Lang.T("щогла");
                case Water: return Lang.T("вода");
                case Bathe: return Lang.T("купання");
                case Bees: return Lang.T("вулик");
                case Beast: return Lang.T("звір");
                case TraderHead: return Lang.F("голова: {0}", t.Text);
                case Fire: return Lang.T("вогонь");
                case Rune: return Lang.F("рунічний камінь «{0}»", t.Text);
                case Birds: return Lang.T("птахи гри");
                case Ride: return Lang.T("чужий корабель чи віз");
                case Bones: return Lang.T("кістки");
                default: return Lang.T("посидіти");
            }
        }

        /// <summary>
        /// Sets the next scheduled look. A base of MinMinutes..MaxMinutes minutes is divided by Mul
        /// (at least 0.05) and by the larger VisitW of the two ravens (at least 1). For example, 15
        /// minutes is 900 s, and with Mul 1 and a weight of 1.5 the next look is 600 s away. A
        /// weight below 1 never lengthens the wait.
        /// </summary>
        private static void NextLook()
        {
            float m = UnityEngine.Random.Range(MinMinutes, MaxMinutes) * 60;
            Player p = Player.m_localPlayer;
            float w = p != null ? Mathf.Max(Norov.VisitW(RavenSeat.On(p, false)), Norov.VisitW(RavenSeat.On(p, true))) : 1f;
            _next = Time.time + m / Mathf.Max(0.05f, Mul) / Mathf.Max(1f, w);
        }

        /// <summary>
        /// Shared conditions for ordinary visits. They also refuse a visit within AfterOrder
        /// seconds, 60 by default, of Outing.LastAt.
        /// </summary>
        private static bool CanGo(Player p)
        {
            return !p.IsDead() && !Senses.Underground && !Senses.Fight && !Senses.OnShip &&
                   !Senses.Swimming && !Senses.Sleeping && Senses.Health01 >= 0.5f && !Shoulder.Hovering(p) &&
                   Time.time - Outing.LastAt > AfterOrder;
        }

        /// <summary>
        /// A raven is ready when its slot is empty, Outing reports it ready, its item is found, its
        /// satiety zone is above 1 and Perches gives no reason against leaving. A zone of 1 or
        /// lower counts as hungry here and in Fed.
        /// </summary>
        private static bool Ready(Player p, bool munin)
        {
            if (Now[munin ? 1 : 0] != null || !Outing.ReadyRaven(p, munin)) return false;
            var pi = RavenSeat.On(p, munin);
            ItemDrop.ItemData _;
            return pi != null && Satiety.Zone(pi) > 1 && Perches.WhyNot(p, munin, out _) == null;
        }

        /// <summary>
        /// Seats a raven on the player's own tombstone by the death point. No visit may be running,
        /// the point must lie within GraveNear metres, and its rounded key must not be in
        /// GravesSat. A 4 m probe looks for a tombstone whose ZDO owner is the player. One that
        /// already hosts a grave bird stops the search, and one not resting or without a free top
        /// is skipped. The key is added before Go is called, so the grave counts as visited
        /// whatever Go returns.
        /// </summary>
        private static bool ToGrave(Player p)
        {
            if (Now[0] != null || Now[1] != null || p.IsDead() || Senses.Fight || Senses.Underground ||
                Game.instance == null) return false;
            PlayerProfile prof = Game.instance.GetPlayerProfile();
            if (prof == null || !prof.HaveDeathPoint()) return false;
            Vector3 d = prof.GetDeathPoint();
            if ((d - p.transform.position).sqrMagnitude > GraveNear * GraveNear || GravesSat.Contains(Key(d)))
                return false;
            int n = Physics.OverlapSphereNonAlloc(d, 4f, Near, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                TombStone ts = Near[i] != null ? Near[i].GetComponentInParent<TombStone>() : null;
                ZNetView zn = ts != null ? ts.GetComponent<ZNetView>() : null;
                if (zn == null || !zn.IsValid() || zn.GetZDO().GetLong("owner", 0L) != p.GetPlayerID()) continue;
                if (GraveRavens.HasBird(ts)) return false;
                Vector3 pos;
                if (!SitHere.Resting(ts) || !SitHere.TopOf(Near[i], out pos) || !SitHere.Free(pos)) continue;
                bool m;
                if (!Pick(p, out m)) return false;
                GravesSat.Add(Key(d));
                return Go(p, m, new Thing { Kind = Grave, At = pos, Root = ts.transform });
            }
            return false;
        }

        /// <summary>
        /// While the player is in bed, moves a raven still sitting on the player onto the highest
        /// flat point of a bed within 2.5 m. Only OnYouStill is checked here, not satiety. The
        /// local munin holds the first raven's state and skald the second's: the second goes when
        /// only it qualifies, and a coin flip decides when both do.
        /// </summary>
        private static bool ToBed(Player p)
        {
            if (Now[0] != null || Now[1] != null || !p.InBed() || Senses.Fight) return false;
            int n = Physics.OverlapSphereNonAlloc(p.transform.position, 2.5f, Near, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Bed bed = Near[i] != null ? Near[i].GetComponentInParent<Bed>() : null;
                Vector3 pos;
                if (bed == null || !Highest(Near[i], out pos) || !SitHere.Free(pos)) continue;
                bool munin = OnYouStill(p, false), skald = OnYouStill(p, true);
                if (!munin && !skald) return false;
                return Go(p, munin && skald ? UnityEngine.Random.value < 0.5f : skald,
                          new Thing { Kind = Bed, At = pos, Root = bed.transform });
            }
            return false;
        }

        /// <summary>
        /// True when the raven's model exists, it has no outing, its animation is Sit and Perches
        /// gives no reason against it. Priority checks use this instead of Ready, so each of them
        /// tests the visit slots itself.
        /// </summary>
        private static bool OnYouStill(Player p, bool munin)
        {
            GameObject o = Shoulder.ModelOf(p, munin);
            ItemDrop.ItemData _;
            return o != null && Outing.Of(p, munin) == Outing.None &&
                   AnimDirector.Of(o) == RavenAct.Sit && Perches.WhyNot(p, munin, out _) == null;
        }

        /// <summary>
        /// Starts a lookout visit on the mast while sailing. _sailFrom is updated before any early
        /// return, so MastAfterSail counts from when sailing began. The ship is the one the player
        /// stands on or steers, and MastTop supplies the top cached per prefab. A fed, settled
        /// raven goes, chosen by coin flip when both qualify.
        /// </summary>
        private static bool ToMast(Player p)
        {
            _sailFrom = Senses.Sailing ? (_sailFrom < 0 ? Time.time : _sailFrom) : -1f;
            if (Now[0] != null || Now[1] != null || !Senses.Sailing || Senses.Fight || Time.time < _mastNext ||
                Time.time - _sailFrom < MastAfterSail) return false;
            Ship ship = p.GetStandingOnShip() ?? p.GetControlledShip();
            ZNetView zn = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (ship == null || ship.m_mastObject == null || zn == null || !zn.IsValid()) return false;
            Vector3 top;
            if (!MastTop(ship, out top)) return false;
            bool m = OnYouStill(p, false) && Fed(p, false), s = OnYouStill(p, true) && Fed(p, true);
            if (!m && !s) return false;
            bool munin = m && s ? UnityEngine.Random.value < 0.5f : s;
            // The wait until the next mast visit, MastAgainMin..Max seconds, is scaled by the
            // chosen raven's SeaMul and divided by Mul.
            _mastNext = Time.time + UnityEngine.Random.Range(MastAgainMin, MastAgainMax) * Habits.SeaMul(RavenSeat.On(p, munin)) / Mathf.Max(0.05f, Mul);
            return Go(p, munin, new Thing { Kind = Mast, At = top, Root = ship.transform, Ship = ship,
                                            Follow = SitOn.OnThing(zn, top) });
        }

        /// <summary>
        /// Starts a fishing outing over deep water; the first call only seeds _fishNext. A raven
        /// needs to be settled and ready, and it must also be able to bring the fish: none in the
        /// bag and under FishPerDay today. A hungry munin raven may go anyway to eat, and it always
        /// gets the trip. No raven able to bring retries in 60 s, and no deep water retries in 30
        /// s.
        /// </summary>
        private static bool ToFish(Player p)
        {
            if (_fishNext < 0) { _fishNext = Time.time + UnityEngine.Random.Range(FishAgainMin, FishAgainMax); return false; }
            if (Time.time < _fishNext || Mul <= 0 || Now[0] != null || Now[1] != null || p.IsDead() ||
                Senses.Fight || Senses.Underground || Senses.Indoors || Senses.Swimming || Senses.Sleeping ||
                Shoulder.Hovering(p)) return false;
            bool m = Fisher(p, false), s = Fisher(p, true);
            if (!m && !s) return false;
            var raven = s ? RavenSeat.On(p, true) : null;
            bool hungry = raven != null && Satiety.Zone(raven) <= 1, inBag = FishInBag(p);
            m = m && FishBrings(RavenSeat.On(p, false), inBag);
            s = s && (hungry || FishBrings(raven, inBag));
            if (!m && !s) { _fishNext = Time.time + 60; return false; }
            Vector3 spot;
            if (!DeepWater(p, out spot)) { _fishNext = Time.time + 30; return false; }
            float wm = m ? Norov.FishW(RavenSeat.On(p, false)) : 0, ws = s ? Norov.FishW(raven) : 0;
            bool munin = hungry || (m && s ? UnityEngine.Random.value * (wm + ws) < ws : s);
            // The next interval is shortened by FishHungryMul when hungry and divided by Mul and
            // by the larger FishW, never less than 1.
            _fishNext = Time.time + UnityEngine.Random.Range(FishAgainMin, FishAgainMax) * (hungry ? FishHungryMul : 1f) *
                        Habits.FishMul(RavenSeat.On(p, munin)) / Mathf.Max(0.05f, Mul) / Mathf.Max(1f, Mathf.Max(wm, ws));
            return Outing.StartFish(p, munin, spot, UnityEngine.Random.Range(FishHangMin, FishHangMax));
        }

        /// <summary>
        /// True while a recent failed shore search holds shore baths off; ToBath sets it 45 s
        /// ahead.
        /// </summary>
        internal static bool NoShore { get { return Time.time < _bathShoreAt; } }
        /// <summary>
        /// Starts a bath. force -1 is the timed path. A force of 0 or 1 names the raven and skips
        /// the timer, shore-hold and Mul checks but keeps the others. A bath is due when a raven is
        /// Dirty and Bath.MinGap has passed. It is wanted when the player has sat in a tub past
        /// _tubNext. A tub spot is used when found and either the player is in the tub or the spot
        /// is visible. Otherwise the shore is searched, and a failure sets the 45 s shore hold.
        /// </summary>
        private static bool ToBath(Player p, int force = -1)
        {
            if (force < 0 && _bathNext < 0)
            { _bathNext = Time.time + UnityEngine.Random.Range(Bath.AgainMin, Bath.AgainMax) * 30; return false; }
            Bath.TubAt tub = Bath.TubNear(p);
            bool inTub = Bath.InTub(p, tub);
            bool warm = tub != null && tub.Warm;
            // Stepping into a tub puts the tub bath at least 8..20 s ahead, so the raven does not
            // join at once.
            if (inTub && !_inTub) _tubNext = Mathf.Max(_tubNext, Time.time + UnityEngine.Random.Range(8f, 20f));
            _inTub = inTub;
            ItemDrop.ItemData mi = RavenSeat.On(p, false), si = RavenSeat.On(p, true);
            bool due = Time.time - _bathLast > Bath.MinGap && (Bath.Dirty(mi) || Bath.Dirty(si)),
                 want = inTub && Time.time >= _tubNext;
            if ((force < 0 &&
                 ((Time.time < _bathNext && !due && !want) ||
                  (Time.time < _bathShoreAt && tub == null) ||
                  Mul <= 0)) || Now[0] != null || Now[1] != null || p.IsDead() || Senses.Fight ||
                 Senses.Underground || (Senses.Indoors && tub == null) || (Senses.Swimming && !inTub) ||
                 Senses.Sleeping || Senses.OnShip || Shoulder.Hovering(p)) return false;
            bool m = (force < 0 || force == 0) && Bather(p, false, mi, warm),
                 s = (force < 0 || force == 1) && Bather(p, true, si, warm);
            if (!m && !s) return false;
            // tKey becomes "tub" only when the player is in the tub. A tub-side spot seen from
            // outside, and any shore spot, leave it empty, which selects the plain bath text and
            // stay.
            Vector3 spot; string tKey = "";
            if (tub != null && Bath.TubSpot(p, tub, inTub, out spot) &&
                (inTub || SitHere.Seen(p, spot, tub.Piece.transform)))
                tKey = inTub ? "tub" : "";
            else
            {
                // In a tub with no free spot, the raven tries again in 20 s instead of falling
                // back to the shore.
                if (inTub) { _tubNext = Time.time + 20; return false; }
                if (Senses.Indoors || !Shore(p, out spot))
                { _bathShoreAt = Time.time + 45; return false; }
            }
            float wm = m ? Bath.Eager(mi) : 0, ws = s ? Bath.Eager(si) : 0;
            // Chooses the raven the way Pick does, weighted here by Bath.Eager.
            bool munin = m && s ? UnityEngine.Random.value * (wm + ws) < ws : s;
            // The next timed bath comes after the chosen raven's Pause divided by Mul. A tub bath
            // also puts the next tub bath 180..300 s out.
            _bathNext = Time.time + Bath.Pause(munin ? si : mi) / Mathf.Max(0.05f, Mul);
            if (inTub) _tubNext = Time.time + UnityEngine.Random.Range(180f, 300f);
            _bathLast = Time.time;
            return Go(p, munin, new Thing { Kind = Bathe, At = spot, Root = p.transform, Weight = 1, Text = tKey });
        }
        /// <summary>
        /// A raven can bathe when its item is present and it is settled, ready and fed, and either
        /// the tub is warm or Bath.Weather allows it.
        /// </summary>
        private static bool Bather(Player p, bool munin, ItemDrop.ItemData item, bool warm) =>
            item != null && OnYouStill(p, munin) && Outing.ReadyRaven(p, munin) && Fed(p, munin) &&
            (warm || Bath.Weather(item));

        /// <summary>
        /// Ordered wash while the player wades. It checks Bath.HandWhyNot and wading, then finds a
        /// spot in the tub or beside the player and starts a Bathe visit tagged "hand". In water
        /// shallower than Bath.KneelTo outside a tub, the player kneels, with EmoteTalk.OursUntil
        /// set a second ahead first. Returns null on success or a message saying why not.
        /// </summary>
        internal static string HandWash(Player p, bool munin)
        {
            if (p == null) return Lang.T("Нема гравця.");
            string bad = Bath.HandWhyNot(p, munin);
            if (bad != null) return bad;
            if (!Bath.Wading(p)) return Lang.T("Стань у воду — не глибше, ніж по шию.");
            Bath.TubAt tub = Bath.TubNear(p);
            bool inTub = Bath.InTub(p, tub);
            Vector3 spot;
            if (!(inTub ? Bath.TubSpot(p, tub, true, out spot) : WaterBeside(p, out spot)))
                return Lang.T("Нема вільного місця у воді поруч.");
            if (!Go(p, munin, new Thing { Kind = Bathe, At = spot, Root = p.transform, Weight = 1, Text = "hand" }))
                return Lang.T("Не вийшло: місця для ворона нема.");
            _bathLast = Time.time;
            if (!inTub && Bath.Depth(p) < Bath.KneelTo)
            { EmoteTalk.OursUntil = Time.time + 1f; p.StartEmote("kneel", true); Bath.Knelt(); }
            Bath.Scrub(p, munin);
            return null;
        }
        /// <summary>
        /// Looks for a wet spot 0.65 m from the player, straight ahead first, then at ±35°, ±70°
        /// and ±110°. A point is skipped where the water is under 3 cm deep or WaterFx reports it
        /// covered. Its height is the ground or Bath.Sink below the surface, whichever is higher:
        /// water at 10.0, ground at 9.2 and Sink 0.3 give 9.7.
        /// </summary>
        private static bool WaterBeside(Player p, out Vector3 at)
        {
            at = Vector3.zero;
            if (ZoneSystem.instance == null) return false;
            float lvl = p.GetLiquidLevel();
            Vector3 me = p.transform.position;
            Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
            foreach (float a in new float[] { 0f, 35f, -35f, 70f, -70f, 110f, -110f })
            {
                Vector3 c = me + Quaternion.Euler(0, a, 0) * fwd * 0.65f;
                if (lvl - ZoneSystem.instance.GetGroundHeight(c) < 0.03f || WaterFx.Covered(c, lvl)) continue;
                c.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(c), lvl - Bath.Sink);
                if (SitHere.Taken(c) || !SitHere.Free(c)) continue;
                at = c;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Setting _fishNext to 0 rather than a negative value lets ToFish pass both its seeding
        /// branch and its timer on this call. Every other condition still applies, and the returned
        /// texts are not run through Lang.
        /// </summary>
        internal static string FishNow(Player p)
        {
            if (p == null) return Lang.T("Нема гравця.");
            _fishNext = 0;
            if (!ToFish(p)) return "no fishing now (no deep water within 14 m, a visit on, a fight, or not ready)";
            return "off fishing";
        }

        /// <summary>
        /// Forces a bath for one raven through ToBath. On failure the localized list of reasons is
        /// followed by BathWhy's short diagnosis.
        /// </summary>
        internal static string BathNow(Player p, bool munin)
        {
            if (p == null) return Lang.T("Нема гравця.");
            if (!ToBath(p, munin ? 1 : 0))
                return Lang.T("Зараз не можна: нема берега поруч, ніч, холод, бій, голодний чи зайнятий.") +
                       " (" + BathWhy(p, munin) + ")";
            return Lang.F("{0} летить купатися.", Plugin.RavenName(munin));
        }
        /// <summary>
        /// Returns the first blocker that holds, in this order. These checks cover only some of
        /// ToBath's conditions, so "?" comes back when none of them holds.
        /// </summary>
        private static string BathWhy(Player p, bool munin)
        {
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            if (item == null) return "not on you";
            if (Now[0] != null || Now[1] != null) return "a visit going on";
            if (Senses.Fight) return "fight";
            if (Senses.Underground) return "underground";
            if (Senses.Indoors) return "indoors";
            if (Senses.Swimming) return "swimming";
            if (Senses.Sleeping) return "sleeping";
            if (Senses.OnShip) return "on a ship";
            if (Shoulder.Hovering(p)) return "hovering";
            if (!OnYouStill(p, munin)) return "not settled on you";
            if (!Outing.ReadyRaven(p, munin)) return "not ready (asleep, sulking, stuffed, busy)";
            if (!Fed(p, munin)) return "hungry";
            if (EnvMan.IsNight()) return "night";
            if (EnvMan.IsCold() || EnvMan.IsFreezing()) return "cold";
            Vector3 _;
            if (!Shore(p, out _)) return "no shore within 13 m";
            return "?";
        }

        /// <summary>
        /// Fishing needs only a settled, ready raven. Whether it may bring the catch is checked in
        /// ToFish and again in FishCaught.
        /// </summary>
        private static bool Fisher(Player p, bool munin) =>
            OnYouStill(p, munin) && Outing.ReadyRaven(p, munin);

        /// <summary>
        /// Plays water effects only when the local player is within 100 m. fish adds the
        /// fish-surface effect and sound adds the landing splash.
        /// </summary>
        internal static void SplashSmall(Vector3 at, bool sound, bool fish = false)
        {
            var p = Player.m_localPlayer;
            if (p == null || Vector3.Distance(p.transform.position, at) > 100) return;
            if (fish) RavenFx.Play("vfx_water_surface_fish", at, Quaternion.identity);
            if (sound) RavenFx.Play("fx_land_water", at, Quaternion.identity);
        }

        /// <summary>
        /// Probes rings at 6, 10 and FishNear metres, eight points 45° apart from a random start
        /// angle. It takes the first point whose ground lies at least FishDeep under sea level and
        /// that is uncovered, untaken and visible from the player. The random start spreads the
        /// chosen direction between calls.
        /// </summary>
        private static bool DeepWater(Player p, out Vector3 at)
        {
            at = Vector3.zero;
            if (ZoneSystem.instance == null) return false;
            float water = ZoneSystem.instance.m_waterLevel;
            Vector3 me = p.transform.position;
            float start = UnityEngine.Random.Range(0f, 45f);
            foreach (float r in new[] { 6f, 10f, FishNear })
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = me + Quaternion.Euler(0, start + i * 45, 0) * Vector3.forward * r;
                    if (ZoneSystem.instance.GetGroundHeight(c) > water - FishDeep) continue;
                    c.y = water;
                    if (WaterFx.Covered(c, water) || SitHere.Taken(c) || !SitHere.Seen(p, c, null)) continue;
                    at = c;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fish already brought by this raven today. A stored day other than today, a malformed
        /// value or no entry gives 0. For example, "12:2" gives 2 on day 12 and 0 on day 13.
        /// </summary>
        private static int FishToday(ItemDrop.ItemData raven)
        {
            string v;
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            if (raven == null || !raven.m_customData.TryGetValue(FishDayKey, out v)) return 0;
            string[] parts = v.Split(':');
            return parts.Length == 2 && Errands.I(parts[0], -1) == today ? Errands.I(parts[1], 0) : 0;
        }
        /// <summary>
        /// Adds one to today's count. On a new day this writes 1, because FishToday returns 0 for
        /// an older day.
        /// </summary>
        private static void Brought(ItemDrop.ItemData raven)
        {
            if (raven == null) return;
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            raven.m_customData[FishDayKey] = today + ":" + (FishToday(raven) + 1);
        }
        /// <summary>
        /// A raven brings fish only while under FishPerDay today and while the player carries none
        /// of the mapped fish.
        /// </summary>
        private static bool FishBrings(ItemDrop.ItemData raven, bool inBag) =>
            raven != null && !inBag && FishToday(raven) < FishPerDay;
        private static bool FishInBag(Player p)
        {
            foreach (var it in p.GetInventory().GetAllItems())
            {
                string n = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                foreach (string f in FishOf.Values)
                    if (n == f) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs when a fishing dive completes, taking the catch prefab from the biome at the
        /// fishing spot. A hungry munin raven eats the fish, gains FishSatiety and brings nothing.
        /// Otherwise the bring rules are checked again against the current bag and day. The day
        /// count rises only when RavenFetch.Hold accepts the fish.
        /// </summary>
        internal static void FishCaught(Player p, bool munin)
        {
            var raven = RavenSeat.On(p, munin);
            Vector3 spot; float water;
            if (raven == null || p.IsDead() ||
                !Outing.FishSpot(p, munin, out spot, out water)) return;
            string key;
            if (WorldGenerator.instance == null || !FishOf.TryGetValue(WorldGenerator.instance.GetBiome(spot), out key))
                key = "Fish1";
            // The second check also covers a biome prefab that ObjectDB lacks.
            if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(key) == null) key = "Fish1";
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key) : null;
            if (prefab == null) return;
            Nicks.OnFishDive(p, munin);
            string fish = Lang.Game(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            if (munin && Satiety.Zone(raven) <= 1)
            { Satiety.Change(raven, FishSatiety);
              PerkFx.Say(munin, "world_fish_eaten", 1f, 0f, "thing", Lang.Lower(fish));
              if (AnimDirector.LogOn && Plugin.Instance != null)
                  Plugin.Instance.Log("Raven world: Munin ate a fish he caught (" + key + ")");
              return; }
            if (!FishBrings(raven, FishInBag(p)) || !RavenFetch.Hold(p, munin, key, 1)) return;
            Brought(raven);
            PerkFx.Say(munin, "world_fish", FishSay, 0f, "thing", Lang.Lower(fish));
            if (AnimDirector.LogOn && Plugin.Instance != null)
                Plugin.Instance.Log("Raven world: " + Plugin.RavenName(munin) + " brings a fish it caught (" + key + ")");
        }

        /// <summary>
        /// Returns the mast top in world space, measuring once per ship prefab and caching the
        /// ship-local point. A failed measurement is not cached, so it is retried on the next call.
        /// </summary>
        private static bool MastTop(Ship ship, out Vector3 top)
        {
            top = Vector3.zero;
            Transform tf = ship.transform;
            string key = Utils.GetPrefabName(ship.gameObject);
            Vector3 local;
            if (!MastTops.TryGetValue(key, out local))
            {
                if (!MeasureMast(ship, out local, out string where)) return false;
                MastTops[key] = local;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven world: mast of " + key + ": " + where + ", top " + local.ToString("F2"));
            }
            top = tf.TransformPoint(local);
            return true;
        }
        /// <summary>
        /// Finds the mast top in ship-local space from the visible meshes under the mast object.
        /// One pass gathers four estimates, tried in this order. First, the highest vertex within
        /// MastAxisNear of the pivot's vertical axis, from readable meshes only. Second, the
        /// highest box top whose box covers the axis. Third, the top centre of the tallest thin
        /// part. Fourth, the top centre of all boxes together. The first two count only if they
        /// reach 1.5 m above the pivot. The result is lifted 2 cm, and how names the estimate used
        /// for the log.
        /// </summary>
        private static bool MeasureMast(Ship ship, out Vector3 top, out string how)
        {
            top = Vector3.zero; how = null;
            Transform tf = ship.transform;
            Vector3 axis = tf.InverseTransformPoint(ship.m_mastObject.transform.position);
            float onAxis = float.MinValue, aboveAll = float.MinValue;
            string axMesh = null, allMesh = null;
            float profTall = 0;
            Vector3 profTop = Vector3.zero;
            string profWho = null;
            bool anyBox = false;
            Vector3 lo = Vector3.zero, hiB = Vector3.zero;
            var corners = new Vector3[8];
            foreach (MeshFilter mf in ship.m_mastObject.GetComponentsInChildren<MeshFilter>())
            {
                var rend = mf.GetComponent<MeshRenderer>();
                Mesh me = mf.sharedMesh;
                if (me == null || rend == null || !rend.enabled || !mf.gameObject.activeInHierarchy) continue;
                Transform tm = mf.transform;
                Bounds bd = me.bounds;
                Vector3 lo8 = Vector3.zero, hi8 = Vector3.zero;
                for (int ci = 0; ci < 8; ci++)
                {
                    // The corner index bits choose min or max per axis (1 for x, 2 for y, 4 for
                    // z), so 0..7 covers all eight corners, each taken into ship-local space.
                    corners[ci] = tf.InverseTransformPoint(tm.TransformPoint(new Vector3(
                        (ci & 1) == 0 ? bd.min.x : bd.max.x,
                        (ci & 2) == 0 ? bd.min.y : bd.max.y,
                        (ci & 4) == 0 ? bd.min.z : bd.max.z)));
                    if (ci == 0) { lo8 = hi8 = corners[ci]; continue; }
                    lo8 = Vector3.Min(lo8, corners[ci]); hi8 = Vector3.Max(hi8, corners[ci]);
                }
                if (!anyBox) { lo = lo8; hiB = hi8; anyBox = true; }
                else { lo = Vector3.Min(lo, lo8); hiB = Vector3.Max(hiB, hi8); }
                if (me.isReadable)
                    foreach (Vector3 vt in me.vertices)
                    {
                        Vector3 lc = tf.InverseTransformPoint(tm.TransformPoint(vt));
                        // Only vertices higher than the best found so far are tested against the
                        // axis.
                        if (lc.y <= onAxis) continue;
                        Vector2 h1 = new Vector2(lc.x - axis.x, lc.z - axis.z);
                        if (h1.sqrMagnitude <= MastAxisNear * MastAxisNear)
                        { onAxis = lc.y; axMesh = mf.name; }
                    }
                if (axis.x >= lo8.x - MastAxisNear && axis.x <= hi8.x + MastAxisNear &&
                    axis.z >= lo8.z - MastAxisNear && axis.z <= hi8.z + MastAxisNear && hi8.y > aboveAll)
                { aboveAll = hi8.y; allMesh = mf.name; }
                // A part is thin when it is at least 1.5 m tall and three times taller than wide.
                // A 6 m by 0.4 m part passes (6 ≥ 1.2); a 2 m by 1 m box fails (2 < 3).
                float tall = hi8.y - lo8.y, thin = Mathf.Max(hi8.x - lo8.x, hi8.z - lo8.z);
                if (tall >= 1.5f && tall >= thin * 3f && tall > profTall)
                {
                    profTall = tall; profWho = mf.name;
                    profTop = new Vector3((lo8.x + hi8.x) * 0.5f, hi8.y, (lo8.z + hi8.z) * 0.5f);
                }
            }
            float above = axis.y + 1.5f;
            if (onAxis > above) { top = new Vector3(axis.x, onAxis, axis.z); how = "on the axis, points of " + axMesh; }
            else if (aboveAll > above) { top = new Vector3(axis.x, aboveAll, axis.z); how = "on the axis, box of " + allMesh; }
            else if (profWho != null) { top = profTop; how = "off the axis, thin part " + profWho; }
            else if (anyBox) { top = new Vector3((lo.x + hiB.x) * 0.5f, hiB.y, (lo.z + hiB.z) * 0.5f); how = "off the axis, all parts"; }
            else return false;
            top += Vector3.up * 0.02f;
            return true;
        }

        /// <summary>
        /// Fed means a satiety zone above 1, the same test Ready uses.
        /// </summary>
        private static bool Fed(Player p, bool munin)
        {
            var pi = RavenSeat.On(p, munin);
            return pi != null && Satiety.Zone(pi) > 1;
        }

        /// <summary>
        /// Returns the biome of land the ship is heading for, or None. If the ground ShoreNear
        /// metres ahead already rises above water level + 1.5 m, the ship is at the shore and None
        /// is returned. Otherwise it probes straight ahead and 25° to each side, each at LandNear
        /// then LandFar, and the first high point gives the biome.
        /// </summary>
        private static Heightmap.Biome LandAhead(Ship ship)
        {
            if (WorldGenerator.instance == null || ZoneSystem.instance == null) return Heightmap.Biome.None;
            float lvl = ZoneSystem.instance.m_waterLevel + 1.5f;
            Vector3 me = ship.transform.position;
            Vector3 fwd = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
            Vector3 near = me + fwd * ShoreNear;
            if (WorldGenerator.instance.GetHeight(near.x, near.z) > lvl)
                return Heightmap.Biome.None;
            foreach (float a in new[] { 0f, -25f, 25f })
            {
                foreach (float d in new[] { LandNear, LandFar })
                {
                    Vector3 look = me + Quaternion.Euler(0, a, 0) * fwd * d;
                    if (WorldGenerator.instance.GetHeight(look.x, look.z) <= lvl) continue;
                    return WorldGenerator.instance.GetBiome(look);
                }
            }
            return Heightmap.Biome.None;
        }

        /// <summary>
        /// A biome is new when the player's "RavenWatch_lands" entry exists and lacks "|biome|".
        /// Without that entry nothing counts as new, and the ocean never does.
        /// </summary>
        private static bool NewLand(Player p, Heightmap.Biome b)
        {
            string seen;
            return b != Heightmap.Biome.Ocean && p.m_customData != null &&
                   p.m_customData.TryGetValue("RavenWatch_lands", out seen) && seen != null &&
                   !seen.Contains("|" + b + "|");
        }

        /// <summary>
        /// Casts rays down onto the collider from 0.3 m above its box, on a 3×3 grid at 20%, 50%
        /// and 80% across x and z. It keeps the highest hit whose normal.y is at least 0.35, and
        /// returns false when no ray qualifies.
        /// </summary>
        private static bool Highest(Collider c, out Vector3 at)
        {
            Bounds b = c.bounds;
            float top = b.max.y + 0.3f;
            bool any = false; at = Vector3.zero;
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < 3; k++)
                {
                    Vector3 r = new Vector3(Mathf.Lerp(b.min.x, b.max.x, 0.2f + 0.3f * i), top,
                                            Mathf.Lerp(b.min.z, b.max.z, 0.2f + 0.3f * k));
                    RaycastHit h;
                    if (!c.Raycast(new Ray(r, Vector3.down), out h, top - b.min.y + 0.5f) || h.normal.y < 0.35f)
                        continue;
                    if (!any || h.point.y > at.y) { at = h.point; any = true; }
                }
            return any;
        }

        private static int Mask
        {
            get
            {
                if (_mask == 0)
                    _mask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid",
                                              "Default_small", "vehicle");
                return _mask;
            }
        }
        private static int ItemMask
        {
            get { if (_itemMask == 0) _itemMask = LayerMask.GetMask("item"); return _itemMask; }
        }

        /// <summary>
        /// Gathers weighted candidates around the player and draws one. Colliders within Radius, or
        /// IndoorRadius indoors, are sorted in a fixed order: rune stone, fire, ship or cart,
        /// bones, sign, berry bush, then build pieces, which can be beehives or perches. Ground
        /// items, tamed creatures, traders, birds and shore follow. Rune stones are never offered
        /// to the munin raven, and bones only to it. Weights 4, 2 and 1 with a roll of 5.5 leave
        /// 1.5, then -0.5, so the second wins. An empty list returns null.
        /// </summary>
        private static Thing Find(Player p, bool munin)
        {
            Vector3 me = p.transform.position;
            float radius = Senses.Indoors ? IndoorRadius : Radius;
            int n = Physics.OverlapSphereNonAlloc(me, radius, Cols, Mask, QueryTriggerInteraction.Ignore);
            _seen.Clear();
            _things.Clear();
            // Loads remembered spots into _read so that signs and runes already read are skipped.
            ReadSigns(p);
            for (int i = 0; i < n; i++)
            {
                Collider c = Cols[i];
                if (c == null) continue;
                RuneStone rune = c.GetComponentInParent<RuneStone>();
                if (rune != null)
                {
                    // A rune stone is marked seen and skipped even for the munin raven, so its
                    // colliders never reach the later checks.
                    if (_seen.Add(rune) && !munin)
                    {
                        string text = Clean(RuneText(rune));
                        if (text.Length > 0 && !_read.Contains(Spot(rune.transform.position, text)))
                            Add(p, c, rune.transform, Rune, text, 3f);
                    }
                    continue;
                }
                Fireplace fire = c.GetComponentInParent<Fireplace>();
                if (fire != null)
                {
                    Vector3 at;
                    if (_seen.Add(fire) && Burning(fire) && BesideFire(fire, p, out at))
                        _things.Add(new Thing { Kind = Fire, At = at, Root = fire.transform,
                                                Weight = WorldReact.Fluffed(p) ? 2.5f : 1f });
                    continue;
                }
                Ship ship = c.GetComponentInParent<Ship>();
                Vagon cart = ship == null ? c.GetComponentInParent<Vagon>() : null;
                Component ride = ship != null ? (Component)ship : cart;
                if (ride != null)
                {
                    // A collider taller than 4 m is skipped without marking the vehicle, so a
                    // lower collider of the same vehicle can still give the seat.
                    if (_seen.Contains(ride) || c.bounds.size.y > 4f) continue;
                    // The player's own vehicles, and the ship the player stands on, are marked
                    // seen and never visited.
                    if (!NotMine(ride, p)) { _seen.Add(ride); continue; }
                    ZNetView zn = ride.GetComponent<ZNetView>();
                    Vector3 top;
                    if (zn != null && zn.IsValid() && SitHere.TopOf(c, out top) && !SitHere.Taken(top) &&
                        SitHere.Free(top) && SitHere.Seen(p, top, ride.transform))
                    {
                        _seen.Add(ride);
                        _things.Add(new Thing { Kind = Ride, At = top, Root = ride.transform,
                                                Follow = SitOn.OnThing(zn, top), Weight = 1f });
                    }
                    continue;
                }
                // Bone piles are tested only for the munin raven and never on a creature, and
                // piles built by a player are left out. For the other raven such objects fall
                // through to the later checks.
                if (munin && c.GetComponentInParent<Character>() == null)
                {
                    ZNetView zn = c.GetComponentInParent<ZNetView>();
                    if (zn != null && IsBones(zn.gameObject) && !Built(zn))
                    {
                        if (_seen.Add(zn) && !PeckedToday(zn.transform.position))
                            Add(p, c, zn.transform, Bones, null, 2.5f);
                        continue;
                    }
                }
                Sign sign = c.GetComponentInParent<Sign>();
                if (sign != null)
                {
                    if (_seen.Add(sign))
                    {
                        string text = Clean(sign.GetText());
                        if (text.Length != 0 && !_read.Contains(Spot(sign.transform.position, text)))
                            Add(p, c, sign.transform, Sign, text, munin ? 2f : 4f);
                    }
                    continue;
                }
                Pickable bush = c.GetComponentInParent<Pickable>();
                if (bush != null)
                {
                    if (_seen.Add(bush) && IsBerryBush(bush) && !PeckedToday(bush.transform.position))
                        Add(p, c, bush.transform, Berry, null, munin ? 3f : 2f);
                    continue;
                }
                Piece piece = c.GetComponentInParent<Piece>();
                // Pieces that belong to a ship are ignored.
                if (piece == null || !_seen.Add(piece) || piece.GetComponentInParent<Ship>() != null) continue;
                if (Utils.GetPrefabName(piece.gameObject).ToLowerInvariant().Contains("beehive"))
                    Add(p, c, piece.transform, Bees, null, 0.6f);
                else if (IsPerch(piece))
                    Add(p, c, piece.transform, Perch, null, 1f);
            }
            // Second scan on the item layer, which Mask leaves out. Each shiny drop must be
            // resting, not visited before, and must have a visible free ground spot beside it.
            n = Physics.OverlapSphereNonAlloc(me, radius, Cols, ItemMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                ItemDrop item = Cols[i] != null ? Cols[i].GetComponentInParent<ItemDrop>() : null;
                if (item == null || !_seen.Add(item) || !ShinyNames.Contains(Utils.GetPrefabName(item.gameObject))) continue;
                ZNetView zn = item.GetComponent<ZNetView>();
                Vector3 at;
                if (zn == null || !zn.IsValid() || ShinySeen.Contains(zn.GetZDO().m_uid) || !SitHere.Resting(item) ||
                    !Ground(item.transform.position, p, out at) || SitHere.Taken(at) || !SitHere.Free(at) ||
                    !SitHere.Seen(p, at, item.transform)) continue;
                _things.Add(new Thing { Kind = Shiny, At = at, Root = item.transform, Weight = munin ? 4f : 2f, Item = item });
            }
            // The character list is global, so range is checked here by distance.
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || !ch.IsTamed()) continue;
                Vector3 back; Quaternion rot; string follow;
                if ((ch.transform.position - me).sqrMagnitude > radius * radius ||
                    !SitOn.BackOf(ch, out back, out rot, out follow) || !SitHere.Seen(p, back, ch.transform)) continue;
                _things.Add(new Thing { Kind = Beast, At = back, Root = ch.transform, Text = SitOn.NameOf(ch),
                                        Follow = follow, Weight = munin ? 2f : 1f });
            }
            foreach (Trader t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                Vector3 head;
                if (t == null || (t.transform.position - me).sqrMagnitude > radius * radius || !HeadOf(t, out head) ||
                    SitHere.Taken(head) || !SitHere.Free(head) || !SitHere.Seen(p, head, t.transform)) continue;
                ZNetView zn = t.GetComponent<ZNetView>();
                _things.Add(new Thing { Kind = TraderHead, At = head, Root = t.transform, Npc = t, Text = Lang.Game(t.m_name),
                                        Follow = zn != null && zn.IsValid() ? SitOn.OnThing(zn, head) : null,
                                        Weight = munin ? 3f : 2f });
            }
            ZDOID bird;
            // Bird hunts and drinking at the shore are offered only outdoors.
            if (!Senses.Indoors && WorldBirds.Near(p, out bird))
                _things.Add(new Thing { Kind = Birds, At = me, Root = p.transform, Bird = bird, Weight = munin ? 2f : 1f });
            Vector3 shore;
            if (!Senses.Indoors && Shore(p, out shore))
                _things.Add(new Thing { Kind = Water, At = shore, Root = p.transform, Weight = 1f });
            // Weighted draw: subtract each weight from a roll in [0, total) until it reaches zero
            // or below.
            float total = 0;
            foreach (Thing t in _things) total += t.Weight;
            float roll = UnityEngine.Random.value * total;
            foreach (Thing t in _things)
            {
                roll -= t.Weight;
                if (roll <= 0) return t;
            }
            return null;
        }

        /// <summary>
        /// Adds a candidate at the collider's top if that point is untaken, free and visible.
        /// Otherwise the object is skipped and stays marked seen.
        /// </summary>
        private static void Add(Player p, Collider c, Transform root, int kind, string text, float weight)
        {
            Vector3 at;
            if (!SitHere.TopOf(c, out at) || SitHere.Taken(at) || !SitHere.Free(at) || !SitHere.Seen(p, at, root)) return;
            _things.Add(new Thing { Kind = kind, At = at, Root = root, Text = text, Weight = weight });
        }

        /// <summary>
        /// Picks the text a rune stone shows. With random texts, the index mixes the stone's
        /// rounded x and z by multiplication and XOR, masks the sign bit off and takes it modulo
        /// the count, so a stone always yields the same entry. An empty chosen entry keeps m_text.
        /// The result is localized when Localization exists.
        /// </summary>
        private static string RuneText(RuneStone rs)
        {
            string text = rs.m_text;
            if (rs.m_randomTexts != null && rs.m_randomTexts.Count > 0)
            {
                Vector3 at = rs.transform.position;
                int i = ((Mathf.RoundToInt(at.x) * 73856093 ^ Mathf.RoundToInt(at.z) * 19349663) & int.MaxValue) %
                        rs.m_randomTexts.Count;
                if (rs.m_randomTexts[i] != null && !string.IsNullOrEmpty(rs.m_randomTexts[i].m_text))
                    text = rs.m_randomTexts[i].m_text;
            }
            if (string.IsNullOrEmpty(text)) return "";
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        private static bool Burning(Fireplace f)
        {
            return f.m_enabledObject != null && f.m_enabledObject.activeInHierarchy;
        }

        /// <summary>
        /// Looks for ground about 1.3 m from the fire on the player's side, then ±50° and ±100°
        /// round it. A hit must have normal.y of at least 0.6, be free and visible, and lie inside
        /// a heat area, so the raven sits where the heat reaches.
        /// </summary>
        private static bool BesideFire(Fireplace f, Player p, out Vector3 at)
        {
            at = Vector3.zero;
            if (_groundMask == 0) _groundMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
            Vector3 centre = f.transform.position;
            Vector3 dir = Vector3.ProjectOnPlane(p.transform.position - centre, Vector3.up);
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            foreach (float a in new[] { 0f, 50f, -50f, 100f, -100f })
            {
                Vector3 probe = centre + Quaternion.Euler(0, a, 0) * dir * 1.3f;
                RaycastHit h;
                if (!Physics.Raycast(probe + Vector3.up * 1.2f, Vector3.down, out h, 2.5f, _groundMask,
                                     QueryTriggerInteraction.Ignore) ||
                    h.normal.y < 0.6f || SitHere.Taken(h.point) || !SitHere.Free(h.point) ||
                    !SitHere.Seen(p, h.point, f.transform) ||
                    EffectArea.IsPointInsideArea(h.point, EffectArea.Type.Heat, 0.5f) == null) continue;
                at = h.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A vehicle counts as someone else's when it is a piece with another creator and the
        /// player is not standing on it. Vehicles without a Piece count as the player's own.
        /// </summary>
        private static bool NotMine(Component ride, Player p)
        {
            Piece piece = ride.GetComponent<Piece>();
            if (piece == null || piece.GetCreator() == p.GetPlayerID()) return false;
            Ship on = p.GetStandingOnShip();
            return on == null || on.gameObject != ride.gameObject;
        }

        /// <summary>
        /// Built means a piece with a non-zero creator.
        /// </summary>
        private static bool Built(Component c)
        {
            Piece piece = c.GetComponent<Piece>();
            return piece != null && piece.GetCreator() != 0L;
        }

        /// <summary>
        /// The prefab name must contain a bone word and none of "bonemass", "trophy" or "altar";
        /// the exclusions are tested first.
        /// </summary>
        private static bool IsBones(GameObject go)
        {
            string key = Utils.GetPrefabName(go).ToLowerInvariant();
            if (key.Contains("bonemass") || key.Contains("trophy") || key.Contains("altar")) return false;
            foreach (string w in BoneWords) if (key.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// HeadTopGap is the largest gap between the head bone and the top of the bounds for which
        /// the top is used directly. HeadFlat is the least normal.y accepted for a raycast hit on
        /// the head.
        /// </summary>
        internal static float HeadTopGap = 0.8f, HeadFlat = 0.6f;
        private static readonly RaycastHit[] HeadHits = new RaycastHit[16];
        private static int _groundMask;
        /// <summary>
        /// Returns the first transform under the trader named "head" or ending in "_head" or
        /// ":head", in any case, or null.
        /// </summary>
        internal static Transform HeadBone(Transform trader)
        {
            foreach (Transform t in trader.GetComponentsInChildren<Transform>())
            {
                string n = t.name.ToLowerInvariant();
                if (n == "head" || n.EndsWith("_head") || n.EndsWith(":head")) return t;
            }
            return null;
        }
        /// <summary>
        /// Landing point on a trader's head. Bounds of all skinned renderers are merged, and with
        /// none there is no head. If the head bone is within HeadTopGap of the top, the point goes
        /// 2 cm over the top, above the bone. With top 2.1 and bone at 1.7 the gap is 0.4, giving
        /// (bone x, 2.12, bone z). Otherwise a ray from 0.5 m above the bounds collects all hits.
        /// The highest hit on the trader's own colliders must be flat enough.
        /// </summary>
        private static bool HeadOf(Trader t, out Vector3 at)
        {
            at = Vector3.zero;
            Transform head = HeadBone(t.transform);
            bool any = false; Bounds b = default(Bounds);
            foreach (SkinnedMeshRenderer r in t.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!any) return false;
            Vector3 keep = head != null ? head.position : b.center;
            if (head != null && b.max.y - head.position.y < HeadTopGap)
            { at = new Vector3(keep.x, b.max.y + 0.02f, keep.z); return true; }
            float breath = b.max.y + 0.5f;
            int n = Physics.RaycastNonAlloc(new Vector3(keep.x, breath, keep.z), Vector3.down, HeadHits,
                                          breath - b.min.y + 0.5f, ~0, QueryTriggerInteraction.Ignore);
            int pick = -1;
            for (int i = 0; i < n; i++)
            {
                var h = HeadHits[i];
                if (h.collider == null || !h.collider.transform.IsChildOf(t.transform)) continue;
                if (pick < 0 || h.point.y > HeadHits[pick].point.y) pick = i;
            }
            if (pick < 0 || HeadHits[pick].normal.y < HeadFlat) return false;
            at = HeadHits[pick].point;
            return true;
        }

        /// <summary>
        /// Names containing "sharp" are refused before the perch words are matched.
        /// </summary>
        private static bool IsPerch(Piece piece)
        {
            string key = Utils.GetPrefabName(piece.gameObject).ToLowerInvariant();
            if (key.Contains("sharp")) return false;
            foreach (string w in PerchWords) if (key.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Finds a shoreline spot on rings of 5, 9 and 13 m with eight points each. The first point
        /// whose ground lies from 0.15 m below to 0.3 m above sea level, and that is not covered
        /// water, wins. Its height is the ground or Bath.Sink below the surface, whichever is
        /// higher.
        /// </summary>
        private static bool Shore(Player p, out Vector3 at)
        {
            at = Vector3.zero;
            if (ZoneSystem.instance == null) return false;
            float water = ZoneSystem.instance.m_waterLevel;
            Vector3 me = p.transform.position;
            foreach (float r in new[] { 5f, 9f, 13f })
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = me + Quaternion.Euler(0, i * 45, 0) * Vector3.forward * r;
                    float g = ZoneSystem.instance.GetGroundHeight(c);
                    if (g < water - 0.15f) continue;
                    if (g > water + 0.3f) continue;
                    if (g < water && WaterFx.Covered(c, water)) continue;
                    c.y = Mathf.Max(g, water - Bath.Sink);
                    if (SitHere.Taken(c) || !SitHere.Free(c) || !SitHere.Seen(p, c, null)) continue;
                    at = c;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ground point 0.3 m to the side of an item, at right angles to the line from the player,
        /// so the raven lands beside it. It is found by a 2.5 m ray cast down from 1 m above and
        /// needs normal.y over 0.5.
        /// </summary>
        private static bool Ground(Vector3 thing, Player p, out Vector3 at)
        {
            if (_groundMask == 0) _groundMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
            Vector3 off = Vector3.ProjectOnPlane(thing - p.transform.position, Vector3.up);
            off = off.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, off.normalized) : Vector3.right;
            RaycastHit h;
            if (Physics.Raycast(thing + off * 0.3f + Vector3.up, Vector3.down, out h, 2.5f, _groundMask,
                                QueryTriggerInteraction.Ignore) && h.normal.y > 0.5f)
            { at = h.point; return true; }
            at = Vector3.zero;
            return false;
        }

        /// <summary>
        /// A berry bush has both "berry" and "bush" in its prefab name, in any case, and a ZDO not
        /// marked picked.
        /// </summary>
        private static bool IsBerryBush(Pickable b)
        {
            string n = Utils.GetPrefabName(b.gameObject);
            if (n.IndexOf("berry", StringComparison.OrdinalIgnoreCase) < 0 ||
                n.IndexOf("bush", StringComparison.OrdinalIgnoreCase) < 0) return false;
            ZNetView zn = b.GetComponent<ZNetView>();
            return zn != null && zn.IsValid() && !zn.GetZDO().GetBool(ZDOVars.s_picked, false);
        }

        private static readonly Regex Tags = new Regex("<[^>]*>");
        /// <summary>
        /// Strips markup tags, turns line breaks into spaces, collapses repeated spaces and trims.
        /// Text over 48 characters becomes its first 46, trimmed, plus an ellipsis. Null or empty
        /// input gives "", which callers treat as nothing to read.
        /// </summary>
        private static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string t = Tags.Replace(text, "").Replace('\n', ' ').Replace('\r', ' ').Trim();
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            return t.Length <= 48 ? t : t.Substring(0, 46).TrimEnd() + "…";
        }

        /// <summary>
        /// Starts a visit. Birds go to Outing.StartHunt and get no Stay. The raven faces along the
        /// horizontal line from the player to the spot. The stay length depends on kind: Bed 9999
        /// s, so in practice it lasts until Tick sees the player leave bed, and Grave 120 s. The
        /// Stay takes the slot before SitHere.Place runs and is removed again if placement fails. A
        /// shiny item's id is recorded only after success.
        /// </summary>
        private static bool Go(Player p, bool munin, Thing t)
        {
            if (t.Kind == Birds) return Outing.StartHunt(p, munin, t.Bird);
            Vector3 off = t.At - p.transform.position;
            off.y = 0;
            Vector3 face = off.sqrMagnitude > 0.01f ? off.normalized : Vector3.forward;
            int i = munin ? 1 : 0;
            float stay = t.Kind == Bed ? 9999 : t.Kind == Grave ? 120 :
                t.Kind == Mast ? UnityEngine.Random.Range(MastMin, MastMax) :
                t.Kind == Bees ? 60f :
                t.Kind == Bathe ? Bath.StayOf(RavenSeat.On(p, munin), t.Text) + 1.5f :
                t.Kind == Fire ? UnityEngine.Random.Range(FireStayMin, FireStayMax) :
                t.Kind == Bones ? UnityEngine.Random.Range(BonesStayMin, BonesStayMax) :
                UnityEngine.Random.Range(StayMin, StayMax);
            var s = new Stay { Kind = t.Kind, Text = t.Text, At = t.At, Of = t.Root.position, Item = t.Item,
                Ship = t.Ship, Npc = t.Npc,
                Started = Time.time, Until = Time.time + stay };
            Now[i] = s;
            PerchView v;
            string fail = SitHere.Place(p, munin, t.At, Quaternion.LookRotation(face, Vector3.up), t.Follow, false, out v);
            if (fail != null || v == null) { Now[i] = null; return false; }
            s.View = v;
            if (t.Kind == Shiny && t.Item != null)
            { var zn = t.Item.GetComponent<ZNetView>(); if (zn != null && zn.IsValid()) ShinySeen.Add(zn.GetZDO().m_uid); }
            if (AnimDirector.LogOn && Plugin.Instance != null)
                Plugin.Instance.Log("Raven world: " + Plugin.RavenName(munin) + " visits: " + KindName(t) + ", " +
                                    Mathf.RoundToInt(off.magnitude) + " m off");
            return true;
        }

        /// <summary>
        /// Per-frame driver for both slots. A visit is dropped without any ending when the player,
        /// the raven item or the view is gone. It is also dropped when the raven has not reached
        /// its spot within 6 s. Once on the spot it is lost on timeout, death, fight, underground,
        /// swimming (except hand or tub baths), sleep or leaving bed. It is also lost after 20 s of
        /// calm or off the ship on a mast, a ride more than RideFar away, or a missing trader. A
        /// loss clears the slot, runs a kind-specific ending and calls the raven quiet.
        /// </summary>
        internal static void Tick(Player p)
        {
            for (int i = 0; i < 2; i++)
            {
                Stay s = Now[i];
                if (s == null) continue;
                bool munin = i == 1;
                var pi = p != null ? RavenSeat.On(p, munin) : null;
                if (p == null || pi == null || s.View == null || (!Perches.OnSpot(pi) && Time.time - s.Started > 6))
                { Now[i] = null; continue; }
                if (!Perches.OnSpot(pi)) continue;
                if (s.Kind == Mast)
                    s.CalmFrom = Senses.Sailing ? -1f : (s.CalmFrom < 0 ? Time.time : s.CalmFrom);
                bool lost = Time.time >= s.Until || p.IsDead() || Senses.Fight || Senses.Underground ||
                            (Senses.Swimming && !(s.Kind == Bathe && !string.IsNullOrEmpty(s.Text))) ||
                            (s.Kind == Bed ? !p.InBed() : Senses.Sleeping) ||
                            (s.Kind == Mast && (!Senses.OnShip || s.Ship == null ||
                                                (s.CalmFrom >= 0 && Time.time - s.CalmFrom > 20))) ||
                            (s.Kind == Ride && (s.View.transform.position - p.transform.position).sqrMagnitude > RideFar * RideFar) ||
                            (s.Kind == TraderHead && s.Npc == null);
                // A shiny taken while the raven sits by it ends the visit. A line is said only if
                // the player is still within Radius of where it lay.
                if (!lost && s.Kind == Shiny && s.Landed && s.Item == null)
                {
                    if ((p.transform.position - s.Of).sqrMagnitude < Radius * Radius && Director.May(Director.Voice.Event))
                        Speak(p, munin, s, "world_shiny_taken", Director.Voice.Event);
                    lost = true;
                }
                // Landing is handled once. After that Act runs each frame until it sets Done, so
                // kinds that must speak wait for the Director to allow it.
                if (!lost && !s.Landed && s.View.Settled(0)) { s.Landed = true; Arrived(p, munin, s, pi); }
                else if (!lost && s.Landed && !s.Done) Act(p, munin, s, pi);
                if (!lost && s.Landed && (s.Kind == Berry || s.Kind == Water || s.Kind == Beast || s.Kind == Bones) &&
                    Time.time >= s.NextPeck) PeckAgain(s);
                if (!lost && s.Landed && s.Kind == TraderHead && s.Grumbled < Grumbles && Time.time >= s.NextGrumble) Grumble(s);
                if (!lost && s.Landed && s.Kind == Mast && Time.time >= s.NextLook) Lookout(p, munin, s);
                if (lost)
                {
                    Now[i] = null;
                    // Bones dig only after landing. Baths finish only when their time ran out.
                    // Other kinds roll loot only after a full stay, except Bed, Grave and Mast.
                    if (s.Kind == Bones && s.Landed && !p.IsDead()) Dig(p, munin, s);
                    else if (s.Kind == Bathe) { if (s.Landed && Time.time >= s.Until && !p.IsDead()) Bath.Done(p, munin, pi, s.Text ?? ""); }
                    else if (s.Landed && Time.time >= s.Until && s.Kind != Bed && s.Kind != Grave && s.Kind != Mast)
                        RavenLoot.After(p, munin);
                    Perches.CallQuiet(p, pi, munin);
                }
            }
        }

        /// <summary>
        /// One-time arrival work, then the first Act. Bathe resets Until to Bath.StayOf plus 0.6 s
        /// from landing and splashes unless in a tub. Berry and Bones mark the spot pecked for the
        /// day. Berries add BerrySatiety only while satiety is at most 90. Bees cut the stay to
        /// BeesStay seconds.
        /// </summary>
        private static void Arrived(Player p, bool munin, Stay s, ItemDrop.ItemData item)
        {
            if (s.Kind == Water || s.Kind == Beast || s.Kind == Bones) PeckAgain(s);
            if (s.Kind == Bathe) s.Until = Time.time + Bath.StayOf(item, s.Text) + 0.6f;
            if (s.Kind == Bathe)
            {
                if (!Bath.InTubAt(p, s.At))
                { SplashSmall(s.At, true); WaterFx.Ring(s.At, 1.2f); WaterFx.Spray(s.At, 10, 1f); }
                BatheOn(s, s.Until - Time.time - 0.3f);
            }
            if (s.Kind == Bones) PeckedNow(s.Of);
            if (s.Kind == TraderHead) s.NextGrumble = Time.time + GrumbleFirst;
            if (s.Kind == Bees) { PeckAgain(s); s.Until = Time.time + BeesStay; }
            if (s.Kind == Berry)
            {
                PeckedNow(s.Of);
                PeckAgain(s);
                if (Satiety.Value(item) <= 90f) Satiety.Change(item, BerrySatiety);
            }
            Act(p, munin, s, item);
        }

        /// <summary>
        /// Runs every 2 s on the mast. LandSeen stays true while land is ahead, so one landfall is
        /// announced once, and it resets when no land is seen. When speech is not allowed, LandSeen
        /// stays false and the next check tries again.
        /// </summary>
        private static void Lookout(Player p, bool munin, Stay s)
        {
            s.NextLook = Time.time + 2f;
            Heightmap.Biome b = LandAhead(s.Ship);
            if (b == Heightmap.Biome.None) { s.LandSeen = false; return; }
            if (s.LandSeen || !Director.May(Director.Voice.Event)) return;
            s.LandSeen = true;
            if (NewLand(p, b))
                Speak(p, munin, s, "world_newland", Director.Voice.Event, key: "land", value: Composer.BiomeName(b, false));
            else
                Speak(p, munin, s, "world_land", Director.Voice.Event);
        }

        /// <summary>
        /// Starts the bathing pose locally. If this client owns the view's ZDO, it raises a counter
        /// in the upper bits of "RavenWatch_bathe", with the low 8 bits holding the duration
        /// clamped to 2..255 s. For example, stored 0x203 with 30 s becomes (2+1)&lt;&lt;8 | 30 =
        /// 0x31E.
        /// </summary>
        private static void BatheOn(Stay s, float seconds)
        {
            PerchLife life = s.View != null ? s.View.LifeAt(0) : null;
            if (life != null) life.Bathe(seconds);
            ZDO z = s.View != null ? s.View.Zdo : null;
            if (z == null || !s.View.Owner) return;
            int cur = z.GetInt("RavenWatch_bathe", 0);
            z.Set("RavenWatch_bathe", ((cur >> 8) + 1) << 8 | Mathf.Clamp(Mathf.RoundToInt(seconds), 2, 255));
        }

        /// <summary>
        /// The next peck comes PeckSeconds plus PeckEveryMin..Max seconds later. The owner of the
        /// ZDO also bumps "RavenWatch_peck".
        /// </summary>
        private static void PeckAgain(Stay s)
        {
            s.NextPeck = Time.time + PeckSeconds + UnityEngine.Random.Range(PeckEveryMin, PeckEveryMax);
            ZDO z = s.View != null ? s.View.Zdo : null;
            if (z != null && s.View.Owner) z.Set("RavenWatch_peck", z.GetInt("RavenWatch_peck", 0) + 1);
        }

        /// <summary>
        /// Handles a landed visit until Done is set. Sign, Grave and Rune return without Done while
        /// event speech is not allowed, and finish only once a line is actually said; Sign and Rune
        /// are then remembered. Every other kind is done at once and speaks on a chance.
        /// </summary>
        private static void Act(Player p, bool munin, Stay s, ItemDrop.ItemData item)
        {
            switch (s.Kind)
            {
                case Sign:
                    if (!Director.May(Director.Voice.Event)) return;
                    if (Speak(p, munin, s, "world_sign", Director.Voice.Event, sign: s.Text))
                    { s.Done = true; Remember(p, s.Of, s.Text); }
                    break;
                case Grave:
                    if (!Director.May(Director.Voice.Event)) return;
                    s.Done = Speak(p, munin, s, "world_grave", Director.Voice.Event);
                    break;
                case Bed: s.Done = true; break;
                case Mast:
                    s.Done = true;
                    if (UnityEngine.Random.value < MastSay && Director.May(Director.Voice.Shoulder))
                        Speak(p, munin, s, "world_mast", Director.Voice.Shoulder);
                    break;
                case Bees:
                    s.Done = true;
                    if (Director.May(Director.Voice.Event))
                        Speak(p, munin, s, "world_bees", Director.Voice.Event);
                    break;
                case Beast:
                    s.Done = true;
                    if (UnityEngine.Random.value < BeastSay && Director.May(Director.Voice.Shoulder))
                        Speak(p, munin, s, "world_beast", Director.Voice.Shoulder, key: "beast", value: s.Text);
                    break;
                case Rune:
                    if (!Director.May(Director.Voice.Event)) return;
                    if (Speak(p, munin, s, "world_rune", Director.Voice.Event, key: "rune", value: s.Text))
                    { s.Done = true; Remember(p, s.Of, s.Text); }
                    break;
                case TraderHead:
                    s.Done = true;
                    if (Director.May(Director.Voice.Event))
                        Speak(p, munin, s, "world_trader", Director.Voice.Event, key: "trader", value: s.Text);
                    break;
                case Fire:
                    s.Done = true;
                    if (UnityEngine.Random.value < FireSay && Director.May(Director.Voice.Shoulder))
                        Speak(p, munin, s, "world_fire", Director.Voice.Shoulder);
                    break;
                case Ride:
                    s.Done = true;
                    if (UnityEngine.Random.value < RideSay && Director.May(Director.Voice.Shoulder))
                        Speak(p, munin, s, "world_ride", Director.Voice.Shoulder);
                    break;
                case Bones:
                    s.Done = true;
                    if (Director.May(Director.Voice.Shoulder))
                        Speak(p, munin, s, "world_bones", Director.Voice.Shoulder);
                    break;
                case Bathe:
                    s.Done = true;
                    if (UnityEngine.Random.value < ((s.Text == "" || s.Text == null) ? 0.6f : 0.85f) &&
                        Director.May(Director.Voice.Shoulder))
                        Speak(p, munin, s, s.Text == "hand" ? "bath_hand" : s.Text == "tub" ? "bath_tub" : "world_bath",
                              Director.Voice.Shoulder);
                    break;
                default:
                    s.Done = true;
                    // Berry, Shiny and Water have their own chances and lines. Perch, and any kind
                    // without a case, uses PerchSay.
                    float chance = s.Kind == Berry ? BerrySay : s.Kind == Shiny ? ShinySay :
                                   s.Kind == Water ? WaterSay : PerchSay;
                    if (UnityEngine.Random.value < chance && Director.May(Director.Voice.Shoulder))
                        Speak(p, munin, s, s.Kind == Berry ? "world_berry" : s.Kind == Shiny ? "world_shiny" :
                              s.Kind == Water ? "world_water" : "world_perch", Director.Voice.Shoulder);
                    break;
            }
        }

        /// <summary>
        /// Line keys per trader type, passed through Lang.Keys. The key itself travels in the RPC
        /// and is matched again in OnGrumble.
        /// </summary>
        private static readonly string[] HaldorLines = Lang.Keys(new[]
        {
            "Гей! Злазь з моєї голови, пташко!", "Я тут торгую, а не гніздо тримаю!",
            "Ще раз нагадиш на капелюх — продам тебе на пір'я.", "Чий це ворон? Плати за постій!",
            "Кшш! Ох, ці воїни зі своїми птахами…", "Тільки не дзьобай. Тільки не дзьобай…"
        });
        private static readonly string[] HildirLines = Lang.Keys(new[]
        {
            "Моя зачіска! Ану геть!", "Пташко, я тобі не жердина.",
            "Подряпаєш капелюшок — заплатиш золотом.", "Ох, ворони… Тільки не на мій товар, благаю.",
            "Ну й манери в цього птаха. Весь у хазяїна."
        });
        private static readonly string[] WitchLines = Lang.Keys(new[]
        {
            "Хі-хі… Ще трохи посидиш — підеш у казан.", "Сиди-сиди. Мені якраз бракує пір'я для зілля.",
            "Ворон на голові — на дощ. Або на біду.", "Важкий який. Ти що, жабами годуєшся?"
        });
        private static readonly string[] AnyTraderLines = Lang.Keys(new[]
        {
            "Гей! Злазь!", "Я тобі не жердина, птахо.", "Кшш! Іди звідси, бо продам."
        });

        /// <summary>
        /// Counts the grumble and schedules the next one before any early return, so a missing
        /// trader or chat still uses one up. The pool is chosen by substrings of the trader's name,
        /// with a generic pool for everyone else. The line is shown locally, then routed to
        /// everybody along with the trader's position.
        /// </summary>
        private static void Grumble(Stay s)
        {
            s.Grumbled++;
            s.NextGrumble = Time.time + UnityEngine.Random.Range(GrumbleEveryMin, GrumbleEveryMax);
            if (s.Npc == null || Chat.instance == null) return;
            string nm = (s.Npc.m_name ?? "").ToLowerInvariant();
            string[] pool = nm.Contains("haldor") ? HaldorLines :
                            nm.Contains("hildir") ? HildirLines :
                            nm.Contains("bogwitch") ? WitchLines : AnyTraderLines;
            string k = pool[UnityEngine.Random.Range(0, pool.Length)];
            TraderSays(s.Npc, k);
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(s.Npc.transform.position);
            pkg.Write(k);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, GrumbleRpc, new object[] { pkg });
        }
        /// <summary>
        /// Must run once ZRoutedRpc.instance exists; it is used here without a null check.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(GrumbleRpc, OnGrumble);
        }
        /// <summary>
        /// Shows another client's grumble. It ignores this client's own session, players further
        /// than 40 m and any key outside the four pools. It then attaches the line to the nearest
        /// trader within 4 m of the sent position.
        /// </summary>
        private static void OnGrumble(long sender, ZPackage pkg)
        {
            if (sender == ZDOMan.GetSessionID()) return;
            Vector3 at = pkg.ReadVector3();
            string st = pkg.ReadString();
            Player me = Player.m_localPlayer;
            if (me == null || Vector3.Distance(me.transform.position, at) > 40) return;
            bool ours = System.Array.IndexOf(HaldorLines, st) >= 0 || System.Array.IndexOf(HildirLines, st) >= 0 ||
                        System.Array.IndexOf(WitchLines, st) >= 0 || System.Array.IndexOf(AnyTraderLines, st) >= 0;
            if (!ours) return;
            Trader npc = null; float best = 4f;
            foreach (Trader t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            { float d = Vector3.Distance(t.transform.position, at); if (d < best) { best = d; npc = t; } }
            if (npc != null) TraderSays(npc, st);
        }
        /// <summary>
        /// Shows the localized line over the trader for RavenSpeech.Hold of at least 4 s or the
        /// trader's own hide delay.
        /// </summary>
        private static void TraderSays(Trader npc, string key)
        {
            if (npc == null || Chat.instance == null) return;
            Chat.instance.SetNpcText(npc.gameObject, Vector3.up * npc.m_dialogHeight, 20f,
                RavenSpeech.Hold(Mathf.Max(4f, npc.m_hideDialogDelay)), "", Lang.T(key), false);
        }

        /// <summary>
        /// Bone dig at the end of a landed bones visit, after soiling the raven. One roll walks
        /// BoneChance in order. For example, 0.35 passes the first (leaving 0.05) and falls under
        /// the second, so 1..12 of the second find is held. A roll of 0.44 or more finds nothing
        /// and may say the empty line. If Hold refuses the find, nothing is said.
        /// </summary>
        private static void Dig(Player p, bool munin, Stay s)
        {
            Bath.Soil(RavenSeat.On(p, munin), Bath.BonesDirt, 3);
            float roll = UnityEngine.Random.value;
            for (int i = 0; i < BoneFinds.Length; i++)
            {
                if (roll >= BoneChance[i]) { roll -= BoneChance[i]; continue; }
                int n = UnityEngine.Random.Range(1, BoneMost[i] + 1);
                if (!RavenFetch.Hold(p, munin, BoneFinds[i], n)) return;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(BoneFinds[i]);
                string what = Lang.Game(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                if (Director.May(Director.Voice.Event))
                    Speak(p, munin, s, "world_bones_find", Director.Voice.Event, key: "thing", value: what);
                return;
            }
            if (UnityEngine.Random.value < BonesEmptySay && Director.May(Director.Voice.Shoulder))
                Speak(p, munin, s, "world_bones_empty", Director.Voice.Shoulder);
        }

        /// <summary>
        /// Asks Satiety for a line by tag, with sign text or a key/value pair. It shows the line at
        /// the perch and tells the Director its reading time. Returns false when no line comes
        /// back, which lets Act try again.
        /// </summary>
        private static bool Speak(Player p, bool munin, Stay s, string tag, Director.Voice voice, string sign = null,
                                  string key = null, string value = null)
        {
            string line = sign != null ? Satiety.Say(p, munin, tag, "sign", sign) :
                          key != null ? Satiety.Say(p, munin, tag, key, value) : Satiety.Say(p, munin, tag);
            if (string.IsNullOrEmpty(line)) return false;
            s.View.SayHere(0, line);
            Director.Spoke(voice, RavenSpeech.ReadSeconds(line));
            return true;
        }

        /// <summary>
        /// Identity of a read sign or rune: its rounded position plus the stable hash of the
        /// cleaned text, so a changed text counts as new.
        /// </summary>
        private static string Spot(Vector3 at, string text)
        {
            return Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(at.y) + "," + Mathf.RoundToInt(at.z) + "," +
                   text.GetStableHashCode();
        }

        /// <summary>
        /// Refills _read from the player's SignsKey data, skipping empty parts.
        /// </summary>
        private static void ReadSigns(Player p)
        {
            _read.Clear();
            string v;
            if (p.m_customData == null || !p.m_customData.TryGetValue(SignsKey, out v) || v.Length == 0) return;
            foreach (string part in v.Split(';')) if (part.Length > 0) _read.Add(part);
        }
        private static readonly HashSet<string> _read = new HashSet<string>();
        /// <summary>
        /// Appends the spot and trims from the front to SignsKept entries, so the oldest are
        /// forgotten first.
        /// </summary>
        private static void Remember(Player p, Vector3 at, string text)
        {
            if (p.m_customData == null) return;
            string cur;
            p.m_customData.TryGetValue(SignsKey, out cur);
            var list = new List<string>(string.IsNullOrEmpty(cur) ? new string[0] : cur.Split(';'));
            list.Add(Spot(at, text));
            while (list.Count > SignsKept) list.RemoveAt(0);
            p.m_customData[SignsKey] = string.Join(";", list.ToArray());
        }

        /// <summary>
        /// Current game day, or 0 when EnvMan is missing.
        /// </summary>
        private static int Today { get { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; } }
        /// <summary>
        /// Rounds a position to whole metres, so points that round alike share a key.
        /// </summary>
        private static Vector3Int Key(Vector3 at)
        {
            return new Vector3Int(Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y), Mathf.RoundToInt(at.z));
        }
        /// <summary>
        /// Day of the last peck for each rounded spot. The whole table is cleared once it holds
        /// over 200 entries.
        /// </summary>
        private static readonly Dictionary<Vector3Int, int> Pecked = new Dictionary<Vector3Int, int>();
        /// <summary>
        /// True only if the spot was pecked on the current game day.
        /// </summary>
        private static bool PeckedToday(Vector3 at)
        {
            int d;
            return Pecked.TryGetValue(Key(at), out d) && d == Today;
        }
        private static void PeckedNow(Vector3 at)
        {
            if (Pecked.Count > 200) Pecked.Clear();
            Pecked[Key(at)] = Today;
        }
    }
}
