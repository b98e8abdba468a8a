using System.IO;
using System.Linq;
using Xunit;

namespace WeldaVex.Tests
{
    [Collection("game")]
    public sealed class BookTests
    {
        readonly Game _g;
        public BookTests(Game g) { _g = g; }

        [Fact]
        public void Scratch()
        {
            var o = _g.Type("raven give hugin", "/use RavenWatch_Hugin", "raven trust h 1", "/wait 4");
            var p = Player.m_localPlayer;
            var w = Trust.Worn(false);
            o += "\nbonded=" + Trust.Bonded(p) + " seat=" + (RavenSeat.On(p, false) != null) + " worn=" + (w != null) + " id=" + p.GetPlayerID()
              + " active=" + Trust.Active(w) + " owner=" + Trust.IsOwner(w, p) + " enabled=" + RavenItem.Enabled + " custom=" + string.Join(",", w?.m_customData.Keys ?? Enumerable.Empty<string>())
              + " pcustom=" + string.Join(",", p.m_customData.Keys) + " t=" + UnityEngine.Time.time;
            o += _g.Type("/key J");
            o += "\nordersOpen=" + OrdersMenu.IsOpen;
            o += _g.Type("/key J");
            o += "\nordersOpen=" + OrdersMenu.IsOpen;
            o += _g.Type("/key Q");
            o += "\nordersOpen=" + OrdersMenu.IsOpen;
            File.WriteAllText("/tmp/rbook_dbg.txt", o);
        }
    }
}
