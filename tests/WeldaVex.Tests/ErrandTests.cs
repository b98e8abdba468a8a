using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace WeldaVex.Tests
{
    [Collection("game")]
    public sealed class ErrandTests
    {
        readonly Game _g;
        readonly ITestOutputHelper _o;
        public ErrandTests(Game g, ITestOutputHelper o) { _g = g; _o = o; }
        static Player P => Player.m_localPlayer;

        static GameObject Build(string prefab, Vector3 at) => Game.Run(() => typeof(Player).GetMethod("PlacePiece", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(P, new object[] { ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), at, Quaternion.identity, false, true })) is var _ ? null : null;

        [Fact]
        public void Explore()
        {
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            _o.WriteLine(string.Join(",", hammer.m_pieces.Select(p => p.name)));
            var s = _g.Type("raven give hugin", "/use RavenWatch_Hugin", "/wait 2", "raven trust h 2", "raven give munin", "/use RavenWatch_Munin", "/wait 2", "raven trust m 2");
            var at = P.transform.position + P.transform.forward * 3f;
            s += Game.Run(() => typeof(Player).GetMethod("PlacePiece", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(P, new object[] { ZNetScene.instance.GetPrefab("RavenWatch_perch_zherdyna").GetComponent<Piece>(), at, Quaternion.identity, false, true }));
            s += _g.Type("/wait 1");
            var perch = Object.FindObjectsOfType<PerchView>().FirstOrDefault(v => v.name.StartsWith("RavenWatch_perch"));
            _o.WriteLine("perch " + perch);
            s += Game.Run(() => P.Interact(perch.gameObject, false, false));
            s += _g.Type("/wait 10", "raven info", "raven roost", "/wait 10", "raven info");
            s += Game.Run(() => P.Interact(perch.gameObject, false, false));
            s += _g.Type("/wait 10", "raven info");
            var at2 = P.transform.position + P.transform.right * 4f;
            s += Game.Run(() => typeof(Player).GetMethod("PlacePiece", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(P, new object[] { ZNetScene.instance.GetPrefab("RavenWatch_feeder_hodivnytsia").GetComponent<Piece>(), at2, Quaternion.identity, false, true }));
            s += _g.Type("/wait 1");
            var feeder = Object.FindObjectsOfType<Piece>().FirstOrDefault(v => v.name.StartsWith("RavenWatch_feeder"));
            _o.WriteLine("feeder " + feeder + " " + string.Join(",", feeder.GetComponents<Component>().Select(c => c.GetType().Name)));
            s += Game.Run(() => P.Interact(feeder.gameObject, false, false));
            s += _g.Type("/wait 1");
            var at3 = P.transform.position - P.transform.right * 4f;
            s += Game.Run(() => typeof(Player).GetMethod("PlacePiece", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(P, new object[] { ZNetScene.instance.GetPrefab("RavenWatch_nest_hnizdo_odina").GetComponent<Piece>(), at3, Quaternion.identity, false, true }));
            s += _g.Type("/wait 1", "raven nest");
            var nest = Object.FindObjectsOfType<NestView>().FirstOrDefault();
            s += Game.Run(() => P.Interact(nest.gameObject, false, false));
            s += _g.Type("/wait 3", "raven nest");
            s += Game.Run(() => P.Interact(nest.gameObject, false, true));
            s += _g.Type("/wait 3", "raven nest", "raven nest come", "/wait 15", "raven nest", "/wait 200", "raven nest", "raven nest back", "/wait 5", "raven errand");
            _o.WriteLine(s);
        }
    }
}
