using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex {
    // Who is here when nobody can see it change. This keeps a character
    // where their file says they live - made there the first time the server
    // looks, moved back when their home changes.
    //
    // Nothing moves while anyone can see the difference, and what moves is
    // owned by the server before it moves.
    //
    //   [person varu]
    //   npc: varu_town                 NpcDb id - defaults to the person's name
    //   live: staryj_fort              first line whose condition holds wins
    //   live: klinika spawn gospital   optional spawn and bed points
    //   after: ch2-done                optional Story.Cond; default - always eligible
    //   spot: varu_in_fort A=player    where they stand
    //   carry: ice quest               item to keep in hand
    internal static class StoryPeople {
        internal const string Kind = "people";
        static float _next;
        static List<Person> _all;

        internal sealed class Home {
            public string At = "";
            public string Spawn = "";     // where a new body is put
            public string Bed = "";       // where they lie down at night
            public string When = "";      // the condition under it
        }
        internal sealed class Person {
            public string Id = "";
            public string Npc = "";               // NpcDb id to make if missing
            public string File = "";
            public readonly List<Home> Homes = new List<Home>(); // first line whose condition holds is wanted
            public readonly List<StoryLife.Spot> Spots = new List<StoryLife.Spot>();
            public string After = "";             // when they're there at all
            public StoryProps.Ask Carry;
            // When the home was first seen to be watched - the body gets a while to turn up on its own before one is made.
            public float BornWait = -1f;
            // Why nothing is being done, if something isn't.
            public string Why = "";
            // The first home whose condition holds
            internal Home Now { get { foreach (var h in Homes)
                if (h.When.Length == 0 || StoryCond.Holds(null, h.When,
                    s => Story.Log("people: " + Id + ": live … when " + s), true)) return h; return null; } }
        }
        internal static List<Person> All { get { if (_all == null) Load(); return _all; } }
        internal static void Reload() { _all = null; }

        static void Load() {
            StoryTrackConds.Register();
            _all = new List<Person>();
            foreach (var f in StoryFiles.All(Kind))
                Parse(f.Key, f.Value);
            Story.Log("people: " + _all.Count + " read");
        }
        static void Parse(string file, string text) {
            Person cur = null;
            foreach (var line in StoryFiles.Lines(text)) {
                string s = line.Value;
                int n = line.Key;
                if (s.StartsWith("[person ") && s.EndsWith("]")) {
                    // "[person " is 8 characters, so Substring(8, Length - 9) drops it and the
                    // closing "]"; "[person varu]" gives "varu".
                    cur = new Person { Id = s.Substring(8, s.Length - 9).Trim(), File = file };
                    // The NpcDb id defaults to the person's id until an "npc:" line sets it.
                    cur.Npc = cur.Id;
                    _all.Add(cur);
                    continue;
                }
                // The split is at the first colon only, so a value may itself contain colons.
                int c = s.IndexOf(':');
                // A line before any header, with no colon, or starting with a colon is logged and
                // skipped; reading goes on.
                if (cur == null || c <= 0) { Story.Log("people: " + file + ":" + n + ": не розумію «" + s + "»"); continue; }
                string k = s.Substring(0, c).Trim(), v = s.Substring(c + 1).Trim();
                switch (k) {
                    case "npc": cur.Npc = v; break;
                    // Homes keep file order, which is the order Now tries them in.
                    case "live": cur.Homes.Add(HomeOf(v)); break;
                    case "after": cur.After = v; break;
                    case "spot": { string why;                      // see StoryLife.Parse
                            var sp = StoryLife.Parse(v, out why);
                            if (sp != null) cur.Spots.Add(sp); else Story.Log("people: " + file + ":" + n + ": " + why);
                            break; }
                    case "carry": { string why; cur.Carry = StoryProps.ReadCarry(v, out why); // what is in hand
                            if (cur.Carry == null) Story.Log("people: " + file + ":" + n + ": " + why); break; }
                    default: Story.Log("people: " + file + ":" + n + ": невідоме поле «" + k + "»"); break;
                }
            }
        }
        static Home HomeOf(string v) {
            var h = new Home();
            // Everything after the first " when " is the condition, so its words never reach the
            // token split below.
            int w = v.IndexOf(" when ", StringComparison.Ordinal);      // last of all, so the condition is kept whole
            if (w >= 0) { h.When = v.Substring(w + 6).Trim(); v = v.Substring(0, w); }
            // Tokens after the place name are read as key-value pairs. "klinika spawn gospital"
            // gives At = klinika and Spawn = gospital; unknown keys and a lone trailing word are
            // ignored.
            var ts = v.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            h.At = ts.Length > 0 ? ts[0] : "";
            for (int t = 1; t + 1 < ts.Length; t += 2) {
                if (ts[t] == "spawn") h.Spawn = ts[t + 1];
                else if (ts[t] == "bed") h.Bed = ts[t + 1];              // where they lie down at night
            }
            return h;
        }

        internal static void ServerTick() {
            // Runs only on the server, once the world systems exist, and no sooner than _next.
            if (Time.time < _next || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZoneSystem.instance == null)
                return;
            bool waiting = false;
            // An exception for one person is logged and the rest are still kept.
            foreach (var p in All) { try { Keep(p); } catch (Exception e) { Story.Log("people: " + p.Id + ": " + e.Message); } waiting |= p.Why.Length > 0; }
            // While anyone waits, the next look comes in Soon (2 s) instead of Every (15 s).
            _next = Time.time + (waiting ? Soon : Every);
        }
        /// <summary>
        /// Logs only when the reason changes, so a repeating wait is not written every tick.
        /// </summary>
        static void Why(Person p, string why) { if (why == p.Why) return; p.Why = why; if (why.Length > 0) Story.Log("people: " + p.Id + " waits — " + why); }
        static void Keep(Person p) {
            ZDO z = null;
            // Bodies tagged "stage" belong to staging and are never counted as the person.
            foreach (var o in NpcCensus.Of("RavenWatch_npc_human")) if (o != null && o.GetString(Npcs.KId, "") == p.Npc && o.GetString(Npcs.KTag, "") != "stage") {
                if (z == null) z = o;
                // twins: a resident one is kept over one that isn't
                else { var lose = o; if (!z.GetBool(NpcResident.KResident, false) && o.GetBool(NpcResident.KResident, false)) { lose = z; z = o; } Own(lose); ZDOMan.instance.DestroyZDO(lose); Story.Log("people: a second " + p.Id + " taken away"); }
            }
            // "after" gates only making a body; a body already in the world is still kept at home
            // when it fails.
            if (z == null && p.After.Length > 0 && !StoryCond.Holds(null, p.After,
                s => Story.Log("people: " + p.Id + ": after " + s), true)) { Why(p, "not yet in the world: after " + p.After); return; }
            var at = p.Now; if (at == null || at.At.Length == 0) { Why(p, "no «live:» in " + p.File); return; }
            string lost = StoryWhere.Standing(at.At, out Vector3 home, out ZDO _, out Loc ch);     // where the home is
            if (lost != null) { Why(p, lost); return; }
            Vector3 spawn;
            // With no spawn, or one that cannot be found, the body goes 2.5 m aside from the home.
            if (at.Spawn.Length == 0 || StoryWhere.Standing(at.Spawn, out spawn, out _, out _) != null) spawn = home + Aside(ch, home);  // the same, put out aside
            else { var d = home - spawn; d.y = 0; if (d.sqrMagnitude > 1) spawn += d.normalized * 1.2f; }                                        // a step toward the home
            ZDO bed = null;
            // A bed that cannot be found is treated as no bed.
            if (at.Bed.Length > 0 && StoryWhere.Standing(at.Bed, out Vector3 bp, out bed, out Loc _b) != null) bed = null;   // where they lie down at night
            if (z == null) {
                // Someone can still be there: the body may turn up on its
                // own, so it is waited for inside Born; past that they are
                // made anyway.
                if (!Unseen0(spawn, Born)) {
                    // The first watched tick starts the clock; after BornWait (8 s) the body is
                    // made even if someone is still within Born (40 m).
                    if (p.BornWait < 0) p.BornWait = Time.time;
                    if (Time.time - p.BornWait < BornWait) { Why(p, "someone within " + Born + " m of its home"); return; }
                }
                // Reset so a later wait starts fresh.
                p.BornWait = -1;
                int hash = StringExtensionMethods.GetStableHashCode("RavenWatch_npc_human");
                // The body is made 0.5 m above the spot.
                z = ZDOMan.instance.CreateNewZDO(spawn + Vector3.up * 0.5f, hash);
                z.Persistent = true; z.SetPrefab(hash);
                z.Set(Npcs.KId, p.Npc);
                NpcLocker.Put(z, NpcLevers.KVars, "protected=1");
                NpcKit.Mark(z);
                Live(z, home, bed);
                NpcCensus.Added(z);
                Why(p, "");
                Story.Log("people: " + p.Id + " made at " + at.At + " (" + Mathf.RoundToInt(spawn.x) + "," + Mathf.RoundToInt(spawn.z) + ")" + (at.Bed.Length > 0 ? (bed != null ? ", its bed found" : ", its bed not found") : ""));
                return;
            }
            // A body whose recorded home lies within Moved (6 m) of the wanted home is left where
            // it is.
            if (Utils.DistanceXZ(z.GetVec3(NpcRules.KHome, z.GetPosition()), home) < Moved) { Why(p, ""); return; }
            // Moving needs nobody within Unseen (150 m) of either the body or the new spot, so no
            // one sees it jump.
            if (!Unseen0(z.GetPosition(), Unseen) || !Unseen0(spawn, Unseen)) { Why(p, "someone within " + Unseen + " m of it or of its new home"); return; }
            // a body run by a peer is left alone
            if (NpcStray.RunByPeer(z)) { Why(p, "its body is still loaded here — it moves once its land is let go"); return; }
            // a body loaded right here is refused too
            if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(z.m_uid) != null) { Why(p, "its body is still loaded here — it moves once its land is let go"); return; }
            // The body is taken over before its position and home are written.
            Own(z);
            z.SetPosition(spawn + Vector3.up * 0.5f);
            Live(z, home, bed);
            Why(p, "");
            Story.Log("people: " + p.Id + " moved to " + at.At);
        }
        /// <summary>
        /// Marks the body as resident, sets its home and settle time, records the bed or none, and
        /// clears KHeart.
        /// </summary>
        static void Live(ZDO z, Vector3 home, ZDO bed) {
            z.Set(NpcResident.KResident, true);
            z.Set(NpcRules.KHome, home);
            NpcLocker.Put(z, NpcResident.KSettledAt, (long)NpcRescue.Now);
            NpcResident.SetBed(z, bed != null ? bed.m_uid : ZDOID.None);
            NpcKit.SetRef(z, NpcResident.KHeart, ZDOID.None);
        }
        // 2.5 m out from the home, toward the place's anchor
        static Vector3 Aside(Loc loc, Vector3 from) {
            // No anchor, or an anchor within 1 m, falls back to world forward.
            var dir = loc != null && loc.Anchor(out var pos, out var rot) ? pos - from : Vector3.zero;
            dir.y = 0; dir = dir.sqrMagnitude > 1 ? dir.normalized : Vector3.forward;
            return dir * 2.5f;
        }
        // whether no character stands within far of that spot
        static bool Unseen0(Vector3 p, float far) {
            foreach (var other in ZNet.instance.GetAllCharacterZDOS())
                if (other != null && Utils.DistanceXZ(other.GetPosition(), p) < far) return false;
            return true;
        }

        /// <summary>
        /// An empty only lists everyone; otherwise only the person with that id is listed.
        /// </summary>
        internal static string Describe(Player player, string only) {
            if (ZDOMan.instance == null) return "Нема світу.";
            var sb = new System.Text.StringBuilder("Люди сюжету (" + All.Count + "):");
            foreach (var p in All) {
                if (only.Length > 0 && p.Id != only) continue;
                var at = p.Now;
                sb.Append("\n").Append(p.Id).Append(" (").Append(p.File).Append("): живе ").Append(at != null ? at.At + (at.When.Length > 0 ? " (бо " + at.When + ")" : "") : "—");
                int n = 0;
                foreach (var o in NpcCensus.Of("RavenWatch_npc_human")) if (o != null && o.GetString(Npcs.KId, "") == p.Npc && o.GetString(Npcs.KTag, "") != "stage") {
                    n++;
                    var pos = o.GetPosition(); var h = o.GetVec3(NpcRules.KHome, pos);
                    sb.Append("\n  стоїть ").Append(Mathf.RoundToInt(pos.x)).Append(",").Append(Mathf.RoundToInt(pos.y)).Append(",").Append(Mathf.RoundToInt(pos.z))
                        .Append(" — ").Append(Mathf.RoundToInt(Vector3.Distance(pos, player.transform.position))).Append(" м від тебе; дім ")
                        .Append(Mathf.RoundToInt(h.x)).Append(",").Append(Mathf.RoundToInt(h.z)).Append(" (").Append(Mathf.RoundToInt(Utils.DistanceXZ(pos, h))).Append(" м від нього)")
                        .Append("; тіло ").Append(ZNetScene.instance != null && ZNetScene.instance.FindInstance(o.m_uid) != null ? "завантажене тут" : "не завантажене тут")
                        .Append("; мешканець ").Append(o.GetBool(NpcResident.KResident, false) ? "так" : "ні");
                }
                // A client sees only loaded bodies, so "none" there may not mean none in the
                // world.
                if (n == 0) sb.Append("\n  у світі нема").Append(ZNet.instance != null && !ZNet.instance.IsServer() ? " (ти не сервер — видно лише завантажене)" : "");
                sb.Append("\n  чекає: ").Append(p.Why.Length > 0 ? p.Why : "нічого");
            }
            foreach (var l in Locs.All) if (l.Follow != null && l.Built)             // which state each place is in now
                sb.Append("\n").Append(l.Title).Append(": ").Append(l.WordOf(LocState.StateOf(l))).Append(LocState.ShutOf(l) ? " (зміна чекає за кадром)" : "");
            return sb.ToString();
        }
        static void Own(ZDO z) { if (z.GetOwner() != ZDOMan.GetSessionID()) z.SetOwner(ZDOMan.GetSessionID()); }
        /// <summary>
        /// Seconds for Every, Soon and BornWait; metres for Unseen, Born and Moved.
        /// </summary>
        internal static float Every = 15, Soon = 2, Unseen = 150, Born = 40, BornWait = 8, Moved = 6;
    }
}
