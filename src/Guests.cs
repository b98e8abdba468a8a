/*
 * Occasionally sends each of the player's two shoulder ravens to visit a friend raven on another
 * player's nearby perch. Tick keeps a separate schedule per raven and rolls a chance when one
 * comes due. Try then picks the best-liked host, records a Visit and seats the raven with
 * Perches.Sit. Landed later reports the seat and token. Run then follows the visit: it plays one
 * greeting exchange once the guest has settled, and recalls the raven when its stay ends or the
 * host leaves. Only visits that talked get a delayed remark from the shoulder.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Гості — відгоміжний сусід, а не спільник: сидиш біля ворона, няньчиш його
    // години, він понятие знає тільки своє сідало. Але якщо гра його вас самітному
    // і сам по собі сусід летить «подивитись» — пригода, не пам'яток. Тому
    // рідкісний, на своє плече (що без звання — не сідає) і чемний: вас тоф сидить.
    internal static class Guests
    {
        /// <summary>
        /// Mode passed to Perches.Sit so the seating is marked as a visit.
        /// </summary>
        internal const string VisitMode = "v";   // mode сусідського сідала

        internal static float EveryMin = 8f * 60f, EveryMax = 15f * 60f;
        internal static float Chance   = 0.5f;
        internal static float Reach    = 40f;
        internal static float StayMin  = 60f, StayMax = 120f;
        internal static float BackLine = 4f;
        internal static float CalmNear = 30f;

        // Спільників буває двоє — зірвуться обоє, у різні гості.
        private static readonly Visit[] _visit = new Visit[2];
        /// <summary>
        /// Next attempt time per raven. A value of -1 means not yet scheduled, so the next Tick
        /// sets it.
        /// </summary>
        private static readonly float[] _next = { -1f, -1f };

        /// <summary>
        /// State of one outgoing visit. Token stays null and Seat stays -1 until Landed reports the
        /// landing.
        /// </summary>
        private sealed class Visit
        {
            internal bool Munin;
            internal PerchView View;
            internal int Seat = -1, HostSeat;
            internal string Token;
            internal string HostRid = "", Owner = "";
            internal bool HostMunin;
            internal bool Talked;
            internal float Until, Since;
            internal long HostPid;
        }

        internal static void Tick(Player p)
        {
            for (int k = 0; k < 2; k++) // 0 = Hugin, 1 = Munin
            {
                bool m = (k == 1);
                if (_visit[k] != null) { Run(p, k); continue; }
                // The first schedule uses half of EveryMin as its floor, so with the defaults the
                // first attempt falls 240 to 900 seconds after the first Tick.
                if (_next[k] < 0f) _next[k] = Time.time + Random.Range(EveryMin * 0.5f, EveryMax);
                if (Time.time < _next[k]) continue;
                // Rescheduling happens before the chance roll, so a failed roll or a failed Try
                // still waits a full interval.
                _next[k] = Time.time + Random.Range(EveryMin, EveryMax);
                if (Random.value > Chance) continue;
                Try(p, m);
            }
        }

        // Сусід не линеться на людину, що була б біля колт-оп'яного воя:
        // гість такий — до своїх.
        private static bool Calm(Player p)
        {
            // The player is not calm if any character passing both Home.Hostile and Home.Angry is
            // within CalmNear units.
            foreach (var ch in Character.GetAllCharacters())
                if (Home.Hostile(ch) && Home.Angry(ch)
                    && Vector3.Distance(ch.transform.position, p.transform.position) < CalmNear)
                    return false;
            return true;
        }

        private static void Try(Player p, bool munin)
        {
            if (p == null || p.IsDead()) return;
            var item = RavenSeat.On(p, munin);
            // A null item means that raven is not on the shoulder. A non-null WhyNot means it may
            // not perch now.
            if (item == null || Perches.WhyNot(p, munin, out _) != null) return;
            if (!Calm(p)) return;
            if (!Outing.ReadyRaven(p, munin)) return;
            if (Victim.Busy || Bonds.Visiting) return; // один по раз: полювання чи розмова швидша

            long pid = p.GetPlayerID();
            PerchView best = null;
            int bestSeat = -1;
            // The bar starts just below FriendAt, so a friendship equal to FriendAt qualifies.
            // Each pick raises the bar, so the highest friendship wins and ties keep the first
            // found.
            float bestFriend = Bonds.FriendAt - 0.01f;
            foreach (var v in PerchView.All)
            {
                // Skips invalid views, spot views and views with no free seat.
                if (v == null || !v.Valid || v.IsSpot || v.FreeSeat() < 0) continue;
                if (Vector3.Distance(v.transform.position, p.transform.position) > Reach) continue;
                for (int i = 0; i < v.Count; i++)
                {
                    var o = v.At(i);
                    // Skips empty seats, this player's own ravens and occupants without an id.
                    if (o == null || o.Pid == pid || o.Rid.Length == 0) continue;
                    if (Home.Hunting(v, i)) continue;       // ще летить — не встигне в гості
                    if (!v.Settled(i)) continue;
                    if (!Bonds.Stored(item, o.Rid, out float f, out _) || f <= bestFriend) continue;
                    best = v; bestSeat = i; bestFriend = f;
                }
            }
            if (best == null) return;

            var host = best.At(bestSeat);
            int seat = best.FreeSeat();
            // The visit is recorded before Sit so that Landed can match the landing to it by view.
            _visit[munin ? 1 : 0] = new Visit
            {
                Munin = munin, View = best, HostSeat = bestSeat, HostRid = host.Rid,
                HostMunin = host.Munin, Owner = host.Name, Since = Time.time, HostPid = host.Pid
            };
            Perches.Sit(p, best, munin, seat, VisitMode);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("{0} полетів у гості до {1} гравця {2}.", Plugin.RavenName(munin), Plugin.RavenNameGen(host.Munin), host.Name),
                0, RavenItem.Icon(munin));
        }

        internal static void Landed(bool munin, PerchView v, int seat, string token)
        {
            var vi = _visit[munin ? 1 : 0];
            // Landings on any other view are ignored.
            if (vi == null || vi.View != v) return;
            vi.Seat = seat; vi.Token = token;
            // The stay of 60 to 120 seconds is counted from the landing, not from the departure.
            vi.Until = Time.time + Random.Range(StayMin, StayMax);
        }

        private static void Run(Player p, int k)
        {
            var vi = _visit[k];
            var item = p != null ? RavenSeat.On(p, vi.Munin) : null;
            // If no landing is reported within 8 seconds, the visit is dropped without a recall.
            if (vi.Token == null) { if (Time.time - vi.Since > 8f) _visit[k] = null; return; } // синку не дали
            // The visit ends silently if the raven is no longer on the shoulder, is not perched,
            // or its view is gone.
            if (item == null || !Perches.On(item) || vi.View == null || !vi.View.Valid)
            { _visit[k] = null; return; } // зірвався, риба, зникло — без гостина
            var host = vi.View.At(vi.HostSeat);
            // The host counts as present only while the same raven id still holds the host seat.
            bool still = host != null && host.Rid == vi.HostRid;

            // Talk runs at most once per visit, and only after the guest's seat has settled.
            if (still && !vi.Talked && vi.View.Settled(vi.Seat))
            {
                vi.Talked = true;
                Talk(p, vi, item, host);
            }

            if (Time.time < vi.Until && still) return;

            // Додому.
            _visit[k] = null;
            // The raven is always recalled quietly. The spoken return comes later from Back, and
            // only for visits that talked.
            Perches.CallQuiet(p, item, vi.Munin);
            if (vi.Talked && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(Back(p, vi.Munin, vi.Owner, vi.HostPid, vi.HostMunin));
        }

        private static string HostName(Visit vi, Perches.Occupant host, Player owner)
        {
            // Name order is the online owner's nickname for the raven, then the cached nickname
            // for that seat, then the default raven name.
            if (owner != null) return Nicks.Name(owner, host.Munin);
            var cached = Home.Cache(vi.View, vi.HostSeat);
            var nick = cached != null ? Nicks.Current(cached) : null;
            return nick == null ? Plugin.RavenName(host.Munin) : nick.Name;
        }

        private static void Talk(Player p, Visit vi, ItemDrop.ItemData item, Perches.Occupant host)
        {
            var owner = PerchView.PlayerOf(host.Pid);
            string ghost = Nicks.Name(p, vi.Munin);
            string hostName = HostName(vi, host, owner);

            string h = null, a = null;
            // When the host's owner is online, PerchVisit may supply both lines. Otherwise only
            // the stored friendship for the host id grows by TalkGain.
            if (owner != null) Bonds.PerchVisit(p, vi.Munin, owner, host.Munin, host.Level, out h, out a);
            else Bonds.Bump(item, host.Rid, Bonds.TalkGain); // вівтар зник — яка б та ні була, сам сикне

            // If either line is missing, both are rebuilt from phrase sources, and the reply stays
            // null when there is no plugin instance.
            if (string.IsNullOrEmpty(h) || string.IsNullOrEmpty(a))
            {
                h = Satiety.Say(p, vi.Munin, "guest_hello", "host", hostName, "friend", host.Name);
                a = Plugin.Instance != null
                    ? Composer.ComposePerch(Plugin.Instance.PhraseDir, host.Munin, "guest_reply", host.Level,
                        host.Name, host.Female, new Dictionary<string,string> { { "friend", p.GetPlayerName() } }, host.Voice)
                    : null;
            }

            var lines = new List<TalkBubble.Line>();
            if (!string.IsNullOrEmpty(h)) lines.Add(new TalkBubble.Line { Munin = vi.Munin, Text = h, Name = ghost, To = hostName });
            if (!string.IsNullOrEmpty(a)) lines.Add(new TalkBubble.Line { Munin = host.Munin, Text = a, Name = hostName, To = ghost });
            if (lines.Count > 0)
            {
                // І гостю свою бульбашку скласти — перелета без купи не скажувала.
                TalkBubble.PlayAt(vi.View, lines, true);
                // The exchange plays locally and is also sent with the view's Id, so other players
                // can see it.
                Perches.SendTalk(vi.View.Id, lines);
            }
        }

        private static IEnumerator Back(Player p, bool munin, string owner, long hostPid, bool hostMunin)
        {
            // With BackLine 4, the remark comes 7 seconds after the recall.
            yield return new WaitForSeconds(BackLine + 3f);
            // Gives up if the player is gone or dead, or the raven is not back on the shoulder.
            if (p == null || p.IsDead() || RavenSeat.On(p, munin) == null) yield break;
            // Іноді — про вівтар і його господаря, коли він ще поруч.
            var host = PerchView.PlayerOf(hostPid);
            // When the host player can be found, there is a 60% chance of a tale about them.
            // Otherwise the line falls back to a generic return phrase.
            string line = host != null && Random.value < 0.6f
                ? Bonds.PerchTale(p, munin, host, hostMunin) : null;
            if (string.IsNullOrEmpty(line)) line = Satiety.Say(p, munin, "guest_back", "friend", owner);
            if (!string.IsNullOrEmpty(line)) RavenSkills.SayFromShoulder(p, munin, line);
        }

        /// <summary>
        /// Drops both visits without recalling the ravens, and sets both schedules so the next Tick
        /// rebuilds them.
        /// </summary>
        internal static void Reset() { _visit[0] = _visit[1] = null; _next[0] = _next[1] = -1f; }
    }
}
