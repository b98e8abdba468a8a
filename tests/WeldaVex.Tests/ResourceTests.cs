/*
 * Checks the shipped perch resource end to end: the hammer's build list must hold the perch piece,
 * and a perch placed three metres ahead of the player must, after a second of game time, give a
 * hover text whose title and daily norm come from that resource.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // The data shipped in res/ (embedded as RavenWatch.*): tests that only work with it.
    [Collection("game")]
    public sealed class ResourceTests
    {
        readonly Game _g;
        public ResourceTests(Game g) { _g = g; }

        [Fact]
        public void Hammer_OffersThePerchFromItsResource_AndAPlacedPerchSaysWhatItIs()
        {
            var pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            Assert.Contains(pieces, p => p.name == "RavenWatch_perch_zherdyna");
            var me = Player.m_localPlayer;
            var perch = Object.Instantiate(ZNetScene.instance.GetPrefab("RavenWatch_perch_zherdyna"), me.transform.position + Vector3.forward * 3f, Quaternion.identity);
            _g.Type("/wait 1");
            var hover = perch.GetComponent<PerchView>().GetHoverText();
            // The perch is destroyed before the asserts run, so a failing assert still leaves no
            // perch in the world.
            Object.Destroy(perch);
            Assert.StartsWith("Жердина", hover);
            Assert.Contains("норма 30 на день", hover);
        }
    }
}
