/*
 * Runs the raven-tree arena and the night siege through the console and through world interaction,
 * as a player would. Clear runs in the constructor, so every test starts with no errand, bind or
 * runes, empty shoulders and no open tree or nest window; the siege test calls it again on the way
 * out. Near finds the closest component of a type, Use makes the player interact with it and
 * returns the text this produced, and Kill ends foes outright instead of fighting them.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // The arena at a raven tree, the siege at a nest by night, the raven trees, run through the host.
    [Collection("game")]
    public sealed class SiegeTests
    {
        readonly Game _g;
        public SiegeTests(Game g) { _g = g; Clear(); }

        static Player P => Player.m_localPlayer;

        // No errand, no bind, no runes; both shoulders empty and no raven in the bag.
        void Clear()
        {
            // Roosting gets three seconds before the ravens are removed and the windows are closed
            // on the game side.
            _g.Type("raven errand drop", "raven bind clear", "raven runes reset", "raven roost", "/wait 3");
            Game.Run(() =>
            {
                Game.NoRavens();
                RavenBook.CloseTreeWindow(); RavenBook.CloseNestWindow();
            });
        }

        /// <summary>
        /// Components are sorted by distance to the player. First throws when no such component
        /// exists, which fails the test.
        /// </summary>
        static T Near<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>().OrderBy(c => Vector3.Distance(c.transform.position, P.transform.position)).First();

        static string Use(Component c) => Game.Run(() => P.Interact(c.gameObject, false, false));

        // What the player's blows do to the foes that match: they fall.
        static void Kill(Func<Character, bool> which) => Game.Run(() => { foreach (var c in Character.GetAllCharacters().ToList()) if (!c.IsPlayer() && !c.IsDead() && which(c)) c.SetHealth(0f); });

        [Fact]
        public void Tree_Green_TakesThePlayerToTheMeadowTreeTheServerPlaced()
        {
            var o = _g.Type("raven tree go green", "/wait 3");
            Assert.Contains("До дерева: ", o);
            Assert.DoesNotContain("{ов|ла}", o);   // the centre line is said to this player, in his form
            Assert.Equal(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(P.transform.position));
            // The player must stand more than 2000 m from the world centre in the XZ plane.
            Assert.True(new Vector2(P.transform.position.x, P.transform.position.z).magnitude > 2000f);
            Assert.True(Vector3.Distance(Near<TreeView>().transform.position, P.transform.position) < 10f);
            _g.Type("raven back");
        }

        [Fact]
        public void Tree_UnknownName_AndBindWithNoRunes_AreRefused()
        {
            Assert.Contains("Не знаю такого дерева: nosuch (green, icy, charred).", _g.Type("raven tree go nosuch"));
            Assert.Contains("raven bind make green|icy|charred <rune> <rune> [...]", _g.Type("raven bind make green"));
            Assert.Equal("", RuneBook.Of(P).Bind);
        }

        [Fact]
        public void Arena_RunesLaidOnTheRoots_WavesStood_WeaveTheBind()
        {
            _g.Type("raven tree go green", "/wait 2");
            _g.Seat(false, 3);
            var tree = Near<TreeView>();
            Use(tree.GetComponentInChildren<SeatZone>());
            _g.Type("/wait 10");
            // The rune book is opened twenty-four times before picking. The two runes clicked are
            // the first two of Heimdall's kind, found by their translated names as the buttons
            // show them.
            _g.Type(Enumerable.Repeat("raven runes open", 24).ToArray());
            var two = RuneBook.All.Where(r => r.Kind == WearKind.Heimdall).Take(2).Select(r => Lang.T(r.Name)).ToArray();
            Use(tree.GetComponentInChildren<TreeRoots>());
            var o = _g.Type("/click " + two[0], "/click " + two[1], "/click Сплести в'язь", "/wait 5");
            Assert.Contains("Арена! Встоїш 2 хвилі за 10 хв — в'язь сплететься.", o);
            Assert.True(BindArena.Running);
            // Each of the two waves is ended by killing whatever BindArena.Of picks, and then six
            // seconds let the arena move on. Every reply is added to o for the asserts below.
            for (int w = 0; w < 2; w++) { Kill(BindArena.Of); o += _g.Type("/wait 6"); }
            Assert.Contains("В'язь сплелась! Вона вже діє на тобі.", o);
            Assert.StartsWith("x~1~h.", RuneBook.Of(P).Bind);
            Assert.True(RavenBook.BindResultOpen);
            _g.Type("/click Закрити", "raven bind clear", "raven back");
            Assert.False(RavenBook.BindResultOpen);
        }

        [Fact]
        public void Siege_OfTheNestTheRavenFlewFrom_StartsInTheRingByNight_AndIsHeld()
        {
            _g.Seat(false, 3);
            _g.Type("/build RavenWatch_nest_hnizdo_odina");
            var nest = Near<NestView>();
            Use(nest.GetComponentInChildren<SeatZone>());
            _g.Type("/wait 10", "raven nest ready", "raven nest come", "/wait 15");
            Use(nest.GetComponentInChildren<NestBowl>());
            Assert.Contains("злетів у хмари до Одіна", _g.Type("/click Прийняти волю Одіна", "/wait 2"));
            Assert.Contains("Дано: golden_siege.", _g.Type("raven errand give golden_siege", "/wait 1"));
            var stake = Near<ErrandStake>();
            try
            {
                // A clock of 0.5 must be refused with the night-only message, while 0.9 is
                // accepted. Clock(null) in the finally block hands the time back.
                Game.Clock(0.5f);
                Assert.Contains("Почати облогу — лише уночі", Use(stake));
                Game.Clock(0.9f);
                var o = Use(stake) + _g.Type("/wait 10");
                Assert.Contains("Облога почалася.", o);
                Assert.Contains("Хвиля 1 з 3", o);
                // There are three waves, each ended by killing every character within 60 m of the
                // nest, with thirty seconds between them.
                for (int w = 0; w < 3; w++) { Kill(c => Vector3.Distance(c.transform.position, nest.transform.position) < 60f); o += _g.Type("/wait 30"); }
                Assert.Contains("Хвилю відбито (1 з 3).", o);
                Assert.Contains("Облогу відбито! Гніздо встояло.", o);
            }
            finally { Game.Clock(null); Clear(); }
        }
    }
}
