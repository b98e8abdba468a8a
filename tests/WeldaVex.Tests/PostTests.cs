using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // Raven post through the book's mail corner and its popup, to a joined player (his client played with /as).
    [Collection("game")]
    public sealed class PostTests
    {
        readonly Game _g;
        public PostTests(Game g) { _g = g; }

        static Player P => Player.m_localPlayer;
        static Player Other(string name) => Player.GetAllPlayers().First(o => o.GetPlayerName() == name);

        // Our shoulders and raven goods emptied, what we get got, Hugin seated at that trust, the player joined beside us, and the book's post popup addressed to him.
        string Open(string name, int trust, string kind, params string[] get)
        {
            Game.Run(() =>
            {
                foreach (var m in new[] { false, true }) Post.Back(P, m, null);   // no trip or mail of an earlier test left waiting
                Post.Reset(); Post.AskedAt = -100f;
                Game.NoRavens();
                if (RavenBook.IsOpen) RavenBook.Close();
            });
            _g.Type(get);
            _g.Type("raven ready", "raven give hugin", "/use RavenWatch_Hugin", "/wait 2", "raven trust hugin " + trust, "/wait 10", "/join " + name);
            return _g.Type("raven book", "/click Mail", "/wait 3", "/click " + kind, "/click змінити", "/click " + name);
        }

        // His client's frames, with ours between them (his answers reach us, ours reach him).
        string His(string name, int seconds) => string.Concat(Enumerable.Range(0, seconds / 2).Select(_ => _g.Type("/as " + name + " /wait 2", "/wait 0.05")));

        void Leave(string name) => _g.Type("/leave " + name);

        [Fact]
        public void ALetter_WrittenInTheBooksPost_ReachesTheJoinedPlayer()
        {
            try
            {
                var o = Open("Eirik", 2, "Лист", "/spawn Coins 50", "/buy RavenWatch_Letter") + _g.Type("/type Привіт, Ейріку!", "/click Відправити");
                Assert.Contains("[centre] Хугін полетів із листом до Eirik.", o);
                Assert.Equal(0, P.GetInventory().GetAllItems().Count(i => i.m_dropPrefab?.name == RavenItem.LetterPrefab));
                o = His("Eirik", 40);
                Assert.Contains("[screen] Text: ЛИСТ · RAGNAR", o);
                Assert.Contains("[screen] Text: Привіт, Ейріку!", o);
                _g.Type("/as Eirik /click Скласти");
            }
            finally { Leave("Eirik"); }
        }

        [Fact]
        public void AParcel_PutInTheParcelBox_IsCarriedToTheJoinedPlayer()
        {
            try
            {
                var o = Open("Leif", 3, "Посилка", "/spawn Amber 1") + _g.Type("/click Покласти річ", "/move Amber", "/key Tab", "/wait 2", "/click Відправити");
                Assert.Contains("[centre] Хугін полетів із посилкою до Leif.", o);
                Assert.Null(Post.ParcelOf(P));
                Assert.Contains("[Leif] [centre] Посилка від Ragnar: ", His("Leif", 40));
                Assert.DoesNotContain("[host] no Amber in the bag", _g.Type("/as Leif /use Amber"));   // in his own bag, on his client
            }
            finally { Leave("Leif"); }
        }

        [Fact] // Refusal: the parcel box takes only small things
        public void AParcelBox_RefusesATool()
        {
            try
            {
                var o = Open("Sven", 3, "Посилка", "/spawn Hammer") + _g.Type("/click Покласти річ", "/move Hammer", "/key Tab", "/wait 2");
                Assert.Contains("Зброю, обладунки й знаряддя ворон не понесе — лише дрібні речі.", o);
                Assert.Null(Post.ParcelOf(P));
                _g.Type("/click Скасувати");
                Game.Run(() => RavenBook.Close());
            }
            finally { Leave("Sven"); }
        }

        [Fact] // Refusal
        public void AParcel_WithARavenAtTrustTwo_IsRefusedInThePopup()
        {
            try
            {
                var o = Open("Ulf", 2, "Посилка") + _g.Type("/click Відправити");
                Assert.Contains("Посилку — з 3-го рівня довіри.", o);
                Assert.DoesNotContain("полетів із посилкою", o);
                _g.Type("/click Скасувати");
                Game.Run(() => RavenBook.Close());
            }
            finally { Leave("Ulf"); }
        }
    }
}
