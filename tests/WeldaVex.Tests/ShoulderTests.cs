/*
 * Drives the shoulder commands through the console and checks both the replies and the state they
 * leave behind. Saved settings are read back from tuning.cfg in the BepInEx config folder,
 * live-only pose values straight from ShoulderLife and ShoulderFit, and icons from the item's
 * shared data. Each test records what it changes first and puts it back in a finally block,
 * because the tests share one running game and would otherwise inherit each other's shoulder, pose
 * and icon state.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // How the ravens sit on the shoulder (seat, lean, live poses, item icons), run through the host.
    [Collection("game")]
    public sealed class ShoulderTests
    {
        readonly Game _g;
        public ShoulderTests(Game g) { _g = g; }

        /// <summary>
        /// Read fresh on every access, so it shows whatever the last command wrote.
        /// </summary>
        static string Tuning => File.ReadAllText(Path.Combine(Paths.ConfigPath, "RavenWatch", "tuning.cfg"));

        [Fact] // Shoulder, tilt
        public void ShoulderAndTilt_SaveToTheConfig()
        {
            float sc = Shoulder.Scale, ht = Shoulder.HuginTilt, mt = Shoulder.MuninTilt;
            Vector3 off = Shoulder.Offset, rot = Shoulder.Rotation;
            try
            {
                // The shoulder numbers are scale, offset X Y Z, then rotation X Y Z, so 0.3
                // becomes offset Z and 6 becomes rotation Y. The tilt command takes Munin first,
                // which gives Munin 12 and Hugin -4.
                var o = _g.Type("raven shoulder 1.25 0.1 0.2 0.3 5 6 7", "raven tilt 12 -4");
                Assert.Contains("Ворони на плечах тепер: розмір 1.25, зсув 0.1 0.2 0.3, поворот 5 6 7", o);
                Assert.Contains("Нахил: Мунін 12°, Хугін -4° (збережено в конфіг)", o);
                var cfg = Tuning;
                Assert.Contains("Shoulder scale = 1.25", cfg);
                Assert.Contains("Shoulder offset Z = 0.3", cfg);
                Assert.Contains("Shoulder rotation Y = 6", cfg);
                Assert.Contains("Munin tilt = 12", cfg);
                Assert.Contains("Hugin tilt = -4", cfg);
            }
            finally { Game.Run(() => { Plugin.Instance.SaveShoulder(sc, off, rot); Plugin.Instance.SaveTilt(ht, mt); }); }
        }

        [Fact] // Fit, perch, legs, wings, stroke, pose: live until restart
        public void LiveVerbs_ChangeThePoseAndSayIt()
        {
            // A worn, trusted Hugin is set up first, and then the live values are captured so the
            // finally block can type them back.
            _g.Type("raven give hugin", "/use RavenWatch_Hugin", "/wait 3", "raven trust hugin 3");
            float hip = ShoulderLife.PerchHip, knee = ShoulderLife.PerchKnee, beat = ShoulderLife.FlapBeat;
            var fury = ShoulderLife.Poses["fury"];
            float fo = fury.Out, fu = fury.Up, fe = fury.Elbow;
            try
            {
                var o = _g.Type("raven fit off", "raven perch 10 20", "raven legs off", "raven wings 10 20 30", "raven stroke beat 33", "raven pose fury 1 2 3");
                Assert.Contains("Посадка по броні: вимкнено", o);
                Assert.Contains("Лапа біля шиї: стегно 10°, коліно 20°", o);
                Assert.Contains("Лапи в польоті: як у грі (вимкнено)", o);
                Assert.Contains("Крила: назовні 10°, вгору 20°, лікоть 30°", o);
                Assert.Contains("beat 33 ", o);
                Assert.Contains("fury: 1 2 3 |", o);
                Assert.False(ShoulderFit.On);
                Assert.True(ShoulderLife.TestWings && ShoulderLife.LegsOff);
                // The first pose number becomes Out, matching the echoed "fury: 1 2 3".
                Assert.Equal(1f, ShoulderLife.Poses["fury"].Out);
            }
            finally
            {
                // Fit and legs are turned back on and wings are given with no numbers, while hip,
                // knee and beat are typed back from the captured values.
                _g.Type("raven fit on", "raven legs on", "raven wings", "raven perch " + hip + " " + knee, "raven stroke beat " + beat);
                fury.Out = fo; fury.Up = fu; fury.Elbow = fe;
            }
        }

        [Fact] // Icons
        public void Icons_TakeThePlayersOwnPicture()
        {
            string file = Path.Combine(RavenItem.IconDir, "hugin.png");
            Directory.CreateDirectory(RavenItem.IconDir);
            // A picture is written as hugin.png in the icon folder, so the icons command finds the
            // player's own file for Hugin.
            File.WriteAllBytes(file, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
            try
            {
                var o = _g.Type("raven icons");
                Assert.Contains("[console] Іконки воронів з моделей: Hugin: your hugin.png;", o);
                // The icon texture's width must match the file just written rather than an icon
                // made from the model.
                Assert.Equal(1, RavenItem.Hugin.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture.width);
            }
            finally { File.Delete(file); _g.Type("raven icons"); }
        }

        [Fact] // Shoulder life: the seated raven's sit system runs, and a blow taken on the block makes him jolt
        public void SeatedRaven_JoltsAtABlockedBlow()
        {
            _g.Seat(false, 3);
            try
            {
                Assert.Contains("Хугін: сидить: ", _g.Type("raven sit"));
                // The right mouse button is held through the blow so it lands on the block. The
                // second sit report and the anim report then show the jolt, with React as the last
                // action.
                var o = _g.Type("/spawn Greydwarf", "/hold Mouse1", "/wait 1", "/blow Greydwarf 1", "/wait 0.2", "raven sit", "raven anim");
                Assert.Contains("[host] Greydwarf(Clone) hit you", o);
                Assert.Contains("«Здригається»", o);
                Assert.Contains("остання дія: React", o);
            }
            finally
            {
                _g.Type("/release Mouse1");
                Game.Run(() =>
                {
                    // The matches are copied to a list before any is destroyed, and health is
                    // refilled so the next test starts with a whole player.
                    foreach (var c in Character.GetAllCharacters().Where(c => c.name.StartsWith("Greydwarf")).ToList()) ZNetScene.instance.Destroy(c.gameObject);
                    Player.m_localPlayer.SetHealth(Player.m_localPlayer.GetMaxHealth());
                    Game.NoRavens();
                });
            }
        }
    }
}
