using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // The rings pick with the mouse: the screen is 1920×1080, points are from the bottom left.
    [Collection("game")]
    public sealed class RingTests
    {
        readonly Game _g;
        public RingTests(Game g) { _g = g; }

        // Both ravens on the shoulder (the rings' two-wing layout), strong, fed, rested, nothing open.
        void Both()
        {
            if (Trust.Worn(false) == null) _g.Type("raven give hugin", "/use RavenWatch_Hugin");
            if (Trust.Worn(true) == null) _g.Type("raven give munin", "/use RavenWatch_Munin");
            _g.Type("raven trust h 1", "raven trust m 1", "raven power h 100", "raven power m 100", "raven sat 100 hugin", "raven sat 100 munin", "raven ready", "/wait 20");
            if (RavenBook.IsOpen) RavenBook.Close();
            if (OrdersMenu.IsOpen) OrdersMenu.CloseNow();
            Player.m_localPlayer.SetHoverObject(null);
        }

        [Fact] // Hugin's "Поруч" sits at 86° on the inner row (r 196), right of the centre (960, 560)
        public void OrdersRing_PointAndClick_FliesBeside()
        {
            Both();
            try
            {
                var o = _g.Type("/key J", "/mouse 1156 574");
                Assert.Contains("<b>Хугін: Поруч</b>", o);
                o = _g.Type("/mouse click", "/wait 1");
                Assert.Contains("[corner] Хугін: Лети поруч", o);
                Assert.Equal(1, Orders.Of(Player.m_localPlayer, false));
                Assert.False(OrdersMenu.IsOpen);
            }
            finally { Orders.ReturnQuiet(Player.m_localPlayer, false); _g.Type("/mouse 0 0"); }
        }

        [Fact] // Hugin's thought sits at 69° on the inner row
        public void GiftsCircle_PointAndClick_CastsTheThought()
        {
            Both();
            try
            {
                var o = _g.Type("/key Q", "/mouse 1143 630", "/mouse click", "/wait 2");
                Assert.Contains("<b>Хугін: Думка</b>", o);
                Assert.Contains("[screen] text: <b><color=#6EC1FF>Хугін</color>", o);   // his speech card
                Assert.True(RavenSkills.LeftOf("thought") > 0f);
            }
            finally { _g.Type("/mouse 0 0"); }
        }

        [Fact] // Six entries, one per 60° from the top at r 140 round (960, 540); "Накази" opens its own four
        public void NpcRing_PickOrders_ThenStay()
        {
            try
            {
                _g.Type("raven npc removeall", "raven npc spawn poselenets", "/wait 2", "/look RavenWatch_npc", "/key E", "/wait 1",
                    "/click Живи на моїй базі й працюй зі мною.", "/wait 1", "/click Ходімо зі мною.", "/wait 1", "/key Escape");
                var o = _g.Type("/look RavenWatch_npc", "/key Q", "/wait 1", "/mouse 1081 610", "/mouse click", "/mouse 1100 540");
                Assert.True(NpcMenu.IsOpen);
                Assert.Contains("За мною | За мною | Стій | Стій | Сядь | Сядь | Туди", o);
                Assert.Contains("[screen] Text: Стій", o);
                o = _g.Type("/mouse click", "/wait 1", "raven npc list");
                Assert.False(NpcMenu.IsOpen);
                Assert.Contains("мій · Order › stay", o);
            }
            finally { _g.Type("/mouse 0 0", "/key Escape", "/look", "raven npc removeall"); }
        }
    }
}
