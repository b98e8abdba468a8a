using System;
using System.IO;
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
