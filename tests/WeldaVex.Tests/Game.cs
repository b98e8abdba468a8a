using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace WeldaVex.Tests
{
    // One game for all tests: the plug-in is loaded once, as BepInEx loads it.
    public sealed class Game
    {
        static readonly object Gate = new();
        static bool _booted;

        public Game()
        {
            lock (Gate)
            {
                if (_booted) return;
                Run(() => HostStart.Boot());
                WorldVisit.Mul = 0f;   // "Ravens touch the world" at 0: no raven flies off by itself unless a test sends it
                _booted = true;
            }
        }

        // Runs typed lines through the host and returns what it printed.
        public string Type(params string[] lines) => Run(() => { foreach (var l in lines) HostStart.Line(l); });

        // Both shoulders emptied and the raven goods taken out of the bag (run inside Run).
        public static void NoRavens()
        {
            var p = Player.m_localPlayer;
            foreach (var m in new[] { false, true }) { var on = RavenSeat.On(p, m); if (on != null) RavenSeat.TakeOff(p, on, false); }
            foreach (var it in p.GetInventory().GetAllItems().ToList())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name.StartsWith("RavenWatch_")) p.GetInventory().RemoveItem(it);
        }

        // The raven given and worn (unless he is on already), trusted, awake, strong, fed (70: a stuffed one stays put) and of a
        // quirk that never keeps him away, waited onto the shoulder.
        public ItemDrop.ItemData Seat(bool munin, int trust)
        {
            var p = Player.m_localPlayer;
            var name = munin ? "munin" : "hugin";
            if (RavenSeat.On(p, munin) == null) Type("raven give " + name, "/use RavenWatch_" + (munin ? "Munin" : "Hugin"), "/wait 3");
            Type("raven trust " + name + " " + trust, "raven power " + name + " 1000", "raven sat 70 " + name[0], "raven norov " + name + " - - grumbler", "/wait 5");
            for (int k = 0; k < 30 && !Shoulder.Arrived(p, munin); k++) Type("/wait 1");
            return RavenSeat.On(p, munin);
        }

        // The clock held at that part of the day (0 midnight, 0.5 noon, 0.9 night), or let run again with null.
        public static void Clock(float? at) => Run(() => { EnvMan.instance.m_debugTimeOfDay = at != null; if (at != null) EnvMan.instance.m_debugTime = at.Value; });

        // Waits (up to 30 s) till no raven's word shows and nothing holds words back (a quieting, a fight).
        public void Quiet()
        {
            for (int i = 0; i < 30 && (RavenSpeech.Has(Player.m_localPlayer.gameObject) || Cozy.Quieted || Senses.Fight); i++) Type("/wait 1");
        }

        public static string Run(Action a)
        {
            var old = System.Console.Out;
            var w = new StringWriter();
            System.Console.SetOut(w);
            try { a(); }
            finally { System.Console.SetOut(old); }
            return w.ToString();
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }
}
