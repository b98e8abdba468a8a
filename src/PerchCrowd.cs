using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // When several occupied perches stand close together, the birds on them talk as one crowd
    // instead of each perch talking alone.
    //
    // Only the perch with the lowest id decides, so two birds that landed half a second apart
    // do not each start a talk.  The chosen lines are sent to the other players so they see
    // the same talk.
    internal static class PerchCrowd
    {
        // How close perches have to be to count as one crowd.
        internal static float Range = 12f;

        // Most perches that take part in one crowd.
        internal const int MaxPerches = 3;

        // Most birds that take part in one crowd talk.
        internal const int MaxRavens = 4;

        // Chance that a crowd of several players lets one player's hugin and muninn talk as a
        // pair instead of the whole crowd talking.
        internal static float PairAlone = 0.35f;

        // How often a crowd met warm by a fire talks about it rather than greeting.
        internal static float Warm = 0.5f;

        // Crowds that have already greeted each other; next time they chat as friends.
        private static readonly HashSet<string> Greeted = new HashSet<string>();

        private sealed class Bird
        {
            public PerchView View;
            public int Seat;
            public Perches.Occupant O;
            public GameObject Go;
        }

        private const string Rpc = "RavenWatch_PerchCrowd";

        // ------------------------------------------------------------- local

        // True means the crowd talked, so the perch says nothing on its own.
        internal static bool Try(PerchView v)
        {
            // Only the owner of a real perch decides. Spots never start a crowd talk.
            if (v == null || !v.Owner || v.IsSpot) return false;
            if (Plugin.Instance == null) return false;
            // A dedicated server shows no bubbles, so it never starts a talk.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return false;

            var cluster = Cluster(v);
            // Only the leading perch goes on. Every other perch in the crowd returns false and
            // stays quiet this time.
            if (cluster.Count == 0 || cluster[0] != v) return false;

            bool someone = false;
            foreach (var p in cluster)
                if (TalkBubble.PlayingAt(p)) return false;                     // already talking
                else if (p.SomeoneNear()) someone = true;
            if (!someone) return false;                                        // nobody to talk to

            var birds = new List<Bird>();
            foreach (var p in cluster)
                for (int i = 0; i < p.Count; i++)
                    if (p.CalmAt(i)) birds.Add(new Bird { View = p, Seat = i, O = p.At(i), Go = p.BirdAt(i) });
            if (birds.Count < 2) return false;

            var pids = new List<long>();
            foreach (var b in birds) if (!pids.Contains(b.O.Pid)) pids.Add(b.O.Pid);

            // With one player there is no mixed talk. Either that player's pair talks or the crowd
            // stays quiet.
            if (pids.Count == 1)
            {
                Bird h, m;
                return FindPair(birds, out h, out m) && PairTalk(v, cluster, h, m);
            }

            // With several players, now and then one player's own pair talks instead of the
            // whole crowd.
            Bird alone1, alone2;
            // The chance is rolled first, so a pair is only searched for when the roll succeeds.
            // If the pair talk fails, the mixed talk is tried next.
            if (UnityEngine.Random.value < PairAlone && FindPair(birds, out alone1, out alone2)
                && PairTalk(v, cluster, alone1, alone2)) return true;

            if (!Mixed(v, cluster, birds)) return false;

            return true;
        }

        // Occupied perches within reach, led by the one with the lowest id, then nearest first.
        private static List<PerchView> Cluster(PerchView v)
        {
            var all = new List<PerchView>();
            foreach (var p in PerchView.All)
                if (p != null && p.Valid && !p.IsSpot
                    && Vector3.Distance(p.transform.position, v.transform.position) <= Range && p.Taken())
                    all.Add(p);
            // all[0] becomes the lowest id in reach and is the leader of the crowd.
            all.Sort((a, b) => Order(a.Id, b.Id));

            // The perch with the lowest id decides, so two birds landing half a second apart do
            // not each start a talk.
            if (!all.Contains(v)) return new List<PerchView>();

            var outv = new List<PerchView> { all[0] };
            var rest = all.FindAll(p => p != all[0]);
            rest.Sort((a, b) => Vector3.Distance(a.transform.position, all[0].transform.position)
                .CompareTo(Vector3.Distance(b.transform.position, all[0].transform.position)));
            for (int i = 0; i < rest.Count && outv.Count < MaxPerches; i++) outv.Add(rest[i]);
            // Only MaxPerches perches are kept, nearest to the leader first, so v may be cut even
            // when it is in reach.
            if (!outv.Contains(v)) return new List<PerchView>();
            return outv;
        }

        private static int Order(ZDOID a, ZDOID b)
        {
            int u = a.UserID.CompareTo(b.UserID);
            return u != 0 ? u : a.ID.CompareTo(b.ID);
        }

        // A hugin and a muninn that belong to the same player.
        private static bool FindPair(List<Bird> birds, out Bird h, out Bird m)
        {
            h = m = null;
            foreach (var a in birds)
            {
                if (a.O.Munin) continue;
                var b = birds.Find(x => x.O.Munin && x.O.Pid == a.O.Pid);
                if (b != null) { h = a; m = b; return true; }
            }
            return false;
        }

        // A pair on this perch talks through the perch itself; a pair spread over several
        // perches is played as a crowd.
        private static bool PairTalk(PerchView v, List<PerchView> perches, Bird h, Bird m)
        {
            // Only when both birds sit on v can the perch play the pair by itself.
            return h.View == v && m.View == v ? v.PairTalk(h.O, m.O) : Pair(v, perches, h, m);
        }

        private static bool Pair(PerchView v, List<PerchView> perches, Bird h, Bird m)
        {
            var lines = v.PairLines(h.O, m.O);
            if (lines == null) return false;
            var who = PerchView.PlayerOf(h.O.Pid);
            var by = new List<int>();
            var to = new List<int>();
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                // The indexes follow the bird list { h, m }: 0 is the hugin and 1 is the muninn. A
                // line spoken by the muninn is addressed to the hugin, and the other way round.
                var s = l.Munin ? m : h;
                var t = l.Munin ? h : m;
                l.Bird = s.Go;
                l.ToBird = t.Go;
                l.Owner = who;
                lines[i] = l;
                by.Add(l.Munin ? 1 : 0);
                to.Add(l.Munin ? 0 : 1);
            }
            Play(perches, new List<Bird> { h, m }, lines, by, to);
            return true;
        }

        // ------------------------------------------------------------- mixed

        // Shuffles the birds, picks up to four with at least two players among them and plays
        // one shared talk.
        private static bool Mixed(PerchView v, List<PerchView> perches, List<Bird> birds)
        {
            // This is a Fisher-Yates shuffle, so each order is equally likely and the first bird
            // picked is random.
            for (int i = birds.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                var t = birds[i];
                birds[i] = birds[j];
                birds[j] = t;
            }

            var a = birds[0];
            var b = birds.Find(x => x.O.Pid != a.O.Pid);
            if (b == null) return false;

            var who = new List<Bird> { a, b };
            foreach (var x in birds)
                if (x != a && x != b && who.Count < 4) who.Add(x);

            var names = new List<CrossTalk.Who>();
            foreach (var x in who) names.Add(WhoOf(x));

            // A warm crowd may talk about the fire; a crowd that met before chats as friends.
            var key = Key(who);
            bool warm; int dark; v.Env(out warm, out dark);
            // Fire talk needs warmth, a dark value of at least 5 and a passed roll. Otherwise a
            // crowd already in Greeted chats as friends, and any other crowd greets.
            string mood = warm && dark >= 5 && UnityEngine.Random.value < Warm ? "fire"
                : Greeted.Contains(key) ? "pals" : "greet";
            var said = CrossTalk.PerchMake(mood, names);
            // If no fire or friends lines can be made, the crowd falls back to a greeting. It
            // gives up only if that fails too.
            if (said == null && mood != "greet") said = CrossTalk.PerchMake("greet", names);
            if (said == null) return false;
            // This keeps the set from growing without end; after a clear, every crowd greets again
            // once.
            if (Greeted.Count > 500) Greeted.Clear();
            // A crowd is remembered only after its talk was actually made.
            Greeted.Add(key);

            var lines = new List<TalkBubble.Line>();
            var by = new List<int>();
            var to = new List<int>();
            foreach (var l in said)
            {
                var s = who[l.Who];
                var t = who[l.To];
                lines.Add(new TalkBubble.Line {
                    Munin = s.O.Munin, Text = l.Text, Name = names[l.Who].NickName,
                    To = names[l.To].NickName, Bird = s.Go, ToBird = t.Go, Owner = names[l.Who].P });
                by.Add(l.Who);
                to.Add(l.To);
            }
            Play(perches, who, lines, by, to);
            return true;
        }

        // Who a bird is in the talk.  A bird whose player is not around uses its saved nick.
        private static CrossTalk.Who WhoOf(Bird x)
        {
            var who = PerchView.PlayerOf(x.O.Pid);
            var n = new CrossTalk.Who { P = who, Munin = x.O.Munin,
                Level = Mathf.Max(1, x.O.Level), Owner = x.O.Name, Female = x.O.Female, Voice = x.O.Voice };
            if (who == null)
            {
                var cache = Home.Cache(x.View, x.Seat);
                // The saved nick is only used when the bird's player is not around. Otherwise the
                // player object is used.
                var nick = cache != null ? Nicks.Current(cache) : null;
                if (nick != null) { n.Nick = nick.Name; n.Call = nick.Call; }
            }
            return n;
        }

        // Each bird's player id and kind, sorted, so the same crowd always gives the same key.
        private static string Key(List<Bird> who)
        {
            var k = new List<string>();
            // For example, a hugin of player 7 and a muninn of player 9 give "7h,9m" in any bird
            // order. The ordinal sort keeps this key the same on every machine.
            foreach (var b in who) k.Add(b.O.Pid + (b.O.Munin ? "m" : "h"));
            k.Sort(StringComparer.Ordinal);
            return string.Join(",", k.ToArray());
        }

        // ------------------------------------------------------------- play

        private static void Play(List<PerchView> perches, List<Bird> who,
            List<TalkBubble.Line> lines, List<int> by, List<int> to)
        {
            // Every perch in the crowd is told about the lines, not only the leader.
            foreach (var p in perches) p.Talked(lines);
            var local = Player.m_localPlayer;
            bool involved = false;
            foreach (var b in who)
                if (local != null && b.O.Pid == local.GetPlayerID()) involved = true;
            TalkBubble.PlayCrowd(perches, lines, involved);
            // The talk has already played locally, so it still shows when there is no network to
            // send it over.
            if (ZRoutedRpc.instance == null) return;

            var pkg = new ZPackage();
            // The write order here must match the read order in OnTalk exactly: perches, then
            // birds, then lines.
            pkg.Write(perches.Count);
            foreach (var p in perches) pkg.Write(p.Id);
            pkg.Write(who.Count);
            foreach (var b in who)
            {
                // Birds are sent as an index into the perch list plus a seat, and the receiver
                // resolves them against perches in the same order.
                pkg.Write(perches.IndexOf(b.View));
                pkg.Write(b.Seat);
                pkg.Write(b.O.Munin);
            }
            pkg.Write(lines.Count);
            for (int i = 0; i < lines.Count; i++)
            {
                pkg.Write(by[i]);
                pkg.Write(to[i]);
                pkg.Write(lines[i].Text);
                // A missing name is sent as empty text, and the receiver turns empty back into
                // null.
                pkg.Write(lines[i].Name ?? "");
                pkg.Write(lines[i].To ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
        }

        // Listens for crowd talks sent by other players.
        internal static void Register()
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.Register(Rpc, new Action<long, ZPackage>(OnTalk));
        }

        private static void OnTalk(long sender, ZPackage pkg)
        {
            // The sender already played this talk locally before broadcasting it to everybody, so
            // its own copy is dropped here to avoid showing it twice.
            if (sender == ZDOMan.GetSessionID()) return;
            var local = Player.m_localPlayer;
            if (local == null) return;
            try
            {
                int pc = Mathf.Min(pkg.ReadInt(), MaxPerches);
                var perches = new List<PerchView>();
                for (int p = 0; p < pc; p++)
                {
                    var perch = ZNetScene.instance != null
                        ? ZNetScene.instance.FindInstance(pkg.ReadZDOID()) : null;
                    var view = perch != null ? perch.GetComponent<PerchView>() : null;
                    if (view == null || Vector3.Distance(local.transform.position,
                        view.transform.position) > 60f) return;
                    perches.Add(view);
                }
                // Only the perch that leads the crowd decides, so a talk is accepted only when
                // that perch is held by the player who sent it.
                if (perches.Count == 0 || !perches[0].HeldBy(sender)) return;

                int n = Mathf.Min(pkg.ReadInt(), MaxRavens);
                var dots = new List<GameObject>();
                bool involved = false;
                for (int b = 0; b < n; b++)
                {
                    int p = pkg.ReadInt();
                    int s = pkg.ReadInt();
                    bool munin = pkg.ReadBool();
                    // Any bird, line or index that does not match what this client sees drops the
                    // whole talk, never just that part, so every player shows the same lines or
                    // none.
                    if (p < 0 || p >= perches.Count) return;
                    var o = perches[p].At(s);
                    var dot = perches[p].BirdAt(s);
                    // Each bird must still sit where the sender said it does.
                    if (o == null || o.Munin != munin || dot == null) return;
                    if (o.Pid == local.GetPlayerID()) involved = true;
                    dots.Add(dot);
                }
                // Counts read from the package are capped before looping. A crowd holds at most
                // MaxRavens birds, and a few more lines than that are allowed.
                int lc = Mathf.Min(pkg.ReadInt(), MaxRavens + 2);
                var l = new List<TalkBubble.Line>();
                for (int i = 0; i < lc; i++)
                {
                    int by = pkg.ReadInt(), to = pkg.ReadInt();
                    string text = CrossTalk.Clean(pkg.ReadString());
                    string nick = CrossTalk.Clean(pkg.ReadString());
                    string call = CrossTalk.Clean(pkg.ReadString());
                    if (by < 0 || by >= dots.Count || to < 0 || to >= dots.Count
                        || text.Length == 0) return;
                    var who = (Perches.Occupant)null;
                    // The speaker is looked up again from the local perches instead of trusting
                    // the package, so kind and owner come from this client's own state.
                    for (int p = 0; p < perches.Count && who == null; p++)
                        for (int s = 0; s < perches[p].Count; s++)
                            if (perches[p].BirdAt(s) == dots[by])
                            {
                                who = perches[p].At(s);
                                break;
                            }
                    l.Add(new TalkBubble.Line { Munin = who != null && who.Munin, Text = text,
                        Name = nick.Length > 0 ? nick : null, To = call.Length > 0 ? call : null,
                        Bird = dots[by], ToBird = dots[to], Owner = who != null
                            ? PerchView.PlayerOf(who.Pid) : null });
                }
                // A single line is not a conversation, so nothing is shown.
                if (l.Count < 2) return;
                foreach (var p in perches) p.Talked(l);
                TalkBubble.PlayCrowd(perches, l, involved);
            }
            catch (Exception e)
            {
                // A short or malformed package throws while it is read, and the talk is skipped
                // after logging.
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Perch talk could not be read: " + e.Message);
            }
        }
    }
}
