/*
 * Checks a rescue where the player finds a settler's lost keepsake and hands it back, and the
 * gender form of a settler's talk window. Each test removes all settlers first and again in
 * finally, so NpcActor.Live holds only the one it spawned.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WeldaVex.Tests
{
    // A settler's lost keepsake handed back, and the gender forms of his talk window.
    [Collection("game")]
    public sealed class Npc2Tests
    {
        readonly Game _g;
        public Npc2Tests(Game g) { _g = g; }

        [Fact]
        public void LostKeepsake_PickedUp_GoesBackToItsNamedOwner()
        {
            NpcActor owner = null;
            try
            {
                // Looking at the keepsake and pressing E picks it up, which ties it to the one
                // settler spawned.
                _g.Type("raven npc removeall", "raven npc rescue lost", "/wait 2", "/look RavenWatch_Lost", "/key E", "/wait 1");
                owner = NpcActor.Live.Single();
                var bag = Player.m_localPlayer.GetInventory();
                // The picked item carries the LostOf key, and its crafter name is the owner's
                // name.
                var kept = bag.GetAllItems().Single(i => i.m_customData.ContainsKey(NpcRescueSite.LostOf));
                Assert.Equal(owner.Name, kept.m_crafterName);
                var o = _g.Type("/look RavenWatch_npc", "/key E", "/wait 1");
                // \S+ matches whichever gender ending the player's form gives the reply, and the
                // matched line is clicked.
                o = _g.Type("/click " + Regex.Match(o, @"Text: (Я знайш\S+ твою річ\.)").Groups[1].Value, "/wait 2");
                Assert.Contains("poselenets: saved", o);
                // Handing it back takes the keepsake out of the bag.
                Assert.DoesNotContain(kept, bag.GetAllItems());
            }
            finally
            {
                _g.Type("/key Escape", "/look");
                // The owner's foes are kept as a comma-separated list; empty entries are skipped,
                // and a missing owner or Zdo gives an empty list, so nothing is destroyed.
                foreach (var r in (owner?.Zdo?.GetString(NpcRescue.KFoes, "") ?? "").Split(',').Where(r => r.Length > 0))
                    ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(NpcKit.Resolve(r)));
                _g.Type("raven npc removeall");
            }
        }

        [Fact]
        public void TalkWindow_HisMoodTip_TakesHisOwnForm()
        {
            try
            {
                var o = _g.Type("raven npc removeall", "raven npc spawn poselenets", "/wait 2", "/look RavenWatch_npc", "/key E", "/wait 1");
                // The expected tip follows the spawned settler's own Female flag.
                Assert.Contains(NpcActor.Live.Single().Female ? "<i>Як почувається сама.</i>" : "<i>Як почувається сам.</i>", o);
            }
            finally { _g.Type("/key Escape", "/look", "raven npc removeall"); }
        }
    }
}
