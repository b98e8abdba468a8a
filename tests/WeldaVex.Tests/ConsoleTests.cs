/*
 * Exercises console verbs typed through the shared Game fixture: the plugin's help, the shoulder
 * cells of another UI, and a Character-tab bone clip followed from keying to a joined player
 * seeing it staged. The clip test adds Bjorn to the admin list and writes a clip file, and its
 * finally undoes both, forgets the clip and puts the player back where he stood.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    [Collection("game")]
    public sealed class ConsoleTests
    {
        readonly Game _g;
        public ConsoleTests(Game g) { _g = g; }

        [Fact]
        public void Help_PrintsThePluginsOwnHelp()
        {
            var o = _g.Type("raven help");
            Assert.Contains("[console] RavenWatch, команди адміна", o);
            Assert.Contains("raven give hugin|munin|stone", o);
        }

        [Fact]
        public void Cells_SetsTheShoulderCellsOfTheOtherUi()
        {
            var o = _g.Type("raven cells 20 99 5");
            // The inputs 20 99 5 come back as size 20, outward 30 and down 5, so the outward 99 is
            // not kept as typed.
            Assert.Contains("розмір 20, назовні 30, вниз 5", o);
            Assert.Equal(20f, WeldaVex.TalmeVikShoulders.Size);
        }

        [Fact] // The Character tab's clip, keyed on a bone of the player, saved, staged, seen by a joined player
        public void CharacterTab_KeysABone_TheStagedClipIsSeenByAJoinedPlayer()
        {
            var file = Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch", "player_anims", "pose39.txt");
            var at = Vector3.zero;
            // The starting position is saved, and Bjorn goes on the admin list as remote-Bjorn
            // before he joins and runs raven stage on his client.
            Game.Run(() => { at = Player.m_localPlayer.transform.position; ZNet.instance.m_adminList.Add("remote-Bjorn"); });
            try
            {
                var o = _g.Type("raven panim", "/click · — вбудований, ще не у файлі · ⇣ — прийшов від іншого гравця", "/type pose39",
                    "/click Новий", "/click Лікоть", "/click Додати цю кістку в кліп", "/click +10", "/click +10", "/click Зберегти");
                Assert.Contains("Ліва рука | Права рука | Ліва нога | Права нога | Ключиця | Плече | ● Лікоть | Кисть", o);
                // The two +10 clicks give 20 on LeftForeArm at time 0, stored below a mode line
                // set to aim.
                Assert.Contains("mode LeftForeArm aim\n0 LeftForeArm 20 0 0", File.ReadAllText(file));
                o = _g.Type("/click Стани (правила)", "/hold W", "/wait 1", "/key Space", "/wait 0.3", "/release W", "/wait 1");
                // Holding W and jumping feeds the state rules: running on the ground shows a speed
                // from 2 to 9.9, and in the jump ground drops to 0 while air rises.
                Assert.Matches(@"speed = [2-9]\.\d   .* ground = 1\.0 ", o);
                Assert.Matches(@"ground = 0\.0   .* air = 0\.[1-9] ", o);
                _g.Type("/click Кліпи", "/click Закрити", "/join Bjorn");
                Assert.Contains("На сцені: pose39 ×1 (шар 3).", _g.Type("raven stage pose39", "/wait 3"));
                // The clip list read on Bjorn's own client must name pose39.
                Assert.Matches(@"\[Bjorn\] Кліпи: .*\bpose39\b", _g.Type("/as Bjorn raven stage"));
            }
            finally
            {
                // The stage is stopped before Bjorn leaves, and the wait lets both take effect
                // before the cleanup below.
                _g.Type("raven stage stop", "/leave Bjorn", "/wait 1");
                Game.Run(() =>
                {
                    ZNet.instance.m_adminList.Remove("remote-Bjorn");
                    File.Delete(file);
                    WeldaVex.BodyClips.Clips.Remove("pose39");
                    Player.m_localPlayer.transform.position = at;
                });
            }
        }
    }
}
