/*
 * Runs a short flight of ravens around the ship a player is sailing on, with either the player's
 * own pair or one raven paired with a raven of another player on the same ship. ShipPlay.Tick
 * decides when a play may begin. A play is written into the player's ZDO as a packed start stamp,
 * a figure seed and a partner id, and two routed RPCs carry the ask and the answer so both
 * machines write the same stamp and seed. Every step, ShipPlan reads those values back, turns the
 * elapsed time into one of three figures and a point relative to the ship, and routes the bird
 * around the hull when the straight line would cross it. Timers, the ship list, the size cache and
 * the queue of delayed lines are static state that Reset clears.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Now and then, while sailing, the ravens fly a short play around the ship. Usually the
    /// player's own pair plays together; sometimes one of them asks a raven of another player
    /// on the same ship instead, as long as both are ready and the two birds get on well.
    /// </summary>
    internal static class ShipPlay
    {
        /// <summary>
        /// Must stay 3: each entry of ShipPlan.Perms holds three figures, and Aim indexes it with a
        /// value clamped to Figures - 1.
        /// </summary>
        internal const int Figures = 3;
        /// <summary>
        /// The ask is sent to every peer, and the yes goes back to the asker's peer only.
        /// </summary>
        private const string RpcAsk = "RavenWatch_ShipAsk";
        private const string RpcYes = "RavenWatch_ShipYes";
        /// <summary>
        /// Begin appends "H" or "M" to these prefixes, so each raven has its own play stamp and
        /// partner id, which ShipPlan.Aim reads back.
        /// </summary>
        internal const string PlayKey = "RavenWatch_ShipA";
        internal const string MateKey = "RavenWatch_ShipP";

        internal static float CheckEvery = 60f;
        internal static float Chance = 0.3f;
        /// <summary>
        /// PauseMin and PauseMax are minutes: Own, OnAsk and OnYes multiply the random pick by 60
        /// before adding it to Time.time.
        /// </summary>
        internal static float PauseMin = 8f;
        internal static float PauseMax = 12f;
        internal static float FigureSeconds = 14f;
        /// <summary>
        /// Chance that a successful roll first tries a raven of another player within Near metres.
        /// </summary>
        internal static float ForeignShare = 0.5f;
        internal static float Near = 25f;
        internal static float TrustGain = 1f;
        /// <summary>
        /// Added to the pair score on each side once a play with another player's raven starts.
        /// </summary>
        internal static float BondGain = 3f;
        /// <summary>
        /// Time.time of the next roll; -1 means unarmed, so the first roll after coming aboard
        /// waits a full CheckEvery.
        /// </summary>
        private static float _next = -1f;
        /// <summary>
        /// No play starts before this Time.time; it is set minutes ahead after a play and 30 s
        /// ahead after an ask.
        /// </summary>
        private static float _allowedAt;
        /// <summary>
        /// Player ID to the Time.time of the last ask, so the same player is not asked again within
        /// 30 s.
        /// </summary>
        private static readonly Dictionary<long, float> Asked = new Dictionary<long, float>();

        // A play is three figures' length plus the way home after it.
        internal static float Seconds
        {
            // At the defaults this is 14 * 3 + 2 = 44 s.
            get { return FigureSeconds * Figures + 2f; }
        }

        /// <summary>
        /// The start is kept to 0.01 s in bits 9 and up, the low 8 seed bits in bits 1-8, and the
        /// partner's raven in bit 0; for example start 123.45, seed 7 and Munin give 12345 &lt;&lt;
        /// 9 | 7 &lt;&lt; 1 | 1 = 6320655.
        /// </summary>
        internal static long Pack(float start, int seed, bool mateMunin)
        {
            return ((long)Mathf.RoundToInt(start * 100f) << 9) | ((long)(seed & 0xFF) << 1) | (mateMunin ? 1L : 0L);
        }

        /// <summary>
        /// Reverses Pack: 6320655 gives Munin, seed 7 and start 12345 / 100 = 123.45.
        /// </summary>
        internal static void Unpack(long v, out float start, out int seed, out bool mateMunin)
        {
            mateMunin = (v & 1L) != 0;
            seed = (int)((v >> 1) & 0xFF);
            start = (v >> 9) / 100f;
        }

        internal static void Register()
        {
            // Uses ZRoutedRpc.instance directly, so that instance must exist when this is called.
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcYes, OnYes);
        }

        internal static double NetNow
        {
            // The clock every start stamp is taken from and compared against, unlike Time.time,
            // which drives only the local timers.
            get { return SitNet.Seconds; }
        }

        // A day is 86400 seconds; folding both clocks onto it means a day's wrap between two
        // players on opposite sides of it still reads as a small number, not -86399.
        internal static float Fold(double t)
        {
            // For example 90000 s folds to 3600 s.
            return (float)(t % 86400.0);
        }

        /// <summary>Seconds between a start stamp and now, within half a day either way.</summary>
        internal static float Since(float start)
        {
            // With the clock folded to 10 and a start of 86390, d is -86380, so adding a day gives
            // 20 s.
            float d = Fold(NetNow) - start;
            if (d < -43200f) d += 86400f;
            else if (d > 43200f) d -= 86400f;
            return d;
        }

        internal static void Tick(Player p)
        {
            if (p == null || p.IsDead()) return;
            if (!Senses.Sailing || Senses.Fight || Outing.Indoors())
            {
                // Leaving the sail, fighting or going indoors disarms the timer, so a fresh wait
                // starts on the next eligible tick.
                _next = -1f;
                return;
            }
            if (_next < 0f)
            {
                _next = Time.time + CheckEvery;
                return;
            }
            if (Time.time < _next) return;
            _next = Time.time + CheckEvery;
            // A roll happens once per CheckEvery; it fails while the pause runs, on the chance, or
            // when the ravens cannot go out.
            if (Time.time < _allowedAt || Random.value >= Chance || !Outing.CanGo(p)) return;

            Ship ship = ShipOf(p);
            if (ship == null) return;
            // The own pair sits out only when the coin falls under ForeignShare and an ask was
            // actually sent; otherwise it plays itself.
            if (Random.value < ForeignShare && AskForeign(p, ship)) return;
            Own(p);
        }

        private static bool Ready(Player p, bool munin)
        {
            // One raven counts as ready only if it is seated, active, not a stranger to the
            // player, not away, above hungry, under no order, and passes Outing's own check.
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            return item != null
                && Trust.Active(item)
                && !Trust.Stranger(item, p)
                && !Trust.Away(item)
                && Satiety.Zone(Satiety.Value(item)) > Satiety.Hungry
                && Orders.Of(p, munin) == Orders.None
                && Outing.ReadyRaven(p, munin);
        }

        private static void Own(Player p)
        {
            // Both ravens must be ready, since a play always starts them together.
            if (!Ready(p, false) || !Ready(p, true)) return;
            // Starting one second ahead gives both birds the same stamp a little in the future;
            // mate 0 marks the own pair, so Aim gives Hugin role 0 and Munin role 1.
            float start = Fold(NetNow + 1.0);
            // The upper bound is exclusive, so seeds run 0-209, one for each of the 7 * 6 * 5 =
            // 210 entries of ShipPlan.Perms.
            int seed = Random.Range(0, 210);
            for (int i = 0; i < 2; i++)
                Begin(p, i == 1, start, 0, false, seed);
            _allowedAt = Time.time + Random.Range(PauseMin, PauseMax) * 60f;
            bool munin = Random.value < 0.5f;
            Say(p, munin, munin ? OwnMunin : OwnHugin);
            for (int i = 0; i < 2; i++)
                Trust.Ordered(i == 1);
            Errands.Log("ship play: own pair, seed " + seed);
        }

        private static void Begin(Player p, bool munin, float start, long mate, bool mateMunin, int seed)
        {
            // Everything is written into the player's own ZDO; without one, nothing else happens
            // for that raven.
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            string key = munin ? "M" : "H";
            zdo.Set(PlayKey + key, Pack(start, seed, mateMunin));
            zdo.Set(MateKey + key, mate);
            Satiety.Flew(munin, Orders.HungerTrick);
            // The order lasts one second longer than the play: 45 s at the defaults.
            Orders.StartShip(p, munin, Seconds + 1f);
            Nicks.OnShipPlay(p, munin);
        }

        private static bool AskForeign(Player me, Ship ship)
        {
            foreach (Player them in Player.GetAllPlayers())
            {
                // Only live, unflagged players that CrossTalk lets this side decide for, within
                // Near metres and on the same ship, can be asked.
                if (them == null || them == me || them.IsDead() || Shadow.Flagged(them)) continue;
                if (!CrossTalk.Decides(me, them)) continue;
                if (Vector3.Distance(them.transform.position, me.transform.position) > Near) continue;
                if (ShipOf(them) != ship) continue;
                float at;
                if (Asked.TryGetValue(them.GetPlayerID(), out at) && Time.time - at < 30f) continue;

                // A coin-picked raven of mine is tried first and then Munin, so Hugin is tried
                // only when the coin picks it.
                bool[] mine = { Random.value < 0.5f, true };
                foreach (bool munin in mine)
                {
                    if (!Ready(me, munin)) continue;
                    foreach (bool theirs in new[] { false, true })
                    {
                        if (!CrossTalk.CanTalk(them, theirs)) continue;
                        // Pairs whose bond is below Pals are never asked.
                        if (Bonds.StateOf(Bonds.PairScore(me, munin, them, theirs)) < Bonds.State.Pals) continue;

                        // The write order here must match the read order in OnAsk: target id,
                        // target raven, my id, my raven, start, seed.
                        ZPackage pkg = new ZPackage();
                        pkg.Write(them.GetPlayerID());
                        pkg.Write(theirs);
                        pkg.Write(me.GetPlayerID());
                        pkg.Write(munin);
                        // The 2.5 s lead leaves room for the ask and the answer to travel before
                        // the shared start time comes.
                        float start = Fold(NetNow + 2.5);
                        int seed = Random.Range(0, 210);
                        pkg.Write(start);
                        pkg.Write(seed);
                        if (ZRoutedRpc.instance == null) return false;
                        // Target 0 routes the ask to every peer; OnAsk drops it unless the local
                        // player is the target. The asker starts nothing here and begins only in
                        // OnYes.
                        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAsk, pkg);
                        Asked[them.GetPlayerID()] = Time.time;
                        // Only a short pause is set here, so a refused or lost ask does not block
                        // play for long.
                        _allowedAt = Time.time + 30f;
                        Errands.Log("ship play: asked " + them.GetPlayerName() + "'s " + (theirs ? "Munin" : "Hugin"));
                        return true;
                    }
                }
            }
            return false;
        }

        private static void OnAsk(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            // All six fields are read before any check, in the order AskForeign wrote them.
            long targetId = pkg.ReadLong();
            bool mine = pkg.ReadBool();
            long theirId = pkg.ReadLong();
            bool theirMunin = pkg.ReadBool();
            float start = pkg.ReadSingle();
            int seed = pkg.ReadInt();
            if (me == null || me.GetPlayerID() != targetId) return;
            // A routed call to everybody can reach the sending peer itself, and that copy is
            // ignored.
            if (sender == ZDOMan.GetSessionID()) return;
            Player them = PlayerOf(theirId);
            // The answering side also checks CanGo and OnShip; a refusal sends nothing back.
            if (them == null || !Ready(me, mine) || !Outing.CanGo(me) || !Senses.OnShip) return;

            Begin(me, mine, start, theirId, theirMunin, seed);
            Bonds.Change(me, mine, them, theirMunin, BondGain);
            // The answer mirrors the ask: the asker's id and raven come first, then mine, with the
            // same start and seed, so the asker reads its own id as the target.
            ZPackage ans = new ZPackage();
            ans.Write(theirId);
            ans.Write(theirMunin);
            ans.Write(targetId);
            ans.Write(mine);
            ans.Write(start);
            ans.Write(seed);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcYes, ans);
            _allowedAt = Time.time + Random.Range(PauseMin, PauseMax) * 60f;
            // The answering bird speaks 3 s later through the Later queue, after the asking bird's
            // call in OnYes.
            Later(me, mine, ForeignAnswer, 3f);
        }

        private static void OnYes(long sender, ZPackage pkg)
        {
            Player me = Player.m_localPlayer;
            long targetId = pkg.ReadLong();
            bool mine = pkg.ReadBool();
            long theirId = pkg.ReadLong();
            bool theirMunin = pkg.ReadBool();
            float start = pkg.ReadSingle();
            int seed = pkg.ReadInt();
            if (me == null || me.GetPlayerID() != targetId) return;
            Player them = PlayerOf(theirId);
            // Only Ready is checked again on the asking side before its raven joins.
            if (them == null || !Ready(me, mine)) return;

            Begin(me, mine, start, theirId, theirMunin, seed);
            Bonds.Change(me, mine, them, theirMunin, BondGain);
            _allowedAt = Time.time + Random.Range(PauseMin, PauseMax) * 60f;
            Say(me, mine, ForeignCall);
            Errands.Log("ship play: with " + them.GetPlayerName() + "'s " + (theirMunin ? "Munin" : "Hugin") + ", seed " + seed);
        }

        private static Player PlayerOf(long id)
        {
            // A linear search through loaded players; it returns null when the id is not among
            // them.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        // --- which ship a player is on --------------------------------------------

        private static readonly List<Ship> Ships = new List<Ship>();
        private static float _shipsAt = -10f;

        internal static Ship ShipOf(Player p)
        {
            if (p == null) return null;
            // For the local player, the ship it stands on or steers wins; anyone else, or a local
            // player on neither, falls back to the nearest ship.
            if (ReferenceEquals(p, Player.m_localPlayer))
            {
                Ship mine = p.GetStandingOnShip() ?? p.GetControlledShip();
                if (mine != null) return mine;
            }
            // The scene is searched at most every 2 s; the -10 initial value makes the first call
            // search at once.
            if (Time.time - _shipsAt > 2f)
            {
                _shipsAt = Time.time;
                Ships.Clear();
                Ships.AddRange(Object.FindObjectsByType<Ship>(FindObjectsSortMode.None));
            }
            Ship best = null;
            // Only ships whose origin lies within 20 m (400 squared) of the player count.
            float bestD = 20f * 20f;
            foreach (Ship s in Ships)
            {
                if (s == null) continue;
                float d = (s.transform.position - p.transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = s; }
            }
            return best;
        }

        // --- the deck ---------------------------------------------------------------

        private static readonly Dictionary<Ship, Vector3> Size = new Dictionary<Ship, Vector3>();
        private static readonly Vector3[] Corner = new Vector3[8];

        /// <summary>
        /// Half the width, the length to the bow and stern, and the mast height of a ship -
        /// worked out from where its parts really are, because ships differ a lot in size.
        /// Read off the ship's own renderers, clamped to a sensible range, and remembered per ship.
        /// </summary>
        internal static Vector3 SizeOf(Ship s)
        {
            Vector3 size;
            // Each ship is measured once and then served from the cache.
            if (Size.TryGetValue(s, out size)) return size;

            Transform root = s.transform;
            // These defaults survive only when no renderer corner is accepted, since the first
            // accepted corner replaces them.
            Vector3 lo = new Vector3(-1.5f, 0f, -3f);
            Vector3 hi = new Vector3(1.5f, 4f, 3f);
            bool any = false;
            foreach (Renderer r in s.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || r is ParticleSystemRenderer || !r.enabled) continue;
                Bounds b = r.localBounds;
                Vector3 c = b.center, e = b.extents;
                // Each of the 8 corners of a renderer's local box is taken to world space and then
                // into the ship's own space, so rotated or scaled parts are measured correctly.
                for (int i = 0; i < 8; i++)
                    Corner[i] = root.InverseTransformPoint(r.transform.TransformPoint(
                        c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                foreach (Vector3 pt in Corner)
                {
                    // Anything more than 40 m from the ship's origin is not the ship (a wreck, a stray prop).
                    if (pt.sqrMagnitude > 1600f) continue;
                    if (!any) { lo = hi = pt; any = true; continue; }
                    lo = Vector3.Min(lo, pt);
                    hi = Vector3.Max(hi, pt);
                }
            }
            // Half-width is the larger side from the centreline, height is the top above the
            // origin, and half-length is the farther end; for example, parts from x -2.1 to 2.4
            // give a half-width of 2.4.
            size = new Vector3(
                Mathf.Clamp(Mathf.Max(-lo.x, hi.x), 1.5f, 8f),
                Mathf.Clamp(hi.y, 4f, 18f),
                Mathf.Clamp(Mathf.Max(-lo.z, hi.z), 3f, 18f));
            // The cache is emptied once it holds more than 16 ships and starts again.
            if (Size.Count > 16) Size.Clear();
            Size[s] = size;
            Errands.Log("ship play: " + Utils.GetPrefabName(s.gameObject) + " is " +
                (size.z * 2f).ToString("0.#") + " m long, " + (size.x * 2f).ToString("0.#") + " m wide, mast " + size.y.ToString("0.#") + " m");
            return size;
        }

        // --- talk -------------------------------------------------------------------

        private static void Say(Player p, bool munin, string[] from)
        {
            // A raven speaks only while it is on the shoulder or flying the ship order, and not
            // when the player has hushed them.
            if (p == null || (!Shoulder.Present(p, munin) && Orders.Of(p, munin) != Orders.Ship)) return;
            if (RavenSkills.Hushed(p)) return;
            RavenSkills.SayFromShoulder(p, munin, Lang.T(from[Random.Range(0, from.Length)]));
        }

        /// <summary>
        /// Say picks one entry of a set at random and passes it through Lang.T.
        /// </summary>
        private static readonly string[] OwnHugin = Lang.Keys(
            "Муніне, за корму! Покажемо рибам, як літають.",
            "Вітер попутний. Гріх не політати.",
            "Тримайся мого крила, Муніне. Якщо зможеш.");
        private static readonly string[] OwnMunin = Lang.Keys(
            "Хугіне, наввипередки до хвилі! Хто останній — той курка!",
            "Досить сидіти! За корму, поки не заснув!",
            "Ану, розімнемо крила, поки цей стерновий не втопив нас.");
        private static readonly string[] ForeignCall = Lang.Keys(
            "Гей, друже! За корму — політаймо!",
            "Ходімо за корму, там вітер добрий.",
            "Ану, за мною! Покажемо їм, як літають ворони.");
        private static readonly string[] ForeignAnswer = Lang.Keys(
            "Лечу! Тільки не відставай.",
            "А давай! Хто перший до хвилі?",
            "О, нарешті хтось кличе політати.");

        /// <summary>
        /// Delayed actions paired with the Time.time they fall due; Frame must be called regularly
        /// to run them.
        /// </summary>
        private static readonly List<KeyValuePair<float, System.Action>> Queue =
            new List<KeyValuePair<float, System.Action>>();

        private static void Later(Player p, bool munin, string[] from, float seconds)
        {
            // The delegate keeps p, munin and from until it runs.
            Queue.Add(new KeyValuePair<float, System.Action>(Time.time + seconds, delegate { Say(p, munin, from); }));
        }

        internal static void Frame()
        {
            // The walk runs backwards so RemoveAt never skips an entry, and anything queued by a
            // step waits until a later Frame.
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                if (Time.time < Queue[i].Key) continue;
                System.Action step = Queue[i].Value;
                Queue.RemoveAt(i);
                // The entry is removed before it runs, so an action that throws is dropped and not
                // retried.
                try { step(); } catch { }
            }
        }

        internal static void Reset()
        {
            // Returns every static timer, cache and queue to its starting state.
            _next = -1f;
            _allowedAt = 0f;
            Asked.Clear();
            Queue.Clear();
            Size.Clear();
            Ships.Clear();
        }
    }

    /// <summary>
    /// The play itself: three figures one after another, each a smooth path of its own.
    /// Nothing here picks a target and chases it - every figure moves along a path worked out
    /// from the ship and the clock, and the two birds of a play take opposite roles in it.
    /// </summary>
    internal sealed class ShipPlan : FlightPlan
    {
        internal override string Name { get { return Orders.Plans[Orders.Ship]; } }

        /// <summary>How fast the figures move along, in metres a second.</summary>
        internal static float Pace = 6.5f;

        /// <summary>Every ordered choice of three different figures out of seven, in a fixed order, so a play can be named by its index.</summary>
        private static int[][] MakePerms()
        {
            // Yields 210 triples in order, starting {0,1,2}, {0,1,3}, so a seed names one of them.
            List<int[]> list = new List<int[]>();
            for (int a = 0; a < 7; a++) for (int b = 0; b < 7; b++) for (int c = 0; c < 7; c++)
            {
                if (a != b && b != c && a != c) list.Add(new[] { a, b, c });
            }
            return list.ToArray();
        }

        private static readonly int[][] Perms = MakePerms();

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            Vector3 aim;
            float speed;
            // Without a play stamp or a ship, takeoff falls back to the base plan's aim.
            if (!Aim(pin, out aim, out speed)) return base.TakeoffAim(pin, facing);
            return aim;
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            Vector3 aim;
            float speed;
            if (!Aim(pin, out aim, out speed))
            {
                // With no play to follow, the bird holds 5 m above its player at its current
                // speed.
                aim = pin.Player.transform.position + Vector3.up * 5f;
                speed = carry.magnitude;
            }
            float gap = Vector3.Distance(pin.transform.position, aim);
            // The allowed speed is the ship's own speed plus a catch-up margin: gap 4 m adds 5.2
            // m/s, and the margin stays between 2 and 10.
            float max = speed + Mathf.Clamp(gap * 1.3f, 2f, 10f);
            m.Steer(aim, max, false, 0f, dt, carry, 1f, false);
            m.Finish(dt, 0f);
        }

        private static bool Aim(ShoulderPin pin, out Vector3 aim, out float shipSpeed)
        {
            aim = Vector3.zero;
            shipSpeed = 0f;
            Player p = pin.Player;
            // The stamp is read from the bird's own player's ZDO, which Begin wrote on that
            // player's machine.
            ZDO zdo = p != null ? NetFlag.Zdo(p, false) : null;
            Ship ship = ShipPlay.ShipOf(p);
            if (zdo == null || ship == null) return false;

            string key = pin.Munin ? "M" : "H";
            long key8 = zdo.GetLong(ShipPlay.PlayKey + key, -1);
            // The -1 default means no play has been stamped for this raven.
            if (key8 < 0) return false;
            float start;
            int seed;
            bool mateMunin;
            ShipPlay.Unpack(key8, out start, out seed, out mateMunin);
            long mate = zdo.GetLong(ShipPlay.MateKey + key, 0);
            int role;
            if (mate != 0)
            {
                // With a partner, the lower player id takes role 0 on both machines, so the two
                // birds always take opposite roles; equal ids put Hugin first when the partner is
                // Munin.
                bool first = p.GetPlayerID() < mate || (p.GetPlayerID() == mate && !pin.Munin && mateMunin);
                role = first ? 0 : 1;
            }
            else
            {
                role = pin.Munin ? 1 : 0;
            }
            // Before the start stamp, the time is held at 0, so the bird waits at the start of the
            // first figure.
            float t = Mathf.Max(0f, ShipPlay.Since(start));
            // For example t = 30 gives figure n = 2 and u = 2; past 42 s, n stays at 2 while u
            // keeps growing.
            int n = Mathf.Clamp((int)(t / ShipPlay.FigureSeconds), 0, ShipPlay.Figures - 1);
            // The double modulo keeps the index in 0-209 even for a negative seed.
            int fig = Perms[((seed % Perms.Length) + Perms.Length) % Perms.Length][n];
            float u = t - n * ShipPlay.FigureSeconds;

            Rigidbody rb = ship.GetComponent<Rigidbody>();
            // Only the horizontal part of the hull's velocity counts.
            shipSpeed = rb != null ? new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z).magnitude : 0f;
            Vector3 target = Figure(fig, role, u, ship, p);
            aim = Way(pin.transform.position, target, role, ship, p);
            return true;
        }

        /// <summary>
        /// The next point of a way round a ship: straight when nothing is in the way, round
        /// the nearer side when the straight line would run through the hull, the rigging or
        /// the deck.
        /// </summary>
        private static Vector3 Way(Vector3 bird, Vector3 target, int role, Ship ship, Player p)
        {
            // Points are compared in the ship's frame: x to the right, z toward the bow, y left as
            // world height.
            Vector3 size = ShipPlay.SizeOf(ship);
            Vector3 S = ship.transform.position;
            Vector3 F = ship.transform.forward; F.y = 0f;
            F = F.sqrMagnitude > 0.001f ? F.normalized : Vector3.forward;
            Vector3 R = Vector3.Cross(Vector3.up, F);
            // eye is treated as deck height: the player's height, but never lower than 1 m above
            // the water.
            float eye = Mathf.Max(p.transform.position.y, Water + 1f);
            Vector3 a = Local(bird, S, R, F), b = Local(target, S, R, F);
            // A straight line that stays clear of the ship is flown directly.
            if (!Crosses(a, b, size, eye, S.y)) return target;

            // The bird keeps to the side it is already on; near the centreline, role 0 goes right
            // and role 1 left.
            float side = Mathf.Abs(a.x) > 0.5f ? Mathf.Sign(a.x) : (role == 0 ? 1f : -1f);
            float ox = side * (size.x + 3f);
            // While still over the hull, the bird first moves straight out to 3 m beyond the side,
            // at its own along-ship position clamped to 4 m past either end, at least 1 m above
            // eye.
            if (Mathf.Abs(a.x) < size.x + 2.5f)
                return S + F * Mathf.Clamp(a.z, -(size.z + 4f), size.z + 4f) + R * ox
                    + Vector3.up * (Mathf.Max(bird.y, eye + 1f) - S.y);
            // Once it is out at the side, the bird runs along it to the target's along-ship
            // position, stopping 3 m past the bow or stern if the target is beyond that end.
            float fz = Mathf.Abs(b.z) > size.z + 1.5f ? Mathf.Sign(b.z) * (size.z + 3f) : b.z;
            return S + F * fz + R * ox + Vector3.up * (Mathf.Max(target.y, Water + 1f) - S.y);
        }

        private static Vector3 Local(Vector3 w, Vector3 S, Vector3 R, Vector3 F)
        {
            Vector3 d = w - S;
            // Only x and z are projected; y stays world height, as InShip expects.
            return new Vector3(Vector3.Dot(d, R), w.y, Vector3.Dot(d, F));
        }

        /// <summary>
        /// Is a point (sideways and along in the ship's own frame, with world height) inside
        /// the ship - its hull and rigging, or over the deck.
        /// </summary>
        internal static bool InShip(Vector3 q, Vector3 size, float deck, float shipY)
        {
            // Anything 1 m or more beyond the side, or more than 1 m under water, is outside;
            // within the length it is inside below deck + 2.5; near mid-ship it is inside up to
            // the mast top + 1.5.
            if (Mathf.Abs(q.x) >= size.x + 1f || q.y <= Water - 1f) return false;
            if (Mathf.Abs(q.z) < size.z + 1.5f && q.y < deck + 2.5f) return true;
            return Mathf.Abs(q.z) < 2.5f && q.y < shipY + size.y + 1.5f;
        }

        private static bool Crosses(Vector3 a, Vector3 b, Vector3 size, float deck, float shipY)
        {
            // Twelve samples are taken from just after a up to b itself, so a bird already inside
            // does not count against its own start.
            for (int i = 1; i <= 12; i++)
                if (InShip(Vector3.Lerp(a, b, i / 12f), size, deck, shipY)) return true;
            return false;
        }

        internal static float Water
        {
            // 30 is used as the water level when ZoneSystem is missing.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        /// <summary>
        /// Returns where a bird of this role should be u seconds into figure fig, built from the
        /// ship's position, heading and measured size.
        /// </summary>
        private static Vector3 Figure(int fig, int role, float u, Ship ship, Player p)
        {
            Vector3 size = ShipPlay.SizeOf(ship);
            float hz = size.z, hx = size.x, deck = size.y;
            Vector3 S = ship.transform.position;
            Vector3 F = ship.transform.forward; F.y = 0f;
            F = F.sqrMagnitude > 0.001f ? F.normalized : Vector3.forward;
            Vector3 R = Vector3.Cross(Vector3.up, F);
            float eye = Mathf.Max(p.transform.position.y, Water + 1f);
            float water = Water;
            // Everything is relative to the ship, so the play follows it as it sails.
            float d = hz + 4f;
            // half mirrors role 1 to the other side, and lag shifts its waves by 1.3 rad.
            float half = role == 0 ? 1f : -1f;
            float lag = role * 1.3f;
            Vector3 pt;
            float phase;          // swoop figure: where in the swoop
            Vector3 traded;       // centre of the long loop
            float span, t, ang;   // where along the side, or around the long loop

            switch (fig)
            {
                case 0:
                    // Low over the water astern.
                    pt = S - F * (d + 1.5f * Mathf.Sin(0.5f * u + lag)) + R * (half * 0.8f);
                    // The height stays 1.1 m above the water, give or take 0.25 m.
                    pt.y = water + 1.1f + 0.25f * Mathf.Sin(2f * u + lag);
                    break;
                case 1:
                    // Side to side astern, the two birds opposite each other.
                    pt = S - F * (d + 2f) + R * (half * 2.4f * Mathf.Sin(1.6f * u));
                    pt.y = eye + 2.6f + half * 0.75f * Mathf.Cos(1.6f * u);
                    break;
                case 2:
                    // A circle toward the stern.
                    Vector3 st = S - F * (d + 3f + 2.5f * Mathf.Sin(0.35f * u)) + Vector3.up * (eye - S.y + 3.5f);
                    // A 1.8 m circle in the upright plane across the wake; opposite radii keep the
                    // two birds on opposite points of it.
                    pt = st + (R * Mathf.Cos(2f * u) + Vector3.up * Mathf.Sin(2f * u)) * (1.8f * half);
                    break;
                case 3:
                    // Bobbing up and down astern, one on each side, out of step.
                    pt = S - F * (d + 1f) + R * (half * 1.6f);
                    // With opposite signs, one bird is at the top while the other is at the
                    // bottom, 2 m either way around eye + 3.
                    pt.y = eye + 3f + half * 2f * Mathf.Sin(1.3f * u);
                    break;
                case 4:
                    // The first swoops up and down astern while the second circles above.
                    phase = Mathf.Repeat(u / 7f, 1f);
                    if (role == 0)
                    {
                        pt = S - F * (d + 3f + 3f * Mathf.Sin(phase * Mathf.PI * 2f));
                        pt.y = water + 0.7f + 6f * (0.5f + 0.5f * Mathf.Cos(phase * Mathf.PI * 2f));
                    }
                    else
                    {
                        // A 4 m level circle at 0.9 rad/s, which takes about 7 s, close to one
                        // swoop.
                        pt = S - F * (d + 3f) + (R * Mathf.Cos(0.9f * u) + F * Mathf.Sin(0.9f * u)) * 4f;
                        pt.y = eye + 5f;
                    }
                    break;
                case 5:
                    // Along the side of the ship and back.
                    span = Mathf.Max(5f, (2f * hz + 9f) / Pace);
                    t = Mathf.PingPong(u / span + role * 0.08f * Mathf.Sin(u * 0.7f), 1f);
                    // The birds fly on opposite sides, 2.5 m beyond the hull; role 1 is nudged
                    // slightly off step.
                    pt = S + F * Mathf.Lerp(-d, hz + 5f, t) + R * (half * (hx + 2.5f));
                    pt.y = eye + 1.5f + 0.3f * Mathf.Sin(3f * u + lag);
                    break;
                default:
                    // A long loop over the ship from bow to stern, the two birds on opposite sides of it.
                    t = deck * 0.6f + 3f;
                    span = Pace / Mathf.Max(hz + 3f, t) * u;
                    ang = span + role * Mathf.PI;
                    traded = new Vector3(S.x, eye + deck * 0.55f, S.z);
                    pt = traded + F * (Mathf.Cos(ang) * (hz + 3f))
                        + Vector3.up * (Mathf.Sin(ang) * (deck * 0.6f + 3f))
                        + R * (half * (1.5f + (hx + 2f) * (0.5f - 0.5f * Mathf.Sin(ang))));
                    // The lowest part of the loop is kept 0.9 m above the water.
                    pt.y = Mathf.Max(pt.y, water + 0.9f);
                    break;
            }
            return pt;
        }
    }
}
